using Xunit;

namespace ViewR.Tests
{
    public class RadarProfileTwoTests
    {
        private const int Samples = 64;

        // A negative first break at sample 12, a weaker positive reflection at 20, and a DC of 500
        // that grows with the trace number.
        private static double Sample(int trace, int sample) =>
            500 + 10 * trace - 8000 * Math.Exp(-Math.Pow(sample - 12, 2) / 4) + 4000 * Math.Exp(-Math.Pow(sample - 20, 2) / 4);

        private static RadarProfileTwo WriteProfile(TestData data, int traces)
        {
            var profile = new RadarProfileTwo
            {
                pathToHeaderFile = data.WriteHeader("p_0001_0.iprh", ("SAMPLES", Samples), ("FREQUENCY", 6400), ("ANTENNA", 800), ("ZERO LEVEL", 10), ("SOIL VELOCITY", 110)),
                pathToBinaryFile = data.WriteBinary("p_0001_0.iprb", traces, Samples, Sample)
            };
            profile.ReadHeaderFile();
            return profile;
        }

        private static double Buffered(RadarProfileTwo profile, int column, int sample) => profile.filteredGprDataBuffer1D[column * Samples + sample];

        [Fact]
        public void InitPicksTheZeroLevelOnlyWhenAsked()
        {
            using var data = new TestData();
            var profile = WriteProfile(data, 8);

            profile.Init(8, 2, false);
            Assert.Equal(10, profile.zeroLevel);

            profile.Init(8, 2, true);
            Assert.Equal(12, profile.zeroLevel);
            Assert.Equal(10, profile.timeZeroSampleIndex);
            Assert.Equal(110, profile.soilVelocity);
        }

        [Fact]
        public void LoadDataToBufferAppliesTheSwitchedOnFiltersAndGain()
        {
            using var data = new TestData();
            var profile = WriteProfile(data, 8);
            profile.Init(8, 2, false);

            profile.LoadDataToBuffer(0, 8, false, new Filterparameters());
            Assert.Equal(Math.Round(Sample(3, 20)), Buffered(profile, 3, 20));
            Assert.All(profile.avgDataBuffer1D, v => Assert.Equal(0, v));
            Assert.All(profile.gainArray, g => Assert.Equal(1, g, 9));

            profile.LoadDataToBuffer(0, 8, true, new Filterparameters { dcEnabled = true, linearGain = 100, contrast = -50 });
            Assert.Equal(0, Enumerable.Range(0, Samples).Average(s => Buffered(profile, 3, s)), 6);
            // Above the zero level only the contrast applies; below it the gain grows with depth.
            Assert.Equal(profile.gainArray[0], profile.gainArray[9]);
            Assert.True(profile.gainArray[0] < 1);
            Assert.True(profile.gainArray[40] > profile.gainArray[20] && profile.gainArray[20] > profile.gainArray[0]);

            profile.LoadDataToBuffer(0, 8, true, new Filterparameters { backgroundRemovalEnabled = true, autoGain = true });
            // With a background width of 2 the running mean of column 3 covers columns 2 and 3.
            Assert.Equal(Enumerable.Range(2, 2).Average(t => Math.Round(Sample(t, 20))), profile.avgDataBuffer1D[3 * Samples + 20], 6);
            Assert.All(profile.gainArray, g => Assert.True(g > 0));
        }

        [Fact]
        public void ScrollingReusesTheTracesTheBufferHolds()
        {
            using var data = new TestData();
            var profile = WriteProfile(data, 12);
            profile.Init(8, 2, false);
            profile.LoadDataToBuffer(0, 8, false, new Filterparameters());

            // Traces 4..7 are changed on disk; a scroll to 4..12 keeps them from the buffer and
            // reads only 8..11.
            data.WriteBinary("p_0001_0.iprb", 12, Samples, (t, s) => t < 8 ? 0 : Sample(t, s));
            profile.LoadDataToBuffer(4, 12, false, new Filterparameters());
            Assert.Equal(Math.Round(Sample(4, 20)), Buffered(profile, 0, 20));
            Assert.Equal(Math.Round(Sample(11, 20)), Buffered(profile, 7, 20));

            profile.LoadDataToBuffer(4, 12, true, new Filterparameters());
            Assert.Equal(0, Buffered(profile, 0, 20));

            // Back toward earlier traces with background removal: an overlap narrower than the
            // background width is read again with the rest.
            data.WriteBinary("p_0001_0.iprb", 12, Samples, Sample);
            profile.Init(8, 4, false);
            var background = new Filterparameters { backgroundRemovalEnabled = true };
            profile.LoadDataToBuffer(6, 14, true, background);
            profile.LoadDataToBuffer(0, 8, false, background);
            Assert.Equal(Math.Round(Sample(0, 20)), Buffered(profile, 0, 20));
        }
    }
}
