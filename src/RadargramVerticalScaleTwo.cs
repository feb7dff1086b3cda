/*
 * Draws a vertical depth or time scale for a radargram onto a WPF canvas, using one DrawingVisual
 * that is placed in the canvas through a small FrameworkElement host. Draw stores the latest
 * parameters in the pending fields, blanks the scale and restarts a 150 ms timer; only when the
 * timer fires does ExecuteDraw render the red zero line, the grid lines and the rotated labels.
 * UpdateSoilVelocity skips the timer and redraws at once, reusing whatever the last Draw stored.
 * Tick spacing comes from a fixed 1-2-5 step list, tested against the pixel width of a reference
 * label.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Threading;

namespace ViewR
{
    public class RadargramVerticalScaleTwo
    {
        /// <summary>
        /// Passed to ApplyTheme in the constructor, so the light colours are the ones used.
        /// </summary>
        public const bool LIGHT_THEME = true;

        private readonly Canvas _canvas;
        /// <summary>
        /// Serves only as a width yardstick for choosing the tick step; it is never drawn.
        /// </summary>
        private FormattedText _referenceText;
        private Pen _blackPen;
        private Pen _redPen;

        private readonly DrawingVisual _drawingVisual;
        private readonly DrawingVisualHost _drawingVisualHost;
        private readonly Dictionary<string, FormattedText> _textCache;
        private readonly List<double> _stepSet;
        private readonly DispatcherTimer _debounceTimer;

        private Brush _textBrush;
        private Typeface _typeface;
        private double _fontSizePx;

        /// <summary>
        /// These hold the last values given to Draw (or UpdateSoilVelocity) until ExecuteDraw reads
        /// them, since the debounced draw runs later with no arguments of its own.
        /// </summary>
        private double _pendingHeight, _pendingVerticalScaleFactor, _pendingAntennaSeparation, _pendingSoilVelocity, _pendingSampleFrequency;
        private int _pendingZeroLevelSample, _pendingTimeZeroSample;
        private bool _pendingAutoZeroLevel;
        private int _pendingMode;

        public const int MODE_DEPTH = 0;
        public const int MODE_TIME = 1;

        public RadargramVerticalScaleTwo(Canvas canvas)
        {
            _canvas = canvas;
            // Clearing the children first means this canvas holds only the scale host added below.
            _canvas.Children.Clear();

            _typeface = new Typeface(new FontFamily("Segoe UI Variable"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            _fontSizePx = 13.0;
            _textCache = new Dictionary<string, FormattedText>();

            ApplyTheme(LIGHT_THEME);

            _referenceText = new FormattedText(
                "1000.0",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                _typeface,
                _fontSizePx,
                _textBrush,
                VisualTreeHelper.GetDpi(_canvas).PixelsPerDip);

            _drawingVisual = new DrawingVisual();
            _drawingVisualHost = new DrawingVisualHost(_drawingVisual);

            // Kept in ascending order, because GetOptimalTickInterval returns the first step that
            // is wide enough, which is therefore the smallest one.
            _stepSet = new List<double> { 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000 };

            if (!_canvas.Children.Contains(_drawingVisualHost))
            {
                _canvas.Children.Add(_drawingVisualHost);
            }

            _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // Stopping inside Tick makes the timer fire once per burst of Draw calls instead of
            // repeating every 150 ms.
            _debounceTimer.Tick += (s, e) =>
            {
                _debounceTimer.Stop();
                ExecuteDraw();
            };
        }

        private void ApplyTheme(bool light)
        {
            string paneColor = light ? "#FDFDFD" : "#2C2C2C";
            string gridColor = light ? "#B0B0B0" : "#AAAAAA";
            string textColor = light ? "#1C1B1F" : "#FFFFFF";
            string redColor = light ? "#B3261E" : "#FF5252";

            _canvas.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(paneColor));
            _textBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(textColor));
            _blackPen = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(gridColor)), 2.0);
            _redPen = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(redColor)), 5.0);

            // Cached texts have the old text brush built into them, so they must be dropped when
            // the colours change.
            _textCache.Clear();
        }

        public void UpdateSoilVelocity(double soilVelocity)
        {
            _pendingSoilVelocity = soilVelocity;
            // Draws at once rather than through the debounce timer, and keeps every other pending
            // value from the last Draw.
            ExecuteDraw();
        }

        public void Draw(double height, double verticalScaleFactor, double antennaSeparation, double soilVelocity, double sampleFrequency, int zeroLevelSample, int timeZeroSample, bool autoZeroLevel, int mode)
        {
            _pendingHeight = height;
            _pendingVerticalScaleFactor = verticalScaleFactor;
            _pendingAntennaSeparation = antennaSeparation;
            _pendingSoilVelocity = soilVelocity;
            _pendingSampleFrequency = sampleFrequency;
            _pendingZeroLevelSample = zeroLevelSample;
            _pendingTimeZeroSample = timeZeroSample;
            _pendingAutoZeroLevel = autoZeroLevel;
            _pendingMode = mode;

            // The old scale is erased now, so nothing stale shows during the 150 ms wait; stopping
            // and starting again pushes the draw back to 150 ms after the latest call.
            ClearCanvas();
            _debounceTimer.Stop();
            _debounceTimer.Start();
        }

        private void ExecuteDraw()
        {
            _canvas.Height = _pendingHeight;

            // With automatic zero level, depth counts from sample 0; otherwise it counts from the
            // given zero-level sample. Time mode always counts from the time-zero sample.
            int baseZero = _pendingAutoZeroLevel ? 0 : _pendingZeroLevelSample;
            int currentSample = (_pendingMode == MODE_TIME) ? _pendingTimeZeroSample : baseZero;

            double currentValue = 0;
            double dynamicTickInterval = GetOptimalTickInterval(_pendingVerticalScaleFactor, _pendingAntennaSeparation, _pendingSoilVelocity, _pendingSampleFrequency, _pendingMode);

            using (DrawingContext dc = _drawingVisual.RenderOpen())
            {
                // A sample's line sits at the middle of its pixel row: sample 40 with a scale of 2
                // gives 40*2 + 1 = 81.
                double redLineY = _pendingTimeZeroSample * _pendingVerticalScaleFactor + (_pendingVerticalScaleFactor / 2);
                DrawLine(dc, redLineY, _redPen);

                while (currentValue <= _pendingHeight / _pendingVerticalScaleFactor)
                {
                    double y = currentSample * _pendingVerticalScaleFactor + (_pendingVerticalScaleFactor / 2);

                    // No grey line is drawn where a tick falls on the time-zero sample, so it does
                    // not cover the red line.
                    if (currentSample != _pendingTimeZeroSample)
                    {
                        DrawLine(dc, y, _blackPen);
                    }

                    // Ticks that map to a negative sample still get a line, but no label.
                    if (currentSample >= 0)
                    {
                        string labelText = currentValue.ToString("0.0", CultureInfo.InvariantCulture);
                        DrawText(dc, labelText, y);
                    }

                    switch (_pendingMode)
                    {
                        case MODE_DEPTH:
                            currentValue += dynamicTickInterval;
                            currentSample = RadarDataFunctions.CalculateSampleFromDepth(currentValue, _pendingAntennaSeparation, _pendingSoilVelocity, _pendingSampleFrequency) + baseZero;
                            break;
                        case MODE_TIME:
                            currentValue += dynamicTickInterval;
                            currentSample = RadarDataFunctions.CalculateSampleFromTime(currentValue, _pendingSampleFrequency) + _pendingTimeZeroSample;
                            break;
                    }

                    // The test runs after the step, so the first tick below the canvas bottom is
                    // still drawn before the loop ends.
                    if (y > _pendingHeight)
                    {
                        break;
                    }
                }
            }
        }

        private void ClearCanvas()
        {
            // Opening and closing an empty context replaces the visual's content with nothing.
            using (DrawingContext dc = _drawingVisual.RenderOpen()) { }
        }

        private double GetOptimalTickInterval(double verticalScaleFactor, double antennaSeparation, double soilVelocity, double sampleFrequency, int mode)
        {
            foreach (double tickValue in _stepSet)
            {
                double physicalStepPixels = 0;

                switch (mode)
                {
                    case MODE_DEPTH:
                        // The step is measured between depth 1 and depth 1 + step, converted to
                        // samples and then pixels, rather than from depth 0.
                        physicalStepPixels = (RadarDataFunctions.CalculateSampleFromDepth(1 + tickValue, antennaSeparation, soilVelocity, sampleFrequency) * verticalScaleFactor) -
                                             (RadarDataFunctions.CalculateSampleFromDepth(1, antennaSeparation, soilVelocity, sampleFrequency) * verticalScaleFactor);
                        break;

                    case MODE_TIME:
                        physicalStepPixels = (RadarDataFunctions.CalculateSampleFromTime(0.001 + tickValue, sampleFrequency) * verticalScaleFactor) -
                                             (RadarDataFunctions.CalculateSampleFromTime(0.001, sampleFrequency) * verticalScaleFactor);
                        break;
                }

                // The step must be more than 1.5 reference label widths apart; with a 40 px label,
                // that means over 60 px.
                if (physicalStepPixels > _referenceText.Width * 1.5)
                {
                    return tickValue;
                }
            }
            // Fallback when even a step of 1000 is too tight: the coarsest step. Labels may then
            // overlap.
            return _stepSet[^1];
        }

        private void DrawLine(DrawingContext dc, double y, Pen pen)
        {
            // Each line runs from 55% of the canvas width to its right edge.
            dc.DrawLine(pen, new Point(_canvas.Width * 0.55, y), new Point(_canvas.Width, y));
        }

        private void DrawText(DrawingContext dc, string text, double y)
        {
            int offsetRight = 5;
            FormattedText ftext = GetFormattedText(text);

            double x = _canvas.Width;
            // Turning -90° about (x, y) makes the label read upward along the right edge, with its
            // last character 5 px below the tick and its full height to the left of the edge.
            dc.PushTransform(new RotateTransform(-90, x, y));
            dc.DrawText(ftext, new Point(x - offsetRight - ftext.Width, y - ftext.Height));
            dc.Pop();
        }

        private FormattedText GetFormattedText(string text)
        {
            // Labels are keyed by their string, so repeated values such as "1.0" are formatted
            // once. The DPI is read only at creation time.
            if (!_textCache.TryGetValue(text, out FormattedText ftext))
            {
                ftext = new FormattedText(
                    text,
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    _typeface,
                    _fontSizePx,
                    _textBrush,
                    VisualTreeHelper.GetDpi(_canvas).PixelsPerDip);
                _textCache[text] = ftext;
            }
            return ftext;
        }

        /// <summary>
        /// A Canvas only takes UIElements, so this element carries the DrawingVisual:
        /// AddVisualChild links it into the visual tree, and the two overrides report it as the
        /// single child.
        /// </summary>
        private class DrawingVisualHost : FrameworkElement
        {
            private readonly Visual _visual;
            public DrawingVisualHost(Visual visual)
            {
                _visual = visual;
                AddVisualChild(_visual);
            }
            protected override int VisualChildrenCount => 1;
            protected override Visual GetVisualChild(int index) => _visual;
        }
    }
}
