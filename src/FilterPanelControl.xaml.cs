/*
 * Exposes the state of the panel's check boxes and sliders as read-only properties, and turns each
 * user action into one of six parameterless events. The owner then reads whichever properties it
 * needs. A check box counts as on only when IsChecked is exactly true, so an indeterminate box
 * reads as off.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ViewR
{
    /// <summary>
    /// The filter and gain settings of the combined view. The events are raised for the user's
    /// changes: DataFilterChanged for the filters that need the data read again, FilterChanged for
    /// gain and contrast.
    /// </summary>
    public partial class FilterPanelControl : UserControl
    {
        public event EventHandler FilterChanged;
        public event EventHandler DataFilterChanged;
        public event EventHandler ZeroLevelChanged;
        public event EventHandler ZeroLevelPickChanged;
        public event EventHandler DisplayMarkerChanged;
        public event EventHandler MultiViewSyncChanged;

        public FilterPanelControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each property reads its control on every call; nothing is cached.
        /// </summary>
        public bool AutoZeroLevelEnabled => autoZeroLevelBox.IsChecked == true;
        public bool AutoGainEnabled => autoGainBox.IsChecked == true;
        public double LinearGain => linearGainSlider.Value;
        public double ExponentialGain => exponentialGainSlider.Value;
        public double Contrast => contrastSlider.Value;
        public bool DCFilterEnabled => dcBox.IsChecked == true;
        public bool DewowEnabled => dewowBox.IsChecked == true;
        public bool BackgroundRemovalEnabled => backgroundRemovalBox.IsChecked == true;
        public bool DisplayMarkerSwitchEnabled => displayMarkerBox.IsChecked == true;
        public bool ScrollSyncEnabled => syncScrollBox.IsChecked == true;

        /// <summary>
        /// Sets the box from code. Click is raised only by user input, so ZeroLevelChanged does not
        /// fire here.
        /// </summary>
        public void EnabelAutoZeroLEvel(bool enabled)
        {
            autoZeroLevelBox.IsChecked = enabled;
        }

        /// <summary>
        /// Like EnabelAutoZeroLEvel, this changes the box without raising any event of this
        /// control.
        /// </summary>
        public void EnableAutoGain(bool enabled)
        {
            autoGainBox.IsChecked = enabled;
        }

        private void AutoZeroLevelBox_Click(object sender, RoutedEventArgs e)
        {
            ZeroLevelChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fires on any change of the zero level picking selection, including one made from code,
        /// since SelectionChanged does not tell the two apart.
        /// </summary>
        private void ZeroLevelPickingBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ZeroLevelPickChanged?.Invoke(this, EventArgs.Empty);
        }

        private void DataFilterBox_Click(object sender, RoutedEventArgs e)
        {
            DataFilterChanged?.Invoke(this, EventArgs.Empty);
        }

        private void DisplayFilter_Changed(object sender, RoutedEventArgs e)
        {
            FilterChanged?.Invoke(this, EventArgs.Empty);
        }

        private void DisplayMarkerBox_Click(object sender, RoutedEventArgs e)
        {
            DisplayMarkerChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SyncScrollBox_Click(object sender, RoutedEventArgs e)
        {
            MultiViewSyncChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
