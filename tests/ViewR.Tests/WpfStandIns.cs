// Test-side stand-ins for the few WPF members the linked logic files call; WPF does not run
// on this platform.
namespace System.Windows
{
    public static class MessageBox
    {
        public static List<string> Shown { get; } = new();

        public static void Show(string text)
        {
            Shown.Add(text);
        }
    }

    public static class SystemParameters
    {
        public static double VirtualScreenWidth => 0;
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
    }

    public static class ColorConverter
    {
        public static object ConvertFromString(string value)
        {
            return new Color();
        }
    }
}

namespace ScottPlot
{
    public class WpfPlotViewer
    {
        public WpfPlotViewer(Plot plot, int width, int height, string title)
        {
        }

        public bool? ShowDialog()
        {
            return true;
        }
    }
}
