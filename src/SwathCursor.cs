/*
 * Draws a swath cursor on a canvas: a small red square rotated to a heading and a faint red
 * circle, both centred on one point. SetPoistion stores the point and angle in world units and
 * shows the shapes; SetPoistionInCanvas converts them to canvas pixels by multiplying by the zoom
 * saved in Draw; Remove takes the shapes off. _visible records whether both shapes are currently
 * children of the canvas.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;

namespace ViewR
{
    internal class SwathCursor
    {
        private readonly Canvas _canvas;
        private readonly Rectangle _rectangle;
        private readonly Ellipse _ellipse;
        /// <summary>
        /// Stays 0 until Draw is first called, so a cursor placed earlier has a zero-size square
        /// and sits at the canvas origin.
        /// </summary>
        private double _zoom;
        private Point _center;
        private double _angle;
        private bool _visible;

        public SwathCursor(Canvas canvas)
        {
            _canvas = canvas;
            _rectangle = new Rectangle() { Tag = "Swath Cursor", Fill = new SolidColorBrush(ColorPalette.Red) };
            _ellipse = new Ellipse() { Tag = "Swath Cursor", Opacity = 0.25, Fill = new SolidColorBrush(ColorPalette.Red) };
        }

        public void Draw(double zoom)
        {
            _zoom = zoom;
            if (_visible)
            {
                // Removing and re-adding moves both shapes to the end of the child list, so they
                // render above anything added since.
                _canvas.Children.Remove(_rectangle);
                _canvas.Children.Remove(_ellipse);

                _canvas.Children.Add(_rectangle);
                _canvas.Children.Add(_ellipse);
                SetPoistionInCanvas();
            }
        }

        public void SetPoistionInCanvas()
        {
            double width = 1;

            // The square is one world unit wide, so at zoom 8 it is 8 pixels wide.
            _rectangle.Width = width * _zoom;
            _rectangle.Height = width * _zoom;
            // Rotation is about the square's own centre, so turning it does not move it off the
            // cursor point.
            RotateTransform rt = new() { Angle = _angle, CenterX = _rectangle.Width / 2, CenterY = _rectangle.Height / 2 };
            _rectangle.RenderTransform = rt;
            Canvas.SetLeft(_rectangle, _center.X * _zoom - _rectangle.Width / 2);
            Canvas.SetTop(_rectangle, _center.Y * _zoom - _rectangle.Height / 2);
            // The circle's size is fixed in pixels and does not change with zoom.
            _ellipse.Width = 50;
            _ellipse.Height = 50;
            Canvas.SetLeft(_ellipse, _center.X * _zoom - _ellipse.Width / 2);
            Canvas.SetTop(_ellipse, _center.Y * _zoom - _ellipse.Width / 2);
        }

        public void SetPoistion(Point center, double angle)
        {
            // The shapes are added only on the first show, because WPF rejects adding an element
            // that is already a child of the panel.
            if (!_visible)
            {
                _canvas.Children.Add(_rectangle);
                _canvas.Children.Add(_ellipse);
            }
            _visible = true;
            _center = center;
            _angle = angle;
            SetPoistionInCanvas();
        }

        public void Remove()
        {
            if (_visible)
            {
                _canvas.Children.Remove(_rectangle);
                _canvas.Children.Remove(_ellipse);
            }
            _visible = false;
        }
    }
}
