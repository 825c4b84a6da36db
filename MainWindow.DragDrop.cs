/*
 * Builds the gain and rename entries of a tile's context menu, keeps the File menu's recent-shows
 * block, and reorders tiles by dragging them within one panel. A drag passes through three
 * handlers that share the _dragButton, _dragMeta, _dragPanel and _dragStart fields. Mouse-down
 * records them, mouse-move starts the drag once the system threshold is passed, and drop moves the
 * button and persists the panel's order. Library tiles are left out of the gain and rename menus
 * and of every drag handler after mouse-down. The rest drives per-frame playhead progress,
 * status-bar flashing, the window title, tab headers and settings saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BroadcastPlayout
{
    public partial class MainWindow
    {
        /// <summary>
        /// Adds a "Gain Trim" submenu that acts on every tile in targets. The header shows the
        /// shared gain or "(Mixed)", and meta is used only for the Library check and the
        /// single-tile header.
        /// </summary>
        private void AddGainMenuItemsToContextMenu(
    ContextMenu cm,
    TileMeta meta,
    List<TileMeta> targets)
        {
            // No gain editing for Library tab clips
            if (string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return;

            cm.Items.Add(new Separator());
            // Walks the clamped gains to find whether all targets agree within 0.0001 dB. For
            // example, -3 and -3 give a header of "-3 dB", while -3 and 0 set mixed and stop the
            // scan early.
            double? first = null;
            bool mixed = false;
            foreach (var t in targets)
            {
                double db = ClampGainDb(t.GainDb);
                if (first == null) first = db;
                else if (Math.Abs(first.Value - db) > 0.0001) { mixed = true; break; }
            }
            string gainHeader;
            if (targets.Count > 1 && mixed)
                gainHeader = "Gain Trim (Mixed)";
            else if (targets.Count > 1)
                gainHeader = $"Gain Trim ({first!.Value:0.##} dB)";
            else
                gainHeader = $"Gain Trim ({ClampGainDb(meta.GainDb):0.##} dB)";
            var gainRoot = new MenuItem { Header = gainHeader };
            // The dialog edits one tile only, so with a multi-selection the item is shown but
            // disabled.
            var adjust = new MenuItem
            {
                Header = targets.Count == 1 ? "Adjust Gain..." : "Adjust Gain... (single tile only)",
                IsEnabled = (targets.Count == 1)
            };
            adjust.Click += (_, __) =>
            {
                // Re-checked at click time because the lambda captures the same list that the
                // enabled state was computed from.
                if (targets.Count != 1) return;
                OpenClipGainWindow(targets[0]);
            };
            gainRoot.Items.Add(adjust);
            gainRoot.Items.Add(new Separator());
            // Quick steps
            gainRoot.Items.Add(MakeGainStepItem(targets, "-1 dB", -1.0));
            gainRoot.Items.Add(MakeGainStepItem(targets, "+1 dB", +1.0));
            gainRoot.Items.Add(new Separator());
            gainRoot.Items.Add(MakeGainStepItem(targets, "-0.5 dB", -0.5));
            gainRoot.Items.Add(MakeGainStepItem(targets, "+0.5 dB", +0.5));
            gainRoot.Items.Add(new Separator());
            var reset = new MenuItem { Header = "Reset (0 dB)" };
            reset.Click += (_, __) =>
            {
                foreach (var t in targets)
                    SetTileGainDb(t, 0.0);
            };
            gainRoot.Items.Add(reset);
            cm.Items.Add(gainRoot);
        }

        /// <summary>
        /// Each click adds deltaDb to every target's current raw GainDb and passes the sum to
        /// SetTileGainDb. Tiles at different gains therefore keep their offsets, so -2 and +1
        /// become -3 and 0 after "-1 dB".
        /// </summary>
        private MenuItem MakeGainStepItem(List<TileMeta> targets, string header, double deltaDb)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += (_, __) =>
            {
                foreach (var t in targets)
                    SetTileGainDb(t, t.GainDb + deltaDb);
            };
            return mi;
        }
        /// <summary>
        /// Adds "Show Waveform…", "Rename..." and "Clear Rename" for the clicked tile or the
        /// selection. Library tiles get none of these.
        /// </summary>
        private void AddRenameMenuItemsToContextMenu(ContextMenu cm, TileMeta meta, List<TileMeta> targets)
        {
            // No rename support for Library tab clips
            if (string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return;

            cm.Items.Add(new Separator());

            // Show Waveform...
            var showWave = new MenuItem
            {
                Header = "Show Waveform…",
                // single-select only (keeps it predictable)
                IsEnabled = (targets.Count == 1 && TryResolveTileAudioPath(meta, out _))
            };
            // Resolves the audio path again on click, since the file may have gone away after the
            // menu was built.
            showWave.Click += (_, __) =>
            {
                if (targets.Count != 1) return;
                if (!TryResolveTileAudioPath(meta, out var audioPath)) return;

                // The callback receives the edited in and out marks. It writes them to meta, then
                // persists them, marks the layout dirty and refreshes the tile's badge and
                // duration.
                var win = new WaveformPopup(audioPath, meta.InPoint, meta.OutPoint,
                    (newIn, newOut) =>
                    {
                        meta.InPoint = newIn;
                        meta.OutPoint = newOut;

                        // normalize
                        if (meta.InPoint != null && meta.OutPoint != null && meta.OutPoint.Value <= meta.InPoint.Value)
                            meta.OutPoint = null;

                        // persist to wherever this tile lives (library or tab)
                        PersistClipMarksIfPossible(meta);
                        MarkLayoutDirty();

                        RefreshClipBadge(meta);
                        RefreshClipDuration(meta);
                    })
                {
                    Owner = Application.Current?.MainWindow,
                    // optional playhead (works if the tile is currently loaded on Program)
                    PlayheadProvider = () => GetCurrentPlayheadForMeta(meta)
                };

                win.Show();
            };
            cm.Items.Add(showWave);

            cm.Items.Add(new Separator());
            var rename = new MenuItem
            {
                Header = targets.Count > 1
                    ? $"Rename Selected ({targets.Count})..."
                    : "Rename..."
            };
            rename.Click += (_, __) => RenameTiles(targets);
            cm.Items.Add(rename);
            // Enabled only when at least one target has a non-blank alias, so there is something
            // to clear.
            var clear = new MenuItem
            {
                Header = targets.Count > 1
                    ? $"Clear Rename ({targets.Count})"
                    : "Clear Rename",
                IsEnabled = targets.Any(t => !string.IsNullOrWhiteSpace(t.Alias))
            };
            clear.Click += (_, __) => ClearTileAliases(targets);
            cm.Items.Add(clear);
        }
        /// <summary>
        /// Moves path to the front of the recent list. It saves the settings and rebuilds the menu,
        /// so reopening C from [A, B, C] gives [C, A, B].
        /// </summary>
        private void AddRecentShow(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;

            // Normalises the path so that relative and absolute forms of one file dedupe together.
            // If normalising throws, the raw string is kept.
            try { path = Path.GetFullPath(path); } catch { }

            _settings.RecentShowPaths ??= new();
            // The duplicate check is case-insensitive, which matches how the click handler's error
            // path removes entries.
            _settings.RecentShowPaths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            _settings.RecentShowPaths.Insert(0, path);

            // Keeps only the first MaxRecentShows entries, which are the most recent.
            if (_settings.RecentShowPaths.Count > MaxRecentShows)
                _settings.RecentShowPaths = _settings.RecentShowPaths.Take(MaxRecentShows).ToList();

            SettingsStore.Save(_settings);
            RebuildRecentShowsMenu();
        }
        /// <summary>
        /// Rebuilds the recent-shows block that sits directly after RecentShowsAnchor in the File
        /// menu. Every generated item and separator carries the "__RECENT__" tag, which is how a
        /// rebuild finds and removes the previous block.
        /// </summary>
        private void RebuildRecentShowsMenu()
        {
            if (RecentShowsAnchor == null) return;

            // RecentShowsAnchor is a MenuItem in your File menu; its Parent is the MenuItem ("File")
            if (RecentShowsAnchor.Parent is not MenuItem fileMenu)
                return;

            // Remove previously-generated entries/separator so we can rebuild cleanly
            for (int i = fileMenu.Items.Count - 1; i >= 0; i--)
            {
                // Iterates from the end so that RemoveAt does not shift indexes that are still to
                // be visited.
                if (fileMenu.Items[i] is MenuItem mi && (mi.Tag as string) == "__RECENT__")
                    fileMenu.Items.RemoveAt(i);
                else if (fileMenu.Items[i] is Separator sep && (sep.Tag as string) == "__RECENT__")
                    fileMenu.Items.RemoveAt(i);
            }

            // Sanitize list: existing, de-duped, capped
            _settings.RecentShowPaths ??= new();
            // Drops blank entries and files that no longer exist, so the menu lists only openable
            // shows and their numbering has no gaps.
            _settings.RecentShowPaths.RemoveAll(p => string.IsNullOrWhiteSpace(p) || !File.Exists(p));
            SettingsStore.Save(_settings); // optional: keeps settings tidy

            if (_settings.RecentShowPaths.Count == 0)
                return;

            // Insert position: right after RecentShowsAnchor
            int insertIndex = fileMenu.Items.IndexOf(RecentShowsAnchor) + 1;

            // n gives each entry its 1-based position in the list, shown as "1. name", "2. name"
            // and so on.
            int n = 1;
            foreach (var p in _settings.RecentShowPaths)
            {
                var display = Path.GetFileNameWithoutExtension(p);

                var item = new MenuItem
                {
                    Header = $"{n}. {display}",
                    ToolTip = p,
                    Tag = "__RECENT__",
                    Style = (Style)FindResource("MenuItemDropDownStyle")
                };

                // The handler captures this iteration's p. If loading fails, the error is shown,
                // that path is removed and the menu is rebuilt without it.
                item.Click += (_, __) =>
                {
                    try
                    {
                        // prevent re-entrancy (e.g. clicking twice fast)
                        if (_isSwitchingShows) return;

                        // The open is abandoned when PromptSaveIfDirty returns false.
                        if (!PromptSaveIfDirty()) return;

                        _isSwitchingShows = true;
                        try
                        {
                            LoadLayoutFromFile(p);
                            // AddRecentShow saves the settings and rebuilds this menu, moving the
                            // opened show to position 1.
                            AddRecentShow(p); // move to top
                        }
                        finally
                        {
                            _isSwitchingShows = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                        this,
                        "Failed to open show:\n\n" + ex,
                        "BelteLin",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                        // remove bad entry, rebuild once
                        _settings.RecentShowPaths.RemoveAll(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase));
                        SettingsStore.Save(_settings);
                        RebuildRecentShowsMenu();
                    }
                };

                // insertIndex advances after each insert, so the entries stay in list order below
                // the anchor.
                fileMenu.Items.Insert(insertIndex++, item);
                n++;
            }

            // Separator + Clear Recent at the bottom of this recent block
            fileMenu.Items.Insert(insertIndex++, new Separator { Tag = "__RECENT__" });

            var clear = new MenuItem
            {
                Header = "Clear Recent",
                Tag = "__RECENT__",
                Style = (Style)FindResource("MenuItemDropDownStyle")
            };
            // Clears the list, saves, and rebuilds. With an empty list the rebuild only removes
            // the old block.
            clear.Click += (_, __) =>
            {
                _settings.RecentShowPaths.Clear();
                SettingsStore.Save(_settings);
                RebuildRecentShowsMenu();
            };
            fileMenu.Items.Insert(insertIndex++, clear);
        }


        /// <summary>
        /// The flag keeps the per-frame handler from being subscribed more than once to
        /// CompositionTarget.Rendering.
        /// </summary>
        private void AttachRenderingIfNeeded()
        {
            if (_isRenderingAttached) return;
            System.Windows.Media.CompositionTarget.Rendering += CompositionTarget_Rendering;
            _isRenderingAttached = true;
        }
        /// <summary>
        /// Runs once per rendered frame. The program position is _playBase plus the stopwatch time,
        /// and the tile position is measured from _segmentStart while a segment is active.
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            if (_reader == null) return;

            // program playhead
            var elapsed = _playSw.Elapsed;
            var programPos = _playBase + elapsed;

            // tile timer = time since this tile started
            var tilePos = _segmentActive ? (programPos - _segmentStart) : programPos;
            // Clamped so that a segment start slightly ahead of the clock never shows negative
            // progress.
            if (tilePos < TimeSpan.Zero) tilePos = TimeSpan.Zero;

            UpdatePlayingProgress(tilePos);
        }
        /// <summary>
        /// Debounces settings saves. Each call restarts the timer, so a burst of calls within
        /// delayMs causes one save, delayMs after the last call.
        /// </summary>
        private void ScheduleSettingsSave(int delayMs = 1000)
        {
            if (_settingsSaveTimer == null)
            {
                _settingsSaveTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(delayMs)
                };
                // The tick stops the timer, so each scheduled save runs once. Save errors are
                // swallowed so that a failed write does not break the UI thread.
                _settingsSaveTimer.Tick += (_, __) =>
                {
                    try { SettingsStore.Save(_settings); } catch { }
                    _settingsSaveTimer?.Stop();
                };
            }

            _settingsSaveTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
            _settingsSaveTimer.Stop();
            _settingsSaveTimer.Start();
        }
        /// <summary>
        /// Records the drag candidate on mouse-down. GetPosition(null) gives window coordinates,
        /// which mouse-move compares against the same reference.
        /// </summary>
        private void Tiles_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var panel = sender as WrapPanel;
            if (panel == null) return;

            var btn = FindAncestor<Button>(e.OriginalSource as DependencyObject);
            var meta = btn?.Tag as TileMeta;

            if (meta != null)
            {
                _dragStart = e.GetPosition(null);
                _dragButton = btn;
                _dragMeta = meta;
                _dragPanel = panel; // remember which panel we started in
            }
            else
            {
                // A press that is not on a tile button clears the selection and forgets any
                // earlier drag candidate, so a later move cannot start a stale drag.
                ClearSelection();
                _dragButton = null;
                _dragMeta = null;
                _dragPanel = null;
            }
        }
        private void Tiles_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (_dragButton == null || _dragMeta == null || _dragPanel == null) return;

            if (string.Equals(_dragMeta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return;

            var pos = e.GetPosition(null);
            var diff = pos - _dragStart;

            // A drag starts only once either axis reaches the system minimum, so ordinary clicks
            // do not start drags.
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // DoDragDrop blocks until the drop ends, so the finally block restores the button's
            // opacity and the flag once the drag is over, whether or not a drop happened.
            _isDraggingTiles = true;
            _dragButton.Opacity = 0.65;

            try
            {
                var data = new DataObject(DragFormat, _dragMeta);
                DragDrop.DoDragDrop(_dragButton, data, DragDropEffects.Move);
            }
            finally
            {
                _dragButton.Opacity = 1.0;
                _isDraggingTiles = false;
            }
        }
        /// <summary>
        /// Sets the cursor effect. Move is allowed only for this window's drag format, over the
        /// panel the drag began in, and for tiles that are not Library tiles.
        /// </summary>
        private void Tiles_DragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DragFormat))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            var panel = sender as WrapPanel;
            if (panel == null)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Only allow dropping back into the ORIGINAL panel
            if (_dragPanel == null || panel != _dragPanel)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (_dragMeta != null && string.Equals(_dragMeta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
        /// <summary>
        /// Reorders the dragged button within its own panel. The drop index is taken from the tile
        /// under the pointer, and the same checks as DragOver are repeated because drop can be
        /// reached on its own.
        /// </summary>
        private void Tiles_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DragFormat)) return;

            var panel = sender as WrapPanel;
            if (panel == null) return;
            if (_dragPanel == null || panel != _dragPanel) return;

            if (_dragButton == null || _dragMeta == null) return;

            if (string.Equals(_dragMeta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return;

            int originalIndex = panel.Children.IndexOf(_dragButton);
            if (originalIndex < 0) return;

            int targetIndex = panel.Children.Count - 1;

            var drop = e.GetPosition(panel);
            var hit = VisualTreeHelper.HitTest(panel, drop);

            var target = FindAncestor<Button>(hit?.VisualHit);
            // Dropping onto empty panel space or onto the dragged tile itself changes nothing.
            if (target == null || target == _dragButton) return;

            int idx = panel.Children.IndexOf(target);
            if (idx >= 0) targetIndex = idx;

            var p = e.GetPosition(target);

            bool isPlaylistTile = IsPlaylistVisualTab(_dragMeta.SourceTabName);
            // Playlist tabs compare the pointer with the tile's vertical midpoint, and other tabs
            // with its horizontal midpoint. A pointer in the lower or right half inserts after the
            // target.
            bool insertAfter = isPlaylistTile
                ? (p.Y > target.ActualHeight / 2.0)
                : (p.X > target.ActualWidth / 2.0);

            if (insertAfter) targetIndex++;

            if (targetIndex < 0) targetIndex = 0;
            if (targetIndex > panel.Children.Count) targetIndex = panel.Children.Count;

            // These two indexes both leave the button where it is. For example, dragging B (index
            // 1) onto the left half of C gives 2, which is originalIndex + 1.
            if (targetIndex == originalIndex || targetIndex == originalIndex + 1)
                return;

            panel.Children.RemoveAt(originalIndex);

            // Removing the button first shifts later items down by one. For example, with A, B, C,
            // D, moving B onto the right half of D gives 4, then 3 after the removal, and the
            // result is A, C, D, B.
            if (targetIndex > originalIndex)
                targetIndex--;

            panel.Children.Insert(targetIndex, _dragButton);

            // Persist order based on panel tag, not guessed from meta:
            PersistPanelOrderToLayout(panel);
            MarkLayoutDirty();
        }
        /// <summary>
        /// Returns the Shows folder under the user's Documents and creates it if needed.
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        private static string GetDefaultShowsFolder()
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var baseDir = Path.Combine(docs, "BelteLin", "Shows");
            Directory.CreateDirectory(baseDir);
            return baseDir;
        }
        /// <summary>
        /// The extension check ignores case, so a path that already ends in the extension in any
        /// casing is returned unchanged.
        /// </summary>
        private static string EnsureCptExtension(string path)
        {
            if (!path.EndsWith(LayoutExtCpt, StringComparison.OrdinalIgnoreCase))
                return path + LayoutExtCpt;
            return path;
        }
        /// <summary>
        /// Shows the layout file name without its extension in the window title. With no layout
        /// file, the bare application name is shown.
        /// </summary>
        private void UpdateShowTitle()
        {
            string name = string.IsNullOrWhiteSpace(_layoutFilePath)
                ? null
                : Path.GetFileNameWithoutExtension(_layoutFilePath);

            Title = name != null ? $"BelteLin — {name}" : "BelteLin";
        }
        /// <summary>
        /// Sizes each VU cover to its host's laid-out width; a host whose cover is absent is
        /// skipped.
        /// </summary>
        private void VuHost_Loaded(object sender, RoutedEventArgs e)
        {
            if (VuLeftHost != null && VuLeftCover != null)
                VuLeftCover.Width = VuLeftHost.ActualWidth;

            if (VuRightHost != null && VuRightCover != null)
                VuRightCover.Width = VuRightHost.ActualWidth;
        }
        /// <summary>
        /// For the Library, or for a name with no matching tab, tab stays null. Every flag is then
        /// false and the header is the name alone.
        /// </summary>
        private object BuildTabHeader(string tabName, bool isLibrary)
        {
            TabLayout? tab = null;
            if (!isLibrary)
            {
                tab = _layout.Tabs.FirstOrDefault(t =>
                    string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
            }

            bool isPlaylist = tab?.IsPlaylist ?? false;
            bool loop = tab?.Loop ?? false;
            bool isSfx = tab?.IsSfxTab ?? false;

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // 1) Tab name FIRST
            var nameTb = new TextBlock
            {
                Text = tabName,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(nameTb);

            // 2) Playlist icon (only for playlists, and NOT for SFX tab)
            if (isPlaylist && !isSfx)
            {
                panel.Children.Add(CreateSvgIcon(
                    "playlist.svg",
                    size: 14,
                    opacity: 0.9,
                    margin: new Thickness(0, 0, 4, 0)
                ));
            }

            // 3) Loop icon (only for playlists with Loop enabled, and NOT for SFX tab)
            if (isPlaylist && loop && !isSfx)
            {
                panel.Children.Add(CreateSvgIcon(
                    "loop.svg",
                    size: 14,
                    opacity: 0.9,
                    margin: new Thickness(0, 0, 4, 0)
                ));
            }

            // 4) SFX icon (only for SFX tab, and not for Library)
            if (isSfx && !isLibrary)
            {
                panel.Children.Add(CreateSvgIcon(
                    "sfx.svg",
                    size: 15,
                    opacity: 0.9,
                    margin: new Thickness(0, 0, 0, 0) // last icon
                ));
            }

            return panel;
        }
        /// <summary>
        /// Returns the index of the first clip in tabName whose stored path matches fullPath. It
        /// returns -1 when the tab is missing or has no clips, when no relative path can be made,
        /// or when nothing matches.
        /// </summary>
        private int FindPlaylistIndexForFile(string tabName, string fullPath)
        {
            var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tab?.Clips == null) return -1;

            // Layout paths are stored RELATIVE to the audio root (MakeRelative)
            // So we must compare RELATIVE -> RELATIVE, not RELATIVE -> FULL.
            var wantedRel = MakeRelative(fullPath); // converts full path -> relative if root matches
            if (string.IsNullOrWhiteSpace(wantedRel)) return -1;

            for (int i = 0; i < tab.Clips.Count; i++)
            {
                var cp = tab.Clips[i].Path;

                // Both sides go through CanonRel and a case-insensitive compare, so separator or
                // casing differences do not cause a miss.
                if (string.Equals(CanonRel(cp), CanonRel(wantedRel), StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }
        /// <summary>
        /// Starts a 250 ms toggle between the flash colour and the bar's saved background, which is
        /// one full on-off cycle every 500 ms. Repeated calls while flashing are ignored.
        /// </summary>
        private void StartTopBarFlash()
        {
            if (_isFlashing) return;
            if (TopStatusBar == null) return;

            _isFlashing = true;
            _flashOn = false;

            // Store original color (once)
            _topStatusNormalBg ??= TopStatusBar.Background;

            // Create timer if needed
            _flashTimer ??= new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };

            // Removing the handler before adding it keeps exactly one subscription when the reused
            // timer is started again.
            _flashTimer.Tick -= FlashTimer_Tick;
            _flashTimer.Tick += FlashTimer_Tick;

            _flashTimer.Start();
        }
        /// <summary>
        /// Stops the toggling and puts back the background saved at the first flash, whichever
        /// phase the bar was in.
        /// </summary>
        private void StopTopBarFlash()
        {
            if (!_isFlashing) return;
            if (TopStatusBar == null) return;

            _isFlashing = false;

            if (_flashTimer != null)
                _flashTimer.Stop();

            if (_topStatusNormalBg != null)
                TopStatusBar.Background = _topStatusNormalBg;
        }
        private void FlashTimer_Tick(object sender, EventArgs e)
        {
            if (TopStatusBar == null) return;

            _flashOn = !_flashOn;

            if (_flashOn)
            {
                // Dark red warning flash
                TopStatusBar.Background = new SolidColorBrush(Color.FromRgb(0x50, 0x14, 0x14));
            }
            else if (_topStatusNormalBg != null)
            {
                TopStatusBar.Background = _topStatusNormalBg;
            }
        }
        /// <summary>
        /// Opens the About dialog modally, owned by this window.
        /// </summary>
        private void About_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AboutWindow
            {
                Owner = this
            };

            dlg.ShowDialog();
        }
    }
}
