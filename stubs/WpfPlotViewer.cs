// Stand-in for ScottPlot.WpfPlotViewer of ScottPlot.WPF, which is not served here: a window
// that shows the ScottPlot 5 plot rendered to a PNG image.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ScottPlot
{
    public class WpfPlotViewer : Window
    {
        public WpfPlotViewer(Plot plot, int width, int height, string title)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            byte[] png = plot.GetImageBytes(width, height, ImageFormat.Png);
            Content = new System.Windows.Controls.Image
            {
                Source = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad),
                Width = width,
                Height = height
            };
        }
    }
}
