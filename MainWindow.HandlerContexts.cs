/*
 * Gives MainWindow small context objects that hold what later event handlers and dispatcher
 * callbacks need: the window, tile metadata, tab names and menu items. For SFX playback,
 * SfxStopContext handles the output's PlaybackStopped event: it stops any segment timer, removes
 * the play from _activeSfx under _sfxLock, updates the tile glow, publishes a remote event and
 * disposes the audio objects. SfxSegmentWatch polls the same play and stops output at the segment
 * end. The tab menu contexts look the tab up by case-insensitive name on every click, change its
 * playlist, loop or SFX flags, refresh the UI and mark the layout dirty. TileContextMenu rebuilds
 * its menu on each opening around a new TileMenuState; SendToTabTarget entries share that state,
 * and the import contexts connect a progress window to ImportFilesIntoTab.
 */
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using WinMedia = System.Windows.Media;

namespace BroadcastPlayout
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // The state that PlaySfxFile's stop handlers share for one SFX play: the window, the
        // tile, and the cached end-of-play action.
        private sealed class SfxTileState
        {
            public MainWindow window;

            /// <summary>
            /// May be null when a play is not tied to a tile; OnPlaybackStopped checks for null
            /// before using it or scheduling OnSfxPlaybackEnded.
            /// </summary>
            public MainWindow.TileMeta meta;

            /// <summary>
            /// Built on the first stop and reused afterwards, so repeated stops do not allocate a
            /// new delegate each time.
            /// </summary>
            public System.Action endedAction;

            /// <summary>
            /// Runs on the window's dispatcher. SfxPlayingCount counts overlapping plays of one
            /// tile, so the glow clears only when the last play ends. Example: two plays give a
            /// count of 2; the first end leaves 1 and the glow stays; the second end gives 0 and
            /// ClearSfxGlow runs.
            /// </summary>
            internal void OnSfxPlaybackEnded()
            {
                // The guard keeps the count from going negative on an extra stop; at 0 the glow is
                // cleared again, which is harmless.
                if (meta.SfxPlayingCount > 0)
                {
                    meta.SfxPlayingCount--;
                }
                if (meta.SfxPlayingCount == 0)
                {
                    window.ClearSfxGlow(meta);
                }
            }

        }

        /// <summary>
        /// Holds one SFX play's record, its WASAPI output and its file reader, so OnPlaybackStopped
        /// can clean them up when that output stops.
        /// </summary>
        private sealed class SfxStopContext
        {
            public MainWindow.SfxPlayback sfx;

            public NAudio.Wave.WasapiOut output;

            public NAudio.Wave.AudioFileReader reader;

            public MainWindow.SfxTileState tileState;

            /// <summary>
            /// Cached delegate for StopSegmentTimer, created on first use.
            /// </summary>
            public System.Action stopSegmentTimerAction;

            public SfxStopContext()
            {
            }

            /// <summary>
            /// UI-bound work (the DispatcherTimer and the tile glow) goes through the window
            /// dispatcher with BeginInvoke and is not run inline, so this handler does not wait for
            /// the UI thread. The list removal and disposal happen directly in the handler.
            /// </summary>
            internal void OnPlaybackStopped(object sender, NAudio.Wave.StoppedEventArgs e)
            {
                // A segment timer exists only for plays limited to a segment. Stopping and
                // clearing it is queued to the dispatcher that owns the DispatcherTimer.
                if (sfx.SegmentTimer != null)
                {
                    Dispatcher timerDispatcher = tileState.window.Dispatcher;
                    System.Action stopTimer = stopSegmentTimerAction;
                    if (stopTimer == null)
                    {
                        stopTimer = stopSegmentTimerAction = new System.Action(StopSegmentTimer);
                    }
                    timerDispatcher.BeginInvoke(stopTimer, System.Array.Empty<object>());
                }
                // Takes the same lock that SfxSegmentWatch.OnTick uses for its Contains check.
                // Once the play is removed here, the watch stops its timer on its next tick.
                lock (tileState.window._sfxLock)
                {
                    _ = tileState.window._activeSfx.Remove(sfx);
                }
                if (tileState.meta != null)
                {
                    Dispatcher tileDispatcher = tileState.window.Dispatcher;
                    System.Action endTile = tileState.endedAction;
                    if (endTile == null)
                    {
                        endTile = tileState.endedAction = new System.Action(tileState.OnSfxPlaybackEnded);
                    }
                    _ = tileDispatcher.BeginInvoke(endTile, System.Array.Empty<object>());
                }
                tileState.window.SfxLog_NoteStopped(sfx, "Stopped");
                if (tileState.meta != null)
                {
                    // A null clip id is published as an empty value, not skipped.
                    string clipId = tileState.meta.ClipId ?? "";
                    tileState.window.PublishRemoteEvent("SFX STOPPED CLIPID=" + clipId);
                }
                // The output is disposed before the reader. Each call has its own try, so a
                // failure in one still lets the other run, and any exception is swallowed.
                try
                {
                    output.Dispose();
                }
                catch
                {
                }
                try
                {
                    reader.Dispose();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Runs on the dispatcher after the null check in OnPlaybackStopped. If the timer
            /// became null in between, Stop throws inside the try and is swallowed. The field is
            /// cleared either way, so later stop events skip the timer branch.
            /// </summary>
            internal void StopSegmentTimer()
            {
                try
                {
                    sfx.SegmentTimer.Stop();
                }
                catch
                {
                }
                sfx.SegmentTimer = null;
            }

        }

        /// <summary>
        /// Tick handler for a segment play. Stopping the output here raises PlaybackStopped, and
        /// that event does the cleanup in SfxStopContext.
        /// </summary>
        private sealed class SfxSegmentWatch
        {
            public System.Windows.Threading.DispatcherTimer timer;

            public MainWindow.SfxStopContext stopContext;

            public SfxSegmentWatch()
            {
            }

            /// <summary>
            /// First checks under _sfxLock whether the play is still active; a play that has
            /// already stopped just stops the timer. It then compares the reader position with
            /// SegmentEnd. Example: with SegmentEnd at 5.0 s, a tick that reads 5.02 s stops the
            /// output and the timer. The overshoot depends on the timer interval.
            /// </summary>
            internal void OnTick(object sender, System.EventArgs e)
            {
                bool active;
                lock (stopContext.tileState.window._sfxLock)
                    active = stopContext.tileState.window._activeSfx.Contains(stopContext.sfx);
                if (!active)
                {
                    try
                    {
                        timer.Stop();
                    }
                    catch
                    {
                    }
                    return;
                }
                try
                {
                    if (stopContext.sfx.Reader.CurrentTime >= stopContext.sfx.SegmentEnd)
                    {
                        stopContext.sfx.Output.Stop();
                        timer.Stop();
                    }
                }
                catch
                {
                    try
                    {
                        timer.Stop();
                    }
                    catch
                    {
                    }
                }
            }

        }

        /// <summary>
        /// Per-tab context for the tab header menu. The three Func fields are filled lazily by
        /// TabModeMenuContext and reused on later clicks. All four match methods compare Name with
        /// tabName case-insensitively; two null names also match.
        /// </summary>
        private sealed class TabMenuContext
        {
            public string tabName;

            public MainWindow window;

            public System.Func<MainWindow.TabLayout, bool> playlistModeMatch;

            public System.Func<MainWindow.TabLayout, bool> loopMatch;

            public System.Func<MainWindow.TabLayout, bool> sfxTabMatch;

            public TabMenuContext()
            {
            }

            internal bool MatchesTab(MainWindow.TabLayout t)
            {
                return string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesTabForPlaylistMode(MainWindow.TabLayout t)
            {
                return string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesTabForLoop(MainWindow.TabLayout t)
            {
                return string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesTabForSfx(MainWindow.TabLayout t)
            {
                return string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Selects the right-clicked tab by name and then calls the shared rename handler with
            /// the window as sender and a new RoutedEventArgs.
            /// </summary>
            internal void OnRenameClick(object sender, System.Windows.RoutedEventArgs e)
            {
                window.SelectTabByName(tabName);
                window.RenameTab_Click(window, new System.Windows.RoutedEventArgs());
            }

            /// <summary>
            /// Same pattern as rename: select by name first, then call the shared delete handler.
            /// </summary>
            internal void OnDeleteClick(object sender, System.Windows.RoutedEventArgs e)
            {
                window.SelectTabByName(tabName);
                window.DeleteTab_Click(window, new System.Windows.RoutedEventArgs());
            }

        }

        /// <summary>
        /// Holds the three checkable menu items for one tab so a click on one can update the
        /// others' enabled and checked state.
        /// </summary>
        private sealed class TabModeMenuContext
        {
            public System.Windows.Controls.MenuItem playlistMode;

            public System.Windows.Controls.MenuItem loop;

            public System.Windows.Controls.MenuItem sfxTab;

            public MainWindow.TabMenuContext tabMenu;

            public TabModeMenuContext()
            {
            }

            /// <summary>
            /// The tab is looked up in _layout.Tabs on every click, not held directly, so a tab
            /// that has gone from the layout makes the click a no-op. SFX tabs ignore playlist
            /// mode.
            /// </summary>
            internal void OnPlaylistModeClick(object sender, System.Windows.RoutedEventArgs e)
            {
                System.Collections.Generic.List<MainWindow.TabLayout> tabs = tabMenu.window._layout.Tabs;
                System.Func<MainWindow.TabLayout, bool> match = tabMenu.playlistModeMatch;
                if (match == null)
                {
                    match = tabMenu.playlistModeMatch = new(t => string.Equals(t.Name, tabMenu.tabName, StringComparison.OrdinalIgnoreCase));
                }

                MainWindow.TabLayout tab = tabs.FirstOrDefault(match);
                if (tab == null)
                {
                    return;
                }

                if (tab.IsSfxTab)
                {
                    return;
                }

                // Loop is only enabled while the tab is in playlist mode.
                tab.IsPlaylist = playlistMode.IsChecked;
                loop.IsEnabled = tab.IsPlaylist;
                tabMenu.window.RefreshTabHeader(tabMenu.tabName);
                tabMenu.window.MarkLayoutDirty();
                tabMenu.window.RefreshPlaylistTab(tabMenu.tabName);
                if (tabMenu.window._tabs.TryGetValue(tabMenu.tabName, out MainWindow.TabRuntime tr))
                {
                    tabMenu.window.ApplyTabPresentation(tr);
                }

                tabMenu.window.ApplySfxVisualsToTabTiles(tabMenu.tabName);
                // Turning playlist mode off on the tab that is driving the running playlist stops
                // that playlist.
                if (!tab.IsPlaylist && tabMenu.window._playlistActive && string.Equals(tabMenu.window._playlistTabName, tabMenu.tabName, StringComparison.OrdinalIgnoreCase))
                {
                    tabMenu.window.StopPlaylist(false);
                }

                tabMenu.window.RefreshUpNextUI();
            }

            /// <summary>
            /// Same lookup and guards as OnPlaylistModeClick. This handler refreshes only the
            /// header and the dirty flag, not the playlist tab or the tile visuals.
            /// </summary>
            internal void OnLoopClick(object sender, System.Windows.RoutedEventArgs e)
            {
                System.Collections.Generic.List<MainWindow.TabLayout> tabs = tabMenu.window._layout.Tabs;
                System.Func<MainWindow.TabLayout, bool> match = tabMenu.loopMatch;
                if (match == null)
                {
                    match = tabMenu.loopMatch = new(t => string.Equals(t.Name, tabMenu.tabName, StringComparison.OrdinalIgnoreCase));
                }

                MainWindow.TabLayout tab = tabs.FirstOrDefault(match);
                if (tab == null)
                {
                    return;
                }

                if (tab.IsSfxTab)
                {
                    return;
                }

                tab.Loop = loop.IsChecked;
                // If this tab's playlist is running, the new loop flag is copied into
                // _playlistLoop so the running playlist follows it without a restart.
                if (tabMenu.window._playlistActive && string.Equals(tabMenu.window._playlistTabName, tabMenu.tabName, StringComparison.OrdinalIgnoreCase))
                {
                    tabMenu.window._playlistLoop = tab.Loop;
                }

                tabMenu.window.RefreshTabHeader(tabMenu.tabName);
                tabMenu.window.MarkLayoutDirty();
            }

            /// <summary>
            /// Unlike the other two handlers, this one does not return early for SFX tabs, because
            /// it toggles that mode itself.
            /// </summary>
            internal void OnSfxTabClick(object sender, System.Windows.RoutedEventArgs e)
            {
                System.Collections.Generic.List<MainWindow.TabLayout> tabs = tabMenu.window._layout.Tabs;
                System.Func<MainWindow.TabLayout, bool> match = tabMenu.sfxTabMatch;
                if (match == null)
                {
                    match = tabMenu.sfxTabMatch = new(t => string.Equals(t.Name, tabMenu.tabName, StringComparison.OrdinalIgnoreCase));
                }

                MainWindow.TabLayout tab = tabs.FirstOrDefault(match);
                if (tab == null)
                {
                    return;
                }

                if (sfxTab.IsChecked)
                {
                    // The earlier playlist flag is saved only if nothing is saved yet, so repeated
                    // checks cannot overwrite it with the forced false. Example: a playlist tab
                    // saves true and becomes a non-playlist SFX tab; unchecking restores
                    // IsPlaylist to true and clears the saved value.
                    bool? before = tab.PlaylistBeforeSfx;
                    if (!before.HasValue)
                    {
                        tab.PlaylistBeforeSfx = new bool?(tab.IsPlaylist);
                    }

                    tab.IsSfxTab = true;
                    tab.IsPlaylist = false;
                    // A running playlist on this tab is stopped, since the tab is no longer a
                    // playlist.
                    if (tabMenu.window._playlistActive && string.Equals(tabMenu.window._playlistTabName, tabMenu.tabName, StringComparison.OrdinalIgnoreCase))
                    {
                        tabMenu.window.StopPlaylist(false);
                    }
                }
                else
                {
                    tab.IsSfxTab = false;
                    bool? before = tab.PlaylistBeforeSfx;
                    if (before.HasValue)
                    {
                        tab.IsPlaylist = before.Value;
                    }

                    tab.PlaylistBeforeSfx = null;
                }

                // Brings the sibling items into line with the new flags: playlist mode is disabled
                // on SFX tabs, and loop is enabled only for non-SFX playlist tabs.
                playlistMode.IsEnabled = !tab.IsSfxTab;
                playlistMode.IsChecked = tab.IsPlaylist;
                loop.IsEnabled = (tab.IsPlaylist && !tab.IsSfxTab);
                loop.IsChecked = tab.Loop;
                tabMenu.window.RefreshTabHeader(tabMenu.tabName);
                tabMenu.window.MarkLayoutDirty();
                tabMenu.window.RefreshPlaylistTab(tabMenu.tabName);
                if (tabMenu.window._tabs.TryGetValue(tabMenu.tabName, out MainWindow.TabRuntime tr))
                {
                    tabMenu.window.ApplyTabPresentation(tr);
                }

                tabMenu.window.ApplySfxVisualsToTabTiles(tabMenu.tabName);
                tabMenu.window.RefreshUpNextUI();
            }

        }

        /// <summary>
        /// Gives the import flow access to window state and the progress window for one import into
        /// tabName.
        /// </summary>
        private sealed class ImportContext
        {
            public MainWindow window;

            public ImportProgressWindow progressWin;

            public string tabName;

            public string[] sourceFiles;

            public MainWindow.ImportStats stats;

            public ImportContext()
            {
            }

            internal string GetAudioRootPath()
            {
                // A missing audio root is returned as an empty string, never null.
                return window._audioRootPath ?? "";
            }

            internal void EnsureAudioRoot(string msg)
            {
                window.EnsureAudioRootIsSet(msg);
            }

            internal string[] GetTabNames()
            {
                // A null layout or tab list gives an empty array. Blank names are dropped, and
                // layout order is kept.
                string[] names = window._layout?.Tabs?.Select(t => t.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
                return names ?? System.Array.Empty<string>();
            }

            internal string GetActiveTabName()
            {
                return window.GetActiveTabNameFromUI() ?? "";
            }

            /// <summary>
            /// Builds the progress line "file — stage — detail". An unknown stage gives an empty
            /// label, a blank file name shows "(file)", and a blank detail drops the last part.
            /// Example: File "a.wav", Stage Copying and no detail give "a.wav — Copying…".
            /// </summary>
            internal void ReportProgress(ImportProgress p)
            {
                string stageText = p.Stage switch
                {
                    ImportStage.Copying => "Copying…",
                    ImportStage.NormalizingPass1 => "Normalizing (pass 1/2)…",
                    ImportStage.NormalizingPass2 => "Normalizing (pass 2/2)…",
                    ImportStage.Adding => "Adding…",
                    ImportStage.Skipped => "Skipped…",
                    ImportStage.Done => "Done",
                    _ => "",
                };
                string fileText = string.IsNullOrWhiteSpace(p.File) ? "(file)" : p.File;
                string message = string.IsNullOrWhiteSpace(p.Detail) ? $"{fileText} — {stageText}" : $"{fileText} — {stageText} — {p.Detail}";
                progressWin.UpdateProgress(p.Cur, p.Total, message, false);
            }

        }

        /// <summary>
        /// Bundles the import call so it can run as a single delegate. Progress&lt;T&gt; posts its
        /// reports to the synchronization context it captured when it was created.
        /// </summary>
        private sealed class ImportWork
        {
            public System.Progress<ImportProgress> progress;

            public MainWindow.ImportContext context;

            public ImportWork()
            {
            }

            internal int Run()
            {
                // Returns the int result of ImportFilesIntoTab unchanged.
                return context.window.ImportFilesIntoTab(context.tabName, context.sourceFiles, progress, context.stats);
            }

        }

        /// <summary>
        /// Holds a tab name for case-insensitive lookups, either of the layout entry or of tiles
        /// whose source is that tab.
        /// </summary>
        private sealed class TabNameMatch
        {
            public string tabName;

            public TabNameMatch()
            {
            }

            internal bool MatchesTab(MainWindow.TabLayout x)
            {
                return string.Equals(x.Name, tabName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool IsFromTab(MainWindow.TileMeta m)
            {
                return string.Equals(m.SourceTabName, tabName, StringComparison.OrdinalIgnoreCase);
            }

        }

        /// <summary>
        /// Per-tile context for one button's clipping and hover handlers and for the lookups tied
        /// to that tile.
        /// </summary>
        private sealed class TileButtonContext
        {
            public string clipId;

            public string sourceTabName;

            public MainWindow.TileMeta meta;

            public System.Windows.Controls.Button btn;

            public MainWindow window;

            public TileButtonContext()
            {
            }

            /// <summary>
            /// Both the clip id and the source tab must match, so the same clip placed in two tabs
            /// counts as two tiles.
            /// </summary>
            internal bool MatchesTile(MainWindow.TileMeta m)
            {
                return string.Equals(m.ClipId, clipId, System.StringComparison.OrdinalIgnoreCase) && string.Equals(m.SourceTabName, sourceTabName, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Uses meta's source tab, not the sourceTabName field, so it follows any later change
            /// to the tile metadata.
            /// </summary>
            internal bool IsSourceTab(MainWindow.TabLayout t)
            {
                return string.Equals(t.Name, meta.SourceTabName, System.StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesClipId(MainWindow.ClipItem c)
            {
                return string.Equals(c.ClipId, meta.ClipId, System.StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Rebuilds the clip from the button's current size when called. The rectangle reaches
            /// 6 px past each edge with 8 px rounded corners, so anything drawn up to 6 px outside
            /// the button is not cut off. Example: a 100×40 button gets the rectangle (-6, -6, 112,
            /// 52).
            /// </summary>
            internal void UpdateClip(object sender, System.Windows.RoutedEventArgs e)
            {
                btn.Clip = new RectangleGeometry
                {
                    Rect = new Rect(-6.0, -6.0, btn.ActualWidth + 12.0, btn.ActualHeight + 12.0),
                    RadiusX = 8.0,
                    RadiusY = 8.0
                };
            }

            /// <summary>
            /// Hover and normal visuals are applied through the window, keyed by this tile's
            /// metadata.
            /// </summary>
            internal void OnMouseEnter(object sender, MouseEventArgs e)
            {
                window.ApplyTileHoverVisual(meta);
            }

            internal void OnMouseLeave(object sender, MouseEventArgs e)
            {
                window.ApplyTileNormalVisual(meta);
            }

        }

        /// <summary>
        /// canonPath should already be in canonical form, because only the clip side goes through
        /// CanonRel before the case-insensitive comparison.
        /// </summary>
        private sealed class ClipPathMatch
        {
            public string canonPath;

            public ClipPathMatch()
            {
            }

            internal bool MatchesPath(MainWindow.ClipItem c)
            {
                return string.Equals(MainWindow.CanonRel(c.Path), canonPath, System.StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// One per tile. The click handlers and predicates are cached with ??= so they are created
        /// once across openings. Each opening builds a new TileMenuState that holds the targets for
        /// that opening.
        /// </summary>
        private sealed class TileContextMenu
        {
            public System.Windows.Controls.ContextMenu cm;

            public MainWindow window;

            public MainWindow.TileMeta meta;

            public System.Windows.RoutedEventHandler assignHotkeyHandler;

            public System.Windows.RoutedEventHandler clearHotkeyHandler;

            public System.Func<MainWindow.TileMeta, bool> sameTabMatch;

            public System.Func<MainWindow.TileMeta, bool> removeTabMatch;

            public System.Windows.RoutedEventHandler clearSelectionHandler;

            public TileContextMenu()
            {
            }

            /// <summary>
            /// Clears and rebuilds every item on each opening, so the menu reflects the selection,
            /// layout and hotkeys at that moment.
            /// </summary>
            internal void OnOpened(object sender, System.Windows.RoutedEventArgs e)
            {
                MainWindow.TileMenuState state = new();
                state.owner = this;
                ItemCollection items = cm.Items;
                items.Clear();
                // A right-click on an unselected tile acts on that tile alone. On a selected tile
                // it acts on a snapshot copy of the whole selection.
                if (!window.IsSelected(meta))
                {
                    state.targets =
                    [
                        meta
                    ];
                }
                else
                {
                    state.targets = window._selectedTiles.ToList();
                }

                window.AddGainMenuItemsToContextMenu(cm, meta, state.targets);
                _ = items.Add(new Separator());
                // Loop can be saved only for a single target whose source is not the library tab.
                state.canPersistLoop = state.targets.Count == 1 && !string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase);
                state.loopClip = new MenuItem
                {
                    Header = state.canPersistLoop ? "Loop Clip" : "Loop Clip (single saved-tab clip only)",
                    IsCheckable = true,
                    IsChecked = state.canPersistLoop && meta.LoopClip,
                    IsEnabled = state.canPersistLoop
                };
                state.loopClip.Click += new RoutedEventHandler(state.OnLoopClipClick);
                _ = items.Add(state.loopClip);
                window.AddRenameMenuItemsToContextMenu(cm, meta, state.targets);
                _ = items.Add(new Separator());

                // Enabled if at least one target has an IN or an OUT mark.
                MenuItem clearMarks = new()
                {
                    Header = state.targets.Count <= 1 ? "Clear IN/OUT Marks" : $"Clear IN/OUT Marks ({state.targets.Count})",
                    IsEnabled = state.targets.Any(m => m.InPoint.HasValue || m.OutPoint.HasValue)
                };
                clearMarks.Click += new RoutedEventHandler(state.OnClearMarksClick);
                _ = items.Add(clearMarks);
                _ = items.Add(new Separator());

                bool singleTarget = state.targets.Count == 1;
                // A library tile counts as being in a tab if its clip also appears in some
                // non-library tab; hotkeys need that.
                bool inTab = !string.Equals(meta.SourceTabName, LibraryTabName, System.StringComparison.OrdinalIgnoreCase) || window.IsClipPresentInAnyNonLibraryTab(meta);
                MenuItem assignHotkey = new()
                {
                    Header = singleTarget ? "Assign Hotkey (F-keys)..." : "Assign Hotkey (F-keys)... (single tile only)",
                    IsEnabled = singleTarget && inTab
                };
                // The cached handler is attached to a new MenuItem each time, and the old items
                // were cleared, so handlers do not pile up.
                assignHotkeyHandler ??= new RoutedEventHandler(OnAssignHotkeyClick);
                assignHotkey.Click += assignHotkeyHandler;
                _ = items.Add(assignHotkey);
                MenuItem clearHotkey = new()
                {
                    Header = singleTarget ? "Clear Hotkey" : "Clear Hotkey (single tile only)",
                    IsEnabled = singleTarget && !string.IsNullOrWhiteSpace(meta.Hotkey) && inTab
                };
                clearHotkeyHandler ??= new RoutedEventHandler(OnClearHotkeyClick);
                clearHotkey.Click += clearHotkeyHandler;
                _ = items.Add(clearHotkey);
                if (!inTab)
                {
                    assignHotkey.Header = "Assign Hotkey (F-keys)... (add to a tab first)";
                    clearHotkey.Header = "Clear Hotkey (add to a tab first)";
                }

                MenuItem sendToTab = new()
                {
                    Header = state.targets.Count <= 1 ? "Send to Tab..." : $"Send Selected ({state.targets.Count}) to Tab..."
                };
                // Every tab with a non-blank name is listed. A tab is left out only when all
                // targets come from meta's own tab and that tab is the destination. Example:
                // targets all from "Music" omit "Music"; a mixed selection from "Music" and
                // "Jingles" still lists it.
                foreach (MainWindow.TabLayout tab in window._layout.Tabs)
                {
                    MainWindow.SendToTabTarget target = new();
                    target.state = state;
                    if (!string.IsNullOrWhiteSpace(tab.Name))
                    {
                        target.tabName = tab.Name.Trim();
                        sameTabMatch ??= new Func<MainWindow.TileMeta, bool>(IsFromSameTab);
                        if (!target.state.targets.All(sameTabMatch) || !string.Equals(target.tabName, meta.SourceTabName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            MenuItem tabItem = new()
                            {
                                Header = target.tabName
                            };
                            tabItem.Click += new RoutedEventHandler(target.OnClick);
                            _ = sendToTab.Items.Add(tabItem);
                        }
                    }
                }

                // With no destination tabs left, the submenu is disabled and relabelled.
                if (sendToTab.Items.Count == 0)
                {
                    sendToTab.IsEnabled = false;
                    sendToTab.Header = "Send to Tab... (no tabs yet)";
                }

                _ = items.Add(sendToTab);
                // Removal is offered only for tiles that come from a saved tab, not the library.
                if (!string.Equals(meta.SourceTabName, LibraryTabName, System.StringComparison.OrdinalIgnoreCase))
                {
                    _ = items.Add(new Separator());
                    MenuItem removeFromTab = new()
                    {
                        Header = state.targets.Count <= 1 ? "Remove from this Tab" : $"Remove Selected ({state.targets.Count}) from this Tab"
                    };
                    removeFromTab.Click += new RoutedEventHandler(state.OnRemoveFromTabClick);
                    _ = items.Add(removeFromTab);
                }

                if (window._selectedTiles.Count > 0)
                {
                    _ = items.Add(new Separator());
                    MenuItem clearSelection = new()
                    {
                        Header = "Clear Selection"
                    };
                    clearSelectionHandler ??= new RoutedEventHandler(OnClearSelectionClick);
                    clearSelection.Click += clearSelectionHandler;
                    _ = items.Add(clearSelection);
                }

                _ = items.Add(new Separator());
                state.colorMenu = new();
                state.commonTag = null;
                state.mixed = false;
                // A blank tag counts as "None". The scan stops at the first tag that differs.
                // Example: Blue, Blue, blank gives commonTag "Blue" and then mixed = true.
                foreach (MainWindow.TileMeta tile in state.targets)
                {
                    string tag = string.IsNullOrWhiteSpace(tile.ColorTag) ? "None" : tile.ColorTag;
                    if (state.commonTag == null)
                    {
                        state.commonTag = tag;
                    }
                    else if (!string.Equals(state.commonTag, tag, System.StringComparison.OrdinalIgnoreCase))
                    {
                        state.mixed = true;
                        break;
                    }
                }

                // The mixed label appears only with more than one target.
                state.colorMenu.Header = (state.mixed && state.targets.Count > 1) ? "Tile Color (Mixed)" : "Tile Color";
                _ = state.colorMenu.Items.Add(window.MakeColorItem("None", "None", new Action<string>(state.ApplyColorTag)));
                _ = state.colorMenu.Items.Add(new Separator());
                _ = state.colorMenu.Items.Add(window.MakeColorItem("Slate", "Slate", new Action<string>(state.ApplyColorTag)));
                _ = state.colorMenu.Items.Add(window.MakeColorItem("Blue", "Blue", new Action<string>(state.ApplyColorTag)));
                _ = state.colorMenu.Items.Add(window.MakeColorItem("Purple", "Purple", new Action<string>(state.ApplyColorTag)));
                _ = state.colorMenu.Items.Add(window.MakeColorItem("Amber", "Amber", new Action<string>(state.ApplyColorTag)));
                _ = items.Add(state.colorMenu);
                // The check marks are set in a later dispatcher pass, after OnOpened has added the
                // color items.
                cm.Dispatcher.BeginInvoke(new Action(state.UpdateColorChecks), System.Array.Empty<object>());
                window.ApplyLightThemeToSubmenus(cm);
            }

            internal void OnAssignHotkeyClick(object sender, System.Windows.RoutedEventArgs e)
            {
                window.AssignHotkeyToTile(meta);
            }

            internal void OnClearHotkeyClick(object sender, System.Windows.RoutedEventArgs e)
            {
                window.SetHotkeyForClipId(meta, null);
            }

            /// <summary>
            /// Identical to IsFromSameTabForRemove; each one backs its own cached delegate field.
            /// </summary>
            internal bool IsFromSameTab(MainWindow.TileMeta x)
            {
                return string.Equals(x.SourceTabName, meta.SourceTabName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool IsFromSameTabForRemove(MainWindow.TileMeta x)
            {
                return string.Equals(x.SourceTabName, meta.SourceTabName, StringComparison.OrdinalIgnoreCase);
            }

            internal void OnClearSelectionClick(object sender, System.Windows.RoutedEventArgs e)
            {
                window.ClearSelection(true);
            }

        }

        /// <summary>
        /// Per-opening state shared by the item handlers of one menu opening and by its
        /// SendToTabTarget entries.
        /// </summary>
        private sealed class TileMenuState
        {
            public bool canPersistLoop;

            public System.Windows.Controls.MenuItem loopClip;

            public System.Collections.Generic.List<MainWindow.TileMeta> targets;

            public System.Windows.Controls.MenuItem colorMenu;

            public bool mixed;

            public string commonTag;

            public MainWindow.TileContextMenu owner;

            public TileMenuState()
            {
            }

            /// <summary>
            /// Applies only to owner.meta, which matches the single allowed target.
            /// </summary>
            internal void OnLoopClipClick(object sender, System.Windows.RoutedEventArgs e)
            {
                if (canPersistLoop)
                {
                    owner.window.SetTileLoopClip(owner.meta, loopClip.IsChecked);
                }
            }

            internal void OnClearMarksClick(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.window.ClearMarksForTargets(targets);
            }

            /// <summary>
            /// Only targets from the right-clicked tile's tab are removed, and they are removed
            /// from that tab by file path. The paths are collected into a list before any removal
            /// runs, and then the selection is cleared.
            /// </summary>
            internal void OnRemoveFromTabClick(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.removeTabMatch ??= new Func<MainWindow.TileMeta, bool>(owner.IsFromSameTabForRemove);

                foreach (string filePath in targets.Where(owner.removeTabMatch).Select(x => x.FilePath).ToList())
                {
                    owner.window.RemoveClipFromTab(owner.meta.SourceTabName, filePath);
                }

                owner.window.ClearSelection(true);
            }

            /// <summary>
            /// Each target gets the tag and has it saved to the layout. The currently playing tile
            /// is not redrawn, so its playing visual stays. The layout is marked dirty once, after
            /// the loop.
            /// </summary>
            internal void ApplyColorTag(string tag)
            {
                foreach (MainWindow.TileMeta tile in targets)
                {
                    tile.ColorTag = tag;
                    owner.window.PersistTileColorToLayout(tile);
                    if (!ReferenceEquals(owner.window._currentPlayingMeta, tile))
                    {
                        owner.window.RefreshTileVisual(tile);
                    }
                }

                owner.window.MarkLayoutDirty();
            }

            /// <summary>
            /// Only items whose Tag is a string take part. When tags are mixed, no item is checked;
            /// a null commonTag (no targets) checks "None".
            /// </summary>
            internal void UpdateColorChecks()
            {
                foreach (object item in colorMenu.Items)
                {
                    if (item is MenuItem menuItem && menuItem.Tag is string tag)
                    {
                        menuItem.IsChecked = (!mixed && string.Equals(commonTag ?? "None", tag, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }

        }

        /// <summary>
        /// One per destination tab item. All entries share the opening's state, so they send the
        /// same targets.
        /// </summary>
        private sealed class SendToTabTarget
        {
            public string tabName;

            public MainWindow.TileMenuState state;

            public SendToTabTarget()
            {
            }

            internal void OnClick(object sender, System.Windows.RoutedEventArgs e)
            {
                // Sends the targets by file path to tabName in one bulk call, then clears the
                // selection.
                state.owner.window.AddClipsToTabBulk(tabName, state.targets.Select(x => x.FilePath));
                state.owner.window.ClearSelection(true);
            }
        }
    }
}
