using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        private async Task ShowGenerationRecordsPanelAsync()
        {
            // When the web surface is ready the records are shown there; the native panel is the
            // fallback and is built only on demand.
            if (materialGenerateWebSurface != null && materialGenerateWebSurface.ReadyForDiagnostics)
            {
                await MaterialHistoryActions.ShowRecordsAsync(this);
            }
            else
            {
                EnsureGenerationRecordsPanel();
                generationRecordsPanel.Visible = true;
                generationRecordsPanel.BringToFront();
                if (generationRecordsHeaderStatusLabel != null)
                {
                    generationRecordsHeaderStatusLabel.Text = "正在读取任务记录...";
                }
                await RefreshGenerationRecordsPanelAsync();
            }
        }

        /// <summary>
        /// Async void is needed for an event handler, so every exception is caught here; one
        /// escaping would reach the UI thread unhandled.
        /// </summary>
        private async void GenerationShopFilterChangedAsync()
        {
            try
            {
                // The flag is set while the shop filter list is rebuilt, so repopulating the combo
                // box does not trigger a second refresh from inside the first.
                if (generationRecordsUpdatingFilter) return;
                await RefreshGenerationRecordsPanelAsync();
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        private async Task UpdateGenerationRecordsButtonAsync()
        {
            try
            {
                string json = await aiService.GetImageGenerationJobsJsonAsync(
                    System.Threading.CancellationToken.None);
                // Jobs without a product id are dropped before counting, so the button totals and
                // the panel header agree on what a job is.
                List<GenerationJobListItem> jobs =
                    ParseGenerationJobList(json).Where(job => !String.IsNullOrWhiteSpace(job.ProductId)).ToList();
                foreach (GenerationJobListItem job in jobs)
                {
                    EnrichLegacyGenerationJobShopContext(job);
                }
                List<GenerationJobListItem> active =
                    jobs.Where(IsGenerationJobActive).ToList();
                UpdateGenerationRecordsButton(active.Count, jobs.Count);
                // With no current product, any running job is restored. With a product, its own
                // jobs are ordered active-first, so a running job wins over a finished one; only
                // active, completed or partial jobs qualify, and failed ones are never restored.
                GenerationJobListItem target = currentProduct == null
                    ? active.FirstOrDefault()
                    : jobs.Where(GenerationJobMatchesCurrentProduct)
                          .OrderByDescending(IsGenerationJobActive)
                          .FirstOrDefault(job => IsGenerationJobActive(job)
                              || String.Equals(job.Status, "completed", StringComparison.OrdinalIgnoreCase)
                              || String.Equals(job.Status, "partial", StringComparison.OrdinalIgnoreCase));
                if (target != null)
                {
                    await RestoreGenerationJobAsync(target.JobId, true, target);
                    // Math.Max(1, ...) keeps the shown total and the progress value at least 1, so
                    // a job reporting zero requested images shows "3/1" style text rather than
                    // "/0", and an active job never shows an empty bar.
                    SetStatus(IsGenerationJobActive(target)
                        ? "已恢复后台生成任务：" + target.CompletedImageCount.ToString(CultureInfo.InvariantCulture) + "/" + Math.Max(1, target.RequestedImageCount).ToString(CultureInfo.InvariantCulture)
                        : "已恢复该商品上一次生成结果，共 " + target.CompletedImageCount.ToString(CultureInfo.InvariantCulture) + " 张。", IsGenerationJobActive(target) ? Math.Max(1, target.Progress) : 100);
                }
            }
            catch (Exception ex)
            {
                // A total of -1 tells the button the list could not be read, distinct from an
                // empty list with a total of 0.
                UpdateGenerationRecordsButton(0, -1);
                materialInlineError = "生成记录暂时无法读取：" + ex.Message;
                if (materialAssistantPanel != null) RenderAiAssistant();
            }
        }

        private async Task PollActiveGenerationJobAsync()
        {
            // The in-progress flag keeps timer ticks from stacking overlapping polls; it is
            // cleared in the finally block, so a failed poll never blocks later ones.
            if (materialJobPollInProgress || String.IsNullOrWhiteSpace(activeGenerationJobId) || IsDisposed) return;
            materialJobPollInProgress = true;
            string jobId = activeGenerationJobId;
            try
            {
                QianchuanImageGenerationResult snapshot = await aiService.GetImageGenerationJobAsync(
                    jobId,
                    System.Threading.CancellationToken.None);
                // The job id is captured before the await; if another job became active meanwhile,
                // this stale snapshot is dropped so it cannot overwrite the newer job's progress.
                if (!String.Equals(jobId, activeGenerationJobId, StringComparison.OrdinalIgnoreCase)) return;
                ApplyGenerationJobProgress(snapshot);
                // Both record views are refreshed only when visible, so background polling does
                // not request the job list when nothing shows it.
                if (MaterialHistoryActions.RecordsVisible(this))
                {
                    await MaterialHistoryActions.RefreshRecordsAsync(this);
                }
                if (generationRecordsPanel != null && generationRecordsPanel.Visible)
                    await RefreshGenerationRecordsPanelAsync();
            }
            catch (Exception ex)
            {
                // A failed poll leaves the active job id in place, so the next tick retries; the
                // progress bar keeps its current value rather than resetting.
                materialInlineError = "任务进度读取失败，稍后会自动重试：" + ex.Message;
                SetStatus(materialInlineError, progressBar == null ? 0 : progressBar.Value);
                if (materialAssistantPanel != null) RenderAiAssistant();
            }
            finally
            {
                materialJobPollInProgress = false;
            }
        }

        private async void PollActiveGenerationJobSafelyAsync()
        {
            try
            {
                await PollActiveGenerationJobAsync();
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

#if false // duplicate: the copy the callers use is built
        private async Task RefreshGenerationRecordsPanelAsync()
        {
            if (generationRecordsListPanel == null) return;
            try
            {
                string json = await aiService.GetImageGenerationJobsJsonAsync(
                    System.Threading.CancellationToken.None);
                List<GenerationJobListItem> jobs =
                    ParseGenerationJobList(json).Where(job => !String.IsNullOrWhiteSpace(job.ProductId)).ToList();
                foreach (GenerationJobListItem job in jobs)
                {
                    EnrichLegacyGenerationJobShopContext(job);
                }
                int active = jobs.Count(IsGenerationJobActive);
                UpdateGenerationRecordsButton(active, jobs.Count);
                PopulateGenerationRecordShopFilter(jobs);
                List<GenerationJobListItem> visibleJobs = FilterGenerationRecordsBySelectedShop(jobs);

                if (generationRecordsHeaderStatusLabel != null)
                {
                    generationRecordsHeaderStatusLabel.Text = jobs.Count == 0
                        ? "暂无千川素材生成记录"
                        : "显示 " + visibleJobs.Count.ToString(CultureInfo.InvariantCulture) +
                          " / 共 " + jobs.Count.ToString(CultureInfo.InvariantCulture) +
                          " 个任务，其中 " + active.ToString(CultureInfo.InvariantCulture) + " 个正在生成";
                }
                RenderGenerationRecordList(visibleJobs);
            }
            catch (Exception ex)
            {
                if (generationRecordsHeaderStatusLabel != null)
                {
                    generationRecordsHeaderStatusLabel.Text = "记录读取失败：" + ex.Message;
                }
                // On failure the list is rendered empty so stale rows are not left under an error
                // header.
                RenderGenerationRecordList(new List<GenerationJobListItem>());
            }
        }
#endif

        private async void RefreshGenerationRecordsPanelSafelyAsync()
        {
            try
            {
                await RefreshGenerationRecordsPanelAsync();
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        private EventHandler CreateGenerationRecordClickHandler(GenerationJobListItem job)
        {
            // The job is captured per row, so each click restores that row's job; restoring with
            // false marks it as a user choice rather than an automatic one.
            return async (s, e) =>
            {
                try
                {
                    await RestoreGenerationJobAsync(job.JobId, false, job);
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            };
        }

        private EventHandler CreateGenerationRecordOpenFolderHandler(GenerationJobListItem job)
        {
            return (s, e) => OpenGenerationJobFolder(job.JobId);
        }
    }
}
