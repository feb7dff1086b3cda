/*
 * Cuts the traces selected in CutList out of a project into a new numbered subproject folder, and
 * saves and restores the project's text settings file. A cut starts in
 * CutProjectOnSeparteThreadAndShowProgress, which runs Worker_CutProject and then CutProject on a
 * BackgroundWorker thread. CutProject writes the settings file and calls CutSwath once per CutList
 * entry to write the positions, binaries, headers and markers. Worker_Cut_Completed then writes
 * the polygon outline, registers the subproject and offers to open it. CutProject sets the shared
 * fields cutPath and cutProjectName, so the other cut methods are only valid after it has run. The
 * rest of the file handles window closing, the swath pointer buttons, Condor export and the
 * separation text box.
 */
using Stateless;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ViewR.MapVisualisation;
using static ViewR.TopViewFunctions;

namespace ViewR
{
    public partial class TopViewWindow : Window {

        /// <summary>
        /// Builds the next free "_CUT_nnn" folder under Subprojects and fills it with the settings
        /// file, the optional surface-feature files and one file set per CutList entry. For
        /// projects other than Raptor projects that have an .mlproj file, it also writes an
        /// .mlproj. It sets cutPath and cutProjectName, which Worker_Cut_Completed reads
        /// afterwards. Because it runs on the worker thread, any exception it throws shows up as
        /// e.Error in Worker_Cut_Completed.
        /// </summary>
        private void CutProject(bool _includeSurfaceFeatures)
        {
            String pathOfExportDirectory = pathToProjectDirectory + "/Subprojects";
            // CreateDirectory does nothing if the folder already exists, so this is safe on every
            // cut after the first.
            Directory.CreateDirectory(pathOfExportDirectory);
            System.String[] directoryList = System.IO.Directory.GetDirectories(pathToProjectDirectory + "/Subprojects", projectName + "_Cut_*");
            // Because the numbers are zero-padded to three digits, sorting the names puts the
            // highest cut number last, up to 999.
            SortedSet<string> sortedDirectoryList = new SortedSet<string>();
            foreach (var directory in directoryList)
            {
                sortedDirectoryList.Add(directory);
            }
            int i = 0;
            if (sortedDirectoryList.Count > 0)
            {
                var splittedStringArray = sortedDirectoryList.Last().Split("_");
                // The number after the last underscore is the previous cut index. For example,
                // "..._CUT_007" gives 7. If that last segment is not an integer, int.Parse throws
                // and the cut fails.
                i = int.Parse(splittedStringArray[splittedStringArray.Length - 1]);
            }
            // The index is incremented before use, so a project with no cuts gets "_CUT_001" and
            // one whose last cut is 007 gets "_CUT_008". The folder is created here, so the copies
            // below go into a new, empty directory.
            cutPath = Directory.CreateDirectory(pathOfExportDirectory + "/" + projectName + "_CUT_" + (++i).ToString("000")).FullName;
            cutProjectName = projectName + "_CUT_" + i.ToString("000");

            if (_includeSurfaceFeatures)
            {
                // Each surface-feature file is copied only when the project has one. The .oftproj
                // copy is renamed after the cut, while the .cnf copy always gets the fixed name
                // ObjectFeatureDefinitions.cnf.
                if (cnfFileForProject != null)
                { File.Copy(cnfFileForProject, cutPath + "/ObjectFeatureDefinitions.cnf"); }

                if (oftprojFileForProject != null)
                { File.Copy(oftprojFileForProject, cutPath + "/" + cutProjectName + ".oftproj"); }
            }

            // SaveProjectSettingsForCut writes into the folder held in cutPath, so it must run
            // after cutPath is set above.
            SaveProjectSettingsForCut(cutPath);

            int projectCount = 1;

            foreach (CutInfo cutInfo in CutList)
            {
                // The swaths are numbered 1, 2, 3 in CutList order and formatted with zeroString,
                // so each CutInfo gets its own base name even when two entries cut the same swath.
                CutSwath(cutInfo.SwathNumber, cutPath, cutInfo.StartTrace, cutInfo.StopTrace, cutProjectName + "_" + projectCount.ToString(zeroString));
                projectCount++;
            }

            if (!raptorProject)
            {
                // An .mlproj is written only when the source project directory already contains
                // one.
                if (Directory.GetFiles(pathToProjectDirectory, "*.mlproj").Length != 0)
                {
                    // create mlproj
                    using StreamWriter file = new(cutPath + "/" + cutProjectName + ".mlproj");
                    file.WriteLine("ML_PROJECT_TYPE: " + mlProjectType);
                    file.WriteLine("<profiles>");

                    // This collects the .iprh header files that CutSwath has just written into the
                    // cut folder, so it must run after the CutSwath loop.
                    foreach (var profile in Directory.GetFiles(cutPath, cutProjectName + "*.iprh"))
                    {
                        file.WriteLine(Path.GetFileNameWithoutExtension(profile));
                    }
                    file.WriteLine("</profiles>");
                    file.WriteLine("TYPE: " + mlProjTypeNumber.ToString());
                    // The separation is written with one decimal here, although the separation
                    // text box shows three.
                    file.WriteLine("SEPARATION: " + mlProjeSeperation.ToString("0.0", CultureInfo.InvariantCulture));
                    file.Close();
                    file.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes a projectSettings.txt for the cut, in the same key:value form that
        /// LoadProjectSettings reads. It always writes to the folder in cutPath, whatever path is
        /// passed in. No GPS_STATUS, ANGLE_FILTER or DISTANCE_FILTER keys are written, so when the
        /// cut is loaded, LoadProjectSettings falls back to all six GPS statuses with the filters
        /// left as they are.
        /// </summary>
        void SaveProjectSettingsForCut(string path)
        {
            using StreamWriter file = new(cutPath + "/projectSettings.txt");
            {
                // The cut gets zero offsets instead of the parent's prismOffset, and
                // LoadProjectSettings keeps the existing prismOffset when all three offsets are
                // zero.
                file.WriteLine("X_OFFSET:" + 0.ToString("0.000", CultureInfo.InvariantCulture));
                file.WriteLine("Y_OFFSET:" + 0.ToString("0.000", CultureInfo.InvariantCulture));
                file.WriteLine("Z_OFFSET:" + 0.ToString("0.000", CultureInfo.InvariantCulture));
                file.WriteLine("SOIL_VELOCITY:" + _soilVelocityControl.Value.ToString("0.00", CultureInfo.InvariantCulture));
                file.WriteLine("DISPLAY_SURFACE_FEATURES:" + displaySurfaceFeature.ToString());
                file.WriteLine("DISPLAY_MARKERS:" + displayMarkers.ToString());
                file.WriteLine("CHANNEL_SPACING:" + userChannelSpacing.ToString("0.000", CultureInfo.InvariantCulture));
                file.WriteLine("ANTENNA_SEPARATION:" + userAntennaSeperation.ToString("0.000", CultureInfo.InvariantCulture));

                if (isTspProject)
                {
                    if (userUtmZoneCode != null)
                    { file.WriteLine("UTM_ZONE:" + userUtmZoneCode); }

                    // When delay adjustment is enabled in the parent, the cut records it as
                    // switched off with a zero manual delay. When it is disabled, none of the
                    // three delay keys is written.
                    if (enableTspDelayAdjustment)
                    {
                        file.WriteLine("TSP_DELAY_ADJUSTMENT:False");
                        file.WriteLine("AUTO_DELAY_ADJUSTMENT:False");
                        file.WriteLine("TSP_MANUAL_DELAY:0");
                    }
                }
                file.Close();
                file.Dispose();
            }
        }

        /// <summary>
        /// Saves the current settings to projectSettings.txt in the project directory, replacing
        /// any existing file. Numbers are written with the invariant culture so that
        /// LoadProjectSettings can parse them back with the same culture.
        /// </summary>
        void SaveProjectSettings()
        {
            using StreamWriter file = new(pathToProjectDirectory + "/projectSettings.txt");
            {
                // One GPS_STATUS line is written per entry, and LoadProjectSettings adds one entry
                // per line.
                foreach (var gpsStatus in GpsStatusFilterList)
                {
                    file.WriteLine("GPS_STATUS:" + gpsStatus.ToString());
                }

                // The filter keys are written only when the filter is active, because
                // LoadProjectSettings treats the presence of a key as turning that filter on.
                if (GPSAngleFilterActivated == true)
                { file.WriteLine("ANGLE_FILTER:" + GpsFilterAngle.ToString("0.00", CultureInfo.InvariantCulture)); }

                if (GPSDistanceFilterActivated == true)
                { file.WriteLine("DISTANCE_FILTER:" + GPSFilterDistance.ToString("0.000", CultureInfo.InvariantCulture)); }

                file.WriteLine("X_OFFSET:" + prismOffset.X.ToString("0.000", CultureInfo.InvariantCulture));
                file.WriteLine("Y_OFFSET:" + prismOffset.Y.ToString("0.000", CultureInfo.InvariantCulture));
                file.WriteLine("Z_OFFSET:" + prismOffset.Z.ToString("0.000", CultureInfo.InvariantCulture));
                file.WriteLine("SOIL_VELOCITY:" + _soilVelocityControl.Value.ToString("0.00", CultureInfo.InvariantCulture));
                file.WriteLine("DISPLAY_SURFACE_FEATURES:" + displaySurfaceFeature.ToString());
                file.WriteLine("DISPLAY_MARKERS:" + displayMarkers.ToString());
                file.WriteLine("CHANNEL_SPACING:" + userChannelSpacing.ToString("0.000", CultureInfo.InvariantCulture));
                file.WriteLine("ANTENNA_SEPARATION:" + userAntennaSeperation.ToString("0.000", CultureInfo.InvariantCulture));

                if (isTspProject)
                {
                    if (userUtmZoneCode != null)
                    { file.WriteLine("UTM_ZONE:" + userUtmZoneCode); }

                    // bool.ToString gives "True" or "False", which Boolean.Parse accepts when the
                    // settings are loaded.
                    file.WriteLine("TSP_DELAY_ADJUSTMENT:" + enableTspDelayAdjustment.ToString());
                    file.WriteLine("AUTO_DELAY_ADJUSTMENT:" + autoTspDelayAdjustment.ToString());
                    file.WriteLine("TSP_MANUAL_DELAY:" + userDelayInputInMs.ToString());
                }
                file.Close();
                file.Dispose();
            }
        }

        /// <summary>
        /// Reads projectSettings.txt, if it exists, and applies each known key to fields and
        /// controls. If the file is missing, nothing changes. Keys that are absent leave their
        /// fields as they were, except the GPS status list, which is rebuilt from scratch. A value
        /// that cannot be parsed makes Double.Parse, Boolean.Parse or int.Parse throw partway
        /// through, after earlier keys have already been applied.
        /// </summary>
        void LoadProjectSettings()
        {
            if (File.Exists(pathToProjectDirectory + "/projectSettings.txt"))
            {
                using StreamReader sr = new StreamReader(pathToProjectDirectory + "/projectSettings.txt");
                // The status list and all six check boxes are cleared first, so only the statuses
                // listed in the file end up selected.
                GpsStatusFilterList.Clear();

                GPS_StatusCheck_1.IsChecked = false;
                GPS_StatusCheck_2.IsChecked = false;
                GPS_StatusCheck_3.IsChecked = false;
                GPS_StatusCheck_4.IsChecked = false;
                GPS_StatusCheck_5.IsChecked = false;
                GPS_StatusCheck_6.IsChecked = false;

                // The offsets are collected in locals and applied together after the loop, because
                // X, Y and Z arrive on separate lines.
                var gpsCoordOffsetX = 0.0;
                var gpsCoordOffsetY = 0.0;
                var gpsCoordOffsetZ = 0.0;

                String line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Lines without a colon are skipped. The line is split at the first colon
                    // only, so a value that itself contains colons stays whole. Unknown keys fall
                    // through the switch.
                    if (line.Contains(':'))
                    {
                        var valueToProcess = line.Split(':', 2)[0].Trim();
                        var valueToRead = line.Split(':', 2)[1].Trim();

                        switch (valueToProcess)
                        {
                            case ("GPS_STATUS"):
                                // Status values other than "1" to "6" are ignored. Duplicate lines
                                // add the same number to the list more than once.
                                switch (valueToRead)
                                {
                                    case ("1"):
                                        GPS_StatusCheck_1.IsChecked = true;
                                        GpsStatusFilterList.Add(1);
                                        break;

                                    case ("2"):
                                        GPS_StatusCheck_2.IsChecked = true;
                                        GpsStatusFilterList.Add(2);
                                        break;

                                    case ("3"):
                                        GPS_StatusCheck_3.IsChecked = true;
                                        GpsStatusFilterList.Add(3);
                                        break;

                                    case ("4"):
                                        GPS_StatusCheck_4.IsChecked = true;
                                        GpsStatusFilterList.Add(4);
                                        break;

                                    case ("5"):
                                        GPS_StatusCheck_5.IsChecked = true;
                                        GpsStatusFilterList.Add(5);
                                        break;

                                    case ("6"):
                                        GPS_StatusCheck_6.IsChecked = true;
                                        GpsStatusFilterList.Add(6);
                                        break;
                                }
                                break;

                            // Finding the key activates the filter. A file without this key leaves
                            // GPSAngleFilterActivated unchanged rather than setting it to false.
                            case ("ANGLE_FILTER"):
                                GpsFilterAngle = Double.Parse(valueToRead, CultureInfo.InvariantCulture);
                                _angleFilterControl.Value = GpsFilterAngle;
                                GPSAngleFilterActivated = true;
                                GPS_Angle_Checkbox.IsChecked = true;
                                break;

                            case ("DISTANCE_FILTER"):
                                GPSFilterDistance = Double.Parse(valueToRead, CultureInfo.InvariantCulture);
                                _distanceFilterControl.Value = GPSFilterDistance;
                                GPSDistanceFilterActivated = true;
                                GPS_Distance_Filter_Checkbox.IsChecked = true;
                                break;

                            case ("X_OFFSET"):
                                gpsCoordOffsetX = Double.Parse(valueToRead, CultureInfo.InvariantCulture);
                                break;

                            case ("Y_OFFSET"):
                                gpsCoordOffsetY = Double.Parse(valueToRead, CultureInfo.InvariantCulture);
                                break;

                            case ("Z_OFFSET"):
                                gpsCoordOffsetZ = Double.Parse(valueToRead, CultureInfo.InvariantCulture);
                                break;

                            case ("SOIL_VELOCITY"):
                                _soilVelocityControl.Value = Double.Parse(valueToRead, CultureInfo.InvariantCulture);
                                break;

                            case ("DISPLAY_SURFACE_FEATURES"):
                                displaySurfaceFeature = Boolean.Parse(valueToRead);
                                break;

                            case ("DISPLAY_MARKERS"):
                                displayMarkers = Boolean.Parse(valueToRead);
                                break;

                            case ("CHANNEL_SPACING"):
                                userChannelSpacing = Double.Parse(valueToRead, CultureInfo.InvariantCulture);
                                break;

                            case ("UTM_ZONE"):
                                userUtmZoneCode = valueToRead;
                                break;

                            case ("ANTENNA_SEPARATION"):
                                userAntennaSeperation = Double.Parse(valueToRead, CultureInfo.InvariantCulture);
                                break;

                            case ("TSP_DELAY_ADJUSTMENT"):
                                enableTspDelayAdjustment = Boolean.Parse(valueToRead);
                                break;

                            case ("AUTO_DELAY_ADJUSTMENT"):
                                autoTspDelayAdjustment = Boolean.Parse(valueToRead);
                                break;

                            case ("TSP_MANUAL_DELAY"):
                                userDelayInputInMs = int.Parse(valueToRead, CultureInfo.InvariantCulture);
                                break;
                        }
                    }
                }
                sr.Close();

                // A file with no valid GPS_STATUS line, such as one written by
                // SaveProjectSettingsForCut, selects all six statuses and replaces the list with a
                // new instance.
                if (GpsStatusFilterList.Count == 0)
                {
                    GpsStatusFilterList = new List<int>(6) { 1, 2, 3, 4, 5, 6 };
                    GPS_StatusCheck_1.IsChecked = true;
                    GPS_StatusCheck_2.IsChecked = true;
                    GPS_StatusCheck_3.IsChecked = true;
                    GPS_StatusCheck_4.IsChecked = true;
                    GPS_StatusCheck_5.IsChecked = true;
                    GPS_StatusCheck_6.IsChecked = true;
                }

                // prismOffset is replaced only when at least one offset is non-zero. If all three
                // are zero, it keeps its current value.
                if (gpsCoordOffsetX != 0 || gpsCoordOffsetY != 0 || gpsCoordOffsetZ != 0)
                {
                    prismOffset = new GpsPrismOffset(gpsCoordOffsetX, gpsCoordOffsetY, gpsCoordOffsetZ);
                }
            }
        }

        /// <summary>
        /// Converts a point on the zoomed bitmap to map coordinates. Pixel rows grow downward, so
        /// the row is subtracted from bHeight. The result's Y uses utmXStart and its X uses
        /// utmYStart. For example, with zoom 2, pixWxH 0.5 and bHeight 100, the point (40, 60)
        /// gives Y = (100 - 30) * 0.5 + utmXStart = 35 + utmXStart and X = 20 * 0.5 + utmYStart =
        /// 10 + utmYStart.
        /// </summary>
        private Point ConvertBitmapPointToUtm(Point p)
        {
            return new Point()
            {
                Y = (bHeight - (p.Y / zoom)) * pixWxH + utmXStart,
                X = (p.X / zoom) * pixWxH + utmYStart
            };
        }

        /// <summary>
        /// Writes one swath's traces from startTrace to stopTrace, inclusive, into
        /// _destionationFolder under _newSwathName. It writes an optional .ord, an optional .time,
        /// a .cor or .tsp position file, and then one binary, header and marker file per profile.
        /// All trace numbers in the output are shifted so that startTrace becomes 1.
        /// </summary>
        private void CutSwath(int _swathnumber, string _destionationFolder, int startTrace, int stopTrace, string _newSwathName)
        {
            // First throws if no swath in swathList has this number.
            Swath swath = swathList.Where(x => x.SwathNumber == _swathnumber).First();

            if (raptorProject)
            {
                // The .ord file has one line per profile: the profile index, its channel X offset
                // from channelXOffsetListExport, a zero, and a 1.
                using (StreamWriter sw = new StreamWriter(_destionationFolder + "/" + _newSwathName + ".ord"))
                {
                    for (int i = 0; i < (swath.numberOfProfiles); i++)
                    {
                        sw.WriteLine($"{i} {swath.channelXOffsetListExport[i].ToString("0.000000", CultureInfo.InvariantCulture)} {0.ToString("0.000000", CultureInfo.InvariantCulture)} 1");
                    }
                    sw.Close();
                    sw.Dispose();
                }
            }

            if (swath.timeFileIsLoaded == true)
            {
                using (StreamWriter sw = new StreamWriter(_destionationFolder + "/" + _newSwathName + ".time"))
                {
                    for (int i = 0; i < (swath.linearInterpolatedPosData.Count); i++)
                    {
                        if (swath.linearInterpolatedPosData[i].traceNumber >= startTrace && swath.linearInterpolatedPosData[i].traceNumber <= stopTrace)
                        {
                            var correctedPosData = swath.linearInterpolatedPosData[i].Clone() as PosData;
                            // The PosData is cloned so the swath's own list keeps its original
                            // trace numbers. Adding 1 - startTrace renumbers the traces: with
                            // startTrace 101, trace 101 becomes 1 and trace 150 becomes 50.
                            correctedPosData.traceNumber += (1 - startTrace);
                            sw.WriteLine($"{correctedPosData.traceNumber}\t{correctedPosData.time.ToString("yyyy-MM-dd\tHH:mm:ss:fff")}");
                        }
                    }
                    sw.Close();
                    sw.Dispose();
                }
            }

            var posDataCut = new List<PosData>();

            for (int i = 0; i < swath.linearInterpolatedPosData.Count; i++)
            {
                if (swath.linearInterpolatedPosData[i].traceNumber >= startTrace && swath.linearInterpolatedPosData[i].traceNumber <= stopTrace)
                {
                    // Within the range, only raw coordinates are kept, plus the entries exactly at
                    // the start and stop traces, so the cut's track still reaches both of its
                    // ends.
                    if (swath.linearInterpolatedPosData[i].isRawCoordinate || swath.linearInterpolatedPosData[i].traceNumber == startTrace || swath.linearInterpolatedPosData[i].traceNumber == stopTrace)
                    {
                        var correctedPosData = swath.linearInterpolatedPosData[i].Clone() as PosData;
                        correctedPosData.traceNumber += (1 - startTrace);
                        posDataCut.Add(correctedPosData);
                    }
                }
            }

            // A swath whose positions came from a .cor or GPS file is written back as latitude and
            // longitude in a .cor. Any other swath is written as a .tsp with the swath's stored
            // header lines.
            if (swath.corFileIsLoaded == true || swath.gpsFileIsLoaded == true)
            {
                using (StreamWriter sw = new StreamWriter(_destionationFolder + "/" + _newSwathName + ".cor"))
                {
                    foreach (var pos in posDataCut)
                    {
                        var utmZone = 23;
                        var lon = 0.0;
                        var lat = 0.0;
                        GeoConvertor.UTMtoLL(utmZone, pos.UtmX, pos.UtmY, pos.UtmZone, ref lat, ref lon);
                        // Each line is tab-separated: trace, date and time (the format string
                        // itself contains a tab), latitude, longitude, height with three decimals,
                        // the letter M, and the status.
                        sw.WriteLine(pos.traceNumber.ToString() + "\t" + pos.time.ToString("yyyy-MM-dd\tHH:mm:ss:fff") + "\t" + GeneratePositiveLat(lat) + "\t" + GeneratePositiveLon(lon) + "\t" + pos.z.ToString("0.000", CultureInfo.InvariantCulture) + "\tM\t" + pos.status);
                    }

                    sw.Close();
                    sw.Dispose();
                }
            }
            else
            {
                using (StreamWriter sw = new StreamWriter(_destionationFolder + "/" + _newSwathName + ".tsp"))
                {
                    sw.WriteLine("$VERSION:2");
                    sw.WriteLine("$DATE:" + swath.tspDate);
                    sw.WriteLine("$Time:" + swath.tspTime);
                    sw.WriteLine("$TS Position:" + swath.tspPosition);
                    sw.WriteLine(swath.tspHeader);

                    foreach (var pos in posDataCut)
                    {
                        // Each row lists UtmY before UtmX, then the height and the time of day
                        // without a date.
                        sw.WriteLine(pos.traceNumber.ToString() + "\t" + pos.UtmY.ToString("0.000000", CultureInfo.InvariantCulture) + "\t" + pos.UtmX.ToString("0.000000", CultureInfo.InvariantCulture) + "\t" +
                            pos.z.ToString("0.000", CultureInfo.InvariantCulture) + "\t" + pos.time.ToString("HH:mm:ss:fff") + "\t" + pos.status);
                    }

                    sw.Close();
                    sw.Dispose();
                }
            }

            // One binary and one header file are written per profile, using index x into
            // binaryFilePaths and headerFilePaths. Both collections must have at least
            // numberOfProfiles entries.
            for (var x = 0; x < swath.numberOfProfiles; x++)
            {
                var binExportPath = "";
                // Raptor profiles are named _A01, _A02 and so on. In other projects every profile
                // uses the single name _0.
                if (raptorProject)
                    binExportPath = _destionationFolder + "/" + _newSwathName + "_A" + (x + 1).ToString("00") + ".iprb";
                else
                    binExportPath = _destionationFolder + "/" + _newSwathName + "_0.iprb";

                using (FileStream SourceStream = File.OpenRead(swath.binaryFilePaths.ToArray().ElementAt(x)))
                using (FileStream DestinationStream = File.OpenWrite(binExportPath))
                {
                    // Trace numbers start at 1, so this seeks past the first startTrace - 1 traces.
                    // Each trace takes (bitMode / 8) * samples bytes. For example, startTrace 101
                    // with 16-bit data and 512 samples seeks to 100 * 2 * 512 = 102400.
                    SourceStream.Seek((startTrace - 1) * (swath.bitMode / 8) * swath.samples, SeekOrigin.Begin);
                    byte[] buffer = new byte[1024];
                    int bytesRead;

                    double totalNumberOfBytesRead = 0;
                    // For example, traces 101 to 200 with 16-bit data and 512 samples give 100 * 2
                    // * 512 = 102400 bytes.
                    double totalNumberOfBytesToRead = ((stopTrace - startTrace + 1) * (swath.bitMode / 8) * swath.samples);
                    // Each read asks for at most 1024 bytes and never more than what remains, so
                    // exactly the requested byte count is copied. The loop stops early if the
                    // source file ends first.
                    while (totalNumberOfBytesRead < totalNumberOfBytesToRead && (bytesRead = SourceStream.Read(buffer, 0, (int)Math.Min(1024, totalNumberOfBytesToRead - totalNumberOfBytesRead))) > 0)
                    {
                        DestinationStream.Write(buffer, 0, bytesRead);
                        totalNumberOfBytesRead += bytesRead;
                    }
                }

                var headerFile = swath.headerFilePaths.ToArray().ElementAt(x);

                var headerPath = "";
                if (raptorProject)
                    headerPath = _destionationFolder + "/" + _newSwathName + "_A" + (x + 1).ToString("00") + ".iprh";
                else
                    headerPath = _destionationFolder + "/" + _newSwathName + "_0.iprh";

                var reader = new StreamReader(headerFile);
                var writer = new StreamWriter(headerPath);

                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The header is copied line by line, and the key is the text before the first
                    // colon. Lines without a colon, and keys that are not listed below, are copied
                    // unchanged.
                    var valueToProcess = line.Split(':', 2)[0].Trim();

                    switch (valueToProcess)
                    {
                        case "LAST TRACE":
                            // LAST TRACE becomes the number of traces in the cut. For example,
                            // traces 101 to 200 give 100.
                            writer.WriteLine("LAST TRACE: " + (stopTrace - startTrace + 1));
                            break;

                        case "CH_X_OFFSET":
                            writer.WriteLine("CH_X_OFFSET:" + (swath.channelXOffsetListExport[x].ToString("0.000", CultureInfo.InvariantCulture)));
                            break;

                        case "CH_Y_OFFSET":
                            // The Y offset and the pole height are written as zero, while the X
                            // offset and antenna separation come from the swath's channel list and
                            // the user setting.
                            writer.WriteLine("CH_Y_OFFSET:0");
                            break;

                        case "POSITION POLE HEIGHT":
                            writer.WriteLine("POSITION POLE HEIGHT:0");
                            break;

                        case "ANTENNA SEPARATION":
                            writer.WriteLine("ANTENNA SEPARATION:" + (userAntennaSeperation.ToString("0.000", CultureInfo.InvariantCulture)));
                            break;

                        default:
                            writer.WriteLine(line);
                            break;
                    }
                }

                reader.Close();
                reader.Dispose();

                writer.Close();
                writer.Dispose();

                // Create marker file

                if (swath.markerList != null)
                {
                    // The marker file name depends only on the swath, not on x, so each profile
                    // pass rewrites it with the same lines.
                    using (StreamWriter sw = new StreamWriter(_destionationFolder + "/" + _newSwathName + ".mrk"))
                    {
                        foreach (var surfaceFeature in swath.markerList)
                        {
                            // Marker traces count from 0, trace numbers from 1.
                            if (surfaceFeature.trace >= startTrace - 1 && surfaceFeature.trace <= stopTrace - 1)
                            {
                                // Markers are shifted so that trace startTrace - 1 becomes 0. With
                                // startTrace 101, marker trace 100 becomes 0 and 150 becomes 50,
                                // matching the renumbered trace numbers.
                                sw.WriteLine($"{surfaceFeature.trace - (startTrace - 1)}\t{surfaceFeature.sample}\t100");
                            }
                        }
                        sw.Close();
                        sw.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the cut on a BackgroundWorker so the window stays responsive. The surface-feature
        /// flag travels as the worker argument and comes back as e.Argument in Worker_CutProject.
        /// </summary>
        private void CutProjectOnSeparteThreadAndShowProgress(bool _includeSurfaceFeatures)
        {
            var bgw = new BackgroundWorker
            {
                WorkerReportsProgress = false
            };

            bgw.DoWork += Worker_CutProject;
            //  This event will be raised on the worker thread when the worker starts
            bgw.RunWorkerCompleted += Worker_Cut_Completed;
            //  This event will be raised when the worker is finished with its job

            bgw.RunWorkerAsync(_includeSurfaceFeatures);
        }

        /// <summary>
        /// Finishes a cut after CutProject returns. It writes the selection polygon as a .cutinfo
        /// file, adds the subproject to subprojectData, resets the cut state and offers to open the
        /// result. Because RunWorkerAsync is called from the UI thread, BackgroundWorker raises
        /// this event on the UI thread, so it can use controls directly.
        /// </summary>
        private void Worker_Cut_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failed cut is reported as such, and nothing is written or registered for it.
            if (e.Error != null)
            {
                loadingWindow.Close();
                loading = false;
                MessageBox.Show("Cut failed:\n" + e.Error.Message, "Cut failed");
                return;
            }

            if (subprojectData == null)
            {
                // subprojectData is created on first use, so the first cut in a session starts a
                // new collection.
                subprojectData = new SubprojectData();
            }

            var subproject = new Subproject() { ProjectName = cutProjectName };

            using (StreamWriter sw = new StreamWriter(cutPath + "/" + cutProjectName + ".cutinfo"))
            {
                // Each polygon vertex is written as X, then Y, with six decimals. cutPath and
                // cutProjectName still hold the values CutProject set for this cut.
                foreach (var point in selectPolygon.polygon.Points)
                {
                    var utmPoint = ConvertBitmapPointToUtm(point);

                    sw.WriteLine(utmPoint.X.ToString("0.000000", CultureInfo.InvariantCulture) + "\t" + utmPoint.Y.ToString("0.000000", CultureInfo.InvariantCulture));

                    // The Point is built with the coordinates swapped, so utmCoordinates holds X
                    // from utmPoint.Y and Y from utmPoint.X.
                    subproject.utmCoordinates.Add(new Point(utmPoint.Y, utmPoint.X));
                }
            }

            subprojectData.subprojects.Add(subproject);

            loadingWindow.Close();
            var titleString = "Cut completed";
            var messageString = "Subproject:" + "\n" + cutProjectName + "\n\n" +
                "Exported to:" + "\n" + cutPath + "\n\n" +
                "Do you want to open: " + cutProjectName;
            // Cancelling the interaction mode and calling SetMode before asking to open the cut
            // leaves the window out of selection mode whatever the user answers.
            interactionMode.Cancel();
            SetMode();

            loading = false;
            // CutList is cleared so that the next cut starts from an empty selection.
            CutList.Clear();

            if (MessageBox.Show(messageString, titleString, System.Windows.MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Passes the first binary file of the cut, which is always written as .iprb,
                // along with the cut directory.
                var pathToSubproject = Directory.GetFiles(cutPath, "*.iprb").First();
                mainMenu.openProject(cutPath, pathToSubproject);
            }
        }

        /// <summary>
        /// Runs on the worker thread. It marks loading, shows the progress window, and unboxes the
        /// flag passed to RunWorkerAsync.
        /// </summary>
        private void Worker_CutProject(object sender, DoWorkEventArgs e)
        {
            loading = true;
            ShowProgresWindowWithTitle("Export cut area");
            CutProject((bool)e.Argument);
        }

        /// <summary>
        /// Saves the settings first, while the fields still hold the session's values. It then
        /// closes any open radargram window and drops the swaths and the large view buffers.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            SaveProjectSettings();

            if (radargramWindow != null)
            { radargramWindow.Close(); }

            swathList.Clear();

            wbitmapTopSwathView = null;
            imageTopSwathView = null;
            pixelsTopSwatView = null;
            hasData = null;
            sampleCountTopSwathView = null;
            samplesTopSwathView = null;

            // Forces a collection so the released bitmap and sample arrays are reclaimed now
            // instead of at a later automatic collection.
            GC.Collect();
        }

        private void TOP_VIEW_POINTER_OPEN_SWATH_BUTTON_Click(object sender, RoutedEventArgs e)
        {
            // A negative clickedSwathIndex means no swath is picked, so the button does nothing.
            if (clickedSwathIndex >= 0)
            {
                if (radargramWindow != null)
                {
                    // An open radargram window is reused and switched to the picked swath.
                    // Otherwise a new one is created for that swath's number.
                    radargramWindow.SetSwath(clickedSwathIndex);
                }
                else
                {
                    radargramWindow = new RadargramWindow(clickedProjectFileName, pathToProjectDirectory, swathList[clickedSwathIndex].SwathNumber, 1, this);
                    radargramWindow.Show();
                }

                // Both paths pass on the current top sample and soil velocity and put the cursor
                // at the swath's origin.
                radargramWindow.SetTopSample(SampleBelowZeroLevel);
                radargramWindow.SetSoilVelocity(_soilVelocityControl.Value);
                SetCursorPosition(clickedSwathIndex, 0, 0);
            }
        }

        /// <summary>
        /// Hides the picked swath from the view without removing it from swathList, then switches
        /// the display to selected swaths only and redraws.
        /// </summary>
        private void TOP_VIEW_POINTER_DELETE_SWATH_BUTTON_Click(object sender, RoutedEventArgs e)
        {
            if (clickedSwathIndex >= 0)
            {
                swathList[clickedSwathIndex].Exclude();
                Select_All_Swaths_Checkbox.IsChecked = false;
                Select_Selected_Swaths_Checkbox.IsChecked = true;
                DisplayAllSwaths = false;
                // The pick is cleared to -1 so the pointer buttons do nothing until another swath
                // is clicked.
                clickedSwathIndex = -1;
                gprDataHasBeenLoaded = false;
                interactionMode.Cancel();
                SetMode();

                // The GPR layer is rebuilt only when it is being displayed. The coordinate layer
                // is always refreshed.
                if (displayGprData)
                { Apply(); }
                RefreshCoordinateLayer(true);

                // Setting ItemsSource to null and back makes the combo box read the list again,
                // because a plain list does not announce changes.
                Swath_Combo_Box.ItemsSource = null;
                Swath_Combo_Box.ItemsSource = swathList;
            }
        }

        /// <summary>
        /// Condor export is offered only for Raptor projects. Any other project gets a message and
        /// nothing is exported.
        /// </summary>
        private void Condor_Export_Button_Click(object sender, RoutedEventArgs e)
        {
            if (!raptorProject)
            {
                System.Windows.MessageBox.Show("Currently It's only possible to export Raptor Data to Condor.");
                return;
            }
            CreateCombinedFilesOnSeparteThreadAnnShowProgress();
        }

        /// <summary>
        /// Runs the Condor export on a BackgroundWorker in the same way as a cut, but without an
        /// argument.
        /// </summary>
        private void CreateCombinedFilesOnSeparteThreadAnnShowProgress()
        {
            var bgw = new BackgroundWorker
            {
                WorkerReportsProgress = false
            };

            bgw.DoWork += Worker_Do_Worker_Export;
            bgw.RunWorkerCompleted += Worker_Export_Completed;
            bgw.RunWorkerAsync();
        }

        /// <summary>
        /// Closes the progress window and clears the loading flag once the export worker has
        /// finished.
        /// </summary>
        private void Worker_Export_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            loadingWindow.Close();
            loading = false;
        }

        /// <summary>
        /// Runs on the worker thread. It passes the project directory, the swaths and the project's
        /// surface-feature data to CondorExport.CombineFilesForProject.
        /// </summary>
        private void Worker_Do_Worker_Export(object sender, DoWorkEventArgs e)
        {
            this.loading = true;
            ShowProgresWindowWithTitle("Creating Condor Files");
            CondorExport.CombineFilesForProject(pathToProjectDirectory, swathList, cnfFileForProject, oftprojFileForProject, surfaceFeatureDataForProject, objectFeatureDefinitionsForProject);
        }

        private void Separation_TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var validatedNumber = ParseNumericString((sender as TextBox).Text);
            // The value is stored only when the text parses and differs from the current
            // separation, so typing the same value does not trigger a reload.
            if (validatedNumber.HasValue && validatedNumber.Value != mlProjeSeperation)
            {
                this.mlProjeSeperation = validatedNumber.Value;
                // A new separation marks the project as not loaded, so it is reloaded with the new
                // value when editing ends.
                this.projectHasBeenLoaded = false;
            }
            // Marking the event handled keeps it from reaching any parent handlers.
            e.Handled = true;
        }

        private void Separation_TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Rewrites the box with the stored value to three decimals, so text that did not parse
            // reverts to the last valid separation. The project is then reloaded only if the
            // separation changed.
            Separation_TextBox.Text = mlProjeSeperation.ToString("0.000", CultureInfo.InvariantCulture);
            if (!projectHasBeenLoaded)
            {
                LoadProject();
            }
        }
    }
}
