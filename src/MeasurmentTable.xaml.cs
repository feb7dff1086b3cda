/*
 * Shows statistics for a selected span of trace samples in a table control: the start and end
 * sample indices, the first and last values, the time span and its inverse, the peak-to-peak
 * amplitude, the spread and the RMS.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace ViewR
{
    /// <summary>
    /// Interaction logic for MeasurmentTable.xaml
    /// </summary>
    public partial class MeasurmentTable : UserControl
    {
        /// <summary>
        /// Treated as samples per microsecond, so dividing a sample difference by it gives
        /// microseconds.
        /// </summary>
        private readonly double _samplingFrequency_MHz;
        public MeasurmentTable(double samplingFrequency)
        {
            InitializeComponent();
            _samplingFrequency_MHz = samplingFrequency;
        }

        public void UpdateData(double[] subTrace, double minIndex, double maxIndex)
        {
            var formatString = "F0";
            Sample1.Content = minIndex.ToString(formatString);
            Sample2.Content = maxIndex.ToString(formatString);

            // First and Last throw on an empty subTrace, so callers must pass at least one value.
            V1.Content = subTrace.First().ToString(formatString);
            V2.Content = subTrace.Last().ToString(formatString);

            // Example: indices 100 and 300 at 1000 give 0.2, which is shown as 200 ns with an
            // inverse of 5 MHz; equal indices make this 0 and the inverse infinite.
            var diffIndex = (maxIndex - minIndex) / _samplingFrequency_MHz;

            deltaT.Content = (1000 * diffIndex).ToString("0.###", CultureInfo.InvariantCulture) + " ns";
            invDeltaT.Content = (1 / diffIndex).ToString(formatString) + " MHz";

            VppMax.Content = (subTrace.Max() - subTrace.Min()).ToString(formatString);

            var variance = ComputeVariance(subTrace);
            Variance.Content = variance.ToString("#.#", CultureInfo.InvariantCulture);

            RMS.Content = RadarDataFunctions.CalculateRMS(subTrace).ToString("#.##", CultureInfo.InvariantCulture);
        }

        private static double ComputeVariance(double[] data)
        {
            // Calculate the mean
            double mean = 0.0;
            for (int i = 0; i < data.Length; i++)
            {
                mean += data[i];
            }
            mean /= data.Length;

            // Calculate the variance
            double variance = 0.0;
            for (int i = 0; i < data.Length; i++)
            {
                variance += (data[i] - mean) * (data[i] - mean);
            }
            // Returns the square root of the mean squared deviation, dividing by n rather than
            // n-1; for {1, 3} the mean is 2 and the result is 1.
            return Math.Sqrt(variance / data.Length);
        }
    }
}
