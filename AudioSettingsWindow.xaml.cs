/*
 * Edits the audio root folder. The path box starts with the current path and Browse fills it from
 * a folder picker. OK takes what is typed there, trimmed, as SelectedRootPath before closing with
 * a true result.
 */
using System;
using System.Windows;
using Forms = System.Windows.Forms;

namespace BroadcastPlayout
{
    public partial class AudioSettingsWindow : Window
    {
        public string SelectedRootPath { get; private set; }

        public AudioSettingsWindow(string currentRootPath)
        {
            InitializeComponent();

            SelectedRootPath = currentRootPath;
            PathBox.Text = currentRootPath ?? "";
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new Forms.FolderBrowserDialog
            {
                Description = "Select your Audio Root folder",
                UseDescriptionForTitle = true
            };

            var result = dlg.ShowDialog();
            if (result == Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
            {
                SelectedRootPath = dlg.SelectedPath;
                PathBox.Text = dlg.SelectedPath;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var typed = PathBox.Text?.Trim();
            // A blank box keeps the last picked or initial path rather than clearing it, so the
            // root cannot be emptied here.
            if (!string.IsNullOrWhiteSpace(typed))
                SelectedRootPath = typed;

            DialogResult = true;
            Close();
        }
    }
}
