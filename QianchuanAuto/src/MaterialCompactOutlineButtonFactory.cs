/*
 * Builds the compact white outline RoundedButton for the material pages, with colours from
 * AppTheme and AppOutlineTokens. Callers pass the text, the accent flag and optional height,
 * margin and font, and get back a new button with no parent.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal static class MaterialCompactOutlineButtonFactory
    {
        /// <summary>
        /// A compact white outline button; blueAccent gives it primary text and the active outline
        /// colour.
        /// </summary>
        internal static RoundedButton CreateMaterialCompactOutlineButton(string text, bool blueAccent, int height = 36, int margin = 2, Font font = null)
        {
            // blueAccent changes only the text colour and the active outline. The resting border
            // stays neutral either way, and a null font falls back to a 9 pt medium-weight theme
            // font.
            RoundedButton button = new RoundedButton
            {
                Text = text,
                Height = height,
                Margin = new Padding(margin),
                Padding = new Padding(6, 0, 6, 0),
                BackColor = Color.White,
                ForeColor = blueAccent ? AppTheme.Primary : AppTheme.Text,
                BorderColor = AppOutlineTokens.Neutral,
                ActiveOutlineColor = blueAccent ? AppOutlineTokens.Active : AppOutlineTokens.Neutral,
                HoverBackColor = AppTheme.PanelSoft,
                DownBackColor = AppTheme.Line,
                BorderWidth = 1f,
                Radius = 6,
                Font = font ?? AppTheme.WeightedFont(9f, FontWeight.Medium),
                Cursor = Cursors.Hand
            };
            return button;
        }
    }
}
