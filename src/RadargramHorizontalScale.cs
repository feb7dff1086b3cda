/*
 * Draws a horizontal ruler on a WPF canvas. SetMaxMin stores the value range and the factor that
 * turns value units into pixels, and DrawHScale reads those fields, so SetMaxMin must be called
 * first. DrawHScale clears the canvas, picks a tick spacing wide enough for the widest label, then
 * adds black tick lines and integer labels from the start of the range up to the stop value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ViewR
{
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
      // A stop value below 1 is replaced by 10; for example SetMaxMin(0, 0.5, p) draws a range
      // from 0 to 10.
      if (stopValue < 1) _right = 10.0;
      _pixwh = pixwh;
    }

    public void DrawHScale(double _width, double _horizontalScaleFactor, bool _showTopTics)
    {
      _scaleCanvas.Children.Clear();
      _scaleCanvas.Width = _width;

      // Value units become pixels by dividing by _pixwh and multiplying by the scale factor; for
      // example _left 20, _pixwh 2 and factor 3 give start 30.
      double start = _left / _pixwh * _horizontalScaleFactor;

      // This label shows the stop value and is only measured, never added. Its width sizes the
      // tick step, and its height places every label and top tick vertically.
      var referenceLabel = new TextBlock()
      {
        HorizontalAlignment = HorizontalAlignment.Right,
        Text = ((int)_right).ToString(CultureInfo.InvariantCulture),
        Foreground = new SolidColorBrush(Colors.Black),
        FontSize = 16.0
      };
      referenceLabel.Measure(new Size());
      referenceLabel.Arrange(new Rect());

      // Turns the label's pixel width into value units; for example 30 px, factor 3 and _pixwh 2
      // give 20 units, so the step chosen is 50.
      var labelWidthInUnits = referenceLabel.ActualWidth / _horizontalScaleFactor * _pixwh;
      var tickSteps = new List<double> { 1, 5, 10, 50, 100, 500, 1000, 5000, 10000 };

      double tickStep = 1;
      // Picks the smallest step from the list above 2 * labelWidthInUnits; if none qualifies the step stays 1.
      foreach (var step in tickSteps)
      {
        if (step > 2 * labelWidthInUnits)
        {
          tickStep = step;
          break;
        }
      }

      // The first tick is rounded to the nearest multiple of the step and can lie below _left; for
      // example _left 120 with step 50 gives 100.
      double tickValue = Math.Round(_left / tickStep) * tickStep;
      while (tickValue < _right)
      {
        // A tick before _left lands to the left of start.
        var distanceFromStart = tickValue - _left;
        var tickX = start + (distanceFromStart / _pixwh) * _horizontalScaleFactor;

        // The bottom tick covers the lowest fifth of the canvas, from 0.8 of its height down to
        // the bottom edge.
        var tick = new Line
        {
          Tag = "DepthLine",
          StrokeThickness = 2.0,
          Stroke = Brushes.Black,
          X1 = tickX,
          X2 = tickX,
          Y1 = _scaleCanvas.Height / 1.25,
          Y2 = _scaleCanvas.Height,
        };
        _scaleCanvas.Children.Add(tick);

        if (_showTopTics)
        {
          // The top tick runs from the top edge down to just above the band where the labels sit.
          var topTick = new Line
          {
            Tag = "DepthLine",
            StrokeThickness = 2.0,
            Stroke = Brushes.Black,
            X1 = tickX,
            X2 = tickX,
            Y1 = 0.0,
            Y2 = (_scaleCanvas.Height - referenceLabel.ActualHeight) / 2.0,
          };
          _scaleCanvas.Children.Add(topTick);
        }

        var label = new TextBlock()
        {
          HorizontalAlignment = HorizontalAlignment.Right,
          Text = ((int)tickValue).ToString(CultureInfo.InvariantCulture),
          Foreground = new SolidColorBrush(Colors.Black),
          FontSize = 16.0
        };
        _scaleCanvas.Children.Add(label);

        label.Measure(new Size());
        label.Arrange(new Rect());
        // Half the label width, cut to an int, centres the label on its tick.
        var halfLabelWidth = (int)(label.ActualWidth / 2.0);
        Canvas.SetLeft(label, tickX - halfLabelWidth);
        Canvas.SetTop(label, (_scaleCanvas.Height / 2.0) - (referenceLabel.ActualHeight / 2.0));

        tickValue += tickStep;
      }
    }
  }
}
