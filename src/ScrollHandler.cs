/*
 * Turns left-button drags on a ScrollViewer into scrolling, and reports presses that did not
 * become drags as single clicks. A press records the start point and scroll offsets and captures
 * the mouse. Moves beyond 5 pixels then scroll by the distance dragged. On release, an undragged
 * press raises SingleClick with the point relative to the viewer, and capture is released in every
 * case.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ViewR
{
    public class ScrollHandler
    {
        private ScrollViewer _scrollViewer;
        private Point _dragStartPoint;
        private Point _scrollStartOffset;
        private bool _isDragging;
        private bool _isClickHandled;
        public event Action<double, double> SingleClick;

        public bool IsScrollEnabled { get; set; } = true;

        public ScrollHandler(ScrollViewer scrollViewer)
        {
            this._scrollViewer = scrollViewer;

            // The press is hooked in the preview phase, so it is seen before child elements handle
            // the bubbling event.
            _scrollViewer.PreviewMouseLeftButtonDown += ScrollViewer_MouseLeftButtonDown;
            _scrollViewer.MouseMove += ScrollViewer_MouseMove;
            _scrollViewer.MouseLeftButtonUp += ScrollViewer_MouseLeftButtonUp;

            _scrollViewer.IsManipulationEnabled = true;

        }

        private void ScrollViewer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Presses on the scroll bars are left to the scroll bar, so no capture starts and
            // dragging the bar works as usual.
            if (!IsScrollEnabled || IsClickOnScrollbar(e))
            {
                return;
            }
            _dragStartPoint = e.GetPosition(_scrollViewer);
            _scrollStartOffset = new Point(_scrollViewer.HorizontalOffset, _scrollViewer.VerticalOffset);
            _isClickHandled = false;
            _scrollViewer.CaptureMouse();
        }

        private void ScrollViewer_MouseMove(object sender, MouseEventArgs e)
        {
            if (!IsScrollEnabled)
            {
                return;
            }

            // Capture marks an active press, so moves without it, such as plain hovering, do
            // nothing.
            if (_scrollViewer.IsMouseCaptured && !_isClickHandled)
            {
                Point currentPosition = e.GetPosition(_scrollViewer);
                Vector vector = _dragStartPoint - currentPosition;

                // Within 5 pixels on both axes nothing scrolls, so a slightly shaky click still
                // counts as a click. Moving the mouse 20 pixels left adds 20 to the horizontal
                // offset, so the content follows the pointer.
                if (Math.Abs(vector.X) > 5 || Math.Abs(vector.Y) > 5)
                {
                    _isDragging = true;
                    _scrollViewer.ScrollToHorizontalOffset(_scrollStartOffset.X + vector.X);
                    _scrollViewer.ScrollToVerticalOffset(_scrollStartOffset.Y + vector.Y);
                }
            }
        }

        private void ScrollViewer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Capture is still released here, so a press that began before scrolling was disabled
            // does not leave the mouse captured.
            if (!IsScrollEnabled)
            {
                _scrollViewer.ReleaseMouseCapture();
                return;
            }

            if (!_isDragging && !_isClickHandled)
            {
                OnSingleClick(e);
                _isClickHandled = true;
            }

            _isDragging = false;
            _scrollViewer.ReleaseMouseCapture();
        }

        private bool IsClickOnScrollbar(MouseButtonEventArgs e)
        {
            DependencyObject originalSource = e.OriginalSource as DependencyObject;

            for (DependencyObject current = originalSource; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is ScrollBar)
                {
                    return true;
                }
            }

            return false;
        }

        private void OnSingleClick(MouseButtonEventArgs e)
        {
            if (SingleClick != null)
            {
                var p = e.GetPosition(_scrollViewer);
                SingleClick(p.X, p.Y);
            }
        }
    }
}
