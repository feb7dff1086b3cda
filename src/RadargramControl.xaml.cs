/*
 * A WPF control that shows one radar profile as a grayscale image on a scrollable, zoomable
 * canvas. It adds distance and time, depth or sample scales, a click cursor, marker lines and a
 * selection rectangle. InitRadargram must run first: it stores the sizes, creates the bitmap,
 * cursor lines, selection rectangle and scales, then applies the zoom. DrawRadargramAsync renders
 * a buffer of bufferWidth traces from the profile's filtered, background and gain arrays on a
 * worker thread and writes the pixels on the UI thread. The image sits at its first trace times
 * the zoom. Clicks and selections read traces from the profile's buffer, and zoom, scroll, click,
 * selection and scale changes go out as events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Shapes;

namespace ViewR {
    public partial class RadargramControl : System.Windows.Controls.UserControl {
        /// <summary>
        /// Relayed after the scale strips have been scrolled in step.
        /// </summary>
        public event EventHandler<ScrollChangedEventArgs>? ScrollChanged;
        /// <summary>
        /// Raised only by Ctrl+wheel zoom; SetZoom and SetZoomFromOutside do not raise it.
        /// </summary>
        public event EventHandler<(double scale, double horizontalOffset, double verticalOffset)>? ZoomChanged;
        // (trace, sample, sample below zero level, channel, value, trace data)
        public event EventHandler<(int, int, int, int, double, double[])>? RadarGramClick;
        // (first sample, sample count, profile, the selected traces)
        public event EventHandler<(int, int, RadarProfileTwo, List<double[]>)>? SelectRectangleFinnished;
        /// <summary>
        /// Carries the new mode after a double-click on the scale.
        /// </summary>
        public event EventHandler<int>? VerticalScaleChanged;

        // The last click. The row is in the image, which starts at the zero level when the profile
        // has auto zero level; the sample counts from the top of the trace.
        public int clickedTrace;
        public int clickedRowInCanvas;
        public int clickedSample;
        public int clickedSampleBelowZeroLevel;
        public double clickedSampleValue;
        public double[] clickedTraceData;
        /// <summary>
        /// Setting this field directly does not switch scrolling off; SetSelectionRectangleMode
        /// does both.
        /// </summary>
        public bool selectionRectangleMode;

        private SelectionRectangle selectionRectangle;
        private RadargramVerticalScaleTwo verticalScale;
        private RadargramHorizontalScale horizontalScale;
        private int verticalScaleMode; // 0: time, 1: depth, 2: sample
        private Line verticalCursorLine;
        private Line horizontalCursorLine;
        private readonly List<Line> markerLines = new List<Line>();
        private Visibility markerVisibility = Visibility.Collapsed;
        /// <summary>
        /// A Gray8 bitmap, bufferWidth by numberOfSamples pixels, with one column per buffered
        /// trace.
        /// </summary>
        private WriteableBitmap wbitmap;

        private Image radarGramImage;

        /// <summary>
        /// The trace at the image's left edge; it is -1 until a draw completes.
        /// </summary>
        private int firstTraceInBuffer = -1;
        private int lastTraceInBuffer = -1;

        private int bufferWidth;
        private int bufferHeight;

        /// <summary>
        /// These defaults hold only until InitRadargram replaces them.
        /// </summary>
        private int numberOfSamples = 512;
        private int numberOfTraces = 512;
        private int screenWidth;
        private int bkgWidth;

        private int maskLength = 41;
        private int headAndTailLenght = 20;

        private double[] gausArray;
        private double gausArraySum;

        /// <summary>
        /// Covers the whole bitmap, so each WritePixels call replaces every pixel.
        /// </summary>
        private Int32Rect rect;
        private Int32Rect rectSwath;
        private Int32Rect rectSideSwath;

        private int currentProfile;
        private int currentSwathIndex;
        private int maxSampleBelowZeroLevel;

        private double[] autoGainArray;

        private double[] avgTraceAll;
        private double[] sumTraceAll;

        private int maxZeroLevel;
        private int minZeroLevel;

        private double[] gainArray;

        private double contrastMultiplier = 1;
        /// <summary>
        /// The zoom: each trace and sample spans scaleFactor pixels. The wheel keeps it between 1
        /// and 10.
        /// </summary>
        private double scaleFactor = 1;

        private ScrollHandler scrollhandler;

        private float topSwathViewChannelPixWidth;

        private DispatcherTimer dispatcherTimer;

        private string profileFilePath;
        public RadarProfileTwo radarProfile;

        public RadargramControl() {

            InitializeComponent();
            scrollhandler = new ScrollHandler(RadargramScrollViewer);
            scrollhandler.SingleClick += Scrollhandler_SingleClick;
            RadargramScrollViewer.ScrollChanged += MyScrollViewer_ScrollChanged;
            RadargramScrollViewer.PreviewMouseWheel += ScrollViewer_MouseWheel;
            RadargramScrollViewer.PreviewMouseLeftButtonDown += Selection_MouseLeftButtonDown;
            RadargramScrollViewer.MouseMove += Selection_MouseMove;
            RadargramScrollViewer.PreviewMouseLeftButtonUp += Selection_MouseLeftButtonUp;
        }

        /// <summary>
        /// Adds the scroll offsets and divides by the zoom. For example, x = 150 with offset 250 at
        /// zoom 2 gives trace 200.
        /// </summary>
        private void Scrollhandler_SingleClick(double x, double y)
        {
            if (radarProfile == null || selectionRectangleMode) return;

            int trace = (int)((x + RadargramScrollViewer.HorizontalOffset) / scaleFactor);
            int row = (int)((y + RadargramScrollViewer.VerticalOffset) / scaleFactor);
            ClikedOnRadargram(trace, row, true);
        }

        /// <summary>
        /// Sets the clicked values from the buffer, which holds the trace only while it is on or
        /// near the screen; otherwise the trace data is null. Moves the cursor, which ShowCursor
        /// makes visible.
        /// </summary>
        public void ClikedOnRadargram(int trace, int row, bool raiseEvent)
        {
            clickedTrace = Math.Clamp(trace, 0, numberOfTraces - 1);
            clickedRowInCanvas = Math.Clamp(row, 0, numberOfSamples - 1);
            clickedSampleBelowZeroLevel = clickedRowInCanvas;
            // Converts the image row to a sample in the trace. For example, with auto zero level
            // at 30, row 10 is sample 40.
            clickedSample = clickedRowInCanvas + ZeroLevelRow();

            clickedTraceData = BufferedTrace(clickedTrace);
            // The value is 0 when the trace is not buffered, or when the zero-level shift puts the
            // sample past the trace's end.
            clickedSampleValue = (clickedTraceData != null && clickedSample < numberOfSamples) ? clickedTraceData[clickedSample] : 0;

            PlaceCursor();

            if (raiseEvent)
            {
                RadarGramClick?.Invoke(this, (clickedTrace, clickedSample, clickedSampleBelowZeroLevel, radarProfile.channelIndex, clickedSampleValue, clickedTraceData));
            }
        }

        /// <summary>
        /// The trace with its background removed, or null when the buffer does not hold it. The
        /// buffer's first trace is the profile's, set as soon as its data is loaded, since the
        /// image may be drawn later.
        /// </summary>
        private double[] BufferedTrace(int trace)
        {
            // The buffer is column-major, with each trace's samples consecutive. For example,
            // first trace 100, trace 130 and 512 samples give column 30, starting at index 15360.
            int column = trace - radarProfile.firstTraceInBuffer;
            if (column < 0 || column >= bufferWidth || radarProfile.filteredGprDataBuffer1D == null)
            {
                return null;
            }

            var data = new double[numberOfSamples];
            for (int s = 0; s < numberOfSamples; s++)
            {
                int index = column * numberOfSamples + s;
                // The background is subtracted as in DrawRadargramAsync, but without gain or
                // contrast.
                data[s] = radarProfile.filteredGprDataBuffer1D[index] - radarProfile.avgDataBuffer1D[index];
            }
            return data;
        }

        /// <summary>
        /// The sample shown in the image's first row.
        /// </summary>
        private int ZeroLevelRow()
        {
            return radarProfile.autoZeroLevel ? radarProfile.zeroLevel : 0;
        }

        public void ShowCursor()
        {
            verticalCursorLine.Visibility = Visibility.Visible;
            horizontalCursorLine.Visibility = Visibility.Visible;
        }

        public void HideCursor()
        {
            verticalCursorLine.Visibility = Visibility.Collapsed;
            horizontalCursorLine.Visibility = Visibility.Collapsed;
        }

        private void PlaceCursor()
        {
            // The 0.5 centres the cursor on the cell; for example, trace 10 at zoom 2 gives x =
            // 21.
            double x = (clickedTrace + 0.5) * scaleFactor;
            double y = (clickedRowInCanvas + 0.5) * scaleFactor;
            verticalCursorLine.X1 = x;
            verticalCursorLine.X2 = x;
            verticalCursorLine.Y2 = numberOfSamples * scaleFactor;
            horizontalCursorLine.Y1 = y;
            horizontalCursorLine.Y2 = y;
            horizontalCursorLine.X2 = numberOfTraces * scaleFactor;
        }

        /// <summary>
        /// While on, a drag draws a selection rectangle instead of scrolling.
        /// </summary>
        public void SetSelectionRectangleMode(bool enabled)
        {
            selectionRectangleMode = enabled;
            // With scrolling off, a drag reaches the selection handlers instead of panning.
            scrollhandler.IsScrollEnabled = !enabled;
            if (!enabled)
            {
                selectionRectangle?.Reset();
            }
        }

        private void Selection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!selectionRectangleMode || radarProfile == null) return;
            // Positions are in zoomed canvas pixels. Capture keeps the move and up events coming
            // when the pointer leaves the viewer.
            selectionRectangle.StartSelection(e.GetPosition(RadargramCanvasTwo));
            RadargramScrollViewer.CaptureMouse();
        }

        private void Selection_MouseMove(object sender, MouseEventArgs e)
        {
            if (!selectionRectangleMode || e.LeftButton != MouseButtonState.Pressed) return;
            selectionRectangle.UpdateSelection(e.GetPosition(RadargramCanvasTwo), scaleFactor);
        }

        /// <summary>
        /// Hands on the buffered traces the rectangle covers, whole, with the rectangle's first
        /// sample and sample count; a rectangle without traces or samples hands on nothing.
        /// </summary>
        private void Selection_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!selectionRectangleMode || radarProfile == null) return;
            RadargramScrollViewer.ReleaseMouseCapture();
            selectionRectangle.FinishSelection();

            var selectedTraces = new List<double[]>();
            // Traces outside the buffer are skipped, so the list can be shorter than tracediff.
            for (int trace = selectionRectangle.startTrace; trace < selectionRectangle.startTrace + selectionRectangle.tracediff; trace++)
            {
                double[] data = BufferedTrace(trace);
                if (data != null) selectedTraces.Add(data);
            }

            if (selectedTraces.Count > 0 && selectionRectangle.samplediff > 0)
            {
                // The rectangle's start row is in the image; adding ZeroLevelRow makes it a sample
                // of the handed traces, which start at sample 0.
                SelectRectangleFinnished?.Invoke(this, (selectionRectangle.startSample + ZeroLevelRow(), selectionRectangle.samplediff, radarProfile, selectedTraces));
            }
        }

        public void DisplayMarkers(Visibility visibility)
        {
            // Stored so that the lines PlaceMarkers creates later get the same visibility.
            markerVisibility = visibility;
            foreach (Line markerLine in markerLines)
            {
                markerLine.Visibility = visibility;
            }
        }

        /// <summary>
        /// A line down the radargram at each marker of the swath.
        /// </summary>
        private void PlaceMarkers()
        {
            // Removes only the marker lines, leaving the image, cursor and selection on the
            // canvas.
            foreach (Line markerLine in markerLines)
            {
                RadargramCanvasTwo.Children.Remove(markerLine);
            }
            markerLines.Clear();

            if (radarProfile.markerList == null) return;
            foreach (var marker in radarProfile.markerList)
            {
                // The marker's trace is a trace of the whole profile, centred on its cell like the
                // cursor.
                double x = (marker.trace + 0.5) * scaleFactor;
                var markerLine = new Line
                {
                    Tag = "Marker",
                    X1 = x,
                    X2 = x,
                    Y2 = numberOfSamples * scaleFactor,
                    Stroke = Brushes.DeepPink,
                    StrokeThickness = 2,
                    Visibility = markerVisibility
                };
                markerLines.Add(markerLine);
                RadargramCanvasTwo.Children.Add(markerLine);
            }
        }

        public void ChangeVerticalScaleMode(int mode)
        {
            verticalScaleMode = mode;
            DrawVerticalScale();
        }

        /// <summary>
        /// A double-click on the scale moves on from time to depth to sample.
        /// </summary>
        private void VerticalScaleCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2 && radarProfile != null)
            {
                // Modes cycle 0 → 1 → 2 → 0.
                ChangeVerticalScaleMode((verticalScaleMode + 1) % 3);
                VerticalScaleChanged?.Invoke(this, verticalScaleMode);
            }
        }

        private void DrawVerticalScale()
        {
            if (verticalScale == null) return;

            int zeroLevelRow = ZeroLevelRow();
            // Depth mode draws a depth scale; time and sample modes both draw a time scale.
            int mode = verticalScaleMode == 1 ? RadargramVerticalScaleTwo.MODE_DEPTH : RadargramVerticalScaleTwo.MODE_TIME;
            // Sample mode is a time scale at 1000 MHz, where a nanosecond is one sample, counted
            // from the first sample of the trace.
            double frequency = verticalScaleMode == 2 ? 1000 : radarProfile.samplingFrequency;
            // The image row where time zero lies. For example, time zero at sample 25 with
            // zero-level row 30 gives -5, above the first row.
            int timeZeroRow = (verticalScaleMode == 2 ? 0 : radarProfile.timeZeroSampleIndex) - zeroLevelRow;

            verticalScale.Draw(numberOfSamples * scaleFactor, scaleFactor, radarProfile.talonAntennaSeparation, radarProfile.soilVelocity,
                frequency, radarProfile.zeroLevel, timeZeroRow, radarProfile.autoZeroLevel, mode);
        }

        public void UpdateSoilVelocity(double soilVelocity)
        {
            radarProfile.soilVelocity = soilVelocity;
            verticalScale?.UpdateSoilVelocity(soilVelocity);
        }

        public void SetHorizontalScaleVisibility(bool show)
        {
            HorizontalScaleRow.Height = new GridLength(show ? 30 : 0);
        }

        public void SetVerticalScaleVisibility(bool show)
        {
            // The strip widths are fixed at 30 and 40 pixels; 0 hides a strip.
            VerticalScaleColumn.Width = new GridLength(show ? 40 : 0);
        }

        public void SetVerticalScrollbarVisibility(bool show)
        {
            RadargramScrollViewer.VerticalScrollBarVisibility = show ? ScrollBarVisibility.Visible : ScrollBarVisibility.Hidden;
        }

        public void SetZoomFromOutside(double scale, double horizontalOffset, double verticalOffset)
        {
            SetZoom(scale, horizontalOffset, verticalOffset);
        }

        public void SetScrollFromOutside(double horizontalOffset, double verticalOffset)
        {
            SetScroll(horizontalOffset, verticalOffset);
        }

        public (double, double) GetScrollOffset()
        {
            return (RadargramScrollViewer.HorizontalOffset, RadargramScrollViewer.VerticalOffset);
        }

        /// <summary>
        /// Lets go of the bitmap and every drawn element; InitRadargram must run before the control
        /// is used again.
        /// </summary>
        public void Clear()
        {
            // This also removes the cursor lines and the selection drawing; InitRadargram creates
            // new ones.
            RadargramCanvasTwo.Children.Clear();
            HorizontalScaleCanvas.Children.Clear();
            VerticalScaleCanvas.Children.Clear();
            markerLines.Clear();
            wbitmap = null;
            radarGramImage = null;
            radarProfile = null;
            clickedTraceData = null;
        }

        private void ScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the event is left unhandled, so the viewer scrolls as usual.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) {
                var mousePositionOnScrollViewer = e.GetPosition(RadargramScrollViewer);
                var mousePositionOnCanvas = e.GetPosition(RadargramCanvasTwo);

                double zoomFactor = scaleFactor;
                // Each wheel notch zooms by a factor of 1.1, and the result is clamped to 1..10.
                scaleFactor *= e.Delta > 0 ? 1.1 : 1 / 1.1;
                scaleFactor = Math.Max(1, Math.Min(10, scaleFactor));
                double scaleChange = scaleFactor / zoomFactor;

                // Keeps the point under the pointer fixed. For example, canvas x 400 and viewport
                // x 100 going from zoom 1 to 1.1 give 440 − 100 = 340.
                double newOffsetX = mousePositionOnCanvas.X * scaleChange - mousePositionOnScrollViewer.X;
                double newOffsetY = mousePositionOnCanvas.Y * scaleChange - mousePositionOnScrollViewer.Y;

                SetZoom(scaleFactor, newOffsetX, newOffsetY);

                ZoomChanged?.Invoke(this, (scaleFactor, newOffsetX, newOffsetY));
                e.Handled = true;
            }
        }


        /// <summary>
        /// Places the image's left edge at trace ftb at the current zoom.
        /// </summary>
        public void SetImageOffset(int ftb)
        {
            firstTraceInBuffer = ftb;
            Canvas.SetLeft(radarGramImage, firstTraceInBuffer * scaleFactor);
            Canvas.SetTop(radarGramImage, 0);
        }

        /// <summary>
        /// Uses the image, scales and selection rectangle that InitRadargram creates, so it needs
        /// InitRadargram to have run.
        /// </summary>
        public void SetZoom(double newScalefactor, double newHorizontalOffset, double newVerticalOffset)
        {
            scaleFactor = newScalefactor;

            // The canvas spans the whole profile, so the scrollbars cover every trace, while the
            // image covers only the buffered ones.
            RadargramCanvasTwo.Height = numberOfSamples * (double)newScalefactor;
            RadargramCanvasTwo.Width = numberOfTraces * (double)newScalefactor;

            Canvas.SetLeft(radarGramImage, firstTraceInBuffer * (double)newScalefactor);
            Canvas.SetTop(radarGramImage, 0);

            // Stretch is None, so the bitmap keeps one pixel per trace and sample until this
            // transform scales it.
            radarGramImage.RenderTransform = new ScaleTransform((double)newScalefactor, (double)newScalefactor);

            RadargramScrollViewer.ScrollToHorizontalOffset(newHorizontalOffset);
            RadargramScrollViewer.ScrollToVerticalOffset(newVerticalOffset);

            // The overlays and scales are in trace and sample units, so they follow the zoom.
            horizontalScale.DrawHScale(numberOfTraces * newScalefactor, newScalefactor, false);
            DrawVerticalScale();
            PlaceCursor();
            PlaceMarkers();
            if (selectionRectangle.isActive)
            {
                selectionRectangle.UpdateSelectionRectangle(newScalefactor);
            }
        }

        public void SetHorizontalScrollbarVisibility(bool show)
        {
            if (!show) { RadargramScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;}
            else { RadargramScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible; }
        }

        public double GetScaleFactor()
        {
            return scaleFactor;
        }

        public ScrollViewer GetScrollViewer()
        {
            return RadargramScrollViewer;
        }

        private void MyScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The scale strips have their own scroll viewers and are moved in step with the
            // radargram.
            HorizontalScaleScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
            VerticalScaleScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
            ScrollChanged?.Invoke(this, e);
        }

        public void SetScroll(double horizontalOffset, double verticalOffset)
        {
            RadargramScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
            RadargramScrollViewer.ScrollToVerticalOffset(verticalOffset);
        }

        /// <summary>
        /// The window sizes the buffer alike for every profile of the swath and hands it on, with
        /// the zoom and scroll to start at.
        /// </summary>
        public void InitRadargram(RadarProfileTwo radarProfile, int screenWidth, int bufferWidth, int bkgWidth, int numberOfTraces, int numberOfSamples, double scaleFactor, double horizontalOffset, double verticalOffset)
        {            
            // Scroll is reset first; SetZoom at the end scrolls to the given offsets.
            RadargramScrollViewer.ScrollToLeftEnd();
            RadargramScrollViewer.ScrollToTop();
            
            RadargramCanvasTwo.Children.Clear();

            this.radarProfile = radarProfile;

            this.numberOfSamples = numberOfSamples;
            this.numberOfTraces = numberOfTraces;
            this.screenWidth = screenWidth;
            this.bkgWidth = bkgWidth;
            this.bufferWidth = bufferWidth;
            this.scaleFactor = scaleFactor;
            // Stays -1 until DrawRadargramAsync places the first buffer.
            firstTraceInBuffer = -1;
            bufferHeight = numberOfSamples;

            rect = new Int32Rect(0, 0, bufferWidth, numberOfSamples);

            RadargramCanvasTwo.Height = numberOfSamples * (double)scaleFactor;
            RadargramCanvasTwo.Width = numberOfTraces * (double)scaleFactor;

            // At 96 dpi, one bitmap pixel is one device-independent unit before the zoom.
            wbitmap = new WriteableBitmap(bufferWidth, bufferHeight, 96, 96,
                PixelFormats.Gray8, null);

            radarGramImage = new Image {
                Margin = new Thickness(0),
                Stretch = System.Windows.Media.Stretch.None
            };

            radarGramImage.Source = wbitmap;
            
            RenderOptions.SetBitmapScalingMode(radarGramImage, BitmapScalingMode.HighQuality);
            RadargramCanvasTwo.Children.Add(radarGramImage);

            Canvas.SetTop(radarGramImage, 0);
            Canvas.SetLeft(radarGramImage, 0);

            radarGramImage.RenderTransform = new ScaleTransform((double)scaleFactor, (double)scaleFactor);

            // The cursor lines start hidden until ShowCursor. They are added after the image, so
            // they draw over it.
            verticalCursorLine = new Line { Tag = "Cursor", Stroke = new SolidColorBrush(ColorPalette.Red), StrokeThickness = 1, Visibility = Visibility.Collapsed };
            horizontalCursorLine = new Line { Tag = "Cursor", Stroke = new SolidColorBrush(ColorPalette.Red), StrokeThickness = 1, Visibility = Visibility.Collapsed };
            RadargramCanvasTwo.Children.Add(verticalCursorLine);
            RadargramCanvasTwo.Children.Add(horizontalCursorLine);

            selectionRectangle = new SelectionRectangle(RadargramCanvasTwo, scaleFactor);
            verticalScale = new RadargramVerticalScaleTwo(VerticalScaleCanvas);
            horizontalScale = new RadargramHorizontalScale(HorizontalScaleCanvas);
            // The distance scale spans numberOfTraces × distanceInterval.
            horizontalScale.SetMaxMin(0, numberOfTraces * radarProfile.distanceInterval, radarProfile.distanceInterval);

            SetZoom(scaleFactor, horizontalOffset, verticalOffset);
        }

        public async Task DrawRadargramAsync(int leftTarget)
        {
            // The zero-level row is read before the worker starts; the worker then reads the
            // profile's buffers off the UI thread.
            int zeroLevelRow = ZeroLevelRow();
            byte[] computedRadargramPixels = await Task.Run(() => {
                byte[] result = new byte[bufferWidth * numberOfSamples];

                for (int w = 0; w < bufferWidth; w++) {
                    int c = w * numberOfSamples;
                    // The column whose index equals bkgWidth is drawn black.
                    bool bkg = (w == bkgWidth);

                    for (int h = 0; h < numberOfSamples; h++) {
                        // With auto zero level the first row shows the zero level, and rows past
                        // the end of the trace stay mid-gray.
                        var sample = h + zeroLevelRow;
                        // The source is column-major by trace, while the pixel index below is
                        // row-major for the bitmap, so this loop transposes the buffer.
                        var index = c + sample;
                        if (sample >= numberOfSamples) {
                            result[w + bufferWidth * h] = 128;
                            continue;
                        }

                        // For example, a difference of 100 with gain 10 and contrast 1 gives 1000
                        // / 256 + 128 ≈ 131.9, which is stored as 131.
                        byte value = (byte) Math.Clamp(((radarProfile.filteredGprDataBuffer1D[index] - radarProfile.avgDataBuffer1D[index]) * radarProfile.gainArray[sample] * contrastMultiplier) / 256 + 128, 0, 255);

                        if (bkg) {
                            value = 0;
                        }

                        result[w + bufferWidth * h] = value;
                    }
                }

                return result;
            });

            await Application.Current.Dispatcher.InvokeAsync(() => {
                // Gray8 uses one byte per pixel, so the stride is bufferWidth.
                wbitmap.WritePixels(rect, computedRadargramPixels, bufferWidth, 0);
                Canvas.SetLeft(radarGramImage, leftTarget * scaleFactor);
                // The first row changes with auto zero level, which is set by the load.
                DrawVerticalScale();
            });

            // Set only after the pixels and image position have been updated.
            firstTraceInBuffer = leftTarget;
        }
    }
}
