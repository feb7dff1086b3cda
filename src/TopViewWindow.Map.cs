/*
 * Builds the survey map and handles the clicks, filters and cuts on it. The constructor reads the
 * settings and the .mlproj. LoadProject then loads the swaths, filters and interpolates their
 * positions, and sizes the pixel grid from the bounds. It calls CreateMap, which rebuilds the
 * bitmap, cursor and cut polygon before RefreshCoordinateLayer draws the tracks. Apply shows a
 * depth slice: on first use it runs LoadGprData on a worker thread to sum each trace into its
 * pixel, then maps the chosen depth to grey. Mouse handlers follow InteractionMode: pointer clicks
 * pick a swath, while cut mode draws, moves and rotates the area that Cut_Button_Click turns into
 * CutList.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ViewR.Components;
using Path = System.IO.Path;

namespace ViewR
{
    /// <summary>
    /// Map of a survey: the swath tracks on a UTM grid, optionally with a depth slice of the GPR
    /// data, from which swaths are opened in a RadargramWindow, removed, cut out into a
    /// subproject or exported. Bitmap rows grow southward and columns eastward, pixWxH metres a
    /// pixel, from the corner utmXStart (northing) / utmYStart (easting).
    /// </summary>
    public partial class TopViewWindow
    {
        private readonly string profileFilePath;
        private string pathToProjectDirectory;
        private string projectName;
        private string cutPath;
        private string cutProjectName;
        private string cnfFileForProject;
        private string oftprojFileForProject;
        /// <summary>
        /// Filled by Cut_Button_Click with one entry for each run of traces inside the area, and
        /// cleared at the start of each cut.
        /// </summary>
        private readonly List<CutInfo> CutList = new List<CutInfo>();
        /// <summary>
        /// Holds as many zeros as the first swath name has trailing digits, so "Swath007" gives
        /// "000".
        /// </summary>
        private string zeroString = "000";
        private readonly bool raptorProject;
        private string mlProjectType = "";
        private int mlProjTypeNumber;
        private double mlProjeSeperation;

        /// <summary>
        /// Soil velocity runs 30..300 in steps of 1 and is shown without decimals; the constructor
        /// starts it at 100. The angle input spans 1..180, and the distance input 0.01..10 with two
        /// decimals.
        /// </summary>
        private readonly NumericalInput _soilVelocityControl = new(30, 300, 1, "0");
        private readonly NumericalInput _angleFilterControl = new(1, 180, 1, "0");
        private readonly NumericalInput _distanceFilterControl = new(0.01, 10, 0.01, "0.00");

        // Project settings (projectSettings.txt)
        private bool displaySurfaceFeature;
        private bool displayMarkers;
        private double userChannelSpacing;
        /// <summary>
        /// NaN marks that the settings gave no separation; the constructor then takes the first
        /// swath's header value.
        /// </summary>
        private double userAntennaSeperation = double.NaN;
        private bool isTspProject;
        private string userUtmZoneCode;
        private bool enableTspDelayAdjustment;
        private bool autoTspDelayAdjustment;
        private int userDelayInputInMs;
        /// <summary>
        /// GPS statuses kept by the status filter, starting with 1 to 6 all kept; each status check
        /// box adds or removes its own number.
        /// </summary>
        private List<int> GpsStatusFilterList = new List<int> { 1, 2, 3, 4, 5, 6 };
        private bool GPSAngleFilterActivated;
        private double GpsFilterAngle = 1;
        private bool GPSDistanceFilterActivated;
        private double GPSFilterDistance = 0.01;
        private GpsPrismOffset prismOffset = new GpsPrismOffset(0, 0, 0);

        // The map
        private int bHeight;
        /// <summary>
        /// Bitmap size in pixels. LoadProject sets both from the survey bounds and pixWxH, with one
        /// extra pixel so the far edge fits.
        /// </summary>
        private int bWidth;
        /// <summary>
        /// Canvas pixels per bitmap pixel, never below 1; tracks, markers and the cursor are drawn
        /// at bitmap coordinates times zoom.
        /// </summary>
        private double zoom = 1;
        /// <summary>
        /// Metres on the ground covered by one bitmap pixel in each direction.
        /// </summary>
        private double pixWxH = 1;
        private double utmXStart;
        private double utmYStart;
        private List<Swath> swathList = new List<Swath>();
        private SubprojectData subprojectData;
        private SelectPolygon selectPolygon;
        private SwathCursor swathCursor;
        private TopViewHorizontalScale horizontalScale;
        private TopviewVerticalScale verticalScale;
        private WriteableBitmap wbitmapTopSwathView;
        private Image imageTopSwathView;
        private byte[] pixelsTopSwatView;
        /// <summary>
        /// The tracks and marker symbols currently on MapCanvas, kept so that a redraw removes just
        /// them and leaves the bitmap, cursor and cut polygon in place.
        /// </summary>
        private readonly List<UIElement> coordinateLayer = new List<UIElement>();
        /// <summary>
        /// One thinned track per swath in unzoomed bitmap coordinates, indexed like swathList and
        /// including hidden swaths, so index i refers to the same swath in both.
        /// </summary>
        private List<List<Point>> trackPoints = new List<List<Point>>();

        // Per pixel: whether a trace lies in it, how many, and the sums of their samples below the
        // zero level, depth after depth (sample d of pixel p at d * pixels + p).
        private bool[] hasData;
        /// <summary>
        /// Number of traces summed into each pixel; hasData is true exactly where this is above
        /// zero, which the divide in Apply relies on.
        /// </summary>
        private int[] sampleCountTopSwathView;
        private float[] samplesTopSwathView;
        /// <summary>
        /// Number of depths in the slice data: the largest sample count among the loaded swaths.
        /// </summary>
        private int depthCount;

        private ProgressBarWindow loadingWindow;
        private readonly InteractionMode interactionMode = new InteractionMode();
        private readonly MainWindow mainMenu;
        /// <summary>
        /// Set while Apply waits for LoadGprData; calls to Apply during that time return at once.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Index into swathList of the picked swath, or -1 for none; its track is drawn in red.
        /// </summary>
        private int clickedSwathIndex = -1;
        private string clickedProjectFileName;
        /// <summary>
        /// Depth of the slice, in samples below each channel's zero level.
        /// </summary>
        private int SampleBelowZeroLevel;
        private double contrast;
        private bool DisplayAllSwaths = true;
        private bool gprDataHasBeenLoaded;
        private bool displayGprData;
        private List<(int swathNumber, int trace, int sample)> surfaceFeatureDataForProject;
        private ObjectFeatureDefinitions objectFeatureDefinitionsForProject;
        private bool projectHasBeenLoaded;
        private bool useImportedPosSource;
        private List<PosData> importedPositions;

        // Drawing the cut area
        private bool isDrawingPolygon;
        /// <summary>
        /// Drag states of the cut area, set on mouse down and all cleared on mouse up. lastMapPoint
        /// holds the previous mouse position in canvas coordinates, so each move applies only the
        /// change since the last event.
        /// </summary>
        private bool isMovingPolygon;
        private bool isRotatingPolygon;
        private Point lastMapPoint;

        /// <summary>
        /// Auto gain of the depth slice, by sample below the zero level; the radargram window
        /// opened from here takes it over.
        /// </summary>
        public double[] autoGainArray;

        /// <summary>
        /// The radargram window opened from the map, or null; soil velocity and contrast changes
        /// are passed on to it.
        /// </summary>
        public RadargramWindow radargramWindow;

        public TopViewWindow(string profileFilePath, MainWindow mainMenu)
        {
            this.profileFilePath = profileFilePath;
            this.mainMenu = mainMenu;
            pathToProjectDirectory = Path.GetDirectoryName(profileFilePath);
            // Raptor surveys have one .iprb file a channel, named _A01, _A02 and so on.
            raptorProject = Regex.IsMatch(Path.GetFileName(profileFilePath), @"_A\d{2}\.iprb$");

            InitializeComponent();

            // Setting Value does not raise OnChange, so this start value is not sent to any
            // radargram window.
            _soilVelocityControl.Value = 100;
            _soilVelocityControl.OnChange += () =>
            {
                radargramWindow?.SetSoilVelocity(_soilVelocityControl.Value);
                UpdateStatus();
            };
            // A change of either filter value reloads the whole project through
            // ApplyGpsFilterSettings.
            _angleFilterControl.OnChange += ApplyGpsFilterSettings;
            _distanceFilterControl.OnChange += ApplyGpsFilterSettings;
            SoilVelocityInput.Content = _soilVelocityControl;
            AngleFilterInput.Content = _angleFilterControl;
            DistanceFilterInput.Content = _distanceFilterControl;

            horizontalScale = new TopViewHorizontalScale(HorizontalScaleCanvas);
            verticalScale = new TopviewVerticalScale(VerticalScaleCanvas);

            // Comes before LoadProject, which reads the position filter and import fields.
            LoadProjectSettings();
            // The .mlproj is read once, so that a separation typed later is kept through reloads.
            string mlProjectFile = Directory.GetFiles(pathToProjectDirectory, "*.mlproj").FirstOrDefault();
            if (mlProjectFile != null)
            {
                // Lines have the form "KEY: value", split at the first colon only, and unknown
                // keys are skipped. TYPE and SEPARATION must parse as numbers in invariant
                // notation, or the constructor throws.
                foreach (string line in File.ReadLines(mlProjectFile).Where(l => l.Contains(':')))
                {
                    string value = line.Split(':', 2)[1].Trim();
                    switch (line.Split(':', 2)[0].Trim())
                    {
                        case "ML_PROJECT_TYPE":
                            mlProjectType = value;
                            break;
                        case "TYPE":
                            mlProjTypeNumber = int.Parse(value);
                            break;
                        case "SEPARATION":
                            mlProjeSeperation = double.Parse(value, CultureInfo.InvariantCulture);
                            break;
                    }
                }
            }
            // Without a .mlproj or a SEPARATION line this shows 0.000.
            Separation_TextBox.Text = mlProjeSeperation.ToString("0.000", CultureInfo.InvariantCulture);
            LoadProject();
            // Without ANTENNA_SEPARATION in the settings the survey's own header gives it.
            if (double.IsNaN(userAntennaSeperation))
            {
                // The survey must have at least one swath at this point.
                userAntennaSeperation = swathList[0].talonAntennaSeparation;
            }

            Pointer_Mode_Radiobutton.IsChecked = true;
        }

        /// <summary>
        /// Loads the survey with the position filters and source of the settings, and lays out the
        /// map over the bounds of its positions. Swaths removed from the map stay removed.
        /// </summary>
        private void LoadProject()
        {
            var project = new Project(profileFilePath);
            projectName = project.projectName;
            Title = projectName;
            isTspProject = project.positioningSystem == 1;
            // The numbers of the swaths removed from the map are taken from the old list before it
            // is replaced, and those swaths are excluded again below.
            List<int> excludedSwathNumbers = swathList.Where(s => !s.isIncluded).Select(s => s.SwathNumber).ToList();
            swathList = project.swathList.ToList();
            zeroString = new string('0', Regex.Match(swathList[0].swathName, @"\d+$").Length);

            foreach (Swath swath in swathList)
            {
                if (excludedSwathNumbers.Contains(swath.SwathNumber))
                {
                    swath.Exclude();
                }
                swath.useImportedPosSource = useImportedPosSource;
                // Imported positions carry no GPS status, so the status filter is for the others.
                bool imported = useImportedPosSource && importedPositions != null;
                if (imported)
                {
                    swath.LoadImportedPositions(importedPositions);
                }
                // Swaths without raw positions skip filtering, interpolation and speed; the code
                // that later uses positions checks for an empty interpolated list.
                if (swath.rawPosDataList.Count == 0)
                {
                    continue;
                }

                // Filters run in a fixed order on the raw list: status (not for imported
                // positions), then distance, then angle. The interpolated list and the speeds are
                // built from what remains.
                if (!imported)
                {
                    Project.RunStatusFilterOnSwath(swath.rawPosDataList, GpsStatusFilterList);
                }
                if (GPSDistanceFilterActivated)
                {
                    Project.RunDistanceFilterOnSwath(swath.rawPosDataList, GPSFilterDistance);
                }
                if (GPSAngleFilterActivated)
                {
                    Project.RunAngleFilterOnSwath(swath.rawPosDataList, GpsFilterAngle);
                }
                swath.linearInterpolatedPosData = swath.RunLinearInterPolationOnPosList(swath.rawPosDataList);
                swath.CalculateSpeedForAllPos(swath.linearInterpolatedPosData);
            }

            // calculateBounds supplies the minimum northing and easting, used as the bitmap
            // corner, and the extent in metres.
            project.calculateBounds();
            utmXStart = project.minX;
            utmYStart = project.minY;
            // The slice data holds every depth of every pixel, so the pixels grow with the area to
            // keep it near 200 MB.
            pixWxH = Math.Max(0.1, Math.Sqrt(project.widthInMeters * project.heightInMeters * swathList.Max(s => s.samples) / 5e7));
            bWidth = (int)Math.Ceiling(project.widthInMeters / pixWxH) + 1;
            bHeight = (int)Math.Ceiling(project.heightInMeters / pixWxH) + 1;
            // The initial zoom brings the longer side to about 800 canvas pixels: 800 / 449 = 1.78
            // in the example above, and larger bitmaps start at 1.
            zoom = Math.Max(1, 800.0 / Math.Max(bWidth, bHeight));

            cnfFileForProject = Directory.GetFiles(pathToProjectDirectory, "*.cnf").FirstOrDefault();
            oftprojFileForProject = Directory.GetFiles(pathToProjectDirectory, "*.oftproj").FirstOrDefault();
            objectFeatureDefinitionsForProject = new ObjectFeatureDefinitions();
            if (cnfFileForProject != null)
            {
                objectFeatureDefinitionsForProject.LoadObjectFeatureDefinitionsFromFile(cnfFileForProject);
            }
            // RefreshCoordinateLayer takes the definition whose Code is "Marker" with First, so
            // one must be present once this has run.
            objectFeatureDefinitionsForProject.AddDefinitionForMarker(16);
            // One (swath number, trace, sample) entry for each marker, for the export of surface
            // features.
            surfaceFeatureDataForProject = swathList
                .Where(s => s.markerList != null)
                .SelectMany(s => s.markerList.Select(m => (s.SwathNumber, m.trace, m.sample)))
                .ToList();

            // The picked index and the summed slice data belong to the old swath list and pixel
            // grid, so both are reset before the map is rebuilt.
            clickedSwathIndex = -1;
            gprDataHasBeenLoaded = false;
            CreateMap();
            Swath_Combo_Box.ItemsSource = swathList;
            if (displayGprData)
            {
                Apply();
            }
            UpdateStatus();
            projectHasBeenLoaded = true;
        }

        private void CreateMap()
        {
            // Clearing the canvas drops the old image, cursor, polygon and tracks, so all of them
            // are created anew below, in drawing order.
            MapCanvas.Children.Clear();
            coordinateLayer.Clear();

            // Gray8 holds one byte a pixel, so the stride passed to WritePixels is bWidth.
            wbitmapTopSwathView = new WriteableBitmap(bWidth, bHeight, 96, 96, PixelFormats.Gray8, null);
            pixelsTopSwatView = new byte[bWidth * bHeight];
            ClearMapBitmap();
            imageTopSwathView = new Image { Source = wbitmapTopSwathView, Stretch = Stretch.None };
            // Nearest neighbour keeps zoomed pixels as sharp squares instead of blurring them.
            RenderOptions.SetBitmapScalingMode(imageTopSwathView, BitmapScalingMode.NearestNeighbor);
            MapCanvas.Children.Add(imageTopSwathView);

            swathCursor = new SwathCursor(MapCanvas);
            selectPolygon = new SelectPolygon(MapCanvas, RotateHandle_MouseLeftButtonDown);

            // Tracks are computed from the positions here because the pixel grid has just changed.
            RefreshCoordinateLayer(true);
            ApplyZoom();
        }

        private void ClearMapBitmap()
        {
            Array.Fill(pixelsTopSwatView, (byte)255);
            wbitmapTopSwathView.WritePixels(new Int32Rect(0, 0, bWidth, bHeight), pixelsTopSwatView, bWidth, 0);
        }

        private Point UtmToBitmapPoint(double utmX, double utmY)
        {
            // Easting gives x, and northing gives y counted from the bottom so that north is up.
            // With pixWxH 0.5 and bHeight 201, a point 10 m east and 20 m north of the corner
            // gives x = 20 and y = 201 - 40 = 161.
            return new Point((utmY - utmYStart) / pixWxH, bHeight - (utmX - utmXStart) / pixWxH);
        }

        private bool IsShown(Swath swath)
        {
            return DisplayAllSwaths || swath.isIncluded;
        }

        private void ApplyZoom()
        {
            // Only the image is scaled by a transform. The canvas is resized to the zoomed extent
            // so the scroll viewer scrolls over it, and the overlays are redrawn at zoomed
            // coordinates.
            imageTopSwathView.RenderTransform = new ScaleTransform(zoom, zoom);
            MapCanvas.Width = bWidth * zoom;
            MapCanvas.Height = bHeight * zoom;

            RefreshCoordinateLayer(false);
            swathCursor.Draw(zoom);
            if (interactionMode.Current == InteractionMode.Mode.Cut)
            {
                selectPolygon.Draw(zoom);
            }

            // The horizontal scale runs over easting from utmYStart and the vertical one over
            // northing from utmXStart, each across the bitmap's extent in metres.
            horizontalScale.SetMaxMin(utmYStart, bWidth * pixWxH, pixWxH);
            horizontalScale.Draw(MapCanvas.Width, MapCanvas.Width, zoom);
            verticalScale.SetMaxMin(utmXStart, bHeight * pixWxH, pixWxH);
            verticalScale.DrawVScale(MapCanvas.Height, MapCanvas.Height, zoom);
        }

        /// <summary>
        /// Draws the track of every shown swath, the clicked one in red, and its markers when they
        /// are shown. With recalculateTracks the tracks are taken anew from the positions, as after
        /// a load or a removal; without, the same tracks are drawn at the current zoom.
        /// </summary>
        public void RefreshCoordinateLayer(bool recalculateTracks)
        {
            if (recalculateTracks)
            {
                // At most about 2000 points a track
                trackPoints = swathList.Select(swath => swath.linearInterpolatedPosData
                    .Where((pos, i) => i % Math.Max(1, swath.linearInterpolatedPosData.Count / 2000) == 0)
                    .Select(pos => UtmToBitmapPoint(pos.UtmX, pos.UtmY))
                    .ToList()).ToList();
            }

            coordinateLayer.ForEach(element => MapCanvas.Children.Remove(element));
            coordinateLayer.Clear();

            ObjectFeatureDefinition markerDefinition = objectFeatureDefinitionsForProject.objectFeatureList.First(d => d.Code == "Marker");
            // The loop runs over all swaths and skips hidden ones, so i stays the index into
            // trackPoints and the compare with clickedSwathIndex holds.
            for (int i = 0; i < swathList.Count; i++)
            {
                Swath swath = swathList[i];
                if (!IsShown(swath))
                {
                    continue;
                }

                coordinateLayer.Add(new Polyline
                {
                    Tag = "Track",
                    Points = new PointCollection(trackPoints[i].Select(p => new Point(p.X * zoom, p.Y * zoom))),
                    Stroke = i == clickedSwathIndex ? Brushes.Red : Brushes.DarkBlue,
                    StrokeThickness = i == clickedSwathIndex ? 3 : 1.5
                });

                if (displayMarkers && swath.markerList != null && swath.linearInterpolatedPosData.Count > 0)
                {
                    foreach (var marker in swath.markerList)
                    {
                        // A marker's trace is clamped into the position list, so markers past the
                        // last position sit on it.
                        PosData pos = swath.linearInterpolatedPosData[Math.Clamp(marker.trace, 0, swath.linearInterpolatedPosData.Count - 1)];
                        Point p = UtmToBitmapPoint(pos.UtmX, pos.UtmY);
                        var symbol = new TextBlock { Text = markerDefinition.Character, FontSize = markerDefinition.Size, Foreground = new SolidColorBrush(markerDefinition.color) };
                        Canvas.SetLeft(symbol, p.X * zoom);
                        // Raised by the symbol size so the text sits above its position.
                        Canvas.SetTop(symbol, p.Y * zoom - markerDefinition.Size);
                        coordinateLayer.Add(symbol);
                    }
                }
            }

            coordinateLayer.ForEach(element => MapCanvas.Children.Add(element));
        }

        /// <summary>
        /// Puts the swath cursor on a channel's position at a trace; trace -1 takes it away.
        /// </summary>
        public void SetCursorPosition(int swathIndex, int profileIndex, int traceIndex)
        {
            if (traceIndex < 0 || swathIndex < 0 || swathIndex >= swathList.Count || swathList[swathIndex].linearInterpolatedPosData.Count == 0)
            {
                swathCursor.Remove();
                return;
            }

            List<PosData> positions = swathList[swathIndex].linearInterpolatedPosData;
            PosData pos = positions[Math.Min(traceIndex, positions.Count - 1)];
            // profileIndex picks the channel's shifted position, clamped to the channels the
            // position holds; traces beyond the positions use the last one.
            int channel = Math.Clamp(profileIndex, 0, pos.UtmXShifted.Length - 1);
            swathCursor.SetPoistion(UtmToBitmapPoint(pos.UtmXShifted[channel], pos.UtmYShifted[channel]), pos.angleDegrees);
            swathCursor.Draw(zoom);
        }

        public void SetTopSample(int sampleBelowZeroLevel)
        {
            SampleBelowZeroLevel = sampleBelowZeroLevel;
            UpdateStatus();
            // Only redraws a slice that is already loaded; a hidden or unloaded slice is left
            // alone until Apply runs for another reason.
            if (displayGprData && gprDataHasBeenLoaded)
            {
                Apply();
            }
        }

        public void SetContrast(double newContrast)
        {
            // Moving the slider raises Contrast_Slider_ValueChanged, which stores the value and
            // redraws.
            Contrast_Slider.Value = newContrast;
        }

        public void SetSoilVelocity(double newVelocity)
        {
            // Setting Value raises no OnChange, so the value is not sent back to the radargram
            // window.
            _soilVelocityControl.Value = newVelocity;
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            Swath swath = swathList.FirstOrDefault();
            if (swath == null)
            {
                return;
            }
            // The depth uses the first swath's header antenna separation and sample frequency,
            // with the current soil velocity.
            double depth = RadarDataFunctions.CalculateDepthFromSample(SampleBelowZeroLevel, 0, swath.talonAntennaSeparation, _soilVelocityControl.Value, swath.sampleFrequency);
            Status_Text.Text = string.Format(CultureInfo.InvariantCulture, "Depth slice: {0} samples below the zero level, {1:0.00} m", SampleBelowZeroLevel, depth);
        }

        /// <summary>
        /// Draws the depth slice at SampleBelowZeroLevel into the map, reading the GPR data of the
        /// shown swaths first when it has not been read since they changed.
        /// </summary>
        private async void Apply()
        {
            // A call made during a load returns without redrawing; the load's own continuation
            // draws the slice at whatever depth is current by then.
            if (loading)
            {
                return;
            }

            if (!gprDataHasBeenLoaded)
            {
                loading = true;
                ShowProgresWindowWithTitle("Loading GPR data");
                // The shown swaths are listed on the UI thread before the worker starts, and the
                // worker reads only that list.
                List<Swath> shownSwaths = swathList.Where(IsShown).ToList();
                await Task.Run(() => LoadGprData(shownSwaths));
                loadingWindow.Close();
                loading = false;
                // Set only after the load, so the next Apply draws from the sums without reading
                // the data again.
                gprDataHasBeenLoaded = true;
            }

            int pixels = bWidth * bHeight;
            // Depths beyond the deepest sample use the last one.
            int depth = Math.Clamp(SampleBelowZeroLevel, 0, depthCount - 1);
            double gain = autoGainArray[depth] * RadarDataFunctions.CalculateContrastFactor(contrast);
            // Each pixel shows the mean of its traces at this depth, times gain, divided by 256,
            // plus 128. A mean of 1000 with gain 2.56 gives 10 + 128 = 138, and results outside
            // 0..255 are clamped. hasData guards the divide, since the count is above zero exactly
            // where it is set.
            for (int p = 0; p < pixels; p++)
            {
                // Zero amplitude is mid-grey, as in the radargrams; pixels without data are white.
                pixelsTopSwatView[p] = hasData[p]
                    ? (byte)Math.Clamp(samplesTopSwathView[depth * pixels + p] / sampleCountTopSwathView[p] * gain / 256 + 128, 0, 255)
                    : (byte)255;
            }
            wbitmapTopSwathView.WritePixels(new Int32Rect(0, 0, bWidth, bHeight), pixelsTopSwatView, bWidth, 0);
        }

        /// <summary>
        /// Reads every channel with dewow and background removal, as the radargram window shows
        /// them in step with the map, and adds each trace to the pixel of its channel's position.
        /// The auto gain comes from the mean amplitude of all channels below their zero levels.
        /// </summary>
        private void LoadGprData(List<Swath> swaths)
        {
            int pixels = bWidth * bHeight;
            // Every swath gets the same number of depths, that of the longest; shorter channels
            // leave their deepest entries at zero.
            depthCount = swaths.Max(s => s.samples);
            samplesTopSwathView = new float[depthCount * pixels];
            sampleCountTopSwathView = new int[pixels];
            hasData = new bool[pixels];
            var avgTrace = new double[depthCount];
            int profileCount = 0;

            foreach (Swath swath in swaths.Where(s => s.linearInterpolatedPosData.Count > 0))
            {
                // Swaths without zero levels have them found first; the list is then read by
                // channel index.
                if (swath.zeroLevelList.Count == 0)
                {
                    RadarDataFunctions.FindZeroLevelsForSwath(swath, 100);
                }

                for (int c = 0; c < swath.binaryFilePaths.Count; c++)
                {
                    var profileData = new ProfileData { pathToHeaderFile = swath.headerFilePaths[c], pathToBinaryFile = swath.binaryFilePaths[c] };
                    profileData.ReadHeaderFile();
                    var profile = new RadarProfile(profileData);
                    profile.Read();
                    profile.Filter(true, true, false, false, false);

                    int zeroLevel = swath.zeroLevelList[c];
                    // Depth d of a channel is sample zeroLevel + d, so depth 0 is the zero level
                    // itself in every channel.
                    int depths = profile.NumberOfSamples - zeroLevel;
                    for (int d = 0; d < depths; d++)
                    {
                        // The mean amplitude of each depth is summed over channels and averaged at
                        // the end for the auto gain.
                        avgTrace[d] += profile.MeanAmplitude[zeroLevel + d];
                    }
                    profileCount++;

                    for (int t = 0; t < profile.NumberOfTraces; t++)
                    {
                        // Trace t takes the interpolated position with the same index, or the last
                        // one when the channel has more traces than positions.
                        PosData pos = swath.linearInterpolatedPosData[Math.Min(t, swath.linearInterpolatedPosData.Count - 1)];
                        int channel = Math.Min(c, pos.UtmXShifted.Length - 1);
                        Point point = UtmToBitmapPoint(pos.UtmXShifted[channel], pos.UtmYShifted[channel]);
                        int x = (int)point.X, y = (int)point.Y;
                        // Positions outside the bitmap are skipped. Casting truncates, so a point
                        // at x = 12.7 falls in column 12.
                        if (x < 0 || x >= bWidth || y < 0 || y >= bHeight)
                        {
                            continue;
                        }

                        // Row-major pixel index; depth d of that pixel is stored at d * pixels +
                        // pixel.
                        int pixel = y * bWidth + x;
                        hasData[pixel] = true;
                        sampleCountTopSwathView[pixel]++;
                        for (int d = 0; d < depths; d++)
                        {
                            samplesTopSwathView[d * pixels + pixel] += profile.Radargram[t, zeroLevel + d];
                        }
                    }
                }
            }

            // The summed mean amplitudes are divided by the number of channels read, at least 1,
            // so swaths without positions leave zeros instead of dividing by zero. The first swath
            // supplies the other parameters of the gain.
            autoGainArray = RadarDataFunctions.CalculateGainArrayForAvgTrae(swaths.First(), avgTrace.Select(v => v / Math.Max(1, profileCount)).ToArray(), depthCount);
        }

        /// <summary>
        /// Shows a progress window; callable from a worker thread.
        /// </summary>
        private void ShowProgresWindowWithTitle(string title)
        {
            // Dispatcher.Invoke runs the window creation on the UI thread and waits for it, so
            // loadingWindow is set when this returns.
            Dispatcher.Invoke(() =>
            {
                loadingWindow = new ProgressBarWindow(title) { Owner = this };
                loadingWindow.loadingProgressBar.IsIndeterminate = true;
                loadingWindow.Show();
            });
        }

        /// <summary>
        /// Shows the controls of the current mode: in pointer mode those for the clicked swath, in
        /// cut mode the cut button once an area is drawn.
        /// </summary>
        private void SetMode()
        {
            bool cutMode = interactionMode.Current == InteractionMode.Mode.Cut;
            Pointer_Mode_Radiobutton.IsChecked = !cutMode;
            Cut_Mode_Radiobutton.IsChecked = cutMode;
            // The swath controls appear only in pointer mode, and only with a swath picked.
            Pointer_Panel.Visibility = !cutMode && clickedSwathIndex >= 0 ? Visibility.Visible : Visibility.Collapsed;
            Cut_Panel.Visibility = cutMode ? Visibility.Visible : Visibility.Collapsed;

            if (!cutMode)
            {
                // An empty area at the corner hides the polygon and its handles.
                selectPolygon.SetFirstCorner(new Point());
                selectPolygon.Draw(zoom);
            }
            // The cut button is enabled only in cut mode, and only when Confirm reports an area.
            Cut_Button.IsEnabled = cutMode && selectPolygon.Confirm();
        }

        private void Mode_Radiobutton_Checked(object sender, RoutedEventArgs e)
        {
            // The state machine ignores StartCut in cut mode and Cancel in pointer mode, so a
            // repeated check changes nothing.
            if (sender == Cut_Mode_Radiobutton)
            {
                interactionMode.StartCut();
            }
            else
            {
                interactionMode.Cancel();
            }
            SetMode();
        }

        private void MapCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(MapCanvas);
            if (interactionMode.Current == InteractionMode.Mode.Pointer)
            {
                SelectSwathAt(p);
                return;
            }

            lastMapPoint = p;
            // A press on an existing area that has a size starts a move; a press anywhere else
            // starts a new area at the unzoomed point.
            if (e.OriginalSource == selectPolygon.polygon && selectPolygon.Confirm())
            {
                isMovingPolygon = true;
            }
            else
            {
                selectPolygon.SetFirstCorner(new Point(p.X / zoom, p.Y / zoom));
                selectPolygon.Draw(zoom);
                isDrawingPolygon = true;
            }
            // Capturing the mouse keeps move and up events coming when the pointer leaves the
            // canvas during a drag.
            MapCanvas.CaptureMouse();
        }

        private void RotateHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            lastMapPoint = e.GetPosition(MapCanvas);
            isRotatingPolygon = true;
            MapCanvas.CaptureMouse();
            // Marking the press handled keeps bubbling handlers that skip handled events from
            // acting on it.
            e.Handled = true;
        }

        private void MapCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(MapCanvas);
            if (isDrawingPolygon)
            {
                // The area is kept in unzoomed bitmap coordinates, so canvas positions and move
                // distances are divided by zoom.
                selectPolygon.SetLastCorner(new Point(p.X / zoom, p.Y / zoom));
            }
            else if (isMovingPolygon)
            {
                selectPolygon.Move((p.X - lastMapPoint.X) / zoom, (p.Y - lastMapPoint.Y) / zoom);
            }
            else if (isRotatingPolygon)
            {
                var center = new Point(selectPolygon.centerPoint.X * zoom, selectPolygon.centerPoint.Y * zoom);
                // AngleBetween gives the signed angle in degrees from the previous mouse direction
                // to the current one, both taken from the zoomed centre.
                selectPolygon.RotateAroundCenter(Vector.AngleBetween(lastMapPoint - center, p - center));
            }
            lastMapPoint = p;
        }

        private void MapCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isDrawingPolygon || isMovingPolygon || isRotatingPolygon)
            {
                isDrawingPolygon = false;
                isMovingPolygon = false;
                isRotatingPolygon = false;
                MapCanvas.ReleaseMouseCapture();
                // Shows the handles once the area has a size.
                selectPolygon.Confirm();
                selectPolygon.Draw(zoom);
                // SetMode enables the cut button now that the area may have a size.
                SetMode();
            }
        }

        /// <summary>
        /// Picks the shown swath whose track passes within 10 pixels of the click.
        /// </summary>
        private void SelectSwathAt(Point p)
        {
            int nearestSwath = -1;
            // Starts at the 10 pixel limit, so only closer points count; with none, the combo box
            // is set to -1 and the selection cleared. Distances are in zoomed canvas pixels and
            // use the thinned track points.
            double nearestDistance = 10;
            for (int i = 0; i < swathList.Count; i++)
            {
                if (!IsShown(swathList[i]))
                {
                    continue;
                }
                foreach (Point trackPoint in trackPoints[i])
                {
                    double distance = (new Point(trackPoint.X * zoom, trackPoint.Y * zoom) - p).Length;
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestSwath = i;
                    }
                }
            }
            Swath_Combo_Box.SelectedIndex = nearestSwath;
        }

        private void Swath_Combo_Box_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            clickedSwathIndex = Swath_Combo_Box.SelectedIndex;
            if (clickedSwathIndex >= 0)
            {
                clickedProjectFileName = Path.GetFileNameWithoutExtension(swathList[clickedSwathIndex].binaryFilePaths[0]);
            }
            SetMode();
            // Redraws the tracks so the new pick is red and the old one blue again.
            RefreshCoordinateLayer(false);
        }

        /// <summary>
        /// Each run of traces of a shown swath whose position lies inside the area becomes a cut.
        /// </summary>
        private void Cut_Button_Click(object sender, RoutedEventArgs e)
        {
            PointCollection outline = selectPolygon.polygon.Points;
            // The polygon's points are in zoomed canvas coordinates, so each position is scaled by
            // zoom before the containment test.
            var area = new PathGeometry(new[] { new PathFigure(outline[0], new[] { new PolyLineSegment(outline.Skip(1), true) }, true) });

            CutList.Clear();
            foreach (Swath swath in swathList.Where(IsShown))
            {
                List<PosData> positions = swath.linearInterpolatedPosData;
                int startTrace = -1;
                for (int i = 0; i < positions.Count; i++)
                {
                    Point p = UtmToBitmapPoint(positions[i].UtmX, positions[i].UtmY);
                    bool inside = area.FillContains(new Point(p.X * zoom, p.Y * zoom));
                    // A run starts at the first inside position and ends at the last inside one,
                    // or at the final position if that is still inside. Positions with trace
                    // numbers 10 to 20 inside and 21 outside give a cut of 10..20.
                    if (inside && startTrace < 0)
                    {
                        // Trace numbers come from the positions, not from their index in the list.
                        startTrace = positions[i].traceNumber;
                    }
                    if (startTrace >= 0 && (!inside || i == positions.Count - 1))
                    {
                        CutList.Add(new CutInfo { SwathNumber = swath.SwathNumber, StartTrace = startTrace, StopTrace = inside ? positions[i].traceNumber : positions[i - 1].traceNumber });
                        startTrace = -1;
                    }
                }
            }

            if (CutList.Count == 0)
            {
                MessageBox.Show("No traces lie inside the selected area.");
                return;
            }
            CutProjectOnSeparteThreadAndShowProgress(Include_Surface_Features_Checkbox.IsChecked == true);
        }

        private void GPS_StatusCheck_Click(object sender, RoutedEventArgs e)
        {
            var checkBox = (CheckBox)sender;
            int status = int.Parse((string)checkBox.Tag);
            // Removing first and adding back only when checked keeps each status in the list at
            // most once.
            GpsStatusFilterList.Remove(status);
            if (checkBox.IsChecked == true)
            {
                GpsStatusFilterList.Add(status);
            }
            // The whole project is read again, so the filters start from unfiltered positions.
            LoadProject();
        }

        private void GPS_Filter_Checkbox_Click(object sender, RoutedEventArgs e)
        {
            ApplyGpsFilterSettings();
        }

        private void ApplyGpsFilterSettings()
        {
            GPSAngleFilterActivated = GPS_Angle_Checkbox.IsChecked == true;
            GPSDistanceFilterActivated = GPS_Distance_Filter_Checkbox.IsChecked == true;
            GpsFilterAngle = _angleFilterControl.Value;
            GPSFilterDistance = _distanceFilterControl.Value;
            // Both filters are read from the controls each time, so either an input or a check box
            // leads here.
            LoadProject();
        }

        private void Select_Swaths_Checkbox_Click(object sender, RoutedEventArgs e)
        {
            // The two check boxes act as one choice: checking "all" or unchecking "selected" shows
            // all swaths, and each box is then set to match.
            DisplayAllSwaths = sender == Select_All_Swaths_Checkbox
                ? Select_All_Swaths_Checkbox.IsChecked == true
                : Select_Selected_Swaths_Checkbox.IsChecked != true;
            Select_All_Swaths_Checkbox.IsChecked = DisplayAllSwaths;
            Select_Selected_Swaths_Checkbox.IsChecked = !DisplayAllSwaths;

            // The summed slice holds only the swaths shown when it was loaded, so it is read again
            // when the choice changes.
            gprDataHasBeenLoaded = false;
            if (displayGprData)
            {
                Apply();
            }
            RefreshCoordinateLayer(false);
        }

        private void Display_Gpr_Data_Checkbox_Click(object sender, RoutedEventArgs e)
        {
            displayGprData = Display_Gpr_Data_Checkbox.IsChecked == true;
            if (displayGprData)
            {
                Apply();
            }
            else
            {
                // Hiding the slice paints the bitmap white but keeps the summed data, so showing
                // it again needs no reload.
                ClearMapBitmap();
            }
        }

        private void Contrast_Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            contrast = e.NewValue;
            radargramWindow?.SetContrast(contrast);
            if (displayGprData && gprDataHasBeenLoaded)
            {
                Apply();
            }
        }

        private void MapScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The scales scroll with the map so their labels stay aligned with it.
            HorizontalScaleScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
            VerticalScaleScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
        }

        /// <summary>
        /// Ctrl+wheel zooms by 1.1 a notch, down to the bitmap's own size.
        /// </summary>
        private void MapScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && projectHasBeenLoaded)
            {
                // At zoom 1 a notch out stays at 1, while a notch in gives 1.1, then 1.21.
                zoom = Math.Max(1, e.Delta > 0 ? zoom * 1.1 : zoom / 1.1);
                ApplyZoom();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Keeps the time-stamped positions of a .csv file as the imported position source.
        /// </summary>
        private void ReadAndPrintSelectedColumns(string csvPath)
        {
            importedPositions = TopViewFunctions.ReadGpsPositionsFromCsv(csvPath);
            // The project is reloaded only when imported positions are in use and a project is
            // loaded; otherwise they wait for the next load.
            if (useImportedPosSource && projectHasBeenLoaded)
            {
                LoadProject();
            }
            Status_Text.Text = importedPositions.Count + " positions imported from " + Path.GetFileName(csvPath);
        }
    }

    /// <summary>
    /// The subprojects cut out of the survey in this session.
    /// </summary>
    public class SubprojectData
    {
        public List<Subproject> subprojects = new List<Subproject>();
    }

    /// <summary>
    /// A cut subproject and the corners of its area (easting, northing).
    /// </summary>
    public class Subproject
    {
        public string ProjectName;
        public List<Point> utmCoordinates = new List<Point>();
    }
}
