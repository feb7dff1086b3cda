using System.Windows.Media;

namespace ViewR
{
    /// <summary>
    /// The colours the overlays (cursors, tapes, swath markings) are drawn with.
    /// </summary>
    public static class ColorPalette
    {
        public static readonly Color Yellow = Colors.Yellow;
        public static readonly Color Red = Colors.Red;
        public static readonly Color Blue = Colors.Blue;
    }
}
