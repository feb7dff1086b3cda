/*
 * Tests the parts of the survey map that need no window: combining channel files for export,
 * placing CSV GPS fixes on traces, reading back cor lines with negative coordinates, the status
 * and angle position filters, and cancelling interaction modes. Each file-based test writes its
 * inputs into a TestData folder, opens it through Project, and checks what comes out. The `using`
 * declarations dispose that folder when each test ends.
 */
using System.Globalization;
using Xunit;

namespace ViewR.Tests
{
    /// <summary>
    /// The parts of the survey map that run without a window.
    /// </summary>
    public class TopViewTests
    {
        [Fact]
        public void CondorExportCombinesTheChannelsTraceByTraceUnderOneHeader()
        {
            using var data = new TestData();
            data.WriteChannel("SURVEY_001_A01", ".iprh", ".iprb", 2, 0, 5, 4);
            data.WriteChannel("SURVEY_001_A02", ".iprh", ".iprb", 2, 0, 6, 4);
            File.WriteAllLines(data.Path("SURVEY_001.ord"), new[] { "0 0.000000 0.000000 1", "1 0.100000 0.000000 1" });
            var swaths = new Project(data.Path("SURVEY_001_A01.iprb")).swathList.ToList();
            var definitions = new ObjectFeatureDefinitions();
            definitions.AddDefinitionForMarker(16);

            // The single (1, 3, 12) tuple passed here is the one expected back in
            // SurfaceFeatures.mrk below.
            CondorExport.CombineFilesForProject(data.Folder, swaths, null, null, new List<(int, int, int)> { (1, 3, 12) }, definitions);

            string export = Path.Combine(data.Folder, "CondorExport");
            // The shorter channel sets the length: 5 traces of 2 channels of 4 16-bit samples.
            short[] combined = ReadShorts(Path.Combine(export, "SURVEY_001.iprb"));
            Assert.Equal(5 * 2 * 4, combined.Length);
            // Each trace holds 2 channels × 4 shorts = 8 values, so skipping 16 starts at the
            // third trace. The same four values sit in both channel slots, one channel after the
            // other within the trace.
            Assert.Equal(new short[] { 200, 201, 202, 203, 200, 201, 202, 203 }, combined.Skip(2 * 2 * 4).Take(8));
            string[] header = File.ReadAllLines(Path.Combine(export, "SURVEY_001.iprh"));
            Assert.Contains("CHANNELS: 2", header);
            Assert.Contains("LAST TRACE: 5", header);
            Assert.DoesNotContain(header, line => line.StartsWith("CH_X_OFFSET"));
            // Only the single marker-16 definition added above is expected, after the version
            // line.
            Assert.Equal(new[] { "VERSION:1", "1\t1\tMarker\tFF1493\t4d\t16\t0" }, File.ReadAllLines(Path.Combine(export, "ObjectFeatureDefinitions.cnf")));
            Assert.Equal(new[] { "1\t3\t12\t100" }, File.ReadAllLines(Path.Combine(export, "SurfaceFeatures.mrk")));
        }

