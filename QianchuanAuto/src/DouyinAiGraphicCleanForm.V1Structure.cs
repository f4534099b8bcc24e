using System.Drawing;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Builds the set-planning screen from three panels: the plan list on the left, the page
        /// grid in the middle and the current page's settings on the right. All content is fixed
        /// text and sample images. Nothing here reads live plan data.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildV1StructureStage()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = AppTheme.Bg,
                Margin = Padding.Empty,
                Padding = SP(18, 0, 18, 14)
            };
            // The three percent columns (21 + 57 + 22 = 100) share whatever width is left after
            // the two absolute 12-unit gutters. Panels sit in columns 0, 2 and 4, and the gutters
            // stay empty.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 21.0F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(12)));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57.0F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(12)));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22.0F));

            var plan = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 5,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = SP(12, 8, 12, 12),
                Margin = Padding.Empty
            };
            plan.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44)));
            // Rows 1 to 3 each hold one plan card at a fixed height. Row 0 is the title and row 4
            // takes the leftover height for the create button, so RowCount 5 must match these five
            // styles.
            for (int i = 1; i < 4; i++)
            {
                plan.RowStyles.Add(new RowStyle(SizeType.Absolute, S(142)));
            }
            plan.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            plan.Controls.Add(NewLabel("图文套装", 11.5f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            plan.Controls.Add(CreateV1PlanCard("方案A · 高颜值种草", "6页｜种草向｜强卖点\r\n从颜值吸引到卖点种草", true), 0, 1);
            plan.Controls.Add(CreateV1PlanCard("方案B · 办公实景", "6页｜场景向｜信任感\r\n聚焦办公室与通勤痛点", false), 0, 2);
            plan.Controls.Add(CreateV1PlanCard("方案C · 伴手礼价值", "6页｜送礼向｜情感价值\r\n突出心意、包装与品质", false), 0, 3);
            var create = NewButton("＋ 新建方案", false);
            create.Margin = SP(0, 12, 0, 0);
            plan.Controls.Add(create, 0, 4);
            root.Controls.Add(WrapTargetCard(plan), 0, 0);

            var structure = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = SP(12, 8, 12, 12),
                Margin = Padding.Empty
            };
            structure.RowStyles.Add(new RowStyle(SizeType.Absolute, S(46)));
            structure.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var structureToolbar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            structureToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            structureToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(132)));
            structureToolbar.Controls.Add(NewLabel("方案A · 图文结构　　拖动可调整顺序", 10.8f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            var reset = NewButton("恢复默认结构", false);
            reset.Margin = SP(5, 4, 0, 4);
            reset.Font = ScaledFont(8.2f, FontStyle.Regular);
            structureToolbar.Controls.Add(reset, 1, 0);
            structure.Controls.Add(structureToolbar, 0, 0);
            var cards = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            for (int i = 0; i < 4; i++)
            {
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25.0F));
            }
            cards.RowStyles.Add(new RowStyle(SizeType.Percent, 50.0F));
            cards.RowStyles.Add(new RowStyle(SizeType.Percent, 50.0F));
            // Both arrays must keep at least six entries in step, because the loop below indexes
            // them with the same counter up to 6.
            string[] roles = new string[] { "封面钩子", "用户痛点", "核心卖点", "细节证明", "使用场景", "行动引导" };
            string[] headlines = new string[] { "颜值太高了吧！", "普通杯子不够好用？", "花朵设计，吸管直饮", "每一处细节都很用心", "办公居家随时补水", "高颜值好物立即拥有" };
            // The first four cards fill row 0, columns 0 to 3. Cards 5 and 6 wrap to row 1,
            // columns 0 and 1 (for example i = 5 gives column 1, row 1).
            for (int i = 0; i < 6; i++)
            {
                // The number passed is 1-based, so card i shows as page i + 1. Only the first card
                // is drawn selected.
                cards.Controls.Add(
                    CreateV1StoryCard(i + 1, roles[i], headlines[i], i == 0),
                    i < 4 ? i : i - 4,
                    i < 4 ? 0 : 1);
            }
            // The add-page tile is placed in column 2 of row 1, the first cell after the sixth
            // card. If the page count changes, this cell must move or it will share a cell with a
            // page card.
            var addSlot = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(5, 5, 5, 5),
                Padding = Padding.Empty,
                BackColor = AppTheme.Panel,
                BorderColor = Color.FromArgb(161, 193, 249),
                BorderWidth = SF(1.0F),
                Radius = S(7),
                Shadow = false
            };
            addSlot.Controls.Add(NewLabel("＋\r\n增加页面\r\n可添加至15页", 10.0f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter));
            cards.Controls.Add(addSlot, 2, 1);
            structure.Controls.Add(cards, 0, 1);
            root.Controls.Add(WrapTargetCard(structure), 2, 0);

            var detail = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 8,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = SP(12, 8, 12, 12),
                Margin = Padding.Empty
            };
            detail.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44)));
            // Rows 1 to 5 hold the five selector fields. Row 6 stretches for the product picture
            // and row 7 is the fixed-height button row, which together make up RowCount 8.
            for (int i = 1; i < 6; i++)
            {
                detail.RowStyles.Add(new RowStyle(SizeType.Absolute, S(82)));
            }
            detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            detail.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48)));
            // The full-width spaces pad the label text. The "01 / 06" counter is fixed text and
            // does not follow the selected card.
            detail.Controls.Add(NewLabel("当前页设置　　01 / 06", 10.8f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            detail.Controls.Add(CreatePlanSelectorField("页面角色", "封面钩子"), 0, 1);
            detail.Controls.Add(CreatePlanSelectorField("页面标题", "颜值太高了吧！一眼心动"), 0, 2);
            detail.Controls.Add(CreatePlanSelectorField("辅助文案", "高颜值花朵吸管杯"), 0, 3);
            detail.Controls.Add(CreatePlanSelectorField("图片来源", "素材库图片"), 0, 4);
            detail.Controls.Add(CreatePlanSelectorField("版式模板", "居中大图 + 文字叠加"), 0, 5);
            detail.Controls.Add(CreateProductPicture(), 0, 6);
            var applyAll = NewButton("应用到所有页面", false);
            applyAll.Margin = SP(0, 5, 0, 0);
            detail.Controls.Add(applyAll, 0, 7);
            root.Controls.Add(WrapTargetCard(detail), 4, 0);
            return root;
        }
#endif

        /// <summary>
        /// Builds one plan entry. A selected card gets a tinted background, the primary border
        /// colour, a thicker border and a check mark after its title.
        /// </summary>
        private Control CreateV1PlanCard(string title, string text, bool selected)
        {
            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 4, 0, 4),
                Padding = SP(8, 7, 8, 7),
                BackColor = selected ? Color.FromArgb(247, 251, 255) : AppTheme.Panel,
                BorderColor = selected ? AppTheme.Primary : AppTheme.Line,
                BorderWidth = selected ? SF(1.4F) : SF(0.8F),
                Radius = S(7),
                Shadow = false
            };
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = card.BackColor,
                Margin = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(70)));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(34)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Falls back to the sample image when no portrait image is set. If both are null, the
            // box shows only its background colour.
            var thumb = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = productPortraitImage ?? sampleProductImage,
                Margin = SP(0, 0, 8, 0),
                BackColor = AppTheme.PanelSoft
            };
            layout.Controls.Add(thumb, 0, 0);
            // The thumbnail spans both rows so the title and description stack to its right.
            layout.SetRowSpan(thumb, 2);
            layout.Controls.Add(NewLabel(title + (selected ? "　✓" : string.Empty), 9.1f, FontStyle.Bold, selected ? AppTheme.Primary : AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            layout.Controls.Add(NewLabel(text, 8.0f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 1, 1);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Builds one page card with a header, a headline, a preview image and an edit/replace
        /// footer. The footer's height stays fixed so the image row takes all the remaining height.
        /// </summary>
        private Control CreateV1StoryCard(int number, string role, string caption, bool selected)
        {
            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(5, 5, 5, 5),
                Padding = SP(6, 5, 6, 5),
                BackColor = AppTheme.Panel,
                BorderColor = selected ? AppTheme.Primary : AppTheme.Line,
                BorderWidth = selected ? SF(1.4F) : SF(0.8F),
                Radius = S(7),
                Shadow = false
            };
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(30)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(36)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44)));
            // Format "00" pads the page number to two digits, so 1 becomes "01".
            layout.Controls.Add(NewLabel(number.ToString("00") + "　" + role + "　⋮", 8.4f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            layout.Controls.Add(NewLabel(caption, 8.1f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 1);
            layout.Controls.Add(new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = number == 2 ? sampleProductImage ?? productPortraitImage : productPortraitImage ?? sampleProductImage,
                BackColor = Color.FromArgb(253, 244, 247),
                Margin = SP(0, 3, 0, 3)
            }, 0, 2);
            layout.Controls.Add(NewLabel("编辑" + "　　　　　" + "替换\r\n" + role + "页面", 7.6f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleCenter), 0, 3);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Builds the generation screen with the task queue on the left, progress and previews in
        /// the middle, and task details and the log on the right. Every figure shown (68%, 8/12,
        /// the times) is fixed text.
        /// </summary>
        private Control BuildV1GenerationStage()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = AppTheme.Bg,
                Margin = Padding.Empty,
                Padding = SP(18, 0, 18, 14)
            };
            // The percent columns again total 100 (24 + 55 + 21), split after the two 12-unit
            // gutters.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24.0F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(12)));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55.0F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(12)));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 21.0F));

            var queue = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 5,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = SP(10, 8, 10, 12),
                Margin = Padding.Empty
            };
            queue.RowStyles.Add(new RowStyle(SizeType.Absolute, S(46)));
            // Rows 1 to 3 hold the three task cards. Row 4 takes the remaining height for the
            // pager text, which is aligned to the bottom.
            for (int i = 1; i < 4; i++)
            {
                queue.RowStyles.Add(new RowStyle(SizeType.Absolute, S(145)));
            }
            queue.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var queueToolbar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            queueToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            queueToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(96)));
            queueToolbar.Controls.Add(NewLabel("任务队列", 11.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            var createTask = NewButton("＋ 新建任务", true);
            createTask.Margin = SP(3, 4, 0, 4);
            createTask.Font = ScaledFont(7.9f, FontStyle.Bold);
            queueToolbar.Controls.Add(createTask, 1, 0);
            queue.Controls.Add(queueToolbar, 0, 0);
            queue.Controls.Add(CreateV1TaskCard("花朵杯玻璃水杯带吸管伴手礼杯", "生成中 68%", "开始时间：10:28:35", true), 0, 1);
            queue.Controls.Add(CreateV1TaskCard("卫生间置物架收纳架", "已完成", "3套 × 6页", false), 0, 2);
            queue.Controls.Add(CreateV1TaskCard("高品质水龙头过滤棉", "已完成", "3套 × 6页", false), 0, 3);
            queue.Controls.Add(NewLabel("共 3 条 · 第 1/1 页　　上一页　1　下一页", 8.0f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.BottomCenter), 0, 4);
            root.Controls.Add(WrapTargetCard(queue), 0, 0);

            var generation = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = SP(12, 8, 12, 12),
                Margin = Padding.Empty
            };
            // The progress block's fixed 245-unit height must cover its four fixed rows (36 + 62 +
            // 28 + 34 = 160). That leaves about 85 units, before padding, for the pipeline steps
            // in its percent row.
            generation.RowStyles.Add(new RowStyle(SizeType.Absolute, S(245)));
            generation.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var progress = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 5,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            progress.RowStyles.Add(new RowStyle(SizeType.Absolute, S(36)));
            progress.RowStyles.Add(new RowStyle(SizeType.Absolute, S(62)));
            progress.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28)));
            progress.RowStyles.Add(new RowStyle(SizeType.Absolute, S(34)));
            progress.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Runs of full-width spaces push the remaining-time text to the right. The gap depends
            // on the font and the panel width, so resizing either moves it.
            progress.Controls.Add(NewLabel("正在生成图文素材" + "　　　" + "　　　" + "　　　" + "预计剩余 00:00:40", 11.4f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            progress.Controls.Add(NewLabel("68%", 30, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleLeft), 0, 1);
            // The bar value is set separately from the "68%" label above, so the two must be kept
            // equal by hand.
            progress.Controls.Add(new BlueProgressTrack
            {
                Dock = DockStyle.Fill,
                Value = 68,
                Margin = SP(0, 8, 0, 8),
                BackColor = AppTheme.Panel
            }, 0, 2);
            // Spacing here is also made with full-width spaces, not with separate columns.
            progress.Controls.Add(NewLabel("已用时：00:01:24" + "　　　　　" + "　　　　　" + "　　　　　" + "　　" + "生成图片 8/12", 8.3f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 3);
            var pipeline = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // Five equal 20% columns, one for each pipeline stage. Finished stages show a check
            // mark and the others show their step number.
            for (int i = 0; i < 5; i++)
            {
                pipeline.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20.0F));
            }
            pipeline.Controls.Add(CreateV1PipelineStep("✓", "商品理解", "已完成", AppTheme.Success), 0, 0);
            pipeline.Controls.Add(CreateV1PipelineStep("✓", "营销策略", "已完成", AppTheme.Success), 1, 0);
            pipeline.Controls.Add(CreateV1PipelineStep("3", "场景图片", "生成中 8/12", AppTheme.Primary), 2, 0);
            pipeline.Controls.Add(CreateV1PipelineStep("4", "文字排版", "等待中", AppTheme.Muted), 3, 0);
            pipeline.Controls.Add(CreateV1PipelineStep("5", "质量检查", "等待中", AppTheme.Muted), 4, 0);
            progress.Controls.Add(pipeline, 0, 4);
            generation.Controls.Add(progress, 0, 0);

            var preview = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, S(42)));
            preview.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            preview.Controls.Add(NewLabel("生成预览（共3套 × 6页）", 10.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            var layer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            for (int i = 0; i < 6; i++)
            {
                // Six columns of 16.67% add up to slightly over 100. TableLayoutPanel scales
                // percent columns by their share of the total, so the columns remain equal.
                layer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.67F));
            }
            string[] captions = new string[] { "花朵吸管杯", "安全材质", "随时随地", "多种场景", "文字排版", "质量检查" };
            for (int i = 0; i < 6; i++)
            {
                // The third argument is true for the first four previews, and the fourth argument
                // is true only for the fourth preview (i == 3).
                layer.Controls.Add(CreateV1GenerationPreview(i + 1, captions[i], i < 4, i == 3), i, 0);
            }
            preview.Controls.Add(layer, 0, 1);
            generation.Controls.Add(preview, 0, 1);
            root.Controls.Add(WrapTargetCard(generation), 2, 0);

            var detail = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = SP(10, 8, 10, 12),
                Margin = Padding.Empty
            };
            detail.RowStyles.Add(new RowStyle(SizeType.Absolute, S(175)));
            detail.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44)));
            detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            detail.RowStyles.Add(new RowStyle(SizeType.Absolute, S(76)));
            var info = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 5,
                ColumnCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57));
            for (int i = 0; i < 5; i++)
            {
                info.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
            }
            // Five rows of label/value pairs. Row 0 is the section heading with an empty value, so
            // the loop gives it a larger, bold, dark label while the other rows use muted text.
            string[,] rows = new string[,] {
                { "任务详情", "" }, { "模型路线", "通用图文模型" }, { "输出规格", "3套 × 6页" },
                { "图片质量", "1K 高质量" }, { "预计消耗", "18算力" }
            };
            // The loop bound must match the first dimension of `rows`, or indexing throws.
            for (int i = 0; i < 5; i++)
            {
                info.Controls.Add(NewLabel(rows[i, 0], i == 0 ? 10.4f : 8.3f, i == 0 ? FontStyle.Bold : FontStyle.Regular, i == 0 ? AppTheme.Text : AppTheme.Muted, ContentAlignment.MiddleLeft), 0, i);
                info.Controls.Add(NewLabel(rows[i, 1], 8.3f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 1, i);
            }
            detail.Controls.Add(info, 0, 0);
            // The "清空" text is part of the same label, spaced with full-width spaces. It is not a
            // separate control.
            detail.Controls.Add(NewLabel("实时日志" + "　　　　　" + "　　　　　" + "　" + "清空", 10.0f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 1);
            // The log is a single static label. Its lines do not grow or scroll, and anything past
            // the row's height is cut off.
            var log = NewLabel("10:28:35　任务创建成功\r\n10:28:36　商品信息解析完成\r\n10:28:38　营销策略生成完成\r\n10:28:41　图文结构规划完成\r\n10:28:44　开始生成场景图片\r\n10:29:01　生成图片 4/12 完成\r\n10:29:18　生成图片 8/12 生成中", 8.0f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft);
            log.Padding = SP(4, 8, 4, 4);
            detail.Controls.Add(log, 0, 2);
            // The notice card sits in the fixed 76-unit bottom row, so a longer message would be
            // clipped.
            var autoCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 6, 0, 0),
                Padding = SP(8, 6, 8, 6),
                BackColor = Color.FromArgb(255, 249, 239),
                BorderColor = Color.FromArgb(247, 212, 159),
                Radius = S(6),
                Shadow = false
            };
            autoCard.Controls.Add(NewLabel("△  关闭页面不会丢失任务\r\n任务将在后台继续运行", 8.3f, FontStyle.Bold, Color.FromArgb(218, 129, 20), ContentAlignment.MiddleLeft));
            detail.Controls.Add(autoCard, 0, 3);
            root.Controls.Add(WrapTargetCard(detail), 4, 0);
            return root;
        }
    }
}
