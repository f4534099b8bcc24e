/*
 * Builds two cards for the remix form: the arrangement-rule card and the audio-settings card. In
 * both, the real values live in hidden choice boxes or a hidden NumericUpDown that are parked on
 * the root card, and visible buttons or selectors drive them. Change events on those hidden
 * controls then call UpdateRuleFooterSelectors, SyncUserSettingsToEngine, RefreshTimelinePreview
 * or UpdateAudioRangeState. Many built controls are stored in form fields so other methods of the
 * partial class can reach them. Each builder ends with a refresh call so the visible state starts
 * in step with the hidden values.
 */
using System.Drawing;
using System.Windows.Forms;

#pragma warning disable CA1416
namespace QianchuanAuto {
internal sealed partial class AudioRemixForm : Form {
    /// <summary>
    /// Besides returning the card, this assigns applyAllBox, modeBox, remixModeButtons entries,
    /// ruleRowsPanel, customRuleEditorHost, remixRuleFooter, durationBox, countBox, rhythmBox,
    /// speedBox, ruleEstimateLabel and ruleValidationLabel/guideLabel as side effects.
    /// </summary>
    private Control CreateModernRuleCard() {
        var root = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(6, 0, 0, 0), Padding = new Padding(14, 9, 14, 10), BackColor = AppTheme.Panel, BorderColor = RemixRuleLine, BorderWidth = 1f, Radius = 9, Shadow = false };
        // Three rows: a 40 px header bar, a 70 px mode picker, and all remaining height for the
        // rule table plus its footer.
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var ruleHeaderBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
        ruleHeaderBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The fixed 224 px right column holds the apply-all switch and its "?" button; the section
        // title takes the rest of the width.
        ruleHeaderBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 224));
        ruleHeaderBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        ruleHeaderBar.Controls.Add(CreateSectionHeader("2", "素材编排规则", string.Empty), 0, 0);
        var applyAllPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
        applyAllPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        applyAllPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32));
        applyAllBox = new RemixSwitch { Text = "应用到全部成片", Dock = DockStyle.Fill, Checked = true, ForeColor = RemixRuleText, Font = AppTheme.Font(8.2f), Margin = new Padding(4, 1, 0, 1) };
        // Toggling this only redraws the timeline preview; unlike the duration box, it does not
        // call SyncUserSettingsToEngine here.
        applyAllBox.CheckedChanged += (_, __) => RefreshTimelinePreview();
        applyAllPanel.Controls.Add(applyAllBox, 0, 0);
        var applyHint = new RoundedButton { Text = "?", Dock = DockStyle.Fill, Margin = new Padding(5, 7, 0, 7), Radius = 11, Font = AppTheme.Font(8f) };
        AppTheme.StyleButton(applyHint);
        // StyleButton runs first and these assignments come after it, so radius, colours and font
        // here override whatever StyleButton set; swapping the order would lose them.
        applyHint.Radius = 11; applyHint.BackColor = AppTheme.Panel; applyHint.BorderColor = RemixRuleLine; applyHint.ForeColor = RemixRuleText; applyHint.Font = AppTheme.Font(8f);
        applyHint.Click += delegate { InlineWorkspaceFeedback.Notice(this, "开启后，开头、画面来源和音频等规则会应用到本次生成的全部成片。", "应用到全部成片"); };
        applyAllPanel.Controls.Add(applyHint, 1, 0);
        ruleHeaderBar.Controls.Add(applyAllPanel, 1, 0);
        content.Controls.Add(ruleHeaderBar, 0, 0);
        // modeBox is the hidden holder of the selected mode and is added to root only so it sits
        // in the control tree. The two visible mode buttons below write its SelectedIndex, and
        // ApplyModeDefaults runs from its change event.
        modeBox = CreateChoiceBox(new object[] { "智能混剪", "自定义混剪" }); modeBox.Visible = false;
        modeBox.SelectedIndexChanged += (_, __) => ApplyModeDefaults();
        root.Controls.Add(modeBox);
        var modePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
        modePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 67)); modePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
        modePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20)); modePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        modePanel.Controls.Add(new Label { Text = "混剪类型", Dock = DockStyle.Fill, Margin = Padding.Empty, ForeColor = RemixRuleText, Font = AppTheme.Font(8.2f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        var modeButtons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = new Padding(0, 1, 0, 6) };
        modeButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); modeButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        modeButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // modes, glyphs and glyphSizes are parallel arrays read with the same i, so they must keep
        // the same length as modes.
        string[] modes = { "智能混剪", "自定义混剪" };
        BatchGlyphKind[] glyphs = { BatchGlyphKind.Magic, BatchGlyphKind.Sliders };
        int[] glyphSizes = { 24, 23 };
        for (int i = 0; i < modes.Length; i++) {
            // The loop variable is copied per pass so each Click handler captures its own value;
            // capturing i directly would give every handler the final value 2, past the end of the
            // mode list.
            int index = i;
            // Outer edges get no margin and inner edges get 8 px: with two modes, button 0 is
            // (0,1,8,1) and button 1 is (8,1,0,1), leaving a 16 px gap between them.
            var modeButton = new RoundedButton { Text = modes[i], Dock = DockStyle.Fill, Margin = new Padding(i == 0 ? 0 : 8, 1, i == modes.Length - 1 ? 0 : 8, 1), Radius = 5, BatchGlyph = glyphs[i], BatchGlyphSize = glyphSizes[i], BatchGlyphGap = 14, CompactBatchGlyph = true, Font = AppTheme.Font(8.6f, FontStyle.Bold) };
            AppTheme.StyleButton(modeButton, i == 1);
            // The custom-mode button (i == 1) is given the primary border and the soft back
            // colour, while the smart-mode button stays neutral; this is only the styling applied
            // at creation time.
            modeButton.Radius = 5; modeButton.BackColor = i == 1 ? RemixRuleSoft : AppTheme.Panel; modeButton.BorderColor = i == 1 ? RemixRulePrimary : Color.FromArgb(209, 216, 226); modeButton.ForeColor = i == 1 ? RemixRulePrimary : RemixRuleText; modeButton.HoverBackColor = i == 1 ? Color.FromArgb(242, 248, 255) : Color.FromArgb(250, 252, 255); modeButton.DownBackColor = i == 1 ? Color.FromArgb(235, 244, 255) : Color.FromArgb(246, 249, 253); modeButton.Font = AppTheme.Font(8.6f, FontStyle.Bold);
            modeButton.Click += delegate { modeBox.SelectedIndex = index; };
            // remixModeButtons keeps references to both buttons, so other methods can reach them
            // after this method returns.
            remixModeButtons.Add(modeButton);
            modeButtons.Controls.Add(modeButton, i, 0);
        }
        modePanel.Controls.Add(modeButtons, 0, 1); content.Controls.Add(modePanel, 0, 1);
        var rulePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
        // The rule table takes the remaining height, and the footer with the duration and count
        // selectors gets a fixed 42 px.
        rulePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); rulePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); rulePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        var rulesCard = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8), Padding = Padding.Empty, BackColor = AppTheme.Panel, BorderColor = RemixRuleTableLine, BorderWidth = 1f, Radius = 6, Shadow = false };
        var tableLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
        tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); tableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 1, BackColor = RemixRuleHeader, Margin = Padding.Empty };
        // The seven header widths add up to 100%: 15.5 + 22 + 14.5 + 2.5 + 14.5 + 24.5 + 6.5.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15.5f)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.5f)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 2.5f)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.5f)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24.5f)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 6.5f)); header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        header.Controls.Add(CreateRuleHeaderLabel("片段"), 0, 0); header.Controls.Add(CreateRuleHeaderLabel("画面来源"), 1, 0);
        // The time header spans columns 2–4 (14.5 + 2.5 + 14.5 = 31.5%), which is why the next two
        // headers are placed at columns 5 and 6.
        var timeHeader = CreateRuleHeaderLabel("时间范围 / 镜头时长"); header.Controls.Add(timeHeader, 2, 0); header.SetColumnSpan(timeHeader, 3); header.Controls.Add(CreateRuleHeaderLabel("方式 / 规则"), 5, 0); header.Controls.Add(CreateRuleHeaderLabel("操作"), 6, 0); tableLayout.Controls.Add(header, 0, 0);
        // A top-down flow with no wrapping and AutoScroll stacks the rule rows vertically and
        // scrolls them when they overflow.
        ruleRowsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = Padding.Empty };
        // Every resize of the rows panel calls ResizeRuleRows.
        ruleRowsPanel.Resize += (_, __) => ResizeRuleRows();
        // customRuleEditorHost and ruleRowsPanel point to the same FlowLayoutPanel.
        customRuleEditorHost = ruleRowsPanel;
        tableLayout.Controls.Add(ruleRowsPanel, 0, 1);
        var tableFooter = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = RemixRuleFooterBack, BorderColor = RemixRuleTableLine, BorderWidth = 1f, Radius = 6, Shadow = false };
        remixRuleFooter = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = RemixRuleFooterBack, Margin = Padding.Empty, Padding = new Padding(10, 1, 10, 1) };
        var footer = remixRuleFooter;
        // Fixed widths 112/116/112/100 px hold the duration label, the duration selector, the
        // count label and the count selector; the last column takes the leftover width for the
        // right-aligned estimate.
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        durationBox = CreateChoiceBox(new object[] { "15 秒", "20 秒", "30 秒", "45 秒", "60 秒" });
        durationBox.Visible = false;
        // On a duration change, the selector captions refresh first, then settings sync to the
        // engine, then the preview redraws.
        durationBox.SelectedIndexChanged += (_, __) => { UpdateRuleFooterSelectors(); SyncUserSettingsToEngine(); RefreshTimelinePreview(); };
        root.Controls.Add(durationBox);
        footer.Controls.Add(CreateRuleFooterLabel("成片时长"), 0, 0);
        // The starting caption matches the first duration entry; UpdateRuleFooterSelectors is
        // called from the duration and count change events and again at the end of this method.
        durationSelectorButton = CreateRuleFooterSelector("15 秒 ⌄");
        durationSelectorButton.Click += (_, __) => ShowDurationSelectorMenu();
        footer.Controls.Add(durationSelectorButton, 1, 0);
        // The hidden count accepts 1 to 30 and starts at 3, matching the "3 条" caption below. Its
        // changes refresh the selectors and the generate button text but do not sync the engine or
        // redraw the preview.
        countBox = new NumericUpDown { Minimum = 1, Maximum = 30, Value = 3, BackColor = AppTheme.Panel, ForeColor = AppTheme.Text, Font = AppTheme.Font(8.8f), BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Left, Dock = DockStyle.Fill, Visible = false };
        countBox.ValueChanged += (_, __) => { UpdateRuleFooterSelectors(); UpdateGenerateButtonText(); };
        root.Controls.Add(countBox);
        footer.Controls.Add(CreateRuleFooterLabel("生成条数"), 2, 0);
        countSelectorButton = CreateRuleFooterSelector("3 条 ⌄");
        countSelectorButton.Click += (_, __) => ShowCountSelectorMenu();
        footer.Controls.Add(countSelectorButton, 3, 0);
        // The starting text matches the 15-second first duration entry; AutoEllipsis trims it when
        // the remaining column is narrow.
        ruleEstimateLabel = new Label { Text = "预计每条成片时长约 15 秒", Dock = DockStyle.Fill, BackColor = RemixRuleFooterBack, ForeColor = RemixRuleEstimateText, Font = AppTheme.WeightedFont(8f, FontWeight.Medium), TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Margin = new Padding(8, 0, 2, 0) };
        footer.Controls.Add(ruleEstimateLabel, 4, 0);
        rhythmBox = CreateChoiceBox(new object[] { "快节奏", "标准", "舒缓" }, 1); rhythmBox.Visible = false;
        // Rhythm changes only sync settings to the engine; there is no preview refresh and no
        // visible selector for them in this card.
        rhythmBox.SelectedIndexChanged += (_, __) => SyncUserSettingsToEngine();
        speedBox = new CheckBox { Checked = false, Visible = false };
        // guideLabel and ruleValidationLabel are the same hidden Label; speedBox is a hidden,
        // unchecked CheckBox, and all three are only created and parked here.
        ruleValidationLabel = new Label { Visible = false }; guideLabel = ruleValidationLabel;
        root.Controls.Add(rhythmBox);
        root.Controls.Add(speedBox); root.Controls.Add(ruleValidationLabel);
        tableFooter.Controls.Add(footer);
        // Assembly runs inside out: footer into tableFooter, table into rulesCard, then both into
        // rulePanel's two rows.
        rulesCard.Controls.Add(tableLayout); rulePanel.Controls.Add(rulesCard, 0, 0); rulePanel.Controls.Add(tableFooter, 0, 1);
        content.Controls.Add(rulePanel, 0, 2); root.Controls.Add(content);
        // This is called only after every selector and hidden box exists, so the captions reflect
        // the current hidden values.
        UpdateRuleFooterSelectors();
        return root;
    }

    /// <summary>
    /// Besides returning the card, this stores audioSettingsHost, audioBodyLayout,
    /// audioFieldsLayout, audioRangeColumn, audioRangeHost and the audio boxes, selector buttons
    /// and preview label in fields.
    /// </summary>
    private Control CreateModernAudioCard() {
        var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(14, 6, 14, 6), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = 12, Shadow = false };
        audioSettingsHost = card;
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
        audioBodyLayout = content;
        // Rows: a 32 px section header, a 42 px row of settings, and the remaining height for the
        // waveform preview strip.
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.Controls.Add(CreateSectionHeader("♪", "音频设置", string.Empty), 0, 0);
        var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
        audioFieldsLayout = fields;
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
        // Unlike the other three columns, this column's style is kept in a field, so code
        // elsewhere can reach the range column directly.
        audioRangeColumn = new ColumnStyle(SizeType.Percent, 25);
        fields.ColumnStyles.Add(audioRangeColumn);
        fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The source list starts with a single entry. While rebuildingAudioSources is true, index
        // changes skip both the engine sync and the preview redraw.
        audioSourceBox = CreateChoiceBox(new object[] { "静音" });
        audioSourceBox.SelectedIndexChanged += (_, __) => { if (!rebuildingAudioSources) { SyncUserSettingsToEngine(); RefreshTimelinePreview(); } };
        audioSourceBox.Visible = false;
        card.Controls.Add(audioSourceBox);
        // Each visible selector button is built from its own hidden choice box.
        audioSourceSelectorButton = CreateAudioSelectorButton(audioSourceBox);
        fields.Controls.Add(CreateAudioInlineSetting("音频来源", audioSourceSelectorButton), 0, 0);
        audioScopeBox = CreateChoiceBox(new object[] { "整条成片", "仅指定时间段" });
        // A scope change runs UpdateAudioRangeState before the preview redraw.
        audioScopeBox.SelectedIndexChanged += (_, __) => { UpdateAudioRangeState(); RefreshTimelinePreview(); };
        audioScopeBox.Visible = false;
        card.Controls.Add(audioScopeBox);
        audioScopeSelectorButton = CreateAudioSelectorButton(audioScopeBox);
        fields.Controls.Add(CreateAudioInlineSetting("应用范围", audioScopeSelectorButton), 1, 0);
        audioLengthModeBox = CreateChoiceBox(new object[] { "截断至成片时长", "循环填充", "不足部分静音" });
        // Length-mode changes only redraw the preview; there is no engine sync here.
        audioLengthModeBox.SelectedIndexChanged += (_, __) => RefreshTimelinePreview();
        audioLengthModeBox.Visible = false;
        card.Controls.Add(audioLengthModeBox);
        audioLengthSelectorButton = CreateAudioSelectorButton(audioLengthModeBox);
        fields.Controls.Add(CreateAudioInlineSetting("时长处理", audioLengthSelectorButton), 2, 0);
        var rangePanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 3, BackColor = AppTheme.Panel, Margin = new Padding(0, 1, 12, 1) };
        rangePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
        rangePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rangePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
        // A fixed 20 px middle column holds the "至" separator between two equal 46% columns for
        // the start and end boxes.
        rangePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20));
        rangePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
        rangePanel.Controls.Add(new Label { Text = "范围时间（秒）", Dock = DockStyle.Fill, ForeColor = AppTheme.Muted, Font = AppTheme.Font(8.6f), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        // GetControlFromPosition fetches the caption label just added at (0,0) so it can span all
        // three columns.
        rangePanel.SetColumnSpan(rangePanel.GetControlFromPosition(0, 0), 3);
        // Both boxes take 0 to 600 seconds, and the defaults give a 0–15 s range, matching the
        // 15-second first duration.
        audioStartBox = CreateSecondsBox(0, 0, 600); audioEndBox = CreateSecondsBox(15, 0, 600);
        audioStartBox.ValueChanged += (_, __) => RefreshTimelinePreview();
        audioEndBox.ValueChanged += (_, __) => RefreshTimelinePreview();
        rangePanel.Controls.Add(audioStartBox, 0, 1);
        rangePanel.Controls.Add(new Label { Text = "至", Dock = DockStyle.Fill, ForeColor = AppTheme.Muted, TextAlign = ContentAlignment.MiddleCenter }, 1, 1);
        rangePanel.Controls.Add(audioEndBox, 2, 1);
        audioRangeHost = rangePanel;
        fields.Controls.Add(rangePanel, 3, 0);
        content.Controls.Add(fields, 0, 1);
        var preview = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 0), Padding = new Padding(6, 3, 8, 3), BackColor = AppTheme.PanelAlt, BorderColor = AppTheme.Line, Radius = 8, Shadow = false };
        var previewLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.PanelAlt, Margin = Padding.Empty };
        previewLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42)); previewLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); previewLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56));
        previewLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var playButton = new RoundedButton { Text = "▶", Dock = DockStyle.Fill, Margin = new Padding(2), Radius = 16, Font = AppTheme.Font(8.5f, FontStyle.Bold) }; AppTheme.StyleButton(playButton, true);
        // The play button does not play audio; clicking it only shows an inline notice.
        playButton.Click += delegate { InlineWorkspaceFeedback.Notice(this, "音频轨会在生成时按当前来源与时长规则处理。", "音频轨预览"); };
        previewLayout.Controls.Add(playButton, 0, 0);
        previewLayout.Controls.Add(new RemixWaveformControl { Dock = DockStyle.Fill, Margin = new Padding(5, 2, 5, 2) }, 1, 0);
        // The starting "00:15" matches the 15-second defaults above.
        audioPreviewDurationLabel = new Label { Text = "00:15", Dock = DockStyle.Fill, ForeColor = AppTheme.Muted, Font = AppTheme.Font(7.8f), TextAlign = ContentAlignment.MiddleRight }; previewLayout.Controls.Add(audioPreviewDurationLabel, 2, 0);
        preview.Controls.Add(previewLayout);
        content.Controls.Add(preview, 0, 2);
        card.Controls.Add(content);
        // This runs last, once the scope box and range inputs exist, so the range inputs start in
        // the state that matches audioScopeBox.
        UpdateAudioRangeState();
        return card;
    }
}
}
#pragma warning restore CA1416
