/*
 * Backs the about dialog. OK closes it. The licence button lets the user pick a file, copies it to
 * the path the main window defines for the licence, and checks the copy against this machine's id,
 * reporting the outcome in a message box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace BroadcastPlayout
{
    public partial class AboutWindow : Window
    {
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Copies the chosen licence file into place and says whether it verifies; the licence
        // state itself is only set at start, so a restart applies it.
        private void InstallLicense_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Licence file (*.lic)|*.lic|All files (*.*)|*.*" };
            // A cancelled or closed picker returns false or null, so nothing is copied.
            if (dlg.ShowDialog(this) != true) return;

            try
            {
                string target = MainWindow.LicenseFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(dlg.FileName, target, overwrite: true);

                // Verification runs on the copied file, so a rejected file still stays installed
                // over any earlier licence.
                var result = LicenseVerifier.TryLoadAndVerify(target, MachineId.GetMachineId());
                MessageBox.Show(this,
                    result.Ok ? "Licence installed. Restart the program to apply it."
                              : "The licence file was copied but not accepted: " + result.Reason,
                    "Licence", MessageBoxButton.OK, result.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The licence could not be installed:\n\n" + ex.Message,
                    "Licence", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
