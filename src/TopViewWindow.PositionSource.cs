/*
 * Switches the window between project-derived and imported position data and loads an imported
 * CSV. Each radio handler sets the window flag, then, only if a project is loaded and the sender
 * is checked, copies the flag to every swath and calls LoadProject.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MathNet.Numerics;
using Microsoft.Win32;
using ScottPlot;
using ScottPlot.Plottables;
using Path = System.IO.Path;

namespace ViewR;

public partial class TopViewWindow
{
    private void Pos_Source_Project_Radiobutton_Checked(object sender, RoutedEventArgs e)
    {
        // The window flag changes even before any project is loaded; only the swath update and
        // reload wait for one.
        useImportedPosSource = false;
        var radioButton = sender as RadioButton;

        if (projectHasBeenLoaded)
        {
            if (radioButton?.IsChecked == true)
            {
                // Every swath gets the same flag before LoadProject runs.
                foreach (var swath in swathList)
                {
                    swath.useImportedPosSource = false;
                }
                LoadProject();
            }
        }
    }

    private void Pos_Source_Imported_Radiobutton_Checked(object sender, RoutedEventArgs e)
    {
        var radioButton = sender as RadioButton;

        useImportedPosSource = true;
        if (projectHasBeenLoaded)
        {
            if (radioButton?.IsChecked == true)
            {
                foreach (var swath in swathList)
                {
                    swath.useImportedPosSource = true;
                }
                LoadProject();
            }
        }
    }

    // loads the imported position data
    private void Import_Button_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog= new OpenFileDialog()
        {
            Title = "Select a *.csv file with time stamped gps data",
            Filter = "SCV (*.csv|*.csv"
        };
        // A cancelled dialog returns false or null, so no file is read.
        if (dialog.ShowDialog() == true)
            ReadAndPrintSelectedColumns(Path.GetFullPath(dialog.FileName));
    }
}
