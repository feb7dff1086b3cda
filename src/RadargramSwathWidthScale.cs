/*
 * Draws one label on a canvas giving the swath width: the distance from the first to the last
 * channel, (channels − 1) × separation, in metres to two decimals.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ViewR
{
  class RadargramSwathWidthScale
  {
    private readonly Canvas canvas;

    public RadargramSwathWidthScale(Canvas _canvas)
    {
      canvas = _canvas;
    }

    public void Draw(double _verticalScaleFactor, int _numberOfChannels, double _channelSeparation)
    {
      canvas.Children.Clear();

      var label = new TextBlock()
      {
        HorizontalAlignment = HorizontalAlignment.Right,
        Text = ((_numberOfChannels - 1.0) * _channelSeparation).ToString("0.00", CultureInfo.InvariantCulture) + " m",
        Foreground = new SolidColorBrush(Colors.Black),
        FontSize = 16.0,

        RenderTransform = new RotateTransform(-90.0, 0.5, 0.5)
      };
      label.Measure(new Size());
      label.Arrange(new Rect());

      var halfLabelWidth = (int)(label.ActualWidth / 2.0);

      // The label is added only if its width fits within the channels' pixel span; for example 4
      // channels at scale 10 give 40 px.
      if (halfLabelWidth * 2 < (_numberOfChannels * _verticalScaleFactor))
      {
        canvas.Children.Add(label);
        // Because the label is turned −90°, its text runs upward from Canvas.Top. Adding half its
        // width centres it on the middle of the span.
        Canvas.SetTop(label, (_numberOfChannels * _verticalScaleFactor / 2.0) + halfLabelWidth);
      }
    }
  }
}
