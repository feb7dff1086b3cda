/*
 * Draws a top-down view of a multi-channel radar swath as a grayscale bitmap, with one row per
 * radar profile and one column per trace in a buffer window, and lays an orange viewport rectangle
 * and a blue and red cross-hair over it on a canvas. InitTopSwathView must run first, because it
 * creates the bitmap and overlay shapes that every other method uses. UpdateSizeAndPosition scales
 * and places everything from the zoom factor, the visible trace range and the cursor position.
 * DrawTopSwathAsync builds one horizontal slice at a chosen sample depth on a worker thread, then
 * writes it into the bitmap on the UI thread. The shared field firstTraceInBuffer links the two:
 * the draw call sets it, and the layout call uses it to offset the image and the horizontal
 * cursor.
 */
using ScottPlot.Colormaps;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ViewR
{
    /// <summary>
    /// Interaction logic for TopSwathViewControl.xaml
    /// </summary>
    public partial class TopSwathViewControl : UserControl
    {
        private Int32Rect rectSwath;
        private WriteableBitmap wbitmapTopSwathView;
        private Image topSwathViewImage;
        /// <summary>
        /// Vertical stretch of each channel row, set to channel separation divided by distance
        /// interval so rows match the along-track spacing; for example 0.08 / 0.02 gives 4, so each
        /// row is drawn 4 pixels tall at scale 1.
        /// </summary>
        private float topSwathViewChannelPixWidth;
        private Swath swath;
        private int bufferWidth;
        private int bkgWidth;
        private int canvasWidth;
        private Rectangle viewPortRectangle;
        private Rectangle horizontalCursorLine;
        private Rectangle verticalCursorLine;
        private Ellipse crossHairCenter;
        /// <summary>
        /// Trace index of the bitmap's left column. Only DrawTopSwathAsync sets it, and it stays 0
        /// until the first draw.
        /// </summary>
        private int firstTraceInBuffer;
        private double scaleFactor = 1;
        /// <summary>
        /// Stroke thickness of the viewport rectangle. The canvas height gets two of these added,
        /// and the image and cursors move down by one, so the border does not cover the first or
        /// last row.
        /// </summary>
        private int viewportStroke = 2;

        public TopSwathViewControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Needs InitTopSwathView to have run first, because the cursor shapes are created there.
        /// </summary>
        public void HideCursor() {
            horizontalCursorLine.Visibility = Visibility.Collapsed;
            verticalCursorLine.Visibility = Visibility.Collapsed;
            crossHairCenter.Visibility = Visibility.Collapsed;
        }

        public void ShowCursor()
        {
            horizontalCursorLine.Visibility = Visibility.Visible;
            verticalCursorLine.Visibility = Visibility.Visible;
            crossHairCenter.Visibility = Visibility.Visible;
        }

        public void InitTopSwathView(Swath swath, int screenWidth, int bufferWidth, int bkgWidth)
        {
            this.swath = swath;
            this.bufferWidth = bufferWidth;
            this.bkgWidth = bkgWidth;

            TopSwathViewCanvas.Children.Clear();
            rectSwath = new Int32Rect(0, 0, bufferWidth, swath.numberOfProfiles);
            // Width in traces, not pixels, and at least the screen width so the canvas fills the
            // view for short swaths; UpdateSizeAndPosition multiplies it by scaleFactor.
            canvasWidth = Math.Max(swath.numberOfTraces, screenWidth); 
            topSwathViewChannelPixWidth = (float)(swath.channelSeperation / swath.distanceInterval);

            // Gray8 uses one byte per pixel, so a row's stride equals bufferWidth, which matches
            // the byte array layout and the WritePixels call below.
            wbitmapTopSwathView = new WriteableBitmap(bufferWidth, swath.numberOfProfiles, 96, 96, PixelFormats.Gray8, null);

            topSwathViewImage = new Image
            {
                Stretch = Stretch.None,
                Margin = new Thickness(0),
                Source = wbitmapTopSwathView

            };
            RenderOptions.SetBitmapScalingMode(topSwathViewImage, BitmapScalingMode.HighQuality);
            TopSwathViewCanvas.Children.Add(topSwathViewImage);


            horizontalCursorLine = new Rectangle
            {
                Tag = "horizontalCursorLine",  // "similar to class attribute"
                Fill = new SolidColorBrush(ColorPalette.Blue),
                Opacity = 1.0,
            };
            TopSwathViewCanvas.Children.Add(horizontalCursorLine);

            verticalCursorLine = new Rectangle
            {
                Tag = "verticalCursorLine",
                Fill = new SolidColorBrush(ColorPalette.Blue),
                Opacity = 1.0,
            };
            TopSwathViewCanvas.Children.Add(verticalCursorLine);

            crossHairCenter = new Ellipse
            {
                Tag = "center",
                Fill = new SolidColorBrush(ColorPalette.Red),
                Opacity = 1.0,
            };
            TopSwathViewCanvas.Children.Add(crossHairCenter);

            //init ViewPortRectangle
            viewPortRectangle = new Rectangle
            {
                Tag = "ViewPortRectangle",
                Stroke = Brushes.Orange,
                StrokeThickness = viewportStroke
            };
            TopSwathViewCanvas.Children.Add(viewPortRectangle);

            // The invariant culture keeps the decimal separator a dot whatever the system locale.
            Vertical_Scale_TopView.Content = swath.CoverageWidth.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " [m]";
        } 

        public void enableRadagramViewPort(bool enable) {
            if(enable) viewPortRectangle.Visibility = Visibility.Visible;
            else viewPortRectangle.Visibility = Visibility.Collapsed;
        }

        public void UpdateSizeAndPosition(double scaleFactor, int firstTraceOnScreen, int lastTraceOnScreen, int currentProfile, int currentTrace)
        {
            this.scaleFactor = scaleFactor;

            //update TopSwathViewCanvas size and layout
            TopSwathViewCanvas.Height = swath.numberOfProfiles * scaleFactor * topSwathViewChannelPixWidth + 2 * viewportStroke;
            TopSwathViewCanvas.Width = canvasWidth * scaleFactor;

            // With Stretch.None the image keeps its bitmap size, so this transform alone sets its
            // on-screen size: traces scale by scaleFactor and rows also by the channel stretch.
            topSwathViewImage.RenderTransform = new ScaleTransform(scaleFactor, topSwathViewChannelPixWidth * scaleFactor);
            Canvas.SetTop(topSwathViewImage, 0 + viewportStroke);
            Canvas.SetLeft(topSwathViewImage, firstTraceInBuffer * scaleFactor);

            //update viewPortRectangle's position based on slideingwindow's firstTraceIndex
            Canvas.SetTop(viewPortRectangle, 0);
            Canvas.SetLeft(viewPortRectangle, firstTraceOnScreen * scaleFactor);
            // Math.Max keeps the width non-negative when the last trace is before the first, since
            // WPF rejects negative widths.
            viewPortRectangle.Width = Math.Max(0, lastTraceOnScreen - firstTraceOnScreen) * scaleFactor;
            viewPortRectangle.Height = swath.numberOfProfiles * topSwathViewChannelPixWidth * scaleFactor + 2 * viewportStroke;

            //update horizontal line's position based on the current profile
            horizontalCursorLine.Width = bufferWidth * scaleFactor;
            horizontalCursorLine.Height = scaleFactor * topSwathViewChannelPixWidth;
            Canvas.SetTop(horizontalCursorLine, currentProfile * scaleFactor * topSwathViewChannelPixWidth + viewportStroke);
            Canvas.SetLeft(horizontalCursorLine, firstTraceInBuffer * scaleFactor);

            //update vertical line's position based on mainradagramv2's currentTrace
            verticalCursorLine.Width = Math.Max(scaleFactor, 3);
            verticalCursorLine.Height = swath.numberOfProfiles * scaleFactor * topSwathViewChannelPixWidth;
            Canvas.SetTop(verticalCursorLine, 0 + viewportStroke);
            Canvas.SetLeft(verticalCursorLine, currentTrace * scaleFactor);



            //update ellipse's position based on mainradagramv2's currentTrace
            crossHairCenter.Width = Math.Max(scaleFactor, 3);
            crossHairCenter.Height = Math.Max(scaleFactor, 3);
            crossHairCenter.VerticalAlignment = VerticalAlignment.Center;
            crossHairCenter.HorizontalAlignment = HorizontalAlignment.Center;
            // Centres the dot in the current row: top of row, plus half the row height, plus the
            // stroke offset, minus half the diameter. For profile 2, scale 1 and stretch 4 this is
            // 8 + 2 + 2 - 1.5 = 10.5.
            Canvas.SetTop(crossHairCenter, currentProfile * scaleFactor * topSwathViewChannelPixWidth + scaleFactor * topSwathViewChannelPixWidth / 2 + viewportStroke - crossHairCenter.Width / 2);
            Canvas.SetLeft(crossHairCenter, currentTrace * scaleFactor );
        }

        public void SetScrollFromOutside(double horizontalOffset) {

            TopSwathViewScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
        }

        public async Task DrawTopSwathAsync(int currentSample, double[] displayFilterMutliplier, int leftTarget)
        {
            // Runs the pixel computation off the UI thread; only the finished array is passed
            // back.
            var computedRadargramPixels  = await Task.Run(() =>
            {
                // Entries that are never written stay 0, which Gray8 shows as black; this covers
                // profiles without file paths and depths outside the sample range.
                byte[] displayDataArray = new byte[bufferWidth * swath.numberOfProfiles];

                int channelIndex = 0;
                foreach (RadarProfileTwo rp in swath.radarProfiles)
                {
                    if (rp.pathToHeaderFile != null &&
                        rp.pathToBinaryFile != null)
                    {

                        int zeroLevelValue = 0;
                        // The zero-level shift applies only with autoZeroLevel, so each channel is
                        // then sampled at the same depth below its own zero level.
                        if (rp.autoZeroLevel) zeroLevelValue = rp.zeroLevel;

                        for (int strip = 0; strip < bufferWidth; strip++)
                        {
                            // The data buffers are trace-major, with each trace taking
                            // numberofSamples consecutive entries, so this is where the trace
                            // begins.
                            int startIndexStrip = strip * swath.numberofSamples;

                            int sampleIndex = currentSample + zeroLevelValue;
                            if (sampleIndex >= 0 && sampleIndex < swath.numberofSamples)
                            {
                                int s = startIndexStrip + sampleIndex;
                                // Subtracts the average trace, applies the gain for this depth,
                                // divides by 256 and adds 128 so a zero difference shows mid-grey,
                                // then clamps to a byte. A difference of 512 with gain 2 gives
                                // 1024 / 256 + 128 = 132.
                                byte sampleValue =
                                    (byte)Math.Clamp(((rp.filteredGprDataBuffer1D[s] - rp.avgDataBuffer1D[s]) * rp.gainArray[sampleIndex] / 256 + 128), 0, 255);

                                // Row is the channel and column is the trace within the buffer.
                                displayDataArray[strip + bufferWidth * channelIndex] = sampleValue;
                            }

                        }
                    }
                    // Incremented for every profile, skipped ones included, so each row stays tied
                    // to its profile's position in the list.
                    channelIndex++;
                }
                return displayDataArray;

            });

            //update image color and size
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // WritePixels has to run on the dispatcher thread that owns the bitmap; the stride
                // is bufferWidth because Gray8 stores one byte per pixel.
                wbitmapTopSwathView.WritePixels(rectSwath, computedRadargramPixels, bufferWidth, 0);
            });

            // The buffer start, which also places the image and the cursor, changes only after
            // the pixels are written, so the old picture is not shown at the new offset.
            firstTraceInBuffer = leftTarget;
            Canvas.SetLeft(topSwathViewImage, leftTarget * scaleFactor);
        }
    }
}
