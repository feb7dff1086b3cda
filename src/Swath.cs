/*
 * Holds one swath's header values, channel offsets and trace positions, filled by a sequence of
 * loaders that share its fields. LoadHeaderFile runs first because the trace count it derives
 * needs samples and bitMode. The offset lists come from an .ord file, a .cfb file or the channel
 * headers, and numberOfProfiles sizes the per-channel arrays built later. One of the position
 * loaders fills rawPosDataList sorted by trace number. RunLinearInterPolationOnPosList then
 * expands it to one position per trace, and CalculateSpeedForAllPos adds speed, heading, each
 * channel's shifted coordinates and the swath bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ViewR.MapVisualisation;

namespace ViewR
{
    /// <summary>
    /// One swath of a survey: its profiles (one per channel), the header values they share, the
    /// channel offsets and the positions of its traces.
    /// </summary>
    public class Swath
    {
        public string swathName;
        public string ProjectName;
        public int SwathNumber;
        public bool isIncluded = true;

        /// <summary>
        /// Read-only aliases of ProjectName and SwathNumber under other names.
        /// </summary>
        public string projectName => ProjectName;

        public int swathId => SwathNumber;

        // Header
        public int numberOfProfiles = 1;
        public RadarProfileTwo[] radarProfiles;
        /// <summary>
        /// LoadHeaderFile sets this from a single channel's file; after VerifySwathLenght it is the
        /// trace count of the shortest channel.
        /// </summary>
        public int numberOfTraces;
        public int samples;
        /// <summary>
        /// Bits per sample, 16 until a DATA VERSION header line sets it; TracesInFile divides it by
        /// 8 to get bytes per sample.
        /// </summary>
        public int bitMode = 16;
        public int sampleFrequency;
        public int antenneaFreqency;
        public double distanceInterval;
        public double timeInterval;
        public string trigSource = "";
        public double talonAntennaSeparation;
        public double channelSeperation;
        public bool inverted;
        public bool hasTraces;
        public List<string> binaryFilePaths = new List<string>();
        public List<string> headerFilePaths = new List<string>();
        public List<int> zeroLevelList = new List<int>();
        /// <summary>
        /// Pairs of trace and sample read from the .mrk file; stays null when the swath has no .mrk
        /// file.
        /// </summary>
        public List<(int trace, int sample)> markerList;

        public int numberofSamples => samples;

        /// <summary>
        /// Width across the swath that the channels cover, one channel spacing each.
        /// </summary>
        public double CoverageWidth => channelSeperation * numberOfProfiles;

        // Channel offsets
        public string ordFilePath;
        public string cfbFilePath;
        public bool hasValidOffsetData;
        public List<double> channelXOffsetList = new List<double>();
        public List<double> channelYOffsetList = new List<double>();

        /// <summary>
        /// Returns the same list object as channelXOffsetList, so changes through either name show
        /// in both.
        /// </summary>
        public List<double> channelXOffsetListExport => channelXOffsetList;

        // Positioning
        public int positioningSystem; // 0 none, 1 TSP, 2 GPS/IMU
        public bool hasValidPositioningFiles;
        public bool hasValidPositioningData;
        public bool useImportedPosSource;
        public string tspFilePath;
        public string gpsFilePath;
        public string corFilePath;
        public string timeFilePath;
        public bool timeFileIsLoaded;
        public bool corFileIsLoaded;
        public bool gpsFileIsLoaded;
        public string tspDate;
        public string tspTime;
        public string tspPosition;
        public string tspHeader;
        public double MaxUtmX, MinUtmX, MaxUtmY, MinUtmY;
        /// <summary>
        /// Positions as read, sorted by trace number; each position loader replaces this list with
        /// a new one.
        /// </summary>
        public List<PosData> rawPosDataList = new List<PosData>();
        public List<PosData> linearInterpolatedPosData = new List<PosData>();

        public void Include()
        {
            isIncluded = true;
        }

        public void Exclude()
        {
            isIncluded = false;
        }

        /// <summary>
        /// Reads the "KEY: value" lines of one channel header, takes the trace count from the size
        /// of the binary file beside it and the markers from the swath's .mrk file.
        /// </summary>
        public void LoadHeaderFile(string headerFilePath)
        {
            // Each line splits at its first colon only, so values containing colons stay whole; a
            // repeated key overwrites the earlier value and unknown keys are ignored.
            foreach (string line in File.ReadLines(headerFilePath))
            {
                string[] keyValue = line.Split(':', 2);
                if (keyValue.Length < 2)
                {
                    continue;
                }
                string value = keyValue[1].Trim();

                switch (keyValue[0].Trim())
                {
                    case "SAMPLES":
                        samples = int.Parse(value);
                        break;
                    case "FREQUENCY":
                        // Parsed as a decimal number and truncated, so "800.5" gives 800.
                        sampleFrequency = (int)double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "ANTENNA":
                    case "ANTENNAS":
                        // A trailing unit, as in "400 MHz", is left out.
                        antenneaFreqency = int.Parse(value.Split(" ")[0]);
                        break;
                    case "DISTANCE INTERVAL":
                        distanceInterval = double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "TIME INTERVAL":
                        timeInterval = double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "TRIG SOURCE":
                        trigSource = value;
                        break;
                    case "DATA VERSION":
                        bitMode = int.Parse(value);
                        break;
                    case "ANTENNA SEPARATION":
                        talonAntennaSeparation = double.Parse(value, CultureInfo.InvariantCulture);
                        break;
                    case "CHANNELS":
                        numberOfProfiles = int.Parse(value);
                        break;
                    case "POSITIONING SYSTEM":
                        positioningSystem = int.Parse(value);
                        break;
                }
            }

            // This runs after the loop because the trace count divides the file size by the
            // samples and bitMode taken from this header.
            string binaryFilePath = Path.ChangeExtension(headerFilePath, headerFilePath.EndsWith(".rad") ? ".rd3" : ".iprb");
            numberOfTraces = TracesInFile(binaryFilePath);
            hasTraces = numberOfTraces > 0;

            // The swath name is the file name up to the channel part, e.g. "SURVEY_0004" of
            // "SURVEY_0004_A01.iprh".
            string swathFileName = Regex.Match(Path.GetFileName(headerFilePath), @"^(.+_\d{3,4})_").Groups[1].Value;
            string markerFilePath = Path.Combine(Path.GetDirectoryName(headerFilePath), swathFileName + ".mrk");
            if (File.Exists(markerFilePath))
            {
                // Each line is tab separated as trace then sample; lines with fewer than two
                // fields are skipped.
                markerList = File.ReadLines(markerFilePath)
                    .Select(line => line.Split('\t'))
                    .Where(parts => parts.Length >= 2)
                    .Select(parts => (int.Parse(parts[0]), int.Parse(parts[1])))
                    .ToList();
            }
        }

        /// <summary>
        /// Channels may end at different lengths; the swath is as long as its shortest channel.
        /// </summary>
        public void VerifySwathLenght()
        {
            // Needs binaryFilePaths filled and samples and bitMode read; channels of 1000, 998 and
            // 1000 traces give the swath 998.
            numberOfTraces = binaryFilePaths.Min(TracesInFile);
            hasTraces = numberOfTraces > 0;
        }

        private int TracesInFile(string binaryFilePath)
        {
            // Bytes per trace are samples times bytes per sample: 512 samples at 16 bits give
            // 1024, so a 1,024,500-byte file holds 1000 whole traces and integer division drops
            // the partial one.
            return (int)(new FileInfo(binaryFilePath).Length / (samples * (bitMode / 8)));
        }

        /// <summary>
        /// The .ord file has one line "channel xOffset yOffset active" per channel; only active
        /// channels are used.
        /// </summary>
        public bool LoadOrdFileForSwath()
        {
            foreach (string line in File.ReadLines(ordFilePath))
            {
                // Fields are split on single spaces, so only lines of exactly four fields whose
                // last field is 1 count; offsets are appended to whatever the lists already hold.
                string[] parts = line.Split(" ");
                if (parts.Length == 4 && int.Parse(parts[3]) == 1)
                {
                    channelXOffsetList.Add(double.Parse(parts[1], CultureInfo.InvariantCulture));
                    channelYOffsetList.Add(double.Parse(parts[2], CultureInfo.InvariantCulture));
                }
            }

            // When the channel X offsets decrease from first to last, the swath is marked
            // inverted, and drawing then reverses the profile order.
            if (channelXOffsetList.Count > 0 && channelXOffsetList[^1] < channelXOffsetList[0])
            {
                inverted = true;
            }

            // hasValidOffsetData, returned below, is set here from whether any offset was read.
            SetChannelSeperation();
            return hasValidOffsetData;
        }

        /// <summary>
        /// The .cfb file (LINPOS.cfb) has one line "channel aperture xOffset yOffset active" per
        /// channel.
        /// </summary>
        public bool LoadCfbFile()
        {
            foreach (string line in File.ReadLines(cfbFilePath))
            {
                string[] parts = line.Split(" ");
                // The aperture in the second field is not used; only lines of exactly five fields
                // ending in 1 count, and unlike the .ord reader this one never sets inverted.
                if (parts.Length == 5 && int.Parse(parts[4]) == 1)
                {
                    channelXOffsetList.Add(double.Parse(parts[2], CultureInfo.InvariantCulture));
                    channelYOffsetList.Add(double.Parse(parts[3], CultureInfo.InvariantCulture));
                }
            }

            SetChannelSeperation();
            return hasValidOffsetData;
        }

        /// <summary>
        /// Reads the CH_X_OFFSET and CH_Y_OFFSET lines of each channel header, in channel order.
        /// </summary>
        public void LoadChannelOffsetFromHeaderFiles(string[] headerFilePaths)
        {
            // Ordinal ordering puts channel headers such as _A01 before _A02, so list index
            // matches the channel index used in CalculateSpeedForAllPos.
            foreach (string headerFilePath in headerFilePaths.OrderBy(p => p, StringComparer.Ordinal))
            {
                foreach (string line in File.ReadLines(headerFilePath))
                {
                    string[] keyValue = line.Split(':', 2);
                    if (keyValue[0].Trim() == "CH_X_OFFSET")
                    {
                        channelXOffsetList.Add(double.Parse(keyValue[1], CultureInfo.InvariantCulture));
                    }
                    else if (keyValue[0].Trim() == "CH_Y_OFFSET")
                    {
                        channelYOffsetList.Add(double.Parse(keyValue[1], CultureInfo.InvariantCulture));
                    }
                }
            }

            SetChannelSeperation();
        }

        private void SetChannelSeperation()
        {
            // The spacing comes from the first two X offsets and is set only with three or more;
            // with two or fewer, channelSeperation keeps its previous value. Offsets -0.4, -0.2, 0
            // give 0.2.
            if (channelXOffsetList.Count > 2)
            {
                channelSeperation = Math.Abs(channelXOffsetList[1] - channelXOffsetList[0]);
            }
            hasValidOffsetData = channelXOffsetList.Count > 0;
        }

        /// <summary>
        /// Reads the .tsp file of a total-station survey: "$KEY:value" lines, one column header
        /// line, then "trace easting northing height HH:mm:ss:fff status" rows.
        /// </summary>
        public bool LoadTspPositions()
        {
            if (tspFilePath == null)
            {
                return false;
            }

            rawPosDataList = new List<PosData>();
            var rows = new List<string[]>();
            // Rows are collected and parsed only after the whole file is read, so the $DATE line
            // applies to every row wherever it stands.
            foreach (string line in File.ReadLines(tspFilePath))
            {
                string[] parts = line.Split('\t');
                if (line.StartsWith("$"))
                {
                    string[] keyValue = line.Split(':', 2);
                    // Keys are matched exactly, including case, and the value after the first
                    // colon is kept untrimmed.
                    switch (keyValue[0])
                    {
                        case "$DATE":
                            tspDate = keyValue[1];
                            break;
                        case "$Time":
                            tspTime = keyValue[1];
                            break;
                        case "$TS Position":
                            tspPosition = keyValue[1];
                            break;
                    }
                }
                else if (parts.Length >= 6 && int.TryParse(parts[0], out _))
                {
                    rows.Add(parts);
                }
                else if (line.Trim().Length > 0)
                {
                    tspHeader = line;
                }
            }

            // If $DATE is missing or unreadable, date stays DateTime's default, so each row gets
            // only its time of day on that default date.
            DateTime.TryParse(tspDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date);
            foreach (string[] parts in rows)
            {
                // The second column goes to UtmY and the third to UtmX; CalculateSpeedForAllPos
                // later takes its dNorth from UtmX.
                rawPosDataList.Add(new PosData(numberOfProfiles, 1)
                {
                    traceNumber = int.Parse(parts[0]),
                    UtmY = double.Parse(parts[1], CultureInfo.InvariantCulture),
                    UtmX = double.Parse(parts[2], CultureInfo.InvariantCulture),
                    z = double.Parse(parts[3], CultureInfo.InvariantCulture),
                    time = date.Date + DateTime.ParseExact(parts[4], "HH:mm:ss:fff", CultureInfo.InvariantCulture).TimeOfDay,
                    status = int.Parse(parts[5]),
                    isRawCoordinate = true,
                    isTspFixPoint = true
                });
            }

            // RunLinearInterPolationOnPosList depends on this order when it walks the list segment
            // by segment.
            rawPosDataList.Sort((a, b) => a.traceNumber.CompareTo(b.traceNumber));
            return rawPosDataList.Count > 0;
        }

        /// <summary>
        /// Reads the .cor file (one position per trace:
        /// "trace date time lat N/S lon E/W height M status"), or else the .gps file (NMEA GGA
        /// sentences) placed on traces through the .time file.
        /// </summary>
        public bool LoadGpsPositions()
        {
            rawPosDataList = new List<PosData>();
            // A non-null timeFilePath marks the time file as loaded even when it yields no lines.
            List<TimeData> traceTimes = timeFilePath != null ? ReadTimeFile() : null;
            timeFileIsLoaded = traceTimes != null;

            // The .cor file takes precedence and the .gps file is then not read; with neither
            // usable, the list stays empty and false is returned.
            if (corFilePath != null)
            {
                foreach (string line in File.ReadLines(corFilePath))
                {
                    string[] parts = line.Split('\t');
                    // Lines with fewer than ten fields are skipped; the ninth field, the height
                    // unit, is not read.
                    if (parts.Length < 10)
                    {
                        continue;
                    }
                    var pos = new PosData(numberOfProfiles, 1)
                    {
                        traceNumber = int.Parse(parts[0]),
                        time = DateTime.ParseExact(parts[1] + " " + parts[2], "yyyy-MM-dd HH:mm:ss:fff", CultureInfo.InvariantCulture),
                        lat = double.Parse(parts[3], CultureInfo.InvariantCulture) * (parts[4] == "S" ? -1 : 1),
                        lon = double.Parse(parts[5], CultureInfo.InvariantCulture) * (parts[6] == "W" ? -1 : 1),
                        z = double.Parse(parts[7], CultureInfo.InvariantCulture),
                        status = int.Parse(parts[9]),
                        isRawCoordinate = true
                    };
                    // Latitude and longitude are already signed from their hemisphere letters when
                    // converted.
                    SetUtmFromLatLon(pos);
                    rawPosDataList.Add(pos);
                }
                corFileIsLoaded = true;
            }
            else if (gpsFilePath != null && traceTimes != null && traceTimes.Count > 0)
            {
                var gpsPositions = new List<PosData>();
                foreach (string line in File.ReadLines(gpsFilePath))
                {
                    // $..GGA,hhmmss.ss,ddmm.mmmm,N,dddmm.mmmm,E,quality,satellites,hdop,altitude,M,...
                    string[] fields = line.Split(',');
                    // The GGA tag may sit anywhere in the line; g is its field index and the other
                    // fields are read relative to it. Lines without it, with fewer than g + 10
                    // fields, or with an unreadable latitude are skipped.
                    int g = Array.FindIndex(fields, f => f.EndsWith("GGA"));
                    if (g < 0 || fields.Length < g + 10 || !double.TryParse(fields[g + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat))
                    {
                        continue;
                    }
                    double lon = double.Parse(fields[g + 4], CultureInfo.InvariantCulture);
                    // An hhmmss of 123456.78 gives 12 hours, (int)(1234.5678) % 100 = 34 minutes
                    // and 56.78 seconds, on the date of the first .time stamp. A latitude
                    // ddmm.mmmm of 4807.038 gives 48 + 7.038 / 60 = 48.1173 degrees.
                    double hhmmss = double.Parse(fields[g + 1], CultureInfo.InvariantCulture);
                    gpsPositions.Add(new PosData(numberOfProfiles, 1)
                    {
                        time = traceTimes[0].time.Date + new TimeSpan(0, (int)(hhmmss / 10000), (int)(hhmmss / 100) % 100, 0) + TimeSpan.FromSeconds(hhmmss % 100),
                        lat = (Math.Floor(lat / 100) + lat % 100 / 60) * (fields[g + 3] == "S" ? -1 : 1),
                        lon = (Math.Floor(lon / 100) + lon % 100 / 60) * (fields[g + 5] == "W" ? -1 : 1),
                        status = int.Parse(fields[g + 6]),
                        z = double.Parse(fields[g + 9], CultureInfo.InvariantCulture),
                        isRawCoordinate = true
                    });
                }
                PlacePositionsOnTraces(gpsPositions, traceTimes);
                gpsFileIsLoaded = true;
            }

            rawPosDataList.Sort((a, b) => a.traceNumber.CompareTo(b.traceNumber));
            return rawPosDataList.Count > 0;
        }

        /// <summary>
        /// Takes the imported time-stamped positions that fall within the swath's .time file and
        /// places them on its traces.
        /// </summary>
        public bool LoadImportedPositions(List<PosData> importedPositions)
        {
            // The list is emptied before the check, so a swath without a .time file ends with no
            // raw positions.
            rawPosDataList = new List<PosData>();
            if (timeFilePath == null)
            {
                return false;
            }

            List<TimeData> traceTimes = ReadTimeFile();
            DateTime first = traceTimes.Min(t => t.time), last = traceTimes.Max(t => t.time);
            // Positions outside the first and last trace time stamps are dropped.
            // PlacePositionsOnTraces writes the trace number, time difference and UTM fields into
            // each position it gets, so it is handed clones rather than the imported objects.
            PlacePositionsOnTraces(importedPositions
                .Where(p => p.time >= first && p.time <= last)
                .Select(p => p.Clone() as PosData)
                .ToList(), traceTimes);

            rawPosDataList.Sort((a, b) => a.traceNumber.CompareTo(b.traceNumber));
            return rawPosDataList.Count > 0;
        }

        /// <summary>
        /// Each time-stamped position goes to the trace whose time stamp in the .time file is
        /// closest.
        /// </summary>
        private void PlacePositionsOnTraces(List<PosData> timedPositions, List<TimeData> traceTimes)
        {
            foreach (PosData pos in timedPositions)
            {
                // MinBy keeps the first trace at the smallest gap. With stamps 10:00:00.000 for
                // trace 1 and 10:00:01.000 for trace 50, a position at 10:00:00.700 goes to trace
                // 50 with a difference of -0.3 s.
                TimeData closest = traceTimes.MinBy(t => Math.Abs((t.time - pos.time).TotalSeconds));
                pos.traceNumber = closest.traceNumber;
                pos.timeDiffFromClosestTmeStampInTimeFile = (pos.time - closest.time).TotalSeconds;
                SetUtmFromLatLon(pos);
                rawPosDataList.Add(pos);
            }
        }

        /// <summary>
        /// The .time file has one line "trace yyyy-MM-dd HH:mm:ss:fff" per time-stamped trace.
        /// </summary>
        private List<TimeData> ReadTimeFile()
        {
            return File.ReadLines(timeFilePath)
                .Select(line => line.Split('\t'))
                .Where(parts => parts.Length >= 3)
                .Select(parts => new TimeData
                {
                    traceNumber = int.Parse(parts[0]),
                    time = DateTime.ParseExact(parts[1] + " " + parts[2], "yyyy-MM-dd HH:mm:ss:fff", CultureInfo.InvariantCulture)
                })
                .ToList();
        }

        private static void SetUtmFromLatLon(PosData pos)
        {
            // Latitude and longitude in degrees go in; UtmX, UtmY and UtmZone are passed by ref
            // for the conversion to fill.
            GeoConvertor.LLtoUTM(23, pos.lat, pos.lon, ref pos.UtmX, ref pos.UtmY, ref pos.UtmZone);
        }

        /// <summary>
        /// One position for every trace from 1 to numberOfTraces, interpolated between the raw
        /// positions that enclose it; traces before the first or after the last raw position take
        /// that position.
        /// </summary>
        public List<PosData> RunLinearInterPolationOnPosList(List<PosData> rawPositions)
        {
            // Needs rawPositions non-empty and sorted by trace number. The segment only moves
            // forward and stops at the last pair, starting at index Count - 2, so traces past the
            // last raw position still use that pair.
            var interpolatedPositions = new List<PosData>(numberOfTraces);
            int segment = 0;
            for (int trace = 1; trace <= numberOfTraces; trace++)
            {
                while (segment < rawPositions.Count - 2 && trace >= rawPositions[segment + 1].traceNumber)
                {
                    segment++;
                }
                PosData first = rawPositions[segment];
                PosData second = rawPositions[Math.Min(segment + 1, rawPositions.Count - 1)];

                PosData pos = InterpolatePosData(first, second, trace);
                pos.traceNumber = trace;
                // With raw positions at traces 10, 20 and 30 and 35 traces, traces 1 to 9 are
                // clones of trace 10. Trace 20 is that raw position, and traces 31 to 35 are
                // clones of trace 30 marked not raw. With a single raw position, first and second
                // are the same and every trace is its clone.
                pos.isRawCoordinate = trace == first.traceNumber || trace == second.traceNumber;
                interpolatedPositions.Add(pos);
            }
            return interpolatedPositions;
        }

        /// <summary>
        /// Linear interpolation by trace number. An index outside the two positions returns a clone
        /// of the nearer one. For example, traces 10 and 20 at index 15 give deltaFrac 0.5, the
        /// midpoint.
        /// </summary>
        static PosData InterpolatePosData(PosData firstPosition, PosData secondPosition, int interpolationIndex)
        {
            if (interpolationIndex <= firstPosition.traceNumber)
                return firstPosition.Clone() as PosData;

            if (interpolationIndex >= secondPosition.traceNumber)
                return secondPosition.Clone() as PosData;

            // deltaFrac lies strictly between 0 and 1 here, because the two returns above handle
            // both ends.
            double deltaFrac = (double)(interpolationIndex - firstPosition.traceNumber) / (secondPosition.traceNumber - firstPosition.traceNumber);
            PosData interpolatedPosData = firstPosition.Clone() as PosData;
            interpolatedPosData.lat = (1 - deltaFrac) * firstPosition.lat + deltaFrac * secondPosition.lat;
            interpolatedPosData.lon = (1 - deltaFrac) * firstPosition.lon + deltaFrac * secondPosition.lon;
            interpolatedPosData.UtmX = (1 - deltaFrac) * firstPosition.UtmX + deltaFrac * secondPosition.UtmX;
            interpolatedPosData.UtmY = (1 - deltaFrac) * firstPosition.UtmY + deltaFrac * secondPosition.UtmY;
            // Time is interpolated like the coordinates; every field not set here comes from the
            // clone of firstPosition.
            interpolatedPosData.time = firstPosition.time + (secondPosition.time - firstPosition.time) * deltaFrac;
            interpolatedPosData.traceNumber = interpolationIndex;

            // Take lower surveyStatus
            interpolatedPosData.status = Math.Min(firstPosition.status, secondPosition.status);

            if (interpolatedPosData.status == 5)
            {
                if (firstPosition.status == 5 || firstPosition.status == 5)
                    interpolatedPosData.status = 5;
            }

            return interpolatedPosData;
        }

        /// <summary>
        /// Speed [m/s] and heading from the neighbouring positions, then each channel's position:
        /// its X offset across the track (positive to the right) and its Y offset along it. The
        /// swath bounds cover every channel.
        /// </summary>
        public void CalculateSpeedForAllPos(List<PosData> positions)
        {
            // angle carries over between iterations, so leading positions that do not move keep
            // heading 0.
            double angle = 0;
            for (int i = 0; i < positions.Count; i++)
            {
                PosData pos = positions[i];
                PosData previous = positions[Math.Max(i - 1, 0)];
                PosData next = positions[Math.Min(i + 1, positions.Count - 1)];

                // This is a central difference over the neighbours; at the first and last
                // positions one neighbour is the position itself. Previous at (0, 0) and next at
                // (3, 4), two seconds apart, give 5 m / 2 s = 2.5 m/s. Zero or negative elapsed
                // time gives speed 0.
                double dNorth = next.UtmX - previous.UtmX;
                double dEast = next.UtmY - previous.UtmY;
                double seconds = (next.time - previous.time).TotalSeconds;
                pos.gpsSpeed = seconds > 0 ? Math.Sqrt(dNorth * dNorth + dEast * dEast) / seconds : 0;

                // A standing point keeps the heading it had.
                if (dNorth != 0 || dEast != 0)
                {
                    // Atan2(dEast, dNorth) measures the heading from the UtmX axis toward the UtmY
                    // axis.
                    angle = Math.Atan2(dEast, dNorth);
                }
                pos.angleRadians = angle;
                pos.angleDegrees = angle * 180 / Math.PI;

                // Interpolated positions share the arrays of the raw one they were cloned from.
                pos.UtmXShifted = new double[numberOfProfiles];
                pos.UtmYShifted = new double[numberOfProfiles];
                for (int c = 0; c < numberOfProfiles; c++)
                {
                    // Channels past the end of the offset lists get offset 0 and sit on the
                    // position itself. At heading 0, an across offset of 0.5 adds 0.5 to UtmY and
                    // an along offset adds to UtmX.
                    double across = c < channelXOffsetList.Count ? channelXOffsetList[c] : 0;
                    double along = c < channelYOffsetList.Count ? channelYOffsetList[c] : 0;
                    pos.UtmXShifted[c] = pos.UtmX + along * Math.Cos(angle) - across * Math.Sin(angle);
                    pos.UtmYShifted[c] = pos.UtmY + along * Math.Sin(angle) + across * Math.Cos(angle);
                }
            }

            // On an empty list the bounds keep their previous values.
            hasValidPositioningData = positions.Count > 0;
            if (hasValidPositioningData)
            {
                MaxUtmX = positions.Max(p => p.UtmXShifted.Max());
                MinUtmX = positions.Min(p => p.UtmXShifted.Min());
                MaxUtmY = positions.Max(p => p.UtmYShifted.Max());
                MinUtmY = positions.Min(p => p.UtmYShifted.Min());
            }
        }
    }
}
