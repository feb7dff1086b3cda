/*
 * Builds a project from one chosen profile file. The file name selects one of five naming schemes,
 * and the directory is scanned for header files of that scheme. Each distinct swath prefix becomes
 * a Swath holding one RadarProfileTwo per profile, with offsets and positioning files looked up by
 * name prefix. A swath joins swathList only when both its offset data and its positioning files
 * are valid, and its positions are interpolated when a position loader succeeds. Static filters
 * thin a PosData list by distance, status or turning angle. calculateBounds reads the kept swaths,
 * so it belongs after a load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace ViewR
{
    public class Project
    {
        /// <summary>
        /// Directory of the chosen profile file; every lookup below searches only this directory,
        /// and profile paths are built in it.
        /// </summary>
        public string pathToProjectDirectory;
        public string projectName;
        /// <summary>
        /// Cleared at the start of each LoadProject and refilled only with swaths that passed the
        /// offset and positioning checks.
        /// </summary>
        public ObservableCollection<Swath> swathList = new ObservableCollection<Swath>();

        // Dimensions in projected coordinates
        public double maxX;
        /// <summary>
        /// These four are set by calculateBounds from the kept swaths' extents, each widened by 2
        /// on its side.
        /// </summary>
        public double minX;
        public double maxY;
        public double minY;

        /// <summary>
        /// Set by calculateBounds from the spans of the bounds above.
        /// </summary>
        public double widthInMeters;
        public double heightInMeters;

        /// <summary>
        /// Set by calculateBounds; stays null when no kept swath has an interpolated position.
        /// </summary>
        public string utmZoneForProject;

        /// <summary>
        /// Holds one of the swath codes handled in LoadPositioningFiles (0, 1 or 2), or -1.
        /// </summary>
        public int positioningSystem = -1;

        // The swath of the chosen profile file, and the kind of antenna.
        public int selectedSwathIndex;
        /// <summary>
        /// Both flags come from the chosen file's format alone, and isArray is the negation of
        /// isDualChannel.
        /// </summary>
        public bool isDualChannel;
        public bool isArray;

        /// <summary>
        /// Loading runs in the constructor, so any exception thrown while reading the directory or
        /// headers escapes from construction.
        /// </summary>
        public Project(string profileFilepath)
        {
            LoadProject(profileFilepath);
        }

        /// <summary>
        /// Order matters: the format flags set the patterns, the patterns find the swath names,
        /// each swath's header gives its profile count, and only then are profile paths, offsets
        /// and positions loaded.
        /// </summary>
        public void LoadProject(string profileFilepath)
        {
            swathList.Clear();
            pathToProjectDirectory = Path.GetDirectoryName(profileFilepath);
            var filename = Path.GetFileName(profileFilepath);

            // Group 1 of each pattern is the swath name, the project name plus a 3–4 digit swath
            // number. For example, "survey_012_A03.iprb" matches only the first pattern, with
            // swath name "survey_012".
            var isIprbNormal = Regex.Match(filename, @"^(.+_(\d{3,4}))_A(\d{2})\.iprb$" ).Success;
            var isIprbMono = Regex.Match(filename, @"^(.+_(\d{3,4}))_(\d{1})\.iprb$").Success;
            var isIprbCross = Regex.Match(filename, @"^(.+_(\d{3,4}))_raw_(\d{1})\.iprb$").Success;
            var isRadSwath = Regex.Match(filename, @"^(.+_(\d{3,4}))_(\d{2}_(\d{1}))\.rd3").Success;
            var isRadStreet = Regex.Match(filename, @"^(.+_(\d{3,4}))_A(\d{2,3})\.rd3$").Success;

            // Every format names its files project_swath_channel; mono and cross-over files hold
            // the two channels of a dual-frequency antenna, the others one channel of an array.
            projectName = Regex.Match(filename, @"^(.+)_\d{3,4}_").Groups[1].Value;
            isDualChannel = isIprbMono || isIprbCross;
            isArray = !isDualChannel;

            // The if-chain below fills these from the first format flag that is true.
            string headerFilePattern = "";
            string headerFileEndingPattern = "";
            string binaryFileEnding = "";
            string headerFileEnding = "";
            string fileFormatPostfix = "";
            string profileNumberFormat = "";
            int startProfileNumber = 0;

            if (isIprbNormal) {
                headerFilePattern = @"^(.+_(\d{3,4}))_A(\d{2})\.iprh$";
                headerFileEndingPattern = @"_A\d{2}\.iprh$";
                binaryFileEnding = ".iprb";
                headerFileEnding = ".iprh";
                fileFormatPostfix = "A";
                profileNumberFormat = "00";
                startProfileNumber = 1;
            }
            else if (isIprbMono) {
                headerFilePattern = @"^(.+_(\d{3,4}))_(\d{1})\.iprh$";
                headerFileEndingPattern = @"_\d{1}\.iprh$";
                binaryFileEnding = ".iprb";
                headerFileEnding = ".iprh";
                fileFormatPostfix = "";
                profileNumberFormat = "0";
                startProfileNumber = 0;
            }
            else if (isIprbCross) {
                // MessageBox.Show is modal, so loading waits here until the message is dismissed.
                MessageBox.Show("CrossOver Raw");
                headerFilePattern = @"^(.+_(\d{3,4}))_raw_(\d{1})\.iprh$";
                headerFileEndingPattern = @"_raw_\d{1}\.iprh$";
                binaryFileEnding = ".iprb";
                headerFileEnding = ".iprh";
                fileFormatPostfix = "raw_";
                profileNumberFormat = "0";
                startProfileNumber = 0;
            } 
            else if (isRadSwath) {
                MessageBox.Show("Intools");
                headerFilePattern = @"^(.+_(\d{3,4}))_(\d{2})_(\d{1})\.rad$";
                headerFileEndingPattern = @"_\d{2}_\d{1}\.rad$";
                binaryFileEnding = ".rd3";
                headerFileEnding = ".rad";
                // With this postfix, profile n of swath S is named S_00_n.
                fileFormatPostfix = "00_";
                profileNumberFormat = "0";
                startProfileNumber = 0;
            }
            else if (isRadStreet) {
                MessageBox.Show("Mira");

                headerFilePattern = @"^(.+_(\d{3,4}))_A(\d{2,3})\.rad$";
                headerFileEndingPattern = @"_A\d{2,3}\.rad$";
                binaryFileEnding = ".rd3";
                headerFileEnding = ".rad";
                fileFormatPostfix = "A";
                profileNumberFormat = "000";
                startProfileNumber = 0;
            }


            // The directory is listed once. The same array serves every lookup below and is handed
            // to profiles and positioning lookups, so files added afterwards are not seen.
            var projectFiles = Directory.GetFiles(pathToProjectDirectory);

            // A SortedSet collapses the several header files of one swath into a single name and
            // makes swaths load in sorted name order.
            var swathNames = new SortedSet<string>(projectFiles
                .Select(Path.GetFileName)
                .Where(fileName => fileName != null)
                .Select(fileName => Regex.Match(fileName, headerFilePattern))
                .Where(match => match.Success)
                .Select(match => match.Groups[1].Value));



            foreach (var swathName in swathNames) {
                var swath = new Swath();
                swath.swathName = swathName;
                // The trailing digits of the swath name give its number; for example, "survey_012"
                // gives 12.
                swath.SwathNumber = int.Parse(Regex.Match(swathName, @"\d+$").Value);
                swath.ProjectName = projectName;

                // The escaped swath name must start the file name. First throws if no header file
                // matches.
                string headerFilePath = projectFiles.First(s => Regex.IsMatch(Path.GetFileName(s), "^" + Regex.Escape(swathName) + headerFileEndingPattern));

                // The profile array below is sized from numberOfProfiles as it stands after this
                // call.
                swath.LoadHeaderFile(headerFilePath);

                swath.radarProfiles = new RadarProfileTwo[swath.numberOfProfiles];

                // Profile i is numbered i + startProfileNumber, so in the .iprb A format index 0
                // is file A01, while channelIndex stays the zero-based i.
                for (int i = 0; i < swath.radarProfiles.Length; i++) {
                    var profileNumber = i + startProfileNumber;
                    var profile = new RadarProfileTwo();

                    swath.radarProfiles[i] = profile;

                    // For swath "survey_012", profile number 1 gives "survey_012_A01.iprh" in the
                    // .iprb A format and "survey_012_A001.rad" with the three-digit format.
                    string headerFileProfilePath = Path.Combine(pathToProjectDirectory, swathName + "_" + fileFormatPostfix + profileNumber.ToString(profileNumberFormat) + headerFileEnding);
                    string binaryFileProfilePath = Path.Combine(pathToProjectDirectory, swathName + "_" + fileFormatPostfix + profileNumber.ToString(profileNumberFormat) + binaryFileEnding);

                    profile.profileName = swathName + "_" + fileFormatPostfix + profileNumber.ToString(profileNumberFormat);
                    profile.profileNumberName = profileNumber.ToString(profileNumberFormat);
                    profile.SwathName = swathName;
                    profile.SwathNumber = swath.SwathNumber;
                    profile.channelIndex = i;
                    profile.markerList = swath.markerList;

                    // A profile stays in radarProfiles even when AddFilePaths returns false, so
                    // the swath's path lists can be shorter than its profile array.
                    if (profile.AddFilePaths(headerFileProfilePath, binaryFileProfilePath, projectFiles)) {
                        swath.headerFilePaths.Add(headerFileProfilePath);
                        swath.binaryFilePaths.Add(binaryFileProfilePath);
                    }
                }

                // Offset sources differ by format: .iprb A swaths use their .ord file, A-named
                // .rd3 swaths use a .cfb file, and every other format is marked as having valid
                // offsets without reading a file.
                if(isIprbNormal)
                {
                    string ordFile = projectFiles.FirstOrDefault(s => Regex.IsMatch(Path.GetFileName(s), "^" + Regex.Escape(swathName) + @"\.ord$"));
                    if (ordFile != null) {
                        swath.ordFilePath = ordFile;
                        swath.LoadOrdFileForSwath();
                    }
                    else {
                        MessageBox.Show("No .ord file for swath: " + swathName);

                        // Offsets are taken from the header files only when their count equals
                        // numberOfProfiles.
                        string[] headerFilePaths = projectFiles
                            .Where(filePath =>
                                new Regex("^" + Regex.Escape(swathName) + headerFileEndingPattern).IsMatch(Path.GetFileName(filePath)))
                            .ToArray();

                        if (headerFilePaths.Count() == swath.numberOfProfiles) {
                            swath.LoadChannelOffsetFromHeaderFiles(headerFilePaths);
                        }

                    }
                }
                else if(isRadStreet)
                {
                    string cfbFile = projectFiles.FirstOrDefault(s => Regex.IsMatch(Path.GetFileName(s), "^" + Regex.Escape(swathName) + @"\.cfb$"));
                    if (cfbFile != null) {
                        swath.cfbFilePath = cfbFile;
                        swath.LoadCfbFile();
                    }
                }
                else {
                    swath.hasValidOffsetData = true;
                }

                // Positioning files are looked up even for swaths without valid offsets; such
                // swaths are then dropped by the check below.
                LoadPositioningFiles(swath, projectFiles);

                // A swath is kept once both flags hold, even if neither position loader succeeds,
                // in which case no interpolation runs for it here.
                if (swath.hasValidOffsetData && swath.hasValidPositioningFiles) {
                    // Because || short-circuits, .tsp positions are tried only when
                    // LoadGpsPositions returns false.
                    if (swath.LoadGpsPositions() || swath.LoadTspPositions()) {
                        swath.linearInterpolatedPosData = swath.RunLinearInterPolationOnPosList(swath.rawPosDataList);
                        swath.CalculateSpeedForAllPos(swath.linearInterpolatedPosData);
                    }
                    swathList.Add(swath);
                }
            }

            // Selects the swath whose name plus "_" begins the chosen file name. If that swath was
            // dropped, FindIndex gives -1 and Math.Max turns it into 0.
            selectedSwathIndex = Math.Max(0, swathList.ToList().FindIndex(s => filename.StartsWith(s.swathName + "_")));

            // The whole project uses the first kept swath's positioning system. If no swath passed
            // the checks, the project is empty and the system stays unknown (-1).
            positioningSystem = swathList.FirstOrDefault()?.positioningSystem ?? -1;
        }

        /// <summary>
        /// Each lookup takes the first file whose name begins with the escaped swath name followed
        /// by the extension. A code other than 0, 1 or 2 leaves hasValidPositioningFiles unchanged.
        /// </summary>
        public void LoadPositioningFiles(Swath swath, string[] projectFiles)
        {
            switch (swath.positioningSystem) {
                case 0: // no positioning
                    swath.hasValidPositioningFiles = true;
                    break;
                case 1: // Remote GPS (*.tsp)
                    swath.tspFilePath = projectFiles.FirstOrDefault(s => Regex.IsMatch(Path.GetFileName(s), "^" + Regex.Escape(swath.swathName) + @"\.tsp"));


                    if (swath.tspFilePath != null) {
                        swath.hasValidPositioningFiles = true;
                    }
                    else {
                        MessageBox.Show(swath.swathName + "has no valid pos files");
                    }
                    break;
                case 2: // IMU - (*.gps)
                    swath.gpsFilePath = projectFiles.FirstOrDefault(s => Regex.IsMatch(Path.GetFileName(s), "^" + Regex.Escape(swath.swathName) + @"\.gps"));
                    swath.corFilePath = projectFiles.FirstOrDefault(s => Regex.IsMatch(Path.GetFileName(s), "^" + Regex.Escape(swath.swathName) + @"\.cor"));
                    swath.timeFilePath = projectFiles.FirstOrDefault(s => Regex.IsMatch(Path.GetFileName(s), "^" + Regex.Escape(swath.swathName) + @"\.time"));

                    // This condition reduces to: a .cor file alone, or a .gps file together with a
                    // .time file.
                    if ((swath.gpsFilePath != null && swath.timeFilePath != null) ||
                        (swath.corFilePath != null && swath.timeFilePath != null ||
                        (swath.corFilePath != null))) {
                        swath.hasValidPositioningFiles = true;
                    }
                    else {
                        MessageBox.Show(swath.swathName + "has no valid pos files");
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Drops one point of each neighbour pair closer than _maxDistance, then rechecks the same
        /// index. Runs of close points therefore thin out until neighbours are far enough apart.
        /// With points at 0, 0.3, 0.6 and 2, a limit of 1 and no fix points, 0.3 goes, then 0.6,
        /// leaving 0 and 2.
        /// </summary>
        public static void RunDistanceFilterOnSwath(List<PosData> _positionList, double _maxDistance)
        {
            for (int i = 0; i < _positionList.Count - 1; i++) {
                if (_positionList[i].DistanceTo(_positionList[i + 1]) < _maxDistance) {
                    DistanceFilterRemovePosition(_positionList, i);
                    // After a removal, i-- makes the next pass test the same index against its new
                    // neighbour; at i = 0 this goes to -1 and back to 0.
                    i--;
                }
            }
        }

        /// <summary>
        /// The pair's later point is removed, except in two cases. For the last pair, the earlier
        /// point goes so that the final point survives. When only the later point is a TSP fix
        /// point, the earlier one goes so that the fix point is kept.
        /// </summary>
        private static void DistanceFilterRemovePosition(List<PosData> _positionList, int index)
        {
            if (index == _positionList.Count - 2) {
                _positionList.RemoveAt(index);
                return;
            }
            if (_positionList[index + 1].isTspFixPoint) {
                if (_positionList[index].isTspFixPoint) {
                    _positionList.RemoveAt(index + 1);
                    return;
                }
                _positionList.RemoveAt(index);
                return;
            }
            _positionList.RemoveAt(index + 1);
        }

        /// <summary>
        /// Removes positions whose status is not in statusOkList. The first and last positions are
        /// always kept.
        /// </summary>
        public static void RunStatusFilterOnSwath(List<PosData> _posDataList, List<int> statusOkList)
        {
            // Count is reread on every pass, and i-- rechecks the element that moved into slot i.
            // An empty statusOkList removes every interior position.
            for (int i = 0; i < _posDataList.Count; i++) {
                bool posStatusOk = false;

                if (i >= 1 && i < _posDataList.Count - 1) {
                    foreach (int statusInt in statusOkList) {
                        if (_posDataList[i].status == statusInt) {
                            posStatusOk = true;
                            break;
                        }
                    }
                    if (!posStatusOk) {
                        _posDataList.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Removes positions where the track turns by more than _maxAngle degrees, the sharpest
        /// turn first, since a jump of the receiver also bends the track at its neighbours. The
        /// first and last positions are always kept.
        /// </summary>
        public static void RunAngleFilterOnSwath(List<PosData> _positionList, double _maxAngle)
        {
            while (true) {
                int sharpestTurnIndex = -1;
                // Starting from _maxAngle means only turns strictly greater than it are removed.
                double sharpestTurn = _maxAngle;
                for (int i = 1; i < _positionList.Count - 1; i++) {
                    double headingIn = Math.Atan2(_positionList[i].UtmY - _positionList[i - 1].UtmY, _positionList[i].UtmX - _positionList[i - 1].UtmX);
                    double headingOut = Math.Atan2(_positionList[i + 1].UtmY - _positionList[i].UtmY, _positionList[i + 1].UtmX - _positionList[i].UtmX);
                    // IEEERemainder wraps the heading change into -π..π, so a turn from a heading
                    // of 170° to one of -170° counts as 20°, not 340°.
                    double turn = Math.Abs(Math.IEEERemainder(headingOut - headingIn, 2 * Math.PI)) * 180 / Math.PI;
                    if (turn > sharpestTurn) {
                        sharpestTurn = turn;
                        sharpestTurnIndex = i;
                    }
                }
                if (sharpestTurnIndex < 0) {
                    return;
                }
                // Only the worst point goes per pass, so the whole scan repeats, up to n - 2
                // passes for n points.
                _positionList.RemoveAt(sharpestTurnIndex);
            }
        }

        /// <summary>
        /// Each bound ignores swaths whose value for it is exactly 0, each bound separately.
        /// Enumerable.Min and Max throw on an empty sequence, so every bound needs at least one
        /// swath with a nonzero value.
        /// </summary>
        public void calculateBounds()
        {
            var minMaxForValidSwaths = swathList.Where(x => x.MaxUtmX != 0);
            maxX = minMaxForValidSwaths.Max(x => x.MaxUtmX) + 2;
            minMaxForValidSwaths = swathList.Where(x => x.MinUtmX != 0);
            minX = minMaxForValidSwaths.Min(x => x.MinUtmX) - 2;

            minMaxForValidSwaths = swathList.Where(x => x.MaxUtmY != 0);
            maxY = minMaxForValidSwaths.Max(x => x.MaxUtmY) + 2;
            minMaxForValidSwaths = swathList.Where(x => x.MinUtmY != 0);
            minY = minMaxForValidSwaths.Min(x => x.MinUtmY) - 2;

            widthInMeters = Math.Abs(maxY - minY);
            heightInMeters = Math.Abs(maxX - minX);

            // Takes the zone of the first interpolated position, going through the swaths in list
            // order.
            utmZoneForProject = (from swath in swathList
                                 from posData in swath.linearInterpolatedPosData
                                 select posData.UtmZone).FirstOrDefault();
        }

        /// <summary>
        /// Shows a message for each kept swath that has more interpolated positions than traces;
        /// swaths with fewer positions are not reported.
        /// </summary>
        public void printDebugInfo()
        {
            foreach (Swath swath in swathList) {
                if(swath.numberOfTraces != swath.linearInterpolatedPosData.Count) {
                    if (swath.numberOfTraces < swath.linearInterpolatedPosData.Count) {
                        MessageBox.Show("bad!");
                    }
                }
            }
        }
    }
}
