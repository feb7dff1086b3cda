/*
 * Models a rectangular selection on a WPF canvas that is sized by dragging, then moved and
 * rotated. Every point is kept in unzoomed coordinates and multiplied by the zoom only when canvas
 * positions are recomputed. The expected order is SetFirstCorner, then SetLastCorner while
 * dragging, then Confirm to accept a large enough shape. Draw attaches the shapes to the canvas at
 * the current zoom. The rotation line, centre dot and rotate handle appear only once the size has
 * been confirmed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ViewR
{
    class SelectPolygon
    {
        public Point centerPoint;
        /// <summary>
        /// pt1 and pt4 are opposite corners; pt2 and pt3 are the remaining two.
        /// </summary>
        private Point pt1;
        private Point pt2;
        private Point pt3;
        private Point pt4;
        private Point topMidPoint;
        /// <summary>
        /// Rotate-handle position, kept 50/zoom units above the top edge so it lands 50 screen
        /// units away after scaling; at zoom 2 that is 25 units.
        /// </summary>
        private Point rotateElipsePoint;
        public Polygon polygon;
        private readonly Ellipse centerEllipse;
        private readonly Ellipse rotateEllipse;
        private readonly Line rotateLine;
        private readonly Canvas canvas;
        private double zoom;
        /// <summary>
        /// Decides whether Draw shows the handle and centre dot; SetFirstCorner clears it and
        /// Confirm sets it.
        /// </summary>
        private bool sizeHasBeenSet;

        public SelectPolygon(Canvas _canvas, MouseButtonEventHandler mE)
        {
            canvas = _canvas;
            polygon = new Polygon { Tag = "Select Polygon", StrokeThickness = 2, Opacity = 0.5, Stroke = new SolidColorBrush(Colors.DarkBlue), Fill = new SolidColorBrush(Colors.LightBlue) };

            centerEllipse = new Ellipse { Tag = "Tooltip", Height = 5, Width = 5, Fill = new SolidColorBrush(Colors.Black) };

            ImageBrush imgEllipse = new ImageBrush() { ImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/rotateImage.png")) };
            rotateEllipse = new Ellipse { Tag = "Tooltip", Height = 50, Width = 50, Fill = imgEllipse };

            rotateLine = new Line { Stroke = new SolidColorBrush(Colors.DarkBlue), StrokeThickness = 2 };

            // Only presses on the rotate handle reach the caller's handler.
            rotateEllipse.MouseLeftButtonDown += mE;
        }

        public void SetFirstCorner(Point _firstCorner)
        {
            // Collapses all four corners onto one point, so the new selection starts with zero
            // size and no handle.
            sizeHasBeenSet = false;
            pt1 = _firstCorner;
            pt2 = _firstCorner;
            pt3 = _firstCorner;
            pt4 = _firstCorner;
        }

        public void SetLastCorner(Point _lastCorner)
        {
            pt4 = _lastCorner;
            // The other two corners mix coordinates of the dragged ones: pt1 (0,0) and pt4 (10,6)
            // give pt3 (0,6) and pt2 (10,0).
            pt3 = new Point(pt1.X, pt4.Y);
            pt2 = new Point(pt4.X, pt1.Y);
            centerPoint = new Point((pt1.X + pt4.X) / 2, (pt1.Y + pt4.Y) / 2);
            // Uses the smaller Y so the handle sits above the upper edge whichever way the drag
            // went.
            double minYPoint = Math.Min(pt1.Y, pt4.Y);
            rotateElipsePoint = new Point(centerPoint.X, minYPoint - (50 / zoom));
            topMidPoint = new Point(centerPoint.X, minYPoint);
            SetPoistionInCanvas();

        }

        /// <summary>
        /// Deltas are in unzoomed units, and every stored point shifts so the shape keeps its form.
        /// </summary>
        public void Move(double _deltaX, double _deltaY)
        {
            pt1.X += _deltaX;
            pt1.Y += _deltaY;
            pt2.X += _deltaX;
            pt2.Y += _deltaY;
            pt3.X += _deltaX;
            pt3.Y += _deltaY;
            pt4.X += _deltaX;
            pt4.Y += _deltaY;
            centerPoint.X += _deltaX;
            centerPoint.Y += _deltaY;
            rotateElipsePoint.X += _deltaX;
            rotateElipsePoint.Y += _deltaY;
            topMidPoint.X += _deltaX;
            topMidPoint.Y += _deltaY;

            SetPoistionInCanvas();
        }

        private void SetPoistionInCanvas()
        {
            // The order pt1, pt3, pt4, pt2 walks around the perimeter, so the edges never cross.
            polygon.Points = new PointCollection
        {
            new Point(pt1.X*zoom,pt1.Y*zoom),
            new Point(pt3.X*zoom,pt3.Y*zoom),
            new Point(pt4.X*zoom,pt4.Y*zoom),
            new Point(pt2.X*zoom,pt2.Y*zoom)
        };

            rotateLine.X1 = topMidPoint.X * zoom;
            rotateLine.Y1 = topMidPoint.Y * zoom;
            rotateLine.X2 = rotateElipsePoint.X * zoom;
            rotateLine.Y2 = rotateElipsePoint.Y * zoom;

            // Subtracting half the ellipse size centres it on the point; ellipse sizes are in
            // screen units and are not scaled.
            Canvas.SetLeft(centerEllipse, centerPoint.X * zoom - centerEllipse.Width / 2);
            Canvas.SetTop(centerEllipse, centerPoint.Y * zoom - centerEllipse.Height / 2);

            Canvas.SetLeft(rotateEllipse, rotateElipsePoint.X * zoom - rotateEllipse.Width / 2);
            Canvas.SetTop(rotateEllipse, rotateElipsePoint.Y * zoom - rotateEllipse.Height / 2);
        }

        public bool Confirm()
        {
            // Both sides must exceed one unit. A failed check never clears an earlier success;
            // only SetFirstCorner does.
            if (Math.Abs((pt1.X - pt4.X)) > 1 && Math.Abs((pt1.Y - pt4.Y)) > 1)
                sizeHasBeenSet = true;
            return sizeHasBeenSet;
        }

        public void Draw(double _zoom)
        {
            // Removing first keeps each element in the canvas at most once across repeated Draw
            // calls.
            canvas.Children.Remove(rotateLine);
            canvas.Children.Remove(centerEllipse);
            canvas.Children.Remove(rotateEllipse);
            canvas.Children.Remove(polygon);
            zoom = _zoom;
            SetPoistionInCanvas();
            canvas.Children.Add(polygon);
            if (sizeHasBeenSet)
            {
                canvas.Children.Add(rotateLine);
                canvas.Children.Add(centerEllipse);
                canvas.Children.Add(rotateEllipse);
            }

        }

        /// <summary>
        /// The angle is in degrees. centerPoint is the pivot, so it stays unchanged.
        /// </summary>
        public void RotateAroundCenter(double _angle)
        {
            pt1 = RotatePointRoundAxis(_angle, pt1, centerPoint);
            pt2 = RotatePointRoundAxis(_angle, pt2, centerPoint);
            pt3 = RotatePointRoundAxis(_angle, pt3, centerPoint);
            pt4 = RotatePointRoundAxis(_angle, pt4, centerPoint);
            rotateElipsePoint = RotatePointRoundAxis(_angle, rotateElipsePoint, centerPoint);
            topMidPoint = RotatePointRoundAxis(_angle, topMidPoint, centerPoint);

            SetPoistionInCanvas();
        }

        private static Point RotatePointRoundAxis(double angle, Point pt, Point po)
        {
            double rad = (angle * Math.PI) / 180;
            double cosTheta = Math.Cos(rad);
            double sinTheta = Math.Sin(rad);
            // Applies the 2D rotation about po. In WPF's y-down space a positive angle turns
            // clockwise on screen; rotating (1,0) by 90° about the origin gives (0,1).
            double x = (cosTheta * (pt.X - po.X)) - (sinTheta * (pt.Y - po.Y)) + po.X;
            double y = (sinTheta * (pt.X - po.X)) + (cosTheta * (pt.Y - po.Y)) + po.Y;
            return new Point(x, y);
        }
    }
}
