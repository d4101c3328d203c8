/*
 * One feature line with a check or cross glyph. Availability picks the glyph and colors both the
 * glyph and the text from Palette, using Muted when the feature is unavailable.
 */
using System.Windows.Media;

namespace TelvaLor.Ui.ViewModels
{
    public class ToolFeatureVm
    {
        public ToolFeatureVm(string text, bool available = true)
        {
            Text = text;
            Available = available;
        }

        public string Text { get; }
        public bool Available { get; }
        public string Glyph => Available ? "✓" : "✕";
        public Brush GlyphBrush => Available ? Palette.TealDk : Palette.Muted;
        public Brush TextBrush => Available ? Palette.Text : Palette.Muted;
    }
}
