/*
 * Checks that ReadHeaderFile takes samples, frequency and zero level from the header but the trace
 * count from the binary file's length, not from LAST TRACE.
 */
using Xunit;

namespace ViewR.Tests
{
    public class ProfileDataTests
    {
        [Fact]
        public void ReadHeaderFileTakesTheTraceCountFromTheBinarySize()
        {
            using var data = new TestData();
            var profile = new ProfileData
            {
                pathToHeaderFile = data.WriteHeader("p.iprh", ("SAMPLES", 16), ("LAST TRACE", 99), ("FREQUENCY", 1000.5), ("ZERO LEVEL", 4)),
                pathToBinaryFile = data.WriteBinary("p.iprb", 7, 16, (t, s) => t)
            };
            // Half a trace more at the end is dropped.
            File.AppendAllText(profile.pathToBinaryFile, new string('x', 16));

            // 7 traces of 16 two-byte samples make 224 bytes, or 240 with the extra 16; 240 / 32
            // is 7.5, kept as 7.
            profile.ReadHeaderFile();

            Assert.Equal(7, profile.numberOfTraces);
            Assert.Equal(16, profile.numberOfSamples);
            Assert.Equal(1000.5, profile.SamplingFrequency);
            Assert.Equal(4, profile.zeroLevel);
        }
    }
}
