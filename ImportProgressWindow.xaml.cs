/*
 * Progress dialog whose UpdateProgress clamps its inputs, then sets the bar and a "cur / total"
 * label.
 */
using System.Windows;

namespace BroadcastPlayout
{
    public partial class ImportProgressWindow : Window
    {
        public ImportProgressWindow()
        {
            InitializeComponent();
        }

        public void UpdateProgress(int cur, int total, string file, bool isIndeterminate)
        {
            // Example: cur 7 with total 0 becomes "1 / 1", and a negative cur becomes 0.
            if (total <= 0) total = 1;
            if (cur < 0) cur = 0;
            if (cur > total) cur = total;

            Bar.IsIndeterminate = isIndeterminate;
            Bar.Maximum = total;
            Bar.Value = cur;
            DetailText.Text = $"{cur} / {total}";

            // A blank file name keeps the previous status text instead of clearing it.
            if (!string.IsNullOrWhiteSpace(file))
                StatusText.Text = file;
        }
    }
}
