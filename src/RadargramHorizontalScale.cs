using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ViewR
{
  /// <summary>
  /// Draws distance ticks and labels on a canvas; SetMaxMin must be called before DrawHScale, since
  /// a zero _pixwh makes every position infinite or NaN.
  /// </summary>
  class RadargramHorizontalScale
  {
    private readonly Canvas _scaleCanvas;
    private double _left;
    private double _right;
    private double _pixwh;

    public RadargramHorizontalScale(Canvas canvas)
    {
      _scaleCanvas = canvas;
    }

    public void SetMaxMin(double startValue, double stopValue, double pixwh)
    {
      _left = startValue;
      _right = stopValue;
      // A stop value below 1 is replaced by 10 so the ruler always spans some range.
      if (stopValue < 1) _right = 10.0;
      _pixwh = pixwh;
    }

    public void DrawHScale(double _width, double _horizontalScaleFactor, bool _showTopTics)
    {
      _scaleCanvas.Children.Clear();
      _scaleCanvas.Width = _width;

      // Distances are in units per pixel (_pixwh) and positions in scaled pixels: start 20, _pixwh
      // 0.5, factor 2 gives 80 px.
      double start = _left / _pixwh * _horizontalScaleFactor;

      // Measures the widest label (the stop value) to learn how much distance one label covers on
      // screen.
      var j = new TextBlock()
      {
        HorizontalAlignment = HorizontalAlignment.Right,
        Text = ((int)_right).ToString(CultureInfo.InvariantCulture),
        Foreground = new SolidColorBrush(Colors.Black),
        FontSize = 16.0
      };
      j.Measure(new Size());
      j.Arrange(new Rect());

      // Label width turned back into distance units; the tick step must exceed twice this so
      // labels never overlap.
      var mm = j.ActualWidth / _horizontalScaleFactor * _pixwh;
      var ll = new List<double> { 1, 5, 10, 50, 100, 500, 1000, 5000, 10000 };

      double tmp = 1;
      // Picks the smallest step from the list above 2*mm; if none qualifies the step stays 1.
      foreach (var t in ll)
      {
        if (t > 2 * mm)
        {
          tmp = t;
          break;
        }
      }

      // First tick snaps to the nearest multiple of the step, which may lie slightly left of
      // _left.
      double i = Math.Round(_left / tmp) * tmp;
      while (i < _right)
      {
        // A tick before _left lands to the left of start.
        var xxx = i - _left;
        var xxx2 = start + (xxx / _pixwh) * _horizontalScaleFactor;

        var c1 = new Line
        {
          Tag = "DepthLine",
          StrokeThickness = 2.0,
          Stroke = Brushes.Black,
          X1 = xxx2,
          X2 = xxx2,
          Y1 = _scaleCanvas.Height / 1.25,
          Y2 = _scaleCanvas.Height,
        };
        _scaleCanvas.Children.Add(c1);

        if (_showTopTics)
        {
          var c5 = new Line
          {
            Tag = "DepthLine",
            StrokeThickness = 2.0,
            Stroke = Brushes.Black,
            X1 = xxx2,
            X2 = xxx2,
            Y1 = 0.0,
            Y2 = (_scaleCanvas.Height - j.ActualHeight) / 2.0,
          };
          _scaleCanvas.Children.Add(c5);
        }

        var b = new TextBlock()
        {
          HorizontalAlignment = HorizontalAlignment.Right,
          Text = ((int)i).ToString(CultureInfo.InvariantCulture),
          Foreground = new SolidColorBrush(Colors.Black),
          FontSize = 16.0
        };
        _scaleCanvas.Children.Add(b);

        b.Measure(new Size());
        b.Arrange(new Rect());
        var at = (int)(b.ActualWidth / 2.0);
        Canvas.SetLeft(b, xxx2 - at);
        // Vertical placement uses the reference label height so all labels share one baseline.
        Canvas.SetTop(b, (_scaleCanvas.Height / 2.0) - (j.ActualHeight / 2.0));

        i += tmp;
      }
    }
  }
}
