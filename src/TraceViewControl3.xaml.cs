using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ViewR
{
    /// <summary>
    /// Amplitude against sample of the clicked trace, or the mean of the traces of a rectangle,
    /// with a line at the chosen sample.
    /// </summary>
    public partial class TraceViewControl3 : UserControl
    {
        public event EventHandler CloseRequested;

        private ScottPlot.Plot plot = new ScottPlot.Plot();

        public TraceViewControl3()
        {
            InitializeComponent();
        }

        public void Init()
        {
            plot = new ScottPlot.Plot();
            plot.XLabel("Sample");
            plot.YLabel("Amplitude");
            SizeChanged += (s, e) => Render();
        }

        /// <summary>
        /// The data is aligned with the swath (shifted by the profile's sampleOffset), so the mark
        /// is too.
        /// </summary>
        public void PlotSingleTrace(int trace, int sampleBelowZeroLevel, double[] data, RadarProfileTwo profile)
        {
            int sample = sampleBelowZeroLevel + (profile.autoZeroLevel ? profile.zeroLevel : 0) + profile.sampleOffset;
            Plot("Trace " + trace, data, sample);
        }

        public void PlotAvarageTrace(int zVal, List<double[]> traces, RadarProfileTwo profile)
        {
            double[] mean = Enumerable.Range(0, traces[0].Length).Select(s => traces.Average(t => t[s])).ToArray();
            Plot("Mean of " + traces.Count + " traces", mean, zVal);
        }

        private void Plot(string title, double[] data, int markedSample)
        {
            TitleText.Text = title;
            plot.Clear();
            plot.Add.Signal(data);
            plot.Add.VerticalLine(markedSample);
            plot.Axes.AutoScale();
            Render();
        }

        private void Render()
        {
            PlotRenderer.Render(plot, PlotImage, ActualWidth, ActualHeight - TopBar.ActualHeight);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
