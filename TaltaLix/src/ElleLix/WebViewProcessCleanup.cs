/*
 * Finds msedgewebview2 processes that belong to an installation, saves their identities in a
 * snapshot file, and later ends each one only if it still has the same start time and image.
 * Capture counts a process as owned when its image lies under the install directory, its
 * --user-data-dir resolves under it, its pid and start time match a saved record, or it descends
 * from a given parent with a matching start time. The met criteria travel with the identity.
 * SaveSnapshot writes the list, ReadSnapshot accepts it back only after location, SHA-256, parent
 * and timestamp checks, and End terminates with retries and returns an audit. Start times in
 * DateTime UTC ticks are the identity key, so a reused pid never matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ElleLix
{
    internal static class WebViewProcessCleanup
    {
        /// <summary>
        /// ReadSnapshot rejects a snapshot stored under any other name or folder.
        /// </summary>
        internal const string SnapshotName = "owned-webview-processes.json";
        private const uint Query = 4096u;
        private const uint Terminate = 1u;
        private const uint Synchronize = 1048576u;
        private const uint WaitTimeout = 258u;

        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", EntryPoint = "GetProcessTimes", SetLastError = true)]
        private static extern bool GetProcessTimes(IntPtr handle, out FileTime created, out FileTime exited,
            out FileTime kernel, out FileTime user);

        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", CharSet = CharSet.Unicode,
            SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr handle, int flags, StringBuilder value,
            ref int size);

        [DllImport("kernel32.dll", EntryPoint = "CreateToolhelp32Snapshot", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

        [DllImport("kernel32.dll", EntryPoint = "Process32First", CharSet = CharSet.Unicode)]
        private static extern bool Process32First(IntPtr snapshot, ref Entry entry);

        [DllImport("kernel32.dll", EntryPoint = "Process32Next", CharSet = CharSet.Unicode)]
        private static extern bool Process32Next(IntPtr snapshot, ref Entry entry);

        [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")]
        private static extern int NtQueryInformationProcess(IntPtr handle, int infoClass, IntPtr buffer, int size,
            out int needed);

        [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr handle, IntPtr address, byte[] buffer, IntPtr size,
            out IntPtr read);

        [DllImport("kernel32.dll", EntryPoint = "IsWow64Process", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr handle, out bool wow64);

        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr handle, uint exitCode);

        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", EntryPoint = "GetFullPathName", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFullPathName(string path, uint size, StringBuilder buffer, IntPtr part);

        /// <summary>
        /// Splits a command line using the shell's quoting rules; the returned block is freed with
        /// LocalFree in ParseUserDataDirectory's finally.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CommandLineToArgvW(string commandLine, out int count);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        private static extern IntPtr LocalFree(IntPtr memory);

        /// <summary>
        /// Produces an absolute, backslash-only path without a trailing backslash, or null.
        /// Extended-length prefixes are stripped, so \\?\UNC\srv\share becomes \\srv\share and
        /// \\?\C:\x becomes C:\x. Device paths, embedded NULs and drive-relative forms like C:foo
        /// give null. Relative paths resolve against currentDirectory, which is normalized too, so
        /// a null currentDirectory makes any relative path null.
        /// </summary>
        internal static string NormalizePath(string path, string currentDirectory)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                path = path.Replace('/', '\\');
                if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                {
                    path = @"\\" + path.Substring(8);
                }
                else if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
                {
                    path = path.Substring(4);
                }
                if (path.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase) || path.IndexOf('\0') >= 0)
                {
                    return null;
                }
                var rooted = path.StartsWith(@"\\", StringComparison.Ordinal) ||
                             path.Length >= 3 && path[1] == ':' && path[2] == '\\';
                if (!rooted)
                {
                    if (path.Length >= 2 && path[1] == ':') return null;
                    var current = NormalizePath(currentDirectory, null);
                    if (current == null) return null;
                    // A leading backslash means the root of the current drive: with current
                    // C:\app, \logs becomes C:\logs, while data becomes C:\app\data.
                    path = path.StartsWith(@"\", StringComparison.Ordinal)
                        ? Path.GetPathRoot(current).TrimEnd('\\') + @"\" + path.TrimStart('\\')
                        : current + @"\" + path;
                }
                string full;
                try
                {
                    full = Path.GetFullPath(path);
                }
                catch (PathTooLongException)
                {
                    // When the managed call rejects a long path, the native call gets a
                    // 32768-character buffer; a zero result or one that fills the buffer gives
                    // null.
                    var buffer = new StringBuilder(32768);
                    var length = GetFullPathName(path, (uint)buffer.Capacity, buffer, IntPtr.Zero);
                    if (length == 0 || length >= buffer.Capacity) return null;
                    full = buffer.ToString();
                }
                // A drive root comes out as C: without its backslash, which IsSameOrChild relies
                // on when it appends a backslash.
                return full.TrimEnd('\\');
            }
            catch (ArgumentException)
            {
                // Malformed or denied paths give null; other exception types still propagate.
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
            catch (SecurityException)
            {
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive containment on normalized paths; appending a backslash keeps C:\app
        /// from matching C:\app2. A relative path on either side normalizes to null and gives
        /// false.
        /// </summary>
        internal static bool IsSameOrChild(string path, string root)
        {
            path = NormalizePath(path, null);
            root = NormalizePath(root, null);
            return path != null && root != null &&
                   (string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the single --user-data-dir value in normalized form, accepting both
        /// --user-data-dir=path and --user-data-dir path and skipping argument 0. It gives null
        /// when the flag is absent, a value fails to normalize, or two occurrences disagree;
        /// C:\app\wv and C:\APP\WV\ agree because comparison ignores case and the trailing
        /// backslash is trimmed.
        /// </summary>
        internal static string ParseUserDataDirectory(string commandLine, string currentDirectory)
        {
            if (string.IsNullOrWhiteSpace(commandLine)) return null;
            int count;
            var arguments = CommandLineToArgvW(commandLine, out count);
            if (arguments == IntPtr.Zero) return null;
            try
            {
                string result = null;
                for (var i = 1; i < count; i++)
                {
                    // The argv block is an array of string pointers, so entry i sits at offset i *
                    // IntPtr.Size.
                    var argument = Marshal.PtrToStringUni(Marshal.ReadIntPtr(arguments, i * IntPtr.Size));
                    string value;
                    if (argument.StartsWith("--user-data-dir=", StringComparison.OrdinalIgnoreCase))
                    {
                        // 16 is the length of the prefix --user-data-dir=.
                        value = argument.Substring(16);
                    }
                    else
                    {
                        if (!string.Equals(argument, "--user-data-dir", StringComparison.OrdinalIgnoreCase) ||
                            i + 1 >= count)
                        {
                            continue;
                        }
                        // The separate-flag form consumes the next argument as its value; a
                        // trailing flag with nothing after it is skipped.
                        i++;
                        value = Marshal.PtrToStringUni(Marshal.ReadIntPtr(arguments, i * IntPtr.Size));
                    }
                    var normalized = NormalizePath(value, currentDirectory);
                    if (normalized == null ||
                        result != null && !string.Equals(result, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    result = normalized;
                }
                return result;
            }
            finally
            {
                LocalFree(arguments);
            }
        }

        /// <summary>
        /// Creation time as DateTime UTC ticks, or 0 when the query fails or the value can't be
        /// converted; callers treat 0 as unknown.
        /// </summary>
        private static long StartTime(IntPtr handle)
        {
            FileTime created, exited, kernel, user;
            if (!GetProcessTimes(handle, out created, out exited, out kernel, out user)) return 0;
            try
            {
                return DateTime.FromFileTimeUtc((long)created.High << 32 | created.Low).Ticks;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Full image path read into a 32768-character buffer; null on failure.
        /// </summary>
        private static string Image(IntPtr handle)
        {
            var buffer = new StringBuilder(32768);
            var size = buffer.Capacity;
            if (!QueryFullProcessImageName(handle, 0, buffer, ref size)) return null;
            return buffer.ToString();
        }

        /// <summary>
        /// Reads another process's command line in two queries: the first, with no buffer, is used
        /// only for the needed size, which must be at least one counted-string header and at most
        /// 131072 bytes. The second fills a buffer whose header must point back inside that same
        /// allocation.
        /// </summary>
        private static string CommandLine(IntPtr handle)
        {
            int needed;
            NtQueryInformationProcess(handle, 60, IntPtr.Zero, 0, out needed);
            if (needed < Marshal.SizeOf(typeof(NativeString)) || needed > 131072) return null;
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                var size = needed;
                if (NtQueryInformationProcess(handle, 60, buffer, size, out needed) < 0) return null;
                var value = (NativeString)Marshal.PtrToStructure(buffer, typeof(NativeString));
                var offset = value.Buffer.ToInt64() - buffer.ToInt64();
                // Length counts bytes, so it must be even and is halved for characters; e.g. 200
                // bytes at offset 16 in a 216-byte buffer passes and yields 100 characters.
                if (value.Length == 0 || value.Length % 2 != 0 || offset < 0 || offset + value.Length > size)
                {
                    return null;
                }
                return Marshal.PtrToStringUni(value.Buffer, value.Length / 2);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Reads exactly count bytes, from 1 to 65536, from the target; a partial read or a
        /// non-positive address gives null.
        /// </summary>
        private static byte[] Read(IntPtr handle, long address, int count)
        {
            if (address <= 0 || count <= 0 || count > 65536) return null;
            var buffer = new byte[count];
            IntPtr read;
            if (!ReadProcessMemory(handle, new IntPtr(address), buffer, new IntPtr(count), out read) ||
                read.ToInt64() != count)
            {
                return null;
            }
            return buffer;
        }

        /// <summary>
        /// Reads a process's current directory from its memory, used by Capture only to resolve a
        /// relative --user-data-dir. The start-time check ties the handle to the identity Capture
        /// saw. It finds peb, follows a pointer at a fixed offset to a parameters block, then reads
        /// a counted string header there, with offsets and widths depending on whether the target
        /// is 32-bit.
        /// </summary>
        private static string CurrentDirectory(int pid, long started)
        {
            var handle = OpenProcess(0x0410u, false, pid);
            if (handle == IntPtr.Zero) return null;
            try
            {
                if (StartTime(handle) != started) return null;
                bool wow64;
                if (!IsWow64Process(handle, out wow64)) return null;
                var is32Bit = !Environment.Is64BitOperatingSystem || wow64;
                // A 32-bit build of this code does not inspect 64-bit targets.
                if (IntPtr.Size == 4 && !is32Bit) return null;
                int needed;
                long peb;
                var information = Marshal.AllocHGlobal(IntPtr.Size * 6);
                try
                {
                    // A 64-bit caller reading a 32-bit target uses a query whose result is one
                    // pointer at offset 0; otherwise the six-pointer result holds peb in its
                    // second slot.
                    if (IntPtr.Size == 8 && is32Bit)
                    {
                        if (NtQueryInformationProcess(handle, 26, information, IntPtr.Size, out needed) < 0)
                        {
                            return null;
                        }
                        peb = Marshal.ReadIntPtr(information).ToInt64();
                    }
                    else
                    {
                        if (NtQueryInformationProcess(handle, 0, information, IntPtr.Size * 6, out needed) < 0)
                        {
                            return null;
                        }
                        peb = Marshal.ReadIntPtr(information, IntPtr.Size).ToInt64();
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(information);
                }
                // Target widths: 4-byte pointers and an 8-byte string header for 32-bit, 8 and 16
                // for 64-bit; the text address sits at offset 4 or 8 in that header.
                var pointerSize = is32Bit ? 4 : 8;
                var parametersPointer = Read(handle, peb + (is32Bit ? 16 : 32), pointerSize);
                if (parametersPointer == null) return null;
                long parameters = is32Bit
                    ? BitConverter.ToUInt32(parametersPointer, 0)
                    : BitConverter.ToInt64(parametersPointer, 0);
                var directory = Read(handle, parameters + (is32Bit ? 36 : 56), is32Bit ? 8 : 16);
                if (directory == null) return null;
                int length = BitConverter.ToUInt16(directory, 0);
                long address = is32Bit ? BitConverter.ToUInt32(directory, 4) : BitConverter.ToInt64(directory, 8);
                // Length is a byte count of UTF-16 text, so zero or odd lengths are rejected
                // before reading.
                if (length == 0 || length % 2 != 0) return null;
                var text = Read(handle, address, length);
                return text == null ? null : NormalizePath(Encoding.Unicode.GetString(text), null);
            }
            catch (ArgumentException)
            {
                // Argument errors give null; other exceptions propagate to the caller.
                return null;
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Maps each pid to its parent pid from one process snapshot; a -1 handle means the
        /// snapshot failed, leaving the map empty, and every Descendant check then fails.
        /// </summary>
        private static Dictionary<int, int> Parents()
        {
            var parents = new Dictionary<int, int>();
            var snapshot = CreateToolhelp32Snapshot(2u, 0u);
            if (snapshot == new IntPtr(-1)) return parents;
            try
            {
                var entry = new Entry { Size = (uint)Marshal.SizeOf(typeof(Entry)) };
                if (Process32First(snapshot, ref entry))
                {
                    do
                    {
                        parents[(int)entry.Id] = (int)entry.ParentId;
                    } while (Process32Next(snapshot, ref entry));
                }
            }
            finally
            {
                CloseHandle(snapshot);
            }
            return parents;
        }

        /// <summary>
        /// Start time of a still-running process, or 0 if it can't be opened or a zero-timeout wait
        /// returns 0, meaning it has exited.
        /// </summary>
        private static long ProcessStart(int pid)
        {
            var handle = OpenProcess(Synchronize | Query, false, pid);
            if (handle == IntPtr.Zero) return 0;
            try
            {
                return WaitForSingleObject(handle, 0u) == 0u ? 0 : StartTime(handle);
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Start time of pid only while it runs and its image lies under installDirectory;
        /// otherwise 0, meaning no owned parent.
        /// </summary>
        internal static long OwnedParentStart(int pid, string installDirectory)
        {
            var handle = OpenProcess(Synchronize | Query, false, pid);
            if (handle == IntPtr.Zero) return 0;
            try
            {
                return WaitForSingleObject(handle, 0u) != 0u && IsSameOrChild(Image(handle), installDirectory)
                    ? StartTime(handle) : 0;
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Walks parent links from pid toward parent, requiring at each step that both processes
        /// run with known start times and the child started no earlier than its parent, so a reused
        /// parent pid held by a newer process breaks the chain. The visited set stops cycles, and
        /// starts caches times across calls. E.g. 30 -&gt; 20 -&gt; 10 with starts 300, 200, 100
        /// and parentStarted 100 succeeds; if 20 started at 350, the link fails.
        /// </summary>
        private static bool Descendant(int pid, int parent, long parentStarted, Dictionary<int, int> parents,
            Dictionary<int, long> starts)
        {
            if (parent <= 0 || parentStarted <= 0) return false;
            var visited = new HashSet<int>();
            while (pid != parent && visited.Add(pid))
            {
                int next;
                if (!parents.TryGetValue(pid, out next) || next <= 0) return false;
                long childStart, nextStart;
                if (!starts.TryGetValue(pid, out childStart))
                {
                    starts[pid] = childStart = ProcessStart(pid);
                }
                if (!starts.TryGetValue(next, out nextStart))
                {
                    starts[next] = nextStart = ProcessStart(next);
                }
                if (childStart == 0 || nextStart == 0 || childStart < nextStart) return false;
                pid = next;
            }
            long recorded;
            // When pid equals parent on entry no step runs, and success depends on parent's start
            // already being in starts.
            return pid == parent && starts.TryGetValue(parent, out recorded) && recorded == parentStarted;
        }

        /// <summary>
        /// Scans every msedgewebview2 process and returns those meeting at least one ownership
        /// criterion, skipping any whose start time or image can't be read, whose image file name
        /// differs, or that has exited. A saved entry needs a positive pid and start time, and a
        /// later one replaces an earlier one with the same pid. audit may be null; when given, it
        /// counts unreadable identities, missing command lines and unowned skips.
        /// </summary>
        internal static List<WebViewProcessIdentity> Capture(string installDirectory, int parent, long parentStarted,
            IEnumerable<WebViewProcessIdentity> saved, WebViewCleanupAudit audit)
        {
            var parents = Parents();
            var starts = new Dictionary<int, long>();
            var recorded = new Dictionary<int, WebViewProcessIdentity>();
            if (saved != null)
            {
                foreach (var item in saved)
                {
                    if (item != null && item.ProcessId > 0 && item.StartTimeUtcTicks > 0)
                    {
                        recorded[item.ProcessId] = item;
                    }
                }
            }
            var owned = new List<WebViewProcessIdentity>();
            foreach (var process in Process.GetProcessesByName("msedgewebview2"))
            {
                using (process)
                {
                    int pid;
                    try
                    {
                        pid = process.Id;
                    }
                    catch
                    {
                        continue;
                    }
                    // A process this caller can't open is counted and skipped rather than thrown.
                    var handle = OpenProcess(Synchronize | Query, false, pid);
                    if (handle == IntPtr.Zero)
                    {
                        if (audit != null) audit.IdentityUnavailable++;
                        continue;
                    }
                    try
                    {
                        var started = StartTime(handle);
                        var image = Image(handle);
                        if (started == 0 || image == null ||
                            !string.Equals(Path.GetFileName(image), "msedgewebview2.exe",
                                StringComparison.OrdinalIgnoreCase) ||
                            WaitForSingleObject(handle, 0u) == 0u)
                        {
                            if (audit != null) audit.IdentityUnavailable++;
                            continue;
                        }
                        // Seeds the start-time cache so Descendant reuses this value.
                        starts[pid] = started;
                        var criteria = new List<string>();
                        if (IsSameOrChild(image, installDirectory)) criteria.Add("install-image");
                        var commandLine = CommandLine(handle);
                        if (commandLine == null && audit != null) audit.CommandLineUnavailable++;
                        // Tries first without a working directory; only when the command line
                        // mentions --user-data-dir and that attempt fails is the process's own
                        // current directory read to resolve a relative value.
                        var userData = ParseUserDataDirectory(commandLine, null);
                        if (userData == null && commandLine != null &&
                            commandLine.IndexOf("--user-data-dir", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            userData = ParseUserDataDirectory(commandLine, CurrentDirectory(pid, started));
                        }
                        if (userData != null && IsSameOrChild(userData, installDirectory))
                        {
                            criteria.Add("install-user-data-dir");
                        }
                        WebViewProcessIdentity previous;
                        // A saved pid counts only with the same start time, so a reused pid
                        // doesn't inherit ownership.
                        if (recorded.TryGetValue(pid, out previous) && previous.StartTimeUtcTicks == started)
                        {
                            criteria.Add("recorded-pid-start-time");
                        }
                        if (Descendant(pid, parent, parentStarted, parents, starts))
                        {
                            criteria.Add("live-parent-pid-start-time");
                        }
                        if (criteria.Count > 0)
                        {
                            owned.Add(new WebViewProcessIdentity
                            {
                                ProcessId = pid,
                                StartTimeUtcTicks = started,
                                ImagePath = image,
                                UserDataDirectory = userData,
                                Criteria = criteria.ToArray()
                            });
                        }
                        else if (audit != null)
                        {
                            audit.UnownedSkipped++;
                        }
                    }
                    finally
                    {
                        CloseHandle(handle);
                    }
                }
            }
            return owned;
        }

        /// <summary>
        /// Captures owned processes using only live criteria, with no saved records, and writes
        /// them with the parent's identity and capture time to SnapshotName in jobDirectory,
        /// returning that path. The parent check runs after Capture, so a parent that ended or
        /// changed during the scan throws InvalidDataException before anything is written; a null
        /// normalized install directory or non-positive start throws too.
        /// </summary>
        internal static string SaveSnapshot(string jobDirectory, string installDirectory, int parent, long started)
        {
            var snapshot = new WebViewProcessSnapshot
            {
                SchemaVersion = 1,
                ParentProcessId = parent,
                ParentStartTimeUtcTicks = started,
                InstallDirectory = NormalizePath(installDirectory, null),
                CapturedAtUtc = DateTime.UtcNow.ToString("o"),
                Processes = Capture(installDirectory, parent, started, null, null).ToArray()
            };
            if (snapshot.InstallDirectory == null || started <= 0 || ProcessStart(parent) != started)
            {
                throw new InvalidDataException("主程序进程身份已变化，未启动更新。");
            }
            var path = Path.Combine(jobDirectory, SnapshotName);
            UpdateRecovery.DurableJson(path, snapshot);
            return path;
        }

        /// <summary>
        /// Returns saved identities only if every check passes and an empty array otherwise;
        /// failures never throw but go to audit.SnapshotStatus, so audit must be non-null whenever
        /// path is not blank.
        /// </summary>
        internal static WebViewProcessIdentity[] ReadSnapshot(string path, string sha256, string resultFile,
            string installDirectory, int parent, long started, WebViewCleanupAudit audit)
        {
            if (string.IsNullOrWhiteSpace(path)) return new WebViewProcessIdentity[0];
            try
            {
                // The snapshot must sit in resultFile's folder under SnapshotName; any other
                // location is rejected before reading.
                var expected = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(resultFile)), SnapshotName);
                if (!string.Equals(NormalizePath(path, null), NormalizePath(expected, null),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("unexpected-location");
                }
                var bytes = File.ReadAllBytes(path);
                // Files over 1 MiB, or an empty expected hash, are refused before hashing.
                if (bytes.Length > 1048576 || string.IsNullOrEmpty(sha256))
                {
                    throw new InvalidDataException("invalid-size-or-hash");
                }
                string actual;
                using (var hash = SHA256.Create())
                {
                    // Hex digest without dashes, compared case-insensitively with sha256.
                    actual = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
                }
                if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("hash-mismatch");
                }
                // A leading byte order mark is stripped before deserializing.
                var snapshot = new JavaScriptSerializer().Deserialize<WebViewProcessSnapshot>(
                    Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
                DateTime captured;
                // The snapshot must match the current parent pid, parent start time and install
                // directory, and its capture time must lie between the parent's start and one
                // minute past now; a capture time before the parent started means another parent
                // run. At most 4096 processes are accepted.
                if (snapshot == null || snapshot.SchemaVersion != 1 || snapshot.ParentProcessId != parent ||
                    started <= 0 || snapshot.ParentStartTimeUtcTicks != started ||
                    !string.Equals(NormalizePath(snapshot.InstallDirectory, null),
                        NormalizePath(installDirectory, null), StringComparison.OrdinalIgnoreCase) ||
                    !DateTime.TryParse(snapshot.CapturedAtUtc, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out captured) ||
                    captured.ToUniversalTime().Ticks < started ||
                    captured.ToUniversalTime() > DateTime.UtcNow.AddMinutes(1) ||
                    snapshot.Processes == null || snapshot.Processes.Length > 4096)
                {
                    throw new InvalidDataException("identity-mismatch");
                }
                audit.SnapshotStatus = "verified";
                return snapshot.Processes;
            }
            catch (Exception error)
            {
                // Records the exception type and message, e.g. ignored: InvalidDataException:
                // hash-mismatch.
                audit.SnapshotStatus = "ignored: " + error.GetType().Name + ": " + error.Message;
                return new WebViewProcessIdentity[0];
            }
        }

        /// <summary>
        /// Leans toward alive: an open failure other than error 87 counts as alive, and so does an
        /// unreadable start time on a running handle. Only error 87, a different start time, or an
        /// exited handle give false.
        /// </summary>
        internal static bool IsAlive(WebViewProcessIdentity item)
        {
            var handle = OpenProcess(Synchronize | Query, false, item.ProcessId);
            if (handle == IntPtr.Zero) return Marshal.GetLastWin32Error() != 87;
            try
            {
                var started = StartTime(handle);
                return (started == 0 || started == item.StartTimeUtcTicks) && WaitForSingleObject(handle, 0u) != 0u;
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Ends one recorded process and returns its audit. Entries without criteria, or whose
        /// image name isn't msedgewebview2.exe, are skipped without opening anything. Before
        /// terminating, start time and full image path must still match the record, otherwise the
        /// process is left alone. Termination is tried up to retries times, each followed by a wait
        /// of waitMilliseconds; with retries of 0 or less nothing is tried and Action stays unset.
        /// </summary>
        internal static WebViewProcessAudit End(WebViewProcessIdentity item, int retries, int waitMilliseconds)
        {
            var audit = new WebViewProcessAudit
            {
                ProcessId = item.ProcessId,
                StartTimeUtcTicks = item.StartTimeUtcTicks,
                ImagePath = item.ImagePath,
                UserDataDirectory = item.UserDataDirectory,
                Criteria = item.Criteria
            };
            if (item.Criteria == null || item.Criteria.Length == 0 ||
                !string.Equals(Path.GetFileName(item.ImagePath), "msedgewebview2.exe",
                    StringComparison.OrdinalIgnoreCase))
            {
                audit.Action = "missing-ownership-skipped";
                audit.CompletedAtUtc = DateTime.UtcNow.ToString("o");
                return audit;
            }
            var handle = OpenProcess(Synchronize | Query | Terminate, false, item.ProcessId);
            if (handle == IntPtr.Zero)
            {
                audit.NativeError = Marshal.GetLastWin32Error();
                // Error 87 on open is recorded as already-exited; any other error as open-denied.
                audit.Action = audit.NativeError == 87 ? "already-exited" : "open-denied";
            }
            else
            {
                try
                {
                    var started = StartTime(handle);
                    if (started == 0)
                    {
                        audit.Action = "identity-unavailable-skipped";
                        // NativeError is read after the failed start-time query.
                        audit.NativeError = Marshal.GetLastWin32Error();
                    }
                    else if (started != item.StartTimeUtcTicks ||
                             !string.Equals(Image(handle), item.ImagePath, StringComparison.OrdinalIgnoreCase))
                    {
                        audit.Action = "identity-changed-skipped";
                    }
                    else if (WaitForSingleObject(handle, 0u) == 0u)
                    {
                        audit.Action = "already-exited";
                    }
                    else
                    {
                        for (var attempt = 1; attempt <= retries; attempt++)
                        {
                            audit.Attempts = attempt;
                            var terminated = TerminateProcess(handle, 0u);
                            audit.NativeError = terminated ? 0 : Marshal.GetLastWin32Error();
                            var wait = WaitForSingleObject(handle, (uint)waitMilliseconds);
                            if (wait == 0u)
                            {
                                // A failed terminate followed by a signaled wait means the process
                                // ended by itself meanwhile.
                                audit.Action = terminated ? "terminated" : "exited-during-termination";
                                break;
                            }
                            // Action keeps the last attempt's outcome; a failed terminate with
                            // native error 5 stops retrying, while timeouts and other failures try
                            // again.
                            audit.Action = !terminated ? "terminate-denied"
                                : wait == WaitTimeout ? "terminate-timeout" : "wait-failed";
                            if (!terminated && audit.NativeError == 5) break;
                        }
                    }
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
            audit.CompletedAtUtc = DateTime.UtcNow.ToString("o");
            return audit;
        }

        /// <summary>
        /// Sequential layout filled by the process snapshot calls; Size must hold the struct size
        /// before the first call, as Parents sets it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Entry
        {
            public uint Size;
            public uint Usage;
            public uint Id;
            public IntPtr Heap;
            public uint Module;
            public uint Threads;
            public uint ParentId;
            public int Priority;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Exe;
        }

        /// <summary>
        /// StartTime joins the halves as High &lt;&lt; 32 | Low into one 64-bit file time.
        /// </summary>
        private struct FileTime
        {
            public uint Low;
            public uint High;
        }

        /// <summary>
        /// Counted UTF-16 string header whose Length is in bytes, not characters.
        /// </summary>
        private struct NativeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }
    }
}
