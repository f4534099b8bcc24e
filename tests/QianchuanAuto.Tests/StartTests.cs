using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>The start's own rules: the per-user instance slot and the helper switches' reading.</summary>
    public class StartTests
    {
        [Fact]
        public void SecondCopyHandsOverToTheFirstWindowAndEntersOnceTheSlotIsReleased()
        {
            TestBrand.Ensure();
            string slot = "Local\\qa-start-" + Guid.NewGuid().ToString("N"), activation = slot + ".activate";
            // Matches no process, so only the slot itself decides.
            string pattern = "^qa-no-process-" + Guid.NewGuid().ToString("N") + "$";
            UiThread.Run(async window =>
            {
                using (var first = new StartupInstanceGuard(slot, activation, false, pattern))
                {
                    Assert.Equal(StartupAdmission.Ready, first.Check());
                    // The second copy asks from another thread while the first window keeps its message loop.
                    Assert.Equal(StartupAdmission.ExistingWindow, await Task.Run(() =>
                    {
                        using (var second = new StartupInstanceGuard(slot, activation, false, pattern)) return second.EnterSilently(3000);
                    }));
                    // The recovery tool never hands over, so it needs no message loop of the first window.
                    Assert.Equal(StartupAdmission.Blocked, Task.Run(() =>
                    {
                        using (var recoveryTool = new StartupInstanceGuard(slot, activation, true, pattern)) return recoveryTool.Check();
                    }).Result);
                }
                using (var next = new StartupInstanceGuard(slot, activation, false, pattern)) Assert.Equal(StartupAdmission.Ready, next.Check());
            });
        }

        [Fact(Skip = "Takes about 5 minutes under Mono: the background self-tests' first 300-task check waits its full 180 s before failing (see OneCutTests.OneCutBackgroundSelfTestsPass); without the switch's hand-off to the pool it hangs at the plan-title check.")]
        public void OneCutSelfTestSwitchWritesItsResultFromTheWindowThread()
        {
            TestBrand.Ensure();
            string output = Path.Combine(Path.GetTempPath(), "qa-one-cut-self-test-" + Guid.NewGuid().ToString("N"), "result.txt");
            PropertyInfo path = typeof(Program).GetProperty("OneCutSelfTestOutputPath", BindingFlags.NonPublic | BindingFlags.Static);
            path.SetValue(null, output);
            try
            {
                // Program.Main writes the switch's result on its window thread, as here.
                UiThread.Start(() => typeof(Program).GetMethod("WriteOneCutSelfTestResult", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null), 420);
                // Whatever the self-tests found, the file holds it (under Mono the slow 300-task checks fail).
                Assert.Matches("^(PASS one-cut-feature|FAIL one-cut)", File.ReadAllText(output));
            }
            finally
            {
                path.SetValue(null, null);
                Environment.ExitCode = 0;
                Directory.Delete(Path.GetDirectoryName(output), true);
            }
        }

        [Fact]
        public void HelperSwitchValueBelongsToItsOwnPrefixAndTheFirstGivenWins()
        {
            MethodInfo read = typeof(Program).GetMethod("ReadArgumentValue", BindingFlags.NonPublic | BindingFlags.Static);
            string[] arguments =
            {
                "--DORBEREL-LOGIN-AUTHORIZE-EXISTING-ADMIN-RESULT= result.txt ",
                "--dorberel-login-authorize-existing-admin=admin",
                "--dorberel-login-authorize-existing-admin=later"
            };
            Func<string, object> value = prefix => read.Invoke(null, new object[] { arguments, prefix });
            Assert.Equal("admin", value("--dorberel-login-authorize-existing-admin="));
            Assert.Equal("result.txt", value("--dorberel-login-authorize-existing-admin-result="));
            Assert.Equal(string.Empty, value("--auto-plan-packet-self-test-output="));
        }
    }
}
