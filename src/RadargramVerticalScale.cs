/*
 * Draws a vertical depth or time ruler on a canvas. A thick red line marks the zero-level sample,
 * then black ticks and turned labels step down the canvas until they pass its height.
 * RadarDataFunctions converts each tick value into a sample index, which is offset by the zero
 * level and scaled into pixels by the vertical scale factor.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ViewR
{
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
      // This text is only measured, never added. Its height centres the turned labels across the
      // canvas width.
      var referenceText = new TextBlock()
      {
        HorizontalAlignment = HorizontalAlignment.Right,
        Text = ((int)10000.0).ToString("0.00", CultureInfo.InvariantCulture),
        Foreground = new SolidColorBrush(Colors.Black),
        FontSize = 16.0,
      };
      referenceText.Measure(new Size());
      referenceText.Arrange(new Rect());

      canvas.Children.Clear();
      canvas.Height = _height;

      int zeroLevel = _zeroLevelSample;
      // With automatic zero level the zero line sits at sample 0, the top edge.
      if (autoZeroLevel) zeroLevel = 0;

      var sample = zeroLevel;
      int tickValue = 0;

      var zeroLine = new Line
      {
        Tag = "DepthLine",
        StrokeThickness = 5.0,
        Stroke = Brushes.Red,

        X1 = canvas.Width / 1.75,
        X2 = canvas.Width,
        Y1 = sample * _verticalScaleFactor,
        Y2 = sample * _verticalScaleFactor
      };
      canvas.Children.Add(zeroLine);

      // sample is a sample index, so it is scaled to pixels before it is compared with canvas.Height.
      while (sample * _verticalScaleFactor < canvas.Height)
      {
        var tick = new Line
        {
          Tag = "DepthLine",
          StrokeThickness = 2.0,
          Stroke = Brushes.Black,
          X1 = canvas.Width / 1.25,
          X2 = canvas.Width,
          Y1 = sample * _verticalScaleFactor,
          Y2 = sample * _verticalScaleFactor
        };
        canvas.Children.Add(tick);

        // A tick at sample 0 gets no label. With a zero level above 0, the first tick is labelled
        // 0.
        if (sample > 0)
        {
          var label = new TextBlock()
          {
            HorizontalAlignment = HorizontalAlignment.Right,
            Text = tickValue.ToString(format, CultureInfo.InvariantCulture),
            Foreground = new SolidColorBrush(Colors.Black),
            FontSize = 16.0,
            RenderTransform = new RotateTransform(-90.0, 0.5, 0.5)
          };
          canvas.Children.Add(label);

          label.Measure(new Size());
          label.Arrange(new Rect());
          var halfLabelWidth = (int)(label.ActualWidth / 2.0);
          // The label is turned −90° so it reads upward. Adding half its width centres it on the
          // tick.
          Canvas.SetTop(label, (sample * _verticalScaleFactor) + halfLabelWidth);
          // For turned text, its height is its horizontal size, so subtracting half of it centres
          // the label on the canvas midline.
          Canvas.SetLeft(label, (canvas.Width / 2.0) - (referenceText.ActualHeight / 2.0));
        }

        // Any mode other than depth or time leaves sample unchanged, so the loop never ends.
        switch (_mode)
        {
          case MODE_DEPTH:
            tickValue++;
            // Depth ticks are one unit apart; for example tickValue 3 gives the sample for depth 3
            // plus the zero level.
            sample = RadarDataFunctions.CalculateSampleFromDepth(tickValue, _antennaSeperation, _soilVelocity, _sampleFrequency) + zeroLevel;
            break;

          case MODE_TIME:
            // Time ticks are ten units apart; for example the third time tick shows 20.
            tickValue += 10;
            sample = RadarDataFunctions.CalculateSampleFromTime(tickValue, _sampleFrequency) + zeroLevel;
            break;
        }
      }
    }
  }
}
