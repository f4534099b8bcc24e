/*
 * For each source file in a restored remix draft that still exists, black-bar detection and
 * thumbnail creation run off the UI thread. Results are stored only while the form is alive, the
 * draft is ready and the source is still listed. Afterwards the cards are redrawn, and analysis
 * starts for sources still lacking a duration if no remix is running.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        /// <summary>
        /// Being async void, any exception escaping the inner block is caught by the outer handler
        /// and logged rather than reaching the caller.
        /// </summary>
        private async void RefreshPreludeMetadataAsync()
        {
            try
            {
                bool? result = null;
                Image poster = null;

                try
                {
                    string ffmpeg = FindFfmpeg();
                    if (string.IsNullOrWhiteSpace(ffmpeg))
                    {
                        return;
                    }

                    // A snapshot is iterated because the list can change during awaits, and
                    // membership is rechecked after each one.
                    foreach (RemixSourceItem source in remixSources.ToList())
                    {
                        if (IsDisposed || !remixDraftReady)
                        {
                            return;
                        }

                        if (!File.Exists(source.Path))
                        {
                            continue;
                        }

                        // Bar detection needs a positive duration, so unanalysed sources are
                        // skipped here and left for the analysis started below.
                        if (!source.EmbeddedBlackBars.HasValue && source.DurationSeconds > 0d)
                        {
                            result = await Task.Run(() => RemixFraming.DetectEmbeddedBars(ffmpeg, source.Path, source.DurationSeconds));
                            if (IsDisposed || !remixDraftReady || !remixSources.Contains(source))
                            {
                                // Skipping here also skips the thumbnail step for this source.
                                continue;
                            }

                            source.EmbeddedBlackBars = result;
                        }

                        if (source.Thumbnail == null)
                        {
                            poster = await Task.Run(() => CreateRemixThumbnail(ffmpeg, source.Path));
                            if (IsDisposed || !remixDraftReady || !remixSources.Contains(source))
                            {
                                // The new image is disposed rather than attached to a source that
                                // is no longer listed.
                                poster?.Dispose();
                                continue;
                            }

                            source.Thumbnail = poster;
                            source.ThumbnailDataUrl = CreateRemixThumbnailDataUrl(poster);
                        }
                    }

                    if (!IsDisposed && remixDraftReady)
                    {
                        RefreshSourceCards();
                        if (!remixRunning && remixSources.Any(s => File.Exists(s.Path) && s.DurationSeconds <= 0d))
                        {
                            AnalyzeSourcesAsync();
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (!IsDisposed)
                    {
                        // The draft stays loaded, and the failure only becomes a notice.
                        remixDraftNotice = "工程已恢复，部分缩略图暂不可用：" + exception.Message;
                    }
                }
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }
    }
}
