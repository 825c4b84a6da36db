/*
 * Decides what plays after the program clip ends, performs a faded stop, and runs the global tile
 * search, along with tile deletion, submenu theming and SFX bookkeeping. When playback ends,
 * AdvanceAfterPlaybackEnded checks the armed cue first, then a looping clip, then resuming a
 * playlist after an inserted clip, and finally the next playlist entry. _stopRequested,
 * _playlistActive, _playlistInsertActive and _playlistResumeIndex are read and written across
 * these methods, so the order in which they are set matters. The search index is built from the
 * Button tiles currently in the tab panels, so it reflects only loaded tiles and is rebuilt after
 * deletions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BroadcastPlayout;
using Microsoft.Win32;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SharpVectors.Converters;

namespace BroadcastPlayout
{
    public partial class MainWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Picks and starts whatever follows the clip that just ended, in this priority: armed cue,
        /// loop of the finished clip, playlist resume after an insert, then the next playlist
        /// entry. If none applies, nothing more plays.
        /// </summary>
        private void AdvanceAfterPlaybackEnded()
        {
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke queues the call and returns at once, so the method runs again later
                // on the UI thread and this off-thread call does nothing further.
                Dispatcher.BeginInvoke(new Action(AdvanceAfterPlaybackEnded));
                return;
            }

            // Any nested call made while this one is still running on the UI thread returns at
            // once. The flag is cleared in the finally block, so it cannot stay set after an early
            // return.
            if (_handlingPlaybackStopped)
                return;

            _handlingPlaybackStopped = true;

            try
            {
                // The finished clip is captured before StopPlayback runs, so the loop check and
                // the replay below both use the clip that just ended.
                var finished = _currentPlayingMeta;

                TileMeta? next = null;

                // prefer CUE if armed
                if (_cueModeEnabled && !_stopRequested && _cuedMeta != null && _cuedMeta.HostButton != null)
                {
                    // A cue counts only if it has a non-blank FilePath and a file exists at the
                    // resolved path. Otherwise next stays null and the loop or playlist rules
                    // apply instead.
                    var cuedPath = GetPlaybackPath(_cuedMeta);
                    if (!string.IsNullOrWhiteSpace(_cuedMeta.FilePath) && File.Exists(cuedPath))
                        next = _cuedMeta;
                }

                // LOOP: finished clip restarts itself
                bool wantsLoop =
                    !_stopRequested &&
                    finished != null &&
                    finished.LoopClip &&
                    finished.HostButton != null &&
                    !string.IsNullOrWhiteSpace(GetPlaybackPath(finished)) &&
                    File.Exists(GetPlaybackPath(finished));


                // If playback ended naturally (not user stop), ensure stop pressed logic already happened.
                _stopRequested = true;
                // _stopRequested is raised only around this internal stop and lowered again before
                // any PlayFile call below, so those calls run with it cleared.
                StopPlayback(internalStop: true);
                _stopRequested = false;

                // A valid cue wins over looping: wantsLoop is only acted on when no cue was taken.
                if (next != null)
                {
                    // IMPORTANT: If this clip came from a playlist tab, do NOT clear playlist state.
                    // Instead, insert this one clip and remember where we should resume.
                    if (!_playlistActive)
                    {
                        // The source tab is matched by name, ignoring case. If no tab matches,
                        // fromPlaylistTab is false and the cue plays as a single clip.
                        var srcTab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, next.SourceTabName, StringComparison.OrdinalIgnoreCase));
                        var fromPlaylistTab = srcTab?.IsPlaylist == true;

                        // Only auto-start playlist if the cued clip actually belongs to a playlist tab.
                        if (fromPlaylistTab)
                        {
                            // If the file is not found in the playlist, the index falls back to 0,
                            // so the playlist starts from its first entry.
                            int start = FindPlaylistIndexForFile(next.SourceTabName, next.FilePath);
                            if (start < 0) start = 0;

                            // consume the cue so we don't retrigger weirdly
                            SetCuedTile(null);

                            StartPlaylistAt(next.SourceTabName, start);
                            return;
                        }
                    }
                    // If we ARE currently in playlist mode, do NOT StopPlaylist().
                    // Mark insert-mode and record the next playlist item index to resume after insert finishes.
                    if (_playlistActive && !string.IsNullOrWhiteSpace(_playlistTabName))
                    {
                        // Example: the playlist is on index 3. A cued clip from outside the
                        // playlist gives resume = 4. If the cued clip is entry 7 of the same
                        // playlist, resume = 8, so that entry is not played twice.
                        _playlistInsertActive = true;

                        // Default: resume at next index after current
                        int resume = _playlistIndex + 1;

                        // If cued clip is also part of playlist tab, resume after that entry instead
                        int cuedPlIndex = GetPlaylistIndexForFullPath(_playlistTabName, next.FilePath);
                        if (cuedPlIndex >= 0)
                            resume = cuedPlIndex + 1;

                        _playlistResumeIndex = resume;
                    }
                    // consume the cue so it doesn't retrigger
                    SetCuedTile(null);

                    // Make the cued clip actually play next
                    PlayFile(GetPlaybackPath(next), next.HostButton!);
                    return;
                }

                // Replays the finished clip on its own tile. This is reached only when no cue was
                // taken and the clip still has an existing file.
                if (wantsLoop && finished != null)
                {
                    PlayFile(GetPlaybackPath(finished), finished.HostButton!);
                    return;
                }

                // The clip that just ended was an insert. Playback returns to the saved resume
                // index, or to the entry after the current one when no index was recorded (-1).
                // The index is reset so it is used only once.
                if (_playlistActive && _playlistInsertActive && !string.IsNullOrWhiteSpace(_playlistTabName))
                {
                    _playlistInsertActive = false;

                    int resume = (_playlistResumeIndex >= 0) ? _playlistResumeIndex : (_playlistIndex + 1);
                    _playlistResumeIndex = -1;

                    StartPlaylistAt(_playlistTabName, resume);
                    return;
                }

                if (_playlistActive)
                {
                    PlayNextInPlaylist();
                }
            }
            finally
            {
                // Cleared in finally so that neither the early returns above nor an exception
                // leave the flag set, which would block every later advance.
                _handlingPlaybackStopped = false;
            }
        }


        /// <summary>
        /// Returns a NormalizedPath property value, read by reflection if TileMeta has one, but
        /// only when it names an existing file. Otherwise it returns the raw FilePath without
        /// checking it, and "" for a null meta or a blank path. Reflection errors are swallowed, so
        /// the FilePath fallback still applies.
        /// </summary>
        private string GetPlaybackPath(TileMeta meta)
        {
            if (meta == null) return "";

            // If NormalizedPath exists, prefer it (but don't require it)
            try
            {
                var prop = typeof(TileMeta).GetProperty("NormalizedPath");
                if (prop != null)
                {
                    var pv = prop.GetValue(meta) as string;
                    if (!string.IsNullOrWhiteSpace(pv))
                    {
                        if (File.Exists(pv))
                            return pv; // only accept if file exists
                    }
                }
            }
            catch
            {
                // ignore
            }

            var p = meta.FilePath ?? "";
            if (string.IsNullOrWhiteSpace(p))
                return "";

            // Don't validate here – missing file should flow into PlayFile()
            return p;
        }


        /// <summary>
        /// Shows the badge only when the ShowClipIds setting is on and ClipId is non-blank; the
        /// text is trimmed and uppercased, e.g. " ab12 " becomes "AB12". Returns without effect if
        /// the badge elements were never created.
        /// </summary>
        private void RefreshClipIdBadge(TileMeta meta)
        {
            if (meta?.ClipIdBadge == null || meta.ClipIdBadgeText == null) return;

            var show =
                _settings.ShowClipIds &&
                !string.IsNullOrWhiteSpace(meta.ClipId);

            meta.ClipIdBadge.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            meta.ClipIdBadgeText.Text = show ? meta.ClipId!.Trim().ToUpperInvariant() : "";
        }


        // ---------------------------
        // Path resolution
        // ---------------------------
        private bool TryResolveTileAudioPath(TileMeta meta, out string fullPath)
        {
            // fullPath is reset first, but it can still hold a path to a missing file when false
            // is returned from the rooted or combined branches.
            fullPath = "";
            if (meta == null) return false;

            var p = meta.FilePath ?? "";
            if (string.IsNullOrWhiteSpace(p)) return false;

            // Absolute path (legacy layouts sometimes stored full path)
            if (Path.IsPathRooted(p))
            {
                fullPath = p;
                return File.Exists(fullPath);
            }

            // Relative path (preferred) -> combine with _audioRootPath
            if (string.IsNullOrWhiteSpace(_audioRootPath))
                return false;

            // Forward slashes are turned into the platform separator before combining, e.g.
            // FilePath "jingles/intro.wav" under the root becomes root + "\jingles\intro.wav" on
            // Windows.
            fullPath = Path.Combine(_audioRootPath, p.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(fullPath);
        }

        private SharpVectors.Converters.SvgViewbox CreateSvgIcon(
            string fileName,
            double size = 14,
            double opacity = 0.9,
            Thickness? margin = null
        )
        {
            // The icon is square, size by size. The default margin is 4 on the right only, which
            // spaces it from content placed after it.
            var icon = new SvgViewbox
            {
                Width = size,
                Height = size,
                Opacity = opacity,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = margin ?? new Thickness(0, 0, 4, 0)
            };

            // Loads the SVG from the application's own resources through a pack URI under
            // Assets/Icons/SVG.
            icon.Source = new Uri(
                $"pack://application:,,,/Assets/Icons/SVG/{fileName}",
                UriKind.Absolute
            );

            return icon;
        }

        /// <summary>
        /// Fades the engine master volume down, then stops the program handle, ends any playlist
        /// and runs AdvanceAfterPlaybackEnded. Because _stopRequested is still true during that
        /// call, its cue and loop branches are skipped. The _isFadingOut guard makes repeat calls
        /// during a fade do nothing.
        /// </summary>
        private async void FadeOutAndStopNow_Engine()
        {
            if (_isFadingOut) return;
            _isFadingOut = true;

            try
            {
                if (_engine == null || _programHandle == null)
                    return;

                _stopRequested = true;

                var (fadeMs, fadeSteps) = GetTileStopFade();

                // Example: 600 ms over 20 steps gives 30 ms per step. The Math.Max guards avoid
                // division by zero and keep the delay at least 1 ms. When fadeMs or fadeSteps is
                // 0, the loop is skipped and the stop happens at once.
                int stepDelay = Math.Max(1, fadeMs / Math.Max(1, fadeSteps));

                if (fadeMs > 0 && fadeSteps > 0)
                {
                    float startVol = _engine.MasterVolume;

                    for (int i = 0; i < fadeSteps; i++)
                    {
                        // The volume is the start volume times the square of the remaining
                        // fraction. With 4 steps this gives 0.5625, 0.25, 0.0625 and then 0 times
                        // the start volume, so the last step is silent.
                        float t = (i + 1) / (float)fadeSteps;

                        // Exponential curve (ease-out)
                        float curve = 1f - t;
                        curve = curve * curve;

                        _engine.MasterVolume = startVol * curve;

                        await Task.Delay(stepDelay);
                    }
                }

                _programHandle.Stop();
                _programHandle = null;

                if (_playlistActive)
                    StopPlaylist(stopAudioAlso: false);

                AdvanceAfterPlaybackEnded();
            }
            catch
            {
                // If the fade fails partway, the stop, playlist end and advance are still
                // attempted, and any error from them is swallowed as well.
                try
                {
                    _programHandle?.Stop();
                    _programHandle = null;
                    if (_playlistActive) StopPlaylist(stopAudioAlso: false);
                    AdvanceAfterPlaybackEnded();
                }
                catch { }
            }
            finally
            {
                // The master volume is restored to full after every fade, including one that ended
                // at 0, so later playback is not left silent.
                try { if (_engine != null) _engine.MasterVolume = 1f; } catch { }
                _stopRequested = false;
                _isFadingOut = false;
            }
        }


        /// <summary>
        /// With the index null, the next search keystroke rebuilds it from the tab panels.
        /// </summary>
        private void InvalidateSearchIndex()
        {
            _searchIndex = null;
            _searchHits?.Clear();
        }

        /// <summary>
        /// Removes the selected tiles that belong to the active tab, both from its panel and from
        /// the saved layout, then clears the selection, marks the layout dirty and rebuilds the
        /// search index. The library tab cannot be edited this way, and a tile with a blank source
        /// tab counts as a library tile.
        /// </summary>
        private void DeleteSelectedTilesFromActiveTab()
        {
            string tabName = GetSelectedTabName() ?? _activeTabName ?? LibraryTabName;
            if (string.Equals(tabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return; // not allowed

            var toRemove = _selectedTiles
                .Where(m => string.Equals(m.SourceTabName ?? LibraryTabName, tabName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (toRemove.Count == 0)
                return;

            // Remove UI from that tab panel
            if (_tabs.TryGetValue(tabName, out var rt) && rt?.Panel != null)
            {
                // Buttons are gathered into a separate list first, because removing them from
                // Children during the foreach would change the collection being enumerated.
                var toRemoveButtons = new List<UIElement>();
                foreach (var child in rt.Panel.Children)
                {
                    if (child is Button b && b.Tag is TileMeta meta && toRemove.Contains(meta))
                        toRemoveButtons.Add(b);
                }

                foreach (var ui in toRemoveButtons)
                    rt.Panel.Children.Remove(ui);
            }

            // Remove from tab layout clips (so it won’t reappear)
            var layoutTab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));

            if (layoutTab?.Clips != null)
            {
                // Blank relative paths are dropped and duplicates are removed, ignoring case,
                // before the layout clips are compared against them.
                var relsToDelete = toRemove
                    .Select(m => MakeRelative(m.FilePath))       // normalize to RootPath-relative
                    .Where(r => !string.IsNullOrWhiteSpace(r))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Remove by stored clip Path (which might be relative or absolute-but-normalized)
                // We remove if the stored clip path normalizes to any of the relsToDelete.
                layoutTab.Clips.RemoveAll(c => relsToDelete.Any(r =>
                    string.Equals(CanonRel(r), CanonRel(c.Path), StringComparison.OrdinalIgnoreCase)));
            }

            // Clear selection
            ClearSelection(true);

            // Save + refresh indexes
            MarkLayoutDirty();
            BuildSearchIndex();
        }

        /// <summary>
        /// Clears every tab panel and loads up to 60 pending tiles into each one. Tabs with no
        /// pending files stay empty. BuildSearchIndex reads panel children, so afterwards it sees
        /// only these first batches.
        /// </summary>
        private void ResetAllTabsUiAndLoadFirstBatch()
        {
            foreach (var rt in _tabs.Values)
            {
                rt.Panel.Children.Clear();
                rt.LoadedCount = 0;

                if (rt.PendingFiles != null && rt.PendingFiles.Count > 0)
                    LoadMoreTilesForTab(rt, batchSize: 60);
            }
        }

        /// <summary>
        /// Builds a white ContextMenu style with rounded corners and applies it, with the parent's
        /// MenuItem and Separator styles, to each MenuItem that has children. It recurses into
        /// those children, and each deeper level reads the styles copied into its parent item's
        /// resources.
        /// </summary>
        private void ApplyLightThemeToSubmenus(ItemsControl parent)
        {
            if (parent == null)
                return;

            Style? menuItemStyle = null;
            Style? separatorStyle = null;

            if (parent is ContextMenu cm)
            {
                menuItemStyle = cm.Resources[typeof(MenuItem)] as Style;
                separatorStyle = cm.Resources[typeof(Separator)] as Style;
            }
            else
            {
                menuItemStyle = parent.Resources[typeof(MenuItem)] as Style;
                separatorStyle = parent.Resources[typeof(Separator)] as Style;
            }
            // The ControlTemplate's visual tree is a single Border holding the items panel.
            var template = new ControlTemplate(typeof(ContextMenu));
            var border = new FrameworkElementFactory(typeof(Border));

            border.SetValue(Border.BackgroundProperty, Brushes.White);
            border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(210, 210, 210)));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.PaddingProperty, new Thickness(4));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            var items = new FrameworkElementFactory(typeof(StackPanel));
            // IsItemsHost makes this StackPanel the panel that holds the menu's items; without it
            // the template would show none.
            items.SetValue(Panel.IsItemsHostProperty, true);
            border.AppendChild(items);

            template.VisualTree = border;

            var whiteCtxStyle = new Style(typeof(ContextMenu));
            whiteCtxStyle.Setters.Add(new Setter(Control.TemplateProperty, template));
            whiteCtxStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            whiteCtxStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));

            foreach (var item in parent.Items)
            {
                if (item is not MenuItem mi)
                    continue;

                var hasSub = mi.HasItems;

                if (hasSub)
                {
                    mi.Background = Brushes.White;
                    mi.Foreground = Brushes.Black;

                    if (menuItemStyle != null) mi.Resources[typeof(MenuItem)] = menuItemStyle;
                    if (separatorStyle != null) mi.Resources[typeof(Separator)] = separatorStyle;

                    // Stored under the ContextMenu type key, it acts as the implicit style for
                    // that type within this item's resource scope.
                    mi.Resources[typeof(ContextMenu)] = whiteCtxStyle;
                }

                // CRITICAL: recurse regardless of Background, because submenu children often have null Background
                if (mi.Items.Count > 0)
                    ApplyLightThemeToSubmenus(mi);
            }
        }

        /// <summary>
        /// Resets the cue's playlist context, then sets it only when the tile comes from a
        /// non-library playlist tab. A file not found in that playlist falls back to index 0.
        /// </summary>
        private void UpdateCuedPlaylistContext(TileMeta? meta)
        {
            _cuedStartsPlaylist = false;
            _cuedPlaylistTabName = null;
            _cuedPlaylistIndex = -1;

            if (meta == null)
                return;

            if (string.IsNullOrWhiteSpace(meta.SourceTabName))
                return;

            if (string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return;

            var tab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, meta.SourceTabName, StringComparison.OrdinalIgnoreCase));

            if (tab?.IsPlaylist != true)
                return;

            int idx = FindPlaylistIndexForFile(meta.SourceTabName, meta.FilePath);
            if (idx < 0) idx = 0;

            _cuedStartsPlaylist = true;
            _cuedPlaylistTabName = meta.SourceTabName;
            _cuedPlaylistIndex = idx;
        }

        /// <summary>
        /// Switches to the tile's tab, using the library tab when the source tab is blank, then
        /// scrolls the tile into view and pulses its glow.
        /// </summary>
        private void RevealTileFromSearch(TileMeta meta)
        {
            if (meta == null)
                return;

            var tabName = string.IsNullOrWhiteSpace(meta.SourceTabName)
                ? LibraryTabName
                : meta.SourceTabName;

            // Switch to the target tab
            SelectTabByName(tabName);

            // The scroll and focus are queued at Background priority so they run after the layout
            // and render work queued by the tab switch.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Scroll into view and optionally focus
                if (meta.HostButton != null)
                {
                    meta.HostButton.BringIntoView();
                    meta.HostButton.Focus(); // this does NOT play audio
                }
                else if (meta.Card != null)
                {
                    meta.Card.BringIntoView();
                }

                // Pulse glow once
                PulseRevealGlow(meta);

            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Over 4 s, the glow opacity moves between 1.0 and 0.35, ends back at 1.0 by 2.2 s, and
        /// holds there. With FillBehavior.Stop the animated value is removed at the end, and the
        /// Completed handler sets the base opacity and restores either the SFX glow or the
        /// cue-badge look.
        /// </summary>
        private void PulseRevealGlow(TileMeta meta)
        {
            if (meta?.CueGlowBorder == null)
                return;

            var glow = meta.CueGlowBorder;

            // Yellow visible pulse
            glow.BorderBrush = CueGlowVisibleBrush;
            glow.Effect = CueGlowVisibleEffect;

            glow.Visibility = Visibility.Visible;

            var anim = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromMilliseconds(4000),
                FillBehavior = FillBehavior.Stop
            };

            // Build pulses: bright, dim, bright, dim, bright, dim, bright
            anim.KeyFrames.Clear();
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.35, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(400))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(800))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.35, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1200))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1600))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.35, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2000))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2200))));

            anim.Completed += (_, __) =>
            {
                glow.Opacity = 1.0;



                if (meta.SfxGlowActive)
                    ApplySfxGlow(meta);
                else
                    RefreshCueBadge(meta);
            };

            glow.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        /// <summary>
        /// Collects every Button whose Tag is a TileMeta across all tab panels. Pending tiles not
        /// yet added to a panel are not searchable until a later rebuild.
        /// </summary>
        private void BuildSearchIndex()
        {
            _searchIndex = new List<TileMeta>();

            foreach (var rt in _tabs.Values)
            {
                if (rt?.Panel == null) continue;

                foreach (var child in rt.Panel.Children)
                {
                    if (child is not Button b) continue;
                    if (b.Tag is not TileMeta meta) continue;

                    _searchIndex.Add(meta);
                }
            }

            GlobalSearchResults.ItemsSource = _searchHits;

        }

        /// <summary>
        /// The query is trimmed and matched as a case-insensitive substring of alias plus file name
        /// without extension, joined by a space. For example, "o i" matches alias "Promo" with file
        /// "intro". The list stops at 50 hits, the popup opens only when there are hits, and the
        /// first hit is selected.
        /// </summary>
        private void GlobalSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_searchIndex == null || _searchIndex.Count == 0)
                BuildSearchIndex();

            if (GlobalSearchResults.ItemsSource == null)
                GlobalSearchResults.ItemsSource = _searchHits;

            var q = (GlobalSearchBox.Text ?? "").Trim();
            _searchHits.Clear();

            if (string.IsNullOrWhiteSpace(q))
            {
                GlobalSearchPopup.IsOpen = false;
                return;
            }

            foreach (var meta in _searchIndex)
            {
                if (meta == null) continue;

                var alias = (meta.Alias ?? "").Trim();
                var file = Path.GetFileNameWithoutExtension(meta.FilePath) ?? "";
                // The alias is shown when present; otherwise the file name is shown.
                var display = !string.IsNullOrWhiteSpace(alias) ? alias : file;

                var tab = string.IsNullOrWhiteSpace(meta.SourceTabName) ? LibraryTabName : meta.SourceTabName;

                var hay = $"{alias} {file}".Trim();

                if (hay.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    _searchHits.Add(new SearchHit
                    {
                        Meta = meta,
                        Display = display,
                        Tab = tab
                    });

                    if (_searchHits.Count >= 50)
                        break;
                }
            }

            GlobalSearchPopup.IsOpen = _searchHits.Count > 0;

            if (_searchHits.Count > 0)
                GlobalSearchResults.SelectedIndex = 0;
        }

        /// <summary>
        /// The hit is read before the text reset below, because that reset runs TextChanged, which
        /// clears the hit list and closes the popup. Clearing keyboard focus moves it off the
        /// search controls, which OnPreviewKeyDown checks before handling Escape.
        /// </summary>
        private void ActivateSelectedSearchHit()
        {
            if (GlobalSearchResults.SelectedItem is not SearchHit hit)
                return;

            GlobalSearchPopup.IsOpen = false;
            GlobalSearchBox.Text = "";
            Keyboard.ClearFocus();

            RevealTileFromSearch(hit.Meta);
        }


        private void GlobalSearchResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ActivateSelectedSearchHit();
        }
        private void GlobalSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && GlobalSearchPopup.IsOpen && GlobalSearchResults.Items.Count > 0)
            {
                GlobalSearchResults.Focus();
                // Keeps the current selection, or selects the first hit when nothing is selected
                // (-1).
                GlobalSearchResults.SelectedIndex = Math.Max(0, GlobalSearchResults.SelectedIndex);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter && GlobalSearchPopup.IsOpen)
            {
                ActivateSelectedSearchHit();
                e.Handled = true;
                return;
            }
        }


        private void GlobalSearchResults_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ActivateSelectedSearchHit();
                e.Handled = true;
                return;
            }
        }


        /// <summary>
        /// As the window's Preview override, this sees Escape during tunnelling, before the focused
        /// control does. Each step marks the key handled and stops, so one press does only one of
        /// the three actions.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // ESC = panic stop / close overlay (but NOT while typing in search)
            if (e.Key != Key.Escape)
                return;

            // If user is typing in global search, don't trigger panic stop
            if (Keyboard.FocusedElement == GlobalSearchBox || Keyboard.FocusedElement == GlobalSearchResults)
                return;

            // 1) Close search overlay first (if open)
            if (GlobalSearchPopup != null && GlobalSearchPopup.IsOpen)
            {
                GlobalSearchBox.Text = "";
                GlobalSearchPopup.IsOpen = false;
                e.Handled = true;
                return;
            }

            // 2) Clear selection (if any)
            if (_selectedTiles != null && _selectedTiles.Count > 0)
            {
                ClearSelection(true);
                e.Handled = true;
                return;
            }

            // 3) Otherwise = panic stop
            PanicStopAll();
            e.Handled = true;
        }


        /// <summary>
        /// Playlist state is cleared here directly, so the advance after the stop finds no playlist
        /// or insert to resume.
        /// </summary>
        private void PanicStopAll()
        {
            // Stop SFX immediately (fast)
            StopAllSfx();

            // Stop program immediately
            if (_programHandle != null)
            {
                _stopRequested = true;
                FadeOutAndStopNow();
                _playlistActive = false;
                _playlistInsertActive = false;
                _playlistResumeIndex = -1;
            }
            else
            {
                StopPlayback();
            }
        }


        private void StopAllSfx()
        {
            // Iterates over a copy of the list so it can change during the loop. A failing Stop is
            // ignored so the remaining effects are still stopped. Entries are not removed from the
            // list here.
            foreach (var sfx in _activeSfx.ToList())
            {
                try
                {
                    sfx.Output.Stop();
                }
                catch { }
            }
        }

        /// <summary>
        /// Hides the progress bar on every tile of an SFX tab and shows it on other tabs; the
        /// library tab is left untouched.
        /// </summary>
        private void ApplySfxVisualsToTabTiles(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName)) return;
            if (!_tabs.TryGetValue(tabName, out var rt)) return;

            // Library should remain normal; playback visuals only for real tabs.
            if (rt.IsLibrary) return;

            var sfxOnThisTab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase))?.IsSfxTab == true;

            foreach (var child in rt.Panel.Children)
            {
                if (child is not Button b) continue;
                if (b.Tag is not TileMeta m) continue;

                if (m.ProgressTrack != null)
                    m.ProgressTrack.Visibility = sfxOnThisTab ? Visibility.Collapsed : Visibility.Visible;

                if (m.ProgressFill != null)
                    m.ProgressFill.Visibility = sfxOnThisTab ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void ApplySfxGlow(TileMeta meta)
        {
            if (meta?.CueGlowBorder == null) return;

            // Highest priority: show yellow border glow
            meta.CueGlowBorder.BorderBrush = CueGlowVisibleBrush;
            meta.CueGlowBorder.Effect = CueGlowVisibleEffect;
        }

        private void ClearSfxGlow(TileMeta meta)
        {
            if (meta == null) return;

            RefreshCueBadge(meta);
        }



        /// <summary>
        /// When the active count has reached MaxSimultaneousSfx, the first entry (the earliest
        /// added) is removed under the lock and stopped outside it. Example: a limit of 8 with 8
        /// active leaves 7, making room for one more. Only one entry is evicted per call.
        /// </summary>
        private void EnforceSfxLimit()
        {
            SfxPlayback? oldest = null;

            lock (_sfxLock)
            {
                if (_activeSfx.Count < MaxSimultaneousSfx)
                    return;

                oldest = _activeSfx[0];
                _activeSfx.RemoveAt(0);
            }

            try
            {
                oldest.Output.Stop();
                // We do NOT dispose synchronously here, finished handler will clean it up
            }
            catch { }
        }

        private bool IsSfxTabName(string? tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName)) return false;

            // Tab names match ignoring case. A missing layout, tab list or tab returns false.
            var tab = _layout?.Tabs?.FirstOrDefault(x =>
                string.Equals(x.Name, tabName, StringComparison.OrdinalIgnoreCase));

            return tab != null && tab.IsSfxTab;
        }




    }
}
