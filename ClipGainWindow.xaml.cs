using System;
using System.Globalization;
using System.Windows;

namespace BroadcastPlayout
{
    /// <summary>
    /// Gain trim for one clip, -20..+10 dB in 0.5 dB steps. Every move of the slider is handed to
    /// onPreview so a playing clip follows it live; the caller commits ResultGainDb on OK and puts
    /// the original gain back on Cancel.
    /// </summary>
    public partial class ClipGainWindow : Window
    {
        private readonly Action<double>? _onPreview;
        private bool _ready;

        public double ResultGainDb { get; private set; }

        public ClipGainWindow(double currentGainDb, Action<double>? onPreview)
        {
            InitializeComponent();

            _onPreview = onPreview;
            // Out-of-range gains are clamped by the slider, e.g. -30 shows as -20.
            GainSlider.Value = currentGainDb;
            ResultGainDb = GainSlider.Value;
            GainText.Text = FormatDb(ResultGainDb);

            // Set last: the slider raises ValueChanged while it is set up above, and that must
            // not reach the preview before the user moves anything.
            _ready = true;
        }

        private void GainSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_ready) return;

            ResultGainDb = GainSlider.Value;
            GainText.Text = FormatDb(ResultGainDb);
            _onPreview?.Invoke(ResultGainDb);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// A sign on every non-zero value, e.g. "+2.5 dB", "-6 dB", "0 dB".
        /// </summary>
        private static string FormatDb(double db)
        {
            string s = db.ToString("0.#", CultureInfo.InvariantCulture);
            return (db > 0 ? "+" + s : s) + " dB";
        }
    }
}
