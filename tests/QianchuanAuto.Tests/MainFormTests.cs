/*
 * Tests that open the main window on the UI thread, after TestBrand.Ensure, and drive its sidebar.
 * SidebarEntries finds each string-tagged RoundedButton, and the tests read that tag as the page
 * key. The first test clicks every entry and checks that the active page and accent follow. The
 * second shows that an update hold blocks OpenPage until it is disposed. The last hands the
 * account plan list check to a static routine on MainForm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>The workbench window, opened behind the brand check as the login hands it off.</summary>
    public class MainFormTests
    {
        /// <summary>
        /// Walks the whole control tree depth-first, recursing into every child including the
        /// buttons themselves, and yields only RoundedButtons whose Tag is a string, since that
        /// string is the page key the tests open and compare.
        /// </summary>
        private static IEnumerable<RoundedButton> SidebarEntries(Control root)
        {
            foreach (Control child in root.Controls)
            {
                var button = child as RoundedButton;
                if (button != null && button.Tag is string) yield return button;
                foreach (RoundedButton nested in SidebarEntries(child)) yield return nested;
            }
        }

        [Fact]
        public void SidebarOpensEveryJoinedPageInTheContentArea()
        {
            TestBrand.Ensure();
            UiThread.Run(window =>
            {
                using (var form = new MainForm())
                using (UiThread.Closing(form))
                {
                    // The handler is attached before Show, so a first frame raised during Show or
                    // the following message pump is still seen.
                    bool firstFrame = false;
                    form.FirstFrameRendered += delegate { firstFrame = true; };
                    form.Show();
                    // Pumps the queued window messages so rendering and layout run before the flag
                    // is checked.
                    Application.DoEvents();
                    Assert.True(firstFrame);
                    List<RoundedButton> entries = SidebarEntries(form).ToList();
                    Assert.NotEmpty(entries);
                    foreach (RoundedButton entry in entries)
                    {
                        entry.PerformClick();
                        Application.DoEvents();
                        // After each click and pump, the active page key must equal the clicked
                        // entry's tag and the entry must show its accent.
                        Assert.Equal((string)entry.Tag, form.ActivePageKey);
                        Assert.True(entry.ShowLeftAccent);
                    }
                    // The dashboard route takes the same page key; after the loop the last entry
                    // is active, so with two or more entries this call is seen to switch back.
                    form.HandleDashboardAction((string)entries[0].Tag);
                    Assert.Equal((string)entries[0].Tag, form.ActivePageKey);
                }
                // UiThread.Run takes a Task-returning body; this body is synchronous, so it
                // returns a completed task.
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void UpdateHoldFreezesPageSwitchingUntilReleased()
        {
            TestBrand.Ensure();
            UiThread.Run(window =>
            {
                using (var form = new MainForm())
                using (UiThread.Closing(form))
                {
                    form.Show();
                    List<RoundedButton> entries = SidebarEntries(form).ToList();
                    Assert.Empty(form.GetSoftwareUpdateBlockers());
                    IDisposable hold = form.HoldForSoftwareUpdate();
                    Assert.NotNull(hold);
                    string before = form.ActivePageKey;
                    // While the hold is alive, OpenPage refuses with false and the active page key
                    // stays as it was.
                    Assert.False(form.OpenPage((string)entries.Last().Tag));
                    Assert.Equal(before, form.ActivePageKey);
                    hold.Dispose();
                    // Disposing twice must not throw, and the page must open again afterwards.
                    hold.Dispose();
                    Assert.True(form.OpenPage((string)entries.Last().Tag));
                }
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void AccountPlanListsAreSharedBetweenPagesAndKeptApart()
        {
            MainForm.VerifyOneCutAccountPlanSharing();
        }
    }
}
