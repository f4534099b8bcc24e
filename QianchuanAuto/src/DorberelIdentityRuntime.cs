/*
 * Produces a stable per-device identifier of the form "windows-" plus 32 lowercase hex digits,
 * scoped to the brand's storage vendor and product. Resolve locates the known data folder, takes a
 * named cross-process mutex, and then ResolveFiles returns the value in the shared record file. If
 * that file is absent, the value comes from the legacy file or is derived from the registry
 * MachineGuid, and it is written to the shared file. A static lock serialises callers within one
 * process, and the mutex serialises separate processes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
namespace QianchuanAuto
{
    /// <summary>
    /// Holds cloud login state as plain strings, each starting as an empty string rather than null.
    /// </summary>
    internal sealed class DorberelCloudSession
    {
        internal string UserId = string.Empty;
        internal string Phone = string.Empty;
        internal string DeviceId = string.Empty;
        internal string RefreshToken = string.Empty;
        internal string RefreshTokenExpiresAt = string.Empty;
        internal string RefreshOperationId = string.Empty;
    }
    internal static class DorberelStableDeviceIdentity
    {
        private static readonly Regex Valid = new Regex("^windows-[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        private static readonly object FileGate = new object();
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
        /// <summary>
        /// Hashes a fixed prefix, the scope and the GUID in 32-digit "N" form with SHA-256, keeping
        /// only the first 16 bytes. BitConverter gives "AB-CD-…" (47 characters), and removing the
        /// dashes leaves 32 hex digits that match Valid. A value that does not parse, or an empty
        /// GUID, throws instead of falling back to a random device.
        /// </summary>
        internal static string Derive(string machineGuid, string brandScope)
        {
            Guid guid;
            if (!Guid.TryParse(machineGuid, out guid) || guid == Guid.Empty) throw new InvalidDataException("无法读取稳定设备信息，未创建随机设备；请稍后重试");
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes("Dorberel.Device.v2\n" + brandScope + "\n" + guid.ToString("N"));
                try { return "windows-" + BitConverter.ToString(sha.ComputeHash(bytes), 0, 16).Replace("-", "").ToLowerInvariant(); }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
        }
        internal static string Resolve()
        {
            Guid known = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
            IntPtr raw; int hr = SHGetKnownFolderPath(ref known, 0, IntPtr.Zero, out raw);
            if (hr != 0) Marshal.ThrowExceptionForHR(hr);
            string dataRoot;
            try { dataRoot = Marshal.PtrToStringUni(raw); } finally { Marshal.FreeCoTaskMem(raw); }
            if (string.IsNullOrWhiteSpace(dataRoot)) throw new IOException("无法定位设备记录目录");
            string scope = BrandRuntime.StorageVendor + "/" + BrandRuntime.StorageProduct;
            string root = Path.Combine(dataRoot, BrandRuntime.StorageVendor, BrandRuntime.StorageProduct);
            string shared = Path.Combine(root, "DeviceIdentity", "device-v2.txt");
            string legacy = Path.Combine(root, "Login", "cloud-device-id-v1.txt");
            // Deterministic per scope, so every process with the same scope names the same mutex.
            string fallback = Derive("00000000-0000-0000-0000-000000000001", scope);
            using (Mutex gate = new Mutex(false, @"Local\Dorberel.DeviceIdentity." + fallback))
            {
                bool held = false;
                // An abandoned mutex still passes ownership to this thread, so it counts as held.
                // Waiting more than five seconds throws TimeoutException.
                try { try { held = gate.WaitOne(5000); } catch (AbandonedMutexException) { held = true; } if (!held) throw new TimeoutException("设备记录正在使用，请稍后重试"); return ResolveFiles(shared, legacy, () => ReadMachine(scope)); }
                finally { if (held) gate.ReleaseMutex(); }
            }
        }
        private static string ReadMachine(string scope)
        {
            // Picks the 64-bit view on a 64-bit OS so a 32-bit process reads the native key rather
            // than a redirected one. A missing key gives null, which Derive rejects.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey crypto = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                return Derive(crypto == null ? null : Convert.ToString(crypto.GetValue("MachineGuid"), CultureInfo.InvariantCulture), scope);
        }
        internal static string ResolveFiles(string shared, string legacy, Func<string> create)
        {
            lock (FileGate)
                return ResolveFilesLocked(shared, legacy, create);
        }
        private static string ResolveFilesLocked(string shared, string legacy, Func<string> create)
        {
            // An existing shared record always wins and is never rewritten. If its content is
            // invalid, ReadValid throws.
            if (File.Exists(shared)) return ReadValid(shared);
            string value = File.Exists(legacy) ? ReadValid(legacy) : create();
            if (!Valid.IsMatch(value ?? string.Empty)) throw new InvalidDataException("设备记录无效");
            Directory.CreateDirectory(Path.GetDirectoryName(shared));
            // Writing to a unique temporary file and then moving it means the shared path only
            // ever appears with complete content.
            string tmp = shared + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, value, new UTF8Encoding(false));
                try { File.Move(tmp, shared); }
                catch (IOException) { if (!File.Exists(shared)) throw; }
                return ReadValid(shared);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        private static string ReadValid(string path)
        {
            // Surrounding whitespace and newlines are trimmed before matching, so a hand-edited
            // file with a trailing newline is still accepted.
            string value = File.ReadAllText(path, Encoding.UTF8).Trim();
            if (!Valid.IsMatch(value)) throw new InvalidDataException("设备记录异常，已保留原文件，未创建新设备");
            return value;
        }
    }
}
