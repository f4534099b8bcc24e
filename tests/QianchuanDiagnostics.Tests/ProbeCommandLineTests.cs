/*
 * Starts the diagnostics probe under mono as a child process, then checks its exit code and
 * standard output. RunProbe is the only launcher. It finds the executable next to the test
 * assembly, removes one environment variable, reads all of stdout and waits up to a minute. A
 * theory feeds malformed argument lines and expects exit code 2. A fact runs a full probe with
 * this process's id and a fresh profile name, and expects exit code 1 with a failure report.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QianchuanDiagnostics.Tests
{
    /// <summary>Runs QianchuanDiagnostics.exe as the main program starts it: mono, an id and the program folder.</summary>
    public class ProbeCommandLineTests
    {
        /// <summary>
        /// The test assembly's own folder comes from its code base URI. It is where the probe
        /// executable is expected, and it is also passed to the probe as an argument.
        /// </summary>
        private static readonly string ProgramFolder = Path.GetDirectoryName(new Uri(typeof(ProbeCommandLineTests).Assembly.CodeBase).LocalPath);

        private static (int ExitCode, string Output) RunProbe(params string[] args)
        {
            string exe = Path.Combine(ProgramFolder, "QianchuanDiagnostics.exe");
            Assert.True(File.Exists(exe), exe);
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables.Remove("DORBEREL_ANON_PIPE");
            using (Process process = Process.Start(start))
            {
                // Standard output is drained before WaitForExit, so the child cannot stall on a
                // full output buffer while the test waits.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "the probe did not finish");
                return (process.ExitCode, output.Trim());
            }
        }

        [Theory]
        [InlineData("123")]
        [InlineData("12345678901x")]
        [InlineData("1234567890123 {0} 0")]
        [InlineData("1234567890123 {0} 77 ABCDEF")]
        [InlineData("1234567890123")]
        public void BadArgumentsExitWithTwo(string line)
        {
            // {0} becomes the quoted program folder, for example "1234567890123 {0} 0" becomes
            // three arguments: the number, the quoted folder and 0.
            string[] args = string.Format(line, "\"" + ProgramFolder + "\"").Split(' ');
            Assert.Equal(2, RunProbe(args).ExitCode);
        }

        [Fact]
        public void OfflineProbeReportsThePublicPageAsUnavailable()
        {
            string profile = Guid.NewGuid().ToString("N");
            var result = RunProbe("7012345678901234567", "\"" + ProgramFolder + "\"", Process.GetCurrentProcess().Id.ToString(), profile);
            Assert.Equal(1, result.ExitCode);
            Assert.Contains("\"success\":false", result.Output);
            Assert.Contains("PUBLIC_PAGE_UNAVAILABLE", result.Output);
            // The fresh profile name must not leave a folder of that name under the temp
            // directory's resolver folder.
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "DorberelPublicResolver", profile)));
        }
    }
}
