using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace ViewR
{
    /// <summary>
    /// The start window: opens a survey as a map or as radargrams.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private static string BrowseProfileFile()
        {
            var brows = new OpenFileDialog
            {
                Filter = "QuadaLor Data Files (*.iprb; *.rd3)|*.iprb;*.rd3",
                Title = "Select any binary file from the swath/profile you want to open."
            };
            return brows.ShowDialog() == true ? brows.FileName : null;
        }

        private void OpenProjectButton_Click(object sender, RoutedEventArgs e)
        {
            string profileFile = BrowseProfileFile();
            if (profileFile != null) openProject(Path.GetDirectoryName(profileFile), profileFile);
        }

        private void OpenRadargramButton_Click(object sender, RoutedEventArgs e)
        {
            string profileFile = BrowseProfileFile();
            if (profileFile != null) new CombinedViewWindow(profileFile).Show();
        }

        /// <summary>
        /// Opens the map of the survey in projectDirectory, from its first profile file of the
        /// same kind as profileFile, which may lie in another folder.
        /// </summary>
        public void openProject(string projectDirectory, string profileFile)
        {
            string firstProfileFile = Directory.GetFiles(projectDirectory, "*" + Path.GetExtension(profileFile)).Order().First();
            new TopViewWindow(firstProfileFile, this).Show();
        }
    }
}
