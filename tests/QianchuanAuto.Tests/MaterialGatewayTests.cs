/*
 * Tests QianchuanWebViewMaterialGateway against a per-instance temporary data root, which the
 * constructor creates and Dispose deletes. Task builds a background material task whose snapshot
 * names the account, advertiser, plan and video. Each gateway takes a resolver from account id to
 * AccountSession, and the tests check the typed exceptions and reason codes it raises for a
 * session it cannot use. The last test runs the gateway's static self-test routines and only
 * checks that their reports name the expected cases.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using QianchuanAuto;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// The WebView material gateway (upload a one-cut video into a plan through the account's
    /// page session): the job as far as the stand-in browser lets it run, then the rules it rests on.
    /// </summary>
    public sealed class MaterialGatewayTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form gives a new directory for each test instance, so tests never share
        /// files.
        /// </summary>
        private readonly string dataRoot = Path.Combine(Path.GetTempPath(), "gateway-tests-" + Guid.NewGuid().ToString("N"));

        public MaterialGatewayTests()
        {
            TestBrand.Ensure();
            Directory.CreateDirectory(dataRoot);
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a file still held open does not fail cleanup;
            // other errors still surface.
            try { Directory.Delete(dataRoot, true); } catch (IOException) { }
        }

        /// <summary>
        /// The snapshot's AccountId must match the resolver's id and AdvertiserId "101" matches the
        /// session's in-memory advertiser in the first test.
        /// </summary>
        private OneCutBackgroundMaterialTask Task(string video)
        {
            return new OneCutBackgroundMaterialTask
            {
                LocalTaskId = "t1",
                Snapshot = new OneCutImmutableTaskSnapshot
                {
                    AccountId = "account-test", AdvertiserId = "101", TargetPlanId = "plan-test", BatchId = "b1",
                    DownloadPath = video, UploadParametersJson = "{\"title_mode\":\"manual\",\"manual_title\":\"测试标题\"}"
                }
            };
        }

        [Fact]
        public async Task UploadLookupRunsThroughTheLeaseToTheAccountPage()
        {
            string video = Path.Combine(dataRoot, "v.mp4");
            // The content does not matter; the video only needs to exist on disk.
            File.WriteAllBytes(video, new byte[1024]);
            var session = new AccountSession { HasEverLoggedIn = true, QianchuanBindingConfirmed = true, QianchuanAdvertiserIdInMemory = "101" };
            session.QianchuanWebView = new WebView2();
            // The resolver returns the session only for "account-test", the snapshot's AccountId,
            // and null for any other id.
            using (var gateway = new QianchuanWebViewMaterialGateway(id => id == "account-test" ? session : null, null, dataRoot))
            {
                // The lease prepares the shared session and then asks the page; the stand-in
                // browser never initialises its page, so the task is requeued as starting.
                var error = await Assert.ThrowsAsync<OneCutPlatformSessionStartingException>(
                    () => gateway.FindExistingAsync(Task(video), CancellationToken.None));
                Assert.Equal("SESSION_STARTING", error.ReasonCode);
                Assert.Contains("WebView", error.Message);
            }
        }

        [Fact]
        public async Task AccountThatNeverLoggedInPausesItsQueue()
        {
            var session = new AccountSession { HasEverLoggedIn = false, QianchuanBindingConfirmed = true };
            // This resolver hands the same never-logged-in session to any account id.
            using (var gateway = new QianchuanWebViewMaterialGateway(id => session, null, dataRoot))
            {
                var error = await Assert.ThrowsAsync<OneCutAccountUploadPauseException>(
                    () => gateway.ConfirmAndBindAsync(Task("missing.mp4"), new OneCutPlatformUploadResult { PlatformVideoId = "v1" }, CancellationToken.None));
                Assert.Equal("LOGIN_EXPIRED", error.ReasonCode);
            }
        }

        [Fact]
        public async Task PlanTitleJournalAndSharedLeaseRules()
        {
            // Each self-test returns a report, and the assertion only requires the named case to
            // appear in it.
            Assert.Contains("parallel-journal-merge", await QianchuanWebViewMaterialGateway.RunPlanTitleInitializationSelfTestsAsync(dataRoot));
            Assert.Contains("single-initialization", await QianchuanWebViewMaterialGateway.RunSharedSessionLeaseSelfTestsAsync());
        }
    }
}
