/*
 * Fills one text block with a fixed list of labelled header values from a RadarProfileTwo, one per
 * line, and forwards its close button as CloseRequested.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ViewR
{
    /// <summary>
    /// The header values of one profile.
    /// </summary>
    public partial class HeaderPanelControl : UserControl
    {
        public event EventHandler<RoutedEventArgs> CloseRequested;

        public HeaderPanelControl()
        {
            InitializeComponent();
        }

        public void UpdateHeaderPanel(RadarProfileTwo profile)
        {
            // A null profile empties the panel rather than leaving the previous profile's values.
            if (profile == null)
            {
                HeaderText.Text = "";
                return;
            }

            // Distances and velocity use the invariant culture with fixed decimals, so a
            // separation of 0.1 shows as 0.100; the other values are concatenated in their default
            // text form.
            HeaderText.Text = string.Join(Environment.NewLine,
                "Profile: " + profile.profileName,
                "Samples: " + profile.numberOfSamples,
                "Traces: " + profile.numberOfTraces,
                "Sampling frequency: " + profile.samplingFrequency + " MHz",
                "Antenna frequency: " + profile.antennaFrequency + " MHz",
                "Distance interval: " + profile.distanceInterval.ToString("0.000", CultureInfo.InvariantCulture) + " m",
                "Zero level: " + profile.zeroLevel,
                "Soil velocity: " + profile.soilVelocity.ToString("0", CultureInfo.InvariantCulture) + " m/µs",
                "Antenna separation: " + profile.talonAntennaSeparation.ToString("0.000", CultureInfo.InvariantCulture) + " m");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes the button's own event arguments on.
            CloseRequested?.Invoke(this, e);
        }
    }
}
