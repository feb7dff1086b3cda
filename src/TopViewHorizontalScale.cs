/*
 * Draws a horizontal ruler of integer tick values. SetMaxMin stores the starting value, the
 * visible range and the data units per pixel, and Draw then clears the canvas and rebuilds it from
 * them. Each whole number above the start becomes a short tick at the bottom edge with a centred
 * label, but ticks closer together than three label widths are dropped.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ViewR
{
    internal class TopViewHorizontalScale
    {
        private readonly Canvas canvas;
        private double left;
        private double pixwh;
        private double range;

        public TopViewHorizontalScale(Canvas _canvas)
        {
            canvas = _canvas;
        }

        public void SetMaxMin(double _startValue, double _range, double _pixwh)
        {
            left = _startValue;
            pixwh = _pixwh;
            range = _range;
        }

        public void Draw(double _width, double _topCanvasWidth, double _horizontalScaleFactor)
        {
            canvas.Children.Clear();
            canvas.Width = _width;
            double horizontalOffset = 0;

            // When the ruler is wider than the view it sits under, half the extra width becomes a
            // left margin so the ticks line up with the centred view.
            var widthDiff = _width - _topCanvasWidth;
            if (widthDiff > 0)
            {
                horizontalOffset = widthDiff / 2;
            }

            double startX = horizontalOffset;
            // This is rounded, not floored, so for left 10.6 the first candidate is 11 and the
            // test below still accepts step 0.
            double floorLeft = Math.Round(left);

            var txt = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Text = floorLeft.ToString(CultureInfo.InvariantCulture),
                Foreground = new SolidColorBrush(Colors.Black),
                FontSize = 16,
            };
            // This sample label, never added to the canvas, supplies the ActualWidth used for the
            // minimum tick spacing.
            txt.Measure(new Size());
            txt.Arrange(new Rect());

            double lastLineX = 0.0;
            // Candidates run from floorLeft up to the last value below floorLeft + range.
            for (var step = 0; step < range; step++)
            {
                // Values at or below left are skipped so no tick falls left of the start.
                if (floorLeft + step > left)
                {
                    var distanceFromStart = Math.Abs((floorLeft + step) - left);
                    // Example: left 10.4, pixwh 0.5, scale factor 2, no margin: value 11 is 0.6
                    // units away, so realX = 0.6 / 0.5 * 2 = 2.4.
                    var realX = startX + distanceFromStart / pixwh * _horizontalScaleFactor;

                    // lastLineX starts at 0, so even the first tick must lie more than three label
                    // widths from the left edge.
                    if (realX > lastLineX + txt.ActualWidth * 3)
                    {
                        lastLineX = realX;

                        // The tick runs from 80% of the canvas height down to its bottom edge.
                        var lineLocator = new Line
                        {
                            Tag = "DepthLine",
                            StrokeThickness = 2,
                            Stroke = Brushes.Black,
                            X1 = realX,
                            X2 = realX,
                            Y1 = (canvas.Height) / 1.25,
                            Y2 = canvas.Height
                        };
                        canvas.Children.Add(lineLocator);

                        TextBlock text = new()
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Text = (floorLeft + step).ToString(CultureInfo.InvariantCulture),
                            Foreground = new SolidColorBrush(Colors.Black),
                            FontSize = 16,
                        };

                        canvas.Children.Add(text);
                        text.Measure(new Size());
                        text.Arrange(new Rect());
                        int offset = (int)(text.ActualWidth / 2);
                        Canvas.SetLeft(text, realX - offset);
                    }
                }
            }
        }
    }
}
