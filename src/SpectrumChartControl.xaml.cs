/*
 * Draws the amplitude spectrum from RadarDataFunctions.CalculateAmplitudeSpectrum into a ScottPlot
 * plot held for the control's lifetime. The plot is rendered as a PNG into PlotImage whenever the
 * data or the control's size changes. A single trace takes the same path as a list of traces.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ViewR
{
    /// <summary>
    /// Amplitude spectrum (dB against MHz) of one trace or the mean of several.
    /// </summary>
    public partial class SpectrumChartControl : UserControl
    {
        public event EventHandler CloseRequested;

        private readonly ScottPlot.Plot plot = new ScottPlot.Plot();

        public SpectrumChartControl()
        {
            InitializeComponent();
            plot.XLabel("Frequency [MHz]");
            plot.YLabel("Amplitude [dB]");
            // Re-rendering on resize keeps the image at the control's pixel size.
            SizeChanged += (s, e) => Render();
        }

        /// <summary>
        /// Set while a rectangle for the spectrum is to be drawn on the radargram.
        /// </summary>
        public bool IsRectangleSelected
        {
            get { return RectangleToggle.IsChecked == true; }
            set { RectangleToggle.IsChecked = value; }
        }

        public void PlotSpectrum(double[] data, double samplingFrequency, int start, int count)
        {
            PlotMultipleSpectrum(new List<double[]> { data }, samplingFrequency, start, count);
        }

        public void PlotMultipleSpectrum(List<double[]> traces, double samplingFrequency, int start, int count)
        {
            var (frequencies, amplitudes) = RadarDataFunctions.CalculateAmplitudeSpectrum(traces, samplingFrequency, start, count);
            // The previous spectrum is cleared first, so only one curve is shown at a time.
            plot.Clear();
            plot.Add.Scatter(frequencies, amplitudes);
            plot.Axes.AutoScale();
            Render();
        }

        public void ClearPlot()
        {
            plot.Clear();
            Render();
        }

        private void Render()
        {
            // The top bar's height is taken off so the image fills only the area below it;
            // PlotRenderer draws nothing when either side is under 10 pixels.
            PlotRenderer.Render(plot, PlotImage, ActualWidth, ActualHeight - TopBar.ActualHeight);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
