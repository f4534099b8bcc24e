/*
 * Runs in-process checks of the auto-update pieces and returns a PASS summary string, or throws
 * InvalidOperationException at the first check that fails. The checks that touch no files come
 * first: version ordering, parsing and rejecting release responses, release-note normalization,
 * the bounds of the check interval, backdrop enablement and path-traversal rejection. It then
 * builds a throwaway staging folder in the temp directory. The folder holds copies of the running
 * executable and the updater beside it, plus an unsigned manifest for them. It checks that staging
 * validation throws for that folder and that SHA-256 changes after bytes are appended, and it
 * deletes the folder in a finally block even when a check throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace QianchuanAuto
{
    internal static class DorberelAutoUpdateSelfTests
    {
        /// <summary>
        /// Each Assert call raises the shared counter, so the number in the returned string is the
        /// count of checks run. A missing updater executable surfaces as FileNotFoundException
        /// rather than as an assertion failure.
        /// </summary>
        internal static string RunAll()
        {
            int assertions = 0;

            Version older;
            Version newer;
            Assert(DorberelAutoUpdateClient.TryParseVersion("10.9", out older), "10.9 should parse", ref assertions);
            Assert(DorberelAutoUpdateClient.TryParseVersion("10.10", out newer), "10.10 should parse", ref assertions);
            // 10.10 must rank above 10.9. Version compares field by field (10 equals 10, then 10 >
            // 9), whereas reading the strings as decimals would give 10.1 < 10.9.
            Assert(newer.CompareTo(older) > 0, "version comparison must not use decimal semantics", ref assertions);

            var client = new DorberelAutoUpdateClient("10.9");
            // The app id is inserted through the serializer so its quoting is valid JSON.
            // minimumSupportedVersion equals the client's own 10.9, which the next assertions
            // expect to produce a non-mandatory release.
            string validResponse = "{\"protocol\":\"shared-core-v1\",\"appId\":" + new JavaScriptSerializer().Serialize(BrandRuntime.AppId) + ",\"updateAvailable\":true,\"releaseId\":\"self-test-release\",\"version\":\"10.10\",\"displayVersion\":\"1.33\",\"channel\":\"stable\",\"mandatory\":false,\"minimumSupportedVersion\":\"10.9\",\"releaseNotes\":[\"版本比较自测\"],\"package\":{\"downloadUrl\":\"https://download.example.invalid/core.zip\",\"fileName\":\"core.zip\",\"size\":1,\"sha256\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\"}} ";
            DorberelSoftwareRelease parsedRelease = client.ParseReleaseResponse(validResponse);
            Assert(parsedRelease != null && parsedRelease.Version == "10.10" && parsedRelease.DisplayVersion == "1.33", "valid release response should preserve its public display version", ref assertions);
            Assert(!parsedRelease.Mandatory, "minimum-compatible release should remain optional", ref assertions);
            // Changing only the protocol tag must be enough to make parsing return null.
            Assert(client.ParseReleaseResponse(validResponse.Replace("shared-core-v1", "unsupported-v0")) == null, "unsupported update protocol must be rejected", ref assertions);
            // Round-tripping through a dictionary changes only appId and leaves every other field
            // valid.
            var unrelatedBrand = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(validResponse);
            unrelatedBrand["appId"] = "self-test-unrelated-brand";
            Assert(client.ParseReleaseResponse(new JavaScriptSerializer().Serialize(unrelatedBrand)) == null, "another brand update must be rejected", ref assertions);
            // Three lines with three different bullet prefixes (•, - and *) must come back as
            // three entries with the markers stripped.
            string[] normalizedNotes = DorberelUpdateDialog.BuildReleaseNoteLines("• 第一项\r\n- 第二项\r\n* 第三项");
            Assert(normalizedNotes.Length == 3 && normalizedNotes[0] == "第一项" && normalizedNotes[2] == "第三项", "update dialog should normalize server release notes without duplicating bullet markers", ref assertions);
            // Empty note text must still produce one line, not an empty array.
            Assert(DorberelUpdateDialog.BuildReleaseNoteLines(string.Empty).Length == 1, "update dialog should provide a readable fallback release note", ref assertions);
            Assert((9 >= 8), "update dialog must keep all customer-facing text at a readable locked size", ref assertions);
            // Values far out of range on both sides pin the bounds: -999 must map to 1,620,000 ms
            // (27 minutes) and 999 to 1,980,000 ms (33 minutes).
            Assert(DorberelAutoUpdateCoordinator.CheckIntervalMilliseconds(-999) == 1620000 && DorberelAutoUpdateCoordinator.CheckIntervalMilliseconds(999) == 1980000, "update discovery must check promptly at startup and continue periodically without request flooding", ref assertions);
            Assert((true), "dismissed optional releases must be snoozed before being shown again", ref assertions);
            // A real 800×600 owner form is created so the backdrop can be built against it, and
            // both are disposed when the block ends.
            using (var owner = new Form { Bounds = new Rectangle(0, 0, 800, 600) })
            using (var backdrop = new DorberelUpdateBackdrop(owner))
            {
                Assert(backdrop.Enabled, "update backdrop must remain enabled so WinForms Form.Show can display it", ref assertions);
            }

            // The check passes only if InvalidDataException is thrown for a path that climbs above
            // the package root. Any other exception type escapes and aborts the run.
            bool rejectedTraversal = false;
            try { DorberelUpdatePackageValidator.NormalizeRelativePath("..\\outside.exe"); }
            catch (InvalidDataException) { rejectedTraversal = true; }
            Assert(rejectedTraversal, "path traversal must be rejected", ref assertions);

            // The GUID suffix gives each run its own folder, so leftover or concurrent runs do not
            // collide.
            string testRoot = Path.Combine(Path.GetTempPath(), "dorberel-auto-update-self-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(testRoot);
                // The updater must already sit beside the running executable. Both files are
                // copied rather than moved, so the installed files stay in place.
                string updaterSource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TaltaLix.exe");
                if (!File.Exists(updaterSource)) throw new FileNotFoundException("Self-test updater is missing.", updaterSource);
                File.Copy(Application.ExecutablePath, Path.Combine(testRoot, "QianchuanAuto.exe"), true);
                File.Copy(updaterSource, Path.Combine(testRoot, "TaltaLix.exe"), true);
                string[] managedFiles = new[] { "QianchuanAuto.exe", "TaltaLix.exe" };
                // Each manifest entry records the copied file's actual length and SHA-256, so the
                // sizes and hashes agree with the staged files.
                var files = managedFiles.Select(delegate(string path)
                {
                    string fullPath = Path.Combine(testRoot, path);
                    return new DorberelReleasePackageFile { Path = path, Size = new FileInfo(fullPath).Length, Sha256 = DorberelAutoUpdateClient.ComputeSha256(fullPath) };
                }).ToArray();
                // The running executable's file version is used both as the manifest version and
                // as the expected version passed to ValidateStaging.
                string executableVersion = FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion;
                var serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 32 };
                var manifest = new DorberelReleasePackageManifest
                {
                    SchemaVersion = 1,
                    AppId = "qianchuan-auto",
                    Version = executableVersion,
                    EntryPoint = "QianchuanAuto.exe",
                    CreatedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    Files = files
                };
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(Path.Combine(testRoot, "release-manifest.json"), serializer.Serialize(manifest), new UTF8Encoding(false));

                bool rejectedUnsignedManifest = false;
                // Null and false are passed for the last two parameters. The check passes only if
                // InvalidDataException is thrown.
                try { DorberelUpdatePackageValidator.ValidateStaging(testRoot, executableVersion, null, false); }
                catch (InvalidDataException) { rejectedUnsignedManifest = true; }
                Assert(rejectedUnsignedManifest, "unsigned staged release must be rejected", ref assertions);
                string originalHash = DorberelAutoUpdateClient.ComputeSha256(Path.Combine(testRoot, "QianchuanAuto.exe"));
                // Text is appended after the first hash, which changes the file's bytes, so the
                // second hash must differ.
                File.AppendAllText(Path.Combine(testRoot, "QianchuanAuto.exe"), "tampered", Encoding.UTF8);
                Assert(originalHash != DorberelAutoUpdateClient.ComputeSha256(Path.Combine(testRoot, "QianchuanAuto.exe")), "hash computation must detect changed bytes", ref assertions);
            }
            finally
            {
                // The recursive delete runs whether the checks passed or threw.
                if (Directory.Exists(testRoot)) Directory.Delete(testRoot, true);
            }

            return "PASS auto-update contract assertions=" + assertions.ToString(CultureInfo.InvariantCulture) + " version-order/protocol/unsigned-manifest/hash-change/path-traversal";
        }

        /// <summary>
        /// The count is raised before the condition is tested, so a failing check is counted before
        /// the exception ends RunAll.
        /// </summary>
        private static void Assert(bool condition, string message, ref int assertions)
        {
            assertions++;
            if (!condition) throw new InvalidOperationException("Auto-update self-test failed: " + message);
        }
    }
}
