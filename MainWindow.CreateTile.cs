/*
 * Builds one clickable playout tile for a media file. The tile is a fixed-size button whose
 * content grid stacks a glow outline, a rounded frame holding a title, badges, a meta strip and a
 * progress track, and two missing-file overlays. The elements that need later updates go into a
 * TileMeta object, which is stored in the button's Tag. The meta is registered in _allTileMetas,
 * replacing older entries with the same clip id and tab, and is added to _hotkeyMap when its
 * hotkey parses as an F-key. Badge content is filled by the Refresh* calls only after the meta's
 * ClipId, Hotkey and HostButton are set.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using NAudio.Wave;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using Color = System.Windows.Media.Color;
using Cursor = System.Windows.Input.Cursor;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using File = System.IO.File;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Key = System.Windows.Input.Key;
using Keyboard = System.Windows.Input.Keyboard;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;
using RadioButton = System.Windows.Controls.RadioButton;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using TextBox = System.Windows.Controls.TextBox;

namespace BroadcastPlayout
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Takes the file path, the tab the clip belongs to and the clip id, and returns the
        /// finished button. Besides building the tile, it reads _sessionPlayCounts and _layout and
        /// writes to _allTileMetas and _hotkeyMap.
        /// </summary>
        private Button CreateTile(string fullPath, string sourceTabName, string clipId)
        {
            // The "Clip" fallback applies only when GetFileNameWithoutExtension returns null. Any
            // other result, stripped of its directory and extension, becomes the title.
            string title = Path.GetFileNameWithoutExtension(fullPath) ?? "Clip";
            // Strip the normalization suffix from the title.
            title = StripNormalizedSuffix(title);

            // Fixed tile size
            const double TILE_W = 220;
            // The button uses these sizes, and each tile also has an 8 px margin, so it takes up
            // 236 x 141 in its panel.
            const double TILE_H = 125;

            // ----- Duration (if available) -----
            var dur = GetDurationSafe(fullPath);
            // A failed duration read becomes TimeSpan.Zero in FullDuration, while the badge text
            // shows "--:--" instead.
            TimeSpan fullDuration = dur ?? TimeSpan.Zero;
            // Minutes come from TotalMinutes truncated to an int, so hours fold into the minutes.
            // For example, 1 h 05 m 30 s gives "65:30", and 90.7 s gives TotalMinutes 1.51, which
            // becomes "01:30".
            string durStr = dur.HasValue
                ? $"{(int)dur.Value.TotalMinutes:00}:{dur.Value.Seconds:00}"
                : "--:--";

            // ----- Duration badge (meta strip, right) -----
            var durText = new TextBlock
            {
                Text = durStr,
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };

            // This badge is placed in column 2 of the meta strip, not in the top bar with the
            // other rounded badges.
            var durationBadge = new Border
            {
                Background = BadgeBg,
                BorderBrush = BadgeBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = durText
            };

            // ----- PLAYING badge (top-left) -----
            var playingBadge = new Border
            {
                Background = PlayingBadgeBg,
                BorderBrush = PlayingBadgeBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = "▶ PLAYING",
                    Foreground = Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold
                },
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,   // never eats mouse events
                Focusable = false
            };

            // ----- CLIP badge (IN/OUT marked) -----
            var clipBadgeText = new TextBlock
            {
                Text = "✂ IN/OUT",
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false,
                Focusable = false
            };

            // Starts collapsed. Its Border and TextBlock are handed to the meta as ClipBadge and
            // ClipBadgeText, so the badge can be shown or relabelled later.
            var clipBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(70, 52, 18)), // dark gold/brown
                BorderBrush = new SolidColorBrush(Color.FromRgb(255, 198, 92)), // gold
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Child = clipBadgeText,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Focusable = false
            };

            // ----- F-key hotkey badge (top center) -----
            var hotkeyBadgeText = new TextBlock
            {
                Text = "F5",
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false,
                Focusable = false
            };

            // Starts collapsed with the text "F5". The TextBlock is exposed as HotkeyBadgeText so
            // RefreshHotkeyBadge can work from the meta.
            var hotkeyBadge = new Border
            {
                Background = BadgeBg,
                BorderBrush = BadgeBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Child = hotkeyBadgeText,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Focusable = false
            };

            // ----- Top bar grid: PLAYING (left), HOTKEY (center), CLIP (right) -----
            var topBar = new Grid
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            // The two star columns get equal widths, so the Auto center column stays centered
            // however wide the PLAYING and CLIP badges become.
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });      // left
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                           // center
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });      // right

            Grid.SetColumn(playingBadge, 0);
            Grid.SetColumn(hotkeyBadge, 1);
            Grid.SetColumn(clipBadge, 2);

            // Column numbers are attached before the children are added. Each badge then aligns
            // within its own column: left, center or right.
            topBar.Children.Add(playingBadge);
            topBar.Children.Add(hotkeyBadge);
            topBar.Children.Add(clipBadge);

            // These margins keep the side badges at least 6 px away from the centered hotkey
            // badge.
            playingBadge.Margin = new Thickness(0, 0, 6, 0);
            clipBadge.Margin = new Thickness(6, 0, 0, 0);

            // ----- LOOP badge (left, below the top bar) -----
            var loopBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(40, 72, 105)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(95, 180, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 28, 0, 0), // sits below the top badge row
                Child = new TextBlock
                {
                    Text = "↻ LOOP",
                    Foreground = Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold
                },
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Focusable = false
            };

            // ----- CUED badge (right, below the top bar) -----
            var cueBadgeText = new TextBlock
            {
                Text = "CUED",
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };

            // Shares the 28 px top offset with the LOOP badge, so CUED sits on the right of that
            // second row. Its text is exposed as CueBadgeText.
            var cueBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(20, 60, 110)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(120, 190, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 28, 0, 0), // same stacked row as LOOP
                Child = cueBadgeText,
                Visibility = Visibility.Collapsed
            };

            // ----- Tile content panel -----
            // Layout strategy:
            // - Row 0 (fills remaining space): title with the badge overlays on top of it
            // - Row 1: meta strip (clip ID + session count + duration)
            // - Row 2: progress track
            var titleBlock = new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.WrapWithOverflow,
                TextTrimming = TextTrimming.None,
                MaxHeight = 32, // ~2 lines at 13-14px font
                Margin = new Thickness(4, 8, 4, 4),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Three equal star columns split the meta strip into thirds. Each badge is then
            // aligned inside its own third.
            var metaGrid = new Grid();
            metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Row 1 of tileContent is an Auto row, so the strip takes only the height of its
            // tallest badge.
            Grid.SetRow(metaGrid, 1);

            // Clip ID — left
            var clipIdBadgeText = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };
            // Starts collapsed with no text. The Border and TextBlock are stored in the meta as
            // ClipIdBadge and ClipIdBadgeText.
            var clipIdBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(40, 40, 40)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(120, 120, 120)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                Child = clipIdBadgeText,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Focusable = false
            };

            // Session play count — center
            var sessionPlaysBadgeText = new TextBlock
            {
                Text = "0",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0)
            };

            // The ARGB alphas 0x28 (40/255, about 16%) and 0x14 (20/255, about 8%) give a faint
            // white outline and fill over the tile background. The Right alignment set here is
            // overridden to Center further down.
            var sessionPlaysBadge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(6, 0, 6, 0),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF)),
                Background = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)),
                Child = sessionPlaysBadgeText,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            // Alignment is set after construction for each meta-strip badge. For sessionPlaysBadge
            // this replaces the Right alignment from its initializer.
            Grid.SetColumn(clipIdBadge, 0);
            clipIdBadge.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            clipIdBadge.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            metaGrid.Children.Add(clipIdBadge);

            Grid.SetColumn(sessionPlaysBadge, 1);
            sessionPlaysBadge.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            sessionPlaysBadge.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            metaGrid.Children.Add(sessionPlaysBadge);

            Grid.SetColumn(durationBadge, 2);
            metaGrid.Children.Add(durationBadge);

            // Width 0 with left alignment means the fill is empty at first. Any width assigned
            // later grows it from the left edge of the track.
            var progressFill = new Border
            {
                Background = ProgressFillBg,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 0
            };
            var progressFillHost = new Grid();
            progressFillHost.Children.Add(progressFill);

            // At 6 px tall with a 1 px border on each side, the track leaves 4 px of height for
            // the fill. The 10 px top margin separates it from the meta strip.
            var progressTrack = new Border
            {
                Height = 6,
                Background = ProgressTrackBg,
                BorderBrush = ProgressTrackBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 10, 0, 0),
                Child = progressFillHost
            };
            // Row 2 is an Auto row, so the track's fixed height plus its margin decide how tall
            // this row is.
            Grid.SetRow(progressTrack, 2);

            var tileContent = new Grid();
            // Rows 1 and 2 size to their content, and row 0 takes what remains of the frame's
            // inner height. That inner height is 125 minus 24 px of padding and the border
            // thickness.
            tileContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // title + badges
            tileContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // meta
            tileContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // progress

            // Row 0: title with badge overlays stacked above it
            var headerGrid = new Grid();
            // All four children share the single cell of headerGrid, and later children draw on
            // top. The title is drawn first, then the top badge row, then the LOOP and CUED
            // badges.
            Grid.SetRow(headerGrid, 0);
            headerGrid.Children.Add(titleBlock);
            headerGrid.Children.Add(topBar);
            headerGrid.Children.Add(loopBadge);
            headerGrid.Children.Add(cueBadge);

            tileContent.Children.Add(headerGrid);
            tileContent.Children.Add(metaGrid);
            tileContent.Children.Add(progressTrack);

            // The border thickness comes from NormalBorderThickness, the same value name the hover
            // and normal visual methods can rely on when they restyle the frame.
            var tileFrame = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = TileBg,
                BorderBrush = TileBorder,
                BorderThickness = new Thickness(NormalBorderThickness),
                Padding = new Thickness(12),
                SnapsToDevicePixels = true
            };

            // The frame holds the whole three-row layout. Its 12 px padding insets everything from
            // the rounded edge.
            tileFrame.Child = tileContent;

            // ----- Root: CUE glow outline + tile + missing-file overlays -----
            var root = new Grid();

            // Starts invisible twice over: the brush alpha is 0x00 and the shadow opacity is 0.
            // The -2 margin pushes the outline 2 px outside the frame. Cue state is shown by
            // changing these values through meta.CueGlowBorder.
            var cueGlowBorder = new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(2),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x00, 0x78, 0xBE, 0xFF)),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 28,
                    ShadowDepth = 0,
                    Opacity = 0,
                    Color = Color.FromRgb(0x78, 0xBE, 0xFF)
                },
                Margin = new Thickness(-2)
            };

            // Order in the root grid sets the layering. The glow goes first so it sits under the
            // frame, and the frame sits under the missing-file layers added below.
            root.Children.Add(cueGlowBorder);
            root.Children.Add(tileFrame);

            // Dim layer shown when the file is missing
            var missingDimOverlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x8C, 0, 0, 0)),
                CornerRadius = new CornerRadius(12),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };

            // Overlay image shown when the file is missing
            var missingOverlayImage = new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/overlays/broken_glass.png")),
                Stretch = Stretch.UniformToFill,
                Opacity = 0.55,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };

            // Both overlays are added last so they cover the whole frame. Because they are not
            // hit-test visible, clicks and hovers still reach the button underneath.
            root.Children.Add(missingDimOverlay);
            root.Children.Add(missingOverlayImage);

            // ----- Outer tile (clickable) -----
            var btn = new Button
            {
                Width = TILE_W,
                Height = TILE_H,
                Margin = new Thickness(8),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                FocusVisualStyle = null
            };

            // Remove default button visual
            btn.BorderBrush = Brushes.Transparent;
            btn.BorderThickness = new Thickness(0);
            btn.Background = Brushes.Transparent;
            btn.FocusVisualStyle = null;

            // Replacing the template with a bare ContentPresenter removes the button's default
            // chrome and its built-in hover and pressed looks. The root grid becomes the tile's
            // entire appearance.
            btn.Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
            };

            // The clip item found here supplies the initial LoopClip and GainDb values. When no
            // item is found these default to false and 0 dB.
            var clipItem = TryFindClipItemForTile(fullPath, sourceTabName);

            // The constructor takes the frame, the PLAYING badge and the progress parts. The rest
            // of the elements are set through the initializer, so the meta holds a reference to
            // each updatable element.
            var meta = new TileMeta(fullPath, sourceTabName, tileFrame, playingBadge, progressTrack, progressFill)
            {
                FullDuration = fullDuration,
                DurationBadge = durationBadge,
                DurationText = durText,
                ClipBadge = clipBadge,
                ClipBadgeText = clipBadgeText,
                CueBadge = cueBadge,
                CueBadgeText = cueBadgeText,
                CueGlowBorder = cueGlowBorder,
                TitleText = titleBlock,
                MissingOverlayImage = missingOverlayImage,
                MissingDimOverlay = missingDimOverlay,
                ClipIdBadge = clipIdBadge,
                ClipIdBadgeText = clipIdBadgeText,
                HotkeyBadge = hotkeyBadge,
                HotkeyBadgeText = hotkeyBadgeText,
                SessionPlaysBadge = sessionPlaysBadge,
                SessionPlaysBadgeText = sessionPlaysBadgeText,
                LoopBadge = loopBadge,
                LoopClip = clipItem?.LoopClip ?? false,
                SourceClipItem = clipItem,
                GainDb = clipItem?.GainDb ?? 0.0
            };

            // The Tag carries the meta with the button, linking the visual tile to its state.
            btn.Tag = meta;

            // Replace any existing meta entries with the same identity so reloads
            // do not leave dead tile hosts behind in _allTileMetas.
            if (!string.IsNullOrWhiteSpace(clipId))
            {
                // The match is case-insensitive on both clip id and tab name. ToList materializes
                // the matches before any removal, because removing from _allTileMetas while the
                // Where query is still enumerating it would throw.
                var stale = _allTileMetas.Where(m =>
                        string.Equals(m.ClipId, clipId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(m.SourceTabName, sourceTabName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (stale.Any())
                {
                    foreach (var old in stale)
                        _allTileMetas.Remove(old);
                }
            }

            // Track for session-wide use
            _allTileMetas.Add(meta);

            // ClipId is assigned after the stale search and the Add. Since the search runs before
            // the new meta is added, the new meta can never be removed as its own stale duplicate.
            meta.ClipId = clipId;

            // Initial play count from session dictionary -----
            if (!string.IsNullOrWhiteSpace(meta.ClipId) &&
                _sessionPlayCounts.TryGetValue(meta.ClipId, out var existing))
            {
                // Counts are keyed by clip id in _sessionPlayCounts. A tile rebuilt for a clip
                // already played, say three times this session, shows 3 again rather than starting
                // over.
                meta.SessionPlayCount = existing;
            }
            else
            {
                // Tiles with no id, or with an id not yet in the dictionary, start at zero.
                meta.SessionPlayCount = 0;
            }
            RefreshSessionPlayBadge(meta);
            RefreshClipIdBadge(meta);
            RefreshSessionPlayBadge(meta);
            // HostButton links the meta back to its button. It is set before the final refresh
            // pass below.
            meta.HostButton = btn;

            btn.Content = root;

            // Any exception in this lookup is swallowed. Hotkey is then left unset, and the tile
            // is still returned.
            try
            {
                // Only tiles with a clip id search for a hotkey. The tab is matched by name,
                // case-insensitively.
                if (!string.IsNullOrWhiteSpace(meta.ClipId))
                {
                    // Find matching ClipItem to pick up Hotkey
                    var tab = _layout.Tabs.FirstOrDefault(t =>
                        string.Equals(t.Name, meta.SourceTabName, StringComparison.OrdinalIgnoreCase));
                    if (tab?.Clips != null)
                    {
                        var item = tab.Clips.FirstOrDefault(c =>
                            string.Equals(c.ClipId, meta.ClipId, StringComparison.OrdinalIgnoreCase));

                        // Fallback: match by canonical relative path
                        if (item == null)
                        {
                            // Both sides go through CanonRel, so this file's path, made relative,
                            // and each stored clip path are compared in the same form.
                            string canonPath = CanonRel(MakeRelative(meta.FilePath));
                            item = tab.Clips.FirstOrDefault(c =>
                                string.Equals(CanonRel(c.Path), canonPath, StringComparison.OrdinalIgnoreCase));
                        }

                        // When neither the id nor the path matches, Hotkey becomes null, and the
                        // F-key parse below fails.
                        meta.Hotkey = item?.Hotkey;
                    }
                }
            }
            catch
            {
                // Non-fatal — the tile still works without this metadata.
            }
            // Called after the hotkey lookup so the badge reflects whatever Hotkey was found, or
            // its absence.
            RefreshHotkeyBadge(meta);

            // Register Hotkey -> tile meta for global F-key handling
            if (TryParseFKey(meta.Hotkey, out var fkey))
            {
                // The indexer overwrites any existing entry. If two tiles carry the same F-key,
                // the one built later owns it in _hotkeyMap.
                _hotkeyMap[fkey] = meta;
            }

            // Rounded Clip to match tileFrame radius; avoids hard rectangle edge
            btn.Loaded += (_, _) =>
            {
                // Built on Loaded because ActualWidth and ActualHeight are not known before
                // layout. For a 220 x 125 button the rect is (-6, -6, 232, 137): it reaches 6 px
                // past every edge, so the glow's -2 margin and part of its shadow are not cut off.
                // The 12 px corner radius matches the frame.
                btn.Clip = new RectangleGeometry
                {
                    Rect = new System.Windows.Rect(-6, -6, btn.ActualWidth + 12, btn.ActualHeight + 12),
                    RadiusX = 12,
                    RadiusY = 12
                };
            };

            // Click starts the tile's main action. The preview handlers below run before the
            // button processes the mouse press.
            btn.Click += Tile_Click;

            btn.PreviewMouseLeftButtonDown += Tile_PreviewMouseLeftButtonDown;

            btn.PreviewMouseRightButtonDown += Tile_PreviewMouseRightButtonDown;

            // Both lambdas capture this tile's meta, so hover styling touches only this tile.
            btn.MouseEnter += (_, _) => ApplyTileHoverVisual(meta);
            btn.MouseLeave += (_, _) => ApplyTileNormalVisual(meta);

            // The context menu is built once, when the tile is created, from this tile's meta.
            btn.ContextMenu = BuildTileContextMenu(meta);

            // Final refresh pass with ClipId, Hotkey, HostButton and the clip item all in place.
            // Every badge, the duration and the cue state are updated from the finished meta.
            RefreshClipBadge(meta);
            RefreshClipDuration(meta);
            RefreshCueBadge(meta);
            RefreshClipIdBadge(meta);
            RefreshSessionPlayBadge(meta);
            RefreshHotkeyBadge(meta);
            RefreshLoopBadge(meta);

            // The button is returned unparented, and the caller places it in a panel.
            return btn;
        }
    }
}
