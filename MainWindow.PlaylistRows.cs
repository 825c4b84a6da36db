/*
 * Rebuilds one playlist tab's pending file list from the layout and builds the clickable row
 * button for each clip, along with its tile metadata and badges. RefreshPlaylistTab drops the
 * tab's old entries from the shared _allTileMetas list and _normalizedBySourceFull map. It then
 * dedupes the layout's clips by canonical path and keeps only clips whose files exist, capped when
 * unlicensed. Finally it resets the tab's panel and hands the list to the batch loader.
 * CreatePlaylistRow builds the visual tree, registers the new TileMeta in _allTileMetas (and in
 * _hotkeyMap when a hotkey parses), and wires the two preview mouse handlers, which read the
 * TileMeta back from the button's Tag to drive selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BroadcastPlayout
{
    public partial class MainWindow
    {
        /// <summary>
        /// Regenerates the tile list for a non-library tab by name, with layout tab names matched
        /// case-insensitively. It returns silently when the name is blank, the tab is unknown, the
        /// tab is a library, or the layout has no tab with that name. It also rewrites
        /// tabLayout.Clips in place with the deduplicated list, so the layout object itself
        /// changes, not just the view.
        /// </summary>
        private void RefreshPlaylistTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName)) return;
            if (!_tabs.TryGetValue(tabName, out var tr)) return;
            if (tr.IsLibrary) return;

            var tabLayout = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tabLayout == null) return;

            // Remove ONLY this tab's tiles from global list
            foreach (var m in _allTileMetas.Where(m => string.Equals(m.SourceTabName, tabName, StringComparison.OrdinalIgnoreCase)).ToList())
                _allTileMetas.Remove(m);

            // int.MaxValue means no cap; the cap is only checked in the loop below when unlicensed
            // anyway.
            int maxClipsAllowed = _license.IsLicensed ? int.MaxValue : _license.MaxClips;

            // DEDUPE CLIPS ONCE (by canonical source path)
            var src = tabLayout.Clips ?? new List<ClipItem>();
            // Case-insensitive keys mean two paths differing only in letter case count as the same
            // clip; clips with a blank canonical path are dropped entirely.
            var dedup = new Dictionary<string, ClipItem>(StringComparer.OrdinalIgnoreCase);

            foreach (var c in src)
            {
                var key = CanonRel(c.Path);
                if (string.IsNullOrWhiteSpace(key)) continue;

                // On a tie in ClipQualityScore the clip seen first is kept, since only a strictly
                // higher score replaces it.
                if (!dedup.TryGetValue(key, out var existing))
                    dedup[key] = c;
                else
                {
                    // keep the “better” one if there are accidental duplicates
                    if (ClipQualityScore(c) > ClipQualityScore(existing))
                        dedup[key] = c;
                }
            }

            // Writing the deduplicated list back means every later step here works with one entry
            // per canonical path.
            tabLayout.Clips = dedup.Values.ToList();
            // Only this tab's entries are dropped from the map, which other tabs share; they are
            // refilled from this tab's clips below.
            foreach (var c in tabLayout.Clips)
                _normalizedBySourceFull.Remove(ResolvePath(CanonRel(c.Path)) ?? "");

            // existingFiles collects resolved full paths in clip order; addedCount counts only
            // clips that pass every check, so missing files do not use up the license cap.
            var existingFiles = new List<string>();
            int addedCount = 0;

            foreach (var c in tabLayout.Clips)
            {
                // Example: unlicensed with MaxClips 10 and 12 clips of which one file is missing,
                // the missing one is skipped and the loop breaks after the tenth existing file, so
                // the eleventh existing file gets no tile.
                if (!_license.IsLicensed && addedCount >= maxClipsAllowed)
                    break;

                if (c is null) continue;

                var srcRel = CanonRel(c.Path);
                if (string.IsNullOrWhiteSpace(srcRel)) continue;

                // A clip whose path does not resolve or whose file is gone is skipped here, so it
                // gets no tile at all.
                var srcFull = ResolvePath(srcRel);
                if (string.IsNullOrWhiteSpace(srcFull) || !File.Exists(srcFull))
                    continue;

                // The normalized mapping is recorded only when both the source and the normalized
                // file exist on disk; otherwise the source stays without an entry after the
                // removal above.
                if (!string.IsNullOrWhiteSpace(c.NormalizedPath))
                {
                    var normRel = CanonRel(c.NormalizedPath);
                    if (!string.IsNullOrWhiteSpace(normRel))
                    {
                        var normFull = ResolvePath(normRel);
                        if (!string.IsNullOrWhiteSpace(normFull) && File.Exists(normFull))
                            _normalizedBySourceFull[srcFull] = normFull;
                    }
                }

                // Full paths, not the relative canonical form, are queued, matching the keys used
                // in _normalizedBySourceFull.
                existingFiles.Add(srcFull);
                addedCount++;
            }

            // Replacing PendingFiles discards any files still queued from the previous build of
            // this tab.
            tr.PendingFiles = existingFiles;

            // Old row buttons are removed and LoadedCount reset together so the count matches the
            // empty panel before the first batch of 50 is requested.
            tr.Panel.Children.Clear();
            tr.LoadedCount = 0;
            LoadMoreTilesForTab(tr, 50);

            // These follow-up steps run only after PendingFiles and the first batch are in place,
            // since each concerns the rebuilt tab; the search index is invalidated because this
            // tab's tile metas were replaced.
            PreloadDurationsForTabAsync(tr);
            InvalidateSearchIndex();
            ApplySfxVisualsToTabTiles(tr.Name);
            ValidateLoadedTiles();
        }

        /// <summary>
        /// Ctrl+click toggles this tile in the multi-selection and marks the event handled, which
        /// in WPF keeps the button from seeing the press, so Tile_Click does not run. A plain click
        /// clears the selection and lets the press go on to Tile_Click. With Shift held the handler
        /// returns without touching anything, leaving the selection and the click to other
        /// handlers.
        /// </summary>
        private void Tile_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button b) return;
            if (b.Tag is not TileMeta tm) return;

            // Modifiers are masked so other keys held along with Ctrl, such as Alt, still count as
            // Ctrl.
            bool ctrl = (Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control;
            bool shift = (Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift;

            // Shift is checked first, so Ctrl+Shift also returns here without toggling.
            if (shift) return;

            if (ctrl)
            {
                ToggleSelection(tm);
                e.Handled = true;
                return;
            }

            // Not marked handled, so the button still raises Click after the selection is cleared.
            ClearSelection(true);
        }

        /// <summary>
        /// Right-clicking a tile that is already selected leaves the selection untouched, so a
        /// multi-selection survives opening the context menu. An unselected tile is toggled into
        /// the selection with Ctrl, or replaces it otherwise. The event is never marked handled, so
        /// the context menu still opens.
        /// </summary>
        private void Tile_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button b) return;
            if (b.Tag is not TileMeta tm) return;

            if (!IsSelected(tm))
            {
                if ((Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
                    ToggleSelection(tm);
                else
                    SelectSingle(tm);
            }
        }
        /// <summary>
        /// Turns a file name into its display title by cutting everything from the normalization
        /// suffix onward. The regex match is tried first, then the first "__" anywhere in the name.
        /// A match at index 0 is ignored in both cases, so a name never shrinks to an empty string.
        /// Example: "Intro__NORM_3840x1944_60fps_200M" becomes "Intro" and "Jingle__v2" becomes
        /// "Jingle".
        /// </summary>
        private static string StripNormalizedSuffix(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return name;

            // 1) Standard suffix like: __NORM_3840x1944_60fps_200M
            var m = _normSuffixRx.Match(name);
            if (m.Success && m.Index > 0)
                return name.Substring(0, m.Index);

            // 2) Legacy suffixes that start with "__"
            int i = name.IndexOf("__", StringComparison.OrdinalIgnoreCase);
            if (i > 0)
                return name.Substring(0, i);

            return name;
        }

        /// <summary>
        /// Builds one playlist row as a Button whose Tag is its TileMeta; it does not add the
        /// button to any panel. fullPath drives the title, duration, source-clip lookup and hotkey
        /// fallback. clipId, when non-blank, evicts any earlier tile with the same id from
        /// _allTileMetas and keys the session play count. playlistIndex is zero-based and shown
        /// one-based.
        /// </summary>
        private System.Windows.Controls.Button CreatePlaylistRow(string fullPath, string sourceTabName, string clipId, int playlistIndex)
        {
            string baseName = Path.GetFileNameWithoutExtension(fullPath) ?? "Clip";
            baseName = StripNormalizedSuffix(baseName);

            var dur = GetDurationSafe(fullPath);
            var fullDuration = dur ?? TimeSpan.Zero;

            // A null duration shows "--:--" and leaves FullDuration at zero. Minutes come from
            // TotalMinutes cut to an integer, so hours fold into the minute field: 1 h 15 min 5 s
            // shows "75:05", and 59.9 s shows "00:59".
            string durStr = dur.HasValue ? $"{(int)dur.Value.TotalMinutes:00}:{dur.Value.Seconds:00}" : "--:--";

            // Button wrapper (broadcast/radio style)
            var btn = new System.Windows.Controls.Button
            {
                Width = 900,
                Height = 72,
                Margin = new Thickness(8, 4, 8, 4),
                Padding = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                FocusVisualStyle = null
            };

            // Replacing the template with a bare ContentPresenter removes the standard button
            // chrome, so hover and pressed looks come only from the card and RefreshTileVisual,
            // while the control still raises Click.
            btn.Template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button))
            {
                VisualTree = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter))
            };

            // Card container
            var card = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(8),
                Background = TileBg,
                BorderBrush = TileBorder,
                BorderThickness = new Thickness(NormalBorderThickness),
                Padding = new Thickness(0),
                SnapsToDevicePixels = true
            };

            // Row 0 holds the content columns and the fixed 5-pixel row 1 holds the progress
            // track.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });

            // Ten columns, indexed 0 to 9 in the SetColumn calls below; an Auto badge column
            // shrinks to zero width while its badge is collapsed, so the star-sized title column
            // takes the freed space.
            var contentRow = new Grid { Margin = new Thickness(10, 6, 12, 4) };
            contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });   // NOW PLAYING
            contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });   // #
            contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Title
            contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });     // IN/OUT
            contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });     // LOOP
            contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });     // F-key
            contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });     // Clip#
            contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });     // Session Plays
            contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });  // duration column
            contentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });     // CUED
            // ---- Broadcast-style ONAIR ▶ indicator (appears on click / now-playing) ----
            var onAirBadge = new System.Windows.Controls.Border
            {
                Background = PlayingBadgeBg,          // reuse green brush
                BorderBrush = PlayingBadgeBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Width = 24,
                Height = 24,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };

            onAirBadge.Child = new System.Windows.Controls.TextBlock
            {
                Text = "▶",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11.0,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(onAirBadge, 0);
            contentRow.Children.Add(onAirBadge);

            // Shows the zero-based playlistIndex one-based with at least two digits: 0 becomes
            // "01", 9 becomes "10", and 99 becomes "100".
            var idxText = new System.Windows.Controls.TextBlock
            {
                Text = (playlistIndex + 1).ToString("00"),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(184, 192, 212)),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(idxText, 1);
            contentRow.Children.Add(idxText);

            // Title = bold + larger + NOT vertically cut off
            var nameText = new System.Windows.Controls.TextBlock
            {
                Text = baseName,
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Foreground = System.Windows.Media.Brushes.White,
                TextAlignment = System.Windows.TextAlignment.Left,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 14, 0)
            };
            System.Windows.Controls.Grid.SetColumn(nameText, 2);
            contentRow.Children.Add(nameText);

            // In/Out + Loop badges (hidden by default)
            var clipBadgeText = new System.Windows.Controls.TextBlock
            {
                Text = "✂ IN/OUT",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };

            // Like the loop, hotkey, clip id and cue badges, this one starts collapsed and ignores
            // hit testing; the Refresh calls at the end decide visibility.
            var clipBadgeContainer = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(70, 52, 18)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 198, 92)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Child = clipBadgeText
            };
            System.Windows.Controls.Grid.SetColumn(clipBadgeContainer, 3);
            contentRow.Children.Add(clipBadgeContainer);

            var loopBadgeText = new System.Windows.Controls.TextBlock
            {
                Text = "↻ LOOP",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };

            var loopBadge = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 72, 105)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(95, 180, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Child = loopBadgeText
            };
            System.Windows.Controls.Grid.SetColumn(loopBadge, 4);
            contentRow.Children.Add(loopBadge);

            // Hotkey badge (F1–F12)
            var hotkeyBadgeText = new System.Windows.Controls.TextBlock
            {
                Text = "F5",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };

            // RefreshHotkeyBadge at the end runs only after meta.Hotkey has been looked up from
            // the layout.
            var hotkeyBadge = new System.Windows.Controls.Border
            {
                Background = BadgeBg,
                BorderBrush = BadgeBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Child = hotkeyBadgeText
            };
            System.Windows.Controls.Grid.SetColumn(hotkeyBadge, 5);
            contentRow.Children.Add(hotkeyBadge);

            // Per-clip playlist ID badge
            var clipIdBadgeText = new System.Windows.Controls.TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };

            // Text is left empty here; RefreshClipIdBadge runs after meta.ClipId is assigned.
            var clipIdBadge = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(120, 120, 120)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Child = clipIdBadgeText
            };
            System.Windows.Controls.Grid.SetColumn(clipIdBadge, 6);
            contentRow.Children.Add(clipIdBadge);

            // Session play-count badge (how many times clicked this session)
            var sessionPlaysText = new System.Windows.Controls.TextBlock
            {
                Text = "0",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            // Unlike the other badges this one starts visible with the count "0", and its text has
            // no explicit foreground, so it takes the inherited one.
            var sessionPlaysBadge = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(4, 0, 4, 0),
                BorderThickness = new Thickness(1),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(40, 255, 255, 255)),
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(20, 255, 255, 255)),
                Child = sessionPlaysText
            };
            sessionPlaysBadge.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(sessionPlaysBadge, 7);
            contentRow.Children.Add(sessionPlaysBadge);

            // Duration
            var durText = new System.Windows.Controls.TextBlock
            {
                Text = durStr,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            var durContainer = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 2, 2, 2),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = durText
            };
            System.Windows.Controls.Grid.SetColumn(durContainer, 8);
            contentRow.Children.Add(durContainer);

            // CUED badge
            var cueBadgeText = new System.Windows.Controls.TextBlock
            {
                Text = "→ CUED",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };

            var cueBadge = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 60, 110)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(120, 190, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Child = cueBadgeText
            };
            System.Windows.Controls.Grid.SetColumn(cueBadge, 9);
            contentRow.Children.Add(cueBadge);

            root.Children.Add(contentRow);
            System.Windows.Controls.Grid.SetRow(contentRow, 0);

            // Progress bar
            var progressTrack = new System.Windows.Controls.Border
            {
                Height = 4,
                Background = ProgressTrackBg,
                BorderBrush = ProgressTrackBorder,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(8, 0, 8, 2)
            };
            System.Windows.Controls.Grid.SetRow(progressTrack, 1);

            // The fill sits left-aligned at width 0 inside the track, so progress is shown by
            // widening it.
            var progressFill = new System.Windows.Controls.Border
            {
                Background = ProgressFillBg,
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 0
            };

            var progGrid = new System.Windows.Controls.Grid();
            progGrid.Children.Add(progressFill);
            progressTrack.Child = progGrid;

            root.Children.Add(progressTrack);

            card.Child = root;
            // ---- Card + cue glow wrapper (broadcast style) ----
            var btnGrid = new System.Windows.Controls.Grid();

            // Outer glow (blue) for cued state
            var cueGlowBorder = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0, 120, 190, 255)), // starts transparent
                Margin = new Thickness(-2), // slight outside bleed
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 22,
                    ShadowDepth = 0,
                    Opacity = 0,
                    Color = System.Windows.Media.Color.FromRgb(120, 190, 255)
                }
            };

            // Grid children added later draw on top, so the glow sits behind the card and its -2
            // margin lets it extend past the card edge; both its brush alpha and its shadow
            // opacity start at 0, so it is invisible until changed.
            btnGrid.Children.Add(cueGlowBorder);
            btnGrid.Children.Add(card);

            // Missing overlays must be INSIDE the same Grid and ON TOP
            var dimMissing = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(140, 0, 0, 0)),
                CornerRadius = new CornerRadius(8),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };

            var glassMissing = new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/overlays/broken_glass.png")),
                Stretch = System.Windows.Media.Stretch.UniformToFill,
                Opacity = 0.35,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };

            // Added last so the dim layer and broken-glass image cover the card; being
            // non-hit-testable, they let clicks on a missing tile still reach the button.
            btnGrid.Children.Add(dimMissing);
            btnGrid.Children.Add(glassMissing);

            // Apply a source item if we can match it (for clip id / dur)
            var sourceClip = TryFindClipItemForTile(fullPath, sourceTabName);

            // Meta
            var meta = new TileMeta(fullPath, sourceTabName, card, onAirBadge, progressTrack, progressFill)
            {
                FullDuration = fullDuration,
                DurationBadge = durContainer,
                DurationText = durText,
                ClipBadge = clipBadgeContainer,
                ClipBadgeText = clipBadgeText,
                CueBadge = cueBadge,
                CueBadgeText = cueBadgeText,
                CueGlowBorder = cueGlowBorder,
                TitleText = nameText,
                MissingOverlayImage = glassMissing,
                MissingDimOverlay = dimMissing,
                ClipIdBadge = clipIdBadge,
                ClipIdBadgeText = clipIdBadgeText,
                HotkeyBadge = hotkeyBadge,
                HotkeyBadgeText = hotkeyBadgeText,

                SessionPlaysBadge = sessionPlaysBadge,
                SessionPlaysBadgeText = sessionPlaysText,

                LoopBadge = loopBadge,
                LoopClip = sourceClip?.LoopClip ?? false,
                SourceClipItem = sourceClip,
                GainDb = sourceClip?.GainDb ?? 0
            };

            // Tag carries the meta so the preview handlers and Tile_Click can recover it from the
            // sender.
            btn.Tag = meta;

            // Stable user id (persisted)
            if (!string.IsNullOrWhiteSpace(clipId))
            {
                // Remove any older meta that already owns this ClipId (prevents badge collisions)
                foreach (var old in _allTileMetas.Where(m => string.Equals(m.ClipId, clipId, StringComparison.OrdinalIgnoreCase)).ToList())
                    _allTileMetas.Remove(old);
            }

            // After the removal above, this meta is the only entry in _allTileMetas with its
            // non-blank ClipId, so two tiles never show the same id badge.
            _allTileMetas.Add(meta);

            // Play counts are keyed by ClipId in _sessionPlayCounts, so a tile without an id
            // always starts at 0 and a rebuilt tile with the same id picks up its earlier count.
            meta.ClipId = clipId;
            // Restore per-clip session play count (persists across tab switches/rebuilds)
            meta.SessionPlayCount = (!string.IsNullOrWhiteSpace(meta.ClipId) && _sessionPlayCounts.TryGetValue(meta.ClipId, out var playCount)) ? playCount : 0;
            // Store host button so highlight logic works even when tile isn't realized yet
            meta.HostButton = btn;
            btn.Content = btnGrid;

            // Lookup hotkey from layout by clipId
            try
            {
                // The layout lookup runs only for tiles with a ClipId; matching is
                // case-insensitive on both the tab name and the id.
                if (!string.IsNullOrWhiteSpace(meta.ClipId))
                {
                    var layoutTab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, sourceTabName, StringComparison.OrdinalIgnoreCase));
                    if (layoutTab?.Clips != null)
                    {
                        var layoutClip = layoutTab.Clips.FirstOrDefault(c =>
                            string.Equals(c.ClipId, meta.ClipId, StringComparison.OrdinalIgnoreCase));
                        // If no clip matches the ClipId, fall back to matching by the *file path*
                        if (layoutClip == null)
                        {
                            // The fallback compares canonical relative paths; a blank canonical
                            // path never matches, so it cannot pick an arbitrary clip.
                            var cp = CanonRel(meta.FilePath);
                            layoutClip = layoutTab.Clips.FirstOrDefault(c =>
                                !string.IsNullOrWhiteSpace(cp) &&
                                string.Equals(CanonRel(c.Path), cp, StringComparison.OrdinalIgnoreCase));
                        }

                        // A matched clip without a hotkey sets Hotkey to null. Any exception in
                        // this block is swallowed, so a bad layout entry cannot stop the row from
                        // being built.
                        meta.Hotkey = layoutClip?.Hotkey;
                    }
                }
            }
            catch { /* Silently ignore lookup errors */ }

            // Register hotkey
            if (TryParseFKey(meta.Hotkey, out var fkey))
            {
                // Indexer assignment overwrites, so if two tiles carry the same F-key, the one
                // built last owns it.
                _hotkeyMap[fkey] = meta;
            }

            btn.Loaded += (_, __) =>
            {
            };

            // The preview handlers run before Click, so the Ctrl+click selection path in
            // Tile_PreviewMouseLeftButtonDown can keep Tile_Click from running.
            btn.Click += Tile_Click;
            btn.PreviewMouseLeftButtonDown += Tile_PreviewMouseLeftButtonDown;
            btn.PreviewMouseRightButtonDown += Tile_PreviewMouseRightButtonDown;

            btn.MouseEnter += (_, __) =>
            {
                // Show pointing hand cursor when hovering over clip
                btn.Cursor = System.Windows.Input.Cursors.Hand;
                // The tile held in _currentPlayingMeta is not refreshed on hover, so the pointer
                // moving over it leaves its playing look unchanged.
                if (!ReferenceEquals(_currentPlayingMeta, meta))
                    RefreshTileVisual(meta);
            };

            btn.MouseLeave += (_, __) =>
            {
                // Reset to default cursor when leaving clip
                btn.Cursor = System.Windows.Input.Cursors.Arrow;
                if (!ReferenceEquals(_currentPlayingMeta, meta))
                    RefreshTileVisual(meta);
            };

            // Each row gets its own context menu, built from this meta.
            btn.ContextMenu = BuildTileContextMenu(meta);

            // Refresh badges after all properties are set
            RefreshClipBadge(meta);

            // Ensure duration is populated/displayed
            RefreshClipDuration(meta);

            // These refreshes come last so each sees the finished meta, including ClipId,
            // SessionPlayCount, LoopClip and Hotkey set above.
            RefreshCueBadge(meta);
            RefreshClipIdBadge(meta);
            RefreshSessionPlayBadge(meta);
            RefreshHotkeyBadge(meta);
            RefreshLoopBadge(meta);

            // The button is returned without a parent, with its meta already registered in
            // _allTileMetas.
            return btn;
        }
    }
}