        private static short[] ReadShorts(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // An odd trailing byte is dropped by the integer halving, and BitConverter reads the
            // bytes in the machine's byte order.
            return Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, 2 * i)).ToArray();
        }

        [Fact]
        public void ImportedCsvPositionsArePlacedOnTracesThroughTheTimeFile()
        {
            using var data = new TestData();
            data.WriteChannel("SURVEY_0002_0", ".iprh", ".iprb", 1, 2, 20, 16);
            // The time file stamps trace 1 at 12:00:00 and trace 20 at 12:00:19.
            File.WriteAllLines(data.Path("SURVEY_0002.time"), new[] { "1\t2024-05-02\t12:00:00:000", "20\t2024-05-02\t12:00:19:000" });
            File.WriteAllLines(data.Path("SURVEY_0002.cor"), new[] { "1\t2024-05-02\t12:00:00:000\t59.000000000\tN\t21.000000000\tE\t10.000\tM\t4" });
            File.WriteAllLines(data.Path("gps.csv"), new[]
            {
                "Time;Latitude;Longitude;Height",
                "2024-05-02 11:59:00.000;58.9;21.0;9.0",
                "2024-05-02 12:00:02.000;59.0001;21.0;9.5",
                "2024-05-02 12:00:18.000;59.0002;21.0;9.5"
            });
            var swath = new Project(data.Path("SURVEY_0002_0.iprb")).swathList.Single();

            List<PosData> imported = TopViewFunctions.ReadGpsPositionsFromCsv(data.Path("gps.csv"));
            Assert.True(swath.LoadImportedPositions(imported));

            // The fix before the swath's time stamps is left out; the others go to the nearer stamp.
            Assert.Equal(new[] { 1, 20 }, swath.rawPosDataList.Select(p => p.traceNumber));
            // The 12:00:02 fix is 2 s from trace 1 and 17 s from trace 20, so it lands on trace 1.
            // The 12:00:18 fix is 1 s from trace 20.
            Assert.Equal(59.0001, swath.rawPosDataList[0].lat, 9);
            Assert.Equal(9.5, swath.rawPosDataList[0].z);
            // The imported entry at index 1 still has trace number 0 after loading, so the load
            // does not write trace numbers back into the list it was given.
            Assert.Equal(0, imported[1].traceNumber);
        }

        [Fact]
        public void CorLinesWrittenForACutReadBackOnEveryHemisphere()
        {
            using var data = new TestData();
            data.WriteChannel("CUT_001_0", ".iprh", ".iprb", 1, 2, 20, 16);
            File.WriteAllLines(data.Path("CUT_001.cor"), new[]
            {
                "1\t2024-05-02\t12:00:00:000\t" + TopViewFunctions.GeneratePositiveLat(-33.8688) + "\t" + TopViewFunctions.GeneratePositiveLon(-70.6693) + "\t10.000\tM\t4",
                "20\t2024-05-02\t12:00:19:000\t" + TopViewFunctions.GeneratePositiveLat(-33.8689) + "\t" + TopViewFunctions.GeneratePositiveLon(-70.6693) + "\t10.000\tM\t4"
            });

            var swath = new Project(data.Path("CUT_001_0.iprb")).swathList.Single();

            Assert.Equal(-33.8688, swath.rawPosDataList[0].lat, 9);
            Assert.Equal(-70.6693, swath.rawPosDataList[0].lon, 9);
            // Longitude -70.6693 gives zone floor((-70.6693 + 180) / 6) + 1 = 19, and latitude
            // -33.8688 lies in band H, which spans -40° to -32°.
            Assert.Equal("19H", swath.rawPosDataList[0].UtmZone);
            // A comma decimal separator yields null rather than a number.
            Assert.Null(TopViewFunctions.ParseNumericString("0,5"));
            Assert.Equal(0.5, TopViewFunctions.ParseNumericString("0.5"));
        }

        private static List<PosData> Track(params (double north, double east, int status)[] points) =>
            points.Select((p, i) => new PosData(1, 1) { traceNumber = i + 1, UtmX = p.north, UtmY = p.east, status = p.status }).ToList();

        [Fact]
        public void PositionFiltersKeepTheEndsOfTheTrack()
        {
            var track = Track((0, 0, 1), (1, 0, 1), (2, 0, 4), (3, 0, 1));
            // Only trace 2 fails the kept status 4. Traces 1 and 4 also have status 1 but stay
            // because they are the ends.
            Project.RunStatusFilterOnSwath(track, new List<int> { 4 });
            Assert.Equal(new[] { 1, 3, 4 }, track.Select(p => p.traceNumber));

            // A sideways jump of the receiver bends the track at it and at both neighbours.
            track = Track((0, 0, 4), (1, 0, 4), (2, 5, 4), (3, 0, 4), (4, 0, 4));
            // Heading turns about 79° at traces 2 and 4 and about 157° at trace 3, yet only trace
            // 3 is removed.
            Project.RunAngleFilterOnSwath(track, 45);
            Assert.Equal(new[] { 1, 2, 4, 5 }, track.Select(p => p.traceNumber));
        }

        [Fact]
        public void InteractionModeCancelsBackToThePointer()
        {
            var mode = new InteractionMode();
            // Cancelling when no mode has been started still leaves Pointer.
            mode.Cancel();
            Assert.Equal(InteractionMode.Mode.Pointer, mode.Current);

            mode.StartCut();
            Assert.Equal(InteractionMode.Mode.Cut, mode.Current);
            mode.Cancel();
            Assert.Equal(InteractionMode.Mode.Pointer, mode.Current);
        }
    }
}
