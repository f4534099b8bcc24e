/*
 * Shows a merchant ROI calculator: four numeric inputs (sale price, product cost, refund rate,
 * platform fee rate) feed six result labels for profit, margin and ROI. The constructor builds the
 * layout and then calls Calculate once. After that, every input box calls Calculate on each value
 * change, so the results stay current without pressing the calculate button. AddInput and
 * AddResult each build one labelled cell and return the control that Calculate later reads or
 * writes, which is how the fields get filled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class LegacyRoiSettlementForm : Form
    {
        private NumericUpDown salePriceBox;
        private NumericUpDown productCostBox;
        private NumericUpDown refundRateBox;
        private NumericUpDown platformFeeBox;
        private Label grossProfitValue;
        private Label netProfitValue;
        private Label grossRateValue;
        private Label netRateValue;
        private Label estimatedRoiValue;
        private Label breakEvenRoiValue;

        public LegacyRoiSettlementForm(decimal spend, decimal gmv, int orders)
        {
            Text = "ROI计算机";
            Width = 900;
            Height = 720;
            StartPosition = FormStartPosition.CenterParent;
            // BuildUi must run before Calculate, because Calculate reads the boxes and writes the
            // labels that BuildUi assigns to the fields.
            BuildUi(spend, gmv, orders);
            Calculate();
        }

        private void BuildUi(decimal spend, decimal gmv, int orders)
        {
            AppTheme.ApplyForm(this);
            // Four rows from top to bottom: a 78 px title, 270 px for the two-by-two input grid,
            // 74 px for the buttons, and the remaining height for the results.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Bg, Padding = new Padding(24), ColumnCount = 1, RowCount = 4 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 270));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            root.Controls.Add(new Label
            {
                Text = "ROI计算器商家版",
                Dock = DockStyle.Fill,
                Font = AppTheme.Font(21f, FontStyle.Bold),
                ForeColor = AppTheme.Text,
                TextAlign = ContentAlignment.MiddleCenter
            }, 0, 0);

            var inputPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Padding = new Padding(26, 22, 26, 22),
                ColumnCount = 2,
                RowCount = 2
            };
            inputPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            inputPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            inputPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            inputPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            root.Controls.Add(inputPanel, 0, 1);

            // The sale price starts as GMV per order, for example 1000 over 8 orders gives 125.
            // With no orders it starts at 0 rather than dividing.
            decimal unitGmv = orders > 0 ? gmv / Math.Max(1, orders) : 0m;
            salePriceBox = AddInput(inputPanel, "商品售价", "元", unitGmv, 0, 0);
            productCostBox = AddInput(inputPanel, "商品成本", "元", 0m, 1, 0);
            refundRateBox = AddInput(inputPanel, "退货率", "%", 0m, 0, 1);
            // The fee rate defaults to 5, read as a percent; the other inputs start at 0.
            platformFeeBox = AddInput(inputPanel, "平台服务费率", "%", 5, 1, 1);

            var calcPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            calcPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            calcPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            var calc = new RoundedButton { Text = "计算", Dock = DockStyle.Fill, Font = AppTheme.Font(14.0f, FontStyle.Bold) };
            AppTheme.StyleButton(calc, true);
            // The button only recomputes, which the ValueChanged handlers on the inputs already do
            // on every change.
            calc.Click += (_, __) => Calculate();
            var save = new RoundedButton { Text = "保存", Dock = DockStyle.Fill, Font = AppTheme.Font(14.0f, FontStyle.Bold) };
            AppTheme.StyleButton(save, false);
            // Saving only shows a notice telling the user to screenshot or note the result;
            // nothing is written anywhere.
            save.Click += (_, __) => InlineWorkspaceFeedback.Notice(this, "当前结果已计算完成，可截图或记录。", "保存", MessageBoxButtons.OK, MessageBoxIcon.Information);
            calcPanel.Controls.Add(calc, 0, 0);
            calcPanel.Controls.Add(save, 1, 0);
            root.Controls.Add(calcPanel, 0, 2);

            var resultPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                Padding = new Padding(16),
                ColumnCount = 2,
                RowCount = 4
            };
            resultPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            resultPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            resultPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            resultPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
            resultPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
            resultPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
            root.Controls.Add(resultPanel, 0, 3);
            var title = new Label { Text = "计算结果", Dock = DockStyle.Fill, Font = AppTheme.Font(16f, FontStyle.Bold), ForeColor = AppTheme.Text, TextAlign = ContentAlignment.MiddleCenter };
            resultPanel.Controls.Add(title, 0, 0);
            // The title spans both columns so it centres across the whole result panel.
            resultPanel.SetColumnSpan(title, 2);
            grossProfitValue = AddResult(resultPanel, "毛利润", 0, 1);
            netProfitValue = AddResult(resultPanel, "纯利润", 1, 1);
            grossRateValue = AddResult(resultPanel, "毛利润率", 0, 2);
            netRateValue = AddResult(resultPanel, "纯利润率", 1, 2);
            estimatedRoiValue = AddResult(resultPanel, "预估ROI", 0, 3);
            breakEvenRoiValue = AddResult(resultPanel, "保本ROI", 1, 3);
        }

        /// <summary>
        /// Adds a labelled cell at (col, row) of the given grid, holding a right-aligned
        /// two-decimal box and a coloured unit label beside it. Returns the box so the caller can
        /// store it in a field that Calculate reads.
        /// </summary>
        private NumericUpDown AddInput(TableLayoutPanel root, string label, string suffix, decimal value, int col, int row)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(18, 10, 18, 10), BackColor = AppTheme.Panel };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, Font = AppTheme.Font(12f, FontStyle.Regular), ForeColor = AppTheme.Muted, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0), AutoEllipsis = true }, 0, 0);

            var inputRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0)
            };
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));
            inputRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            var box = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                DecimalPlaces = 2,
                Minimum = 0m,
                Maximum = 100000000m,
                Value = Math.Min(100000000m, Math.Max(0m, value)),
                Font = AppTheme.Font(16f, FontStyle.Bold),
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Height = 48,
                TextAlign = HorizontalAlignment.Right,
                Margin = new Padding(0)
            };
            // The handler is attached after the initial Value is set, so building the box does not
            // trigger a calculation.
            box.ValueChanged += (_, __) => Calculate();
            inputRow.Controls.Add(box, 0, 0);
            inputRow.Controls.Add(new Label
            {
                Text = suffix,
                Dock = DockStyle.Fill,
                AutoSize = false,
                BackColor = AppTheme.PrimaryDark,
                ForeColor = Color.White,
                Font = AppTheme.Font(15f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0),
                Padding = new Padding(0)
            }, 1, 0);
            panel.Controls.Add(inputRow, 0, 1);
            root.Controls.Add(panel, col, row);
            return box;
        }

        /// <summary>
        /// Adds a caption/value pair at (col, row) and returns the value label, which starts at
        /// "0.00" until Calculate overwrites its text.
        /// </summary>
        private Label AddResult(TableLayoutPanel root, string label, int col, int row)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(10, 6, 10, 6),
                BackColor = AppTheme.Panel,
                MinimumSize = new Size(0, 46)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            panel.Controls.Add(new Label { Text = label + "：", Dock = DockStyle.Fill, Font = AppTheme.Font(11.5f, FontStyle.Regular), ForeColor = AppTheme.Muted, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(0) }, 0, 0);
            var value = new Label { Text = "0.00", Dock = DockStyle.Fill, Font = AppTheme.Font(14f, FontStyle.Bold), ForeColor = AppTheme.Accent, TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Margin = new Padding(0) };
            panel.Controls.Add(value, 1, 0);
            root.Controls.Add(panel, col, row);
            return value;
        }

        /// <summary>
        /// Reads the four inputs, derives the six figures and formats them into the labels. For
        /// example, price 100, cost 40, refund 10 and fee 5 give gross 60.00 元, gross rate 60.00%,
        /// net rate 55.00%, net profit 100×0.9×0.55 = 49.50 元, estimated ROI 1.667 and break-even
        /// ROI 2.020.
        /// </summary>
        private void Calculate()
        {
            // ValueChanged can fire while the inputs exist but the result labels do not yet,
            // because the inputs are built first. The null check on the first result label makes
            // those early calls return.
            if (grossProfitValue == null) return;
            decimal salePrice = salePriceBox.Value;
            decimal cost = productCostBox.Value;
            // Both rates are entered as percents, so they are divided by 100 into fractions before
            // use.
            decimal refundRate = refundRateBox.Value / 100m;
            decimal feeRate = platformFeeBox.Value / 100m;
            decimal grossProfit = salePrice - cost;
            // A zero sale price would divide by zero, so the gross rate is reported as 0 in that
            // case.
            decimal grossRate = salePrice > 0m ? grossProfit / salePrice * 100m : 0m;
            // The net rate is the gross fraction minus the fee fraction, floored at 0. With a 3%
            // margin and a 5% fee it becomes 0 instead of −2%.
            decimal netRate = Math.Max(0m, grossRate / 100m - feeRate);
            decimal netProfit = salePrice * (1m - refundRate) * netRate;
            decimal netPercent = netRate * 100m;
            // Both ROI figures divide the price by a profit, so a zero or negative profit shows
            // 0.000 instead of dividing by zero or giving a negative ROI.
            decimal estimatedRoi = grossProfit > 0m ? salePrice / grossProfit : 0m;
            decimal breakEvenRoi = netProfit > 0m ? salePrice / netProfit : 0m;
            grossProfitValue.Text = grossProfit.ToString("0.00") + " 元";
            netProfitValue.Text = netProfit.ToString("0.00") + " 元";
            grossRateValue.Text = grossRate.ToString("0.00") + "%";
            netRateValue.Text = netPercent.ToString("0.00") + "%";
            // ROI is shown to three decimals; money and percentages use two.
            estimatedRoiValue.Text = estimatedRoi.ToString("0.000");
            breakEvenRoiValue.Text = breakEvenRoi.ToString("0.000");
        }
    }
}
