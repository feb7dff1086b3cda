using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace ViewR {
    public partial class RadargramControl : System.Windows.Controls.UserControl {
        public event EventHandler<ScrollChangedEventArgs>? ScrollChanged;
        public event EventHandler<(double scale, double horizontalOffset, double verticalOffset)>? ZoomChanged;
        private WriteableBitmap wbitmap;

        private Image radarGramImage;

        private int firstTraceInBuffer = -1;
        private int lastTraceInBuffer = -1;

        private int bufferWidth;
        private int bufferHeight;

        private int numberOfSamples = 512;
        private int numberOfTraces = 512;
        private int screenWidth;
        private int bkgWidth;

        private int maskLength = 41;
        private int headAndTailLenght = 20;

        private double[] gausArray;
        private double gausArraySum;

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
        private double scaleFactor = 1;

        private ScrollHandler scrollhandler;

        private float topSwathViewChannelPixWidth;

        private DispatcherTimer dispatcherTimer;

        private string profileFilePath;
        public RadarProfileTwo radarProfile;

        public RadargramControl() {

            InitializeComponent();
            scrollhandler = new ScrollHandler(RadargramScrollViewer);
            RadargramScrollViewer.ScrollChanged += MyScrollViewer_ScrollChanged;
            RadargramScrollViewer.PreviewMouseWheel += ScrollViewer_MouseWheel;
        }

        private void ScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl+wheel zooms by 1.1 per notch, clamped to 1–10. The offset is set so the point
            // under the cursor stays still.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) {
                var mousePositionOnScrollViewer = e.GetPosition(RadargramScrollViewer);
                var mousePositionOnCanvas = e.GetPosition(RadargramCanvasTwo);

                double zoomFactor = scaleFactor;
                scaleFactor *= e.Delta > 0 ? 1.1 : 1 / 1.1;
                scaleFactor = Math.Max(1, Math.Min(10, scaleFactor));
                double scaleChange = scaleFactor / zoomFactor;

                double newOffsetX = mousePositionOnCanvas.X * scaleChange - mousePositionOnScrollViewer.X;
                double newOffsetY = mousePositionOnCanvas.Y * scaleChange - mousePositionOnScrollViewer.Y;

                SetZoom(scaleFactor, newOffsetX, newOffsetY);

                ZoomChanged?.Invoke(this, (scaleFactor, newOffsetX, newOffsetY));
                e.Handled = true;
            }
        }


        /// <summary>
        /// The image covers only a buffer of traces, so it is placed at its first trace times the
        /// scale.
        /// </summary>
        public void SetImageOffset(int ftb)
        {
            firstTraceInBuffer = ftb;
            Canvas.SetLeft(radarGramImage, firstTraceInBuffer * scaleFactor);
            Canvas.SetTop(radarGramImage, 0);
        }

        public void SetZoom(double newScalefactor, double newHorizontalOffset, double newVerticalOffset)
        {
            scaleFactor = newScalefactor;

            RadargramCanvasTwo.Height = numberOfSamples * (double)newScalefactor;
            RadargramCanvasTwo.Width = numberOfTraces * (double)newScalefactor;

            Canvas.SetLeft(radarGramImage, firstTraceInBuffer * (double)newScalefactor);
            Canvas.SetTop(radarGramImage, 0);

            radarGramImage.RenderTransform = new ScaleTransform((double)newScalefactor, (double)newScalefactor);

            RadargramScrollViewer.ScrollToHorizontalOffset(newHorizontalOffset);
            RadargramScrollViewer.ScrollToVerticalOffset(newVerticalOffset);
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
            ScrollChanged?.Invoke(this, e);
        }

        public void SetScroll(double horizontalOffset, double verticalOffset)
        {
            RadargramScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
            RadargramScrollViewer.ScrollToVerticalOffset(verticalOffset);
        }

        public void InitRadargram(RadarProfileTwo radarProfile, int numberOfProfiles, int numberOfTraces, int numberOfSamples)
        {            
            RadargramScrollViewer.ScrollToLeftEnd();
            RadargramScrollViewer.ScrollToTop();
            
            RadargramCanvasTwo.Children.Clear();

            this.radarProfile = radarProfile;

            this.numberOfSamples = numberOfSamples;
            this.numberOfTraces = numberOfTraces;
            // The buffer is limited to the screen width plus two background widths plus the active
            // width, which is 4048 traces at most. It is capped by the number of traces and is
            // always at least 1.
            this.screenWidth = 2048;
            this.bkgWidth = 400;

            int activeWidth = bkgWidth * 2;
            bufferWidth = Math.Min(numberOfTraces, screenWidth + bkgWidth * 2 + activeWidth);
            bufferWidth = Math.Max(bufferWidth, 1);
            bufferHeight = numberOfSamples;

            rect = new Int32Rect(0, 0, bufferWidth, numberOfSamples);
            rectSwath = new Int32Rect(0, 0, bufferWidth, numberOfProfiles);
            rectSideSwath = new Int32Rect(0, 0, numberOfProfiles, numberOfSamples);

            // This is a linear gain that starts at 1 and rises by 1 every 10 samples.
            gainArray = new double[numberOfSamples];

            for (int i = 0; i < numberOfSamples; i++) {
                gainArray[i] = 1 + (i / 10);
            }

            RadargramCanvasTwo.Height = numberOfSamples * (double)scaleFactor;
            RadargramCanvasTwo.Width = numberOfTraces * (double)scaleFactor;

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
        }

        /// <summary>
        /// Computes the pixels on a worker thread, then writes them and moves the image on the UI
        /// thread.
        /// </summary>
        public async Task DrawRadargramAsync(int leftTarget)
        {
            byte[] computedRadargramPixels = await Task.Run(() => {
                byte[] result = new byte[bufferWidth * numberOfSamples];

                for (int w = 0; w < bufferWidth; w++) {
                    // The source buffers are trace-major with numberOfSamples values per trace,
                    // while the bitmap is row-major Gray8, so the index is transposed.
                    int c = w * numberOfSamples;
                    bool bkg = (w == bkgWidth);

                    for (int h = 0; h < numberOfSamples; h++) {
                        var index = c + h;

                        // The averaged trace is subtracted and gain and contrast are applied. The
                        // value is divided by 256 and centred on 128 so that zero shows as
                        // mid-gray, then clamped to a byte.
                        byte value = (byte) Math.Clamp(((radarProfile.filteredGprDataBuffer1D[index] - radarProfile.avgDataBuffer1D[index]) * gainArray[h] * contrastMultiplier) / 256 + 128, 0, 255);

                        // The column at bkgWidth is drawn black.
                        if (bkg) {
                            value = 0;
                        }

                        result[w + bufferWidth * h] = value;
                    }
                }

                return result;
            });

            await Application.Current.Dispatcher.InvokeAsync(() => {
                wbitmap.WritePixels(rect, computedRadargramPixels, bufferWidth, 0);
                Canvas.SetLeft(radarGramImage, leftTarget * scaleFactor);
            });

            firstTraceInBuffer = leftTarget;
        }
    }
}
