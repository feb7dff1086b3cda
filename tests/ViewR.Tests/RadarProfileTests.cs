using Xunit;

namespace ViewR.Tests
{
    public class RadarProfileTests
    {
        [Fact]
        public void ReadAndFilterRemoveDcBackgroundAndWow()
        {
            using var data = new TestData();
            var profileData = new ProfileData
            {
                pathToHeaderFile = data.WriteHeader("p.iprh", ("SAMPLES", 64)),
                // A DC of 1000 and a slow wow under a fast oscillation that alternates in sign.
                pathToBinaryFile = data.WriteBinary("p.iprb", 30, 64, (t, s) => 1000 + 300 * Math.Sin(s / 20.0) + (s % 2 == 0 ? 100 : -100))
            };
            profileData.ReadHeaderFile();
            var profile = new RadarProfile(profileData);

            Assert.True(profile.Read());
            Assert.Equal(1100, profile.Radargram[5, 0]);

            Assert.True(profile.Filter(false, true, false, false, false));
            double[] trace = Enumerable.Range(0, 64).Select(s => (double)profile.Radargram[5, s]).ToArray();
            Assert.InRange(trace.Skip(16).Take(32).Average(), -30, 30);
            Assert.InRange(trace[32] - trace[33], 190, 210);

            Assert.True(profile.Filter(true, false, true, false, false));
            // Equal traces leave nothing once the background is removed.
            Assert.All(profile.MeanAmplitude, a => Assert.InRange(a, 0, 1e-3));

            // On a ramp the sliding DC filter takes away the mean of the 41 samples around each
            // sample, which is the sample itself.
            profileData.pathToBinaryFile = data.WriteBinary("ramp.iprb", 30, 64, (t, s) => 10 * s);
            Assert.True(profile.Read());
            Assert.True(profile.Filter(false, false, false, true, false));
            Assert.Equal(0, profile.Radargram[5, 30], 3);
        }
    }
}
