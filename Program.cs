/*
 * Entry point: creates the App, calls its empty InitializeComponent and starts the WPF message
 * loop.
 */
using System;
using System.Windows;

namespace BroadcastPlayout
{
    public class Program
    {
        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var app = new BroadcastPlayout.App();
            app.InitializeComponent();
            app.Run();
        }
    }

    public partial class App : Application
    {
        public void InitializeComponent()
        {
        }
    }
}
