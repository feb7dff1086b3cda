/*
 * Shows the radar profiles of one swath of a project as a set of RadargramControl instances,
 * together with a top swath view, a side view across all profiles and a status bar for the clicked
 * point. The constructor builds the Project and calls LoadSwath, which clears the old profiles,
 * reads headers, sizes the trace buffers, creates one radargram per profile and asks for the
 * visible trace range. Scroll and zoom from any radargram are mirrored to the others under the
 * isSyncing flag. Scrolling can trigger a debounced LoadDataForAllProfilesAsync, which fills every
 * profile's buffer and redraws all views. The buffered range lives in firstTraceInBuffer and
 * lastTraceInBuffer, while isLoading makes SetChannel and SetSwath do nothing during a load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot;

namespace ViewR
{
    public partial class RadargramWindowControl : UserControl
    {
        // Event that will be used to notify other classes when the zoom changes
        public event Action<double> ZoomChanged;
        /// <summary>
        /// Raised at the end of RadargramScrollViewer_ScrollChanged, after the other radargrams and
        /// the top view have been synced, with the radargram that scrolled and its original event
        /// args.
        /// </summary>
        public event EventHandler<(RadargramControl, ScrollChangedEventArgs)> RadargramWindowScrollChanged;
        /// <summary>
        /// Tuple order is radargram, horizontal offset, vertical offset, scale, which differs from
        /// the child's ZoomChanged order (scale first).
        /// </summary>
        public event EventHandler<(RadargramControl, double, double, double)> RadargramWindowZoomChanged;
        /// <summary>
        /// Raised on every click on a radargram, with the control that was clicked.
        /// </summary>
        public event EventHandler<RadargramControl> TraceSelected;
        /// <summary>
        /// Carries the child radargram's tuple through unchanged.
        /// </summary>
        public event EventHandler<(int, int, RadarProfileTwo, List<double[]>)> SelectRectangleFinnished;
        /// <summary>
        /// Raised by the close button only after Clear has run, so handlers see the project and
        /// radargrams already released.
        /// </summary>
        public event EventHandler ProjectClosed;



        /// <summary>
        /// Raised after every other radargram has been switched to the new vertical scale mode.
        /// </summary>
        public event EventHandler<int> VerticalScaleChanged;

        /// <summary>
        /// Reads the current swath, so it needs LoadSwath to have run first; the name is returned
        /// in upper case.
        /// </summary>
        public string GetProjectName()
        {

            return currentSwath.projectName.ToUpper();
        }

        /// <summary>
        /// All radargrams are kept at the same zoom, so the first one stands for all; 1 is returned
        /// when no radargram exists yet.
        /// </summary>
        public double GetScaleFactor()
        {
            if (radargramControllers != null && radargramControllers.Count > 0)
            {

                return radargramControllers.First().GetScaleFactor();
            }
            return 1;
        }
        /// <summary>
        /// Same rule as GetScaleFactor: offsets come from the first radargram, or (0, 0) when there
        /// is none.
        /// </summary>
        public (double, double) GetScrollOffset()
        {
            if (radargramControllers != null && radargramControllers.Count > 0)
            {

                return radargramControllers.First().GetScrollOffset();
            }
            return (0, 0);
        }


        public double GlobalScaleFactor { get; private set; } = 1.0;

        /// <summary>
        /// Width of one profile column in traces, channel separation over distance interval; 0.5
        /// over 0.05 gives 10. Shared by the side view's scale.
        /// </summary>
        private float topSwathViewChannelPixWidth;

        //data arrays and values:
        private int firstTraceInBuffer = -1;
        /// <summary>
        /// Together with firstTraceInBuffer, the trace range now held in the profile buffers. Both
        /// at -1 means nothing is buffered, which LoadDataForAllProfiles treats as a first load.
        /// </summary>
        private int lastTraceInBuffer = -1;

        /// <summary>
        /// Defaults only; LoadSwath overwrites both from the selected swath before InitBuffers uses
        /// them.
        /// </summary>
        private int numberOfSamples = 512;
        private int numberOfTraces = 512;
        /// <summary>
        /// Number of traces each profile holds in memory; set in InitBuffers and passed to
        /// profiles, radargrams and the top view.
        /// </summary>
        private int bufferWidth;
        /// <summary>
        /// Gray8 bitmap for the side view, one column per profile and one row per sample, filled by
        /// DrawSideSwathAsync.
        /// </summary>
        private WriteableBitmap wbitmapSideSwathView;
        private System.Windows.Controls.Image sideSwathViewImage;
        /// <summary>
        /// Factor in the side-view pixel formula, applied together with gainArray.
        /// </summary>
        private double contrastMultiplier = 1;

        /// <summary>
        /// Width in traces treated as visible at once; 2560 unless RadarDataFunctions.GetMaxWidth
        /// returns a positive value.
        /// </summary>
        private int screenWidth;
        /// <summary>
        /// Margin in traces kept beyond the screen; LoadDataForAllProfiles reloads when the view
        /// comes within this margin of the buffer's left edge.
        /// </summary>
        private int bkgWidth;




        public Project project;
        /// <summary>
        /// Swath whose profiles are shown; replaced by LoadSwath, which first clears the old one's
        /// profile data.
        /// </summary>
        private Swath currentSwath;

        /// <summary>
        /// Covers the whole side-view bitmap, so each side-view draw rewrites every pixel.
        /// </summary>
        private System.Windows.Int32Rect rectSideSwath;




        /// <summary>
        /// One radargram per profile, in the same order as currentSwath.radarProfiles, so index i
        /// of both lists is the same channel. Rebuilt by InitRadarGrams and set to null by Clear.
        /// </summary>
        private List<RadargramControl> radargramControllers = new List<RadargramControl>();

        /// <summary>
        /// Zoom last reported by any radargram; scroll and zoom handlers and UpdateTopSwathView
        /// update it, and InitSideView sizes the side view with it.
        /// </summary>
        private double scaleFactor = 1.0;


        private int currentSwathIndex;
        private int currentChannelIndex;

        /// <summary>
        /// Swath-wide range of the profile zero levels; LoadSwath stores both into every profile.
        /// </summary>
        private int maxZeroLevel;
        private int minZeroLevel;


        /// <summary>
        /// Per-sample gain built in InitBuffers and used by the side view and the top view draw.
        /// </summary>
        private double[] gainArray;
        private double[] autoGainArray;

        /// <summary>
        /// Passed to each profile's Init; changing it through UpdaterZeroLevelPicking reloads the
        /// whole swath.
        /// </summary>
        public bool autoPickZeroLevel = true;


        private int clickedSampleBelowZeroLevel;
        /// <summary>
        /// With prevClickedSample, the last click position; -1 means no click yet. After each
        /// buffer reload it is replayed on clickedRadargramControl so the cursor comes back.
        /// </summary>
        private int prevClickedTrace = -1;
        private int prevClickedSample = -1;

        private int clickedProfile;

        /// <summary>
        /// Radargram last clicked or chosen by channel; its click position is copied to the new
        /// channel in SetChannel and replayed after loads.
        /// </summary>
        private RadargramControl clickedRadargramControl;

        public string profileFilePath;


        /// <summary>
        /// True shows every profile in a grid, false only the channel at currentChannelIndex.
        /// </summary>
        private bool showAllProfiles = false;
        /// <summary>
        /// True while LoadDataForAllProfilesAsync runs; SetChannel and SetSwath ignore calls while
        /// it is set.
        /// </summary>
        private bool isLoading = false;
        /// <summary>
        /// Re-entrancy guard: moving the other radargrams makes them raise their own scroll and
        /// zoom events, which would come back here and sync again.
        /// </summary>
        private bool isSyncing = false;


        /// <summary>
        /// Kept so that radargrams created later by InitRadarGrams start in the same mode.
        /// </summary>
        private bool selectionRectangleMode = false;

        /// <summary>
        /// Reload requests from SetFilters and LoadDataForAllProfiles go through this debouncer
        /// rather than starting LoadDataForAllProfilesAsync directly.
        /// </summary>
        private readonly UiDebouncer _renderDebouncer = new UiDebouncer(Application.Current.Dispatcher, 5, 400);





        /// <summary>
        /// Each load passes a CloneDeep copy of this to the profiles, taken once at the start of
        /// that load.
        /// </summary>
        Filterparameters filterparameters;

        /// <summary>
        /// Set only by the main constructor; with the parameterless one it stays false, so
        /// SetFilters, the list-box handlers and UpdateSoilVelocity do nothing.
        /// </summary>
        private bool isWindowLoaded = false;
        /// <summary>
        /// Order matters: the selector handlers are wired before SelectedIndex is set, and the
        /// swath selector is set while radargramControllers is still empty, so any SetSwath it
        /// raises returns at its guard. LoadSwath then builds the radargrams before the channel
        /// selector, vertical scale mode and markers are applied to them.
        /// </summary>
        public RadargramWindowControl(string profileFilePath, Filterparameters filterparameters, int verticalScaleMode, bool displayMarkers, double scaleFactor, double horizontalOffset, double verticalOffset)
        {

            InitializeComponent();

            // Set before any handler can fire, so the list-box and soil-velocity handlers run
            // during setup.
            isWindowLoaded = true;

            this.profileFilePath = profileFilePath;


            // subscribe to selection changes:
            SwathController2.CurrentValueChanged += (s, e) =>
            {

                // The selector's new value is taken as a swath index; SetSwath clamps it to the
                // swath list.
                SetSwath(e.NewValue);


            };

            this.MultiViewController.CurrentValueChanged += (s, e) =>
            {

                // The new value is taken as a channel index and clamped in SetChannel.
                SetChannel(e.NewValue);


            };



            project = new Project(profileFilePath);
            this.filterparameters = filterparameters;

            // LoadSwath reads currentSwathIndex, so it must be set from the project first.
            currentSwathIndex = project.selectedSwathIndex;


            List<int> swathNumbers = new List<int>();
            foreach (var swath in project.swathList)
            {
                swathNumbers.Add(swath.swathId);
            }

            this.SwathController2.Title = " SWATH ";
            this.SwathController2.NumberRange = swathNumbers.ToArray();
            // Setting SelectedIndex here may raise CurrentValueChanged; SetSwath ignores it
            // because no radargram exists yet.
            this.SwathController2.SelectedIndex = project.selectedSwathIndex;

            // Builds the radargrams at the given zoom and scroll, and requests the first data
            // load.
            LoadSwath(scaleFactor, horizontalOffset, verticalOffset);


            List<int> profileNumbers = new List<int>();
            foreach (var profile in currentSwath.radarProfiles)
            {
                // Channel labels come from each profile's number name; Int32.Parse throws
                // FormatException if one is not a whole number.
                profileNumbers.Add(Int32.Parse(profile.profileNumberName));
            }

            this.MultiViewController.Title = "CHANNEL";
            this.MultiViewController.NumberRange = profileNumbers.ToArray();
            // Radargrams exist by now, so a SetChannel raised by this selection has a control to
            // work with.
            this.MultiViewController.SelectedIndex = 0;

            // Applied after LoadSwath because it only reaches radargrams that already exist.
            ChangeVerticalScaleMode(verticalScaleMode);

            if (displayMarkers)
            {
                SetMarkerVisiblity(Visibility.Visible);
            }
            else
            {
                SetMarkerVisiblity(Visibility.Collapsed);
            }
        }


        /// <summary>
        /// Dual-channel projects get the frequency list; other projects get the channel selector
        /// and the single/all list. A swath with one profile hides both lists, leaving nothing to
        /// switch.
        /// </summary>
        private void SetChannelSelectMode()
        {

            if (project.isDualChannel)
            {
                FrequencyListBox.Visibility = Visibility.Visible;
                MultiViewController.Visibility = Visibility.Collapsed;
                ChannelListBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                FrequencyListBox.Visibility = Visibility.Collapsed;
                MultiViewController.Visibility = Visibility.Visible;
                ChannelListBox.Visibility = Visibility.Visible;
            }

            if (currentSwath.numberOfProfiles == 1)
            {
                FrequencyListBox.Visibility = Visibility.Collapsed;
                ChannelListBox.Visibility = Visibility.Collapsed;

            }

        }


        /// <summary>
        /// Stored as well as applied, so radargrams built by a later swath change get the same
        /// mode.
        /// </summary>
        public void SetSelectionRectangleMode(bool enabled)
        {
            selectionRectangleMode = enabled;
            foreach (RadargramControl radargramControler in radargramControllers)
            {
                radargramControler.SetSelectionRectangleMode(enabled);
            }
        }

        /// <summary>
        /// Reloads the range already buffered, with forceFullReload passed to every profile; both
        /// bounds are -1 until a load has finished.
        /// </summary>
        public void SetFilters(bool forceFullReload)
        {
            if (isWindowLoaded)
            {
                _renderDebouncer.Debounce(() =>
      LoadDataForAllProfilesAsync(firstTraceInBuffer, lastTraceInBuffer, forceFullReload)
  );


            }
        }

        /// <summary>
        /// Only reaches radargrams that exist now; the constructor calls it after LoadSwath for
        /// that reason.
        /// </summary>
        public void SetMarkerVisiblity(Visibility visibility)
        {
            foreach (RadargramControl radargramControler in radargramControllers)
            {
                radargramControler.DisplayMarkers(visibility);
            }
        }



        /// <summary>
        /// Leaves project and currentSwath null and isWindowLoaded false.
        /// </summary>
        public RadargramWindowControl()
        {

            InitializeComponent();

        }



        /// <summary>
        /// Order matters: the old buffers are released, InitBuffers sizes the buffers before each
        /// profile's Init receives them, zero levels are gathered, then radargrams, top view and
        /// side view are built and the visible range is requested.
        /// </summary>
        private void LoadSwath(double initalScaleFactor, double horizontalOffset, double verticalOffset)
        {
            currentChannelIndex = 0;
            // -1 bounds make the coming LoadDataForAllProfiles take its first-load branch.
            firstTraceInBuffer = -1;
            lastTraceInBuffer = -1;
            clickedProfile = 0;
            clickedSampleBelowZeroLevel = 0;

            if (currentSwath != null)
            {

                foreach (RadarProfileTwo profile in currentSwath.radarProfiles)
                {
                    profile.Clear();

                }
                currentSwath = null;
                // Forces a collection after the old profile buffers are dropped and before the new
                // swath allocates its own.
                GC.Collect();
            }



            currentSwath = project.swathList[currentSwathIndex];


            numberOfSamples = currentSwath.numberofSamples;
            numberOfTraces = currentSwath.numberOfTraces;

            InitBuffers();


            foreach (var radarProfile in currentSwath.radarProfiles)
            {
                // Profiles missing a header or binary path are not read; DrawSideSwathAsync skips
                // them by the same test.
                if (radarProfile.pathToHeaderFile != null && radarProfile.pathToBinaryFile != null)
                {
                    radarProfile.ReadHeaderFile();
                    radarProfile.Init(bufferWidth, bkgWidth, autoPickZeroLevel);
                }
            }




            // Max and Min throw InvalidOperationException when the swath has no profiles.
            var zeroLevelList = currentSwath.radarProfiles.Select(p => p.zeroLevel).ToList();

            maxZeroLevel = zeroLevelList.Max();
            minZeroLevel = zeroLevelList.Min();

            foreach (var radarProfile in currentSwath.radarProfiles)
            {
                // Each profile learns the swath-wide zero-level range; the side view draw shifts
                // each profile by the difference between its zero level and the current channel's.
                radarProfile.maxZeroLevelForSwath = maxZeroLevel;
                radarProfile.minZeroLevelForSwath = minZeroLevel;
            }



            InitRadarGrams(initalScaleFactor, horizontalOffset, verticalOffset);


            this.TopSwathViewControl.InitTopSwathView(currentSwath, screenWidth, bufferWidth, bkgWidth);
            InitSideView();

            SwathController2.IsEnabled = true;

            ProjectNameLabel.Text = currentSwath.projectName.ToUpper();

            // The first profile's soil velocity seeds the slider; UpdateSoilVelocity is also
            // called directly because ValueChanged fires only when the value actually changes.
            double mean_velocity = currentSwath.radarProfiles.First().soilVelocity;

            SoilVelocitySlider.Value = mean_velocity;
            UpdateSoilVelocity(mean_velocity);

            UpdateRadargramVisibility();

            ClearStatusBar();

            SetChannelSelectMode();

            // Zoom and scroll are pushed again after the layout is set up, and cursors start
            // hidden.
            foreach (var RadargramControl in radargramControllers)
            {
                RadargramControl.SetZoomFromOutside(initalScaleFactor, horizontalOffset, verticalOffset);
                RadargramControl.HideCursor();
            }




            var sv = radargramControllers.First().GetScrollViewer();
            var scaleFactor = radargramControllers.First().GetScaleFactor();

            // Offsets are in screen pixels, so dividing by the zoom gives traces: offset 1000.7 at
            // zoom 2 floors to 1000, first trace 500; a 800-pixel viewport then ends at trace 900.
            int firstTraceOnScreen = (int)(Math.Floor(horizontalOffset) / scaleFactor);
            int lastTraceOnScreen = (int)(firstTraceOnScreen + sv.ViewportWidth / scaleFactor);

            // With both buffer bounds at -1 this always takes the first-load branch.
            LoadDataForAllProfiles(firstTraceOnScreen, lastTraceOnScreen);

        }




        /// <summary>
        /// Creates one radargram per profile and wires its events to this window before
        /// InitRadarGrams hands it the profile and buffer sizes.
        /// </summary>
        private void InitRadarGrams(double initalScaleFactor, double horizontalOffset, double verticalOffset)
        {
            RadargramGrid.Children.Clear();
            radargramControllers.Clear();

            for (int i = 0; i < currentSwath.radarProfiles.Length; i++)
            {
                RadargramControl RadargramController = new RadargramControl();
                RadargramController.ScrollChanged += RadargramScrollViewer_ScrollChanged;
                RadargramController.ZoomChanged += RadargramController_ZoomChanged;
                RadargramController.RadarGramClick += RadargramController_RadargramClicked;
                RadargramController.SelectRectangleFinnished += RadargramControler_SelectRectangleFinnished;
                RadargramController.VerticalScaleChanged += RadargramControler_VerticalScaleChanged;


                RadargramController.InitRadargram(currentSwath.radarProfiles[i], screenWidth, bufferWidth, bkgWidth, numberOfTraces, numberOfSamples, initalScaleFactor, horizontalOffset, verticalOffset);


                RadargramController.SetSelectionRectangleMode(selectionRectangleMode);

                radargramControllers.Add(RadargramController);
                RadargramGrid.Children.Add(RadargramController);

            }

            // currentChannelIndex was reset to 0 by LoadSwath, so this picks the first radargram;
            // it throws when the swath has no profiles.
            clickedRadargramControl = radargramControllers[currentChannelIndex];
        }

        private void RadargramControler_SelectRectangleFinnished(object sender, (int, int, RadarProfileTwo, List<double[]>) e)
        {
            SelectRectangleFinnished?.Invoke(this, (e.Item1, e.Item2, e.Item3, e.Item4));
        }

        /// <summary>
        /// The sender has already changed its mode, so only the others are updated before the
        /// window-level event is raised.
        /// </summary>
        private void RadargramControler_VerticalScaleChanged(object sender, int newMode)
        {
            foreach (RadargramControl radargramController in radargramControllers)
            {
                if (radargramController != sender)
                {
                    radargramController.ChangeVerticalScaleMode(newMode);
                }
            }
            VerticalScaleChanged?.Invoke(this, newMode);
        }

        /// <summary>
        /// Applies the mode to every radargram without raising VerticalScaleChanged.
        /// </summary>
        public void ChangeVerticalScaleMode(int newMode)
        {

            foreach (RadargramControl radargramController in radargramControllers)
            {
                radargramController.ChangeVerticalScaleMode(newMode);
            }

        }

        /// <summary>
        /// Grid mode: with 6 profiles GetColumnCount gives 4 columns and ceil(6/4) = 2 rows;
        /// profile 5 sits at row 1, column 1. The top row shows the horizontal scale, the bottom
        /// row the horizontal scrollbar, and the last control of each row the vertical scrollbar.
        /// Single mode shows only the current channel with every scale and scrollbar.
        /// </summary>
        private void UpdateRadargramVisibility()
        {
            if (RadargramGrid == null) return;


            RadargramGrid.ColumnDefinitions.Clear();
            RadargramGrid.RowDefinitions.Clear();

            if (showAllProfiles)
            {
                int total = radargramControllers.Count;
                int columns = GetColumnCount(total);
                int rows = (int)Math.Ceiling(total / (double)columns);


                // Define column widths
                for (int i = 0; i < columns; i++)
                    RadargramGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Define row heights
                for (int i = 0; i < rows; i++)
                    RadargramGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });




                for (int i = 0; i < total; i++)
                {
                    var control = radargramControllers[i];
                    control.Visibility = Visibility.Visible;

                    // compute row/column
                    int r = i / columns;
                    int c = i % columns;



                    Grid.SetColumn(control, c);
                    Grid.SetRow(control, r);
                    Grid.SetRowSpan(control, 1);

                    control.SetHorizontalScaleVisibility(r == 0);
                    control.SetHorizontalScrollbarVisibility(r == rows - 1);
                    control.SetVerticalScaleVisibility(true);

                    int firstInRow = r * columns;
                    // Column of the last control in this row; for row 1 of 6 profiles in 4
                    // columns, Math.Min(4, 2) - 1 = 1, so profile 5 gets the vertical scrollbar.
                    int lastInRow = Math.Min(columns, total - firstInRow) - 1;
                    control.SetVerticalScrollbarVisibility(c == lastInRow);
                }
            }
            else
            {

                RadargramGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });


                RadargramGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });


                for (int i = 0; i < radargramControllers.Count; i++)
                {
                    var radargramControl = radargramControllers[i];

                    if (i == this.currentChannelIndex)
                    {
                        radargramControl.Visibility = Visibility.Visible;
                        Grid.SetColumn(radargramControl, 0);
                        Grid.SetRow(radargramControl, 0);
                        Grid.SetRowSpan(radargramControl, 1);


                        radargramControl.SetHorizontalScrollbarVisibility(true);
                        radargramControl.SetHorizontalScaleVisibility(true);
                        radargramControl.SetVerticalScaleVisibility(true);
                        radargramControl.SetVerticalScrollbarVisibility(true);
                    }
                    else
                    {
                        radargramControl.Visibility = Visibility.Collapsed;
                    }
                }


            }

            // The top swath view is shown only for array projects.
            this.TopSwathViewControl.Visibility = project.isArray ? Visibility.Visible : Visibility.Collapsed;

            this.TopSwathViewControl.enableRadagramViewPort(showAllProfiles);


        }


        /// <summary>
        /// Column count by profile count: 1 to 3 stack in one column, 4 to 8 use 4, 9 to 10 use 5,
        /// 11 to 16 use 4, more use 6. For 12 profiles that is 4 columns in 3 rows.
        /// </summary>
        private static int GetColumnCount(int total)
        {
            if (total <= 3) return 1;
            if (total <= 8) return 4;
            if (total <= 10) return 5;
            if (total <= 12) return 4;
            if (total <= 16) return 4;
            return 6;
        }

        /// <summary>
        /// Does nothing during a load or in grid mode. The click position is read from the old
        /// radargram before switching, then replayed on the new one unless it is drawing a
        /// selection rectangle, so the cursor stays on the same trace and row.
        /// </summary>
        private void SetChannel(int channelIndex)
        {
            if (!isLoading && !showAllProfiles)
            {

                int clickedTrace = clickedRadargramControl.clickedTrace;
                int clickedSample = clickedRadargramControl.clickedRowInCanvas;

                currentChannelIndex = Math.Clamp(channelIndex, 0, currentSwath.numberOfProfiles - 1);




                clickedRadargramControl = radargramControllers[this.currentChannelIndex];
                if (!clickedRadargramControl.selectionRectangleMode)
                {
                    clickedRadargramControl.ClikedOnRadargram(clickedTrace, clickedSample, true);
                }

                foreach (var radargramController in this.radargramControllers)
                {
                    if (radargramController != clickedRadargramControl)
                    {
                        radargramController.HideCursor();
                    }
                }

                UpdateRadargramVisibility();
                UpdateTopSwathView();
            }




        }


        /// <summary>
        /// Reloads the whole swath through SetSwath, so every profile is initialised again with the
        /// new setting while zoom and scroll are kept.
        /// </summary>
        public void UpdaterZeroLevelPicking(bool autoPickZeroLevel)
        {
            this.autoPickZeroLevel = autoPickZeroLevel;
            SetSwath(this.currentSwathIndex);
        }

        /// <summary>
        /// Ignored during a load or before any radargram exists. Zoom and scroll are taken from the
        /// first radargram before LoadSwath rebuilds them, so the new swath opens at the same view;
        /// the selector stays disabled until LoadSwath enables it again.
        /// </summary>
        private void SetSwath(int swathIndex)
        {

            if (!isLoading && radargramControllers != null && radargramControllers.Count > 0)
            {

                SwathController2.IsEnabled = false;
                currentSwathIndex = Math.Clamp(swathIndex, 0, project.swathList.Count - 1);

                double scaleFactor = 1;
                double horizontalOffset = 0;
                double verticalOffset = 0;

                if (this.radargramControllers != null && this.radargramControllers.Count > 0)
                {
                    var rc = radargramControllers.First();

                    scaleFactor = rc.GetScaleFactor();
                    (double horizontalOffset_temp, double verticalOffsettemp) = rc.GetScrollOffset();

                    horizontalOffset = horizontalOffset_temp;
                    verticalOffset = verticalOffsettemp;

                }



                LoadSwath(scaleFactor, horizontalOffset, verticalOffset);



            }
        }



        /// <summary>
        /// Builds one side-view image for a trace index within the buffer, one column per profile.
        /// Rows are shifted so every profile's zero level lines up with the current channel's:
        /// current zero 40 and profile zero 50 give zeroShift -10, so row i reads sample i + 10.
        /// Rows with no source sample are set to 128.
        /// </summary>
        private async Task DrawSideSwathAsync(int currentTrace)
        {
            byte[] computedRadargramPixels = await Task.Run(() =>
            {
                byte[] pixels = new byte[this.currentSwath.numberOfProfiles * numberOfSamples];


                var currentZero = currentSwath.radarProfiles[currentChannelIndex].zeroLevel;
                int channelShiftCounter = 0;


                foreach (RadarProfileTwo radarProfile in currentSwath.radarProfiles)
                {


                    if (radarProfile.pathToHeaderFile != null && radarProfile.pathToBinaryFile != null)
                    {
                        int tracePointer = currentTrace * this.numberOfSamples;
                        int zeroShift = currentZero - radarProfile.zeroLevel;




                        for (int i = 0; i < this.numberOfSamples; i++)
                        {

                            if (i - zeroShift >= 0 && i - zeroShift < this.numberOfSamples)
                            {
                                int bufferIndex = tracePointer + i - zeroShift;

                                var value = radarProfile.filteredGprDataBuffer1D[bufferIndex];
                                // The sample minus its average is scaled by the row's gain and
                                // contrast, divided by 256 and centred on 128, then clamped to one
                                // byte.
                                var v = (byte)Math.Clamp((value - radarProfile.avgDataBuffer1D[bufferIndex]) * gainArray[i] * contrastMultiplier / 256 + 128, 0, 255);
                                // The index reduces to column plus row times profile count, since
                                // numberOfSamples cancels; with 4 profiles, row 3 of column 2
                                // lands at 2 + 4 * 3 = 14.
                                pixels[channelShiftCounter + numberOfSamples * currentSwath.numberOfProfiles / numberOfSamples * i] = v;
                            }
                            else
                            {
                                pixels[channelShiftCounter + numberOfSamples * currentSwath.numberOfProfiles / numberOfSamples * i] = 128;

                            }
                        }
                    }



                    // Counted for every profile, skipped ones too, so columns stay aligned with
                    // profile indexes; a skipped profile's column keeps the array's zero bytes.
                    channelShiftCounter++;
                }

                return pixels;
            });

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Now, back on the UI thread, write the pixels to the bitmap
                wbitmapSideSwathView.WritePixels(this.rectSideSwath, computedRadargramPixels, this.currentSwath.numberOfProfiles, 0);
            });
        }

        /// <summary>
        /// Recreates the side-view bitmap at one pixel per profile by one pixel per sample. Display
        /// size comes from a ScaleTransform rather than from the bitmap itself; a profile column is
        /// as wide as the channel spacing, in traces, like a row of the top view.
        /// </summary>
        private void InitSideView()
        {
            SideSwathViewCanvas.Children.Clear();
            // Profile spacing in traces, the same width a channel takes in the top view; it
            // becomes the horizontal factor of the image's ScaleTransform.
            topSwathViewChannelPixWidth = (float)(currentSwath.channelSeperation / currentSwath.distanceInterval);

            rectSideSwath = new System.Windows.Int32Rect(0, 0, this.currentSwath.numberOfProfiles, numberOfSamples);
            SideSwathViewCanvas.Height = numberOfSamples * scaleFactor;
            SideSwathViewCanvas.Width = this.currentSwath.numberOfProfiles * scaleFactor * this.topSwathViewChannelPixWidth;
            this.wbitmapSideSwathView = new WriteableBitmap(this.currentSwath.numberOfProfiles, numberOfSamples, 96.0, 96.0, PixelFormats.Gray8, null);
            this.sideSwathViewImage = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.None, Margin = new Thickness(0) };
            this.sideSwathViewImage.Source = this.wbitmapSideSwathView;
            RenderOptions.SetBitmapScalingMode(sideSwathViewImage, BitmapScalingMode.HighQuality);


            SideSwathViewCanvas.Children.Add(this.sideSwathViewImage);
            Canvas.SetTop(this.sideSwathViewImage, 0);
            Canvas.SetLeft(this.sideSwathViewImage, 0);
            this.sideSwathViewImage.RenderTransform = new System.Windows.Media.ScaleTransform(topSwathViewChannelPixWidth * scaleFactor, scaleFactor, 0, 0);
        }




        private void InitBuffers()
        {

            // Fallback width, used when GetMaxWidth returns zero or less.
            screenWidth = 2560;

            int maxWidth = RadarDataFunctions.GetMaxWidth();
            if (maxWidth > 0)
            {
                screenWidth = maxWidth;
            }
            bkgWidth = 400;
            int bkgData = bkgWidth * 2;
            // Screen width plus a margin on each side plus bkgData, capped at the trace count:
            // 2560 + 800 + 800 = 4160, or 3000 for a 3000-trace swath.
            bufferWidth = Math.Min(numberOfTraces, screenWidth + (bkgWidth * 2) + bkgData);
            // Keeps the buffer at least one trace wide when the swath has no traces.
            bufferWidth = Math.Max(bufferWidth, 1);


            gainArray = new double[numberOfSamples];


            for (int i = 0; i < numberOfSamples; i++)
            {
                // i / 10 is integer division, so the gain steps by one every ten samples: samples
                // 0 to 9 get 1, sample 25 gets 3.
                gainArray[i] = (1 + i / 10);

            }


        }



        /// <summary>
        /// The scale is stored even while syncing, before the guard. The sender is skipped only
        /// when it is one of this window's radargrams; otherwise every radargram is updated. No
        /// data is loaded here.
        /// </summary>
        public void SetZoomFromOutside(object sender, (double scrollH, double scrollV, double scale) e)
        {
            this.scaleFactor = e.scale;

            if (isSyncing) return;


            isSyncing = true;

            foreach (RadargramControl radargramController in radargramControllers)
            {
                if (radargramController != sender)
                {
                    radargramController.SetZoomFromOutside(e.scale, e.scrollH, e.scrollV);
                }
            }



            isSyncing = false;
        }




        /// <summary>
        /// Applies one zoom and scroll to every radargram and the top view, then requests the data
        /// for the visible trace range.
        /// </summary>
        public void SetInitalScroll(double scaleFactor, double horizontalOffset, double verticalOffset)
        {
            if (isSyncing) return;



            isSyncing = true;

            foreach (RadargramControl radargramController in radargramControllers)
            {

                radargramController.SetZoomFromOutside(scaleFactor, horizontalOffset, verticalOffset);

            }
            this.TopSwathViewControl.SetScrollFromOutside(horizontalOffset);

            UpdateTopSwathView();




            var sv = radargramControllers.First().GetScrollViewer();
            var scale = radargramControllers.First().GetScaleFactor();

            int firstTraceOnScreen = (int)(Math.Floor(horizontalOffset) / scale);
            int lastTraceOnScreen = (int)(firstTraceOnScreen + sv.ViewportWidth / scale);

            LoadDataForAllProfiles(firstTraceOnScreen, lastTraceOnScreen);





            isSyncing = false;

        }

        /// <summary>
        /// The sender must be a RadargramControl because it is cast to read its zoom and scroll
        /// viewer; the other radargrams and the top view follow its offsets before the visible
        /// range is loaded.
        /// </summary>
        public void SetScrollFromOutside(object sender, double horizontalOffset, double verticalOffset)
        {
            if (isSyncing) return;



            isSyncing = true;

            foreach (RadargramControl radargramController in radargramControllers)
            {
                if (radargramController != sender)
                {
                    radargramController.SetScrollFromOutside(horizontalOffset, verticalOffset);
                }
            }
            this.TopSwathViewControl.SetScrollFromOutside(horizontalOffset);

            UpdateTopSwathView();



            RadargramControl rc = (RadargramControl)sender;
            this.scaleFactor = rc.GetScaleFactor();

            var sv = rc.GetScrollViewer();

            int firstTraceOnScreen = (int)(Math.Floor(sv.HorizontalOffset) / this.scaleFactor);
            int lastTraceOnScreen = (int)(firstTraceOnScreen + sv.ViewportWidth / this.scaleFactor);

            LoadDataForAllProfiles(firstTraceOnScreen, lastTraceOnScreen);





            isSyncing = false;

        }

        /// <summary>
        /// Chooses a new buffer range only when the view leaves the current one. First load, with
        /// screen 2560, buffer 4160 and view at trace 0: right = min(0 + 2560 + 800, traces) =
        /// 3360, left = max(3360 - 4160, 0) = 0. Moving left reloads once the view is within
        /// bkgWidth of the buffer's left edge; moving right reloads once the last visible trace is
        /// past the buffer end.
        /// </summary>
        private void LoadDataForAllProfiles(int firstTraceOnScreen, int lastTraceOnScreen)
        {

            int leftTarget = 0;
            int rightTarget = 0;
            bool loadForAllChannels = false;


            if (firstTraceInBuffer == -1 && lastTraceInBuffer == -1)
            {
                rightTarget = Math.Min(firstTraceOnScreen + screenWidth + (bufferWidth - screenWidth) / 2, numberOfTraces);
                leftTarget = Math.Max(rightTarget - bufferWidth, 0);
                loadForAllChannels = true;

            }
            else if (firstTraceOnScreen < firstTraceInBuffer + bkgWidth)
            {
                // going left past the back ground
                leftTarget = Math.Max(firstTraceOnScreen - (bufferWidth - screenWidth) / 2, 0);
                rightTarget = Math.Min(leftTarget + bufferWidth, numberOfTraces);

                loadForAllChannels = true;
            }
            else if (lastTraceOnScreen > lastTraceInBuffer)
            {
                // going right past the back ground
                rightTarget = Math.Min(firstTraceOnScreen + screenWidth + (bufferWidth - screenWidth) / 2, numberOfTraces);
                leftTarget = Math.Max(rightTarget - bufferWidth, 0);

                loadForAllChannels = true;
            }



            // A reload is requested only when both new bounds differ from the current ones. At the
            // file start, with the buffer already at 0, a new left target of 0 matches and nothing
            // is loaded.
            if (loadForAllChannels && ((leftTarget != firstTraceInBuffer) && (rightTarget != lastTraceInBuffer)))
            {

                _renderDebouncer.Debounce(() =>
    LoadDataForAllProfilesAsync(leftTarget, rightTarget, false)
);
            }

        }




        /// <summary>
        /// The first radargram's scroll viewer stands for all, since scrolling is mirrored; the
        /// visible trace range, channel and clicked trace place the viewport and cursor in the top
        /// view.
        /// </summary>
        private void UpdateTopSwathView()
        {
            var rc = radargramControllers[0];

            var sv = rc.GetScrollViewer();
            scaleFactor = rc.GetScaleFactor();


            int firstTraceOnScreen = (int)(Math.Floor(sv.HorizontalOffset) / scaleFactor);
            int lastTraceOnScreen = (int)(firstTraceOnScreen + sv.ViewportWidth / scaleFactor);
            int clickTrace = 0;
            if (clickedRadargramControl != null)
            {
                clickTrace = clickedRadargramControl.clickedTrace;


            }

            TopSwathViewControl.UpdateSizeAndPosition(scaleFactor, firstTraceOnScreen, lastTraceOnScreen, currentChannelIndex, clickTrace);

        }



        /// <summary>
        /// In grid mode the clicked profile's index becomes the current channel; the selector
        /// change this makes is ignored by SetChannel because grid mode is on. The click is stored
        /// for replay after reloads, only the clicked radargram keeps a cursor, and the top view is
        /// redrawn for the clicked depth.
        /// </summary>
        private async void RadargramController_RadargramClicked(object sender, (int, int, int, int, double, double[]) e)
        {


            clickedRadargramControl = sender as RadargramControl;

            prevClickedTrace = clickedRadargramControl.clickedTrace;
            prevClickedSample = clickedRadargramControl.clickedRowInCanvas;


            if (showAllProfiles)
            {
                this.currentChannelIndex = e.Item4;
                this.MultiViewController.SelectedIndex = this.currentChannelIndex;

            }
            TraceSelected?.Invoke(this, clickedRadargramControl);

            UpdateTopSwathView();
            UpdateStatusBar(clickedRadargramControl);


            foreach (var radargramController in this.radargramControllers)
            {
                if (radargramController != sender)
                {
                    radargramController.HideCursor();
                }
                else
                {
                    radargramController.ShowCursor();
                }


            }


            TopSwathViewControl.ShowCursor();
            await TopSwathViewControl.DrawTopSwathAsync(clickedRadargramControl.clickedSampleBelowZeroLevel, gainArray, firstTraceInBuffer);





        }





        /// <summary>
        /// Time counts from the profile's time-zero sample, depth from its zero level. Speed comes
        /// from the interpolated position of the clicked trace, clamped to the position list;
        /// gpsSpeed is multiplied by 3.6 for km/h, then by 0.621371 for mph. Without positioning
        /// data both stay -1 and the text says so.
        /// </summary>
        private void UpdateStatusBar(RadargramControl radargramControl)
        {

            double time = RadarDataFunctions.CalculateTimeFromSample(radargramControl.clickedSample - radargramControl.radarProfile.timeZeroSampleIndex, radargramControl.radarProfile.samplingFrequency);
            double depth = RadarDataFunctions.CalculateDepthFromSample(radargramControl.clickedSample, radargramControl.radarProfile.zeroLevel, radargramControl.radarProfile.talonAntennaSeparation, radargramControl.radarProfile.soilVelocity, radargramControl.radarProfile.samplingFrequency);

            // Metres to feet: 2 m gives 6.56 ft.
            double depthInFeet = depth * 3.28084;



            double mphSpeed = -1;
            double kmhSpeed = -1;

            if (currentSwath.hasValidPositioningData)
            {

                int traceIndex = Math.Clamp(radargramControl.clickedTrace, 0, currentSwath.linearInterpolatedPosData.Count - 1);
                kmhSpeed = currentSwath.linearInterpolatedPosData[traceIndex].gpsSpeed * 3.6;
                mphSpeed = kmhSpeed * 0.621371;


            }


            TraceValueTextBlock.Text = radargramControl.clickedTrace.ToString(CultureInfo.InvariantCulture);
            SampleValueTextBlock.Text = string.Format(CultureInfo.InvariantCulture, "{0} | {1:0.00}[ns] | {2:0.00}[m] | {3:0.00}[ft]", radargramControl.clickedSample, time, depth, depthInFeet);
            ValueValueTextBlock.Text = radargramControl.clickedSampleValue.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);


            ZeroLevelValueTextBlock.Inlines.Clear();

            // Grid mode lists every profile's zero level, with the clicked one in bold, for
            // example 40 | 52 | 47.
            if (showAllProfiles)
            {
                for (int i = 0; i < radargramControllers.Count; i++)
                {
                    RadargramControl profile = radargramControllers[i];
                    string zeroLevelText = profile.radarProfile.zeroLevel.ToString(CultureInfo.InvariantCulture);
                    if (profile == radargramControl)
                    {
                        ZeroLevelValueTextBlock.Inlines.Add(new Bold(new Run(zeroLevelText)));
                    }
                    else
                    {
                        ZeroLevelValueTextBlock.Inlines.Add(new Run(zeroLevelText));
                    }

                    if (i < radargramControllers.Count - 1)
                    {
                        ZeroLevelValueTextBlock.Inlines.Add(new Run(" | "));
                    }
                }
            }
            else
            {
                ZeroLevelValueTextBlock.Text = radargramControl.radarProfile.zeroLevel.ToString(CultureInfo.InvariantCulture);
            }


            SpeedValueTextBlock.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.0}[km/h] | {1:0.0}[mph]", kmhSpeed, mphSpeed);


            if (kmhSpeed == -1)
            {
                SpeedValueTextBlock.Text = "- No Positioning Data";
            }
        }




        private void ClearStatusBar()
        {
            TraceValueTextBlock.Text = "-";
            SampleValueTextBlock.Text = "-";
            ValueValueTextBlock.Text = "-";

            SpeedValueTextBlock.Text = "-";
        }




        /// <summary>
        /// Hides the cursor in every radargram and in the top view, and resets the status bar
        /// fields to "-".
        /// </summary>
        public void HideCursors()
        {
            foreach (RadargramControl radargramControl in radargramControllers)
            {
                radargramControl.HideCursor();

            }
            this.TopSwathViewControl.HideCursor();


            ClearStatusBar();

        }

        /// <summary>
        /// Zoom from one radargram is pushed to the others; zoom changes caused by that push reach
        /// this handler while isSyncing is set and return before the window event, so
        /// RadargramWindowZoomChanged is raised only for the original change.
        /// </summary>
        private void RadargramController_ZoomChanged(object sender, (double scale, double scrollH, double scrollV) e)
        {
            this.scaleFactor = e.scale;
            if (isSyncing) return;


            isSyncing = true;
            foreach (RadargramControl radargramController in radargramControllers)
            {
                if (radargramController != sender)
                {
                    radargramController.SetZoomFromOutside(e.scale, e.scrollH, e.scrollV);
                }
            }

            isSyncing = false;
            RadargramControl rc = (RadargramControl)sender;
            RadargramWindowZoomChanged?.Invoke(this, (rc, e.scrollH, e.scrollV, e.scale));


        }
        /// <summary>
        /// Scroll from one radargram moves the others and the top view, then may trigger a buffer
        /// reload for the new visible range. Sibling scroll events raised meanwhile return at the
        /// guard, and the window event is raised only for the original scroll.
        /// </summary>
        public void RadargramScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs scrollChangedEventArgs)
        {
            if (isSyncing) return;

            isSyncing = true;
            foreach (RadargramControl radargramController in radargramControllers)
            {
                if (radargramController != sender)
                {
                    radargramController.SetScrollFromOutside(scrollChangedEventArgs.HorizontalOffset,
                        scrollChangedEventArgs.VerticalOffset);
                }
            }
            this.TopSwathViewControl.SetScrollFromOutside(scrollChangedEventArgs.HorizontalOffset);

            UpdateTopSwathView();

            RadargramControl rc = (RadargramControl)sender;
            this.scaleFactor = rc.GetScaleFactor();

            var sv = rc.GetScrollViewer();

            int firstTraceOnScreen = (int)(Math.Floor(sv.HorizontalOffset) / this.scaleFactor);
            int lastTraceOnScreen = (int)(firstTraceOnScreen + sv.ViewportWidth / this.scaleFactor);

            LoadDataForAllProfiles(firstTraceOnScreen, lastTraceOnScreen);



            isSyncing = false;

            RadargramWindowScrollChanged?.Invoke(this, (rc, scrollChangedEventArgs));



        }



        /// <summary>
        /// Profile 0 is loaded and drawn first, so one radargram appears before the rest. The other
        /// profiles load in parallel, then the top view, side view and remaining radargrams are
        /// drawn on the UI thread. isLoading covers the whole run, and the last click is replayed
        /// at the end even if a step fails.
        /// </summary>
        private async Task LoadDataForAllProfilesAsync(int leftTarget, int rightTarget, bool forceFullReload)
        {



            isLoading = true;


            // Every profile in this load receives the same clone, taken once here.
            var fp = filterparameters.CloneDeep();


            try



            {


                var currentRadarProfile = currentSwath.radarProfiles[0];



                await Task.Run(() =>
                {

                    currentRadarProfile.LoadDataToBuffer(leftTarget, rightTarget, forceFullReload, fp);

                });

                // InvokeAsync with an async lambda gives back the draw's task, which is awaited
                // too, so the whole draw finishes first.
                await await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await radargramControllers[0].DrawRadargramAsync(leftTarget);
                });

                int maxThreads = Environment.ProcessorCount;
                // Limits parallel profile loads to the processor count; WaitAsync before each
                // Task.Run holds back the next start until a slot is free.
                var semaphore = new SemaphoreSlim(maxThreads);

                try
                {
                    var tasks = new List<Task>();

                    for (int i = 0; i < (currentSwath.radarProfiles.Length); i++)
                    {
                        if (i != 0)
                        {
                            var radarProfile = currentSwath.radarProfiles[i];

                            await semaphore.WaitAsync();

                            Action action = () =>
                                            radarProfile.LoadDataToBuffer(leftTarget, rightTarget, forceFullReload, fp);

                            tasks.Add(Task.Run(async () =>
                            {
                                try
                                {
                                    await Task.Run(action);
                                }
                                finally
                                {
                                    // Released in finally so a failing load still frees its slot;
                                    // Task.WhenAll then rethrows and the buffer bounds are not
                                    // recorded.
                                    semaphore.Release();
                                }
                            }));
                        }
                    }

                    await Task.WhenAll(tasks);

                    // and draw them:
                    await await Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        await this.TopSwathViewControl.DrawTopSwathAsync(clickedRadargramControl.clickedSampleBelowZeroLevel, gainArray, leftTarget);

                        // Draws the side view for the last trace held in the buffer.
                        await DrawSideSwathAsync(bufferWidth - 1);

                        for (int j = 0; j < radargramControllers.Count; j++)
                        {
                            if (j != 0)
                            {
                                await radargramControllers[j].DrawRadargramAsync(leftTarget);
                            }
                        }
                    });
                }
                finally
                {
                    semaphore?.Dispose();
                }

                // The buffer bounds are recorded only when the load succeeds, so a failed range is
                // loaded again.
                firstTraceInBuffer = leftTarget;
                lastTraceInBuffer = rightTarget;
            }
            finally
            {
                UpdateTopSwathView();
                isLoading = false;

                if(prevClickedTrace!=-1&& prevClickedSample!=-1)
                {
                    // Replays the last click so the cursor and status follow the newly drawn data.
                    clickedRadargramControl.ClikedOnRadargram(prevClickedTrace, prevClickedSample, true);
                }
            }

        }



        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
        }




        /// <summary>
        /// Releases each profile's buffers, then drops the project, clears each radargram and its
        /// DataContext, and empties the grid; project and radargramControllers are left null.
        /// </summary>
        public void Clear()
        {


            foreach (RadarProfileTwo radarProfile in currentSwath.radarProfiles)
            {
                radarProfile.Clear();

            }

            project.swathList.Clear();
            project.swathList = null;
            project = null;

            foreach (RadargramControl radargramControler in radargramControllers)
            {
                radargramControler.Clear();
                radargramControler.DataContext = null;
            }
            radargramControllers.Clear();

            radargramControllers = null;
            RadargramGrid.Children.Clear();
        }




        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Clear();

            ProjectClosed?.Invoke(this, EventArgs.Empty);

        }





        /// <summary>
        /// Items 0 and 1 show a single channel; item 2 turns on grid mode, and its SetChannel(0)
        /// then returns at once because grid mode is already on. Any other index only relays out
        /// the grid.
        /// </summary>
        private void FrequencyListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isWindowLoaded)
            {
                if (sender is ListBox listBox)
                {
                    switch (listBox.SelectedIndex)
                    {
                        case 0:
                            this.showAllProfiles = false;
                            this.SetChannel(0);
                            break;
                        case 1:
                            this.showAllProfiles = false;
                            this.SetChannel(1);
                            break;

                        case 2:
                            this.showAllProfiles = true;
                            this.SetChannel(0);
                            break;
                    }

                    UpdateRadargramVisibility();
                }
            }

        }

        private void SoilVelocityButton_Click(object sender, RoutedEventArgs e)
        {
            MyPopup.IsOpen = true;
        }
        private void SoilVelocitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateSoilVelocity(e.NewValue);
        }

        /// <summary>
        /// Velocity v is in m/µs, and 300 m/µs is the speed of light, so εr = (300 / v)²: v = 100
        /// gives 9.00. The shown velocity is truncated to a whole number; every radargram receives
        /// the unrounded value.
        /// </summary>
        private void UpdateSoilVelocity(double v)
        {



            if (isWindowLoaded)
            {
                double epsilon_r = Math.Pow(300.0 / v, 2);


                SoilVelocityText.Text = $"{(int)v} [m/µs] | εr ≈ {epsilon_r:F2}";

                SoilVelocityValueText.Text = $"{(int)v} [m/µs]";
                SoilVelocityEpsText.Text = $"εr ≈ {epsilon_r:F2}";
                foreach (var rc in radargramControllers)
                {
                    rc.UpdateSoilVelocity(v);
                }
            }


        }
        private void BtnOpenPopup_Click(object sender, RoutedEventArgs e)
        {
            MyPopup.IsOpen = true;
        }


        /// <summary>
        /// Item 0 returns to one channel and re-selects the current one in the enabled selector.
        /// Item 1 shows all profiles, disables the selector and resets the channel to 0.
        /// </summary>
        private void ChannelListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (isWindowLoaded)
            {
                if (sender is ListBox listBox)
                {
                    switch (listBox.SelectedIndex)
                    {
                        case 0:
                            this.showAllProfiles = false;

                            this.MultiViewController.IsEnabled = true;
                            this.MultiViewController.SelectedIndex = this.currentChannelIndex;

                            UpdateRadargramVisibility();
                            break;
                        case 1:

                            this.showAllProfiles = true;
                            this.MultiViewController.IsEnabled = false;

                            this.currentChannelIndex = 0;

                            this.MultiViewController.SelectedIndex = this.currentChannelIndex;

                            UpdateRadargramVisibility();

                            break;

                    }
                }
            }
        }
    }
}
