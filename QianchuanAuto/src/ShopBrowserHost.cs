/*
 * Manages the WebView2 pages behind shop sessions: it invalidates failed environments and their
 * shops, finds pages by view or core, checks cookie domains, copies and seals old login
 * directories, collects frame ids, reports browser process usage, and tracks idle views for
 * suspension with one shared timer. Shared dictionaries are read and changed under the static
 * lifecycleSync lock. Methods that touch controls first move to the UI thread through owner or the
 * view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
 internal sealed partial class ShopBrowserHost:IDisposable {
  /// <summary>
  /// BeginInvoke queues the call and returns at once. The Failed flag makes the work run once per
  /// record, and nothing happens after Dispose.
  /// </summary>
  private void InvalidateEnvironment(EnvironmentRecord record,string reason) {
   if(owner.InvokeRequired) {
    owner.BeginInvoke(new Action(() => InvalidateEnvironment(record,reason)));
    return;
   }
   if(record.Failed || disposed) return;
   record.Failed=true;
   ApplicationBrowserEnvironment.Invalidate(record.Environment);
   // Shops are de-duplicated and copied into an array first, so a shop with several pages in this
   // environment is invalidated once, and Pages is not being enumerated while shops are
   // invalidated.
   AccountSession[] shops=Pages.Where(p => ReferenceEquals(p.Environment,record)).Select(p => p.Shop).Distinct().ToArray();
   foreach(AccountSession shop in shops) InvalidateShop(shop,reason);
   Log("[browser-host] "+reason+"；旧页面失效，下一次使用按需重建，不重放上传或投放操作。");
  }

  /// <summary>
  /// A page whose view is already disposed is ignored; otherwise the whole shop is invalidated, not
  /// only this page.
  /// </summary>
  private void InvalidatePage(Page page,string reason) {
   if(page.View.IsDisposed) return;
   InvalidateShop(page.Shop,reason);
  }

  internal void CloseShop(AccountSession shop,string reason) {
   InvalidateShop(shop,reason);
  }

  internal Page PageFor(WebView2 view) {
   lock(lifecycleSync) {
    // Both sides are cast to object, so this is a pure reference match that skips any overloaded
    // equality.
    return pages.FirstOrDefault(p => (object)p.View==(object)view);
   }
  }

  internal static Page PageFor(CoreWebView2 core) {
   lock(lifecycleSync) {
    Page page;
    // The null check comes first because a Dictionary lookup with a null key would throw.
    return (object)core!=null && ownedCores.TryGetValue(core,out page)?page:null;
   }
  }

  private void Log(string message) {
   if(log!=null) log(message);
  }

  internal void SaveResult(State state,string result) {
   state.LastResult=result;
   Save();
  }

  /// <summary>
  /// Leading dots are trimmed and a subdomain must end with "." plus an allowed name. For example
  /// "creator.douyin.com" and ".douyin.com" pass, "notdouyin.com" fails, and null becomes "" and
  /// fails.
  /// </summary>
  internal static bool IsCookieDomainAllowed(string domain) {
   string host=(domain ?? "").TrimStart('.').ToLowerInvariant();
   string[] allowed={"jinritemai.com","oceanengine.com","douyin.com","bytedance.com","toutiao.com"};
   return allowed.Any(d => host==d || host.EndsWith("."+d,StringComparison.Ordinal));
  }

  internal static void CopyArchive(string source,string destination) {
   string from=Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
   string to=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
   // The separator is appended before StartsWith, so "C:\p\old2" is not taken to be inside
   // "C:\p\old". A destination inside the source would otherwise be copied into itself.
   if(to.Equals(from,StringComparison.OrdinalIgnoreCase) || to.StartsWith(from+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
    throw new IOException("回退副本路径必须独立于旧目录。");
   // The destination is created even when the source is missing, so the result is then an empty
   // folder.
   Directory.CreateDirectory(to);
   if(!Directory.Exists(from)) return;
   CopyDirectory(from,to);
  }

  private static void CopyDirectory(string source,string destination) {
   // Every directory level is checked on entry through the recursion, so a junction anywhere in
   // the tree stops the copy with an exception.
   if((File.GetAttributes(source) & FileAttributes.ReparsePoint)!=0)
    throw new IOException("登录目录包含联接，不能自动迁移。");
   Directory.CreateDirectory(destination);
   foreach(string file in Directory.GetFiles(source)) {
    if((File.GetAttributes(file) & FileAttributes.ReparsePoint)!=0)
     throw new IOException("登录文件包含联接。");
    string target=Path.Combine(destination,Path.GetFileName(file));
    // A file that already has an identical target is not copied again, so a repeated run only
    // rewrites files that differ.
    if(!File.Exists(target) || FileHash(file)!=FileHash(target)) File.Copy(file,target,true);
    File.SetAttributes(target,File.GetAttributes(target) & ~FileAttributes.ReadOnly);
    // The hash is compared again after copying, so a copy that does not match throws instead of
    // leaving a silent mismatch.
    if(FileHash(file)!=FileHash(target))
     throw new IOException("回退副本校验失败："+Path.GetFileName(file));
   }
   foreach(string directory in Directory.GetDirectories(source))
    CopyDirectory(directory,Path.Combine(destination,Path.GetFileName(directory)));
  }

  /// <summary>
  /// Returns the SHA-256 of the file contents as a Base64 string, which the copy logic compares as
  /// text.
  /// </summary>
  private static string FileHash(string path) {
   using(FileStream stream=File.OpenRead(path))
   using(SHA256 sha=SHA256.Create()) {
    return Convert.ToBase64String(sha.ComputeHash(stream));
   }
  }

  private void ArchiveReadOnly(string path,string profile) {
   if(!Directory.Exists(path)) Directory.CreateDirectory(path);
   string full=Path.GetFullPath(path);
   // The folder must lie strictly under root and must not be the shared directory, so root itself
   // and paths outside it are refused.
   if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) || full.Equals(SharedDirectory,StringComparison.OrdinalIgnoreCase))
    throw new IOException("封存路径超出旧店铺目录。");
   DirectorySecurity security=Directory.GetAccessControl(full);
   string receipts=Path.Combine(root,"browser_archive_receipts");
   Directory.CreateDirectory(receipts);
   string receipt=Path.Combine(receipts,profile+".json");
   // The receipt is written only the first time. A later run keeps the original security
   // descriptor and file list rather than recording the locked state.
   if(!File.Exists(receipt)) {
    File.WriteAllText(receipt,serializer.Serialize(new {
     Folder=full,
     Sddl=security.GetSecurityDescriptorSddlForm(AccessControlSections.All),
     ArchivedUtc=DateTime.UtcNow,
     Files=Directory.GetFiles(full,"*",SearchOption.AllDirectories).Select(f => new { Name=f.Substring(full.Length+1),Length=new FileInfo(f).Length }).ToArray()
    }),new UTF8Encoding(false));
   }
   SecurityIdentifier user=WindowsIdentity.GetCurrent().User;
   // Adds a Deny rule for the current user covering write, append, attribute and delete rights. It
   // is inherited by child folders and files, and reading stays possible.
   security.AddAccessRule(new FileSystemAccessRule(user,
    FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete,
    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Deny));
   Directory.SetAccessControl(full,security);
  }

  /// <summary>
  /// Walks nested dictionaries that hold a "frame" with an "id" and a "childFrames" array, adding
  /// every id to the set. Nodes that are not dictionaries are ignored.
  /// </summary>
  private static void CollectFrames(object raw,HashSet<string> ids) {
   var node=raw as Dictionary<string,object>;
   if(node==null) return;
   object value;
   var frame=node.TryGetValue("frame",out value)?value as Dictionary<string,object>:null;
   if(frame!=null && frame.TryGetValue("id",out value))
    ids.Add(Convert.ToString(value,CultureInfo.InvariantCulture));
   var children=node.TryGetValue("childFrames",out value)?value as object[]:null;
   if(children!=null) {
    foreach(object child in children) CollectFrames(child,ids);
   }
  }

  internal static bool IsOwnedTarget(Dictionary<string,object> target,HashSet<string> frameIds) {
   object id,type;
   // A target counts only if its type is "iframe" and its targetId is one of the collected frame
   // ids. A null target or a missing key returns false.
   return target!=null && target.TryGetValue("targetId",out id) && target.TryGetValue("type",out type) && Convert.ToString(type)=="iframe" && frameIds.Contains(Convert.ToString(id));
  }

  internal object[] ProcessSnapshot() {
   if(owner.InvokeRequired) return (object[])owner.Invoke(new Func<object[]>(ProcessSnapshot));
   var rows=new List<object>();
   var seen=new HashSet<int>();
   EnvironmentRecord[] records;
   lock(lifecycleSync) {
    // Records are copied under the lock and queried outside it, so slow process calls do not hold
    // lifecycleSync.
    records=environments.Values.ToArray();
   }
   foreach(EnvironmentRecord record in records) {
    if(record.Environment==null || record.Failed) continue;
    try {
     foreach(CoreWebView2ProcessInfo info in record.Environment.GetProcessInfos()) {
      // The seen set skips a process id that has already been reported, so each process gives one
      // row.
      if(!seen.Add(info.ProcessId)) continue;
      try {
       using(Process process=Process.GetProcessById(info.ProcessId)) {
        rows.Add(new {
         Pid=process.Id,
         Kind=info.Kind.ToString(),
         Host=record.Path==SharedDirectory?"Shared":"Legacy",
         PrivateBytes=process.PrivateMemorySize64,
         WorkingSet=process.WorkingSet64,
         CpuSeconds=process.TotalProcessorTime.TotalSeconds
        });
       }
      } catch(Exception ex) {
       // A process that cannot be read, for example one that exited between the two calls, is
       // logged and skipped.
       QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,"ShopBrowserHost.cs:1035 ShopBrowserHost.ProcessSnapshot",null);
      }
     }
    } catch(Exception ex) {
     // A failing environment is logged and the loop continues with the next record.
     QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,"ShopBrowserHost.cs:1038 ShopBrowserHost.ProcessSnapshot",null);
    }
   }
   return rows.ToArray();
  }

  public void Dispose() {
   if(owner.InvokeRequired) {
    owner.Invoke(new Action(Dispose));
    return;
   }
   // Set first so InvalidateEnvironment calls already queued through BeginInvoke return without
   // doing anything.
   disposed=true;
   ApplicationBrowserEnvironment.Released-=OnEnvironmentReleased;
   foreach(Page page in Pages) {
    try {
     BrowserStability.Observe(BrowserStability.CloseAsync(page.View),"host-browser-close");
    } catch(Exception ex) {
     BrowserStability.Log("host-browser-close",ex);
    }
   }
   lock(lifecycleSync) {
    foreach(EnvironmentRecord record in environments.Values) {
     if(record.Environment!=null && record.ExitedHandler!=null)
      record.Environment.BrowserProcessExited-=record.ExitedHandler;
     // The handler is removed and the references are cleared, so the released environments are no
     // longer reachable from these records.
     record.Environment=null;
     record.Task=null;
     record.ExitedHandler=null;
    }
    environments.Clear();
    releasedPages.Clear();
    poolSessionCookies.Clear();
   }
  }

  private static Entry[] EntrySnapshot() {
   lock(lifecycleSync) {
    return entries.Values.ToArray();
   }
  }

  private static bool TryGetEntry(CoreWebView2 core,out Entry entry) {
   lock(lifecycleSync) {
    return entries.TryGetValue(core,out entry);
   }
  }

  internal static void Register(WebView2 view,Func<bool> idle,Action<string> log) {
   if(view!=null && view.InvokeRequired) {
    view.Invoke(new Action(() => Register(view,idle,log)));
    return;
   }
   if(view==null || view.IsDisposed || view.CoreWebView2==null) return;
   Entry entry;
   // A core that is already registered only gets new callbacks, so registering again adds no
   // second set of event handlers.
   if(TryGetEntry(view.CoreWebView2,out entry)) {
    entry.Idle=idle;
    entry.Log=log;
    return;
   }
   entry=new Entry{View=view,Core=view.CoreWebView2,Idle=idle,Log=log};
   lock(lifecycleSync) {
    entries.Add(entry.Core,entry);
   }
   // When the last entry is removed, the shared timer is stopped and disposed. The next Register
   // creates a new one.
   view.Disposed+=(sender,args) => {
    lock(lifecycleSync) {
     entries.Remove(entry.Core);
     if(entries.Count==0 && timer!=null) {
      timer.Stop();
      timer.Dispose();
      timer=null;
     }
    }
   };
   entry.Core.NavigationStarting+=(sender,args) => Resume(view,"navigation");
   if(timer==null) {
    // One static timer ticks every 5000 ms for all registered views.
    timer=new Timer{Interval=5000};
    timer.Tick+=(sender,args) => BrowserStability.Observe(TickAllAsync(),"browser-pool-tick");
    timer.Start();
   }
  }

  internal static void SetResumeValidation(WebView2 view,Action callback) {
   if(view!=null && view.InvokeRequired) {
    view.Invoke(new Action(() => SetResumeValidation(view,callback)));
    return;
   }
   Entry entry;
   // A view that is null, disposed, has no core or was never registered is silently ignored.
   if(view!=null && !view.IsDisposed && view.CoreWebView2!=null && TryGetEntry(view.CoreWebView2,out entry))
    entry.OnResumed=callback;
  }

  private static void Write(Entry e,string message) {
   // Exceptions from the log callback are recorded and swallowed, so logging cannot break idle
   // handling.
   try {
    if(e.Log!=null) e.Log("[browser-idle] "+message);
   } catch(Exception ex) {
    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,"ShopBrowserHost.cs:1115 ShopBrowserHost.Write",null);
   }
  }

  private static bool CanSuspend(Entry e) {
   // Idle() is called last because of short-circuiting, and only when the other checks pass. A
   // null Idle means the view is never suspended.
   return Enabled && !e.Closing && !e.View.IsDisposed && e.ActiveUses==0 && e.Idle!=null && e.Idle();
  }
 }
}
