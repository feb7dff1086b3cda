using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ViewR
{
    /// <summary>
    /// Shows a ScottPlot plot in an Image at the image's size, as the panels draw their plots.
    /// </summary>
    public static class PlotRenderer
    {
        public static void Render(ScottPlot.Plot plot, Image image, double width, double height)
        {
            if (width < 10 || height < 10)
            {
                return;
            }
            byte[] png = plot.GetImageBytes((int)width, (int)height, ScottPlot.ImageFormat.Png);
            image.Source = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
    }
}
