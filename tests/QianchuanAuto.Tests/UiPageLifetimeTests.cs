using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using QianchuanAuto;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// The page-lifetime rules the web hosts rely on, driven the way a host drives them: a hidden
    /// page control owning a UiPageLifetime, `using (UiPageLifetime.KeepAlive(this))` around its
    /// async work, Activate when the user opens it, and the update check asking for blockers.
    /// </summary>
    public sealed class UiPageLifetimeTests
    {
        private sealed class Page : Panel
        {
            internal int Releases, Restores;
            internal bool Busy, UpdateBusy;
            internal readonly UiPageLifetime Lifetime;

            internal Page(string title, bool separateUpdateCheck = false)
            {
                Lifetime = new UiPageLifetime(this, title, () => (WebView2)null, () => Busy,
                    () => Releases++, () => Restores++, null, false,
                    separateUpdateCheck ? (Func<bool>)(() => UpdateBusy) : null);
            }
        }

        private static string[] Blockers()
        {
            return UiPageLifetime.GetSoftwareUpdateBlockersAsync().GetAwaiter().GetResult().ToArray();
        }

        [Fact]
        public void NestedKeepAliveBlocksUpdateUntilTheOutermostIsReleased()
        {
            using (var page = new Page("首页"))
            {
                Assert.Empty(Blockers());
                IDisposable outer = UiPageLifetime.KeepAlive(page);
                IDisposable inner = UiPageLifetime.KeepAlive(page);
                Assert.Equal(new[] { "首页：任务正在运行或状态尚未确认" }, Blockers());
                inner.Dispose();
                inner.Dispose(); // a second dispose of the same handle releases nothing more
                Assert.NotEmpty(Blockers());
                // a control inside the page finds the page's lifetime and its keep-alives
                var child = new Panel();
                page.Controls.Add(child);
                Assert.Same(page.Lifetime, UiPageLifetime.For(child));
                outer.Dispose();
                Assert.Empty(Blockers());
            }
        }

        [Fact]
        public void UpdateCheckPrefersThePagesOwnUpdatePredicate()
        {
            using (var page = new Page("一刀不剪", true))
            {
                page.Busy = true;
                Assert.Empty(Blockers());
                page.UpdateBusy = true;
                Assert.Equal(new[] { "一刀不剪：任务正在运行或状态尚未确认" }, Blockers());
            }
            Assert.Empty(Blockers()); // a disposed page no longer reports
        }

        [Fact]
        public void HiddenIdlePageIsReleasedOnlyWithoutKeepAliveAndRestoredOnActivate()
        {
            // The machine's own memory reading (kernel32's GlobalMemoryStatusEx) is always below
            // 100%, so the never-shown page is released; a failed reading counts as 100 and only suspends.
            ControlConsoleOptions options = ControlConsoleOptions.Current;
            ControlConsoleOptions.Current = new ControlConsoleOptions { IdleMemoryThresholdPercent = 100 };
            try
            {
                using (var page = new Page("视频水印"))
                {
                    DateTime start = DateTime.Now;
                    page.Lifetime.Evaluate(start); // first hidden observation starts the idle clock
                    using (UiPageLifetime.KeepAlive(page))
                        page.Lifetime.Evaluate(start.AddHours(2));
                    Assert.Equal(0, page.Releases);

                    page.Lifetime.Evaluate(start.AddHours(2));
                    Assert.Equal(1, page.Releases);
                    Assert.True(page.Lifetime.Released);
                    page.Lifetime.Evaluate(start.AddHours(3)); // already released: nothing more
                    Assert.Equal(1, page.Releases);

                    page.Lifetime.Activate();
                    Assert.Equal(1, page.Restores);
                    Assert.False(page.Lifetime.Released);
                }
            }
            finally
            {
                ControlConsoleOptions.Current = options;
            }
        }
    }
}
