/*
 * Finds the radar profile files of a survey directory and groups them into swaths, one profile per
 * channel. It loads and filters every profile of the chosen swath on background tasks. It then
 * draws the selected profile as an 8-bit grayscale radargram, plus a top view that slices all
 * profiles at one sample row. The constructor parses the opened file name, then LoadSwathViewer
 * builds swathList and LoadSwath builds the per-profile lists and the gain array. LoadRadargram
 * creates the bitmaps and overlays, and LoadData starts the worker whose completion handler
 * averages traces, derives auto gain and draws everything. Scrolling, zooming, cursor and filter
 * handlers share bufferOffset, gainArray, topSample and the current trace/profile indices.
 * isloadingSwath keeps a second swath load from starting while one is under way, and an optional
 * top view window receives cursor, sample, contrast and velocity changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ViewR.Components;
using Path = System.IO.Path;

namespace ViewR
{
    /// <summary>
    /// Interaction logic for RadargramWindow.xaml
    /// Contains everything that has to do with the Radargram, exept for the
    /// classes that do all the computations. 
    /// Loads and displays the radargram as well as mouse/keyboard functions.
    /// 
    /// Naming Conventions:
    /// 
    /// Radargram Internal:
    ///     - Swath: big group for i.e. antenna frequency. Multiple profiles inside
    ///     - Profile: collection of traces, data for all channels/elements (in Iprb)
    ///     - Trace: time history for one channel, recorded for a single UAV position (one in profile) 
    ///     - Sample: part of the trace at a certain time/depth
    ///     
    /// Radargram top view:
    ///     - coordinate (X), trace => horizontal movement of UAV
    ///     - height(Y), sample => vertical time/depth measurement of UAV
    ///     - depth => distance form antenna to ground
    ///     - discrete pixel => Sample or Trace, depending on the view, as they are directly mapped to the radargram
    ///     - continuous pixel => other measurements (i.e. position/ gps speed) recorded less frequently et is interpolated
    ///     
    /// Radargram side:
    ///     - coordinate (X) trace: discrete pixel, updated every [trace_interval]        (GUI: topViewWindow.traceNumberIncreament
    ///     - height (Y) sample, discrete pixel, updated every second (UAV measurement change in =< sec) (topViewWindow.sampleNumberIncrement)
    ///     
    /// Swath width (Across):
    ///     - discrete pixel, one per profile 
    ///     - pixel width: channel spacing 
    ///</summary>
    public partial class RadargramWindow : Window
    {
        #region Initialization 

        /// <summary>
        /// Set only by the file-path constructor, when the second-to-last underscore token of the
        /// name is "raw". LoadSwathViewer then appends "_raw" to the title and builds paths of the
        /// form "&lt;swath&gt;_raw_&lt;crossOverChannel&gt;".
        /// </summary>
        private readonly bool _rawData; // flag for IceRadar raw binary data
        /// <summary>
        /// Starts true but is recomputed in LoadSwathViewer from which files exist in the
        /// directory. It picks the path scheme used to probe channels and decides whether the
        /// swath-width scale and top view groups stay visible.
        /// </summary>
        private bool raptorProject = true;
        private readonly string pathToProjectDirectory;
        /// <summary>
        /// Format string for the swath number inside file names: swath 7 becomes "007" with "000"
        /// and "0007" with "0000".
        /// </summary>
        private string zeroString = "000"; // for naming convention of iprb on the disk
        private readonly string projectName;
        /// <summary>
        /// The swath number as written in file names; currentSwathIndex is that swath's position in
        /// swathList and stays -1 until LoadSwathViewer picks one.
        /// </summary>
        private int currentSwathNumber;
        public int currentSwathIndex = -1;
        /// <summary>
        /// Zero-based index of the profile shown in the radargram; the second constructor converts
        /// its one-based argument into this.
        /// </summary>
        private int currentProfileIndex;
        private int currentTraceIndex;
        private int numberOfProfilesInCurrentSwath;
        /// <summary>
        /// Shortest trace count among the current swath's profiles, so every trace index below it
        /// is valid in every profile.
        /// </summary>
        private int numberOfTraces;
        private int samples;
        /// <summary>
        /// Largest zero level among the current swath's profiles; with auto zero level, each
        /// profile is shifted up by its own zero level, and this bound keeps all shifted profiles
        /// inside samples - maxZeroLevel rows.
        /// </summary>
        private int maxZeroLevel;
        public double dInterval;
        readonly private List<Swath> swathList = new List<Swath>();
        /// <summary>
        /// profileData and radarProfiles are parallel lists rebuilt by LoadSwath: entry i of each
        /// describes the profile read from the swath's i-th binary file.
        /// </summary>
        readonly private List<ProfileData> profileData = new List<ProfileData>();
        readonly private List<RadarProfile> radarProfiles = new List<RadarProfile>();
        /// <summary>
        /// Holds only a window of bitmapWidth traces starting at bufferOffset, not the whole
        /// profile, so very long profiles don't need a bitmap as wide as their trace count.
        /// </summary>
        private WriteableBitmap wbitmap;
        private Image radarGramImage;
        private int screenWidth = 1;
        /// <summary>
        /// Bitmap width cap, set to twice the primary screen width in IntializeRadargramWindow.
        /// </summary>
        private int maxBitmapWidth = 1;
        private int bitmapWidth;
        private int bitmapHeight;
        /// <summary>
        /// First trace index held in the bitmaps; both images are placed at bufferOffset *
        /// horizontalScaleFactor on their canvases so bitmap column 0 lines up with that trace.
        /// </summary>
        private int bufferOffset;
        /// <summary>
        /// Per-sample-row multiplier applied before the grayscale mapping; rebuilt by
        /// CalculateGainArray whenever a slider, the auto gain box or the swath changes.
        /// </summary>
        private double[]? gainArray;
        private double[]? autoGainArray;
        /// <summary>
        /// Largest allowed bufferOffset, numberOfTraces - bitmapWidth, so the bitmap window never
        /// runs past the last trace.
        /// </summary>
        private int maxOffset;
        private double horizontalOffset;
        /// <summary>
        /// Half-open trace range [firstTraceInBitmap, lastTraceInBitmap) drawn into both bitmaps
        /// and used as the horizontal scale's limits.
        /// </summary>
        private int firstTraceInBitmap;
        private int lastTraceInBitmap;
        private double previousHorizonatalScaleFactor;
        /// <summary>
        /// Canvas pixels per trace: ZoomTo sets it to zoomMulitiplicator * hvPixRatio, while
        /// verticalScaleFactor (pixels per sample) is the zoom alone.
        /// </summary>
        private double horizontalScaleFactor = 1;
        private double verticalScaleFactor = 1;
        private int canvasWidth;
        private int canvasHeight;
        private Rectangle depthLine;
        private Rectangle traceLine;
        private Rectangle channelSelectRectangle;
        private Rectangle traceSelectRectangle;
        private WriteableBitmap wbitmapTopSwathView;
        private Image topSwathViewImage;
        /// <summary>
        /// Height of one channel row in the top view, in trace-width units; the ord/cfb loaders set
        /// it to channelSeperation / distanceInterval, so 0.1 / 0.05 gives rows two traces tall.
        /// </summary>
        private float topSwathViewChannelPixWidth = 2;
        private byte[]? pixelsTopSwatView; // This is the pixel array used for the Swathview
        /// <summary>
        /// Sample row that the depth line marks and the top view slices; with auto zero level it
        /// counts from each profile's zero level, otherwise from sample 0.
        /// </summary>
        private int topSample;
        private bool windowsIsLoaded = false;
        /// <summary>
        /// False while the worker is loading profiles; RefreshRadargram and SetTopSample skip
        /// drawing until the completion handler sets it back.
        /// </summary>
        private bool allProfilesAreloaded = true;
        private bool dcSimpleFilter = false;
        private bool dcSlidingFilter = false; 
        private bool deWowFilterViewPoint = false;
        private bool deWowFilter = false;
        private bool bkgRemoval = false;
        public bool autoZeroLevel = false;
        /// <summary>
        /// Bitmap and canvas height in sample rows: samples - maxZeroLevel with auto zero level,
        /// otherwise all samples.
        /// </summary>
        private int maxSampleBelowZeroLevel;
        /// <summary>
        /// Soil velocity input; IntializeRadargramWindow wires its OnChange to SoilVelocityChange
        /// and places it in SoilVelocityInput.
        /// </summary>
        private readonly NumericalInput _soilVelocityControl = new(30, 300, 1, "0");
        private bool projectHasBeenLoaded = false;
        /// <summary>
        /// Set only by the second constructor and only when a window is passed; when it is
        /// non-null, cursor, sample, contrast and velocity changes are forwarded to it.
        /// </summary>
        private readonly TopViewWindow? topViewWindow;
        private RadargramVerticalScale radargramVerticalScale;
        private RadargramHorizontalScale radargramHorizontalScale;
        private RadargramSwathWidthScale radargramSwathWidthScale;
        private TraceViewControl traceViewControl;
        private SpectrumChartControl spectrumChartControl;
        private bool uniformedScalingisEnabled = false;
        /// <summary>
        /// Channel digit taken from a single-character last name token; it chooses the
        /// "(HF)"/"(LF)" title suffix and the channel part of non-raptor paths. It stays 0 when no
        /// such token exists.
        /// </summary>
        private readonly int crossOverChannel;
        /// <summary>
        /// Mean trace over all profiles of the swath, aligned at each profile's zero level;
        /// LoadRadargram allocates it and the worker completion handler fills it.
        /// </summary>
        double[]? avgTraceAll;
        /// <summary>
        /// True when the second constructor copied the top view's auto gain array; the completion
        /// handler then keeps that copy instead of deriving one from avgTraceAll.
        /// </summary>
        private readonly bool autoGainArrayWasLoaded = false;
        private bool syncWithTopView = false;
        private int verlicalScaleMode = RadargramVerticalScale.MODE_DEPTH;
        private bool autoGain = true;
        private SelectionRectangle _selectionRectangle;
        /// <summary>
        /// Anchors for drag panning: while the left button is up, MouseMove records the pointer and
        /// scroll offsets, and while it is down the drag distance is added to them.
        /// </summary>
        private Point oldMousePosition, oldScrollOffset;

        // ***raw data 
        private bool rd3Project = false;
        /// <summary>
        /// These flags classify an .rd3 file name in the first constructor and select how
        /// LoadSwathViewer parses swath numbers and builds channel paths.
        /// </summary>
        private bool inToolsProject = false;
        private bool miraProject = false;
        private bool singleProfile = false;
        /// <summary>
        /// For .rd3 files, the constructor sets ".rad" here and ".rd3" for the binary; every other
        /// file uses ".iprh" and ".iprb".
        /// </summary>
        private string headerFileExtension; // for opening the radargram from path. in case of rd3 it is .rad
        private string binaryFileExtension; // for opening the radargram from path. in case of rd3 it is .rd3
        /// <summary>
        /// Last digit of a name that matches the pattern setting inToolsProject; it is the same in
        /// every channel path of the project.
        /// </summary>
        private int rd3Channel;

        // ***Hver
        private double hvPixRatio = 1;

        private double soilVelocity = 100;
        /// <summary>
        /// Current zoom level; ZoomTo never lets it fall below 1.
        /// </summary>
        private double zoomMulitiplicator = 1;


        #endregion


        /// <summary>
        /// Builds the window from a single profile path: the extension picks the file format, regex
        /// tests on the name pick the naming scheme, and the parsed project name, swath number and
        /// channel are used later by LoadSwathViewer to find sibling files.
        /// </summary>
        public RadargramWindow(string profileFilepath)
        {
            // The .rd3 test compares the extension exactly, so only a lower-case ".rd3" selects
            // the .rad/.rd3 pair; anything else is treated as .iprh/.iprb.
            Focus();
            // --- general naming convention
            

            // --- RD3 project
            if (Path.GetExtension(profileFilepath).Equals(".rd3"))
            {
                rd3Project = true;
                headerFileExtension = ".rad";
                binaryFileExtension = ".rd3";
            } else
            {
                headerFileExtension = ".iprh";
                binaryFileExtension = ".iprb";
            }

            // The name without extension is what the patterns below and the swath helpers parse;
            // the directory is where LoadSwathViewer searches for every related file.
            string fileName = Path.GetFileNameWithoutExtension(profileFilepath);
            pathToProjectDirectory = Path.GetDirectoryName(profileFilepath);

            if (rd3Project)
            {
                //:::in_tools naming convention
                //:::Date_time_swathNumnber_channelnumber_antsample_channel.rd3 (20230623/PROJECT_40204_0904_00_2.rd3)
                if (Regex.IsMatch(fileName, @"(.+)_\d{3}_\d{2}_\d$"))
                {
                    // A name such as "survey_004_02_1" gives projectName "survey", swath 4, the
                    // two-digit field 2 and rd3Channel 1; the channel probe in LoadSwathViewer
                    // later varies the two-digit field.
                    inToolsProject = true;

                    Match match = Regex.Match(fileName, @"(.+)_(\d{3})_(\d{2})_(\d)$");
                    projectName = match.Groups[1].Value;
                    currentSwathNumber = int.Parse(match.Groups[2].Value);
                    int currentSwatSample = int.Parse(match.Groups[3].Value);
                    rd3Channel = int.Parse(match.Groups[4].Value);
                    currentProfileIndex = 0;

                }
                // mira
                // Naming convention: 20250408_1419_PROJECT_035_A032
                else if (Regex.IsMatch(fileName, @"(.+)_\d{3}_A\d{3}$"))
                {
                    // A name such as "survey_035_A032" gives projectName "survey" and swath 35;
                    // the profile number is parsed, but the start profile is always index 0.
                    miraProject = true;

                    Match match = Regex.Match(fileName, @"(.+?)_(\d{3})_A(\d{3})$");
                    if (match.Success)
                    {
                        projectName = match.Groups[1].Value;
                        currentSwathNumber = int.Parse(match.Groups[2].Value);
                        int prifileNumber = int.Parse(match.Groups[3].Value);
                        currentProfileIndex = 0;
                    }
                    
                }
                // --- Single RD3 profile
                else {
                    // No known pattern matched, so the whole file name becomes the project name
                    // and the window shows just this one swath and profile.
                    MessageBox.Show("rd3 Single");
                    singleProfile = true;
                    projectName = fileName;
                    currentSwathNumber = 0;
                    currentProfileIndex = 0;
                }
                
            }

            // --- IPRB    
            else
            {
                // These locals only classify the name; the raptorProject field is decided later in
                // LoadSwathViewer from the files in the directory. Example names: "survey_0009_1",
                // "survey_0009_raw_1" and "survey_012_A03".
                bool raptorProject = Regex.IsMatch(fileName, @"(.+)_\d{4}_\d$");
                bool cross_over_raw_project = Regex.IsMatch(fileName, @"(.+)_\d{4}_raw_\d$"); // IceRadar with raw data
                bool dirt_project = Regex.IsMatch(fileName, @"(.+)_(\d{3})_A(\d{2})$");

                // --- Single IPRH/IPRB profile
                if (!raptorProject && !cross_over_raw_project && !dirt_project)
                {
                    // A name that matches none of the patterns is opened on its own: swath 0,
                    // profile 0 and the file name as project name.
                    singleProfile = true;
                    currentSwathNumber = 0;
                    currentProfileIndex = 0;
                    crossOverChannel = 0; // dummy value, not used
                    projectName = fileName;
                }
                // --- IPRH/IPRB survey 
                else
                { 
                    // For "survey_0009_1" this gives swath 9 and profile 0; for "survey_012_A03"
                    // it gives swath 12 and profile index 2, because the 'A' token is one-based.
                    currentSwathNumber = SwathNumberFromFileName(fileName);
                    currentProfileIndex = ProfileIndexFromFileName(fileName);

                    string[] split = fileName.Split("_");
                    if (split.Last().Length == 1)
                    {
                        // Only a one-character last token counts as a channel; "A03" is three
                        // characters, so crossOverChannel keeps its default 0.
                        crossOverChannel = int.Parse(split.Last());
                    }

                    // k is how many trailing tokens are removed from the project name: swath and
                    // channel, plus the "raw" marker when present. "a_b_0007_raw_0" has 5 tokens,
                    // k = 3, so projectName becomes "a_b".
                    int k = 2;
                    if(split[split.Length - 2] == "raw")
                    {
                        k = 3;
                        _rawData = true;
                    }

                    projectName = "";
                    // Joins the kept tokens back with underscores, adding a separator after every
                    // token except the last kept one.
                    for (int i = 0; i < split.Length - k; i++)
                    {
                        projectName += split[i];
                        if (i < split.Length - k - 1)
                        {
                            projectName += "_";
                        }
                    }
                }
            }

            IntializeRadargramWindow();
        }



        /// <summary>
        /// Opens a given swath and profile of a project from a top view; the profile number is
        /// one-based and the names are assumed to follow the .iprh/.iprb convention.
        /// </summary>
        public RadargramWindow(string _projectName, string _pathToProjectDirectory, int _swathNumber, int _profileNumber, TopViewWindow? w)
        {
            Focus();

            // assumes the Raptor naming convention
            headerFileExtension = ".iprh";
            binaryFileExtension = ".iprb";
            inToolsProject = false;
            rd3Project = false;
            currentSwathNumber = _swathNumber;
            currentProfileIndex = _profileNumber - 1;
            pathToProjectDirectory = _pathToProjectDirectory;

            // As in the path constructor, a one-character last token is the channel and the last
            // two tokens are removed: "survey_0009_1" yields channel 1 and project "survey".
            string[] split = _projectName.Split("_");
            if (split.Last().Length == 1)
            {
                crossOverChannel = int.Parse(split.Last());
            }

            projectName = "";
            for (int i = 0; i < split.Length - 2; i++)
            {
                projectName += split[i];
                if (i < split.Length - 3)
                {
                    projectName += "_";
                }
            }

            if (w != null)
            {
                // The top view's auto gain array is copied element by element into a new array, so
                // this window keeps its own values even if the top view later replaces or edits
                // its array.
                topViewWindow = w;

                if (topViewWindow.autoGainArray != null)
                {
                    autoGainArray = new double[topViewWindow.autoGainArray.Length];
                    for (int i = 0; i < autoGainArray.Length; i++)
                    {
                        autoGainArray[i] = topViewWindow.autoGainArray[i];
                    }

                    // The readonly flag can only be set here in the constructor; the completion
                    // handler reads it to keep the copied array.
                    autoGainArrayWasLoaded = true;
                }
            }

            IntializeRadargramWindow();
        }


        /// <summary>
        /// Shared second half of both constructors. InitializeComponent has to run before any named
        /// control is touched, and LoadSwathViewer runs here, so the first swath starts loading
        /// before the window is shown.
        /// </summary>
        private void IntializeRadargramWindow()
        {
            InitializeComponent();

            // maximum width of bitmap extentded view, for performance
            screenWidth = (int)SystemParameters.PrimaryScreenWidth;
            // On a 1920-pixel screen the bitmap holds at most 3840 traces; RefreshRadargram shifts
            // this window as the user scrolls.
            maxBitmapWidth = screenWidth * 2;

            projectHasBeenLoaded = false;

            // Each filter default is set on both the checkbox and its field, because the click
            // handlers read the boxes while loading reads the fields.
            bkgbox.IsChecked = true; bkgRemoval = true;
            zeroLevelBox.IsChecked = true; autoZeroLevel = true;
            dewowBox.IsChecked = true;  deWowFilter = true;

            autoGainBox.IsChecked = true;
            autoGain = true;

            // With a top view, filtering is fixed to the state StartSyncWithTopView enforces
            // (dewow, background removal, auto gain, auto zero level), so all those boxes are
            // disabled.
            if (topViewWindow != null)
            {
                syncWithTopView = true;
                dewowViewPointBox.IsEnabled = false;
                dcSimpleBox.IsEnabled = false;
                dcSlidingBox.IsEnabled = false;
                dewowBox.IsEnabled = false;
                bkgbox.IsEnabled = false;
                autoGainBox.IsEnabled = false;
                zeroLevelBox.IsEnabled = false;
                topViewSyncBox.IsChecked = true;
                topViewSyncBox.Visibility = Visibility.Visible;
            }
            else
            {
                syncWithTopView = false;
                topViewSyncBox.IsChecked = false;
                topViewSyncBox.Visibility = Visibility.Collapsed;

                // A standalone window starts with every filter and auto gain off, overriding the
                // defaults just set above.
                bkgbox.IsChecked = false; bkgRemoval = false;
                zeroLevelBox.IsChecked = false; autoZeroLevel = false;
                dewowBox.IsChecked = false; deWowFilter = false;
                autoGainBox.IsChecked = false;
                autoGain = false;
            }

            if (autoGain == true)
            {
                Manual_Gain_Panel.Visibility = Visibility.Collapsed;
            }
            else
            {
                Manual_Gain_Panel.Visibility = Visibility.Visible;
            }

            // Set before LoadSwathViewer because the gain array computed while loading the first
            // swath reads this slider.
            gainSlider.Value = 1;

            LoadSwathViewer();

            soilVelocity = 100.0; // m/microsecond ( m/us )
            _soilVelocityControl.Value = soilVelocity;
            // Velocity edits redraw the scales and, with a top view, forward the new value to it.
            _soilVelocityControl.OnChange += SoilVelocityChange;
            SoilVelocityInput.Content = _soilVelocityControl;

            // raptorProject has been recomputed by LoadSwathViewer at this point; without that
            // layout the swath-width scale and top swath view are hidden.
            if (!raptorProject)
            {
                swath_width_scale_group.Visibility = Visibility.Collapsed;
                swath_topview_group.Visibility = Visibility.Collapsed;
            }
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Slider drag handlers check this flag before recalculating gain, and the scale
            // helpers are created from their canvases here.
            windowsIsLoaded = true;

            radargramVerticalScale = new RadargramVerticalScale(VerticalScaleCanvas);
            radargramHorizontalScale = new RadargramHorizontalScale(HorizontalScaleCanvas);
            radargramSwathWidthScale = new RadargramSwathWidthScale(TopSwathViewWidthScaleCanvas);
        }


        /// <summary>
        /// Rebuilds the radargram and top-view canvases for the current swath: sizes in unscaled
        /// trace/sample units times the scale factors, fresh bitmaps and overlay rectangles, then
        /// LoadData to read the profiles.
        /// </summary>
        private void LoadRadargram()
        {
            RadargramCanvas.Children.Clear();

            if (uniformedScalingisEnabled)
            {
                // Distance covered by one sample row, velocity / frequency / 2; dividing the trace
                // spacing by it gives the pixel ratio that makes both axes show equal distances.
                double sample2dist = (soilVelocity * 1.0)/ swathList.First().sampleFrequency / 2;
                hvPixRatio = swathList.First().distanceInterval/ sample2dist;
            }
            else
            {
                hvPixRatio = 1;
            }

            if (autoZeroLevel == true)
            {
                // With auto zero level every profile is shifted up by its own zero level, so only
                // samples - maxZeroLevel rows exist in all of them: 512 samples and a largest zero
                // level of 40 give 472 rows.
                maxSampleBelowZeroLevel = samples - maxZeroLevel;
            }
            else
            {
                maxSampleBelowZeroLevel = samples;
            }
               
            // Always samples - maxZeroLevel long, whatever the zero-level mode, because the
            // averaging aligns every profile at its zero level.
            avgTraceAll = new double[samples - maxZeroLevel];

            canvasWidth = numberOfTraces;
            canvasHeight = maxSampleBelowZeroLevel;

            RadargramCanvas.Height = canvasHeight * verticalScaleFactor;
            RadargramCanvas.Width = canvasWidth * horizontalScaleFactor;

            // With 10000 traces and a 3840 cap the bitmap is 3840 wide and maxOffset is 6160; with
            // fewer traces than the cap the whole profile fits and maxOffset is 0.
            bitmapWidth = Math.Min(numberOfTraces, maxBitmapWidth);
            bitmapHeight = maxSampleBelowZeroLevel;

            // Bitmap
            wbitmap = new WriteableBitmap(bitmapWidth, bitmapHeight, 96, 96, PixelFormats.Gray8, null);

            // Gray8 stores one byte per pixel, which is why the stride passed to WritePixels is
            // just the bitmap width.
            maxOffset = numberOfTraces - bitmapWidth;

            // Bitmap Image
            radarGramImage = new Image { Stretch = Stretch.None };
            // Stretch.None plus a ScaleTransform around the origin means bitmap column i appears
            // at canvas x = (bufferOffset + i) * horizontalScaleFactor.
            radarGramImage.Margin = new Thickness(0);
            RenderOptions.SetBitmapScalingMode(radarGramImage, BitmapScalingMode.HighQuality);
            RadargramCanvas.Children.Add(radarGramImage);
            Canvas.SetTop(radarGramImage, 0);
            Canvas.SetLeft(radarGramImage, bufferOffset * horizontalScaleFactor);
            radarGramImage.RenderTransform = new ScaleTransform(horizontalScaleFactor, verticalScaleFactor, 0, 0);

            // Synchronization line
            depthLine = new Rectangle { Tag = "DepthLine", Fill = new SolidColorBrush(ColorPalette.Red), Opacity = 0.25 };
            // Added after the image so the translucent depth and trace lines draw on top of it,
            // because later canvas children render above earlier ones.
            RadargramCanvas.Children.Add(depthLine);

            // Trace search line
            traceLine = new Rectangle { Tag = "TraceLine", Fill = new SolidColorBrush(ColorPalette.Red), Opacity = 0.25 };
            RadargramCanvas.Children.Add(traceLine);


            // The top view has one bitmap row per profile; its ScaleTransform stretches each row
            // to topSwathViewChannelPixWidth * horizontalScaleFactor pixels, so channel spacing
            // scales with horizontal zoom.
            int numSwathProfiles = swathList[currentSwathIndex].numberOfProfiles;
            TopSwathViewCanvas.Children.Clear();

            TopSwathViewCanvas.Height = numSwathProfiles * topSwathViewChannelPixWidth * horizontalScaleFactor;
            TopSwathViewCanvas.Width = canvasWidth * horizontalScaleFactor;

            wbitmapTopSwathView = new WriteableBitmap(bitmapWidth, numSwathProfiles, 96, 96, PixelFormats.Gray8, null);
            pixelsTopSwatView = new byte[numSwathProfiles * bitmapWidth];

            // Bitmap Image
            topSwathViewImage = new Image { Stretch = Stretch.None };
            topSwathViewImage.Margin = new Thickness(0);
            RenderOptions.SetBitmapScalingMode(topSwathViewImage, BitmapScalingMode.HighQuality);
            TopSwathViewCanvas.Children.Add(topSwathViewImage);
            Canvas.SetTop(topSwathViewImage, 0);
            // This unscaled position is replaced by the scaled bufferOffset position when the load
            // completes.
            Canvas.SetLeft(topSwathViewImage, bufferOffset);
            topSwathViewImage.RenderTransform = new ScaleTransform(horizontalScaleFactor, topSwathViewChannelPixWidth * horizontalScaleFactor, 0, 0);

            channelSelectRectangle = new Rectangle { Tag = "TopChannelRectangle", Fill = new SolidColorBrush(ColorPalette.Red), Opacity = 0.25 };
            TopSwathViewCanvas.Children.Add(channelSelectRectangle);
            traceSelectRectangle = new Rectangle { Tag = "TopTraceRectangle", Fill = new SolidColorBrush(ColorPalette.Red), Opacity = 0.25 };
            TopSwathViewCanvas.Children.Add(traceSelectRectangle);

            // The spectrum selection rectangle lives on the radargram canvas and is told the
            // horizontal scale so it can convert canvas pixels to traces.
            _selectionRectangle = new SelectionRectangle(RadargramCanvas, horizontalScaleFactor);

            // Deferred scrolling, where content updates only after the scrollbar thumb is
            // released, is turned on only when the bitmap does not cover every trace, so dragging
            // the thumb doesn't redraw the window on each step.
            if (numberOfTraces <= bitmapWidth)
            {
                RadargramScrollViewer.IsDeferredScrollingEnabled = false;
            }
            else
            {
                RadargramScrollViewer.IsDeferredScrollingEnabled = true;
            }

            // LoadData is last because the drawing it triggers needs the bitmaps, overlays and
            // gainArray that exist by now.
            LoadData();
        }

        private void UpdateChannelSelector()
        {
            // The channel band is positioned by profile index times the scaled row height. Its
            // opacity fades as rows grow: row width 2 at scale 1 gives sqrt(0.5) ≈ 0.71, and from
            // 8 pixels per row it stays at 0.25.
            Canvas.SetTop(channelSelectRectangle, currentProfileIndex * topSwathViewChannelPixWidth * horizontalScaleFactor);
            Canvas.SetLeft(channelSelectRectangle, 0);
            channelSelectRectangle.Opacity = Math.Clamp(Math.Sqrt(1f / topSwathViewChannelPixWidth / horizontalScaleFactor), 0.25, 1);
            channelSelectRectangle.Width = numberOfTraces * horizontalScaleFactor;
            channelSelectRectangle.Height = topSwathViewChannelPixWidth * horizontalScaleFactor;

            channelNumberLabel.Content = (currentProfileIndex + 1).ToString();
        }

        private void UpdateTopTraceCursor()
        {
            Canvas.SetTop(traceSelectRectangle, 0);
            Canvas.SetLeft(traceSelectRectangle, currentTraceIndex * horizontalScaleFactor);
            // The trace marker is at least 2 pixels wide so it stays visible when one trace is
            // narrower than that; its opacity follows the same square-root fade as the trace line.
            traceSelectRectangle.Opacity = Math.Clamp(Math.Sqrt(2 / horizontalScaleFactor), 0.25, 1);
            traceSelectRectangle.Width = Math.Max(horizontalScaleFactor, 2);
            traceSelectRectangle.Height = numberOfProfilesInCurrentSwath * topSwathViewChannelPixWidth * horizontalScaleFactor;
        }

        /// <summary>
        /// Fills one row of pixelsTopSwatView per profile on parallel tasks, each profile writing
        /// only its own row, then copies the buffer into the bitmap once all tasks have finished.
        /// It draws only the traces of the current bitmap window.
        /// </summary>
        private void DrawSwathTopView()
        {
            Task[] tasks = new Task[profileData.Count];

            int t = 0;

            foreach (ProfileData profile in profileData)
            {
                // A foreach variable is a fresh variable on every iteration, so each task slices
                // its own profile.
                tasks[t] = new Task(() =>
                {
                    SliceProfileToSwathTopView(profile);
                });
                tasks[t].Start();
                t++;
            }

            Task.WaitAll(tasks);

            Int32Rect rect = new Int32Rect(0, 0, bitmapWidth, numberOfProfilesInCurrentSwath);
            int stride = (bitmapWidth);
            wbitmapTopSwathView.WritePixels(rect, pixelsTopSwatView, stride, 0);
            topSwathViewImage.Source = wbitmapTopSwathView;

        }

        /// <summary>
        /// Writes one bitmap row: the sample row topSample of one profile, across the bitmap's
        /// trace window, gained and mapped to gray.
        /// </summary>
        private void SliceProfileToSwathTopView(ProfileData profile)
        {
            RadarProfile radarProfile = radarProfiles.ElementAt(profile.profileNumber);
            float[,] radargram = radarProfile.Radargram;

            // With auto zero level every profile is read from its own zero level plus topSample.
            // Otherwise the row is shifted by the zero-level difference from the current profile:
            // topSample 100, this zero level 30 and the current one 25 read sample 105.
            int sampleIndex = autoZeroLevel ? topSample + profile.zeroLevel
                                  : topSample;

            int gainIndex = topSample;

            if (autoZeroLevel == false)
            {
                sampleIndex = topSample + profile.zeroLevel - radarProfiles[currentProfileIndex].ZeroLevel;
                sampleIndex = Math.Clamp(sampleIndex, 0, samples);
                gainIndex = (topSample);
            }

            // A row at or past the profile's sample count is skipped, leaving whatever that row
            // held before.
            if (sampleIndex >= radarProfile.NumberOfSamples)
            {
                return;
            }

            int bitmapPixelIndex = 0;


            for (int i = firstTraceInBitmap; i < lastTraceInBitmap; i++)
            {
                float sampleValue = radargram[i, sampleIndex];
                // The gain is indexed by topSample, the displayed row, so the top view uses the
                // same gain as the depth-line row of the radargram.
                float gain = (float)gainArray![gainIndex];
                int drawingPixelIndex = DisplayTransform(sampleValue, gain);

                int channelInDrawing = profile.profileNumber;

                // Inverted swaths are drawn bottom-up: with 8 profiles, profile 0 lands in row 7.
                if (swathList[currentSwathIndex].inverted == true)
                {
                    channelInDrawing = numberOfProfilesInCurrentSwath - 1 - profile.profileNumber;
                }
                // Row-major layout: row * bitmapWidth + column, matching the stride given to
                // WritePixels.
                pixelsTopSwatView![bitmapPixelIndex + (bitmapWidth) * (channelInDrawing)] = (byte)drawingPixelIndex; // Added bitmap width offset due to flipped pixel array creation
                bitmapPixelIndex += 1;
            }

        }


        /// <summary>
        /// Builds one gain value per sample row from three sliders. Rows from the zero-level offset
        /// onward get linear plus exponential gain, that value is squared, and a contrast factor is
        /// applied. When auto gain is on and an auto array exists, it replaces the computed values
        /// while keeping the contrast factor.
        /// </summary>
        private void CalculateGainArray(double _linearSliderValue, double _exponentialSliderValue, double _contrastSliderValue, int _zeroLevelSample, int _samples)
        {
            gainArray = new double[_samples];
            // The offset is the zero-level sample only without auto zero level; with it, row 0 of
            // the bitmap already is the zero level, so gain starts growing at row 0.
            int offsetSample = _zeroLevelSample;

            if (autoZeroLevel == true)
            {
                offsetSample = 0;
            }

            // Both ranges are spread over the rows below the offset: with 512 rows and offset 0,
            // the linear step is 181.02 / 512 ≈ 0.354 and the exponential step is ln(32768) / 512
            // ≈ 0.0203.
            double linearFunctionRange = Math.Sqrt(32768) / (_samples - offsetSample); // sqrt of 16bit unsigned integer
            double exponentialfunctionRange = Math.Log(32768) / (_samples - offsetSample);

            int sliderMax = 100;

            // Sliders are squared and divided by 100, so slider 10 gives multiplier 1. With both
            // sliders at 10, row 100 gets 0.354 + e^0.0203 ≈ 1.374, which squares to about 1.89.
            double linearMuliplier = (Math.Pow(_linearSliderValue, 2)) / sliderMax;
            double expoMultilpier = Math.Pow(_exponentialSliderValue, 2) / sliderMax;
            double constrastMultiplier = Math.Pow(_contrastSliderValue, 2) / sliderMax;

            for (int i = 0; i < _samples; i++)
            {

                if (i >= offsetSample) // fixes the auto zero level
                {
                    gainArray[i] = ((i - offsetSample) * linearFunctionRange / sliderMax) * linearMuliplier + Math.Exp((exponentialfunctionRange / sliderMax) * (i - offsetSample) * expoMultilpier);
                }
                else
                {
                    // Rows above the offset keep gain 1, which stays 1 after squaring.
                    gainArray[i] = 1; // pixel transform bundles together all values below 1 to zero. 
                }

                // polynominal enhancer
                gainArray[i] = Math.Pow(gainArray[i], 2);

                // contrast
                if (_contrastSliderValue < 0)
                {
                    // Contrast slider 10 gives multiplier 1 and a factor of e^(ln 32768 / 100) ≈
                    // 1.11; because the multiplier is squared, the sign of the slider only decides
                    // whether the gain is divided or multiplied by that factor.
                    gainArray[i] *= 1 / Math.Exp(Math.Log(32768) / sliderMax * (constrastMultiplier));
                }
                else
                {
                    gainArray[i] *= Math.Exp(Math.Log(32768) / sliderMax * (constrastMultiplier));
                }
            }


            // Auto gain overrides the slider curve; only the contrast factor still applies.
            if (autoGainArray != null && autoGain == true)
            {
                for (int i = 0; i < gainArray.Length; i++)
                {

                    // The auto array starts at the zero level, so it is read at i - offsetSample
                    // and clamped: with offset 40 and 472 entries, rows 0 to 40 use entry 0 and
                    // row 511 uses entry 471.
                    int autoGainIndex = Math.Clamp(i - offsetSample, 0, autoGainArray.Length - 1);


                    gainArray[i] = autoGainArray[autoGainIndex];


                    // contrast
                    if (_contrastSliderValue < 0)
                    {
                        gainArray[i] *= 1 / Math.Exp(Math.Log(32768) / sliderMax * (constrastMultiplier));
                    }
                    else
                    {
                        gainArray[i] *= Math.Exp(Math.Log(32768) / sliderMax * (constrastMultiplier));
                    }
                }

            }

        }

        /// <summary>
        /// Disables the window and starts the background load; the completion handler re-enables it
        /// and clears both loading flags.
        /// </summary>
        private void LoadData()
        {
            IsEnabled = false;
            isloadingSwath = true; // cant put on false in loading finsihed due tu bufferoffset
            allProfilesAreloaded = false;

            // Started from the UI thread, so RunWorkerCompleted runs back on it and may touch
            // controls and bitmaps.
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = false };
            worker.DoWork += ShowLoadingWindow_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Calculate mean trace for the whole swath

            for (int i = 0; i < radarProfiles.Count; i++)
            {
                // Each profile's mean amplitude is read from its own zero level and added in
                // divided by the profile count. j + zeroLevel stays below samples because no zero
                // level exceeds maxZeroLevel, and the array starts at zero because LoadRadargram
                // reallocates it for every load.
                ProfileData p = profileData[i];
                RadarProfile r = radarProfiles[i];
                for (int j = 0; j < avgTraceAll!.Length; j++)
                {
                    avgTraceAll[j] = avgTraceAll[j] + (r.MeanAmplitude![j + p.zeroLevel] / radarProfiles.Count);
                }
            }

            // When the array came from the top view, the gainArray computed in LoadSwath is kept
            // as it is.
            if (autoGainArrayWasLoaded == false)
            {
                autoGainArray = RadarDataFunctions.CalculateGainArrayForAvgTrae(
                   swathList.First(),
                   avgTraceAll!,
                   avgTraceAll!.Length
                );

                CalculateGainArray(gainSlider.Value,
                                       expSlider.Value,
                                       contrastSlider.Value,
                                       swathList[currentSwathIndex].zeroLevelList[currentProfileIndex],
                                       samples);
            }

            // DrawProfile sets the trace window first, and DrawSwathTopView and the scales read it
            // afterwards.
            DrawProfile(currentProfileIndex);
            firstTraceInBitmap = bufferOffset;
            lastTraceInBitmap = bufferOffset + bitmapWidth;

            DrawSwathTopView();
            UpdateDepthLine();
            UpdateTraceLine();
            UpdateTracePlot();
            UpdateChannelSelector();
            UpdateTopTraceCursor();
            allProfilesAreloaded = true;

            // The bitmaps were filled at bufferOffset, so both images are placed where that trace
            // sits at the current zoom.
            Canvas.SetLeft(radarGramImage, bufferOffset * horizontalScaleFactor);
            Canvas.SetLeft(topSwathViewImage, bufferOffset * horizontalScaleFactor);

            DrawScales();

            isloadingSwath = false;
            IsEnabled = true;
        }

        /// <summary>
        /// Runs on the worker thread: every profile is read and filtered on its own task, and the
        /// worker finishes only when all tasks are done.
        /// </summary>
        private void ShowLoadingWindow_DoWork(object? sender, DoWorkEventArgs e)
        {
            Task[] tasks = new Task[profileData.Count];

            for (int i = 0; i < profileData.Count; i++)
            {
                // Copying into a loop-local gives each task its own profile; capturing i directly
                // would share one variable that has moved on by the time a task runs.
                RadarProfile radarProfile = radarProfiles[i];

                tasks[i] = new Task(() =>
                {
                    LoadDataForProfile(radarProfile);
                });
                tasks[i].Start();
            }

            Task.WaitAll(tasks);
        }

        private void LoadDataForProfile(RadarProfile radarProfile)
        {
            // Read, filter and noise estimate run in that order on the same profile, with the
            // filter flags as they were when the load started.
            radarProfile.Read();
            radarProfile.Filter(bkgRemoval, deWowFilter, dcSimpleFilter, dcSlidingFilter, deWowFilterViewPoint);
            radarProfile.EstimateRMSNoiceLevel();
        }

        /// <summary>
        /// Redraws the radargram bitmap for one profile over the current trace window. The argument
        /// is the display position; for inverted swaths it is mirrored to find the list entry.
        /// </summary>
        private void DrawProfile(int profileNumber)
        {
            int channel = profileNumber;
            if (swathList[currentSwathIndex].inverted == true)
            {
                channel = numberOfProfilesInCurrentSwath - 1 - profileNumber;
            }

            ProfileData profile = profileData.ElementAt(channel);
            RadarProfile radarProfile = radarProfiles.ElementAt(channel);

            firstTraceInBitmap = bufferOffset;
            lastTraceInBitmap = bufferOffset + bitmapWidth;

            float[,] radargram = radarProfile.Radargram;

            // The loops run column by column but write row-major: trace column i, sample row j
            // lands at i + bitmapWidth * j.
            byte[] pixels = new byte[maxSampleBelowZeroLevel * bitmapWidth];
            int sampleIndex = 0;

            if (autoZeroLevel == true)
            {
                // With auto zero level, bitmap row 0 is the profile's zero level: a zero level of
                // 30 makes row 0 show sample 30.
                sampleIndex = profile.zeroLevel;
            }
            else
            {
                sampleIndex = 0;
            }

            int bitmapPixelIndex = 0;

            for (int i = firstTraceInBitmap; i < lastTraceInBitmap; i++)
            {
                for (int j = 0; j < maxSampleBelowZeroLevel; j++)
                {
                    int s = j + sampleIndex;
                    float sampleValue = radargram[i, s];
                    // Gain is indexed by bitmap row, not by raw sample, which matches the offset
                    // handling in CalculateGainArray.
                    float gain = (float)gainArray![j];
                    int drawingPixelIndex = DisplayTransform(sampleValue, gain);
                    pixels[bitmapPixelIndex + (bitmapWidth) * j] = (byte)drawingPixelIndex;
                }

                bitmapPixelIndex += 1;
            }

            Int32Rect rect = new Int32Rect(0, 0, bitmapWidth, maxSampleBelowZeroLevel);
            int stride = (bitmapWidth);
            wbitmap.WritePixels(rect, pixels, stride, 0);
            radarGramImage.Source = wbitmap;
        }

        /// <summary>
        /// Maps a gained sample to gray around mid-gray 128: value 1000 with gain 2 gives 2000 /
        /// 256 + 128 ≈ 135.8, rounded to 136; 0 maps to 128 and results are clamped to 0..255.
        /// </summary>
        private static int DisplayTransform(float sampleValue, float gain)
        {
            // Map sample to 8-bit gray scale value
            return Math.Clamp((int)MathF.Round(sampleValue * gain / 256f + (256 / 2)), 0, 256 - 1);
        }

        /// <summary>
        /// Multiplies the zoom by zoomChange and scrolls so the content point under center stays
        /// put: offset 200, center 300 and change 1.1 give (200 + 300) * 1.1 - 300 = 250.
        /// </summary>
        private void ZoomTo(double zoomChange, Point center)
        {
            double desiredZoomLevel = zoomMulitiplicator * zoomChange;
            if (desiredZoomLevel < 1.0)
            {
                desiredZoomLevel = 1.0;
                // When the zoom would go below 1 it is held at 1, and zoomChange is recomputed
                // from the real ratio so the scroll correction matches: from zoom 1.05, a change
                // of 1/1.1 becomes 1/1.05.
                zoomChange = desiredZoomLevel / zoomMulitiplicator;
            }
            zoomMulitiplicator = desiredZoomLevel;

            horizontalScaleFactor = zoomMulitiplicator * hvPixRatio;
            verticalScaleFactor = zoomMulitiplicator;

            Point originalRadargramScrollViewerOffset = new(RadargramScrollViewer.HorizontalOffset, RadargramScrollViewer.VerticalOffset);
            Point newRadargramScrollViewerOffset = new()
            {
                X = (originalRadargramScrollViewerOffset.X + center.X) * zoomChange - center.X,
                Y = (originalRadargramScrollViewerOffset.Y + center.Y) * zoomChange - center.Y,
            };

            // Only transforms and canvas sizes change; the bitmaps are not redrawn, so zooming
            // doesn't read profile data.
            radarGramImage.RenderTransform = new ScaleTransform(horizontalScaleFactor, verticalScaleFactor, 0, 0);
            RadargramCanvas.Height = canvasHeight * verticalScaleFactor;
            RadargramCanvas.Width = canvasWidth * horizontalScaleFactor;

            UpdateDepthLine();
            UpdateTraceLine();
            UpdateChannelSelector();
            UpdateTopTraceCursor();
            UpdateRenderingMode();
            _selectionRectangle.UpdateSelectionRectangle(horizontalScaleFactor);

            topSwathViewImage.RenderTransform = new ScaleTransform(horizontalScaleFactor, topSwathViewChannelPixWidth * horizontalScaleFactor, 0, 0);
            TopSwathViewCanvas.Height = numberOfProfilesInCurrentSwath * topSwathViewChannelPixWidth * horizontalScaleFactor;
            TopSwathViewCanvas.Width = canvasWidth * horizontalScaleFactor;

            // Scrolling comes after the canvas resize, because the new offset may exceed the old
            // scrollable extent.
            RadargramScrollViewer.ScrollToHorizontalOffset(newRadargramScrollViewerOffset.X);
            RadargramScrollViewer.ScrollToVerticalOffset(newRadargramScrollViewerOffset.Y);

            DrawScales();
        }

        /// <summary>
        /// From zoom 4 upward each sample becomes a sharp block of pixels; below that, smooth
        /// resampling is used.
        /// </summary>
        private void UpdateRenderingMode()
        {
            if (zoomMulitiplicator >= 4)
            {
                RenderOptions.SetBitmapScalingMode(radarGramImage, BitmapScalingMode.NearestNeighbor);
                RenderOptions.SetBitmapScalingMode(topSwathViewImage, BitmapScalingMode.NearestNeighbor);
            }
            else
            {
                RenderOptions.SetBitmapScalingMode(radarGramImage, BitmapScalingMode.HighQuality);
                RenderOptions.SetBitmapScalingMode(topSwathViewImage, BitmapScalingMode.HighQuality);
            }
        }

        private void DrawScales()
        {
            // fixes scales on update after HVpixRatio is calculated when
            // new profile is loaded or uniformScaleBox is clicked.
            if (uniformedScalingisEnabled)
            {
                // Uniform scaling resets the factors to the ratio alone with vertical factor 1,
                // overriding the zoom values ZoomTo set.
                double sample2dist = soilVelocity * 1.0 / swathList.First().sampleFrequency / 2;
                hvPixRatio = swathList.First().distanceInterval / sample2dist;
                horizontalScaleFactor = (float)hvPixRatio;
                verticalScaleFactor = 1;
            }

            // vertical scale
            radargramVerticalScale.Draw(Math.Max(RadargramScrollViewer.ActualHeight, RadargramCanvas.Height),
                                        verticalScaleFactor,
                                        swathList[currentSwathIndex].talonAntennaSeparation,
                                        soilVelocity,
                                        swathList[currentSwathIndex].sampleFrequency,
                                        swathList[currentSwathIndex].zeroLevelList[currentProfileIndex],
                                        autoZeroLevel,
                                        verlicalScaleMode);

            // horizontal scale
            if (swathList.Last().trigSource.Equals("time"))
            {
                // The last swath's trigSource picks a time or a distance axis. Limits are trace
                // indices times the interval: traces 0 to 3840 at 0.05 give 0 to 192.
                radargramHorizontalScale.SetMaxMin(firstTraceInBitmap * swathList[currentSwathIndex].timeInterval,
                                                   lastTraceInBitmap * swathList[currentSwathIndex].timeInterval,
                                                   swathList[currentSwathIndex].timeInterval);
                radargram_horizontalscale_unit_label.Content = "[s]";
            }
            else
            {
                radargramHorizontalScale.SetMaxMin(firstTraceInBitmap * swathList[currentSwathIndex].distanceInterval,
                                                   lastTraceInBitmap * swathList[currentSwathIndex].distanceInterval,
                                                   swathList[currentSwathIndex].distanceInterval);
                radargram_horizontalscale_unit_label.Content = "[m]";
            }

            // The scale is drawn over whichever is larger, the visible area or the canvas, so it
            // fills the viewport even for short profiles.
            radargramHorizontalScale.DrawHScale(Math.Max(RadargramScrollViewer.ActualWidth, RadargramCanvas.Width),
                                                horizontalScaleFactor,
                                                raptorProject);

            // The swath-width scale uses the first swath's profile count and channel separation.
            radargramSwathWidthScale.Draw(topSwathViewChannelPixWidth * horizontalScaleFactor,
                                          swathList.First().numberOfProfiles,
                                          swathList.First().channelSeperation);
        }


        /// <summary>
        /// Reads the swath number from an underscore-separated name: the second-to-last token, or
        /// the third-to-last when it is followed by "raw". "2022_03_09_0012_0" gives 12; a
        /// non-numeric token makes int.Parse throw FormatException.
        /// </summary>
        private static int SwathNumberFromFileName(string filename)
        {
            // Naming convention IceRadar-Raw: 20240725_1455_PROJECT_0007_raw_0
            // Naming convention (IceRadar + RAPTOR): 20201124_1138_PROJECT_0009_1
            // Informal project with few iprb and iprh: 2022_03_09_0012_0
            string[] split = filename.Split("_");
            // split[^2] is the same token as split[split.Length - 2].
            int valueIndex = split.Length - 2; // get the Swat, first or the second last position
            if (split[^2] == "raw")
            {
                valueIndex = split.Length - 3; // get the Swat, (raw data)
            }

            return int.Parse(split[valueIndex]);
        }

        /// <summary>
        /// Returns a zero-based profile index from a last token of the form "A&lt;number&gt;",
        /// which is one-based: "A032" gives 31. Any other last token gives 0.
        /// </summary>
        private static int ProfileIndexFromFileName(string filename)
        {
            //naming convention mira
            //20250408_1419_PROJECT_035_A032

            string[] split = filename.Split("_");
            string num = split[^1];

            if (num[0] == 'A')
            {
                string cropped = num;
                return int.Parse(cropped[1..]) - 1;
            }

            return 0;
        }

        /// <summary>
        /// Scans the project directory: collects swath numbers from header file names, works out
        /// the layout, probes channels 0 or 1 to 63 for each swath, attaches side files, keeps only
        /// swaths with traces and loads the starting swath.
        /// </summary>
        public void LoadSwathViewer()
        {
            Title = projectName;

            if (_rawData == true)
            {
                Title += "_raw";
            }

            //Find all Swath numbers i at source dir
            SortedSet<int> swathNumberList = new();

            // A SortedSet removes duplicates and keeps swath numbers ascending, so the combo box
            // lists swaths in numeric order.
            foreach (string headerfileFullPath in Directory.GetFiles(pathToProjectDirectory, "*" + headerFileExtension))
            {
                string headerfilename = Path.GetFileNameWithoutExtension(headerfileFullPath);
                int swathNum = 0;

                if (rd3Project)
                {
                    // These regexes match the first constructor's patterns, so swath numbers here
                    // use the same digit groups as currentSwathNumber.
                    if (inToolsProject == true) {
                        // inTools: get swath number from 3 digits before channel
                        swathNum = int.Parse(Regex.Match(headerfilename, @"_(\d{3})_\d{2}_\d$").Groups[1].Value);
                    }
                    else if (miraProject == true)
                    {
                        swathNum = int.Parse(Regex.Match(headerfilename, @"_(\d{3})_A(\d{3})$").Groups[1].Value);
                    }
                    else if (singleProfile == true)
                    {
                        swathNum = 0; // single profile. already known from constructor
                    }
                    
                }
                else if (singleProfile == true)
                {
                    swathNum = 0; // only one swath hardcoded. already known from constructor
                }
                else
                {
                    swathNum = SwathNumberFromFileName(headerfilename);
                }

                swathNumberList.Add(swathNum);
            }

            // check for Raptor project variant from filename
            raptorProject = true;
            // The default is the three-digit swath layout; a binary ending in "_0" or "_1" marks
            // the four-digit layout with a channel suffix, such as "survey_0009_1.iprb".
            zeroString = "000"; // convention for iprb naming
            if (Directory.GetFiles(pathToProjectDirectory, "*_0.iprb").Length != 0)
            {
                raptorProject = false;
                zeroString = "0000";
            }
            if (Directory.GetFiles(pathToProjectDirectory, "*_1.iprb").Length != 0)
            {
                raptorProject = false;
                zeroString = "0000";
            }

            // A .mlproj file next to such binaries switches back to three-digit swath numbers
            // while keeping the non-raptor path scheme.
            if (raptorProject == false && Directory.GetFiles(pathToProjectDirectory, "*.mlproj").Length != 0) // IceRadar iprb with only one profile
            {
                raptorProject = false;
                zeroString = "000";
            }

            // if the IceRadar project is opend from the old profile selector
            if (raptorProject == false)
            {
                // The channel digit decides the title suffix, and the channel selector is hidden
                // because each swath has just one channel file in this layout.
                switch (crossOverChannel)
                {
                    case 0:
                        Title += " (HF)";
                        break;
                    case 1:
                        Title += " (LF)";
                        break;
                }
                Channel_Selection_Grid.Visibility = Visibility.Hidden;
            }


            if (singleProfile == true)
            {
                // A single .iprb profile is forced onto the non-raptor single-file path scheme.
                if (rd3Project == false)
                {
                    raptorProject = false; // iprb only
                }
            }

            // Each lookup is listed once and checked with exact string comparison, so the paths
            // built below must match the listing's form exactly, separators and letter case
            // included.
            string[] ordFilepaths = Directory.GetFiles(pathToProjectDirectory, "*.ord");
            string[] cfbFilePaths = Directory.GetFiles(pathToProjectDirectory, "*.cfb");
            string[] iprbLookup = Directory.GetFiles(pathToProjectDirectory, "*" + binaryFileExtension);
            string[] iprhLookup = Directory.GetFiles(pathToProjectDirectory, "*" + headerFileExtension);
            string[] timeLookup = Directory.GetFiles(pathToProjectDirectory, "*.time");
            string[] corLookup = Directory.GetFiles(pathToProjectDirectory, "*.cor");
            string[] tspLookup = Directory.GetFiles(pathToProjectDirectory, "*.tsp");
            string[] gpsLookup = Directory.GetFiles(pathToProjectDirectory, "*.gps");

            // The combo box is cleared together with swathList because its indices are used as
            // swathList indices.
            swathList.Clear();
            Swath_Combo_Box.Items.Clear();

            // Find matching iprb and iprh file paths for Swath numbers
            foreach (int swathNum in swathNumberList)
            {
                Swath swath = new()
                {
                    ProjectName = projectName,
                    SwathNumber = swathNum
                };

                swath.Include();
                // Base name of the swath: project "survey", swath 7 and "000" give "survey_007";
                // channel suffixes and side-file extensions are appended to it.
                string filename = projectName + "_" + swathNum.ToString(zeroString);

                // .rd3 channels are probed from 0, .iprb channels from 1.
                int ch = 1;
                if (rd3Project == true)
                {
                    ch = 0;
                }

                // Channels are probed in order up to 63. The first missing binary or header file
                // ends the swath, so channel numbers must be contiguous. Formats whose path does
                // not depend on the channel end it at their repeated file.
                for (int c = ch; c < 64; c++)
                {
                    // Reset for each channel so that a branch that builds no path leaves empty
                    // strings, which are not in the lookups and end the probe.
                    string channelBinaryFullPath = "";
                    string channelHeaderFullPath = "";

                    if (raptorProject == true)
                    {
                        if (rd3Project == true)
                        {
                            if (inToolsProject == true)
                            {
                                // Fully qualified paths to the filenames
                                channelBinaryFullPath = pathToProjectDirectory + '\\' + filename + "_" + c.ToString("00") + "_" + rd3Channel.ToString() + binaryFileExtension;
                                // Channel 0 of "survey_004" with rd3Channel 1 becomes
                                // "survey_004_00_1.rd3".
                                channelHeaderFullPath = pathToProjectDirectory + '\\' + filename + "_" + c.ToString("00") + "_" + rd3Channel.ToString() + headerFileExtension;

                            } else if (miraProject == true)
                            {
                                // Fully qualified paths to the filenames
                                channelBinaryFullPath = pathToProjectDirectory + '\\' + filename + "_A" + c.ToString("000") + binaryFileExtension;
                                // Channel 0 of "survey_035" becomes "survey_035_A000.rd3".
                                channelHeaderFullPath = pathToProjectDirectory + '\\' + filename + "_A" + c.ToString("000") + headerFileExtension;
                            } else if (singleProfile == true)
                            {
                                // Fully qualified paths to the filenames
                                channelBinaryFullPath = pathToProjectDirectory + '\\' + projectName + binaryFileExtension;
                                channelHeaderFullPath = pathToProjectDirectory + '\\' + projectName + headerFileExtension;
                            }
                        }
                        else
                        {
                            //raptor iprb
                            // Fully qualified paths to the filenames
                            channelBinaryFullPath = pathToProjectDirectory + '\\' + filename + "_A" + c.ToString("00") + ".iprb";
                            // Channel 1 of "survey_007" becomes "survey_007_A01.iprb".
                            channelHeaderFullPath = pathToProjectDirectory + '\\' + filename + "_A" + c.ToString("00") + ".iprh";

                        }

                    }
                    else if (_rawData == true)
                    {
                        // Fully qualified paths to the filenames
                        channelBinaryFullPath = pathToProjectDirectory + '\\' + filename + "_raw_" + crossOverChannel.ToString() + ".iprb";
                        // This path does not depend on c, so the second pass finds it already
                        // added and the probe ends with a single profile.
                        channelHeaderFullPath = pathToProjectDirectory + '\\' + filename + "_raw_" + crossOverChannel.ToString() + ".iprh";
                    }
                    else if (singleProfile == true)
                    {
                        // Fully qualified paths to the filenames
                        channelBinaryFullPath = pathToProjectDirectory + '\\' + projectName + ".iprb";
                        channelHeaderFullPath = pathToProjectDirectory + '\\' + projectName + ".iprh";
                    }
                    else
                    {
                        // Fully qualified paths to the filenames
                        channelBinaryFullPath = pathToProjectDirectory + '\\' + filename + "_" + crossOverChannel.ToString() + ".iprb";
                        channelHeaderFullPath = pathToProjectDirectory + '\\' + filename + "_" + crossOverChannel.ToString() + ".iprh";
                    }

                    // The third condition is what ends probing for single-file layouts, whose path
                    // repeats on every pass.
                    if (!iprbLookup.Contains(channelBinaryFullPath) || !iprhLookup.Contains(channelHeaderFullPath) || swath.binaryFilePaths.Contains(channelBinaryFullPath))
                    {
                        break;
                    }
                    else
                    {
                        swath.binaryFilePaths.Add(channelBinaryFullPath);
                        swath.headerFilePaths.Add(channelHeaderFullPath);
                    }
                }

                // skip the ones with 0 traces
                if (swath.headerFilePaths.Count > 0)
                {
                    // Side files carry the swath base name without any channel suffix.
                    string swathFilePath = pathToProjectDirectory + '\\' + filename;

                    // Check if Assosiated Swath-files exists i directory: .tsp, .cor, .time
                    if (tspLookup.Contains(swathFilePath + ".tsp"))
                    {
                        swath.tspFilePath = swathFilePath + ".tsp";
                    }
                    if (gpsLookup.Contains(swathFilePath + ".gps"))
                    {
                        swath.gpsFilePath = swathFilePath + ".gps";
                    }

                    if (corLookup.Contains(swathFilePath + ".cor"))
                    {
                        swath.corFilePath = swathFilePath + ".cor";
                    }
                    if (timeLookup.Contains(swathFilePath + ".time"))
                    {
                        swath.timeFilePath = swathFilePath + ".time";
                    }


                    // The first channel's header is loaded into the swath, and the swath-level
                    // values the window reads (sampleFrequency, distanceInterval, trigSource) come
                    // from the swath object.
                    swath.LoadHeaderFile(swath.headerFilePaths.First());
                    swath.VerifySwathLenght();

                    // The first .ord file in the directory is attached to every swath.
                    if (ordFilepaths.Length != 0)
                    {
                        swath.ordFilePath = ordFilepaths.First();
                    }

                    if (raptorProject == true && rd3Project == false)
                    {
                        // Loading the ord or cfb file also sets topSwathViewChannelPixWidth. The
                        // .cfb branch takes the first .cfb in the directory, and First() throws
                        // InvalidOperationException when there is none.
                        LoadOrdFileForSwath(swath);
                    }
                    else if(miraProject == true)
                    {
                        swath.cfbFilePath = cfbFilePaths.First();
                        LoadCfbFileForSwath(swath);
                    }

                    swath.numberOfProfiles = swath.binaryFilePaths.Count;

                    // Swaths without traces are left out of both the list and the combo box, which
                    // keeps combo box index and swathList index the same.
                    if (swath.hasTraces == true)
                    {
                        Swath_Combo_Box.Items.Add(swathNum);
                        swathList.Add(swath);
                    }
                }
            }

            // Select starting Swath
            currentSwathIndex = 0;
            // Falls back to the first swath when the opened number is not in the list; swathList
            // must hold at least one swath, or indexing it throws ArgumentOutOfRangeException.
            for (int i = 0; i < swathList.Count; i++)
            {
                if (swathList[i].SwathNumber == currentSwathNumber)
                {
                    currentSwathIndex = i;
                    break;
                }
            }
            currentSwathNumber = swathList[currentSwathIndex].SwathNumber;

            LoadSwath(currentSwathIndex);
            // Set only after the first load has started, so SelectionChanged and the reload
            // handlers ignore the combo box changes made while building it.
            projectHasBeenLoaded = true;
        }

        /// <summary>
        /// Read ord file, this contain position of and aperture for each channel. Used in Topswath view
        /// </summary>
        /// <param name="_swath">Swath for the ord file</param>
        /// <returns></returns>
        public bool LoadOrdFileForSwath(Swath _swath)
        {
            _swath.LoadOrdFileForSwath();

            // For example, 0.1 channel separation over a 0.05 trace interval gives rows two traces
            // tall; the method always returns true.
            topSwathViewChannelPixWidth = (float)(_swath.channelSeperation / _swath.distanceInterval);
            return true;
        }



        /// <summary>
        /// Read cfb file, this contain position of and aperture for each channel. aka LINPOS.cfb. Used in Topswath view
        /// </summary>
        /// <param name="_swath">Swath for the cfb file</param>
        /// <returns></returns>
        public bool LoadCfbFileForSwath(Swath _swath)
        {
            _swath.LoadCfbFile();

            // Same row-width rule as the ord variant, using the separation read from the cfb file.
            topSwathViewChannelPixWidth = (float)(_swath.channelSeperation / _swath.distanceInterval);
            return true;
        }



        #region Slice logic

        /// <summary>
        /// Rebuilds the per-profile lists for one swath and computes the zero levels, the shared
        /// trace count and the gain. It then starts loading through LoadRadargram and finally
        /// prepares the swath's interpolated positions for the speed readout.
        /// </summary>
        private void LoadSwath(int swathIndex)
        {
            uniformScalingBox.Visibility = Visibility.Collapsed; // hides the box until it is ready for use
            swathNumberLabel.Content = "Swath";
            // Setting the index raises SelectionChanged; that handler either ignores it during
            // startup or puts back the same index while isloadingSwath is set.
            Swath_Combo_Box.SelectedIndex = swathIndex;
            channelNumberLabel.Content = (currentProfileIndex + 1).ToString();
            numberOfProfilesInCurrentSwath = swathList[swathIndex].numberOfProfiles;

            // Every swath starts with the bitmap window at its first trace.
            bufferOffset = 0;
            profileData.Clear();
            radarProfiles.Clear();

            // The parallel lists are indexed by profile number; the RadarProfile holds the
            // ProfileData it was built from.
            for (int i = 0; i < numberOfProfilesInCurrentSwath; i++)
            {
                ProfileData profile = new()
                {
                    pathToHeaderFile = swathList[swathIndex].headerFilePaths.ElementAt(i),
                    pathToBinaryFile = swathList[swathIndex].binaryFilePaths.ElementAt(i)
                };
                profile.profileName = Path.GetFileNameWithoutExtension(profile.pathToBinaryFile);
                profile.profileNumber = i;
                profileData.Add(profile);

                RadarProfile radarProfile = new(profile);

                radarProfiles.Add(radarProfile);
            }

            // Find the largest zero level and number of traces to get even matrix
            maxZeroLevel = 0;
            SortedSet<int> numberOfTracesList = new();
            SortedSet<int> zeroLevelList = new();
            // The zero levels computed here are read back per profile in the header loop below, so
            // this must run first.
            RadarDataFunctions.FindZeroLevelsForSwath(swathList[swathIndex], 100); // takes one second for each swath..

            int c = 0;
            foreach (ProfileData profile in profileData)
            {
                profile.ReadHeaderFile();
                dInterval = profile.distanceInterval;
                // The sorted set's Min is the shortest profile; samples and dInterval come from
                // the last profile read, so all profiles of a swath are taken to share them.
                numberOfTracesList.Add(profile.numberOfTraces);
                samples = profile.numberOfSamples;
                profile.zeroLevel = swathList[swathIndex].zeroLevelList[c];

                if (profile.zeroLevel > maxZeroLevel)
                {
                    maxZeroLevel = profile.zeroLevel;
                }

                zeroLevelList.Add(profile.zeroLevel);
                c++;
            }

            numberOfTraces = numberOfTracesList.Min;
            // Keeps the trace cursor inside a shorter swath.
            currentTraceIndex = Math.Min(currentTraceIndex, numberOfTraces - 1);

            ProfileData p = profileData.ElementAt(currentProfileIndex);
            
            // A new trace view is built for every swath, with the current profile's sampling
            // frequency; its slice callback moves topSample.
            traceViewControl = new TraceViewControl(p.SamplingFrequency, this);
            traceViewControl.SetSliceCallback += SetTopSample;
            TraceViewTab.Content = traceViewControl;

            spectrumChartControl = new SpectrumChartControl();
            SpectrumTab.Content = spectrumChartControl;

            // The gain array must exist before LoadRadargram starts the load whose completion
            // draws with it.
            CalculateGainArray(gainSlider.Value, 
                               expSlider.Value, 
                               contrastSlider.Value,
                               swathList[currentSwathIndex].zeroLevelList[currentProfileIndex],
                               samples);

            LoadRadargram();

            if(topViewWindow != null)
            {
                // The top view gets the new swath, profile and trace position and refreshes its
                // coordinate layer.
                topViewWindow.SetCursorPosition(currentSwathIndex, currentProfileIndex, currentTraceIndex);
                topViewWindow.RefreshCoordinateLayer(true);
            }

            // load position data and speed data for spire of specified swath
            Swath currentSwath = swathList[swathIndex];
            // GPS positions are preferred; the .tsp positions are tried only when no GPS positions
            // were loaded.
            bool loadedPos = false;

            loadedPos = currentSwath.LoadGpsPositions();
            if (loadedPos == false)
            {
                loadedPos = currentSwath.LoadTspPositions();
            }

            // Padding the fix list so it starts at trace 1 and ends at the last trace lets the
            // interpolation cover every trace: a first fix at trace 5 is copied to trace 1, and
            // the last fix is copied to numberOfTraces.
            if(loadedPos == true && currentSwath.rawPosDataList.Count > 1)
            {
                if (currentSwath.rawPosDataList[0].traceNumber > 1)
                {
                    currentSwath.rawPosDataList.Insert(0, currentSwath.rawPosDataList[0].Clone() as PosData);
                    currentSwath.rawPosDataList[0].traceNumber = 1;
                }

                if (currentSwath.rawPosDataList[^1].traceNumber < currentSwath.numberOfTraces)
                {
                    currentSwath.rawPosDataList.Add(currentSwath.rawPosDataList[currentSwath.rawPosDataList.Count - 1].Clone() as PosData);
                    currentSwath.rawPosDataList.Last().traceNumber = currentSwath.numberOfTraces;
                }

                // UpdateStatusBar indexes the interpolated list by trace to show speed.
                currentSwath.linearInterpolatedPosData = currentSwath.RunLinearInterPolationOnPosList(currentSwath.rawPosDataList);
                currentSwath.CalculateSpeedForAllPos(currentSwath.linearInterpolatedPosData);
            }

        }

        #endregion

        #region Events

        private void RadargramScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Keeps the top view and both scale strips aligned with the radargram, then lets
            // RefreshRadargram move the bitmap window if the view has left it.
            horizontalOffset = e.HorizontalOffset;

            swathTopScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
            vertical_scale_radargram_scrollviewer.ScrollToVerticalOffset(RadargramScrollViewer.VerticalOffset);
            horizontal_scale_radargram_scrollviewer.ScrollToHorizontalOffset(RadargramScrollViewer.HorizontalOffset);

            RefreshRadargram();
        }

        /// <summary>
        /// Moves the bitmap window when the visible area nears either edge and redraws only the
        /// current profile. With a 1920 screen and 3840 bitmap at scale 1, scrolling to 2000 moves
        /// bufferOffset from 0 to 80 + 960 = 1040, capped at maxOffset.
        /// </summary>
        private void RefreshRadargram()
        {
            // The ProfileLoad function written for live view mode in Raptor-WPF has been modified to fit view mode

            // Checks if view mode is chosen and all swaths are loaded
            if (!allProfilesAreloaded)
            {
                // Profiles may still be loading on the worker, so no redraw happens until the
                // completion handler finishes.
                return;
            }

            if (horizontalOffset / horizontalScaleFactor > (bitmapWidth - screenWidth + bufferOffset) && bufferOffset < maxOffset) // If scrolling toward the right
            {
                int diff = (int)(horizontalOffset / horizontalScaleFactor) - (bitmapWidth - screenWidth + bufferOffset); // Difference between update range threshold for radargram view and current scroll offset
                maxOffset = Math.Max(0, maxOffset);
                bufferOffset += diff + screenWidth / 2; // Shift buffer
                bufferOffset = Math.Min(bufferOffset, maxOffset);
                
                DrawProfile(currentProfileIndex);
                DrawScales();
            }
            else if (horizontalOffset / horizontalScaleFactor < bufferOffset) // If scrolling toward the left
            {
                // Moving left back to scroll position 1000 with bufferOffset 1040 gives 1040 - (40
                // + 960) = 40, so there is half a screen of margin on the left; it never goes
                // below 0.
                int diff = bufferOffset - (int)(horizontalOffset / horizontalScaleFactor); // Difference between update range threshold for radargram view and current scroll offset
                bufferOffset -= diff + screenWidth / 2; // Shift buffer
                bufferOffset = Math.Max(bufferOffset, 0);
                
                DrawProfile(currentProfileIndex);
                DrawScales();
            }

            if (radarGramImage != null)
            {
                // Runs on every scroll, not only after a shift, so the images follow zoom changes
                // as well.
                Canvas.SetLeft(radarGramImage, bufferOffset * horizontalScaleFactor);
                Canvas.SetLeft(topSwathViewImage, bufferOffset * horizontalScaleFactor);
            }

            if (previousHorizonatalScaleFactor != horizontalScaleFactor)
            {
                previousHorizonatalScaleFactor = horizontalScaleFactor;
            }
        }

        /// <summary>
        /// Guards against starting a second swath load while one is under way. Worker completion
        /// clears it.
        /// </summary>
        bool isloadingSwath = false;
        /// <summary>
        /// Steps to the next swath (a reload of the same swath at the end of the list) and resets
        /// scroll and buffer; the flag set here is cleared only by the load's completion handler.
        /// </summary>
        private void NextSwathButton_Click(object sender, RoutedEventArgs e)
        {
            if (projectHasBeenLoaded == true && isloadingSwath == false)
            {
                isloadingSwath = true;
                currentSwathIndex += 1;
                if (currentSwathIndex > swathList.Count - 1)
                {
                    currentSwathIndex = swathList.Count - 1;
                }
                bufferOffset = 0;
                RadargramScrollViewer.ScrollToHorizontalOffset(0);
                RadargramScrollViewer.ScrollToVerticalOffset(0);

                currentSwathNumber = swathList[currentSwathIndex].SwathNumber;
                LoadSwath(currentSwathIndex);

            }
        }

        private void PrevSwathButton_Click(object sender, RoutedEventArgs e)
        {
            if (projectHasBeenLoaded == true && isloadingSwath == false)
            {
                // Like the next-swath step, with the index held at 0 at the start of the list.
                isloadingSwath = true;
                bufferOffset = 0;
                RadargramScrollViewer.ScrollToHorizontalOffset(0);
                RadargramScrollViewer.ScrollToVerticalOffset(0);

                currentSwathIndex -= 1;
                if (currentSwathIndex < 0)
                {
                    currentSwathIndex = 0;
                }

                currentSwathNumber = swathList[currentSwathIndex].SwathNumber;
                LoadSwath(currentSwathIndex);
            }
        }

        /// <summary>
        /// Loads a swath by list index and also resets the trace cursor to 0; it is public, so
        /// callers outside this window can switch swaths.
        /// </summary>
        public void SetSwath(int swathIndex)
        {
            if (projectHasBeenLoaded == true && isloadingSwath == false)
            {
                isloadingSwath = true;
                bufferOffset = 0;
                currentTraceIndex = 0;
                RadargramScrollViewer.ScrollToHorizontalOffset(0);
                RadargramScrollViewer.ScrollToVerticalOffset(0);

                currentSwathIndex = swathIndex;
                if (currentSwathIndex < 0)
                {
                    currentSwathIndex = 0;
                }

                currentSwathNumber = swathList[currentSwathIndex].SwathNumber;
                LoadSwath(currentSwathIndex);
            }
        }

        /// <summary>
        /// Switches to the previous profile without rereading data, since all profiles of the swath
        /// are already in memory, and redraws both views, the trace plot and the spectrum.
        /// </summary>
        private void PrevChannelButton_Click(object sender, RoutedEventArgs e)
        {
            currentProfileIndex -= 1;
            if (currentProfileIndex < 0)
            {
                currentProfileIndex = 0;
            }

            DrawProfile(currentProfileIndex);
            DrawSwathTopView();
            UpdateChannelSelector();
            DrawScales();
            UpdateTracePlot();
            if (_selectionRectangle.isActive)
            {
                PlotSpectrumForSelctionRectangle();
            }
            else
            {
                PlotSpectrumForCurrenTrace();
            }
            
            if(topViewWindow != null)
            {
                topViewWindow.SetCursorPosition(currentSwathIndex, currentProfileIndex, currentTraceIndex);
            }
        }

        private void NextChannelButton_Click(object sender, RoutedEventArgs e)
        {
            currentProfileIndex += 1;
            // The upper bound is the swath's binary file count, which equals its profile count.
            if (currentProfileIndex > swathList[currentSwathIndex].binaryFilePaths.Count - 1)
            {
                currentProfileIndex = swathList[currentSwathIndex].binaryFilePaths.Count - 1;
            }

            DrawProfile(currentProfileIndex);
            DrawSwathTopView();
            UpdateChannelSelector();
            DrawScales();
            UpdateTracePlot();
            if (_selectionRectangle.isActive)
            {
                PlotSpectrumForSelctionRectangle();
            }
            else
            {
                PlotSpectrumForCurrenTrace();
            }

            if (topViewWindow != null)
            {
                topViewWindow.SetCursorPosition(currentSwathIndex, currentProfileIndex, currentTraceIndex);
            }
        }

        /// <summary>
        /// Copies the full current trace, before any zero-level shift, into the trace view. The
        /// previous trace is copied only when the current index is at least 2, so otherwise it
        /// stays zeros.
        /// </summary>
        private void UpdateTracePlot()
        {
            traceViewControl.ZeroLevel = radarProfiles[currentProfileIndex].ZeroLevel;
            RadarProfile profile = radarProfiles[currentProfileIndex];
            int tracelenght = profile.NumberOfSamples;
            double[] trace = new double[tracelenght];
            for(int i = 0; i < tracelenght; i++)
            {
                trace[i] = profile.Radargram[currentTraceIndex, i];
            }

            double[] trace2 = new double[tracelenght];
            if ((currentTraceIndex - 1) > 0)
            {
                for (int i = 0; i < tracelenght; i++)
                {
                    trace2[i] = profile.Radargram[currentTraceIndex - 1, i];
                }
            }
            

            double noiceL = CalculateNoiseLevel(trace, trace2, 0.2);
            FindNoiseStart(trace, noiceL, 20);

            
            traceViewControl.SetTrace(trace);
        }

        /// <summary>
        /// Noise from the difference of two traces: the point-by-point difference over the last
        /// bottomFraction of the samples, as RMS. With 500 samples and 0.2, the last 100
        /// differences are used.
        /// </summary>
        public static double CalculateNoiseLevel(double[] trace1, double[] trace2, double bottomFraction = 0.2)
        {
            if (trace1.Length != trace2.Length)
                throw new ArgumentException("Traces must have the same length");

            // Traces of different lengths throw ArgumentException before anything is computed.
            int n = trace1.Length;
            double[] diff = new double[n];

            //point wise difference
            for (int i = 0; i < n; i++)
                diff[i] = trace1[i] - trace2[i];

            // bottom fraction
            int bottomStart = (int)(n * (1 - bottomFraction));
            // A bottomFraction of 0 leaves an empty segment, and its RMS divides 0 by 0, giving
            // NaN.
            double[] noiseSegment = new double[n - bottomStart];
            Array.Copy(diff, bottomStart, noiseSegment, 0, noiseSegment.Length);

            // RMS
            return CalculateRMS(noiseSegment);
        }

        /// <summary>
        /// Root mean square of the values.
        /// </summary>
        private static double CalculateRMS(double[] signal)
        {
            double sumSquares = 0;
            foreach (double val in signal)
                sumSquares += val * val;
            return Math.Sqrt(sumSquares / signal.Length);
        }

        /// <summary>
        /// Slides a window of windowSize samples and returns the first start whose RMS is at or
        /// below targetRMS. With 500 samples and a window of 20, starts 0 to 480 are tested; n is
        /// returned when none qualifies or the trace is shorter than the window.
        /// </summary>
        public static int FindNoiseStart(double[] trace, double targetRMS, int windowSize = 20)
        {
            int n = trace.Length;

            for (int i = 0; i <= n - windowSize; i++)
            {
                double[] window = new double[windowSize];
                Array.Copy(trace, i, window, 0, windowSize);

                double rms = CalculateRMS(window);
                if (rms <= targetRMS)
                {
                    return i;
                }
            }

            return n; // no segment found
        }

        private void PlotSpectrumForCurrenTrace()
        {
            // Any spectrum selection is cleared and the whole current trace is used, from sample 0
            // over all samples.
            _selectionRectangle.Reset
            ();
            RadarProfile profile = radarProfiles[currentProfileIndex];
            int startSample = 0;
            int diffSample = profile.NumberOfSamples;
            double samplingFrequency = profileData.ElementAt(currentProfileIndex).SamplingFrequency;

            double[] trace = new double[profile.NumberOfSamples];
            for (int i = 0; i < profile.NumberOfSamples; i++)
            {
                trace[i] = profile.Radargram[currentTraceIndex, i];
            }
            spectrumChartControl.PlotSpectrum(trace, samplingFrequency,  startSample, diffSample);
        }

        /// <summary>
        /// Plots one spectrum per trace inside the selection rectangle, limited to the selected
        /// sample range.
        /// </summary>
        private void PlotSpectrumForSelctionRectangle()
        {
            RadarProfile profile = radarProfiles[currentProfileIndex];
            int startSample = _selectionRectangle.startSample;
            int diffSample = _selectionRectangle.samplediff;
            double samplingFrequency = profileData.ElementAt(currentProfileIndex).SamplingFrequency;
            List<double[]> trace = new List<double[]>();

            for (int j = 0; j < _selectionRectangle.tracediff; j++)
            {
                double[] newtrace = new double[profile.NumberOfSamples];
                for (int i = 0; i < profile.NumberOfSamples; i++)
                {
                    // Traces are taken by absolute index from the rectangle's start, independent
                    // of the bitmap window.
                    newtrace[i] = profile.Radargram[_selectionRectangle.startTrace + j, i];
                }
                trace.Add(newtrace);
            }

            spectrumChartControl.PlotMultipleSpectrum(trace, samplingFrequency, startSample, diffSample);
        }

        private void UpdateDepthLine()
        {
            // The line is at least 2 pixels tall, and its opacity fades from 1 toward 0.25 as
            // samples grow larger on screen.
            Canvas.SetTop(depthLine, topSample * verticalScaleFactor);
            Canvas.SetLeft(depthLine, 0);
            depthLine.Width = numberOfTraces * horizontalScaleFactor;
            depthLine.Opacity = Math.Clamp(Math.Sqrt(2 / verticalScaleFactor), 0.25, 1);
            depthLine.Height = Math.Max(verticalScaleFactor, 2);
        }

        private void UpdateTraceLine()
        {
            Canvas.SetTop(traceLine, 0);
            Canvas.SetLeft(traceLine, currentTraceIndex * horizontalScaleFactor);
            traceLine.Opacity = Math.Clamp(Math.Sqrt(2 / horizontalScaleFactor), 0.25, 1);
            traceLine.Width = Math.Max(horizontalScaleFactor, 2);
            // Spans only the drawn rows, which with auto zero level is fewer than the profile's
            // samples.
            traceLine.Height = maxSampleBelowZeroLevel * verticalScaleFactor;
        }

        /// <summary>
        /// Moves the trace cursor, clamped to the shared trace range, and updates every view that
        /// depends on it. Returning early on an unchanged index keeps mouse drags within one trace
        /// from replotting.
        /// </summary>
        private void SetTraceCursor(int newTraceIndex)
        {
            newTraceIndex = Math.Clamp(newTraceIndex, 0, numberOfTraces - 1);
            if (newTraceIndex == currentTraceIndex)
            {
                return;
            }

            currentTraceIndex = newTraceIndex;
            UpdateTopTraceCursor(); 
            UpdateTraceLine();
            UpdateTracePlot(); 
            UpdateStatusBar();
            PlotSpectrumForCurrenTrace();

            if (topViewWindow != null)
            {
                topViewWindow.SetCursorPosition(currentSwathIndex, currentProfileIndex, currentTraceIndex);
            }
        }

        private void UpdateStatusBar()
        {
            TraceText.Text = $"Trace: {currentTraceIndex}";
            SampleText.Text = $"Sample: {topSample}";

            int sample = topSample;
            if (autoZeroLevel == true)
            {
                // With auto zero level topSample counts from the zero level, so the zero level is
                // added back to read the raw sample.
                sample = topSample + swathList[currentSwathIndex].zeroLevelList[currentProfileIndex]; 
            }

            float sampleVal = radarProfiles[currentProfileIndex].Radargram[currentTraceIndex, sample];
            SampleValueText.Text = $"Value: {sampleVal}";

            // GPS speed in [km/h] and [mph]
            if (swathList[currentSwathIndex].linearInterpolatedPosData.Count > 0)
            {
                // Interpolated GPS speed in m/s times 3.6 gives km/h, and times 0.621371 gives
                // mph: 10 m/s shows 36.00 km/h and 22.37 mph.
                double speedKmPerh = swathList[currentSwathIndex].linearInterpolatedPosData[currentTraceIndex].gpsSpeed * 3.6;
                double speedMPerh = speedKmPerh * 0.621371;

                SpeedText.Text = $"Speed: {speedKmPerh:0.00} km/h | {speedMPerh:0.00} mph"; // not setting this for spire data..

            }
            else
            {
                SpeedText.Text = "Speed: -";
            }
        }

        private void SetTopSampleFromDepth(double requesteDepth)
        {
            // The value is already in sample rows; truncation and clamping keep it inside the
            // drawn rows.
            int requestedSample = (int)(requesteDepth);
            requestedSample = Math.Clamp(requestedSample, 0, maxSampleBelowZeroLevel - 1);
            SetTopSample(requestedSample);
        }

        public void SetTopSample(int newTopSample)
        {
            // The equality check uses the unclamped request, so a request past an edge still
            // reaches the clamp below.
            if (topSample == newTopSample)
            {
                return;
            }

            topSample = Math.Clamp(newTopSample, 0, maxSampleBelowZeroLevel - 1);

            // While a load is running only the value is stored; the completion handler redraws
            // with it.
            if (!isloadingSwath && allProfilesAreloaded)
            {
                DrawSwathTopView();
                UpdateDepthLine();
                UpdateStatusBar();

                if (autoZeroLevel == true)
                {
                    traceViewControl.SliceIndex = topSample;
                }
                else
                {
                    // The trace view counts from the zero level, so without auto zero level the
                    // zero level is subtracted.
                    traceViewControl.SliceIndex = topSample - swathList[currentSwathIndex].zeroLevelList[currentProfileIndex];
                } 
                
            }

            if (topViewWindow != null)
            {
                // The top view is told even during loading, so both windows keep the same slice
                // row.
                topViewWindow.SetTopSample(topSample);
            }
        }

        public void IncreaseTopSample()
        {
            SetTopSample(topSample + 1);
        }

        public void DecreaseTopSample()
        {
            SetTopSample(topSample - 1);
        }

        public void StepTraceLeft()
        {
            SetTraceCursor(currentTraceIndex - 1);
        }

        public void StepTraceRight()
        {
            SetTraceCursor(currentTraceIndex + 1);
        }

        /// <summary>
        /// Applied only when syncing with the top view. Setting the slider value in code raises no
        /// DragDelta, so the value is not sent back to the top view.
        /// </summary>
        public void SetContrast(double newContrast)
        {
            if (windowsIsLoaded && syncWithTopView)
            {
                contrastSlider.Value = newContrast;
                CalculateGainArray(gainSlider.Value, 
                                   expSlider.Value,
                                   contrastSlider.Value, 
                                   swathList[currentSwathIndex].zeroLevelList[currentProfileIndex], 
                                   samples);
                DrawProfile(currentProfileIndex);
                DrawSwathTopView();
            }
        }

        /// <summary>
        /// Applied only when syncing with the top view; only the scales depend on velocity, so no
        /// redraw of data is needed.
        /// </summary>
        public void SetSoilVelocity(double newVelocity)
        {
            if (windowsIsLoaded && syncWithTopView)
            {
                soilVelocity = newVelocity;
                _soilVelocityControl.Value = soilVelocity;
                DrawScales();
            }
            
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (topViewWindow != null)
            {
                // Trace -1 is what this window passes to clear its cursor in the top view, and the
                // top view's back-reference is removed.
                topViewWindow.SetCursorPosition(currentSwathIndex, 0, -1);
                topViewWindow.radargramWindow = null;
            }
            

            swathList.Clear();
            profileData.Clear();
            radarProfiles.Clear();

            // Dispose of bitmap and image resources
            wbitmap = null!;
            // Bitmaps and images are dropped with the lists so the large profile arrays can be
            // collected after the window closes.
            radarGramImage = null!;

            // Dispose of WriteableBitmap and Image for swath view
            wbitmapTopSwathView = null!;
            topSwathViewImage = null!;
            pixelsTopSwatView = null;

            traceViewControl = null!;

            // Force garbage collection to clean up resources
            GC.Collect();
        }


        private void StartSyncWithTopView()
        {
            // Turning sync on forces the filter state the top view uses and locks the boxes;
            // turning it off only unlocks them.
            if (syncWithTopView)
            {
                deWowFilter = true;
                dewowBox.IsChecked = true;
                dewowBox.IsEnabled = false;


                dewowViewPointBox.IsChecked = false;
                dewowViewPointBox.IsEnabled = false;
                deWowFilterViewPoint = false;


                dcSimpleBox.IsChecked = false;
                dcSimpleBox.IsEnabled = false;
                dcSimpleFilter = false;


                dcSlidingBox.IsChecked = false;
                dcSlidingBox.IsEnabled = false;
                dcSlidingFilter = false;

                bkgRemoval = true;
                bkgbox.IsChecked = true;
                bkgbox.IsEnabled = false;

                autoGain = true;
                autoGainBox.IsChecked = true;
                autoGainBox.IsEnabled = false;

                bool temp = autoZeroLevel;
                autoZeroLevel = true;
                zeroLevelBox.IsChecked = true;
                zeroLevelBox.IsEnabled = false;

                // Only a change of zero-level mode needs a full reload, because it changes the
                // bitmap height and the gain offset; otherwise gain and pixels are just
                // recomputed.
                if (temp != autoZeroLevel) // Reload profile only when state of zeroLevelBox changes
                {
                    if (autoZeroLevel == true) // This is a bit peculiar when switching back from auto zero level to zero level,
                    {                          // but works ok since radargram will frst do a refresh when its rendering
                       topSample = 1; // this will however mess up the top sample cursor
                        UpdateDepthLine();
                        UpdateTraceLine();
                    }

                    // The reload follows the same guard and reset pattern as the swath buttons.
                    if (projectHasBeenLoaded == true && isloadingSwath == false)
                    {
                        isloadingSwath = true;
                        bufferOffset = 0;
                        RadargramScrollViewer.ScrollToHorizontalOffset(0);
                        RadargramScrollViewer.ScrollToVerticalOffset(0);
                        LoadSwath(currentSwathIndex);
                    }
                }
                else
                {
                    CalculateGainArray(gainSlider.Value,
                                       expSlider.Value,
                                       contrastSlider.Value,
                                       swathList[currentSwathIndex].zeroLevelList[currentProfileIndex],
                                       samples);
                    DrawProfile(currentProfileIndex);
                    DrawSwathTopView();
                }

                if (autoGain == true)
                {
                    Manual_Gain_Panel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    Manual_Gain_Panel.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Enable potential disabled checkboxes
                dewowBox.IsEnabled = true;
                // Unlocks the boxes without changing their values, so the forced settings stay
                // until the user changes them.
                bkgbox.IsEnabled = true;
                autoGainBox.IsEnabled = true;
                zeroLevelBox.IsEnabled = true;
                dewowViewPointBox.IsEnabled = true;
                dcSimpleBox.IsEnabled = true;
                dcSlidingBox.IsEnabled = true;
            }
        }


        /// <summary>
        /// Ctrl+click places both cursors at the clicked point in sample and trace units; without
        /// Ctrl, a press starts a spectrum selection only after the spectrum control has been set
        /// to rectangle selection.
        /// </summary>
        private void RadargramCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            Point location = e.GetPosition(RadargramCanvas);

            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                double requestedDepth = location.Y / (verticalScaleFactor);
                SetTopSampleFromDepth(requestedDepth);

                int requestedTrace = (int)(location.X / horizontalScaleFactor);
                SetTraceCursor(requestedTrace);
            }
            else
            {
                if (spectrumChartControl.IsRectangleSelected == true) // this flag is used for spectrum selection rectangle
                {
                    _selectionRectangle.StartSelection(location);
                }
            }
        }

        private void RadargramCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            // Releasing with Ctrl replots the spectrum for the trace under the cursor; otherwise a
            // pending selection is finished, the rectangle mode is turned off and the selection's
            // spectra are plotted.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                PlotSpectrumForCurrenTrace();
            }
            else
            {
                if (spectrumChartControl.IsRectangleSelected == true)
                {
                    _selectionRectangle.FinishSelection();
                    spectrumChartControl.IsRectangleSelected = false;
                    PlotSpectrumForSelctionRectangle();
                }
            }
        }

        private void RadargramCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;
            Point location = e.GetPosition(RadargramCanvas);
            
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                // Ctrl-drag moves both cursors continuously, using the same conversion as the
                // click.
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    double requestedDepth = location.Y / (verticalScaleFactor);
                    SetTopSampleFromDepth(requestedDepth);

                    int requestedTrace = (int)(location.X / horizontalScaleFactor);
                    SetTraceCursor(requestedTrace);
                }
                else
                {
                    if (spectrumChartControl.IsRectangleSelected == true)
                    {
                        _selectionRectangle.UpdateSelection(location, horizontalScaleFactor);
                    }
                    else
                    {
                        // Panning adds the pointer's movement since the button went down to the
                        // scroll offset saved then; dragging 50 pixels left scrolls 50 pixels
                        // right.
                        Point scrollMousePos = Mouse.GetPosition(RadargramScrollViewer);
                        Vector diff = oldMousePosition - scrollMousePos;
                        RadargramScrollViewer.ScrollToHorizontalOffset(oldScrollOffset.X + diff.X);
                        RadargramScrollViewer.ScrollToVerticalOffset(oldScrollOffset.Y + diff.Y);

                    }
                }
            }
            else
            {
                // With the button up, the anchor is refreshed on every move so the next drag
                // starts from where the pointer is.
                oldMousePosition = Mouse.GetPosition(RadargramScrollViewer);
                oldScrollOffset = new Point(RadargramScrollViewer.HorizontalOffset, RadargramScrollViewer.VerticalOffset);
            }
        }


        /// <summary>
        /// Ctrl+click in the top view sets the trace from X and the profile from Y: with rows 2
        /// wide at scale 1, y = 13 selects profile 6.
        /// </summary>
        private void TopSwathViewCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                int requestedTrace = (int)(e.GetPosition(TopSwathViewCanvas).X / horizontalScaleFactor);
                SetTraceCursor(requestedTrace);

                int requestedChannel = (int)(e.GetPosition(TopSwathViewCanvas).Y / (topSwathViewChannelPixWidth * horizontalScaleFactor));
                SetProfileCursor(requestedChannel);
            }
        }

        private void TopSwathViewCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    int requestedTrace = (int)(e.GetPosition(TopSwathViewCanvas).X / horizontalScaleFactor);
                    SetTraceCursor(requestedTrace);

                    int requestedChannel = (int)(e.GetPosition(TopSwathViewCanvas).Y / (topSwathViewChannelPixWidth * horizontalScaleFactor));
                    SetProfileCursor(requestedChannel);
                }
            }
        }

        /// <summary>
        /// The argument is a display row; DrawProfile mirrors it for inverted swaths when choosing
        /// the list entry.
        /// </summary>
        private void SetProfileCursor(int newProfileIndex)
        {
            int maxProfileIndex = swathList[currentSwathIndex].binaryFilePaths.Count - 1;
            newProfileIndex = Math.Clamp(newProfileIndex, 0, maxProfileIndex);

            if (newProfileIndex != currentProfileIndex)
            {
                currentProfileIndex = newProfileIndex;
                DrawProfile(currentProfileIndex);
                DrawSwathTopView();
                UpdateChannelSelector();
                UpdateTracePlot();
            }

            // The top view is notified even when the profile did not change.
            if (topViewWindow != null)
            {
                topViewWindow.SetCursorPosition(currentSwathIndex, currentProfileIndex, currentTraceIndex);
            }
        }

        /// <summary>
        /// DragDelta fires only while the thumb is dragged, so each step recomputes gain and
        /// redraws both bitmaps from data already in memory.
        /// </summary>
        private void GainSlider_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (windowsIsLoaded)
            {
                CalculateGainArray(gainSlider.Value,
                                   expSlider.Value,
                                   contrastSlider.Value,
                                   swathList[currentSwathIndex].zeroLevelList[currentProfileIndex],
                                   samples);
                DrawProfile(currentProfileIndex);
                DrawSwathTopView();
            }
        }

        /// <summary>
        /// Background removal runs while profiles load, so toggling it rereads and refilters the
        /// whole swath.
        /// </summary>
        private void BackgroundRemovalBox_Click(object sender, RoutedEventArgs e)
        {
            bkgRemoval = bkgbox.IsChecked!.Value;

            if (projectHasBeenLoaded == true && isloadingSwath == false)
            {
                isloadingSwath = true;
                LoadSwath(currentSwathIndex);
            }
        }

        /// <summary>
        /// Converts topSample between the two counting modes before reloading: with a zero level of
        /// 30, absolute row 130 becomes row 100 counted from the zero level, and back again.
        /// </summary>
        private void AutoZeroLevelBox_Click(object sender, RoutedEventArgs e)
        {
            autoZeroLevel = zeroLevelBox.IsChecked!.Value;

            if (autoZeroLevel == true)
            {
                topSample = topSample - profileData[currentProfileIndex].zeroLevel;
                topSample = Math.Clamp(topSample, 0, maxSampleBelowZeroLevel - 1);
            }
            else
            {
                topSample = topSample + profileData[currentProfileIndex].zeroLevel;
                topSample = Math.Clamp(topSample, 0, profileData[currentProfileIndex].numberOfSamples - 1);
            }

            if (projectHasBeenLoaded == true && isloadingSwath == false)
            {
                isloadingSwath = true;
                LoadSwath(currentSwathIndex);
            }
        }

        /// <summary>
        /// Ctrl+wheel over the top view zooms about the pointer's X; Y is 0 because the top view
        /// has no vertical zoom point.
        /// </summary>
        private void TopSwathViewCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;

            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                Point center = Mouse.GetPosition(swathTopScrollViewer);
                center.Y = 0;

                double zoomFactor = 1.1f;
                if (e.Delta > 0)
                {
                    ZoomTo(zoomFactor, center);
                }
                else if (e.Delta < 0)
                {
                    ZoomTo(1 / zoomFactor, center);
                }
            }
        }

        private void RadargramCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        /// <summary>
        /// A user pick of a swath while a load is running is undone by restoring the current index.
        /// </summary>
        private void Swath_Combo_Box_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (projectHasBeenLoaded == true) // For option when project has any files
            {
                //load the chart based on the selected item
                if (isloadingSwath == false)
                {
                    currentSwathIndex = Swath_Combo_Box.SelectedIndex;
                    bufferOffset = 0;
                    RadargramScrollViewer.ScrollToHorizontalOffset(0);
                    RadargramScrollViewer.ScrollToVerticalOffset(0);

                    currentSwathNumber = swathList[currentSwathIndex].SwathNumber;
                    LoadSwath(currentSwathIndex);
                }
                else
                {
                    Swath_Combo_Box.SelectedIndex = currentSwathIndex;
                }
            }
        }

        /// <summary>
        /// Handled in the preview pass, so the wheel never scrolls the viewer directly; Ctrl zooms
        /// by 10% per notch about the pointer, and without Ctrl the slice row moves.
        /// </summary>
        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // RadargramCanvas not help because its position does not update to the mouse. its has changed!
                Point center = Mouse.GetPosition(RadargramScrollViewer); // this fixes the issue.

                // The pointer position is taken relative to the scroll viewer because ZoomTo adds
                // it to the viewer's scroll offsets.
                double zoomFactor = 1.1f;
                if (e.Delta > 0)
                {
                    ZoomTo(zoomFactor, center);
                }
                else if (e.Delta < 0)
                {
                    ZoomTo(1 / zoomFactor, center);
                }
            }
            else
            {
                // Wheel down moves the slice one row deeper and wheel up one row shallower.
                e.Handled = true;
                if (e.Delta < 0)
                {
                    IncreaseTopSample();
                }
                else if (e.Delta > 0)
                {
                    DecreaseTopSample();
                }
            }
        }

        private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            // Buttons zoom about the middle of the visible width and the top edge.
            Point zoomCenter = new()
            {
                X = 0.5 * RadargramScrollViewer.ActualWidth,
                Y = 0
            };
            ZoomTo(1.1, zoomCenter);
        }

        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            Point zoomCenter = new()
            {
                X = 0.5 * RadargramScrollViewer.ActualWidth,
                Y = 0
            };
            ZoomTo(1 / 1.1, zoomCenter);
        }

        private void ZoomToFitButton_Click(object sender, RoutedEventArgs e)
        {
            // With the zoom reset first, ZoomTo(1) applies zoom 1 and leaves the scroll offsets
            // unchanged.
            zoomMulitiplicator = 1;
            Point zoomCenter = new()
            {
                X = 0.5 * RadargramScrollViewer.ActualWidth,
                Y = 0
            };
            ZoomTo(1, zoomCenter);
        }

        /// <summary>
        /// Recomputes the pixel ratio for the new setting and resets the zoom so the new ratio
        /// alone sets the horizontal scale.
        /// </summary>
        private void UniformScalingBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox? cb = sender as CheckBox;
            uniformedScalingisEnabled = (bool)cb!.IsChecked!;

            if (uniformedScalingisEnabled == true)
            {
                double sample2dist = soilVelocity * 1.0 / swathList.First().sampleFrequency / 2;
                hvPixRatio = swathList.First().distanceInterval / sample2dist;
            }
            else
            {
                hvPixRatio = 1;
            }

            zoomMulitiplicator = 1;
            Point zoomCenter = new()
            {
                X = 0.5 * RadargramScrollViewer.ActualWidth,
                Y = 0.5 * RadargramScrollViewer.ActualHeight
            };
            ZoomTo(1, zoomCenter);

        }

        /// <summary>
        /// Auto gain changes only the gain array, so the bitmaps are redrawn without rereading; the
        /// manual gain sliders are shown only while auto gain is off.
        /// </summary>
        private void AutoGainBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox? cb = sender as CheckBox;
            autoGain = (bool)cb!.IsChecked!;
            CalculateGainArray(gainSlider.Value,
                               expSlider.Value,
                               contrastSlider.Value,
                               swathList[currentSwathIndex].zeroLevelList[currentProfileIndex],
                               samples);
            DrawProfile(currentProfileIndex);
            DrawSwathTopView();

            if (autoGain == true)
            {
                Manual_Gain_Panel.Visibility = Visibility.Collapsed;
            }
            else
            {
                Manual_Gain_Panel.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// StartSyncWithTopView either enforces and locks the shared filter state or unlocks the
        /// boxes, depending on the new value.
        /// </summary>
        private void TopViewSyncBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox? cb = sender as CheckBox;
            syncWithTopView = (bool)cb!.IsChecked!;
            StartSyncWithTopView();
        }

        /// <summary>
        /// Same recompute-and-redraw as the gain slider; only the exponential term changes.
        /// </summary>
        private void ExpSlider_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (windowsIsLoaded)
            {
                CalculateGainArray(gainSlider.Value,
                                   expSlider.Value,
                                   contrastSlider.Value,
                                   swathList[currentSwathIndex].zeroLevelList[currentProfileIndex],
                                   samples);
                DrawProfile(currentProfileIndex);
                DrawSwathTopView();
            }
        }

        /// <summary>
        /// The contrast value is also passed to the top view when syncing, which keeps both windows
        /// at the same contrast.
        /// </summary>
        private void ContrastSlider_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (windowsIsLoaded)
            {
                CalculateGainArray(gainSlider.Value,
                                   expSlider.Value,
                                   contrastSlider.Value,
                                   swathList[currentSwathIndex].zeroLevelList[currentProfileIndex], 
                                   samples);
                DrawProfile(currentProfileIndex);
                DrawSwathTopView();

                if (topViewWindow != null && syncWithTopView == true)
                {
                    topViewWindow.SetContrast(contrastSlider.Value);
                }
            }
        }
        /// <summary>
        /// Velocity affects only the depth scale and uniform scaling, so just the scales are
        /// redrawn before the value is forwarded to the top view.
        /// </summary>
        private void SoilVelocityChange()
        {
            soilVelocity = _soilVelocityControl.Value;
            DrawScales();
            if(topViewWindow != null)
            {
                topViewWindow.SetSoilVelocity(soilVelocity);
            }
        }
        private void VerticalScale_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking cycles the scale between depth in m and time in ns.
            verlicalScaleMode++;
            // The increment wraps back to MODE_DEPTH once it passes MODE_TIME.
            if (verlicalScaleMode > RadargramVerticalScale.MODE_TIME)
            {
                verlicalScaleMode = RadargramVerticalScale.MODE_DEPTH;
            }

            DrawScales();

            switch (verlicalScaleMode)
            {
                case RadargramVerticalScale.MODE_DEPTH:
                    vertical_scale_unit_label.Content = "[m]";
                    break;
                case RadargramVerticalScale.MODE_TIME: // one way
                    vertical_scale_unit_label.Content = "[ns]";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each key is tested on its own, so several held keys act within one event: W and S move
        /// the slice up and down, A and D step traces, and P replots the spectrum of the current
        /// trace.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.W))
            {
                DecreaseTopSample();
                e.Handled = true;
            }
            if (Keyboard.IsKeyDown(Key.A))
            {
                StepTraceLeft();
                e.Handled = true;
            }
            if (Keyboard.IsKeyDown(Key.S))
            {
                IncreaseTopSample();
                e.Handled = true;
            }
            if (Keyboard.IsKeyDown(Key.D) || (Keyboard.IsKeyDown(Key.Right) && Keyboard.Modifiers == ModifierKeys.Control))
            {
                StepTraceRight();
                e.Handled = true;
            }
            if (Keyboard.IsKeyDown(Key.P))
            {
                PlotSpectrumForCurrenTrace();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ctrl+arrows are caught in the preview pass and marked handled, so the bubbling KeyDown
        /// does not step the trace a second time for the same press.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.Left)
                {
                    StepTraceLeft();
                    e.Handled = true;
                }
                else if (e.Key == Key.Right)
                {
                    StepTraceRight();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// The four trace filters exclude one another: enabling the sliding DC filter clears the
        /// simple DC filter and both dewow options before reloading. Background removal is
        /// independent of them.
        /// </summary>
        private void dcSlidingBox_Click(object sender, RoutedEventArgs e)
        {
            dcSlidingFilter = dcSlidingBox.IsChecked!.Value;
            dcSimpleFilter = false;
            dcSimpleBox.IsChecked = false;
            dewowBox.IsChecked = false;
            deWowFilter = false;
            dewowViewPointBox.IsChecked = false;
            deWowFilterViewPoint = false;

            if (projectHasBeenLoaded == true && isloadingSwath == false)
            {
                isloadingSwath = true;
                LoadSwath(currentSwathIndex);
            }
        }

        /// <summary>
        /// Same exclusive-filter rule, here with the simple DC filter kept.
        /// </summary>
        private void dcBox_Click(object sender, RoutedEventArgs e)
        {
            dcSimpleFilter = dcSimpleBox.IsChecked!.Value;
            dcSlidingFilter = false;
            dcSlidingBox.IsChecked = false;
            dewowBox.IsChecked = false;
            deWowFilter = false;
            dewowViewPointBox.IsChecked = false;
            deWowFilterViewPoint = false;

            if (projectHasBeenLoaded == true && isloadingSwath == false)
            {
                isloadingSwath = true;
                LoadSwath(currentSwathIndex);
            }
        }

        /// <summary>
        /// Same exclusive-filter rule, here with the view-point dewow kept.
        /// </summary>
        private void dewowViewPoint_Click(object sender, RoutedEventArgs e)
        {
            deWowFilterViewPoint = dewowViewPointBox.IsChecked!.Value;
            dcSimpleFilter = false;
            dcSimpleBox.IsChecked = false;
            dcSlidingFilter = false;
            dcSlidingBox.IsChecked = false;
            dewowBox.IsChecked = false;
            deWowFilter = false;

            if (projectHasBeenLoaded == true && isloadingSwath == false)
            {
                isloadingSwath = true;
                LoadSwath(currentSwathIndex);
            }
        }

        /// <summary>
        /// Same exclusive-filter rule, here with the regular dewow kept; the reload applies it to
        /// every profile of the swath.
        /// </summary>
        private void DewowBox_Click(object sender, RoutedEventArgs e)
        {
            deWowFilter = dewowBox.IsChecked!.Value;
            dcSimpleFilter = false;
            dcSimpleBox.IsChecked = false;
            dcSlidingFilter = false;
            dcSlidingBox.IsChecked = false;
            dewowViewPointBox.IsChecked = false;
            deWowFilterViewPoint = false;

            if (projectHasBeenLoaded == true && isloadingSwath == false)
            {
                isloadingSwath = true;
                LoadSwath(currentSwathIndex);
            }
        }



        #endregion
    }
}
