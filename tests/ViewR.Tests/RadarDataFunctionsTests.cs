using ViewR.MapVisualisation;
using Xunit;

namespace ViewR.Tests
{
    public class RadarDataFunctionsTests
    {
        [Fact]
        public void DepthAndTimeConversionsRoundTrip()
        {
            // 1 m at 100 m/µs with 0.2 m separation, sampled at 6400 MHz.
            int sample = RadarDataFunctions.CalculateSampleFromDepth(1.0, 0.2, 100, 6400) + 30;
            double depth = RadarDataFunctions.CalculateDepthFromSample(sample, 30, 0.2, 100, 6400);
            double oneSample = 100 / 6400.0 / 2;
            Assert.InRange(depth, 1.0, 1.0 + oneSample);
            Assert.True(RadarDataFunctions.CalculateDepthFromSample(20, 30, 0.2, 100, 6400) < 0);

            Assert.Equal(64, RadarDataFunctions.CalculateSampleFromTime(10, 6400));
            Assert.Equal(10, RadarDataFunctions.CalculateTimeFromSample(64, 6400), 9);
        }

        [Fact]
        public void SpectrumOfASinePeaksAtItsFrequency()
        {
            // 100 MHz sampled at 1000 MHz; the span from sample 10 runs past the end and is
            // clipped to 100 samples, 10 MHz a bin.
            double[] sine = Enumerable.Range(0, 110).Select(i => Math.Sin(2 * Math.PI * 100 * i / 1000.0)).ToArray();
            double[] silent = new double[110];

            var (frequencies, amplitudes) = RadarDataFunctions.CalculateAmplitudeSpectrum(new List<double[]> { sine, silent }, 1000, 10, 500);

            Assert.Equal(51, frequencies.Length);
            int peak = Array.IndexOf(amplitudes, amplitudes.Max());
            Assert.Equal(100, frequencies[peak], 9);
            // The mean of the sine and a silent trace is half the sine's 50: 20 log10(25).
            Assert.Equal(20 * Math.Log10(25), amplitudes[peak], 6);

            // A click in rectangle mode selects no traces, a flat rectangle no samples.
            Assert.Empty(RadarDataFunctions.CalculateAmplitudeSpectrum(new List<double[]>(), 1000, 10, 0).amplitudes);
            Assert.Empty(RadarDataFunctions.CalculateAmplitudeSpectrum(new List<double[]> { sine }, 1000, 10, 0).frequencies);
        }

        [Fact]
        public void UtmConversionHitsKnownPointsAndRoundTrips()
        {
            double northing = 0, easting = 0, lat = 0, lon = 0;
            string zone = "";

            GeoConvertor.LLtoUTM(23, 0, 0, ref northing, ref easting, ref zone);
            Assert.Equal("31N", zone);
            Assert.Equal(166021.443, easting, 2);
            Assert.Equal(0, northing, 3);

            foreach (var (pointLat, pointLon) in new[] { (59.3293, 18.0686), (-33.8688, 151.2093) })
            {
                GeoConvertor.LLtoUTM(23, pointLat, pointLon, ref northing, ref easting, ref zone);
                GeoConvertor.UTMtoLL(23, northing, easting, zone, ref lat, ref lon);
                Assert.Equal(pointLat, lat, 7);
                Assert.Equal(pointLon, lon, 7);
            }
            Assert.Equal("56H", zone);
        }
    }
}
