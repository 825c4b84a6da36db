using System;
using System.Reflection;
using System.Windows;

namespace BroadcastPlayout
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            // The version comes from the assembly metadata, so it changes only when the build's
            // assembly version changes.
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = $"Version {version}";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
