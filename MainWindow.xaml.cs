/*
 * Builds clip tiles and keeps an in-app clipboard for moving clips between playlist tabs. Copy or
 * cut stores a tile's file path and source tab in three fields. Paste checks CanPasteTo, adds the
 * path to the target tab through AddClipToTab and, for a cut, removes it from the source tab and
 * clears those fields. CreateTile stores each tile's parts in a TileMeta on the button's Tag,
 * which ForceTileVisualRefresh reads back. _currentPlayingButton is shared state: hover and
 * refresh logic leave the playing tile's colors alone.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace BroadcastPlayout
{
    public partial class MainWindow : Window
    {

        // ---- Clip clipboard ----
        private string? _clipClipboardPath;
        /// <summary>
        /// Source tab and cut flag go with the stored path. A copy stays set after pasting, so it
        /// can be pasted into several tabs; a cut is cleared once it is pasted.
        /// </summary>
        private string? _clipClipboardSourceTab;
        private bool _clipClipboardIsCut;

        /// <summary>
        /// Resets a tile's card to normal or hover colors, depending on whether the mouse is over
        /// it right now. The playing tile is skipped so its colors stay, and a button without a
        /// TileMeta in Tag is ignored.
        /// </summary>
        private void ForceTileVisualRefresh(System.Windows.Controls.Button btn)
        {
            var meta = btn.Tag as TileMeta;
            if (meta == null)
                return;

            // If this tile is NOT currently playing, restore its normal colors immediately
            if (_currentPlayingButton != btn)
            {
                meta.Card.Background = TileBg;
                meta.Card.BorderBrush = TileBorder;

                // Re-apply hover styling if the mouse is actually over it right now
                if (btn.IsMouseOver)
                {
                    meta.Card.Background = TileBgHover;
                    meta.Card.BorderBrush = TileBorderHover;
                }
            }
        }

        /// <summary>
        /// Limits a value to 0..1, so 1.3 gives 1 and -0.2 gives 0. A NaN input fails both
        /// comparisons and is returned unchanged, as it is in Clamp.
        /// </summary>
        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        private static float Clamp(float v, float min, float max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        // ---- Clipboard (Copy / Cut / Paste) ----
        private void ClipboardCopy(TileMeta meta)
        {
            _clipClipboardPath = meta.FilePath;
            _clipClipboardSourceTab = meta.SourceTabName;
            _clipClipboardIsCut = false;
        }

        /// <summary>
        /// Same as ClipboardCopy except for the cut flag, which makes the next paste also remove
        /// the clip from its source tab.
        /// </summary>
        private void ClipboardCut(TileMeta meta)
        {
            _clipClipboardPath = meta.FilePath;
            _clipClipboardSourceTab = meta.SourceTabName;
            _clipClipboardIsCut = true;
        }

        /// <summary>
        /// Pasting needs a non-blank clipboard path and a target that is not the library tab and
        /// that matches a tab in _layout.Tabs by name, ignoring case.
        /// </summary>
        private bool CanPasteTo(string tabName)
        {
            if (string.IsNullOrWhiteSpace(_clipClipboardPath))
                return false;

            if (string.IsNullOrWhiteSpace(tabName))
                return false;

            // No pasting into the library tab (it’s auto-populated)
            if (string.Equals(tabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return false;

            // Must be a real playlist tab name
            return _layout.Tabs.Any(t => string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
        }

        private void ClipboardPasteTo(string tabName)
        {
            if (!CanPasteTo(tabName))
                return;

            if (string.IsNullOrWhiteSpace(_clipClipboardPath))
                return;

            // Paste = add clip into target tab
            AddClipToTab(tabName, _clipClipboardPath);

            // Cut = also remove from source tab (but NOT from Library, and only if different tab)
            if (_clipClipboardIsCut &&
                !string.IsNullOrWhiteSpace(_clipClipboardSourceTab) &&
                !string.Equals(_clipClipboardSourceTab, LibraryTabName, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(_clipClipboardSourceTab, tabName, StringComparison.OrdinalIgnoreCase))
            {
                // Removal is skipped when the source is the library tab or the target tab itself.
                // It still runs when AddClipToTab added nothing because the target already held
                // that path.
                RemoveClipFromTab(_clipClipboardSourceTab, _clipClipboardPath);
            }

            // Clear clipboard after cut-paste
            if (_clipClipboardIsCut)
            {
                // Clearing happens for every cut paste that passed CanPasteTo, including ones
                // where the removal was skipped.
                _clipClipboardPath = null;
                _clipClipboardSourceTab = null;
                _clipClipboardIsCut = false;
            }
        }

        /// <summary>
        /// Builds one clip tile: a transparent Button hosting a rounded card with a title, a
        /// PLAYING badge, a duration badge and a progress track whose fill starts at width 0. The
        /// parts are kept in a TileMeta on Tag, so later code can restyle them without walking the
        /// visual tree.
        /// </summary>
        private Button CreateTile(string fullPath, string sourceTabName)
        {
            var title = Path.GetFileNameWithoutExtension(fullPath) ?? "Clip";
            var dur = GetDurationSafe(fullPath);
            // Minutes come from TotalMinutes, so hours fold into the minutes field: 75 s shows
            // 01:15, and 1 h 2 min 5 s shows 62:05. A null duration from GetDurationSafe shows
            // '--:--'.
            var durText = dur is null ? "--:--" : $"{(int)dur.Value.TotalMinutes:00}:{dur.Value.Seconds:00}";

            // Button hosts the rounded card and handles clicks
            var btn = new Button
            {
                Width = 220,
                Height = 125,
                Margin = new Thickness(8),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                FocusVisualStyle = null
            };

            // Visual card
            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = TileBg,
                BorderBrush = TileBorder,
                BorderThickness = new Thickness(NormalBorderThickness),
                Padding = new Thickness(12),
                SnapsToDevicePixels = true
            };

            // The header row takes the remaining height; the footer and progress track rows take
            // their natural height.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // progress track row

            // ---- Header (centered title + PLAYING badge) ----
            var header = new Grid();
            Grid.SetRow(header, 0);

            var playingBadge = new Border
            {
                Background = PlayingBadgeBg,
                BorderBrush = PlayingBadgeBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Visibility = Visibility.Collapsed
            };

            playingBadge.Child = new TextBlock
            {
                Text = "▶ PLAYING",
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Opacity = 0.95
            };

            var titleText = new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = 16,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                MaxHeight = 32,
                Margin = new Thickness(4, 8, 4, 4),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            header.Children.Add(titleText);
            // The badge is added after the title, so it draws on top of it in the same cell,
            // pinned to the top-left.
            header.Children.Add(playingBadge);

            // ---- Footer ----
            var footer = new Grid();
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(footer, 1);

            var durBorder = new Border
            {
                Background = BadgeBg,
                BorderBrush = BadgeBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            Grid.SetColumn(durBorder, 1);

            durBorder.Child = new TextBlock
            {
                Text = durText,
                Foreground = Brushes.White,
                Opacity = 0.92,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center
            };

            footer.Children.Add(durBorder);

            // ---- Progress bar ----
            var progressTrack = new Border
            {
                Height = 6,
                Background = ProgressTrackBg,
                BorderBrush = ProgressTrackBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 10, 0, 0),
                SnapsToDevicePixels = true
            };

            Grid.SetRow(progressTrack, 2);

            var progressGrid = new Grid();
            var progressFill = new Border
            {
                Background = ProgressFillBg,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 0
            };

            progressGrid.Children.Add(progressFill);
            progressTrack.Child = progressGrid;

            grid.Children.Add(header);
            grid.Children.Add(footer);
            grid.Children.Add(progressTrack);

            card.Child = grid;

            var meta = new TileMeta(fullPath, sourceTabName, card, playingBadge, progressTrack, progressFill);
            btn.Tag = meta;
            btn.Content = card;

            // Clip button to rounded rectangle
            btn.Loaded += (_, _) =>
            {
                // Set on Loaded because ActualWidth and ActualHeight are known only after layout;
                // the radius matches the card's corner radius.
                btn.Clip = new RectangleGeometry
                {
                    Rect = new Rect(0, 0, btn.ActualWidth, btn.ActualHeight),
                    RadiusX = 12,
                    RadiusY = 12
                };
            };

            // Click plays the clip
            btn.Click += Tile_Click;

            // Hover effects on card
            btn.MouseEnter += (_, _) =>
            {
                // The playing tile is left alone so hover does not overwrite its colors;
                // ForceTileVisualRefresh follows the same rule.
                if (_currentPlayingButton == btn)
                    return;

                card.Background = TileBgHover;
                card.BorderBrush = TileBorderHover;
            };

            btn.MouseLeave += (_, _) =>
            {
                if (_currentPlayingButton == btn)
                    return;

                card.Background = TileBg;
                card.BorderBrush = TileBorder;
            };

            // Right-click context menu
            btn.ContextMenu = BuildTileContextMenu(meta);

            return btn;
        }

        /// <summary>
        /// Stores the clip under the path returned by MakeRelative. An unknown tab, a blank
        /// relative path, or a path the tab already holds (ignoring case) ends the call with no
        /// change and no refresh.
        /// </summary>
        private void AddClipToTab(string tabName, string fullPath)
        {
            var tab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null)
                return;

            var rel = MakeRelative(fullPath);
            if (string.IsNullOrWhiteSpace(rel))
                return;

            if (tab.Clips.Any(x => string.Equals(x.Path, rel, StringComparison.OrdinalIgnoreCase)))
                return;

            tab.Clips.Add(new ClipItem { Path = rel });
            // Only the changed tab is redrawn.
            RefreshPlaylistTab(tabName);
        }

    }
}
