/*
 * Decides where downloaded videos are written and guards each step of writing them.
 * ReserveDownloadNumbers hands out sequence numbers per directory, serialized across processes by
 * a named mutex and persisted in a state file under local application data. The name helpers
 * sanitize and shorten titles so every path stays within a 259-character budget. CreateUniquePath
 * picks a name whose final and .part files are both free, and CommitPart renames a .part file into
 * place. Disk-space and MP4 header checks gate the download before and after streaming.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace QianchuanAuto {
    internal static class OneCutFilePolicy {
        public static int ReserveDownloadNumbers(string outputDirectory, int count) {
            if (count <= 0) throw new ArgumentOutOfRangeException("count");
            string full=ValidateOutputDirectory(outputDirectory,".mp4").TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            // A bare drive such as "C:" becomes "C:\" again, so both spellings hash to the same
            // key.
            if (full.EndsWith(":",StringComparison.Ordinal)) full+=Path.DirectorySeparatorChar;
            // The path is uppercased before hashing, so case variants of one directory share a
            // state file and a mutex.
            string key; using(var sha=SHA256.Create()) key=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(full.ToUpperInvariant()))).Replace("-","");
            string statePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Dorberel","OneCutDownloadNumbers",key+".txt");
            ValidateOutputDirectory(full,".mp4"); Directory.CreateDirectory(full);Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            using(var mutex=new System.Threading.Mutex(false,"Local\\QcaOneCutDownloadNumbers_"+key)){
                bool locked=false;
                // An abandoned mutex is treated as acquired. After ten seconds without the lock,
                // the call fails instead of risking duplicate numbers.
                try{try{locked=mutex.WaitOne(TimeSpan.FromSeconds(10));}catch(System.Threading.AbandonedMutexException){locked=true;} if(!locked)throw new IOException("下载目录正在分配文件编号，请稍后重试。");
                    // A missing state file starts from 0. Unparsable content, including signs or
                    // whitespace rejected by NumberStyles.None, stops the call.
                    int current=0; if(File.Exists(statePath)&&!int.TryParse(File.ReadAllText(statePath),NumberStyles.None,CultureInfo.InvariantCulture,out current)||current<0)throw new IOException("下载编号记录无法读取，已停止创建任务以免重复编号。");
                    // Existing files such as "012_x.mp4" or "012_x.mov.part" raise the floor, so
                    // numbers never repeat even if the state file lags behind.
                    foreach(var path in Directory.EnumerateFiles(full)){var m=Regex.Match(Path.GetFileName(path),@"^(\d+)_.*\.(?:mp4|mov|m4v|webm)(?:\.part)?$",RegexOptions.IgnoreCase);int value;if(m.Success&&int.TryParse(m.Groups[1].Value,out value))current=Math.Max(current,value);}
                    if(current>int.MaxValue-count)throw new IOException("下载文件编号已达到上限。");
                    // The new state is written to a .tmp file and swapped in. Example: state 5,
                    // highest file 7, count 3 stores 10 and returns 8, reserving 8 to 10.
                    string tempState=statePath+".tmp";File.WriteAllText(tempState,(current+count).ToString(CultureInfo.InvariantCulture));if(File.Exists(statePath))File.Replace(tempState,statePath,null);else File.Move(tempState,statePath);return current+1;}
                finally{if(locked)mutex.ReleaseMutex();}
            }
        }
        /// <summary>
        /// Example: sequence 7 gives "007_title". Numbers of 1000 or more keep all their digits,
        /// and sequence 0 or less leaves the title unprefixed.
        /// </summary>
        public static string NumberedTitle(int sequence,string originalTitle){string title=string.IsNullOrWhiteSpace(originalTitle)?"原视频":originalTitle;return sequence>0?sequence.ToString("D3",CultureInfo.InvariantCulture)+"_"+title:title;}
        public static string SanitizeFileName(string value) {
            // Runs of control or reserved characters collapse to one underscore, and trailing dots
            // are removed. An empty result falls back to a timestamped default.
            string name=Regex.Replace(value??string.Empty,@"[\x00-\x1f<>:""/\\|?*]+","_").Trim().TrimEnd('.');
            if(string.IsNullOrWhiteSpace(name)) name="原视频_"+DateTime.Now.ToString("yyyyMMdd_HHmmss",CultureInfo.InvariantCulture);
            if(name.Length>100)name=TrimFileName(name,100);
            return name.Length==0?"原视频":name;
        }
        private static string TrimFileName(string name,int length){
            // Boundaries are the start indices of text elements. The cut lands on the start of the
            // last element that begins at or before length, so a surrogate pair starting at 99
            // with a limit of 100 is dropped whole.
            var boundaries=StringInfo.ParseCombiningCharacters(name);int safe=name.Length;for(int i=0;i<boundaries.Length;i++){if(boundaries[i]>length){safe=boundaries[i-1];break;}}
            if(safe>length)safe=boundaries.Length==0?0:boundaries[boundaries.Length-1];return name.Substring(0,safe).TrimEnd(' ','.');
        }
        internal static string ValidateOutputDirectory(string outputDirectory,string extension){
            // The final path must leave at least 14 characters for a name after the extension and
            // the two fixed allowances. With ".mp4", a directory of 229 or more characters is
            // rejected.
            string full;try{full=Path.GetFullPath(outputDirectory??string.Empty);}catch(PathTooLongException){throw new IOException(DeepDirectoryMessage);}int directoryLength=full.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar).Length+1;const int reservedChildBytes=7;const int numberPrefixBytes=5;
            if(full.Length>=248||(MaximumPathLength-directoryLength-SafeExtension(extension).Length-reservedChildBytes-numberPrefixBytes)<14)throw new IOException(DeepDirectoryMessage);return full;
        }
        private const string DeepDirectoryMessage="保存目录过深，请选择较短目录后重试。";
        private const int MaximumPathLength=259;
        public static string SafeExtension(string value) {
            // Examples: " .MP4" becomes ".mp4" and "mkv" becomes ".mkv". Null, "tar.gz" or
            // anything longer than five alphanumerics becomes ".mp4".
            string ext=(value??string.Empty).Trim().ToLowerInvariant(); if(!ext.StartsWith(".",StringComparison.Ordinal))ext="."+ext;
            return Regex.IsMatch(ext,@"^\.[a-z0-9]{1,5}$")?ext:".mp4";
        }
        public static string CreateUniquePath(string outputDirectory,string title,string extension) {
            return CreateUniquePath(outputDirectory,title,extension,null);
        }
        public static bool IsInsideRoot(string root,string candidate) {
            // Appending a separator to the root keeps "C:\Out" from matching "C:\Output\x".
            string fullRoot=Path.GetFullPath(root??string.Empty).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar; string fullCandidate=Path.GetFullPath(candidate??string.Empty); return fullCandidate.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase);
        }
        public static string PartPath(string finalPath){return finalPath+".part";}
        public static void ValidateMp4Header(string path) {
            if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))throw new FileNotFoundException("下载临时文件不存在。",path);
            var header=new byte[12]; using(var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){if(fs.Read(header,0,header.Length)!=header.Length)throw new InvalidDataException("下载结果过小，未通过 MP4 文件头校验。");}
            // An ISO base media file carries the "ftyp" box type in bytes 4 to 7.
            if(Encoding.ASCII.GetString(header,4,4)!="ftyp")throw new InvalidDataException("下载结果不是经过验证的 MP4 原视频。");
        }
        public static void CommitPart(string partPath,string finalPath){
            if(!File.Exists(partPath))throw new FileNotFoundException("下载临时文件不存在。",partPath);
            if(File.Exists(finalPath))throw new IOException("最终文件已存在，拒绝覆盖。",80);
            File.Move(partPath,finalPath);
        }
        /// <summary>
        /// Failures here are logged and swallowed, so cleanup never hides the exception that
        /// triggered it.
        /// </summary>
        public static void CleanupPart(string partPath){try{if(!string.IsNullOrWhiteSpace(partPath)&&File.Exists(partPath))File.Delete(partPath);}catch(Exception ex){QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,"OneCutFeature.cs:2968 OneCutFilePolicy.CleanupPart",null);}}
        public static void EnsureDiskSpace(string directory,long requiredBytes){
            if(requiredBytes<=0)return;
            // The reserve is the larger of 64 MiB and 5%, so a 2 GiB file needs about 2.1 GiB
            // free. If DriveInfo rejects the root, the check is skipped and logged.
            try{string root=Path.GetPathRoot(Path.GetFullPath(directory));var drive=new DriveInfo(root);long reserve=Math.Max(64L*1024*1024,requiredBytes/20);if(drive.AvailableFreeSpace<requiredBytes+reserve)throw new IOException("磁盘可用空间不足，无法保存完整原视频。");}catch(ArgumentException ex){QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,"OneCutFeature.cs:2982 OneCutFilePolicy.EnsureDiskSpace",null);}catch(NotSupportedException ex){QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,"OneCutFeature.cs:2983 OneCutFilePolicy.EnsureDiskSpace",null);}
        }
        public static string CreateUniquePath(string outputDirectory,string title,string extension,IEnumerable<string> reservedPaths) {
            var reserved=new HashSet<string>(reservedPaths??new string[0],StringComparer.OrdinalIgnoreCase);const int reservedChildBytes=7;const int numberPrefixBytes=5;
            string ext=SafeExtension(extension); string directory=ValidateOutputDirectory(outputDirectory,ext); string baseName=SanitizeFileName(title); int directoryLength=directory.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar).Length+1; int room=MaximumPathLength-directoryLength-ext.Length-reservedChildBytes-numberPrefixBytes;
            // Overlong names are cut to room-9 characters plus "_" and the first 8 hex digits of
            // the title's SHA-256, which fills exactly room. A numbering prefix that would not
            // survive the cut makes the call throw.
            if(baseName.Length>room){System.Text.RegularExpressions.Match number=Regex.Match(baseName,@"^\d+_");if(number.Success&&number.Length>room-9)throw new IOException(DeepDirectoryMessage);string digest;using(var sha=System.Security.Cryptography.SHA256.Create())digest=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(title??string.Empty))).Replace("-","").Substring(0,8).ToLowerInvariant();baseName=TrimFileName(baseName,room-9)+"_"+digest;}
            // Candidates run "name", "name (1)" up to "name (9999)". A name is skipped if a caller
            // has reserved it or if its final or .part file already exists.
            for(int i=0;i<10000;i++){ string name=i==0?baseName+ext:baseName+" ("+i.ToString(CultureInfo.InvariantCulture)+")"+ext; string fullPath=Path.GetFullPath(Path.Combine(directory,name)); if(!IsInsideRoot(directory,fullPath))throw new InvalidOperationException("目标文件路径超出下载目录。"); if(!reserved.Contains(fullPath)&&!File.Exists(fullPath)&&!File.Exists(PartPath(fullPath)))return fullPath; }
            throw new IOException("无法生成不重复的目标文件名。");
        }
    }
}
