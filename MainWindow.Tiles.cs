/*
 * Manages clip tiles and what clicking them does. Files are added to a tab's persisted layout
 * under the license clip cap, tiles are loaded in batches with layout data restored, and durations
 * are preloaded off the UI thread. Paths are stored relative to the audio root with forward
 * slashes (MakeRelative) and turned back into full paths by ResolvePath, and imported originals
 * map to their newest normalized file. A click runs Tile_Click, which does selection, cue and
 * playlist handling before PlayFile routes it to the SFX player, the persistent engine or the
 * WASAPI path. That path fills shared playback fields read by the UI timer and
 * Output_PlaybackStopped, and _stopRequested must be set before a stop so the stop is logged as
 * manual.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using BroadcastPlayout.RemoteControl;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WpfSize = System.Windows.Size;
using static System.Net.Mime.MediaTypeNames;
using Path = System.IO.Path;

namespace BroadcastPlayout
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds each existing file in fullPaths to the named tab as a new clip, until the license
        /// MaxClips is reached. The cap counts distinct stored paths across all tabs, so a file
        /// already in any tab is still added and costs nothing. Example: MaxClips 10 with 10
        /// distinct paths stored: a file already present is added again, but the first unseen file
        /// stops the loop. An unknown tab name returns with no change.
        /// </summary>
        private void AddClipsToTabBulk(string tabName, IEnumerable<string> fullPaths)
        {
            var tab = _layout.Tabs.FirstOrDefault(x => string.Equals(x.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null)
                return;

            var lic = LicenseManager.Current;

            tab.Clips ??= new List<ClipItem>();

            // Case-insensitive set of every clip path in every tab; null clip lists and blank
            // paths are skipped, so clipsWeHave starts at the number of distinct stored paths.
            var existingRelative = new HashSet<string>(
                _layout.Tabs
                    .SelectMany(t => t.Clips ?? new List<ClipItem>())
                    .Select(c => c?.Path ?? "")
                    .Where(p => !string.IsNullOrWhiteSpace(p)),
                StringComparer.OrdinalIgnoreCase);

            int clipsWeHave = existingRelative.Count;
            bool atOrOverLimit = false;

            var idRegistry = RemoteServices.ClipIds;

            foreach (var fp in (fullPaths ?? Array.Empty<string>()))
            {
                if (string.IsNullOrWhiteSpace(fp))
                    continue;

                var full = fp;

                // If the caller passed the original imported path, convert it to the normalized playback path when available
                full = ResolveBestPlaybackPathForMove(full);

                // Entries that resolve to blank or to a file that no longer exists are dropped
                // silently and do not count toward the cap.
                if (string.IsNullOrWhiteSpace(full) || !File.Exists(full))
                    continue;

                var rel = MakeRelative(full);
                if (string.IsNullOrWhiteSpace(rel) && !string.IsNullOrWhiteSpace(_audioRootPath))
                    rel = Path.GetRelativePath(_audioRootPath, full);

                if (string.IsNullOrWhiteSpace(rel))
                    continue;

                // The canonical form is what gets stored and looked up, so each later path
                // comparison against this set uses the same shape.
                rel = CanonRel(rel);

                bool isNew = !existingRelative.Contains(rel);
                // Only a path not yet stored anywhere can hit the cap. Breaking here skips every
                // remaining file, but clips added earlier in this call stay.
                if (isNew && clipsWeHave >= lic.MaxClips)
                {
                    atOrOverLimit = true;
                    break;
                }

                // Every added clip gets a fresh ID, even a repeat of a stored path. The ID is
                // reserved in the registry and also recorded in the layout's ReservedClipIds, and
                // the case-insensitive Contains check keeps that list free of repeats.
                var clipId = idRegistry.AssignNew(Guid.NewGuid());
                idRegistry.Reserve(clipId);

                _layout.ReservedClipIds ??= new List<string>();
                if (!_layout.ReservedClipIds.Contains(clipId, StringComparer.OrdinalIgnoreCase))
                    _layout.ReservedClipIds.Add(clipId);

                tab.Clips.Add(new ClipItem
                {
                    Path = rel,
                    ColorTag = "None",
                    ClipId = clipId
                });

                // Only first-time paths grow the set and the counter, so the same file passed
                // twice in one call counts once toward the cap.
                if (isNew)
                {
                    existingRelative.Add(rel);
                    clipsWeHave++;
                }
            }

            // The layout is marked dirty and the tab refreshed even when no file was added.
            MarkLayoutDirty();
            RefreshPlaylistTab(tabName);

            // The notice comes after the refresh, so the tab already shows the clips that did fit;
            // the wording depends on IsLicensed.
            if (atOrOverLimit)
            {
                MessageBox.Show(
                    this,
                    lic.IsLicensed
                        ? $"Your license allows up to {lic.MaxClips} clips in playlists."
                        : $"Demo mode allows only {lic.MaxClips} clips in playlists.\n\nActivate BelteLin to unlock more.",
                    "BelteLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Maps a file under &lt;root&gt;/_Imports to the most recently written
        /// &lt;name&gt;__N*.wav in _Imports/_Normalized. Example: root C:\Audio, input
        /// C:\Audio\_Imports\intro.mp3, with intro__N1.wav older than intro__N2.wav, returns the
        /// full path of intro__N2.wav. Other inputs come back as full paths, and any exception
        /// returns the input unchanged.
        /// </summary>
        private string ResolveBestPlaybackPathForMove(string fullPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fullPath))
                    return fullPath;

                // Full path first, so the substring and prefix tests below work on one absolute
                // form.
                var p = Path.GetFullPath(fullPath);

                // If it's already the normalized playback path, leave it.
                if (p.IndexOf(Path.Combine("_Imports", "_Normalized"), StringComparison.OrdinalIgnoreCase) >= 0)
                    return p;

                // If it's an original import path, map to newest playback file.
                if (!string.IsNullOrWhiteSpace(_audioRootPath))
                {
                    var importsRoot = Path.Combine(_audioRootPath, "_Imports");
                    var importsFull = Path.GetFullPath(importsRoot);

                    // The trailing separator keeps a sibling folder such as _ImportsOld from
                    // counting as inside _Imports.
                    if (p.StartsWith(importsFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        var norm = Path.Combine(importsRoot, "_Normalized");
                        if (Directory.Exists(norm))
                        {
                            var baseName = Path.GetFileNameWithoutExtension(p);
                            if (!string.IsNullOrWhiteSpace(baseName))
                            {
                                // Wildcard for Directory.GetFiles: the original's base name, then
                                // "__N", then anything, ending in .wav.
                                var pattern = baseName + "__N*.wav";
                                var matches = Directory.GetFiles(norm, pattern);

                                if (matches != null && matches.Length > 0)
                                {
                                    // Newest by last write time in UTC, so the latest
                                    // normalization run wins over older outputs of the same
                                    // source.
                                    var best = matches
                                        .Select(f => new FileInfo(f))
                                        .OrderByDescending(fi => fi.LastWriteTimeUtc)
                                        .FirstOrDefault();

                                    if (best != null && best.Exists)
                                        return best.FullName;
                                }
                            }
                        }
                    }
                }

                return p;
            }
            catch
            {
                return fullPath;
            }
        }

        /// <summary>
        /// Builds the tile's context menu. Styles from resources are applied when found, and the
        /// item and separator styles go in as implicit styles keyed by type. The two Opened
        /// handlers run in the order they are added: the TileContextMenu object's OnOpened, then
        /// the lambda below.
        /// </summary>
        private ContextMenu BuildTileContextMenu(TileMeta meta)
        {
            var cm = new ContextMenu();

            cm.Style = TryFindResource("TileContextMenuStyle") as Style;

            var itemStyle = TryFindResource("TileContextMenuItemStyle") as Style;
            if (itemStyle != null)
                cm.Resources[typeof(MenuItem)] = itemStyle;

            var sepStyle = TryFindResource("TileContextMenuSeparatorStyle") as Style;
            if (sepStyle != null)
                cm.Resources[typeof(Separator)] = sepStyle;

            // The items are built first; the policy below then applies to them.
            cm.Opened += new TileContextMenu { cm = cm, window = this, meta = meta }.OnOpened;

            // Per-open policy: selects the right-clicked tile, binds the menu to it, then locks
            // the trim UI for unlicensed use or a multi-selection, and while audio plays swaps the
            // items for a Loop toggle.
            cm.Opened += (_, __) =>
            {
                try
                {
                    // Trim controls are only meaningful when the right-clicked tile is selected.
                    if (meta != null && !IsSelected(meta))
                    {
                        // Replacing the selection here means later calls to
                        // GetSelectedMetasInCurrentTab see this tile.
                        SelectOnly(meta);
                    }
                    

                    // DataContext is the clicked tile, so bindings inside the items resolve
                    // against its TileMeta.
                    cm.DataContext = meta;

                    var lic = LicenseManager.Current;

                    bool trimUiLocked = !lic.IsLicensed;
                    if (!trimUiLocked)
                    {
                        // A licensed user with more than one tile selected also gets the trim UI
                        // locked.
                        var selected = GetSelectedMetasInCurrentTab();
                        if (selected.Count > 1)
                            trimUiLocked = true;
                    }

                    // A menu shrunk on an earlier open gets its styled look back.
                    foreach (var dp in new[] { Control.BackgroundProperty, Control.BorderBrushProperty, Control.BorderThicknessProperty, Control.PaddingProperty, MaxWidthProperty, MaxHeightProperty })
                        cm.ClearValue(dp);

                    // Clearing the size properties at the start of each open is what lets a menu
                    // shrunk here show normally the next time.
                    if (trimUiLocked)
                    {
                        // Shrinks the menu to nothing rather than closing it while audio plays;
                        // otherwise it is closed and its items cleared. The items are built again
                        // on the next open.
                        cm.Background = null;
                        cm.BorderBrush = null;
                        cm.BorderThickness = new Thickness(0);
                        cm.Padding = new Thickness(0);
                        cm.MaxWidth = 0;
                        cm.MaxHeight = 0;

                        if (!IsProgramPlayingNow())
                        {
                            cm.IsOpen = false;
                            cm.Items.Clear();
                        }

                        // Returning skips the multi-select and Loop handling below.
                        return;
                    }

                    // Selection is read again here, after any SelectOnly call above.
                    var selectedMetas = GetSelectedMetasInCurrentTab();
                    bool isMulti = selectedMetas.Count > 1;

                    if (isMulti)
                    {
                        // Set items
                        bool handledTrimItems = false;

                        foreach (var objItem in cm.Items)
                        {
                            if (objItem is not MenuItem mi)
                                continue;

                            // Find "Set In" and "Set Out" by position (first two MenuItems)
                            // We identify them via the presence of TrimValueText child.
                            if (!handledTrimItems)
                            {
                                MenuItem setIn = null;
                                MenuItem setOut = null;

                                // Trim items are found by their TrimValueText child: the first
                                // such item is taken as In and the second as Out.
                                for (int i = 0; i < cm.Items.Count; i++)
                                {
                                    if (cm.Items[i] is not MenuItem mi2)
                                        continue;

                                    if (FindVisualChildByName<TextBlock>(mi2, "TrimValueText") == null)
                                        continue;

                                    // Determine which is In and which is Out based on order
                                    if (setIn == null)
                                        setIn = mi2;
                                    else
                                        setOut = mi2;

                                    // stop after we see the first two trim items
                                    if (setIn != null && setOut != null)
                                        break;
                                }

                                // When no item has that child, the items are matched by header
                                // text instead.
                                if (setIn == null)
                                {
                                    // Try label based detection
                                    for (int i = 0; i < cm.Items.Count; i++)
                                    {
                                        if (cm.Items[i] is not MenuItem mi2)
                                            continue;

                                        var header = mi2.Header as string;
                                        if (string.Equals(header, "Set In", StringComparison.OrdinalIgnoreCase))
                                            setIn = mi2;
                                        else if (string.Equals(header, "Set Out", StringComparison.OrdinalIgnoreCase))
                                            setOut = mi2;
                                    }
                                }

                                if (setIn != null)
                                {
                                    // Only a plain string header is reset; a header holding an
                                    // element is left as it is.
                                    if (setIn.Header is string)
                                        setIn.Header = "Set In";

                                    var setInText = FindVisualChildByName<TextBlock>(setIn, "TrimValueText");
                                    // Seconds with up to three decimals: 12.5 s shows "12.5", and
                                    // 1.23456 s shows "1.235". Without an in point the text stays
                                    // unchanged.
                                    if (setInText != null && meta.InPoint != null)
                                        setInText.Text = meta.InPoint.Value.TotalSeconds.ToString("0.###");

                                    // In this state the clear glyph is hidden and the value text
                                    // is shown.
                                    var setInLine = FindVisualChildByName<Line>(setIn, "TrimClearGlyph");
                                    if (setInLine != null)
                                        setInLine.Visibility = Visibility.Collapsed;

                                    var setInText2 = FindVisualChildByName<TextBlock>(setIn, "TrimValueText");
                                    if (setInText2 != null)
                                        setInText2.Visibility = Visibility.Visible;
                                }

                                if (setOut != null)
                                {
                                    if (setOut.Header is string)
                                        setOut.Header = "Set Out";

                                    var setOutText = FindVisualChildByName<TextBlock>(setOut, "TrimValueText");
                                    // Same formatting as the in point, using OutPoint.
                                    if (setOutText != null && meta.OutPoint != null)
                                        setOutText.Text = meta.OutPoint.Value.TotalSeconds.ToString("0.###");

                                    var setOutLine = FindVisualChildByName<Line>(setOut, "TrimClearGlyph");
                                    if (setOutLine != null)
                                        setOutLine.Visibility = Visibility.Collapsed;

                                    var setOutText2 = FindVisualChildByName<TextBlock>(setOut, "TrimValueText");
                                    if (setOutText2 != null)
                                        setOutText2.Visibility = Visibility.Visible;
                                }

                                handledTrimItems = true;
                            }
                        }

                        // While audio plays, the whole menu becomes a single Loop item.
                        if (IsProgramPlayingNow())
                        {
                            cm.Items.Clear();

                            var loopItem = new MenuItem { Header = "Loop" };
                            // The click flips LoopEnabled directly and does nothing when
                            // _programHandle is null.
                            loopItem.Click += (_, __) =>
                            {
                                if (_programHandle != null)
                                    _programHandle.LoopEnabled = !_programHandle.LoopEnabled;
                            };
                            // One-way binding, so the check mark follows the handle's LoopEnabled
                            // and the menu never writes back through it.
                            loopItem.SetBinding(MenuItem.IsCheckedProperty, new System.Windows.Data.Binding("LoopEnabled")
                            {
                                Source = _programHandle,
                                Mode = System.Windows.Data.BindingMode.OneWay
                            });
                            cm.Items.Add(loopItem);
                        }
                    }
                    else
                    {
                        // Normal behavior
                        if (IsProgramPlayingNow())
                        {
                            // Same Loop-only menu for a single selection while audio plays.
                            cm.Items.Clear();

                            var loopItem = new MenuItem { Header = "Loop" };
                            loopItem.Click += (_, __) =>
                            {
                                if (_programHandle != null)
                                    _programHandle.LoopEnabled = !_programHandle.LoopEnabled;
                            };
                            loopItem.SetBinding(MenuItem.IsCheckedProperty, new System.Windows.Data.Binding("LoopEnabled")
                            {
                                Source = _programHandle,
                                Mode = System.Windows.Data.BindingMode.OneWay
                            });
                            cm.Items.Add(loopItem);
                        }
                    }
                }
                catch
                {
                    // if anything goes weird, show normal menu
                }
            };

            return cm;
        }

        /// <summary>
        /// Adds the next batch of up to batchSize tiles, from rt.PendingFiles starting at
        /// rt.LoadedCount. Example: 75 pending with 60 loaded and a batch of 30 gives count 15,
        /// loading indexes 60 to 74 and leaving LoadedCount at 75, so the next call finds count 0
        /// and returns. The _loadingTiles guard rejects reentry, and the finally block clears it on
        /// every exit, including that early return.
        /// </summary>
        private void LoadMoreTilesForTab(TabRuntime rt, int batchSize = 30)
        {
            if (rt == null) return;
            if (_loadingTiles) return;

            try
            {
                _loadingTiles = true;

                int start = rt.LoadedCount;
                int total = rt.PendingFiles.Count;
                int remaining = total - start;

                int count = Math.Min(batchSize, remaining);
                if (count <= 0)
                    return;

                // Find the persisted TabLayout once, not in every loop.
                var tab = _layout.Tabs.FirstOrDefault(t =>
                    string.Equals(t.Name, rt.Name, StringComparison.OrdinalIgnoreCase));

                bool tilesChanged = false;

                // Track whether we assigned new clip IDs so we can persist layout
                bool clipIdsChanged = false;

                for (int i = 0; i < count; i++)
                {
                    int idx = start + i;
                    string path = rt.PendingFiles[idx];
                    // LoadedCount moves past each item before any skip, so tiles already present
                    // still advance the cursor.
                    rt.LoadedCount = idx + 1;

                    // Skip if it already exists in the panel (safety)
                    if (AlreadyHasTile(rt, path))
                        continue;

                    // Fast index lookup (no full-list scan per tile)
                    string rel = RelNorm(MakeRelative(path));
                    // Finds the layout clip by comparing RelNorm forms of both paths
                    // case-insensitively; it is null when the tab or clip is absent.
                    var clip = tab?.Clips?.FirstOrDefault(c => string.Equals(RelNorm(c.Path), rel, StringComparison.OrdinalIgnoreCase));

                    // Playlist-style tabs get rows that carry their index; other tabs get plain
                    // tiles.
                    var tile = IsPlaylistVisualTab(rt.Name)
                        ? CreatePlaylistRow(path, rt.Name, clip?.ClipId, idx)
                        : CreateTile(path, rt.Name, clip?.ClipId);

                    // A tile without TileMeta is shown but gets no layout data.
                    if (tile.Tag is not TileMeta meta)
                    {
                        rt.Panel.Children.Add(tile);
                        continue;
                    }

                    // Normalized path resolution
                    // Prefer exact same-run normalized mapping if available.
                    if (_normalizedBySourceFull.TryGetValue(path, out var normMapped)
                        && !string.IsNullOrWhiteSpace(normMapped)
                        && File.Exists(normMapped))
                    {
                        // A normalized file produced in this session, keyed by the source's full
                        // path, is used when it still exists.
                        meta.NormalizedPath = normMapped;
                    }
                    else
                    {
                        // persisted/latest fallback
                        if (clip != null
                            && !string.IsNullOrWhiteSpace(clip.NormalizedPath)
                            && !string.IsNullOrWhiteSpace(meta.NormalizedPath)
                            && File.Exists(meta.NormalizedPath))
                        {
                            // Duration is read from the normalized file so the tile shows the
                            // length that will actually play.
                            var dur = GetDurationSafe(meta.NormalizedPath);
                            if (dur != null)
                                meta.FullDuration = dur.Value;

                            RefreshClipDuration(meta);
                        }
                    }

                    // The layout's persisted normalized path runs after the block above, so when
                    // its file exists it overrides any same-session mapping.
                    var persistedNorm = clip?.NormalizedPath;
                    if (!string.IsNullOrWhiteSpace(persistedNorm))
                    {
                        var relNorm = CanonRel(persistedNorm);
                        if (!string.IsNullOrWhiteSpace(relNorm))
                        {
                            var full = ResolvePath(relNorm);
                            if (!string.IsNullOrWhiteSpace(full) && File.Exists(full))
                                meta.NormalizedPath = full;
                        }
                    }

                    if (clip != null)
                    {
                        meta.ColorTag = string.IsNullOrWhiteSpace(clip.ColorTag) ? "None" : clip.ColorTag;
                        ApplyTileNormalVisual(meta);

                        // Negative stored trim seconds are clamped to zero, and a null value stays
                        // null, meaning no trim on that side.
                        meta.InPoint = clip.InSec is null ? null : TimeSpan.FromSeconds(Math.Max(0, clip.InSec.Value));
                        meta.OutPoint = clip.OutSec is null ? null : TimeSpan.FromSeconds(Math.Max(0, clip.OutSec.Value));

                        meta.Alias = clip.Alias;
                        RefreshTileTitle(meta);

                        // Restore stable ID from layout (if present)
                        meta.ClipId = clip.ClipId;

                        // If missing, assign once and mark layout dirty
                        if (string.IsNullOrWhiteSpace(meta.ClipId))
                        {
                            AssignClipIdIfNeeded(meta);
                            clip.ClipId = meta.ClipId;   // persist into the layout model
                            clipIdsChanged = true;
                        }

                        RefreshClipIdBadge(meta);

                        RefreshClipBadge(meta);
                        RefreshClipDuration(meta);

                        tilesChanged = true;
                    }

                    rt.Panel.Children.Add(tile);
                }

                // The search index is rebuilt only when at least one tile took data from the
                // layout.
                if (tilesChanged)
                    InvalidateSearchIndex();

                // IMPORTANT: if we assigned clip IDs, persist changes
                if (clipIdsChanged)
                    MarkLayoutDirty();

                // Tab presentation and SFX visuals are applied once to the whole tab after the
                // batch, not per tile.
                ApplyTabPresentation(rt);
                ApplySfxVisualsToTabTiles(rt.Name);
            }
            finally
            {
                _loadingTiles = false;
            }
        }

        /// <summary>
        /// Fire-and-forget task that reads durations for all pending files of the tab. Results go
        /// into _durationCache, and each matching tile is then updated on the UI thread. A file
        /// already cached is skipped, and an unreadable file is cached as zero so it is not opened
        /// again.
        /// </summary>
        private void PreloadDurationsForTabAsync(TabRuntime rt)
        {
            if (rt == null || rt.PendingFiles == null || rt.PendingFiles.Count == 0)
                return;

            _ = Task.Run(() =>
            {
                foreach (var file in rt.PendingFiles)
                {
                    if (string.IsNullOrWhiteSpace(file))
                        continue;

                    // Quick check outside the lock; the lock below checks again before writing, so
                    // a concurrent writer's entry is kept.
                    if (_durationCache.ContainsKey(file))
                        continue;

                    TimeSpan total;
                    try
                    {
                        total = GetDurationSafe(file) ?? TimeSpan.Zero;
                        lock (_durationCache)
                        {
                            if (!_durationCache.ContainsKey(file))
                                _durationCache[file] = total;
                        }

                        // Update the tile on UI thread if it exists
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // The tile is looked up when the update runs, so a file whose tile has
                            // not loaded yet only fills the cache.
                            var btn = FindTileButtonInTab(rt.Name, file);
                            if (btn?.Tag is TileMeta meta)
                            {
                                meta.FullDuration = total;

                                // refresh display quickly
                                if (meta.DurationText != null)
                                    meta.DurationText.Text = $"{(int)total.TotalMinutes:00}:{total.Seconds:00}";
                            }
                        }));
                    }
                    catch
                    {
                        // ignore broken file
                    }
                }
            });
        }

        /// <summary>
        /// Removes every clip in the tab whose canonical path matches, so duplicates of the same
        /// file all go. A blank relative path or an unknown tab changes nothing.
        /// </summary>
        private void RemoveClipFromTab(string tabName, string fullPath)
        {
            var tab = _layout.Tabs.FirstOrDefault(x => string.Equals(x.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null)
                return;

            var rel = MakeRelative(fullPath);
            if (string.IsNullOrWhiteSpace(rel))
                return;

            tab.Clips ??= new List<ClipItem>();
            tab.Clips.RemoveAll(c => string.Equals(CanonRel(c.Path), CanonRel(rel), StringComparison.OrdinalIgnoreCase));
            MarkLayoutDirty();

            RefreshPlaylistTab(tabName);
        }

        /// <summary>
        /// Opens the file with NAudio's AudioFileReader just to read TotalTime. The reader is
        /// disposed by using, and any failure yields null.
        /// </summary>
        private TimeSpan? GetDurationSafe(string path)
        {
            try
            {
                using var r = new AudioFileReader(path);
                return r.TotalTime;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores paths under the audio root as relative paths with forward slashes. Example: root
        /// C:\Audio with file C:\Audio\Jingles\a.wav gives "Jingles/a.wav". A file outside the
        /// root, no root set, or a failure returns the input unchanged.
        /// </summary>
        private string MakeRelative(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(_audioRootPath))
                return fullPath;

            try
            {
                // store relative path if file is under root; otherwise keep full
                var root = Path.GetFullPath(_audioRootPath);
                var full = Path.GetFullPath(fullPath);

                // The separator keeps a sibling folder whose name starts with the root's name out.
                if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return fullPath;

                return Path.GetRelativePath(root, full).Replace('\\', '/');
            }
            catch
            {
                return fullPath;
            }
        }

        /// <summary>
        /// Inverse of MakeRelative: a rooted path is returned as it is, and a relative one is
        /// joined to the root after '/' becomes '\'. Example: "Jingles/a.wav" becomes
        /// C:\Audio\Jingles\a.wav. Blank input or no root gives null.
        /// </summary>
        private string ResolvePath(string relOrFull)
        {
            if (string.IsNullOrWhiteSpace(relOrFull))
                return null;

            if (Path.IsPathRooted(relOrFull))
                return relOrFull;

            if (string.IsNullOrWhiteSpace(_audioRootPath))
                return null;

            try
            {
                var rel = relOrFull.Replace('/', '\\');
                return Path.Combine(_audioRootPath, rel);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Nulls are stored as empty strings in the layout.
        /// </summary>
        private void SyncLayoutFromUi()
        {
            _layout.SelectedTabName = GetSelectedTabName() ?? "";
            _layout.AudioRootPath = _audioRootPath ?? "";
        }

        /// <summary>
        /// Click on a tile. It is ignored during a drag, when the sender is not a Button with
        /// TileMeta, or when the playback file is missing. A user click then updates the selection,
        /// and playback goes on only for a plain click or a programmatic trigger.
        /// </summary>
        private void Tile_Click(object sender, RoutedEventArgs e)
        {
            if (_isDraggingTiles) return;
            
            if (sender is not Button btn)
                return;

            if (btn.Tag is not TileMeta meta)
                return;

            var path = GetPlaybackPath(meta);

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;

            // --- Selection handling (Explorer-style) ---
            // Only do selection work when this is a real user click, not a programmatic trigger.
            if (!_isProgrammaticTrigger)
            {
                // A tile without a source tab is treated as part of the library.
                var tabName = string.IsNullOrWhiteSpace(meta.SourceTabName) ? LibraryTabName : meta.SourceTabName;

                bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

                if (shift)
                {
                    // With no anchor, or with an anchor in a different tab, Shift only sets the
                    // anchor here and selects this tile alone.
                    if (_rangeAnchorMeta == null || !string.Equals(_rangeAnchorTab, tabName, StringComparison.OrdinalIgnoreCase))
                    {
                        _rangeAnchorMeta = meta;
                        _rangeAnchorTab = tabName;

                        ClearSelection(resetRangeAnchor: false);
                        AddToSelection(meta);

                        e.Handled = true;
                        return;
                    }

                    // Shift alone replaces the selection with the range (clearFirst true);
                    // Ctrl+Shift adds the range to it.
                    bool additive = !ctrl;
                    SelectRange(tabName, _rangeAnchorMeta, meta, additive);

                    e.Handled = true;
                    return;
                }

                // Shift and Ctrl clicks return before playback, so they only change the selection.
                if (ctrl)
                {
                    // Toggle just this tile
                    if (IsSelected(meta)) RemoveFromSelection(meta);
                    else AddToSelection(meta);

                    // Ctrl-click moves the range anchor, so a following Shift-click extends from
                    // this tile.
                    _rangeAnchorMeta = meta;
                    _rangeAnchorTab = tabName;

                    e.Handled = true;
                    return;
                }

                // Plain click = select ONLY this tile
                SelectOnly(meta);

                _rangeAnchorMeta = meta;
                _rangeAnchorTab = tabName;
            }

            // --- Playback handling ---
            var tab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, meta.SourceTabName, StringComparison.OrdinalIgnoreCase));

            // SFX tabs skip cue and playlist handling: clicking the clip already playing fades it
            // out, and any other click plays through the SFX route.
            bool isSfxTabTile = tab?.IsSfxTab == true;

            if (isSfxTabTile)
            {
                if (IsProgramPlayingNow() && IsSameClipAsCurrent(meta))
                {
                    // The flag is set before the fade, so the stop handler logs the end as
                    // ManualStop rather than Completed.
                    _stopRequested = true;
                    FadeOutAndStopNow();
                    return;
                }

                PlayFile(meta, btn);
                return;
            }

            // SAFETY: if you click the playing Program tile, stop + fade immediately
            if (IsProgramPlayingNow() && IsSameClipAsCurrent(meta))
            {
                _stopRequested = true;
                FadeOutAndStopNow();
                return;
            }

            var programPlaying = IsProgramPlayingNow();
            // Cue handling needs both the program playing and a known current path.
            var hasNow = programPlaying && !string.IsNullOrWhiteSpace(_currentlyPlayingPath);

            // --- PLAYLIST CLICK HANDLING ---
            if (!string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                var selectedTab = _layout.Tabs.FirstOrDefault(t =>
                    string.Equals(t.Name, meta.SourceTabName, StringComparison.OrdinalIgnoreCase));

                // In a playlist tab, cue mode with audio playing toggles the cue on the clicked
                // tile; otherwise the playlist starts at that tile.
                if (selectedTab?.IsPlaylist == true)
                {
                    // 1) Cue mode intercepts the click while something is playing
                    if (_cueModeEnabled && hasNow)
                    {
                        // toggle cue
                        if (IsSameTile(_cuedMeta, meta))
                        {
                            SetCuedTile(null);
                            UpdateCuedPlaylistContext(null);
                            return;
                        }

                        SetCuedTile(meta);
                        UpdateCuedPlaylistContext(meta);
                        return; // IMPORTANT: prevent fall-through
                    }

                    // 2) Any other click in a playlist tab: start playlist at clicked item
                    {
                        // A file not found in the playlist starts it from index 0.
                        var idx = FindPlaylistIndexForFile(meta.SourceTabName, path);
                        if (idx < 0)
                            idx = 0;

                        // Any pending cue, insert and resume state is dropped before the playlist
                        // restarts.
                        SetCuedTile(null);
                        _playlistInsertActive = false;
                        _playlistResumeIndex = -1;

                        _stopRequested = false;
                        StartPlaylistAt(meta.SourceTabName, idx);
                        return;
                    }
                }
            }

            // --- LIBRARY OR OTHER NON-LIBRARY TABS ---

            // 1) If cue-mode is ON and something is playing, this click becomes a CUE request.
            if (_cueModeEnabled && hasNow)
            {
                // toggle cue
                if (IsSameTile(_cuedMeta, meta))
                {
                    SetCuedTile(null);
                    UpdateCuedPlaylistContext(null);
                    return;
                }

                SetCuedTile(meta);
                UpdateCuedPlaylistContext(meta);
                return;
            }

            // 2) Not cue mode: leave playlist mode and play the clicked clip directly.
            if (_playlistActive)
                StopPlaylist(stopAudioAlso: false);

            // The playlist above is left without stopping its audio, because PlayFile replaces the
            // current playback itself.
            SetCuedTile(null);

            // Clear any Cue-mode stop requests so normal playback can proceed
            _stopRequested = false;

            PlayFile(meta, btn);
        }

        private void PlayFile(TileMeta meta, Button clickedButton)
        {
            // The tile's own playback path is used, so the normalized file is chosen when the tile
            // has one.
            var path = meta.GetPlaybackPath();   // normalized internal if available
            PlayFile(path, clickedButton);
        }

        /// <summary>
        /// Routes playback: SFX tabs go to PlaySfxFile, other tabs use the persistent engine when
        /// it is enabled and created, and otherwise the WASAPI path.
        /// </summary>
        private void PlayFile(string filePath, Button clickedButton)
        {
            // SFX tabs ALWAYS use Play #2 (even if Program is persistent).
            var sourceTab = ((clickedButton.Tag as TileMeta)?.SourceTabName);
            if (IsSfxTabName(sourceTab))
            {
                PlaySfxFile(filePath, clickedButton);
                return;
            }

            // Normal tabs: Play #1 when persistent engine is ON
            if (_usePersistentEngineForProgram && _engine != null)
            {
                PlayProgramFile_Persistent(filePath, clickedButton);
                return;
            }

            // Normal tabs fallback: legacy Play #1 path
            PlayFile_OldWasapiPath(filePath, clickedButton);
        }

        /// <summary>
        /// Plays one file through its own WASAPI output. It stops the current playback, picks a
        /// device, applies the trim and gain, wires up the meter, then records what is playing and
        /// starts the UI timer.
        /// </summary>
        private void PlayFile_OldWasapiPath(string filePath, Button clickedButton)
        {
            // This path does not use the engine's handle, so the Loop menu item has no effect on
            // playback started here.
            _programHandle = null; 
            
            // SFX tabs must NEVER use Play #1 path
            var sourceTab = ((clickedButton.Tag as TileMeta)?.SourceTabName);
            if (IsSfxTabName(sourceTab))
            {
                PlaySfxFile(filePath, clickedButton);
                return;
            }

            // request stop for the currently playing one
            _stopRequested = true;
            // StopPlayback runs while _stopRequested is true; clearing it afterwards lets this new
            // playback's natural end be logged as Completed.
            StopPlayback();

            // clear stop flag for this new playback
            _stopRequested = false;

            _isPaused = false;

            // if we had a cued tile preview, clear it
            if (_cuedMeta != null)
                SetCuedTile(null);

            try
            {
                // The stored device ID is tried first. If lookup fails, the setting is cleared and
                // saved, and the default multimedia render endpoint is used.
                MMDevice chosen;
                if (!string.IsNullOrWhiteSpace(_settings.AudioDeviceId))
                {
                    try
                    {
                        chosen = _enumerator.GetDevice(_settings.AudioDeviceId);
                    }
                    catch
                    {
                        // Stored device is gone. Fall back to default and clear setting.
                        _settings.AudioDeviceId = "";
                        SettingsStore.Save(_settings);

                        chosen = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    }
                }
                else
                {
                    chosen = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                }

                _selectedDevice = chosen;

                // Shared mode with event sync and a 200 ms latency.
                _output = new WasapiOut(_selectedDevice, AudioClientShareMode.Shared, useEventSync: true, latency: 200);
                _reader = new AudioFileReader(filePath);

                _segmentStart = TimeSpan.Zero;
                _segmentEnd = _reader.TotalTime;
                _segmentActive = false;

                // Trim example for a 60 s file: in 10 s and out 5 s gives out <= in, so out
                // becomes 60 s and the segment 10 to 60 s is active. An in point of -5 s clamps to
                // 0.
                if (clickedButton.Tag is TileMeta meta)
                {
                    var inPt = meta.InPoint ?? TimeSpan.Zero;
                    var outPt = meta.OutPoint ?? _reader.TotalTime;

                    // clamp + make sure out is after in
                    if (inPt < TimeSpan.Zero) inPt = TimeSpan.Zero;
                    if (inPt > _reader.TotalTime) inPt = _reader.TotalTime;

                    if (outPt < TimeSpan.Zero) outPt = TimeSpan.Zero;
                    if (outPt > _reader.TotalTime) outPt = _reader.TotalTime;

                    if (outPt <= inPt)
                        outPt = _reader.TotalTime; // fallback to end

                    _segmentStart = inPt;
                    _segmentEnd = outPt;

                    // The segment counts as active only when either end is trimmed, so a clip
                    // played in full keeps _segmentActive false.
                    _segmentActive =
                        _segmentStart > TimeSpan.Zero ||
                        _segmentEnd < _reader.TotalTime;

                    // start at IN point
                    if (_segmentStart > TimeSpan.Zero)
                        _reader.CurrentTime = _segmentStart;
                }

                // Chain: reader, then sample provider, then volume, then meter, then output. The
                // gain comes from GainDb through DbToLinear, and 1.0 is used when the tile has no
                // meta.
                _programVolume = new VolumeSampleProvider(_reader.ToSampleProvider());

                if (clickedButton.Tag is TileMeta gainMeta)
                    _programVolume.Volume = DbToLinear(gainMeta.GainDb);
                else
                    _programVolume.Volume = 1.0f;

                // Metering for VU (take max over a window)
                _meter = new MeteringSampleProvider(_programVolume, _reader.WaveFormat.SampleRate / 20);

                // Peaks are kept as running maxima for channel 0 (left) and channel 1 (right);
                // this handler never lowers them.
                _meter.StreamVolume += (_, a) =>
                {
                    if (a.MaxSampleValues.Length > 0)
                    {
                        var lv = Abs(a.MaxSampleValues[0]);
                        _vuLeftPeak = Max(_vuLeftPeak, lv);
                    }
                    if (a.MaxSampleValues.Length > 1)
                    {
                        var rv = Abs(a.MaxSampleValues[1]);
                        _vuRightPeak = Max(_vuRightPeak, rv);
                    }
                };


                // Stop handler to detect natural stop/end
                _output.PlaybackStopped += Output_PlaybackStopped;

                // PlaybackStopped is subscribed before Init and Play, so even an early end reaches
                // Output_PlaybackStopped.
                _output.Init(_meter);
                _output.Play();

                var srcTile = clickedButton?.Tag as TileMeta;
                if (srcTile != null)
                    NoteSessionPlayStarted(srcTile);
                
                AttachRenderingIfNeeded();
            }
            catch (Exception ex)
            {
                // An output without a reader means the file could not be opened; the device is
                // kept then. Otherwise the chosen device is taken as stale and cleared.
                bool fileFailed = _output != null && _reader == null;
                // Dispose errors are ignored, and both fields are nulled so no later code uses a
                // half-built output.
                try { _output?.Dispose(); } catch { }
                try { _reader?.Dispose(); } catch { }
                _output = null;
                _reader = null;

                if (fileFailed)
                {
                    MessageBox.Show(this, "The audio file could not be played.\n\nDetails: " + ex.Message,
                        "BelteLin", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The stored device is cleared only when one was set, so the next play uses the
                // default output.
                if (!string.IsNullOrWhiteSpace(_settings.AudioDeviceId))
                {
                    _settings.AudioDeviceId = "";
                    SettingsStore.Save(_settings);
                }

                MessageBox.Show(
                    this,
                    "Audio device is unavailable.\n\nBelteLin will switch back to the default Windows audio output.\n\nDetails: " + ex.Message,
                    "BelteLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // This shared state is only written once playback has started; every failure path
            // above returns before it.
            _currentlyPlayingPath = filePath;
            _lastPlayedPath = filePath;
            // When the clicked button has no TileMeta, the last-played tab stays as the previously
            // playing tab.
            _lastPlayedTabName =
                ((clickedButton.Tag as TileMeta)?.SourceTabName) // correct tab ownership
                ?? _currentlyPlayingTabName;                     // fallback

            // current logic to mark which tab is playing
            _currentlyPlayingTabName = (clickedButton.Tag as TileMeta)?.SourceTabName;

            HighlightPlayingTile(clickedButton);

            // Refresh the previous playing tile first (so it can de-highlight where necessary)
            if (_currentPlayingMeta != null)
                RefreshTileVisual(_currentPlayingMeta);

            // Title is the tile's display name, or the file name without its extension when there
            // is no meta.
            string name;
            if (clickedButton?.Tag is TileMeta displayMeta)
                name = GetTileDisplayName(displayMeta);
            else
                name = Path.GetFileNameWithoutExtension(filePath) ?? "Clip";

            NowPlayingText.Text = name ?? "";

            _playStartUtc = DateTime.UtcNow;
            // Example: segment 10 to 45 s gives _playTotal 35 s with base and offset at 10 s; an
            // untrimmed clip uses its full length and a zero base.
            _playTotal = _segmentActive ? (_segmentEnd - _segmentStart) : _reader.TotalTime;
            _playBase = _segmentActive ? _segmentStart : TimeSpan.Zero;

            _playBaseOffset = _segmentActive ? _segmentStart : TimeSpan.Zero;

            // Stopwatch and UI timer start together, so the remaining-time display counts from
            // this moment.
            _playSw.Restart();
            SetRemainingBlockPlaying();

            _uiTimer.Start();
            
            // Posted at Render priority so the markers update after layout rather than inside this
            // call.
            Dispatcher.BeginInvoke(new Action(UpdateVuReferenceMarkers), System.Windows.Threading.DispatcherPriority.Render);

            UpdateTransportButtons();
        }

        /// <summary>
        /// Runs whenever the WASAPI output stops: _stopRequested picks the log entry type, then
        /// playback advances.
        /// </summary>
        private void Output_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            var endType = _stopRequested ? "ManualStop" : "Completed";
            PlayLog_NoteStopped(endType);

            AdvanceAfterPlaybackEnded();
        }

        /// <summary>
        /// Resets playlist state to inactive, with -1 meaning no resume index, then publishes the
        /// change to remote clients and refreshes Up Next before optionally stopping audio.
        /// </summary>
        private void StopPlaylist(bool stopAudioAlso)
        {
            _playlistActive = false;
            _playlistTabName = null;
            _playlistIndex = 0;
            _playlistLoop = false;

            _playlistInsertActive = false;
            _playlistResumeIndex = -1;

            // Remote visibility
            PublishPlaylistRemoteEvent();

            RefreshUpNextUI();

            if (stopAudioAlso)
                StopPlayback();

            UpdateTransportButtons();
        }

        private void PlayNextInPlaylist()
        {
            // An inactive playlist or one with no tab name is shut down without stopping the audio
            // that is playing.
            if (!_playlistActive || string.IsNullOrWhiteSpace(_playlistTabName))
            {
                StopPlaylist(stopAudioAlso: false);
                return;
            }

            // Advance
            _playlistIndex++;

            // If we've reached the end, either loop or stop at end
            PlayCurrentPlaylistIndexOrStopIfEmpty();
            // Up Next is refreshed after the index change, so it reflects the item now playing.
            RefreshUpNextUI();
        }
    }
}
