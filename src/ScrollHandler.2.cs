using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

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
        _scrollViewer = scrollViewer;
        // The preview event sees the press before child controls can mark it handled.
        _scrollViewer.PreviewMouseLeftButtonDown += ScrollViewer_MouseLeftButtonDown;
        _scrollViewer.MouseMove += ScrollViewer_MouseMove;
        _scrollViewer.MouseLeftButtonUp += ScrollViewer_MouseLeftButtonUp;
        _scrollViewer.IsManipulationEnabled = true;
    }

    private void ScrollViewer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsScrollEnabled || IsClickOnScrollbar(e))
        {
            return;
        }

        _dragStartPoint = e.GetPosition(_scrollViewer);
        _scrollStartOffset = new Point(_scrollViewer.HorizontalOffset, _scrollViewer.VerticalOffset);
        _isClickHandled = false;
        // Capture keeps move and release events arriving when the pointer leaves the view, and it
        // gates panning in the move handler.
        _scrollViewer.CaptureMouse();
    }

    private void ScrollViewer_MouseMove(object sender, MouseEventArgs e)
    {
        if (!IsScrollEnabled)
        {
            return;
        }

        // After a reported click, moves are ignored until the next press resets the flag.
        if (_scrollViewer.IsMouseCaptured && !_isClickHandled)
        {
            Point currentPoint = e.GetPosition(_scrollViewer);
            // Start minus current, so the content follows the pointer: from offset Y 200, dragging
            // down 30 pixels gives delta -30 and offset 170.
            Vector dragDelta = _dragStartPoint - currentPoint;

            // Movement counts as a drag only once either axis passes 5 pixels; smaller jitter
            // still ends as a click on release.
            if (Math.Abs(dragDelta.X) > 5 || Math.Abs(dragDelta.Y) > 5)
            {
                _isDragging = true;
                _scrollViewer.ScrollToHorizontalOffset(_scrollStartOffset.X + dragDelta.X);
                _scrollViewer.ScrollToVerticalOffset(_scrollStartOffset.Y + dragDelta.Y);
            }
        }
    }

    private void ScrollViewer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsScrollEnabled)
        {
            // Capture is released even while disabled, so a press taken before disabling does not
            // leave it held.
            _scrollViewer.ReleaseMouseCapture();
            return;
        }

        if (!_isDragging && !_isClickHandled)
        {
            Point clickPoint = e.GetPosition(_scrollViewer);
            SingleClick?.Invoke(clickPoint.X, clickPoint.Y);
            _isClickHandled = true;
        }
        _isDragging = false;
        _scrollViewer.ReleaseMouseCapture();
    }

    private bool IsClickOnScrollbar(MouseButtonEventArgs e)
    {
        DependencyObject originalSource = e.OriginalSource as DependencyObject;

        // Walks up the visual tree, since the hit element may be a part inside a scroll bar.
        while (originalSource != null)
        {
            if (originalSource is System.Windows.Controls.Primitives.ScrollBar)
            {
                return true;
            }
            originalSource = VisualTreeHelper.GetParent(originalSource);
        }

        return false;
    }
}
