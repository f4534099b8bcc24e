/*
 * Keeps update downloads resumable and checked, and records how much each update transfer cost.
 * FileObjectTransfer.Download validates the address, the declared size and the SHA-256, then
 * reuses a matching target or resumes a ".part" file. It adds wire, reused and range-request
 * counts to the thread's current UpdateTransferStatistics. RestoreFull uses Download and Extract
 * to rebuild a staging folder from a full zip. VerifiedFileIndex caches file hashes for as long as
 * it holds each file open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;
namespace ElleLix {
 /// <summary>
 /// Per-thread transfer counters. The constructor makes the new instance the thread's Current, so
 /// Download on that thread updates it until Dispose clears it. Outcome stays
 /// "interrupted-or-failed" unless the caller changes it before disposal.
 /// </summary>
 internal sealed class UpdateTransferStatistics:IDisposable {
  [ThreadStatic] internal static UpdateTransferStatistics Current; internal long WireBytes, ReusedBytes; internal int RangeRequests; internal bool FullFallback;
  internal readonly UpdatePhaseMeasurements Phases=new UpdatePhaseMeasurements(); internal string Outcome="interrupted-or-failed";
  readonly string path,from,target;readonly Stopwatch elapsed=Stopwatch.StartNew();
  internal UpdateTransferStatistics(string file,string sourceVersion,string targetVersion){path=file;from=sourceVersion;target=targetVersion;Current=this;Phases.Start(UpdatePhase.Preparation);}
  /// <summary>
  /// Writes the JSON summary through UpdateRecovery.DurableJson; "restarted" is true only when
  /// Outcome is "prepared". Any write failure is swallowed, so disposing the statistics never
  /// replaces the caller's own result or exception.
  /// </summary>
  public void Dispose(){Current=null;Phases.Stop();try{UpdateRecovery.DurableJson(path,new{schemaVersion=1,from,target,wireBytes=WireBytes,reusedBytes=ReusedBytes,rangeRequests=RangeRequests,fullFallback=FullFallback,elapsedMilliseconds=elapsed.ElapsedMilliseconds,outcome=Outcome,phases=Phases.Snapshot(),desktopUiLoaded=true,invocations="one-preparation-invocation",restarted=Outcome=="prepared"});}catch(Exception){}}
 }
 internal sealed class VerifiedFileIndex:IDisposable{
  /// <summary>
  /// Handle is kept open with FileShare.Read after hashing, so the file cannot be opened for
  /// writing while its cached Hash is in use.
  /// </summary>
  sealed class Entry{internal FileStream Handle;internal Identity Identity;internal string Hash;}
  readonly Dictionary<string,Entry>entries=new Dictionary<string,Entry>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Sequential layout of the Win32 BY_HANDLE_FILE_INFORMATION record; Pack=4 keeps the FILETIME
  /// fields, read as longs, at their native offsets.
  /// </summary>
  [StructLayout(LayoutKind.Sequential,Pack=4)]struct Identity{public uint Attributes; public long Creation,Access,Write; public uint Volume,SizeHigh,SizeLow,Links,IndexHigh,IndexLow;}
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetFileInformationByHandle(SafeFileHandle handle,out Identity identity);
  internal int HashReads,ReusedReads;
  /// <summary>
  /// Reuses a cached hash only when volume, file index, size and last-write time all match what was
  /// recorded at hashing time. Otherwise it drops any old entry, hashes the open stream and stores
  /// the handle; setting handle to null hands ownership to the entry, so finally does not close it.
  /// If the identity query fails, the hash is returned but not cached.
  /// </summary>
  internal string Hash(string path){path=Path.GetFullPath(path);var handle=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);try{Identity identity;var identified=GetFileInformationByHandle(handle.SafeFileHandle,out identity);Entry old;if(identified&&entries.TryGetValue(path,out old)&&identity.Volume==old.Identity.Volume&&identity.IndexHigh==old.Identity.IndexHigh&&identity.IndexLow==old.Identity.IndexLow&&identity.SizeHigh==old.Identity.SizeHigh&&identity.SizeLow==old.Identity.SizeLow&&identity.Write==old.Identity.Write){ReusedReads++;return old.Hash;}Release(path);string hash;using(var checksum=SHA256.Create())hash=BitConverter.ToString(checksum.ComputeHash(handle)).Replace("-","");HashReads++;if(identified){entries.Add(path,new Entry{Handle=handle,Identity=identity,Hash=hash});handle=null;}return hash;}finally{if(handle!=null)handle.Dispose();}}
  internal void Release(string path){path=Path.GetFullPath(path);Entry old;if(!entries.TryGetValue(path,out old))return;entries.Remove(path);old.Handle.Dispose();}
  public void Dispose(){foreach(var entry in entries.Values)entry.Handle.Dispose();entries.Clear();}
 }
 internal static class FileObjectTransfer {
  /// <summary>
  /// Allows only absolute URIs with no user info over HTTPS. Plain HTTP is accepted only for a
  /// loopback host, and only when DORBEREL_UPDATE_ALLOW_HTTP_LOOPBACK is exactly "1".
  /// </summary>
  internal static void ValidateUri(string value){Uri uri;if(!Uri.TryCreate(value,UriKind.Absolute,out uri)||uri.UserInfo.Length!=0||(uri.Scheme!="https"&&!(uri.Scheme=="http"&&uri.IsLoopback&&Environment.GetEnvironmentVariable("DORBEREL_UPDATE_ALLOW_HTTP_LOOPBACK")=="1")))throw new InvalidDataException("更新文件地址必须为 HTTPS。");}
  internal static string SafePath(string root,string relative){relative=(relative??"").Replace('/', '\\');if(relative.Length==0||Path.IsPathRooted(relative)||relative.IndexOf(':')>=0)throw new InvalidDataException("更新文件路径无效。");foreach(string part in relative.Split('\\'))if(part.Length==0||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new InvalidDataException("更新文件路径无效。");root=Path.GetFullPath(root).TrimEnd('\\','/');string full=Path.GetFullPath(Path.Combine(root,relative));if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("更新文件路径越界。");for(string cursor=full;cursor!=null;cursor=Path.GetDirectoryName(cursor)){if((File.Exists(cursor)||Directory.Exists(cursor))&&(File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("更新目录不能包含链接。");if(string.Equals(cursor,root,StringComparison.OrdinalIgnoreCase))break;}return full;}
  /// <summary>
  /// Checks the length first, so a file of the wrong size is rejected without being hashed.
  /// </summary>
  internal static bool Matches(string path,long size,string hash){if(!File.Exists(path)||new FileInfo(path).Length!=size)return false;using(var stream=File.OpenRead(path))using(var h=SHA256.Create())return string.Equals(BitConverter.ToString(h.ComputeHash(stream)).Replace("-",""),hash,StringComparison.OrdinalIgnoreCase);}
  /// <summary>
  /// A target that already matches counts as reused bytes and returns at once; any other target is
  /// deleted, and data goes to target+".part". There are up to three attempts, waiting 250 then 500
  /// ms, and cancellation is rethrown, never retried. A resume is trusted only if the 206
  /// Content-Range is exact; with start 1000 and size 5000 it must be "bytes 1000-4999/5000". A
  /// plain 200 resets start to 0, and the part file is recreated. A full-length part that fails its
  /// hash is deleted, while a shorter one is kept to resume. Compression is disabled so counted
  /// bytes equal the declared size.
  /// </summary>
  internal static void Download(string url,string target,long size,string hash,CancellationToken cancel,Action<long> progress,bool allowRedirects=false,bool localAcceptanceOnly=false){if(localAcceptanceOnly)LocalUpdateAcceptance.ValidateRequest(url);ValidateUri(url);if(size<0||size>2147483648L||!Regex.IsMatch(hash??"","^[a-fA-F0-9]{64}$"))throw new InvalidDataException("更新文件校验信息无效。");SafePath(Path.GetDirectoryName(target),Path.GetFileName(target));if(Matches(target,size,hash)){if(UpdateTransferStatistics.Current!=null)UpdateTransferStatistics.Current.ReusedBytes+=size;if(progress!=null)progress(size);return;}if(File.Exists(target))File.Delete(target);Directory.CreateDirectory(Path.GetDirectoryName(target));string partial=target+".part";SafePath(Path.GetDirectoryName(partial),Path.GetFileName(partial));Exception last=null;for(int attempt=0;attempt<3;attempt++){cancel.ThrowIfCancellationRequested();try{if(Matches(partial,size,hash)){File.Move(partial,target);return;}long start=File.Exists(partial)?new FileInfo(partial).Length:0;if(start>=size){File.Delete(partial);start=0;}var request=(HttpWebRequest)WebRequest.Create(url);request.Timeout=30000;request.ReadWriteTimeout=30000;request.AllowAutoRedirect=allowRedirects&&!localAcceptanceOnly;if(localAcceptanceOnly)request.Proxy=null;request.MaximumAutomaticRedirections=5;request.AutomaticDecompression=DecompressionMethods.None;request.Headers[HttpRequestHeader.AcceptEncoding]="identity";if(start>0){request.AddRange(start);if(UpdateTransferStatistics.Current!=null)UpdateTransferStatistics.Current.RangeRequests++;}using(cancel.Register(request.Abort))using(var response=(HttpWebResponse)request.GetResponse()){if(localAcceptanceOnly){LocalUpdateAcceptance.ValidateRequest(response.ResponseUri.AbsoluteUri);if((int)response.StatusCode>=300&&(int)response.StatusCode<400)throw new UpdateSafetyException("LOCAL_SOURCE_INVALID","本地模拟更新不接受下载跳转。");}ValidateUri(response.ResponseUri.AbsoluteUri);bool resumed=start>0&&response.StatusCode==HttpStatusCode.PartialContent;if(resumed){string expected="bytes "+start+"-"+(size-1)+"/"+size;if(response.Headers["Content-Range"]!=expected){File.Delete(partial);throw new InvalidDataException("断点响应范围不一致。");}}else if(response.StatusCode!=HttpStatusCode.OK){throw new InvalidDataException("更新文件响应无效。");}else start=0;if(response.ContentLength>=0&&response.ContentLength!=(size-start))throw new InvalidDataException("更新文件响应大小不一致。");using(var input=response.GetResponseStream())using(var output=new FileStream(partial,resumed?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None)){byte[] buffer=new byte[128*1024];int read;while((read=input.Read(buffer,0,buffer.Length))>0){if(UpdateTransferStatistics.Current!=null)UpdateTransferStatistics.Current.WireBytes+=read;cancel.ThrowIfCancellationRequested();if(start+read>size)throw new InvalidDataException("更新文件超出声明大小。");output.Write(buffer,0,read);start+=read;if(progress!=null)progress(start);}output.Flush(true);}}if(!Matches(partial,size,hash)){if(new FileInfo(partial).Length==size)File.Delete(partial);throw new InvalidDataException("更新文件 SHA-256 或长度校验失败。");}File.Move(partial,target);return;}catch(Exception ex){cancel.ThrowIfCancellationRequested();last=ex;if(attempt<2&&cancel.WaitHandle.WaitOne(250*(attempt+1)))cancel.ThrowIfCancellationRequested();}}throw new IOException("逐文件下载失败。",last);}
  /// <summary>
  /// The zip is extracted into a fresh folder, and validate runs on it before anything moves. A
  /// validation failure therefore leaves staging untouched; on success the old staging is renamed
  /// aside as failed-sparse-* and the rebuilt folder takes its place.
  /// </summary>
  internal static void RestoreFull(string staging,string url,long size,string hash,Action<string> validate){string root=Path.GetDirectoryName(staging);UpdateSafety.CheckPackageSpace(root,root,size);string zip=Path.Combine(root,"fallback.zip");Download(url,zip,size,hash,CancellationToken.None,null,true,LocalUpdateAcceptance.Requested);string rebuilt=Path.Combine(root,"full-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(rebuilt);Extract(zip,rebuilt);validate(rebuilt);Directory.Move(staging,Path.Combine(root,"failed-sparse-"+Guid.NewGuid().ToString("N")));Directory.Move(rebuilt,staging);}
  /// <summary>
  /// Caps the archive at 20000 entries and 2 GiB of declared uncompressed size. Each entry name
  /// passes through SafePath, and CreateNew makes a repeated file entry fail instead of
  /// overwriting.
  /// </summary>
  internal static void Extract(string zip,string destination){long bytes=0;int count=0;using(var archive=ZipFile.OpenRead(zip))foreach(var entry in archive.Entries){if(++count>20000||(bytes+=entry.Length)>2147483648L)throw new InvalidDataException("更新包解压规模超过安全限制。");bool directory=entry.FullName.EndsWith("\\")||entry.FullName.EndsWith("/");string full=SafePath(destination,entry.FullName.TrimEnd('/','\\'));if(directory)Directory.CreateDirectory(full);else{Directory.CreateDirectory(Path.GetDirectoryName(full));using(Stream stream=entry.Open(),output=new FileStream(full,FileMode.CreateNew,FileAccess.Write,FileShare.None))stream.CopyTo(output);}}}
 }
}
