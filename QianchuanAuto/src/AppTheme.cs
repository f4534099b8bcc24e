using System;
using System.Drawing;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// The program's light theme: colours, the "Microsoft YaHei UI" fonts and the stylers that
    /// every page calls. Font and WeightedFont return a new Font on each call.
    /// </summary>
    internal static class AppTheme
    {
        internal const string FontFamilyName = "Microsoft YaHei UI";

        internal static readonly Color Bg = Color.FromArgb(247, 249, 252);
        internal static readonly Color Panel = Color.White;
        internal static readonly Color PanelAlt = Color.FromArgb(245, 247, 251);
        internal static readonly Color PanelSoft = Color.FromArgb(244, 249, 255);
        internal static readonly Color Surface = Color.FromArgb(250, 252, 255);
        internal static readonly Color Line = Color.FromArgb(221, 232, 247);
        internal static readonly Color Border = Color.FromArgb(207, 222, 246);
        internal static readonly Color Text = Color.FromArgb(22, 36, 56);
        internal static readonly Color Muted = Color.FromArgb(101, 120, 153);
        /// <summary>The brand blue of the program's pages.</summary>
        internal static readonly Color Primary = Color.FromArgb(23, 100, 255);
        internal static readonly Color PrimaryDark = Color.FromArgb(17, 78, 218);
        /// <summary>The secondary (green) colour: finished uploads and results.</summary>
        internal static readonly Color Accent = Color.FromArgb(18, 168, 90);
        internal static readonly Color Success = Color.FromArgb(28, 195, 126);

        internal static Font Font(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font(FontFamilyName, size, style, GraphicsUnit.Point);
        }

        /// <summary>GDI+ knows only regular and bold faces: 600 and heavier draw bold.</summary>
        internal static Font WeightedFont(float size, int weight)
        {
            return Font(size, weight >= FontWeight.SemiBold ? FontStyle.Bold : FontStyle.Regular);
        }

        internal static void ApplyForm(Form form)
        {
            form.BackColor = Bg;
            form.ForeColor = Text;
            form.Font = Font(9f);
        }

        internal static void StyleButton(Button button, bool primary = false)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = primary ? Primary : Panel;
            button.ForeColor = primary ? Color.White : Text;
            button.FlatAppearance.BorderColor = primary ? Primary : AppOutlineTokens.Neutral;
            button.FlatAppearance.MouseOverBackColor = primary ? PrimaryDark : PanelSoft;
            button.Font = Font(9f);
            button.Cursor = Cursors.Hand;
            // A RoundedButton paints its own outline and hover/pressed surfaces instead of FlatAppearance's.
            var rounded = button as RoundedButton;
            if (rounded != null)
            {
                rounded.BorderColor = button.FlatAppearance.BorderColor;
                rounded.HoverBackColor = button.FlatAppearance.MouseOverBackColor;
                rounded.DownBackColor = primary ? PrimaryDark : Line;
            }
        }

        internal static void StyleTextBox(TextBox box)
        {
            box.BorderStyle = BorderStyle.FixedSingle;
            box.BackColor = Panel;
            box.ForeColor = Text;
            box.Font = Font(9f);
        }

        internal static void StyleComboBox(ComboBox box)
        {
            box.FlatStyle = FlatStyle.Flat;
            box.BackColor = Panel;
            box.ForeColor = Text;
            box.Font = Font(9f);
        }

        internal static void StyleGrid(DataGridView grid)
        {
            grid.BackgroundColor = Panel;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = Line;
            grid.EnableHeadersVisualStyles = false;
            grid.RowHeadersVisible = false;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.ColumnHeadersDefaultCellStyle.BackColor = PanelAlt;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = PanelAlt;
            grid.ColumnHeadersDefaultCellStyle.Font = Font(9f, FontStyle.Bold);
            grid.DefaultCellStyle.BackColor = Panel;
            grid.DefaultCellStyle.ForeColor = Text;
            grid.DefaultCellStyle.SelectionBackColor = PanelSoft;
            grid.DefaultCellStyle.SelectionForeColor = Text;
            grid.DefaultCellStyle.Font = Font(9f);
        }
    }

    /// <summary>Outline colours of buttons and cards: the resting and the selected outline.</summary>
    internal static class AppOutlineTokens
    {
        internal static readonly Color Neutral = Color.FromArgb(207, 222, 246);
        internal static readonly Color Active = AppTheme.Primary;
    }

    /// <summary>CSS-style font weights passed to AppTheme.WeightedFont.</summary>
    internal static class FontWeight
    {
        internal const int Regular = 400;
        internal const int Medium = 500;
        internal const int SemiBold = 600;
    }
}
