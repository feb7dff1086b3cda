/*
 * Draws a vertical ruler whose values grow upward. SetMaxMin stores the starting value, range and
 * units per pixel; DrawVScale clears the canvas and places, for each whole number above the start,
 * a tick at the right edge with a label rotated to read upward. Ticks closer than three label
 * widths to the previous one are skipped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Globalization;

namespace ViewR
{
    internal class TopviewVerticalScale
    {
        private readonly Canvas canvas;
        private double bottom;
        private double pixwh;
        private double range;

        public TopviewVerticalScale(Canvas _canvas)
        {
            canvas = _canvas;
        }

        public void SetMaxMin(double _startValue, double _range, double _pixwh)
        {
            bottom = _startValue;
            pixwh = _pixwh;
            range = _range;
        }

        public void DrawVScale(double _height, double _topCanvasHeight, double _verticalScaleFactor)
        {
            canvas.Children.Clear();
            canvas.Height = _height;

            double verticalOffset = 0;

            var heightDiff = _height - _topCanvasHeight;
            if (heightDiff > 0)
            {
                // Extra height is split evenly so the ruler lines up with a vertically centred
                // view.
                verticalOffset = heightDiff / 2;
            }

            // The start value sits at the bottom of the view area, and larger values move up from
            // there.
            double startY = verticalOffset + _topCanvasHeight;
            // Rounded, not floored, so a start of 3.6 gives a first candidate of 4.
            double floorBottom = Math.Round(bottom);

            var txt = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Text = floorBottom.ToString(CultureInfo.InvariantCulture),
                Foreground = new SolidColorBrush(Colors.Black),
                FontSize = 16,
            };
            txt.Measure(new Size());
            txt.Arrange(new Rect());

            // Starts far below any real position, so the first accepted value always gets a tick.
            double lastLineY = 1000000.0;
            for (var step = 0; step < range; step++)
            {
                if (floorBottom + step > bottom)
                {
                    var distanceFromStart = Math.Abs((floorBottom + step) - bottom);
                    // Example: bottom 3.2, pixwh 0.1, scale factor 1, height 500, view 400: margin
                    // 50, startY 450, value 4 is 0.8 away, so realY = 450 - 8 = 442.
                    var realY = startY - distanceFromStart / pixwh * _verticalScaleFactor;
                    if (realY < lastLineY - txt.ActualWidth * 3)
                    {
                        lastLineY = realY;

                        // The tick runs from 80% of the canvas width to its right edge.
                        var lineLocator = new Line
                        {
                            Tag = "DepthLine",
                            StrokeThickness = 2,
                            Stroke = Brushes.Black,
                            X1 = (canvas.Width) / 1.25,
                            X2 = canvas.Width,
                            Y1 = realY,
                            Y2 = realY
                        };
                        canvas.Children.Add(lineLocator);

                        TextBlock text = new()
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Text = (floorBottom + step).ToString(CultureInfo.InvariantCulture),
                            Foreground = new SolidColorBrush(Colors.Black),
                            FontSize = 16,
                            RenderTransform = new RotateTransform(-90d, .5d, .5d)
                        };

                        canvas.Children.Add(text);
                        text.Measure(new Size());
                        text.Arrange(new Rect());
                        int offset = (int)(text.ActualWidth / 2);
                        // Placing the anchor half a label width below the tick makes the
                        // upward-running text span the tick evenly.
                        Canvas.SetTop(text, realY + offset);
                    }
                }
            }
        }
    }
}
