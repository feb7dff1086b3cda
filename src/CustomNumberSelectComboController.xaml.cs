/*
 * Wraps a combo box of integers with a title and previous/next buttons, and reports the chosen
 * index through CurrentValueChanged. The isSettingIndex flag is raised around every assignment the
 * owner makes through NumberRange and SelectedIndex, so NumberComboBox_SelectionChanged swallows
 * the selection changes those cause. The buttons set the combo box directly, so their steps are
 * reported like a pick from the list.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ViewR
{
    public class CurrentValueChangedEventArgs : EventArgs
    {
        public int NewValue { get; }

        public CurrentValueChangedEventArgs(int newValue)
        {
            NewValue = newValue;
        }
    }

    /// <summary>
    /// A titled choice among numbers, with previous and next buttons. CurrentValueChanged carries
    /// the index of the chosen number and is raised only for the user's choice, not when
    /// SelectedIndex is set.
    /// </summary>
    public partial class CustomNumberSelectComboController : UserControl
    {
        public event EventHandler<CurrentValueChangedEventArgs> CurrentValueChanged;

        private int[] numberRange = Array.Empty<int>();
        private bool isSettingIndex;

        public CustomNumberSelectComboController()
        {
            InitializeComponent();
        }

        public string Title
        {
            get { return TitleText.Text; }
            set { TitleText.Text = value; }
        }

        public int[] NumberRange
        {
            get { return numberRange; }
            set
            {
                numberRange = value;
                // Replacing the items source can move the selection, and that change must not
                // reach listeners either.
                isSettingIndex = true;
                NumberComboBox.ItemsSource = value;
                isSettingIndex = false;
            }
        }

        public int SelectedIndex
        {
            get { return NumberComboBox.SelectedIndex; }
            set
            {
                isSettingIndex = true;
                NumberComboBox.SelectedIndex = value;
                isSettingIndex = false;
            }
        }

        private void NumberComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index -1, meaning no selection (for example after a new source), is never reported.
            if (!isSettingIndex && NumberComboBox.SelectedIndex >= 0)
            {
                CurrentValueChanged?.Invoke(this, new CurrentValueChangedEventArgs(NumberComboBox.SelectedIndex));
            }
        }

        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            // From no selection (-1) this picks the first entry; at the first entry the selection
            // stays put.
            NumberComboBox.SelectedIndex = Math.Max(0, NumberComboBox.SelectedIndex - 1);
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // With an empty range this sets -1, which the handler does not report.
            NumberComboBox.SelectedIndex = Math.Min(numberRange.Length - 1, NumberComboBox.SelectedIndex + 1);
        }
    }
}
