/*
 * Builds and runs the automatic remix window: the constructor sets painting and scaling options,
 * builds every control, initializes the draft, and registers cleanup for when the form closes. The
 * fields hold UI controls and several paired values, such as remixWatermark and workerWatermark,
 * kept in separate UI-side and worker-side fields. They also hold caches, job status, result-store
 * and draft paths, and audition and guidance state. BuildUi fills a four-row table with header,
 * material and rule cards, audio card and preview card. It then adds hidden settings controls and
 * runs the initial refresh passes, and finally hooks layout updates to Resize and Shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        private readonly List<string> selectedFiles = new List<string>();
        private readonly object remixProcessSync = new object();
        /// <summary>
        /// Keys are compared ordinally ignoring letter case, so two keys that differ only in case
        /// share one cached duration.
        /// </summary>
        private readonly Dictionary<string, double> durationCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly List<RemixSourceItem> remixSources = new List<RemixSourceItem>();
        private readonly List<RemixVisualRule> visualRules = new List<RemixVisualRule>();
        /// <summary>
        /// Snapshots are popped last-in-first-out, so the most recent edit is always on top of each
        /// stack.
        /// </summary>
        private readonly Stack<RemixEditSnapshot> remixUndoHistory = new Stack<RemixEditSnapshot>();
        private readonly Stack<RemixEditSnapshot> remixRedoHistory = new Stack<RemixEditSnapshot>();
        private readonly List<RoundedButton> remixModeButtons = new List<RoundedButton>();
        private readonly HashSet<Control> remixMetricScaledControls = new HashSet<Control>();
        private TableLayoutPanel remixLayout;
        private Control referenceRow;
        private TextBox referenceBox;
        private TextBox sourceBox;
        private TextBox outputBox;
        private ComboBox modeBox;
        private ComboBox durationBox;
        private ComboBox rhythmBox;
        private ComboBox audioModeBox;
        private NumericUpDown countBox;
        private NumericUpDown segmentsBox;
        private NumericUpDown secondsBox;
        private NumericUpDown keepOpeningBox;
        private CheckBox splitAudioBox;
        private CheckBox speedBox;
        private TextBox logBox;
        private ProgressBar progressBar;
        private Label statusLabel;
        private Label guideLabel;
        private Label materialSummaryLabel;
        private Label materialDetailLabel;
        private RoundedButton analyzeButton;
        private RoundedButton generateButton;
        private RoundedButton cancelButton;
        private RoundedButton addVideosButton;
        private RoundedButton addFolderButton;
        private RoundedButton clearSourcesButton;
        private RoundedButton openOutputButton;
        private RoundedButton openLatestButton;
        private FlowLayoutPanel sourceStrip;
        private FlowLayoutPanel ruleRowsPanel;
        private ComboBox audioSourceBox;
        private ComboBox audioScopeBox;
        private ComboBox audioLengthModeBox;
        private RoundedButton audioSourceSelectorButton;
        private RoundedButton audioScopeSelectorButton;
        private RoundedButton audioLengthSelectorButton;
        private NumericUpDown audioStartBox;
        private NumericUpDown audioEndBox;
        /// <summary>
        /// The decimal constructor takes the low, mid and high integer parts, a sign flag and a
        /// scale, so 5 with scale 1 is 0.5 seconds; the fade-out below uses the same value.
        /// </summary>
        private decimal remixAudioFadeInSeconds = new decimal(5, 0, 0, false, 1);
        private decimal remixAudioFadeOutSeconds = new decimal(5, 0, 0, false, 1);
        private CheckBox applyAllBox;
        private Label ruleValidationLabel;
        private Label resultSummaryLabel;
        private Control customRuleEditorHost;
        private Control audioSettingsHost;
        private TableLayoutPanel audioFieldsLayout;
        private TableLayoutPanel audioBodyLayout;
        private ColumnStyle audioRangeColumn;
        private Control audioRangeHost;
        private Label audioPreviewDurationLabel;
        private TableLayoutPanel remixRuleFooter;
        private RoundedButton durationSelectorButton;
        private RoundedButton countSelectorButton;
        private Label ruleEstimateLabel;
        private RoundedButton previewRulesButton;
        private TableLayoutPanel previewBodyLayout;
        private RemixTimelineControl timelinePreview;
        /// <summary>
        /// Volatile makes each read see the latest write from another thread; the flags are read
        /// and written without taking a lock.
        /// </summary>
        private volatile bool remixRunning;
        private volatile bool remixCancelRequested;
        private string remixLastError = string.Empty;
        private string resolvedFfprobe = string.Empty;
        private int workerMode;
        private int workerCount;
        private int workerSegments;
        private int workerSeconds;
        private int workerKeepOpening;
        private int workerTargetDuration;
        private bool workerSplitAudio;
        private bool workerSpeed;
        private string workerReferencePath = string.Empty;
        private List<RemixRenderPlan> workerCustomPlans = new List<RemixRenderPlan>();
        private RemixRenderPlan workerAutomaticAudioPlan = new RemixRenderPlan();
        private bool rebuildingAudioSources;
        private bool resizingSourceCards;
        private string lastGeneratedOutput = string.Empty;
        private volatile bool viralReplicaRunning;
        private int viralSegmentsLimit = 5;
        private int viralKeepOpeningSeconds = 3;
        private bool viralSpeedEnabled = true;
        private float remixMetricScale = 1f;
        private RemixWatermarkSettings remixWatermark = new RemixWatermarkSettings();
        private RemixWatermarkSettings workerWatermark = new RemixWatermarkSettings();
        private RemixSellingPointSettings remixSellingPoints = new RemixSellingPointSettings();
        private RemixSellingPointSettings workerSellingPoints = new RemixSellingPointSettings();
        /// <summary>
        /// Case-insensitive like durationCache, so identities that differ only in case count as one
        /// member.
        /// </summary>
        private HashSet<string> remixBrightenIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<RemixBrightenProfile> workerBrightening = new List<RemixBrightenProfile>();
        private double remixAudioVolume = 1.0;
        private RemixBackgroundMusic remixBackgroundMusic = new RemixBackgroundMusic();
        private RemixBackgroundMusic workerBackgroundMusic = new RemixBackgroundMusic();
        private string remixPreviewPath = "";
        private bool remixPreviewDirty = true;
        /// <summary>
        /// Evaluated once per form instance; Guid format "N" gives 32 hex digits with no hyphens,
        /// so each open form gets its own folder under the temp path, and FormClosed deletes it.
        /// </summary>
        private readonly string remixPreviewRoot = Path.Combine(Path.GetTempPath(), "DorberelRemixPreview", Guid.NewGuid().ToString("N"));
        private RemixVariationSettings remixVariations = new RemixVariationSettings();
        private List<RemixVariationParameters> workerVariations = new List<RemixVariationParameters>();
        private RemixVariationParameters remixPreviewVariations;
        private readonly HashSet<Process> remixProcesses = new HashSet<Process>();
        /// <summary>
        /// Also case-insensitive, unlike the smart caches below, which use the default
        /// case-sensitive string comparer.
        /// </summary>
        private readonly Dictionary<string, RemixEncodedFile> remixEncodedFiles = new Dictionary<string, RemixEncodedFile>(StringComparer.OrdinalIgnoreCase);
        internal VideoBatchEncoder remixEncoderOverride;
        private string remixFailedHardwarePath;
        private string remixReportedEncoder;
        private readonly Dictionary<string, SmartRemixClip> smartAnalysisCache = new Dictionary<string, SmartRemixClip>();
        private readonly Dictionary<string, string> smartContentCache = new Dictionary<string, string>();
        private List<SmartRemixClip> smartClips = new List<SmartRemixClip>();
        private List<RemixRenderPlan> smartPlans = new List<RemixRenderPlan>();
        private readonly Dictionary<int, RemixRenderSegment> smartLocks = new Dictionary<int, RemixRenderSegment>();
        private readonly HashSet<string> smartRetained = new HashSet<string>();
        private readonly Dictionary<string, double> smartAudioDurations = new Dictionary<string, double>();
        private bool smartFollowAudio;
        private bool smartFixedOpening = true;
        private bool workerSmartMode;
        private string smartPlanKey = "";
        private string smartMessage = "先分析素材，生成可查看、可锁定的剪辑方案。";
        private int smartSelectedPlan;
        private string remixStyle = "";
        private string workerRemixStyle = "";
        private bool smartSpeechMode;
        private RemixSpeechDocument smartSpeech;
        private readonly Dictionary<string, RemixSpeechDocument> smartSpeechCache = new Dictionary<string, RemixSpeechDocument>();
        private int smartSpeechRevision;
        private bool smartFromSource = true;
        private string pendingSmartOutput = "";
        private string remixJobKind = "";
        private string remixJobState = "idle";
        private string remixJobStage = "";
        private string remixJobDetail = "";
        private int remixJobId;
        /// <summary>
        /// Starts at -1 rather than 0, while the success and failure counters start at 0.
        /// </summary>
        private int remixJobPercent = -1;
        private int remixJobSuccess;
        private int remixJobFailed;
        private readonly object remixResultsSync = new object();
        private readonly List<RemixOutputResult> remixResults = new List<RemixOutputResult>();
        private bool remixResultsLoaded;
        private bool remixResultsStoreBlocked;
        private string remixResultsWarning = "";
        private string remixResultBatchId = "";
        private string remixInspectedResultId = "";
        private string remixInspectionKey = "";
        private object remixInspectionCache;
        /// <summary>
        /// Both paths are fixed when the form is constructed and point to the data folder under the
        /// application's base directory, not under the user profile.
        /// </summary>
        private string remixResultStorePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "remix-results.json");
        private string remixDraftPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "remix-draft.json");
        private System.Windows.Forms.Timer remixDraftTimer;
        private bool remixDraftReady;
        private bool remixDraftBlocked;
        private bool remixDraftRestored;
        private bool remixDraftMediaPending;
        private string remixDraftSaved = "";
        private string remixDraftPending = "";
        private string remixDraftError = "";
        private string remixDraftNotice = "";
        /// <summary>
        /// DateTime.MinValue is earlier than any real timestamp, so any comparison against a real
        /// time finds this initial value older.
        /// </summary>
        private DateTime remixDraftLastAttempt = DateTime.MinValue;
        private string remixFrameMode = "contain";
        private string workerFrameMode = "contain";
        private string customAudioPath = "";
        private bool customFollowSource = true;
        private RemixSourceItem customAudioSource;
        private bool smartAllowReuse;
        private string smartDeferredOutput = "";
        private RemixQualityResult remixPreviewQuality;
        private RemixRenderPlan remixPreviewCheckedPlan;
        private string remixPreviewQualityPath = "";
        private bool smartMusicMode;
        private bool remixAudioBalance;
        private readonly Dictionary<string, RemixBeatAnalysis> remixBeatCache = new Dictionary<string, RemixBeatAnalysis>();
        private string remixBeatMessage = "";
        private string remixAuditionPath = "";
        private string remixAuditionKey = "";
        private string remixAuditionError = "";
        private bool remixAuditionBusy;
        private bool remixGuidanceBusy;
        private bool remixGuidanceCancelled;
        private string remixGuidanceKey = "";
        private string remixGuidanceError = "";
        private string remixGuidanceProgress = "";
        private RemixBeatAnalysis remixGuidanceBeats;
        private CancellationTokenSource remixGuidanceCancellation;

        /// <summary>
        /// Win32 call that returns the system DPI, where 96 means 100 percent scaling.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        /// <summary>
        /// Returns the DPI of one window by handle; a window handle exists only after the control
        /// is created.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr windowHandle);

        public AudioRemixForm()
        {
            // Turning off WinForms auto scaling stops the framework from resizing controls by font
            // or DPI; the form resolves its own scale factor two lines below instead.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            // ResizeRedraw repaints the whole client area on each resize, and the two buffering
            // flags draw off-screen first, which cuts flicker when many cards re-layout.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Resolved before BuildUi, so the value is already set when controls are created and
            // when EnsureRemixMetricsScaled runs at the end of BuildUi.
            remixMetricScale = ResolveRemixMetricScale();
            Text = "自动混剪";
            Width = 980;
            Height = 720;
            StartPosition = FormStartPosition.CenterParent;
            // BuildUi runs first so every control field is assigned before InitializeRemixDraft
            // runs.
            BuildUi();
            InitializeRemixDraft();
            // On closing, draft handling stops first and then any running job is asked to cancel;
            // the false argument is passed through as it stands.
            FormClosing += delegate { StopRemixDraft(); RequestRemixCancel(false); };
            FormClosed += delegate
            {
                // Each source item is disposed and the list is then cleared, so no disposed item
                // stays reachable from remixSources.
                foreach (RemixSourceItem item in remixSources)
                {
                    item.Dispose();
                }
                remixSources.Clear();
                // While remixRunning is still set, the preview folder is left in place rather than
                // deleted under a job that may still be using it.
                if (!remixRunning)
                {
                    TryDeleteRemixPreviewDirectory(remixPreviewRoot);
                }
            };
        }
        private void BuildUi()
        {
            // The theme is applied first and the background is set again right after, so the form
            // keeps AppTheme.Bg whatever ApplyForm assigned.
            AppTheme.ApplyForm(this);
            BackColor = AppTheme.Bg;
            // Padding of 12 on each side takes 24 pixels from the height before the rows are
            // sized.
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Bg,
                RowCount = 4,
                ColumnCount = 1,
                Padding = new Padding(12),
                Margin = Padding.Empty
            };
            remixLayout = layout;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Absolute rows are sized first and percent rows split what is left; with 700 pixels
            // inside the padding, 700 - 68 - 110 = 522 remains, giving about 324 for the 62
            // percent row and 198 for the 38 percent row.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
            Controls.Add(layout);

            layout.Controls.Add(CreateModernRemixHeader(), 0, 0);

            TableLayoutPanel operateRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 8),
                BackColor = AppTheme.Bg
            };
            // The material card gets 31 percent of the row width and the rule card 69 percent; at
            // 900 pixels that is about 279 and 621.
            operateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
            operateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 69));
            operateRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            operateRow.Controls.Add(CreateModernMaterialCard(), 0, 0);
            operateRow.Controls.Add(CreateModernRuleCard(), 1, 0);
            layout.Controls.Add(operateRow, 0, 1);

            layout.Controls.Add(CreateModernAudioCard(), 0, 2);
            layout.Controls.Add(CreateModernPreviewCard(), 0, 3);

            // These settings controls are never shown; they carry values with ranges and defaults
            // for the code that reads them, without taking space in the layout.
            sourceBox = new TextBox { Visible = false };
            referenceBox = new TextBox { Visible = false };
            // No reference row is built in this layout, so the field is left null and any code
            // that uses it must handle null.
            referenceRow = null;
            audioModeBox = CreateChoiceBox(new object[] { "保留素材原声", "静音，后期配乐" }, 0);
            audioModeBox.Visible = false;
            // Object initializers run in order, so Minimum and Maximum are set before Value and
            // each default falls inside its range: segments 2 to 60 at 5, seconds 1 to 30 at 3,
            // opening 0 to 10 at 2.
            segmentsBox = new NumericUpDown { Minimum = 2, Maximum = 60, Value = 5, Visible = false };
            secondsBox = new NumericUpDown { Minimum = 1, Maximum = 30, Value = 3, Visible = false };
            keepOpeningBox = new NumericUpDown { Minimum = 0, Maximum = 10, Value = 2, Visible = false };
            splitAudioBox = new CheckBox { Checked = true, Visible = false };

            // The hidden controls are added to the form itself, not to remixLayout, so they fall
            // outside the EnsureRemixMetricsScaled call on remixLayout below.
            Controls.Add(sourceBox);
            Controls.Add(referenceBox);
            Controls.Add(audioModeBox);
            Controls.Add(segmentsBox);
            Controls.Add(secondsBox);
            Controls.Add(keepOpeningBox);
            Controls.Add(splitAudioBox);

            // The default rules are created before the rule rows are rebuilt, and the source cards
            // and audio options are refreshed before mode defaults are applied.
            InitializeDefaultVisualRules();
            RefreshSourceCards();
            RefreshAudioSourceOptions();
            RebuildRuleRows();
            ApplyModeDefaults();
            // Scaling runs after every card has been added, so the pass over remixLayout covers
            // every control built in the four cards.
            EnsureRemixMetricsScaled(remixLayout);
            // Resize and Shown rerun the responsive layout on later size changes, and the direct
            // call after them applies it once during construction, before either event has fired.
            Resize += delegate { ApplyResponsiveRemixLayout(); };
            Shown += delegate { ApplyResponsiveRemixLayout(); };
            ApplyResponsiveRemixLayout();
        }
    }
}
