/*
 * Builds survey folders with TestData and opens them through Project, checking which swaths are
 * kept, their channel offsets and markers, and the position given to each trace. The first test
 * uses .ord and .cor files. The theory covers .cor with channel names that have no A prefix, and
 * .rad/.rd3 files with .cfb and .tsp. The last test matches GPGGA fixes to trace time stamps from
 * a .time file.
 */
using System.Globalization;
using Xunit;

namespace ViewR.Tests
{
    /// <summary>
    /// Opens written survey folders through Project, as the radargram view does.
    /// </summary>
    public class SurveyTests
    {
        /// <summary>
        /// The .cor, .tsp and .time files put their last entry at trace 20, so positions span every
        /// trace.
        /// </summary>
        private const int Traces = 20, Samples = 64;

        /// <summary>
        /// channels and positioning become the header's CHANNELS and POSITIONING SYSTEM values.
        /// </summary>
        private static void WriteChannel(TestData data, string name, string headerExtension, string binaryExtension, int channels, int positioning)
        {
            data.WriteChannel(name, headerExtension, binaryExtension, channels, positioning, Traces, Samples);
        }

        // Two fixes 19 s apart on the central meridian of zone 34, the second 0.0001 degrees (about 11.1 m) further north.
        private static void WriteCor(TestData data, string swath)
        {
            // Each line holds a trace number, date, time with milliseconds, latitude and longitude
            // with hemisphere letters, a height in M and a final status field.
            File.WriteAllLines(data.Path(swath + ".cor"), new[]
            {
                "1\t2024-05-02\t12:00:00:000\t59.000000000\tN\t21.000000000\tE\t10.000\tM\t4",
                "20\t2024-05-02\t12:00:19:000\t59.000100000\tN\t21.000000000\tE\t10.000\tM\t4"
            });
        }

        [Fact]
        public void NormalFormatWithOrdAndCorGivesOffsetsAndAPositionPerTrace()
        {
            using var data = new TestData();
            for (int channel = 1; channel <= 3; channel++)
            {
                WriteChannel(data, $"SURVEY_0001_A{channel:00}", ".iprh", ".iprb", 3, 2);
                WriteChannel(data, $"SURVEY_0002_A{channel:00}", ".iprh", ".iprb", 3, 2);
            }
            // Offsets -0.1, 0 and 0.1 m, which the asserts read back as a 0.1 m separation and a
            // 0.3 m coverage width.
            File.WriteAllLines(data.Path("SURVEY_0001.ord"), new[] { "0 -0.100000 0.000000 1", "1 0.000000 0.000000 1", "2 0.100000 0.000000 1" });
            File.WriteAllLines(data.Path("SURVEY_0002.ord"), new[] { "0 -0.100000 0.000000 1", "1 0.000000 0.000000 1", "2 0.100000 0.000000 1" });
            WriteCor(data, "SURVEY_0001");
            // Only the first two fields appear in the asserted marker, (5, 12).
            File.WriteAllText(data.Path("SURVEY_0001.mrk"), "5\t12\t100\n");

            // Opening a channel of swath 0002 still yields swath 0001 at index 0, since only that
            // swath has a position file.
            var project = new Project(data.Path("SURVEY_0002_A02.iprb"));

            // SURVEY_0002 has no position file and is dropped.
            var swath = Assert.Single(project.swathList);
            Assert.Equal(0, project.selectedSwathIndex);
            Assert.Equal("SURVEY", project.projectName);
            Assert.True(project.isArray);
            Assert.Equal(1, swath.swathId);
            Assert.Equal(new[] { "01", "02", "03" }, swath.radarProfiles.Select(p => p.profileNumberName));
            Assert.All(swath.radarProfiles, p => Assert.True(File.Exists(p.pathToBinaryFile)));
            Assert.Equal(3, swath.binaryFilePaths.Count);
            Assert.Equal(Traces, swath.numberOfTraces);
            Assert.Equal(0.1, swath.channelSeperation, 9);
            Assert.Equal(0.3, swath.CoverageWidth, 9);
            Assert.Equal((5, 12), Assert.Single(swath.markerList));

            Assert.True(swath.corFileIsLoaded);
            Assert.True(swath.hasValidPositioningData);
            // The .cor file fixes only traces 1 and 20; the rest are interpolated.
            Assert.Equal(Enumerable.Range(1, Traces), swath.linearInterpolatedPosData.Select(p => p.traceNumber));
            PosData first = swath.linearInterpolatedPosData[0], middle = swath.linearInterpolatedPosData[9], last = swath.linearInterpolatedPosData[^1];
            // Traces 10 and 11 sit symmetrically around 10.5, the midpoint of traces 1 and 20, so
            // on a straight-line interpolation their mean equals the mean of the ends.
            Assert.Equal((first.UtmX + last.UtmX) / 2, (middle.UtmX + swath.linearInterpolatedPosData[10].UtmX) / 2, 6);
            // About 11.13 m in 19 s is roughly 0.586 m/s, checked to two decimals.
            Assert.Equal(11.13 / 19, middle.gpsSpeed, 2);
            // Heading north, the channel 0.1 m to the right lies 0.1 m further east.
            Assert.Equal(0, middle.angleDegrees, 1);
            Assert.Equal(middle.UtmY + 0.1, middle.UtmYShifted[2], 3);
            // Heading north, the last trace has the largest UtmX, which follows the northing.
            Assert.Equal(last.UtmX, swath.MaxUtmX, 3);

            // Longitude 21 degrees E falls in zone 34 (18 to 24 degrees E), and latitude 59
            // degrees N in band V (56 to 64 degrees N).
            project.calculateBounds();
            Assert.Equal("34V", project.utmZoneForProject);

            // Without any position file no swath is kept, and the project is empty.
            File.Delete(data.Path("SURVEY_0001.cor"));
            // Deleting the .cor file leaves swath 0001 without a position file as well.
            Assert.Empty(new Project(data.Path("SURVEY_0002_A02.iprb")).swathList);
        }

