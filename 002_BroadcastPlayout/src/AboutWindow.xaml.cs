using System;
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
    }
}
