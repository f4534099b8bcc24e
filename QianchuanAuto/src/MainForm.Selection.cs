/*
 * Lets the selection center page send the video links it extracted to the one-cut download page,
 * building that page on first use if needed. CreateSelectionPage wires the selection page's
 * extraction event to ForwardSelectionVideoLinks. That handler reports the import counts back
 * through the event args and can also start downloads. FindSelectionOneCutPage searches the views
 * of the opened pages for a live one-cut form.
 */
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    // The selection center page's share of the main window (选品中心).
    public sealed partial class MainForm
    {
        private const string OneCutPageKey = "one-cut";
        private SelectionCenterWorkspace selectionPage;

        private SelectionCenterWorkspace CreateSelectionPage()
        {
            selectionPage = new SelectionCenterWorkspace(StabilityDataRoot);
            selectionPage.SelectionVideoExtractionRequested += ForwardSelectionVideoLinks;
            return selectionPage;
        }

        /// <summary>
        /// Hands the links the selection page extracted to the one-cut page (built on first use):
        /// "import" fills its input box, "download" also starts the download of a single link.
        /// </summary>
        private void ForwardSelectionVideoLinks(object sender, SelectionVideoExtractionRequestEventArgs e)
        {
            OneCutDownloadForm oneCut = FindSelectionOneCutPage();
            // The first OpenPage builds the one-cut page when no open view holds one yet, so the
            // search runs again.
            if (oneCut == null && OpenPage(OneCutPageKey)) oneCut = FindSelectionOneCutPage();
            if (oneCut == null)
            {
                e.ErrorMessage = "一键剪辑页面尚未就绪";
                return;
            }
            OneCutSelectionImportResult result = oneCut.ImportSelectionVideoLinks(e.Links);
            e.RequestedCount = result.RequestedCount;
            e.ImportedCount = result.AddedCount;
            e.DuplicateCount = result.DuplicateCount;
            e.RejectedCount = result.RejectedCount;
            e.OverflowCount = result.OverflowCount;
            e.RecognizedCount = result.RecognizedCount;
            // The action is matched case-insensitively, and any other action only imports. The
            // download task is passed to BrowserStability.Observe under a label rather than
            // awaited, so the handler returns at once.
            if (string.Equals(e.Action, "download", System.StringComparison.OrdinalIgnoreCase))
                BrowserStability.Observe(oneCut.StartSelectionVideoDownloadsAsync(e.Links), "selection-one-cut-download");
            OpenPage(OneCutPageKey);
        }

        private OneCutDownloadForm FindSelectionOneCutPage()
        {
            return pages.Where(page => page.View != null).Select(page => FindSelectionOneCut(page.View)).FirstOrDefault(form => form != null);
        }

        private static OneCutDownloadForm FindSelectionOneCut(Control control)
        {
            OneCutDownloadForm form = control as OneCutDownloadForm;
            // A disposed form returns null without searching its children, so the search moves on
            // to the next sibling or page.
            if (form != null) return form.IsDisposed ? null : form;
            foreach (Control child in control.Controls)
            {
                form = FindSelectionOneCut(child);
                if (form != null) return form;
            }
            return null;
        }
    }
}
