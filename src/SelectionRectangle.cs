/*
 * Draws a blue selection rectangle on a canvas and converts it into trace and sample coordinates.
 * StartSelection, UpdateSelection and FinishSelection follow a press, a drag and a release, all in
 * canvas pixels. FinishSelection divides by the zoom to store the start trace, start sample and
 * sizes. UpdateSelectionRectangle then redraws those stored values at a new zoom, and Reset hides
 * the rectangle and marks the selection inactive.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ViewR
{
    public class SelectionRectangle
    {
        private readonly Canvas _canvas;
        private readonly System.Windows.Shapes.Rectangle _rectangle;
        private System.Windows.Point _startPoint;
        private bool _isDrawing;
        public int startTrace;
        public int startSample;
        public int tracediff;
        public int samplediff;
        public bool isActive;
        /// <summary>
        /// Canvas pixels per trace or sample; FinishSelection divides by the value most recently
        /// passed in.
        /// </summary>
        private double zoom = 1;

        public SelectionRectangle(Canvas canvas, double zoom)
        {
            _canvas = canvas;
            _rectangle = new System.Windows.Shapes.Rectangle
            {
                Stroke = System.Windows.Media.Brushes.Blue,
                StrokeThickness = 2,
                Visibility = Visibility.Hidden
            };

            // The rectangle is added to the canvas once and reused, and each selection only moves
            // and resizes it.
            _canvas.Children.Add(_rectangle);
            this.zoom = zoom;

        }

        public void Reset()
        {
            _rectangle.Visibility = Visibility.Hidden;
            isActive = false;
        }

        public void StartSelection(System.Windows.Point startPoint)
        {
            _startPoint = startPoint;
            _rectangle.Visibility = Visibility.Visible;
            Canvas.SetLeft(_rectangle, _startPoint.X);
            Canvas.SetTop(_rectangle, _startPoint.Y);
            _rectangle.Width = 0;
            _rectangle.Height = 0;
            _isDrawing = true;
        }
        public void UpdateSelectionRectangle(double zoom)
        {
            this.zoom = zoom;
            // Draws from the stored data coordinates, so a selection of 10 traces at zoom 2 is 20
            // pixels wide.
            Canvas.SetLeft(_rectangle, startTrace * zoom);
            Canvas.SetTop(_rectangle, startSample * zoom);
            _rectangle.Width = tracediff * zoom;
            _rectangle.Height = samplediff * zoom;

        }
          

        public void UpdateSelection(System.Windows.Point currentPoint, double zoom)
        {
            this.zoom = zoom;

            if (_isDrawing)
            {
                // Min and Abs let the drag go in any direction while the rectangle keeps a
                // top-left origin and a non-negative size.
                var x = Math.Min(currentPoint.X, _startPoint.X);
                var y = Math.Min(currentPoint.Y, _startPoint.Y);
                var w = Math.Abs(currentPoint.X - _startPoint.X);
                var h = Math.Abs(currentPoint.Y - _startPoint.Y);

                Canvas.SetLeft(_rectangle, x);
                Canvas.SetTop(_rectangle, y);
                _rectangle.Width = w;
                _rectangle.Height = h;
            }
        }

        public void FinishSelection()
        {
            _isDrawing = false;
            var topLeft = new System.Windows.Point(Canvas.GetLeft(_rectangle), Canvas.GetTop(_rectangle));
            var topRight = new System.Windows.Point(topLeft.X + _rectangle.Width, topLeft.Y);
            var botLeft = new System.Windows.Point(topLeft.X, topLeft.Y + _rectangle.Height);

            //perpare for move
            tracediff = (int)(Math.Abs(topLeft.X - (topRight.X)) / zoom);
            // Like the trace width above, the height is divided by zoom and truncated, so 45
            // pixels at zoom 2 gives 22 samples.
            samplediff = (int)(Math.Abs(topLeft.Y - (botLeft.Y)) / zoom);

            // Start positions are truncated the same way, so a left edge at 5.5 pixels with zoom 1
            // is stored as trace 5.
            startTrace = (int)(topLeft.X / zoom);
            startSample = (int)(topLeft.Y / zoom);

            // The stored values stay marked as valid until Reset is called.
            isActive = true;

        }

    }
}
