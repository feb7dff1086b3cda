/*
 * Code-behind for a progress window that loads its XAML and can optionally set the window title.
 */
using System.Windows;

namespace ViewR
{
    /// <summary>
    /// Interaction logic for ProgressBarWindow.xaml
    /// </summary>
    public partial class ProgressBarWindow : Window
    {
        public ProgressBarWindow()
        {
            InitializeComponent();
        }

        public ProgressBarWindow(string title)
        {
            InitializeComponent();
            this.Title = title;
        }
    }
}
