/*
 * Saves the remix editor's working state as a versioned JSON draft, restores it at startup, and
 * builds the dictionaries the web UI reads for results and draft status. InitializeRemixDraft
 * reads the draft, falling back to its .bak copy, restores it, records the captured JSON as the
 * saved baseline and starts a one-second timer. Each tick calls ObserveRemixDraft, which writes
 * only after the same changed JSON has been captured on two ticks in a row; flush calls write at
 * once. A blocked flag, set when reading or restoring fails, stops every automatic save so the
 * original file is left as it was. A changed or relinked source clears cached analysis through
 * InvalidateDraftMedia.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        /// <summary>
        /// The whole snapshot, including the inspection, is built under remixResultsSync after
        /// EnsureRemixResultsLoaded has run outside the lock. A completed result whose output file
        /// is gone is reported as unavailable, and its error text is replaced by a moved-or-deleted
        /// message.
        /// </summary>
        private Dictionary<string, object> BuildRemixResultsState()
        {
            EnsureRemixResultsLoaded();
            lock (remixResultsSync)
                return new Dictionary<string, object>
                {
                    {"batchId",remixResultBatchId},
                    {"warning",remixResultsWarning},
                    {"inspection",BuildResultInspection()},
                    {"items",remixResults.Select(r=>{
                        // Availability is checked against the disk on every call, so a file
                        // deleted after rendering shows up on the next refresh.
                        bool available=r.State=="completed"&&File.Exists(r.OutputPath);
                        // canRetry needs a failed or cancelled state plus stored settings. The
                        // media address carries Attempts as a query value, so a re-rendered result
                        // gets a new address, for example attempt 2 ends in v=2.
                        return new Dictionary<string,object>{{"id",r.Id},{"batchId",r.BatchId},{"createdAt",r.CreatedAt},{"number",r.Number},{"name",Path.GetFileName(r.OutputPath)},{"state",r.State},{"duration",r.Duration},{"error",r.State=="completed"&&!available?"成片已被移动或删除":(r.Error??"")},{"qualityState",r.QualityState??""},{"qualityMessage",r.QualityMessage??""},{"variations",r.Settings==null||r.Settings.Variations==null?"":r.Settings.Variations.Summary()},{"issueCount",r.QualityIssues==null?0:r.QualityIssues.Count},{"thumbnail",r.Thumbnail??""},{"available",available},{"attempts",r.Attempts},{"canRetry",(r.State=="failed"||r.State=="cancelled")&&r.Settings!=null},{"mediaUrl",available?"https://audio-remix-media.studio.example/media/result-"+r.Id+"?v="+r.Attempts:""}};
                    }).ToArray()}
                };
        }
        /// <summary>
        /// Reads remixResults without locking, so it relies on being called from inside
        /// BuildRemixResultsState's lock. Returns null when no result matches
        /// remixInspectedResultId.
        /// </summary>
        private object BuildResultInspection()
        {
            RemixOutputResult result=remixResults.FirstOrDefault(r=>r.Id==remixInspectedResultId);
            if(result==null)return null;
            // The cache key joins the inspected id with the id, state, attempt count and file
            // availability of every result in the same batch, for example
            // r1|r1:completed:1:True;r2:failed:2:False. A change to any of these rebuilds the
            // inspection. A change only to other fields, such as QualityMessage, keeps the cached
            // value.
            string key=result.Id+"|"+string.Join(";",remixResults.Where(r=>r.Id==result.Id||r.BatchId==result.BatchId).Select(r=>r.Id+":"+r.State+":"+r.Attempts+":"+(r.State=="completed"&&File.Exists(r.OutputPath))));
            if(key!=remixInspectionKey){
                remixInspectionCache=RemixResultInsights.Inspection(result.Id,result.QualityMessage,RemixOutputQuality.IssueState(result.QualityIssues),result.QualityVersion,RemixVariations.ResultPlan(result.Settings),RemixResultInsights.Compare(result,remixResults));
                remixInspectionKey=key;
            }
            return remixInspectionCache;
        }
        /// <summary>
        /// Returns an empty string both for a missing file and when computing the identity throws,
        /// and callers treat an empty identity as not found.
        /// </summary>
        private static string DraftIdentity(string path)
        {
            try{return File.Exists(path)?SmartRemixAnalyzer.Identity(path):"";}
            catch{return "";}
        }
        /// <summary>
        /// Rules are cleared from the edit snapshot because they are stored in their own Rules
        /// list. Lock keys become invariant-culture strings and Retained is sorted, so the same
        /// state always gives the same JSON. ObserveRemixDraft relies on this when it compares the
        /// text.
        /// </summary>
        private string CaptureRemixDraft()
        {
            var state=CaptureRemixEditSnapshot();state.Rules=null;
            var document=new RemixDraftDocument
            {
                Sources=remixSources.Select(s=>new RemixDraftSource{Id=s.Id,Path=s.Path,Identity=s.DraftIdentity??DraftIdentity(s.Path),Duration=s.DurationSeconds,Width=s.VideoWidth,Height=s.VideoHeight,HasAudio=s.HasAudio,EmbeddedBlackBars=s.EmbeddedBlackBars}).ToList(),
                Rules=visualRules.Select(r=>new RemixDraftRule{Id=r.Id,Kind=r.Kind,Sources=r.SourceIds.ToList(),Start=r.StartSeconds,End=r.EndSeconds,Minimum=r.MinimumSeconds,Maximum=r.MaximumSeconds,Duration=r.DurationSeconds,Auto=r.AutoSource}).ToList(),
                Settings=state,Output=outputBox.Text,Reference=referenceBox.Text,Segments=(int)segmentsBox.Value,Seconds=(int)secondsBox.Value,Opening=(int)keepOpeningBox.Value,SplitAudio=splitAudioBox.Checked,Speed=speedBox.Checked,FromSource=smartFromSource,
                FollowAudio=smartFollowAudio,FixedOpening=smartFixedOpening,SpeechMode=smartSpeechMode,SpeechRevision=smartSpeechRevision,Speech=smartSpeech,PlanKey=smartPlanKey,SelectedPlan=smartSelectedPlan,BeatMessage=remixBeatMessage,
                Plans=smartPlans.Select(RemixResultPlan.Capture).ToList(),Clips=smartClips,Locks=smartLocks.ToDictionary(p=>p.Key.ToString(CultureInfo.InvariantCulture),p=>p.Value),Retained=smartRetained.OrderBy(x=>x).ToList()
            };
            return ResultSerializer().Serialize(document);
        }
        /// <summary>
        /// Rejects files over 32 MiB before reading. It throws InvalidDataException unless the
        /// version is 1 and the lists are present, every source has a non-blank path and a
        /// non-blank, unique id, and every rule's source ids exist among the sources.
        /// </summary>
        private static RemixDraftDocument ReadRemixDraft(string path)
        {
            var info=new FileInfo(path); if(info.Length>32*1024*1024)throw new InvalidDataException("工程文件过大");
            var document=ResultSerializer().Deserialize<RemixDraftDocument>(File.ReadAllText(path));
            if(document==null||document.Version!=1||document.Sources==null||document.Rules==null||document.Settings==null||document.Sources.Any(s=>s==null||string.IsNullOrWhiteSpace(s.Id)||string.IsNullOrWhiteSpace(s.Path))||document.Sources.Select(s=>s.Id).Distinct().Count()!=document.Sources.Count||document.Rules.Any(r=>r==null||string.IsNullOrWhiteSpace(r.Id)||r.Sources==null||r.Sources.Any(id=>!document.Sources.Any(s=>s.Id==id))))throw new InvalidDataException("工程数据不完整或版本不兼容");
            return document;
        }
        private void InitializeRemixDraft()
        {
            RemixDraftDocument document=null;
            if(File.Exists(remixDraftPath))
            {
                // The backup is read and validated first. Only then is the unreadable main file
                // copied aside under a unique .damaged- name, and the backup is copied to a temp
                // file and swapped in with File.Replace. If any step throws, the draft is blocked
                // instead.
                try{document=ReadRemixDraft(remixDraftPath);}
                catch
                {
                    // Main JSON corrupt or partially written: attempt to recover from backup
                    try{document=ReadRemixDraft(remixDraftPath+".bak");File.Copy(remixDraftPath,remixDraftPath+".damaged-"+Guid.NewGuid().ToString("N"));string tmp=remixDraftPath+".recover-"+Guid.NewGuid().ToString("N");try{File.Copy(remixDraftPath+".bak",tmp);File.Replace(tmp,remixDraftPath,null);}finally{if(File.Exists(tmp))TryDeleteFile(tmp);}remixDraftNotice="已从上一次保存恢复工程";}
                    catch{document=null;remixDraftBlocked=true;remixDraftError="工程读取失败，原文件已保留。可将本次编辑另存为工程副本。";}
                }
            }
            // A restore that throws midway leaves the editor partly restored, so the blocked flag
            // keeps it from ever being autosaved over the file.
            if(document!=null)
            {
                try{RestoreRemixDraft(document);remixDraftRestored=true;remixDraftMediaPending=true;}
                // No partial restore may ever be saved; the original file must remain untouched
                catch(Exception ex){remixDraftBlocked=true;remixDraftError="工程恢复未完成，原文件已保留："+ex.Message;}
            }
            // The baseline is captured after restoring, so a restored draft is not rewritten at
            // once. When blocked, the baseline is still set, but every automatic save is skipped.
            remixDraftReady=true;remixDraftSaved=CaptureRemixDraft();
            remixDraftTimer=new Timer{Interval=1000};
            // The media metadata refresh waits for the first tick on which no remix is running.
            // The pending flag is cleared before the call, so it runs only once.
            remixDraftTimer.Tick+=(s,e)=>{ObserveRemixDraft(false);if(remixDraftMediaPending&&!remixRunning){remixDraftMediaPending=false;RefreshPreludeMetadataAsync();}};
            remixDraftTimer.Start();
        }
        /// <summary>
        /// Old sources are disposed before the list is rebuilt. A source counts as stale only when
        /// its file exists and its identity differs from the stored one. A missing file keeps its
        /// stored metadata with a not-found status; a stale one has its size, duration, audio and
        /// black-bar data reset.
        /// </summary>
        private void RestoreRemixDraft(RemixDraftDocument document)
        {
            foreach(var item in remixSources)item.Dispose();
            remixSources.Clear();selectedFiles.Clear();durationCache.Clear();
            bool changed=false;
            foreach(var item in document.Sources)
            {
                string current=DraftIdentity(item.Path);bool stale=current.Length>0&&current!=item.Identity;changed|=stale;
                var source=new RemixSourceItem(item.Path,item.Id){DraftIdentity=item.Identity,DurationSeconds=stale?0:item.Duration,VideoWidth=stale?0:item.Width,VideoHeight=stale?0:item.Height,HasAudio=!stale&&item.HasAudio,EmbeddedBlackBars=stale?(bool?)null:item.EmbeddedBlackBars,Status=current.Length==0?"素材找不到，请重新定位":stale?"素材已变化，等待重新分析":"已恢复"};
                // Only positive durations are cached, so stale sources are measured again later.
                remixSources.Add(source);selectedFiles.Add(item.Path);if(source.DurationSeconds>0)durationCache[item.Path]=source.DurationSeconds;
            }
            RefreshSourceAliases();
            SelectRemixComboValue(modeBox,document.Settings.Mode);
            RefreshAudioSourceOptions();
            // The saved duration is added to the list when absent, so restoring the snapshot can
            // select it.
            if(durationBox.FindStringExact(document.Settings.Duration)<0)durationBox.Items.Add(document.Settings.Duration);
            RestoreRemixEditSnapshot(document.Settings);
            visualRules.Clear();
            // Rule ids and source references are kept as stored; ReadRemixDraft has already
            // checked that every referenced source id exists.
            foreach(var item in document.Rules){var rule=new RemixVisualRule(item.Id){Kind=item.Kind,StartSeconds=item.Start,EndSeconds=item.End,MinimumSeconds=item.Minimum,MaximumSeconds=item.Maximum,DurationSeconds=item.Duration,AutoSource=item.Auto};rule.SourceIds.AddRange(item.Sources);visualRules.Add(rule);}
            outputBox.Text=document.Output??"";referenceBox.Text=document.Reference??"";
            RestoreDraftNumber(segmentsBox,document.Segments);RestoreDraftNumber(secondsBox,document.Seconds);RestoreDraftNumber(keepOpeningBox,document.Opening);
            splitAudioBox.Checked=document.SplitAudio;speedBox.Checked=document.Speed;smartFromSource=document.FromSource;smartFollowAudio=document.FollowAudio;smartFixedOpening=document.FixedOpening;
            smartSpeechMode=document.SpeechMode;smartSpeechRevision=document.SpeechRevision;smartSpeech=document.Speech;remixBeatMessage=document.BeatMessage??"";smartSpeechCache.Clear();
            if(smartSpeech!=null&&!string.IsNullOrEmpty(smartSpeech.Identity))smartSpeechCache[smartSpeech.Identity]=smartSpeech;
            smartPlans=(document.Plans??new List<RemixResultPlan>()).Where(p=>p!=null).Select(p=>p.Restore()).ToList();smartClips=document.Clips??new List<SmartRemixClip>();
            // Lock keys are parsed back to slot numbers. Non-numeric or negative keys and null
            // segments are dropped.
            smartLocks.Clear();foreach(var item in document.Locks??new Dictionary<string,RemixRenderSegment>())if(int.TryParse(item.Key,out int slot)&&slot>=0&&item.Value!=null)smartLocks[slot]=item.Value;
            smartRetained.Clear();foreach(string id in document.Retained??new List<string>())smartRetained.Add(id);
            // Clamped to the plan list, for example 5 with 3 plans gives 2. With no plans, Min
            // gives -1 and Max raises it to 0.
            smartSelectedPlan=Math.Max(0,Math.Min(document.SelectedPlan,smartPlans.Count-1));smartPlanKey=document.PlanKey??"";
            // Runs after the plans and clips are restored, so a changed source discards them
            // instead of reusing analysis of the old file.
            if(changed)InvalidateDraftMedia();
            // Undo and redo history is cleared because its entries refer to the state before the
            // restore.
            remixPreviewDirty=true;remixUndoHistory.Clear();remixRedoHistory.Clear();sourceBox.Text=string.Join(Environment.NewLine,selectedFiles.ToArray());RefreshSourceCards();RebuildRuleRows();RefreshTimelinePreview();
            smartMessage="已恢复上次剪辑，可继续调整或生成。";
        }
        /// <summary>
        /// Clamps the stored value into the control's range, for example 0 with Minimum 1 becomes
        /// 1, because setting an out-of-range Value throws.
        /// </summary>
        private static void RestoreDraftNumber(NumericUpDown control,int value)
        {
            control.Value=Math.Max(control.Minimum,Math.Min(control.Maximum,value));
        }
        /// <summary>
        /// A timer call writes only when the capture equals the one pending from the previous tick.
        /// After a failed write, timer calls also wait 10 seconds from the last attempt. A flush
        /// skips both waits. Errors are stored in remixDraftError and never thrown.
        /// </summary>
        private void ObserveRemixDraft(bool flush)
        {
            if(!remixDraftReady||remixDraftBlocked)return;
            try
            {
                // Going back to the saved state cancels any pending write.
                string json=CaptureRemixDraft();if(json==remixDraftSaved){remixDraftPending="";return;}
                if(!flush&&json!=remixDraftPending){remixDraftPending=json;return;}
                if(!flush&&remixDraftError.Length>0&&(DateTime.UtcNow-remixDraftLastAttempt).TotalSeconds<10)return;
                remixDraftLastAttempt=DateTime.UtcNow;WriteRemixDraft(remixDraftPath,json);remixDraftSaved=json;remixDraftPending="";remixDraftError="";
            }
            catch(Exception ex){remixDraftError="工程暂未保存："+ex.Message;}
        }
        /// <summary>
        /// False while a render, guidance or audition task runs, or while the draft is not ready or
        /// is blocked. Otherwise it flushes and returns true only if no error remains and the
        /// current capture equals the saved JSON.
        /// </summary>
        internal bool SafeForSoftwareUpdate
        {
            get
            {
                if(remixRunning||remixGuidanceBusy||remixAuditionBusy||!remixDraftReady||remixDraftBlocked)return false;
                ObserveRemixDraft(true);return remixDraftError.Length==0&&CaptureRemixDraft()==remixDraftSaved;
            }
        }
        /// <summary>
        /// Writes UTF-8 without a BOM to a uniquely named temp file opened with CreateNew, and
        /// forces it to disk before swapping. File.Replace moves the previous content to .bak,
        /// which is the recovery source InitializeRemixDraft uses. The finally block removes the
        /// temp file if the replace or move failed.
        /// </summary>
        private static void WriteRemixDraft(string path,string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var bytes=new System.Text.UTF8Encoding(false).GetBytes(json);stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
                if(File.Exists(path))File.Replace(temp,path,path+".bak");else File.Move(temp,path);
            }
            finally{if(File.Exists(temp))TryDeleteFile(temp);}
        }
        /// <summary>
        /// Flushes before clearing remixDraftReady, because ObserveRemixDraft returns early once
        /// the draft is not ready.
        /// </summary>
        private void StopRemixDraft()
        {
            ObserveRemixDraft(true);remixDraftReady=false;
            if(remixDraftTimer!=null){remixDraftTimer.Stop();remixDraftTimer.Dispose();remixDraftTimer=null;}
        }
        protected override void Dispose(bool disposing){if(disposing)StopRemixDraft();base.Dispose(disposing);}
        /// <summary>
        /// The state is chosen in priority order: error, then saving while JSON is pending, then
        /// saved if the draft file exists, else new. Missing sources are counted against the disk
        /// on each call.
        /// </summary>
        private Dictionary<string,object> BuildRemixDraftState()
        {
            int missing=remixSources.Count(s=>!File.Exists(s.Path));
            string state=remixDraftError.Length>0?"error":remixDraftPending.Length>0?"saving":File.Exists(remixDraftPath)?"saved":"new";
            return new Dictionary<string,object>{{"state",state},{"text",state=="error"?"工程未保存":state=="saving"?"正在保存…":state=="saved"?"工程已保存":"编辑后自动保存"},{"detail",remixDraftError.Length>0?remixDraftError:missing>0?missing+" 个素材找不到，点击素材卡片重新定位。":remixDraftNotice.Length>0?remixDraftNotice:remixDraftRestored?"已恢复上次工程，可继续编辑。":"素材、剪辑、音频和水印设置自动保存在本机。"},{"missing",missing},{"restored",remixDraftRestored}};
        }
        /// <summary>
        /// Bumping smartSpeechRevision alongside clearing the caches gives later speech results a
        /// new revision number.
        /// </summary>
        private void InvalidateDraftMedia()
        {
            smartPlans.Clear();smartClips.Clear();smartLocks.Clear();smartAnalysisCache.Clear();smartContentCache.Clear();smartAudioDurations.Clear();smartSpeech=null;smartSpeechCache.Clear();smartSpeechRevision++;
            InvalidateSmartPlan("素材已更新，预览或生成时会重新分析画面。");
        }
        /// <summary>
        /// Returns true for the two draft commands even when the dialog is cancelled or the source
        /// id is unknown, and false for any other command. A copy goes through WriteRemixDraft
        /// without touching remixDraftSaved, so it also works while the draft is blocked.
        /// </summary>
        private bool HandleRemixDraftCommand(string command,Dictionary<string,object> payload)
        {
            if(command=="saveDraftCopy")
            {
                using(var dialog=new SaveFileDialog{Title="保存工程副本",Filter="混剪工程 (*.json)|*.json",FileName="混剪工程.json"})
                {
                    if(dialog.ShowDialog(this)==DialogResult.OK)
                    {
                        // Paths are compared as full paths and case-insensitively, so the main
                        // draft and its .bak recovery chain cannot be overwritten from here.
                        if(string.Equals(Path.GetFullPath(dialog.FileName),Path.GetFullPath(remixDraftPath),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("请选择其他文件名，保留原工程用于恢复。");
                        WriteRemixDraft(dialog.FileName,CaptureRemixDraft());remixDraftNotice="工程副本已保存。";
                    }
                }
                return true;
            }
            if(command=="relinkDraftSource")
            {
                var source=FindRemixSource(WebPayloadText(payload,"id"));if(source==null)return true;
                using(var dialog=new OpenFileDialog{Title="重新定位："+source.FileName,Filter="视频素材|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.m4v|所有文件|*.*",FileName=source.FileName})
                {if(dialog.ShowDialog(this)==DialogResult.OK)RelinkRemixDraftSource(source,dialog.FileName);}
                return true;
            }
            return false;
        }
        /// <summary>
        /// Rejects non-video files and paths already used by another source, compared
        /// case-insensitively. The new item keeps the old Id, so rules that name it stay valid. The
        /// audio choice is read before the options are rebuilt and reapplied afterwards.
        /// </summary>
        private void RelinkRemixDraftSource(RemixSourceItem source,string path)
        {
            if(!File.Exists(path)||!IsVideo(path))throw new InvalidOperationException("请选择有效的视频文件。");
            if(remixSources.Any(s=>!ReferenceEquals(s,source)&&string.Equals(s.Path,path,StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("这个视频已在素材库中，请选择原素材文件。");
            int index=remixSources.IndexOf(source);string selectedAudio=GetSelectedAudioOptionId();source.Dispose();durationCache.Remove(source.Path);
            remixSources[index]=new RemixSourceItem(path,source.Id);selectedFiles.Clear();selectedFiles.AddRange(remixSources.Select(s=>s.Path));
            InvalidateDraftMedia();RefreshSourceAliases();RefreshSourceCards();RefreshAudioSourceOptions();SelectAudioSourceFromWeb(selectedAudio);RebuildRuleRows();RefreshTimelinePreview();AnalyzeSourcesAsync();
        }
        /// <summary>
        /// With modeBox at index 0 or 1, the full remixFrameMode is used. Otherwise only the part
        /// before the first '|' is used, for example a|b gives a.
        /// </summary>
        private string EffectiveRemixFrameMode
        {
            get { return modeBox != null && (modeBox.SelectedIndex==0||modeBox.SelectedIndex==1)?remixFrameMode:remixFrameMode.Split('|')[0]; }
        }
        /// <summary>
        /// AutoSource rules use every source. Otherwise ids are resolved and ids with no matching
        /// source are skipped.
        /// </summary>
        private IEnumerable<RemixSourceItem> CustomRuleSources(RemixVisualRule rule)
        {
            return rule.AutoSource?(IEnumerable<RemixSourceItem>)remixSources:rule.SourceIds.Select(FindRemixSource).Where(s=>s!=null);
        }
        /// <summary>
        /// Returns null when the path is blank or the file is missing. The item is rebuilt, and its
        /// duration measured with ffmpeg, only when customAudioPath has changed since the last
        /// call.
        /// </summary>
        private RemixSourceItem GetCustomAudioSource()
        {
            if(string.IsNullOrWhiteSpace(customAudioPath)||!File.Exists(customAudioPath))return null;
            if(customAudioSource==null||customAudioSource.Path!=customAudioPath){customAudioSource=new RemixSourceItem(customAudioPath,"__custom_mp3"){Label="自定义MP3",HasAudio=true,Status="分析完成"};customAudioSource.DurationSeconds=GetVideoDurationSeconds(FindFfmpeg(),customAudioPath);}
            return customAudioSource;
        }
    }
}