        [Theory]
        [InlineData("mono")]
        [InlineData("mira")]
        public void OtherFormatsLoadTheirChannelsAndPositions(string format)
        {
            using var data = new TestData();
            string opened;
            if (format == "mono")
            {
                // Two channels, _0 and _1, with no A prefix and CHANNELS 2, which should make the
                // project dual channel.
                for (int channel = 0; channel <= 1; channel++)
                {
                    WriteChannel(data, $"SURVEY_0001_{channel}", ".iprh", ".iprb", 2, 2);
                }
                WriteCor(data, "SURVEY_0001");
                opened = "SURVEY_0001_1.iprb";
            }
            else
            {
                // Three channels, A000 to A002, with .rad headers, .rd3 binaries and POSITIONING
                // SYSTEM 1.
                for (int channel = 0; channel <= 2; channel++)
                {
                    WriteChannel(data, $"SURVEY_007_A{channel:000}", ".rad", ".rd3", 3, 1);
                }
                File.WriteAllLines(data.Path("SURVEY_007.cfb"), new[] { "0 0.1 -0.100 0.000 1", "1 0.1 0.000 0.000 1", "2 0.1 0.100 0.000 1" });
                // The lines starting with $ precede the column header, which is expected back
                // unchanged as tspHeader; the two fixes run north from 1000 to 1019 over traces 1
                // to 20.
                File.WriteAllLines(data.Path("SURVEY_007.tsp"), new[]
                {
                    "$VERSION:2", "$DATE:2024-05-02", "$Time:12:00:00", "$TS Position:1000 2000 10", "Trace\tEast\tNorth\tHeight\tTime\tStatus",
                    "1\t2000.000000\t1000.000000\t10.000\t12:00:00:000\t4",
                    "20\t2000.000000\t1019.000000\t10.000\t12:00:19:000\t4"
                });
                opened = "SURVEY_007_A001.rd3";
            }

            var project = new Project(data.Path(opened));

            var swath = Assert.Single(project.swathList);
            Assert.Equal(format == "mono", project.isDualChannel);
            Assert.Equal(format == "mono" ? 2 : 3, swath.radarProfiles.Count(p => p.pathToBinaryFile != null));
            Assert.Equal(Traces, swath.linearInterpolatedPosData.Count);
            if (format == "mira")
            {
                Assert.Equal(0.1, swath.channelSeperation, 9);
                Assert.Equal("Trace\tEast\tNorth\tHeight\tTime\tStatus", swath.tspHeader);
                // 19 m north in 19 s
                Assert.Equal(1.0, swath.linearInterpolatedPosData[5].gpsSpeed, 6);
                // Index 5 is trace 6, five traces of 1 m north past 1000, so 1005 shows that UtmX
                // carries the North column.
                Assert.Equal(1005.0, swath.linearInterpolatedPosData[5].UtmX, 6);
            }
        }

        [Fact]
        public void GpsPositionsArePlacedOnTheTraceWithTheClosestTimeStamp()
        {
            using var data = new TestData();
            WriteChannel(data, "SURVEY_0003_0", ".iprh", ".iprb", 1, 2);
            // Time stamps for traces 1, 10 and 20 at 0, 9 and 19 s past noon.
            File.WriteAllLines(data.Path("SURVEY_0003.time"), new[] { "1\t2024-05-02\t12:00:00:000", "10\t2024-05-02\t12:00:09:000", "20\t2024-05-02\t12:00:19:000" });
            // In GPGGA the latitude is degrees and minutes: 5900.0060 is 59 degrees plus 0.006
            // minutes, 59.0001; the fix qualities 4 and 5 become the status.
            File.WriteAllLines(data.Path("SURVEY_0003.gps"), new[]
            {
                "$GPGGA,120000.00,5900.0000,N,01800.0000,E,4,12,0.8,10.0,M,25.0,M,,*00",
                "$GPGGA,120008.80,5900.0060,N,01800.0000,E,5,12,0.8,10.0,M,25.0,M,,*00"
            });

            var project = new Project(data.Path("SURVEY_0003_0.iprb"));

            var swath = Assert.Single(project.swathList);
            Assert.True(swath.gpsFileIsLoaded);
            // The fix at 12:00:00 lands on trace 1, and the one at 12:00:08.80 on trace 10, whose
            // stamp at 12:00:09 is the closest.
            Assert.Equal(new[] { 1, 10 }, swath.rawPosDataList.Select(p => p.traceNumber));
            // 8.8 s minus the 9.0 s stamp of trace 10 gives -0.2 s.
            Assert.Equal(-0.2, swath.rawPosDataList[1].timeDiffFromClosestTmeStampInTimeFile, 6);
            Assert.Equal(59.0001, swath.rawPosDataList[1].lat, 9);
            Assert.Equal(5, swath.rawPosDataList[1].status);
        }
    }
}
