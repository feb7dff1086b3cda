/*
 * Hosts a window that shows one or more radar profiles side by side, with filter, header, trace
 * and spectrum panels beside them. Each opened project becomes a RadargramWindowControl in
 * MainGrid, and the window relays the events of each control: it keeps zoom, scroll and vertical
 * scale in step across views, and it routes clicked traces and rectangle selections to the trace
 * and spectrum plots. Filter panel changes are merged into one dispatcher callback and then pushed
 * to every view. Panel visibility, vertical scale mode and a recent-projects list are kept in a
 * JSON file that is reloaded, changed and written back on each save.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ViewR
{
    public partial class CombinedViewWindow : Window
    {
        private SpectrumChartControl spectrumChartControl;
        private Filterparameters filterparameters;
        /// <summary>
        /// Written into every new radargram control and into the settings file; changed by
        /// Control_VerticalScaleChanged and by RestoreFunctionState.
        /// </summary>
        private int verticalScaleMode = 0; // 0: m (time), 1: m (Depth), 2: sample

        /// <summary>
        /// Settings live in a per-user local application data folder under ViewR; Persist creates
        /// the folder on demand.
        /// </summary>
        private static readonly string FunctionsFile =
    Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ViewR",
        "ViewR.functions.json");


        /// <summary>
        /// One recent-project entry as stored in the JSON; Path is the key used to reopen it, and
        /// Name is shown in the menu.
        /// </summary>
        public class ProjectEntry
        {
            public string Name { get; set; } = "";
            public string Path { get; set; } = "";
        }

        /// <summary>
        /// Serialized shape of the settings file; all four panel flags default to false when a
        /// property is absent or the file is missing.
        /// </summary>
        public class FunctionState
        {
            public bool ShowTrace { get; set; }
            public bool ShowSpectrum { get; set; }
            public bool ShowFilter { get; set; }
            public bool ShowHeader { get; set; }
            public int VerticalScaleMode { get; set; }
            public List<ProjectEntry> RecentProjects { get; set; } = new();
        }

        /// <summary>
        /// Returns the stored settings with the recent list tidied, or a fresh default object on
        /// any read or parse error, so callers never see null. Entries are kept in file order, and
        /// the first occurrence wins. Entries with a blank path, entries whose file no longer
        /// exists, and later entries that repeat a path or name (compared case-insensitively) are
        /// dropped. For example, [A at C:\x.iprb, B at c:\X.iprb, C at a deleted file] becomes [A],
        /// and the file is rewritten because the count fell from 3 to 1.
        /// </summary>
        private static FunctionState LoadFunctionState()
        {
            try
            {
                if (!File.Exists(FunctionsFile)) return new FunctionState();

                var state = JsonSerializer.Deserialize<FunctionState>(File.ReadAllText(FunctionsFile)) ?? new FunctionState();
                // Guards JSON that holds an explicit null for the list, so the loop below can run.
                state.RecentProjects ??= new List<ProjectEntry>();

                // Count before cleaning; only a change in count triggers the write-back, so
                // entries that were only trimmed or normalized are not saved by themselves.
                int before = state.RecentProjects.Count;

                var cleaned = new List<ProjectEntry>();
                var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var p in state.RecentProjects)
                {
                    if (p == null) continue;
                    var name = (p.Name ?? "").Trim();
                    var path = (p.Path ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(path)) continue;

                    // Normalizing to a full path lets relative and absolute forms of one file
                    // match in seenPaths; an invalid path is kept as it is.
                    try { path = System.IO.Path.GetFullPath(path); } catch { /* ignore */ }

                    // Drop nonexistent files
                    if (!File.Exists(path)) continue;

                    // Entries with no name take the file name without its extension, so they can
                    // still be shown and compared by name.
                    if (string.IsNullOrWhiteSpace(name))
                        name = System.IO.Path.GetFileNameWithoutExtension(path);

                    if (seenPaths.Contains(path)) continue;
                    // A name is compared only when it is not empty, so two nameless entries are
                    // not treated as duplicates.
                    if (!string.IsNullOrEmpty(name) && seenNames.Contains(name)) continue;

                    seenPaths.Add(path);
                    if (!string.IsNullOrEmpty(name)) seenNames.Add(name);

                    cleaned.Add(new ProjectEntry { Name = name, Path = path });
                }


                state.RecentProjects = cleaned;
                if (state.RecentProjects.Count != before)
                    Persist(state); // one-time self-heal write

                return state;
            }
            catch
            {
                return new FunctionState();
            }
        }


        /// <summary>
        /// Creates the settings folder if needed and overwrites the whole file; any I/O or
        /// serialization error is swallowed, so saving never interrupts the UI.
        /// </summary>
        private static void Persist(FunctionState state)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FunctionsFile)!);
                File.WriteAllText(FunctionsFile, JsonSerializer.Serialize(state));
            }
            catch { }
        }

        /// <summary>
        /// Loads the stored state first so that the recent-project list is carried over, then
        /// replaces only the panel flags and scale mode with the current UI values.
        /// </summary>
        private void SaveFunctionState()
        {
            try
            {
                var state = LoadFunctionState();
                state.ShowTrace = TraceViewControl.Visibility == Visibility.Visible;
                state.ShowSpectrum = SpectrumChartControl.Visibility == Visibility.Visible;
                state.ShowFilter = MyFilterPanel.Visibility == Visibility.Visible;
                state.ShowHeader = MyHeaderPanel.Visibility == Visibility.Visible;
                state.VerticalScaleMode = verticalScaleMode;
                Persist(state);
            }
            catch { }
        }

        /// <summary>
        /// Applies the stored panel flags and scale mode to the window; UpdatePanelLayout then
        /// saves the state again.
        /// </summary>
        private void RestoreFunctionState()
        {
            try
            {
                var state = LoadFunctionState();

                TraceViewControl.Visibility = state.ShowTrace ? Visibility.Visible : Visibility.Collapsed;
                SpectrumChartControl.Visibility = state.ShowSpectrum ? Visibility.Visible : Visibility.Collapsed;
                MyFilterPanel.Visibility = state.ShowFilter ? Visibility.Visible : Visibility.Collapsed;
                MyHeaderPanel.Visibility = state.ShowHeader ? Visibility.Visible : Visibility.Collapsed;

                verticalScaleMode = state.VerticalScaleMode;

                // Apply layout so the right panel grid becomes visible again.
                UpdatePanelLayout();
            }
            catch { }
        }

        

        /// <summary>
        /// Moves a project to the top of the recent list and keeps at most maxItems entries. Any
        /// entry matching the new path or the new name is removed before the insert, and a second
        /// pass drops later duplicates. For example, with 10 stored entries and a new project, the
        /// list grows to 11 and RemoveRange(10, 1) drops the oldest. The file's existence is not
        /// checked here; LoadFunctionState drops missing files on the next read.
        /// </summary>
        private static void AddRecentProject(string name, string path, int maxItems = 10)
        {
            if (string.IsNullOrWhiteSpace(path)) return;

            var state = LoadFunctionState();

            string normPath;
            // The same GetFullPath normalization as in LoadFunctionState, so that both sides
            // compare the same form.
            try { normPath = System.IO.Path.GetFullPath(path).Trim(); }
            catch { normPath = path.Trim(); }

            string normName = (name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(normName))
                normName = System.IO.Path.GetFileNameWithoutExtension(normPath);

            state.RecentProjects.RemoveAll(p =>
                string.Equals(p.Path?.Trim(), normPath, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.Name?.Trim(), normName, StringComparison.OrdinalIgnoreCase));

            state.RecentProjects.Insert(0, new ProjectEntry { Name = normName, Path = normPath });

            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);


            // The && short-circuits, so a name is recorded only when its path was new; an entry
            // whose path repeats is dropped without reserving its name.
            state.RecentProjects = state.RecentProjects
                .Where(p =>
                    seenPaths.Add((p.Path ?? "").Trim()) &&
                    seenNames.Add((p.Name ?? "").Trim()))
                .ToList();

            if (state.RecentProjects.Count > maxItems)
                state.RecentProjects.RemoveRange(maxItems, state.RecentProjects.Count - maxItems);

            Persist(state);
        }

        /// <summary>
        /// Empties the stored list but keeps the panel settings, because the rest of the loaded
        /// state is written back unchanged.
        /// </summary>
        private static void ClearRecentProjects()
        {
            try
            {
                var state = LoadFunctionState();
                state.RecentProjects?.Clear();
                Persist(state);
            }
            catch { }

            
        }



        /// <summary>
        /// Raised on each trace click with the swath, channel, trace and sample of the cursor, so
        /// listeners outside the window can follow it.
        /// </summary>
        public event EventHandler<RadargramCursorChangedEventArgs>? CursorChanged;

        /// <summary>
        /// True while a filter refresh is posted to the dispatcher and has not run yet; it makes
        /// QueueFilterUpdate post at most one callback at a time.
        /// </summary>
        private bool _filterUpdateQueued = false;
        /// <summary>
        /// Remembers whether any of the merged requests needed a full data reload.
        /// </summary>
        private bool _pendingForceFullReload = false;

        // one debouncer for this window
        private readonly UiDebouncer _renderTraceDebouncer =
            new UiDebouncer(Application.Current.Dispatcher, throttleMs: 10, idleMs: 400);

        /// <summary>
        /// Seeds the filter panel defaults and copies them into filterparameters before any project
        /// opens, so the first radargram is built with them. The stored vertical scale mode is read
        /// before OpenProject for the same reason. Panel event handlers are attached only after the
        /// first project is open.
        /// </summary>
        public CombinedViewWindow(string profilePath)
        {
            InitializeComponent();

            MyFilterPanel.EnabelAutoZeroLEvel(true);
            MyFilterPanel.EnableAutoGain(true);
            MyFilterPanel.dewowBox.IsChecked = true;
            MyFilterPanel.syncScrollBox.IsChecked = true;

            this.filterparameters = new Filterparameters();
            this.filterparameters.autoZeroLevel = MyFilterPanel.AutoZeroLevelEnabled;
            this.filterparameters.autoGain = MyFilterPanel.AutoGainEnabled;
            this.filterparameters.linearGain = MyFilterPanel.LinearGain;
            this.filterparameters.exponentialGain = MyFilterPanel.ExponentialGain;
            this.filterparameters.contrast = MyFilterPanel.Contrast;
            this.filterparameters.dcEnabled = MyFilterPanel.DCFilterEnabled;
            this.filterparameters.dewowEnabled = MyFilterPanel.DewowEnabled;
            this.filterparameters.backgroundRemovalEnabled = MyFilterPanel.BackgroundRemovalEnabled;

            var state = LoadFunctionState();
            verticalScaleMode = state.VerticalScaleMode;
            // Opening the project adds the first radargram to MainGrid and puts it at the top of
            // the recent list.
            OpenProject(profilePath);
            TraceViewControl.Init();
            TraceViewControl.CloseRequested += CloseTraceWindow;

            // Open all panels by default:
            TraceViewControl.Visibility = Visibility.Visible;
            // These visible defaults are replaced by the stored flags in RestoreFunctionState just
            // below.
            SpectrumChartControl.Visibility = Visibility.Visible;
            MyFilterPanel.Visibility = Visibility.Visible;
            MyHeaderPanel.Visibility = Visibility.Visible;

            // Restore the saved panel visibility and update the layout
            RestoreFunctionState();

            // The field is set after OpenProject; it is used only inside event handlers, which run
            // after construction.
            spectrumChartControl = SpectrumChartControl;
            SpectrumChartControl.CloseRequested += CloseSpectrumWindow;

            UpdatePanelLayout();

            MyFilterPanel.FilterChanged += FilterPanel_FilterChanged;
            MyFilterPanel.DataFilterChanged += FilterPanel_DataFilterChanged;
            // Zero-level changes take the same path as display filter changes, so they redraw
            // without forcing a full reload.
            MyFilterPanel.ZeroLevelChanged += FilterPanel_FilterChanged;
            MyFilterPanel.ZeroLevelPickChanged += MyFilterPanel_ZeroLevelPickChanged;
            MyFilterPanel.DisplayMarkerChanged += MyFilterPanel_DisplayMarkerChanged;
            MyFilterPanel.MultiViewSyncChanged += MyFilterPanel_MultiViewSyncChanged;
            MyHeaderPanel.CloseRequested += MyHeaderPanel_CloseRequested;

            // Keyboard handling.
            PreviewKeyDown += Window_PreviewKeyDown;
            // Both key handlers mark events as handled, so keys are kept from the child controls;
            // see Window_PreviewKeyDown for the Enter exception.
            PreviewKeyUp += Window_PreviewKeyUp;

            Focusable = true;
            // Focus is requested on Loaded because the window cannot take keyboard focus before it
            // is shown.
            Loaded += (_, __) => Focus(); // ensures the window has keyboard focus

            this.Closing += CombinedViewWindow_Closing;
        }

        /// <summary>
        /// Turns zero-level picking on in every view when the second picking option (index 1) is
        /// chosen, and off otherwise.
        /// </summary>
        private void MyFilterPanel_ZeroLevelPickChanged(object? sender, EventArgs e)
        {
            foreach (RadargramWindowControl rad in MainGrid.Children)
            {
                rad.UpdaterZeroLevelPicking(MyFilterPanel.zeroLevelPickingBox.SelectedIndex == 1);
            }

        }
        private void FilterPanel_FilterChanged(object? sender, EventArgs e)
        {
            QueueFilterUpdate(forceFullReload: false);
        }
        private void FilterPanel_DataFilterChanged(object? sender, EventArgs e)
        {
            QueueFilterUpdate(forceFullReload: true);
        }
        /// <summary>
        /// Merges bursts of filter events into one refresh. If a plain change and a data change
        /// arrive before the callback runs, only one callback is posted and its force flag is true.
        /// The flags are reset at the start of the callback, so a change raised during the refresh
        /// queues a new pass instead of being lost.
        /// </summary>
        private void QueueFilterUpdate(bool forceFullReload)
        {
            // "OR" the flag so nothing gets lost while queued
            _pendingForceFullReload |= forceFullReload;

            if (_filterUpdateQueued)
                return;

            _filterUpdateQueued = true;

            // Background priority lets WPF apply checkbox visuals first.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var doForce = _pendingForceFullReload;
                _pendingForceFullReload = false;
                _filterUpdateQueued = false;

                // Runs on the UI thread through the dispatcher, so the MainGrid children can be
                // touched directly.
                ApplyFiltersToAllRadargrams(forceFullReload: doForce);
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// Copies every current filter panel value into filterparameters, then asks each view to
        /// refilter. forceFullReload is passed through so that data-level filters can rebuild their
        /// data.
        /// </summary>
        public void ApplyFiltersToAllRadargrams(bool forceFullReload)
        {
            this.filterparameters.autoZeroLevel = MyFilterPanel.AutoZeroLevelEnabled;
            this.filterparameters.autoGain = MyFilterPanel.AutoGainEnabled;
            this.filterparameters.linearGain = MyFilterPanel.LinearGain;
            this.filterparameters.exponentialGain = MyFilterPanel.ExponentialGain;
            this.filterparameters.contrast = MyFilterPanel.Contrast;
            this.filterparameters.backgroundRemovalEnabled = MyFilterPanel.BackgroundRemovalEnabled;
            this.filterparameters.dcEnabled = MyFilterPanel.DCFilterEnabled;
            this.filterparameters.dewowEnabled = MyFilterPanel.DewowEnabled;

            foreach (RadargramWindowControl radargramControl in MainGrid.Children)
            {
                radargramControl.SetFilters(forceFullReload);
            }
        }
        private void MyFilterPanel_MultiViewSyncChanged(object? sender, EventArgs e)
        {
            TriggSyncOfScrollAndZoom();
        }
        private void MyFilterPanel_DisplayMarkerChanged(object? sender, EventArgs e)
        {
            SetMarkerVisiblity();
        }
        /// <summary>
        /// Saves panel state before the views are torn down, then clears each radargram so that its
        /// data can be released.
        /// </summary>
        private void CombinedViewWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveFunctionState();
            foreach (RadargramWindowControl radargramControl in MainGrid.Children)
            {
                radargramControl.Clear();
                GC.Collect();
                //this is dirty, but it works.
            }
        }


        private void MyHeaderPanel_CloseRequested(object? sender, RoutedEventArgs e)
        {
            MyHeaderPanel.Visibility = Visibility.Collapsed;
            UpdatePanelLayout();
        }

        private void CloseTraceWindow(object? sender, EventArgs e)
        {
            TraceViewControl.Visibility = Visibility.Collapsed;
            UpdatePanelLayout();
        }
        private void CloseSpectrumWindow(object? sender, EventArgs e)
        {
            SpectrumChartControl.Visibility = Visibility.Collapsed;
            UpdatePanelLayout();
        }

        /// <summary>
        /// Consumes every key release so that none reaches the controls inside the window.
        /// </summary>
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e) => e.Handled = true;

        /// <summary>
        /// Enter resets the cursor list to its first entry and hides the cursors of all views, and
        /// it is left unhandled so it still travels on. Every other key is marked handled.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CursorListBox.SelectedIndex = 0;
                foreach (RadargramWindowControl rad in MainGrid.Children)
                {
                    rad.HideCursors();
                }
                return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Applies the filter panel's marker switch to every open view.
        /// </summary>
        private void SetMarkerVisiblity()
        {
            foreach (RadargramWindowControl rad in MainGrid.Children)
            {
                if (MyFilterPanel.DisplayMarkerSwitchEnabled) rad.SetMarkerVisiblity(Visibility.Visible);
                else rad.SetMarkerVisiblity(Visibility.Collapsed);
            }
        }

        /// <summary>
        /// With no recent projects, goes straight to the file dialog. Otherwise it builds a
        /// drop-down under the button with one item per recent project, then Browse and Clear
        /// History. The list is read at click time, so it reflects the newest saved file.
        /// </summary>
        private void AddProjectButton_Click(object sender, RoutedEventArgs e)
        {
            var state = LoadFunctionState();
            var projects = state.RecentProjects ?? new List<ProjectEntry>();


            // If there are no recent projects because the user is just here for the first time, show the browse dialog immediately.
            if (projects.Count == 0)
            {
                BrowseAndOpenProject();
                return;
            }
            
            // Show recent projects menu
            var btn = sender as Button;
            var menu = new ContextMenu
            {
                PlacementTarget = btn,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };

            // Add recent projects (click opens directly)
            foreach (var proj in projects)
            {
                var item = new MenuItem
                {
                    Header = proj.Name,
                    ToolTip = proj.Path,
                    Tag = proj.Path,
                    Icon = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.History }
                };
                item.Click += (s, ev) =>
                {
                    // The path is read from the item's Tag and checked again on click, because the
                    // file may have been removed since the menu was built.
                    var path = (string)((MenuItem)s).Tag;
                    if (File.Exists(path)) OpenProject(path);
                    else
                    {
                        MessageBox.Show(
                            "Project does not exist:\n" + path,
                            "Failed to load Project Files",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                };
                menu.Items.Add(item);
            }

            // Add browse option at bottom
            menu.Items.Add(new Separator());
            var browseItem = new MenuItem
            {
                Header = "Browse…",
                Icon = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Folder }
            };
            browseItem.Click += (_, __) => BrowseAndOpenProject();

            menu.Items.Add(browseItem);

            //Add Clear History at the bottom
            var clearHistoryItem = new MenuItem
            {
                Header = "Clear History",
                Icon = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Delete }
            };
            clearHistoryItem.Click += (_, __) =>
            {
                ClearRecentProjects();
                // Closes the menu first so that the message box is not shown over an open menu.
                menu.IsOpen = false;
                MessageBox.Show(
                    "History cleared.\n\nNote: Your web history has not been cleared ;)",
                    "Clear History",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            };
            menu.Items.Add(clearHistoryItem);

            // btn is null when the handler is called from something other than a Button; then the
            // menu keeps its natural width.
            if (btn != null)
                menu.MinWidth = btn.ActualWidth;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Opens the file picker, limited to the two radar data extensions, and passes the chosen
        /// file to OpenProject; a cancelled dialog does nothing.
        /// </summary>
        private void BrowseAndOpenProject()
        {
            var brows = new OpenFileDialog
            {
                Filter = "QuadaLor Data Files (*.iprb; *.rd3)|*.iprb;*.rd3",
                Title = "Select any binary file from the swath/profile you want to open."
            };
            if (brows.ShowDialog() == true) OpenProject(brows.FileName);
        }

        /// <summary>
        /// Adds a new radargram view for the profile and lays the views out in the grid. When views
        /// already exist, the zoom and scroll of the first view are given to the new one so that it
        /// opens at the same place; otherwise it starts at scale 1 and offset 0. Header info and
        /// the recent list are updated at the end.
        /// </summary>
        public void OpenProject(string profilePath)
        {

            double scale = 1;
            double offsetX = 0;
            double offsetY = 0;
            if (MainGrid.Children.Count != 0)
            {
                var controll = MainGrid.Children[0] as RadargramWindowControl;
                scale = controll.GetScaleFactor();
                (offsetX, offsetY) = controll.GetScrollOffset();
            }

            RadargramWindowControl radargramControl = new RadargramWindowControl(
                profilePath,
                filterparameters,
                verticalScaleMode,
                MyFilterPanel.DisplayMarkerSwitchEnabled,
                scale,
                offsetX,
                offsetY);

            MainGrid.Children.Add(radargramControl);
            int count = MainGrid.Children.Count;
            // Layout rule: one or two views are stacked in one column, and three or more use two
            // rows. For example, 3 views give a 2 by 2 grid and 5 views give a 2 by 3 grid
            // (Ceiling(5 / 2.0) = 3).
            if (count <= 2)
            {
                MainGrid.Rows = count;   // vertical
                MainGrid.Columns = 1;    // horizontal
            }
            else
            {
                MainGrid.Rows = 2;
                MainGrid.Columns = (int)Math.Ceiling(count / 2.0);
            }

            radargramControl.TraceSelected += UpdatePlotsAndInfo;
            radargramControl.SelectRectangleFinnished += Control_SelectRectangleFinnished;
            radargramControl.ProjectClosed += RadargramControl_ProjectClosed;
            radargramControl.VerticalScaleChanged += Control_VerticalScaleChanged;
            radargramControl.RadargramWindowScrollChanged += Control_RadargramWindowScrollChanged;
            radargramControl.RadargramWindowZoomChanged += Control_RadargramWindowZoomChanged;

            // Shows the header of the first radar profile of the first swath, or passes null if
            // the project has none.
            MyHeaderPanel.UpdateHeaderPanel(radargramControl.project.swathList.FirstOrDefault()?.radarProfiles.FirstOrDefault());
            // The project name from the control is stored with the path the user opened, not a
            // normalized one; AddRecentProject normalizes it.
            AddRecentProject(radargramControl.GetProjectName(), profilePath);

            // With more than one view, the captured zoom and scroll are applied again to every
            // view, so that the new view and the old ones line up after the grid was reshaped.
            if (MainGrid.Children.Count > 1)
            {
                foreach (RadargramWindowControl rad in MainGrid.Children)
                {
                    rad.SetInitalScroll(scale, offsetX, offsetY);
                }
            }
        }

        /// <summary>
        /// When scroll sync is on, passes a zoom change to every other view. The sender is skipped
        /// so that it does not get its own change back.
        /// </summary>
        private void Control_RadargramWindowZoomChanged(object? sender, (RadargramControl rg, double scale, double posX, double posY) e)
        {
            if (MyFilterPanel.ScrollSyncEnabled)
            {
                foreach (RadargramWindowControl rad in MainGrid.Children)
                {
                    if (rad != sender)
                    {
                        rad.SetZoomFromOutside(e.rg, (e.scale, e.posX, e.posY));
                    }
                }
            }

        }

        /// <summary>
        /// Same rule as the zoom handler, for scroll offsets: each view other than the sender takes
        /// the new horizontal and vertical offsets.
        /// </summary>
        private void Control_RadargramWindowScrollChanged(object? sender, (RadargramControl rg, ScrollChangedEventArgs scrollChange) e)
        {
            if (MyFilterPanel.ScrollSyncEnabled)
            {
                foreach (RadargramWindowControl rad in MainGrid.Children)
                {
                    if (rad != sender)
                    {
                        rad.SetScrollFromOutside(e.rg, e.scrollChange.HorizontalOffset, e.scrollChange.VerticalOffset);
                    }
                }
            }

        }

        /// <summary>
        /// Used when sync is switched on; the first view is the reference, and the others take its
        /// scale and offsets.
        /// </summary>
        private void TriggSyncOfScrollAndZoom()
        {
            if (MyFilterPanel.ScrollSyncEnabled)
            {
                if (MainGrid.Children.Count == 0) return;
                var controll = MainGrid.Children[0] as RadargramWindowControl;
                var scale = controll.GetScaleFactor();
                var (offsetX, offsetY) = controll.GetScrollOffset();
                foreach (RadargramWindowControl rad in MainGrid.Children)
                {
                    if (rad != controll)
                    {
                        rad.SetInitalScroll(scale, offsetX, offsetY);
                    }
                }
            }
        }


        /// <summary>
        /// Stores the mode so that views opened later, and the settings file, use it. The other
        /// views then switch to it; the sender is skipped because it already changed.
        /// </summary>
        private void Control_VerticalScaleChanged(object? sender, int newMode)
        {
            verticalScaleMode = newMode;
            
            // Synchronize all other family members
            foreach (RadargramWindowControl rad in MainGrid.Children)
            {
                if (rad != sender) 
                {
                    rad.ChangeVerticalScaleMode(newMode);
                }
            }
        }

        /// <summary>
        /// Handles a finished rectangle selection. A depth index past the sample count of the
        /// profile clears the spectrum plot and stops; otherwise the spectra of the selected traces
        /// and their average trace are plotted.
        /// </summary>
        private void Control_SelectRectangleFinnished(
    object? sender,
    (int zVal, int oddEvenVal, RadarProfileTwo radarProfile, List<double[]> selectionTraces) e)
        {
            // selectionTraces are the selected subset (already clipped to rect in RadarProfileTwo)

            if (e.zVal > e.radarProfile.numberOfSamples)
            {
                spectrumChartControl.ClearPlot();
                return;
            }

            spectrumChartControl.PlotMultipleSpectrum(
                e.selectionTraces,
                e.radarProfile.samplingFrequency,
                e.zVal,
                e.oddEvenVal
            );

            TraceViewControl.PlotAvarageTrace(e.zVal, e.selectionTraces, e.radarProfile);
        }


        /// <summary>
        /// Handles a trace click in a view. The header and the cursor event are updated at once,
        /// and the cursors of all other views are hidden so that only one cursor shows. The costly
        /// trace and spectrum plots run through the debouncer, so fast clicking or dragging does
        /// not redraw on every event.
        /// </summary>
        private void UpdatePlotsAndInfo(object? sender, RadargramControl e)
        {
            // Update info panel
            MyHeaderPanel.UpdateHeaderPanel(e.radarProfile);

            var clicked = sender as RadargramWindowControl;
            foreach (RadargramWindowControl radargram in MainGrid.Children)
            {
                if (radargram != clicked)
                {
                    radargram.HideCursors();
                }
            }


            // A click with no trace data still updates the header and hides the other cursors, but
            // nothing is plotted and CursorChanged is not raised.
            if (e.clickedTraceData == null) return;

            // The values are copied into locals so that the deferred plot uses this click, even if
            // the profile object is changed by later clicks.
            int trace = e.clickedTrace;
            int sampleBelowZeroLevel = e.clickedSampleBelowZeroLevel;
            double[] traceData = e.clickedTraceData;
            var rp = e.radarProfile; // snapshot plotting to this radarProfile

            _renderTraceDebouncer.Debounce(async () =>
            {
                // Shifts the trace down by sampleOffset samples and pads the top with zeros. For
                // example, data [a, b, c] with offset 2 becomes [0, 0, a, b, c]. The spectrum
                // below uses the unshifted data.
                double[] delayedTraceData = new double[traceData.Length + rp.sampleOffset];
                for (int index = 0; index < delayedTraceData.Length; index++)
                {
                    delayedTraceData[index] = index >= rp.sampleOffset ? traceData[index - rp.sampleOffset] : 0;
                }
                TraceViewControl.PlotSingleTrace(trace, sampleBelowZeroLevel, delayedTraceData, rp);
                spectrumChartControl.PlotSpectrum(traceData, rp.samplingFrequency, 0, traceData.Length);

                await Task.Yield();
            });

            CursorChanged?.Invoke(
                this,
                new RadargramCursorChangedEventArgs(
                    swathName: e.radarProfile.SwathName,
                    swathNumber: e.radarProfile.SwathNumber,
                    channelNumber: e.radarProfile.channelIndex,
                    trace: e.clickedTrace,
                    sample: e.clickedSampleBelowZeroLevel
                )
            );
        }


        /// <summary>
        /// Switches the mouse mode of all views: index 0 is cursor mode, which also hides existing
        /// cursors, and index 1 is rectangle selection. The MainGrid check covers the case where
        /// the list raises this event before MainGrid is set.
        /// </summary>
        private void MyListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ListBox listBox) return;
            if (MainGrid == null) return;



            switch (listBox.SelectedIndex)
            {
                case 0:
                    // Selection mode: cursor mode (RadargramWindowControl handles click semantics)
                    foreach (RadargramWindowControl rad in MainGrid.Children)
                    {
                        rad.SetSelectionRectangleMode(false);
                        rad.HideCursors();
                    }
                   
                   

                    break;

                case 1:
                    // Rectangle selection mode
                    foreach (RadargramWindowControl rad in MainGrid.Children)
                    {
                        rad.SetSelectionRectangleMode(true);
                    }
                    break;
            }
        }

        /// <summary>
        /// Removes a closed view: its handlers are detached, it is taken out of the grid, and the
        /// grid shape is worked out again with the rule from OpenProject.
        /// </summary>
        private void RadargramControl_ProjectClosed(object sender, EventArgs e)
        {
            if (sender is not RadargramWindowControl rw) return;

            rw.TraceSelected -= UpdatePlotsAndInfo;
            rw.SelectRectangleFinnished -= Control_SelectRectangleFinnished;
            rw.ProjectClosed -= RadargramControl_ProjectClosed;
            rw.VerticalScaleChanged -= Control_VerticalScaleChanged;

            MainGrid.Children.Remove(rw);

            int classic_count = MainGrid.Children.Count;
            if (classic_count <= 2)
            {
                // Math.Max keeps at least one row when the last view is closed, because the view
                // count can reach zero here.
                MainGrid.Rows = Math.Max(1, classic_count);
                MainGrid.Columns = 1;
            }
            else
            {
                MainGrid.Rows = 2;
                MainGrid.Columns = (int)Math.Ceiling(classic_count / 2.0);
            }
            //The following lines removes a bug causing lines being visible in the UI outside the control border
            (rw as IDisposable)?.Dispose();
            rw.DataContext = null;
            // Forces a layout pass right away so that the grid is redrawn without the removed
            // control.
            MainGrid.UpdateLayout();           // force layout pass now
            GC.Collect();
        }
        /// <summary>
        /// Each of the four panel buttons toggles its panel and then runs UpdatePanelLayout, which
        /// also saves the new state.
        /// </summary>
        private void TraceViewButton_Click(object sender, RoutedEventArgs e)
        {
            TraceViewControl.Visibility = (TraceViewControl.Visibility == Visibility.Visible)
                ? Visibility.Collapsed : Visibility.Visible;
            UpdatePanelLayout();
        }

        private void SpectraViewButton_Click(object sender, RoutedEventArgs e)
        {
            SpectrumChartControl.Visibility = (SpectrumChartControl.Visibility == Visibility.Visible)
                ? Visibility.Collapsed : Visibility.Visible;
            UpdatePanelLayout();
        }

        private void FilterViewButton_Click(object sender, RoutedEventArgs e)
        {
            MyFilterPanel.Visibility = (MyFilterPanel.Visibility == Visibility.Visible)
                ? Visibility.Collapsed : Visibility.Visible;
            UpdatePanelLayout();
        }

        private void HeaderViewButton_Click(object sender, RoutedEventArgs e)
        {
            MyHeaderPanel.Visibility = (MyHeaderPanel.Visibility == Visibility.Visible)
                ? Visibility.Collapsed : Visibility.Visible;
            UpdatePanelLayout();
        }

        /// <summary>
        /// Shows the right-hand column only when the spectrum or the trace plot is visible. Two
        /// visible plots each get half the height; a single plot fills it; a hidden plot gets a
        /// zero-height row. Each call ends by saving the state, so every toggle and every restore
        /// is written to the settings file.
        /// </summary>
        private void UpdatePanelLayout()
        {
            bool spectrumVisible = SpectrumChartControl.Visibility == Visibility.Visible;
            bool traceVisible = TraceViewControl.Visibility == Visibility.Visible;

            // Set the panel visibility
            RightPanelGrid.Visibility = (spectrumVisible || traceVisible) ? Visibility.Visible : Visibility.Collapsed;
            SpectrumChartControl.Visibility = spectrumVisible ? Visibility.Visible : Visibility.Collapsed;
            TraceViewControl.Visibility = traceVisible ? Visibility.Visible : Visibility.Collapsed;

            if (spectrumVisible && traceVisible)
            {
                SpectrumRow.Height = new GridLength(1, GridUnitType.Star);
                TraceRow.Height = new GridLength(1, GridUnitType.Star);

            }
            else if (spectrumVisible)
            {
                SpectrumRow.Height = new GridLength(1, GridUnitType.Star);
                TraceRow.Height = new GridLength(0);
            }
            else if (traceVisible)
            {
                SpectrumRow.Height = new GridLength(0);
                TraceRow.Height = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                SpectrumRow.Height = new GridLength(0);
                TraceRow.Height = new GridLength(0);
            }

            SaveFunctionState();
        }

    }
}
