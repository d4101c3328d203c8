/*
 * Holds a fixed set of shared brushes and maps a Tone to one of them. Each brush is built once,
 * when the class is first used, and then frozen.
 */
using TelvaLor.Ui.Models;
using System.Windows.Media;

namespace TelvaLor.Ui.ViewModels
{
    public static class Palette
    {
        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush cannot be changed, so WPF can share it across elements and threads.
            // An unfrozen static brush used from a thread other than the one that created it would
            // throw.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Bg and White hold the same color but are separate brush instances.
        /// </summary>
        public static readonly Brush Bg       = Frozen(0xFF,0xFF,0xFF);
        public static readonly Brush Card     = Frozen(0xF3,0xF4,0xF6);
        public static readonly Brush Ink      = Frozen(0x1E,0x29,0x3B);
        public static readonly Brush Text     = Frozen(0x2F,0x31,0x37);
        public static readonly Brush Muted    = Frozen(0x6B,0x72,0x80);
        public static readonly Brush Teal     = Frozen(0x10,0xA3,0x7F);
        public static readonly Brush TealDk   = Frozen(0x0D,0x8A,0x6C);
        public static readonly Brush Border   = Frozen(0xE2,0xE8,0xF0);
        public static readonly Brush Red      = Frozen(0xC0,0x39,0x2B);
        public static readonly Brush Amber    = Frozen(0xB4,0x78,0x0A);
        public static readonly Brush AmberBg  = Frozen(0xFE,0xF3,0xC7);
        public static readonly Brush DashBg   = Frozen(0xF1,0xF5,0xF9);
        public static readonly Brush White    = Frozen(0xFF,0xFF,0xFF);
        public static readonly Brush Claude   = Frozen(0xD9,0x77,0x57);
        public static readonly Brush Cursor   = Frozen(0x14,0x12,0x0B);
        public static readonly Brush AccentSoft = Frozen(0xE7,0xF5,0xF0);
        public static readonly Brush CritBg   = Frozen(0xFB,0xE7,0xE3);
        public static readonly Brush Card2    = Frozen(0xFB,0xFC,0xFC);

        /// <summary>
        /// Tone.Teal maps to the darker TealDk, not to Teal. Any Tone value without a case falls
        /// back to Muted.
        /// </summary>
        public static Brush Of(Tone t)
        {
            switch (t)
            {
                case Tone.Teal:  return TealDk;
                case Tone.Amber: return Amber;
                case Tone.Red:   return Red;
                default:         return Muted;
            }
        }
    }
}
