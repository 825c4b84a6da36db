using System.Windows.Controls;

namespace BroadcastPlayout
{
    public partial class MainWindow
    {
        private static float Abs(float v) => v < 0 ? -v : v;
        private static float Max(float a, float b) => (a > b) ? a : b;

        /// <summary>
        /// floorDb must be negative. For example, with a floor of -60 dB, -30 dB gives 0.5, and
        /// values outside the range clamp to 0 or 1.
        /// </summary>
        private static float DbToNorm(float db, float floorDb)
        {
            // maps [floorDb..0] to [0..1]
            if (db < floorDb) db = floorDb;
            if (db > 0f) db = 0f;
            return (db - floorDb) / (0f - floorDb);
        }

        private static void SetLineX(System.Windows.Shapes.Rectangle line, double x)
        {
            Canvas.SetLeft(line, x);
            // The line is anchored at the top of the canvas, so only x moves it.
            Canvas.SetTop(line, 0);
        }
    }
}
