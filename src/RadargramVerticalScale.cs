using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ViewR
{
  /// <summary>
  /// Depth or time ruler beside the radargram, starting at the zero-level sample, which is drawn as
  /// a red line.
  /// </summary>
  class RadargramVerticalScale
  {
    private readonly Canvas canvas;

    public const int MODE_DEPTH = 0;
    public const int MODE_TIME = 1;

    public RadargramVerticalScale(Canvas _canvas)
    {
      canvas = _canvas;
    }

    public void Draw(double _height, double _verticalScaleFactor, double _antennaSeperation, double _soilVelocity, double _sampleFrequency, int _zeroLevelSample, bool autoZeroLevel, int _mode)
    {
      const string format = "0";
      // Reference text used only for its height, which fixes the label column's horizontal
      // position.
      var t = new TextBlock()
      {
        HorizontalAlignment = HorizontalAlignment.Right,
        Text = ((int)10000.0).ToString("0.00", CultureInfo.InvariantCulture),
        Foreground = new SolidColorBrush(Colors.Black),
        FontSize = 16.0,
      };
      t.Measure(new Size());
      t.Arrange(new Rect());

      canvas.Children.Clear();
      canvas.Height = _height;

      int ZL = _zeroLevelSample;
      // With automatic zero level the scale starts at sample 0 instead of the given sample.
      if (autoZeroLevel) ZL = 0;

      var p = ZL;
      int k = 0;

      var c = new Line
      {
        Tag = "DepthLine",
        StrokeThickness = 5.0,
        Stroke = Brushes.Red,

        X1 = canvas.Width / 1.75,
        X2 = canvas.Width,
        Y1 = p * _verticalScaleFactor,
        Y2 = p * _verticalScaleFactor
      };
      canvas.Children.Add(c);

      // p is a sample index, so it is scaled to pixels before it is compared with canvas.Height.
      while (p * _verticalScaleFactor < canvas.Height)
      {
        var l = new Line
        {
          Tag = "DepthLine",
          StrokeThickness = 2.0,
          Stroke = Brushes.Black,
          X1 = canvas.Width / 1.25,
          X2 = canvas.Width,
          Y1 = p * _verticalScaleFactor,
          Y2 = p * _verticalScaleFactor
        };
        canvas.Children.Add(l);

        // No label at sample 0, where a rotated label would be clipped.
        if (p > 0)
        {
          var t2 = new TextBlock()
          {
            HorizontalAlignment = HorizontalAlignment.Right,
            Text = k.ToString(format, CultureInfo.InvariantCulture),
            Foreground = new SolidColorBrush(Colors.Black),
            FontSize = 16.0,
            RenderTransform = new RotateTransform(-90.0, 0.5, 0.5)
          };
          canvas.Children.Add(t2);

          t2.Measure(new Size());
          t2.Arrange(new Rect());
          var at = (int)(t2.ActualWidth / 2.0);
          Canvas.SetTop(t2, (p * _verticalScaleFactor) + at);
          Canvas.SetLeft(t2, (canvas.Width / 2.0) - (t.ActualHeight / 2.0));
        }

        // Any mode other than depth or time leaves p unchanged, so the loop never ends.
        switch (_mode)
        {
          case MODE_DEPTH:
            k++;
            p = RadarDataFunctions.CalculateSampleFromDepth(k, _antennaSeperation, _soilVelocity, _sampleFrequency) + ZL;
            break;

          case MODE_TIME:
            k += 10;
            p = RadarDataFunctions.CalculateSampleFromTime(k, _sampleFrequency) + ZL;
            break;
        }
      }
    }
  }
}
