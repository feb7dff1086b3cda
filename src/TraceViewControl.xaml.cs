using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ViewR
{
    /// <summary>
    /// Amplitude against two-way time of the current trace in the radargram window, with a line
    /// at the depth slice. A click moves the slice there.
    /// </summary>
    public partial class TraceViewControl : UserControl
    {
        /// <summary>
        /// The new slice, in the rows of the owner's radargram.
        /// </summary>
        public event Action<int> SetSliceCallback;

        private readonly double samplingFrequency;
        private readonly RadargramWindow owner;
        private readonly ScottPlot.Plot plot = new ScottPlot.Plot();
        private double[] trace = Array.Empty<double>();
        private int sliceIndex;

        public TraceViewControl(double samplingFrequency, RadargramWindow owner)
        {
            InitializeComponent();
            this.samplingFrequency = samplingFrequency;
            this.owner = owner;
            plot.XLabel("Time [ns]");
            plot.YLabel("Amplitude");
            SizeChanged += (s, e) => Draw();
        }

        /// <summary>
        /// The zero level of the trace, in samples from its top.
        /// </summary>
        public int ZeroLevel { get; set; }

        /// <summary>
        /// The slice in samples below the zero level.
        /// </summary>
        public int SliceIndex
        {
            get { return sliceIndex; }
            set
            {
                sliceIndex = value;
                Draw();
            }
        }

        public void SetTrace(double[] trace)
        {
            this.trace = trace;
            Draw();
        }

        private double NanosecondsPerSample => 1000 / samplingFrequency;

        private void Draw()
        {
            plot.Clear();
            if (trace.Length > 0)
            {
                plot.Add.Signal(trace, NanosecondsPerSample);
                plot.Add.VerticalLine((sliceIndex + ZeroLevel) * NanosecondsPerSample);
                plot.Axes.AutoScale();
            }
            PlotRenderer.Render(plot, PlotImage, ActualWidth, ActualHeight);
        }

        private void PlotImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(PlotImage);
            int sample = (int)Math.Round(plot.GetCoordinates((float)position.X, (float)position.Y).X / NanosecondsPerSample);
            sample = Math.Clamp(sample, 0, Math.Max(trace.Length - 1, 0));

            // The radargram counts rows from the zero level when it shows auto zero level.
            SetSliceCallback?.Invoke(owner.autoZeroLevel ? sample - ZeroLevel : sample);
        }
    }
}
