/*
 * Small helpers for this window: float math for meter levels, tile selection and SFX-glow
 * bookkeeping, and tab rename or delete entry points that reuse the tab menu's click handlers.
 */
using System.Windows;
using System.Windows.Controls;

namespace BroadcastPlayout
{
    public partial class MainWindow
    {
        private static float Abs(float v) => v < 0 ? -v : v;
        private static float Max(float a, float b) => (a > b) ? a : b;

        /// <summary>
        /// Maps decibels onto the range 0 to 1, clamping to floorDb below and 0 above. For example,
        /// with floorDb -60, -30 gives 0.5, -80 gives 0, and +3 gives 1.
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
            Canvas.SetTop(line, 0);
        }

        private List<TileMeta> GetSelectedMetasInCurrentTab()
        {
            // With no selected tab the name becomes an empty string, so only tiles whose
            // SourceTabName equals "" ignoring case are returned.
            string tabName = GetSelectedTabName() ?? "";
            return _selectedTiles
                .Where(m => string.Equals(m.SourceTabName, tabName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private static T? FindVisualChildByName<T>(DependencyObject parent, string name) where T : FrameworkElement
            => FindVisualChildren<T>(parent).FirstOrDefault(c => c.Name == name);

        // SFX glow on a tile while at least one SFX play of it runs.
        private void SetCardPlaying(TileMeta meta)
        {
            meta.SfxGlowActive = true;
            ApplySfxGlow(meta);
        }

        // Clears the SFX glow of every tile whose SFX plays have all ended.
        private void ClearCardPlaying()
        {
            // Scans every tile button on every tab's panel. A glow is cleared only where it is
            // active and SfxPlayingCount has reached zero, so tiles still playing keep theirs.
            foreach (var m in _tabs.Values.SelectMany(rt => rt.Panel.Children.OfType<Button>()).Select(b => b.Tag).OfType<TileMeta>())
            {
                if (!m.SfxGlowActive || m.SfxPlayingCount > 0) continue;
                m.SfxGlowActive = false;
                ClearSfxGlow(m);
            }
        }

        /// <summary>
        /// Runs the same code as the tab context menu's Rename item by building a context for this
        /// tab and calling its click handler directly.
        /// </summary>
        private void RenameTabDialog(string tabName)
            => new TabMenuContext { window = this, tabName = tabName }.OnRenameClick(this, new RoutedEventArgs());

        private void DeleteTabDialog(string tabName)
            => new TabMenuContext { window = this, tabName = tabName }.OnDeleteClick(this, new RoutedEventArgs());
    }
}
