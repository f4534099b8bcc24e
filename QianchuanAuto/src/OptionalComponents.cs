/*
 * Loads a signed catalog of optional desktop components and rejects it unless every part passes
 * checks. The RSA signature over the base64 payload is verified before the payload is parsed. Then
 * identity, platform, core-version range, sizes, hashes, file paths and dependencies are
 * validated, including that dependencies exist and contain no cycles. ComponentLease ties a
 * prepared component's root to a VerifiedFileIndex and to the leases of its dependencies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
namespace QianchuanAuto {
internal sealed class ComponentFile { public string Path,Sha256; public long Size; }
internal sealed class OptionalComponent { public string Id,Name,Version,MinimumCoreVersion,MaximumCoreVersion,DownloadUrl,ZipSha256; public long ZipSize; public string[] Dependencies; public ComponentFile[] Files; }
internal sealed class ComponentCatalogPayload { public int SchemaVersion; public string PackageKind,AppId,Platform,Architecture; public OptionalComponent[] Components; }
internal sealed class ComponentCatalogEnvelope { public string Payload,Signature; }
internal sealed class ComponentProgress { public string id,name,phase,error; public long bytes,totalBytes; public int percent; }
/// <summary>
/// Attach takes ownership of the child leases and clears the caller's list, so they are disposed
/// only through this lease. RootFor searches this lease, then its dependencies depth-first, and
/// throws if the lease is disposed or the id is absent. Dispose swaps held to null atomically, so
/// only the first call disposes the index and the children.
/// </summary>
internal sealed class ComponentLease:IDisposable { internal readonly string Root,Id; ElleLix.VerifiedFileIndex held; readonly List<ComponentLease> dependencies=new List<ComponentLease>(); internal ComponentLease(string id,string root,ElleLix.VerifiedFileIndex index){Id=id;Root=root;held=index;} internal void Attach(List<ComponentLease> children){dependencies.AddRange(children);children.Clear();} internal string RootFor(string id){if(held==null)throw new ObjectDisposedException("ComponentLease");if(id==Id)return Root;foreach(var child in dependencies){string root=child.FindRoot(id);if(root!=null)return root;}throw new InvalidDataException("未准备该组件。");} string FindRoot(string id){if(Id==id)return Root;foreach(var child in dependencies){string root=child.FindRoot(id);if(root!=null)return root;}return null;} public void Dispose(){var index=Interlocked.Exchange(ref held,null);if(index==null)return;index.Dispose();foreach(var child in dependencies)child.Dispose();dependencies.Clear();} }
internal static class ComponentCatalog {
 /// <summary>
 /// The only accepted component ids. Each file path of a component must start with its prefix, and
 /// the entry count caps both the number of components and the length of each dependency list.
 /// </summary>
 internal static readonly Dictionary<string,string> Prefixes=new Dictionary<string,string>(StringComparer.Ordinal){{"watermark-runtime","Tools/Watermark/lib/"},{"lama-model","Tools/Watermark/models/"},{"speech","Tools/Speech/"},{"face-avatars","assets/face-mask/avatars/"},{"face-model","assets/face-mask/models/"}};
internal static System.Web.Script.Serialization.JavaScriptSerializer Json(){return new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=8*1024*1024,RecursionLimit=32};}
 internal static Dictionary<string,OptionalComponent> ReadTrusted(string file,Version coreVersion){return Read(file,BrandTrust.Find("dorberel").PublicKeyXml,coreVersion);}
 /// <summary>
 /// Checks the file size before reading and verifies the signature with a key of at least 2048 bits
 /// before deserializing the payload. The strict UTF-8 decoder throws on invalid bytes.
 /// Core-version bounds are inclusive: with minimum 1.2 and maximum 1.5, core 1.5 passes and 1.6
 /// fails. Each file path is replaced by SharedCoreRelease.SafePath's result before the prefix and
 /// duplicate checks. Expanded sizes are summed with checked arithmetic and capped at 4 GiB per
 /// component.
 /// </summary>
 internal static Dictionary<string,OptionalComponent> Read(string file,string publicKeyXml,Version coreVersion){if(new FileInfo(file).Length>8*1024*1024)throw new InvalidDataException("组件清单超过大小限制。");var signed=Json().Deserialize<ComponentCatalogEnvelope>(File.ReadAllText(file,Encoding.UTF8));if(signed==null)throw new InvalidDataException("组件签名清单为空。");byte[] payload=Convert.FromBase64String(signed.Payload);using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKeyXml);if(rsa.KeySize<2048||!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(signed.Signature)))throw new InvalidDataException("组件签名校验失败，未使用下载内容。");}var catalog=Json().Deserialize<ComponentCatalogPayload>(new UTF8Encoding(false,true).GetString(payload));string prefix;Version minimum,maximum;if(catalog==null||catalog.SchemaVersion!=1||catalog.PackageKind!="desktop-components-v1"||catalog.AppId!="shared-desktop-core"||catalog.Components==null||catalog.Components.Length>Prefixes.Count)throw new InvalidDataException("组件清单身份无效。");if(catalog.Platform!="windows"||catalog.Architecture!="x64"||!Environment.Is64BitOperatingSystem)throw new InvalidDataException("组件不支持当前操作系统或架构。");var result=new Dictionary<string,OptionalComponent>(StringComparer.Ordinal);foreach(var c in catalog.Components){if(c==null||!Prefixes.TryGetValue(c.Id??"",out prefix)||result.ContainsKey(c.Id)||!Regex.IsMatch(c.Version??"","^[0-9A-Za-z][0-9A-Za-z._-]{0,63}$")||string.IsNullOrWhiteSpace(c.Name)||c.Name.Length>60||!Version.TryParse(c.MinimumCoreVersion,out minimum)||!Version.TryParse(c.MaximumCoreVersion,out maximum)||minimum>maximum||coreVersion<minimum||coreVersion>maximum||c.ZipSize<=0||c.ZipSize>2147483648L||!Regex.IsMatch(c.ZipSha256??"","^[0-9a-fA-F]{64}$")||c.Files==null||c.Files.Length==0||c.Files.Length>10000)throw new InvalidDataException("组件版本、长度或兼容信息无效。");ElleLix.FileObjectTransfer.ValidateUri(c.DownloadUrl);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long expanded=0;foreach(var f in c.Files){if(f==null)throw new InvalidDataException("组件文件记录为空。");f.Path=SharedCoreRelease.SafePath(f.Path);if(!f.Path.StartsWith(prefix,StringComparison.Ordinal)||!seen.Add(f.Path)||f.Size<0||f.Size>2147483648L||!Regex.IsMatch(f.Sha256??"","^[0-9a-fA-F]{64}$"))throw new InvalidDataException("组件文件越界或校验信息无效。");expanded=checked(expanded+f.Size);if(expanded>4294967296L)throw new InvalidDataException("组件展开大小超限。");}c.Dependencies=c.Dependencies??new string[0];if(c.Dependencies.Length>Prefixes.Count||c.Dependencies.Any(string.IsNullOrEmpty)||c.Dependencies.Distinct().Count()!=c.Dependencies.Length)throw new InvalidDataException("组件依赖记录无效。");result.Add(c.Id,c);}foreach(var c in result.Values)foreach(var id in c.Dependencies)if(!result.ContainsKey(id))throw new InvalidDataException("缺少组件依赖。");foreach(var id in result.Keys)Visit(id,result,new HashSet<string>(),new HashSet<string>());return result;}
 /// <summary>
 /// Depth-first cycle check. visiting holds the current chain, so for a→b→a the second Add of a
 /// returns false and throws. complete skips subtrees that are already finished, and each root
 /// starts with empty sets.
 /// </summary>
 static void Visit(string id,Dictionary<string,OptionalComponent> all,HashSet<string> visiting,HashSet<string> complete){if(complete.Contains(id))return;if(!visiting.Add(id))throw new InvalidDataException("组件依赖循环。");foreach(var d in all[id].Dependencies)Visit(d,all,visiting,complete);visiting.Remove(id);complete.Add(id);}
}
}
