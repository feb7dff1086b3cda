/*
 * Draws an interactive ruler on a WPF canvas: two 10-pixel dots joined by a line, with a read-only
 * text box near the second dot showing the distance in metres. A caller first sets the
 * metres-per-pixel scale. SetAnchor then starts the tape, Move drags the free end until SetCursor
 * fixes it, and clicking either dot afterwards lets Move relocate that end until Confirm. Points
 * are kept in unzoomed image coordinates and are multiplied by the zoom from the last Draw
 * whenever the visuals are positioned, so the measured length does not depend on zoom.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Globalization;

namespace ViewR
{
    internal class MeasureTape
    {
        /// <summary>
        /// Both ends are in unzoomed image pixels; SetAnchor sets them equal, so a new tape starts
        /// at zero length.
        /// </summary>
        private Point anchor;
        private Point cursor;
        /// <summary>
        /// Zoom passed to the last Draw; it stays 0 until Draw runs.
        /// </summary>
        private double zoom;
        /// <summary>
        /// Metres per image pixel; while it is 0 or less, SetAnchor ignores presses, so no tape can
        /// start.
        /// </summary>
        private double pixelScale;
        /// <summary>
        /// isPlaced is false while the free end still follows the pointer; the two moving flags are
        /// set only by clicks on a dot and are cleared by Confirm or Reset.
        /// </summary>
        private bool isAnchored;
        private bool isPlaced;
        private bool isMovingAnchor;
        private bool isMovingCursor;
        private readonly Line tapeLine;
        private readonly Ellipse anchorEllipse; 
        private readonly Ellipse cursorEllipse;
        private readonly Canvas canvas;
        private readonly TextBox textBox;

        public MeasureTape(Canvas _canvas)
        {
            canvas = _canvas;
            pixelScale = 0;

            anchorEllipse = new Ellipse
            {
                Height = 10,
                Width = 10,
                Fill = new SolidColorBrush(ColorPalette.Yellow)
            };
            anchorEllipse.MouseLeftButtonDown += OnAnchorEllipseMouseLeftButtonDown;

            cursorEllipse = new Ellipse
            {
                Height = 10,
                Width = 10,
                Fill = new SolidColorBrush(ColorPalette.Yellow)
            };
            cursorEllipse.MouseLeftButtonDown += OnCursorEllipseMouseLeftButtonDown;

            tapeLine = new Line
            {
                Stroke = new SolidColorBrush(ColorPalette.Yellow),
                StrokeThickness = 2
            };

            textBox = new TextBox { IsReadOnly = true };

            isAnchored = false;
            isPlaced = false;
            isMovingAnchor = false;
            isMovingCursor = false;
        }
        public void SetPixelScale(double _pixelScale)
        {
            pixelScale = _pixelScale;
        }
        public void SetAnchor(Point pressedPosition)
        {
            if(pixelScale > 0)
            {
                anchor = pressedPosition;
                cursor = pressedPosition;
                isAnchored = true;
            }           
        }
        public void SetCursor(Point currentPosition)
        {
            cursor = currentPosition;
            isPlaced = true;

            // Positioning waits for an anchor; before that, calls only record the pointer.
            if (isAnchored)
            {
                SetPoistionInCanvas();
            }
        }
        public void Move(Point newCursorPosition)
        {
            if (isMovingAnchor) anchor = newCursorPosition;
            if (isMovingCursor) cursor = newCursorPosition;
            // Before placement the free end tracks every move, which gives the rubber-band drag
            // away from the anchor.
            if (!isPlaced) cursor = newCursorPosition;

            if (isAnchored)
            {
                SetPoistionInCanvas();
            }
        }
        public void Confirm()
        {
            isMovingAnchor = false;
            isMovingCursor = false;
        }
        public void Draw(double _zoom)
        {
            zoom = _zoom;

            // Removing before adding keeps each element in the canvas only once and appends them
            // last, so repeated Draw calls leave them drawn above earlier children.
            canvas.Children.Remove(anchorEllipse);
            canvas.Children.Remove(cursorEllipse);
            canvas.Children.Remove(tapeLine);
            canvas.Children.Remove(textBox);

            canvas.Children.Add(anchorEllipse);
            canvas.Children.Add(cursorEllipse);
            canvas.Children.Add(tapeLine);
            canvas.Children.Add(textBox);

            SetPoistionInCanvas();
        }
        public bool IsAnchored()
        {
            return isAnchored;
        }
        public bool IsPlaced()
        {
            return isPlaced;
        }
        public bool IsMoving()
        {
            // Also true before the free end is placed, because that end is still moving with the
            // pointer.
            return isMovingAnchor || isMovingCursor || !isPlaced;
        }
        public void Reset()
        {
            // The anchor and cursor points and the pixel scale are kept; the next SetAnchor
            // overwrites the points.
            canvas.Children.Remove(anchorEllipse);
            canvas.Children.Remove(cursorEllipse);
            canvas.Children.Remove(tapeLine);
            canvas.Children.Remove(textBox);

            isAnchored = false;
            isPlaced = false;
            isMovingCursor = false;
            isMovingAnchor = false;
    }
        private string GetDistance()
        {
            double a = cursor.X - anchor.X;
            double b = cursor.Y - anchor.Y;

            double distancePixels = Math.Sqrt(a * a + b * b);

            // Example: anchor (0,0) and cursor (30,40) are 50 pixels apart, and at 0.01 m per
            // pixel this returns "0.500 m".
            double meterDistance = distancePixels * pixelScale;
            return meterDistance.ToString("0.000", CultureInfo.InvariantCulture) + " m";
        }
        private void SetPoistionInCanvas()
        {
            tapeLine.X1 = anchor.X * zoom;
            tapeLine.Y1 = anchor.Y * zoom;
            tapeLine.X2 = cursor.X * zoom;
            tapeLine.Y2 = cursor.Y * zoom;

            // Subtracting 5, half the 10-pixel dot size, centres each dot on its point.
            Canvas.SetLeft(anchorEllipse, anchor.X * zoom - 5);
            Canvas.SetTop(anchorEllipse, anchor.Y * zoom - 5);

            if (isPlaced)
            {
                Canvas.SetLeft(cursorEllipse, cursor.X * zoom - 5);
                Canvas.SetTop(cursorEllipse, (cursor.Y * zoom) - 5);
            }
            else
            {
                // Until placement the second dot stays on the anchor, while the line and text
                // already follow the pointer.
                Canvas.SetLeft(cursorEllipse, anchor.X * zoom - 5);
                Canvas.SetTop(cursorEllipse, (anchor.Y * zoom) - 5);
            }

            textBox.Text = GetDistance();
            Canvas.SetLeft(textBox, (cursor.X * zoom) + 12);
            Canvas.SetTop(textBox, (cursor.Y * zoom) + 12);
        }
        /// <summary>
        /// Clicks on a dot are marked handled so they stop bubbling to parent elements such as the
        /// canvas; the dot becomes movable only once its end exists.
        /// </summary>
        private void OnAnchorEllipseMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isAnchored)
            {
                isMovingAnchor = true;
            }
            e.Handled = true;
        }
        private void OnCursorEllipseMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isPlaced)
            {
                isMovingCursor = true;
            }
            e.Handled = true;
        }
    }
}
