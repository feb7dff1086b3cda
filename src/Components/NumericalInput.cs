/*
 * Edits a double in a text box flanked by repeat buttons that step it down and up. Every path into
 * the value goes through the Value setter, which clamps it to min..max and rewrites the text.
 * Typed text is parsed with the invariant culture when the box loses focus or Enter is pressed.
 * ChangeByUser raises OnChange only when the clamped value differs from the one before.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ViewR.Components
{
    /// <summary>
    /// A number between min and max in a text box with step buttons. OnChange is raised when the
    /// user changes the value, not when Value is set.
    /// </summary>
    public class NumericalInput : UserControl
    {
        public event Action OnChange;

        private readonly double min;
        private readonly double max;
        private readonly double step;
        private readonly string format;
        private readonly TextBox textBox = new TextBox { MinWidth = 50, VerticalContentAlignment = VerticalAlignment.Center };
        private double value;

        public NumericalInput(double min, double max, double step, string format)
        {
            this.min = min;
            this.max = max;
            this.step = step;
            this.format = format;

            var downButton = new RepeatButton { Content = "-", Width = 20 };
            var upButton = new RepeatButton { Content = "+", Width = 20 };
            downButton.Click += (s, e) => ChangeByUser(Value - this.step);
            upButton.Click += (s, e) => ChangeByUser(Value + this.step);
            textBox.LostFocus += (s, e) => CommitText();
            textBox.KeyDown += (s, e) => { if (e.Key == Key.Enter) CommitText(); };

            var panel = new DockPanel();
            DockPanel.SetDock(downButton, Dock.Left);
            DockPanel.SetDock(upButton, Dock.Right);
            panel.Children.Add(downButton);
            panel.Children.Add(upButton);
            panel.Children.Add(textBox);
            Content = panel;

            // Starts at min so the text box never shows an unclamped default; this assignment
            // raises no OnChange.
            Value = min;
        }

        public double Value
        {
            get { return value; }
            set
            {
                this.value = Math.Clamp(value, min, max);
                textBox.Text = this.value.ToString(format, CultureInfo.InvariantCulture);
            }
        }

        private void CommitText()
        {
            if (double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double typed))
            {
                ChangeByUser(typed);
            }
            else
            {
                // Text that does not parse is thrown away by writing the current value back into
                // the box.
                Value = value;
            }
        }

        private void ChangeByUser(double newValue)
        {
            double oldValue = value;
            Value = newValue;
            // The compare is made after clamping: at max 300 with step 1, pressing + asks for 301,
            // gets 300 back and raises nothing.
            if (value != oldValue)
            {
                OnChange?.Invoke();
            }
        }
    }
}
