// Stand-in, for the test project only: the two System.Windows.Media types that non-WPF files of
// src/ name (DetectedTool, TabItemModel; IdeAccentPalette builds its colours with FromRgb). The
// machine that runs the tests has no WPF runtime; the app itself uses the real types.
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromRgb(byte r, byte g, byte b) => new() { A = 255, R = r, G = g, B = b };
    }

    public abstract class ImageSource
    {
    }
}
