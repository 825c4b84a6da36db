using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BroadcastPlayout
{
    public partial class MainWindow
    {
        private List<TileMeta> GetSelectedMetasInCurrentTab()
        {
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
            foreach (var m in _tabs.Values.SelectMany(rt => rt.Panel.Children.OfType<Button>()).Select(b => b.Tag).OfType<TileMeta>())
            {
                if (!m.SfxGlowActive || m.SfxPlayingCount > 0) continue;
                m.SfxGlowActive = false;
                ClearSfxGlow(m);
            }
        }

        private void RenameTabDialog(string tabName)
            => new TabMenuContext { window = this, tabName = tabName }.OnRenameClick(this, new RoutedEventArgs());

        private void DeleteTabDialog(string tabName)
            => new TabMenuContext { window = this, tabName = tabName }.OnDeleteClick(this, new RoutedEventArgs());
    }
}
