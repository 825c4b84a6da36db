/*
 * Manages the main window's tabs and clip imports. The playlist model in `_layout.Tabs` is the
 * source of truth, and `_tabs` maps each visible tab name to its runtime panel and scroller. Every
 * rename, delete or root change edits the model first, marks it dirty, rebuilds or refreshes the
 * UI, and then re-selects a tab. Importing copies files into the audio root's `_Imports` folder on
 * a thread-pool thread, optionally normalizes them, and assigns clip IDs. All reads and writes of
 * the layout lists and panels are marshalled back to the UI thread. Tiles are loaded in batches as
 * a tab's scroller nears its end.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using static BroadcastPlayout.MainWindow;

namespace BroadcastPlayout
{
    public partial class MainWindow
    {
        private void RenameTab_Click(object sender, RoutedEventArgs e)
        {
            // Only playlist tabs can be renamed. A blank selection or the library tab, matched
            // case-insensitively, is refused with a notice.
            string? current = GetSelectedTabName();
            if (string.IsNullOrWhiteSpace(current) ||
                string.Equals(current, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Select a playlist tab to rename (not the library tab).",
                    "BelteLin", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string? newName = TextPromptWindow.Prompt(this, "Rename Tab", "New tab name:", current);
            if (string.IsNullOrWhiteSpace(newName)) return;
            newName = newName.Trim();

            if (string.Equals(newName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, $"\"{LibraryTabName}\" is reserved.", "BelteLin",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // This duplicate check runs against the runtime tabs in `_tabs`, so the trimmed new
            // name is compared with the tabs currently built in the UI.
            if (_tabs.ContainsKey(newName))
            {
                MessageBox.Show(this, "A tab with that name already exists.", "BelteLin",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The layout entry is found by the old name case-insensitively. If it is gone, nothing
            // changes and the layout is not marked dirty.
            var t = _layout.Tabs.FirstOrDefault(x => string.Equals(x.Name, current, StringComparison.OrdinalIgnoreCase));
            if (t == null) return;

            t.Name = newName;
            MarkLayoutDirty();
            // The rebuild recreates every TabItem and runtime, including a new, empty library
            // panel. The library must therefore be repopulated from the root before the renamed
            // tab is selected again.
            BuildTabsUiFromLayout();
            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                PopulateLibraryTabFromRoot(_audioRootPath);
            SelectTabByName(newName);
        }

        private void DeleteTab_Click(object sender, RoutedEventArgs e)
        {
            string? current = GetSelectedTabName();
            if (string.IsNullOrWhiteSpace(current) ||
                string.Equals(current, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Select a playlist tab to delete (not the library tab).",
                    "BelteLin", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show(this, $"Delete tab \"{current}\"?", "BelteLin",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // `RemoveAll` drops every layout tab whose name matches case-insensitively, not just
            // the first.
            _layout.Tabs.RemoveAll(x => string.Equals(x.Name, current, StringComparison.OrdinalIgnoreCase));
            BuildTabsUiFromLayout();
            MarkLayoutDirty();

            // The library panel is rebuilt empty by `BuildTabsUiFromLayout` above, so it is
            // refilled here when the root is usable. Selection then falls back to the library tab.
            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                PopulateLibraryTabFromRoot(_audioRootPath);

            SelectTabByName(LibraryTabName);
        }

        private void SetAudioRoot_Click(object sender, RoutedEventArgs e)
        {
            var w = new AudioSettingsWindow(_audioRootPath);
            // WPF throws if Owner is set to a window that has not been shown yet. The dialog is
            // owned and centred on this window only once it is loaded and visible; otherwise it is
            // centred on the screen.
            if (IsLoaded && IsVisible)
            {
                w.Owner = this;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // A cancelled dialog or a blank selection leaves the current root, settings and layout
            // untouched.
            if (w.ShowDialog() == true && !string.IsNullOrWhiteSpace(w.SelectedRootPath))
            {
                // The new root is stored in three places: the field, the persisted settings (saved
                // immediately) and the layout, which is only marked dirty.
                _audioRootPath = w.SelectedRootPath;
                _settings.AudioRootPath = _audioRootPath;
                SettingsStore.Save(_settings);

                _layout.AudioRootPath = _audioRootPath ?? "";
                MarkLayoutDirty();

                // The library is rescanned from the new root, and playlist tabs are refreshed
                // because their clips are stored relative to the root.
                PopulateLibraryTabFromRoot(_audioRootPath);
                RefreshAllPlaylistTabs();
            }
        }

        /// <summary>
        /// Passed to the import dialog as a callback. It returns silently when the current root
        /// exists on disk. Otherwise it asks the user to set one and throws
        /// `InvalidOperationException` if they decline or if the settings dialog still leaves no
        /// existing root, so the caller must be ready to catch it.
        /// </summary>
        private void EnsureAudioRootIsSet(string reason)
        {
            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                return;

            // A blank reason falls back to a generic message.
            string msg = string.IsNullOrWhiteSpace(reason) ? "Audio Root is required." : reason;

            var result = MessageBox.Show(
                this,
                msg + "\n\nDo you want to set Audio Root now?",
                "BelteLin",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                throw new InvalidOperationException("Audio Root is required to import clips.");

            SetAudioRoot_Click(this, new RoutedEventArgs());

            if (string.IsNullOrWhiteSpace(_audioRootPath) || !Directory.Exists(_audioRootPath))
                throw new InvalidOperationException("Audio Root is required to import clips.");
        }

        private async void ImportClips_Click(object sender, RoutedEventArgs e)
        {
            // The dialog reads live state through delegates rather than copies. Tab names are
            // non-blank, distinct and ordered by the default string comparer; the last delegate
            // supplies the currently selected tab as a default, or "" when there is none.
            var win = new ImportClipsWindow(
                getAudioRoot: () => _audioRootPath ?? "",
                ensureAudioRootIsSet: EnsureAudioRootIsSet,
                getTabNames: () => _layout.Tabs
                    .Where(t => t != null)
                    .Select(t => t.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .OrderBy(n => n)
                    .ToArray(),
                () => GetSelectedTabName() ?? "")
            {
                Owner = this
            };
            win.SetNormalizeOnImport(_settings.NormalizeOnImport);

            bool? ok = win.ShowDialog();
            // Nothing happens unless the dialog returns true with a result that has a non-blank
            // tab name and at least one source file.
            if (ok != true || win.Result == null) return;

            string tabName = win.Result.TabName ?? "";
            string[] sourceFiles = win.Result.SourceFiles ?? Array.Empty<string>();

            if (sourceFiles.Length == 0 || string.IsNullOrWhiteSpace(tabName))
                return;

            var license = _license;
            // In demo mode the limits notice is shown at most once per window instance, guarded by
            // `_demoImportNoticeShown`. The import still proceeds after it.
            if (!license.IsLicensed && !_demoImportNoticeShown)
            {
                MessageBox.Show(this,
                    "BelteLin is running in Demo Mode.\n\n" +
                    $"Only {license.MaxTabs} tab(s) and {license.MaxClips} clip(s) are available in playlists.\n" +
                    "Imported audio will be copied into _Imports, but additional clips may not appear in tabs until BelteLin is licensed.\n\n" +
                    "You can copy your Machine ID from Help → About BelteLin.",
                    "BelteLin — Demo Mode",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                _demoImportNoticeShown = true;
            }

            var progressWin = new ImportProgressWindow { Owner = this };
            progressWin.Show();

            // Give WPF a chance to paint the window before the thread pool gets busy
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            int added = 0;
            var stats = new ImportStats();

            try
            {
                // `Progress<T>` is created here on the UI thread, so it captures this thread's
                // synchronization context, and `ReportProgress` callbacks from the worker run on
                // the UI thread where the progress window can be touched.
                var progress = new Progress<ImportProgress>(new ImportContext { progressWin = progressWin }.ReportProgress);

                // `ImportFilesIntoTab` runs on a thread-pool thread. `stats` is filled in by that
                // thread and is read here only after the await completes.
                added = await Task.Run(() =>
                    ImportFilesIntoTab(tabName, sourceFiles, progress, stats));
            }
            finally
            {
                // The progress window is closed even if the import throws.
                progressWin.Close();
            }

            // Any added, copied or skipped count counts as a result. For example, re-importing
            // files already in the tab gives added 0 but skipped greater than 0, so the summary is
            // still shown instead of "No files were imported."
            if (added > 0 || stats.Copied > 0 || stats.Skipped > 0)
            {
                MessageBox.Show($"Import complete\n\n" +
                                $"Added to tab: {added}\n" +
                                $"Copied new files: {stats.Copied}\n" +
                                $"Skipped copy (already present): {stats.Skipped}",
                                "BelteLin Import",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(this, "No files were imported.",
                    "Import Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // Imports files into an EXISTING playlist tab, with import progress.
        // Copies to <AudioRoot>\_Imports\, then normalizes if enabled.
        private int ImportFilesIntoTab(
            string tabName,
            string[] sourceFiles,
            IProgress<ImportProgress>? progress,
            ImportStats stats)
        {
            // Runs off the UI thread and returns the number of clips appended to the tab. It
            // returns 0 without touching anything when there are no files, the tab name is
            // unknown, or the audio root is not an existing directory.
            if (sourceFiles == null || sourceFiles.Length == 0) return 0;

            var tab = _layout?.Tabs?.FirstOrDefault(t =>
                string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null) return 0;

            if (string.IsNullOrWhiteSpace(_audioRootPath) || !Directory.Exists(_audioRootPath))
                return 0;

            var cidRegistry = RemoteControl.RemoteServices.ClipIds;

            // Both lists are created here if missing, so the `Dispatcher` lambdas below can use
            // them without null checks.
            _layout.ReservedClipIds ??= new List<string>();
            tab.Clips ??= new List<ClipItem>();

            string importsDir = Path.Combine(_audioRootPath, "_Imports");
            // `CreateDirectory` does nothing if `_Imports` already exists.
            Directory.CreateDirectory(importsDir);

            int added = 0;
            int total = sourceFiles.Length;

            // Each file passes through copy, optional normalization, de-duplication, ID assignment
            // and append. A failure at any stage reports Skipped with a reason and moves on. For
            // example, with 3 files where one is missing and one is already in the tab, the method
            // returns 1.
            for (int i = 0; i < sourceFiles.Length; i++)
            {
                int cur = i + 1;
                string src = sourceFiles[i] ?? "";
                string fileName = Path.GetFileName(src);

                progress?.Report(new ImportProgress
                {
                    Cur = cur,
                    Total = total,
                    File = fileName,
                    Stage = ImportStage.Copying,
                });

                if (string.IsNullOrWhiteSpace(src) || !File.Exists(src))
                {
                    progress?.Report(new ImportProgress
                    {
                        Cur = cur,
                        Total = total,
                        File = fileName,
                        Stage = ImportStage.Skipped,
                        Detail = "Missing file",
                    });
                    continue;
                }

                // The copy helper returns null on any exception, so a null or vanished result is
                // reported as "Copy failed".
                string copiedIntoImports = CopyToImportsFolder(src, importsDir, stats);
                if (string.IsNullOrWhiteSpace(copiedIntoImports) || !File.Exists(copiedIntoImports))
                {
                    progress?.Report(new ImportProgress
                    {
                        Cur = cur,
                        Total = total,
                        File = fileName,
                        Stage = ImportStage.Skipped,
                        Detail = "Copy failed",
                    });
                    continue;
                }

                string preferredPath = copiedIntoImports;
                string? normalizedAbs = null;

                // The setting is read on every file, on this worker thread. The two normalizing
                // stages are reported around a single call to the normalizer.
                if (_settings.NormalizeOnImport)
                {
                    progress?.Report(new ImportProgress
                    {
                        Cur = cur,
                        Total = total,
                        File = fileName,
                        Stage = ImportStage.NormalizingPass1,
                    });

                    var maybeNormalized = NormalizeImportedFileIfEnabled(copiedIntoImports);

                    // The normalized file is preferred whenever it exists. `normalizedAbs` is kept
                    // only when it is a different file from the copy, so a normalizer that
                    // rewrites in place, or returns the same path, leaves `NormalizedPath` null on
                    // the clip.
                    if (!string.IsNullOrWhiteSpace(maybeNormalized) && File.Exists(maybeNormalized))
                    {
                        preferredPath = maybeNormalized;

                        if (!string.Equals(
                                Path.GetFullPath(maybeNormalized),
                                Path.GetFullPath(copiedIntoImports),
                                StringComparison.OrdinalIgnoreCase))
                        {
                            normalizedAbs = maybeNormalized;
                        }
                    }

                    progress?.Report(new ImportProgress
                    {
                        Cur = cur,
                        Total = total,
                        File = fileName,
                        Stage = ImportStage.NormalizingPass2,
                    });
                }

                // The tab path is made relative to the audio root. If `MakeRelative` yields
                // nothing, `Path.GetRelativePath` is used, and the result is canonicalized so
                // comparisons with existing clips line up.
                string rel = MakeRelative(preferredPath);
                if (string.IsNullOrWhiteSpace(rel))
                    rel = Path.GetRelativePath(_audioRootPath, preferredPath);
                rel = CanonRel(rel);

                // The layout's lists belong to the UI thread, which may be using them while this
                // import runs, so they are read and changed there.
                // A clip whose canonical path is already in this tab is skipped, so importing
                // twice never duplicates a tile.
                if (Dispatcher.Invoke(() => tab.Clips.Any(c =>
                        string.Equals(CanonRel(c.Path), rel, StringComparison.OrdinalIgnoreCase))))
                {
                    progress?.Report(new ImportProgress
                    {
                        Cur = cur,
                        Total = total,
                        File = fileName,
                        Stage = ImportStage.Skipped,
                        Detail = "Already in tab",
                    });
                    continue;
                }

                // A clip with the same canonical path in any tab, and a non-blank ID, lets the
                // same audio keep one ID across tabs.
                var existingGlobal = Dispatcher.Invoke(() => _layout.Tabs
                    .Where(t => t?.Clips != null)
                    .SelectMany(t => t.Clips)
                    .FirstOrDefault(c =>
                        string.Equals(CanonRel(c.Path), rel, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(c.ClipId)));

                string assignedId;
                // An existing ID is reused, trimmed and upper-cased, only if the registry accepts
                // it as valid; otherwise the registry issues a new ID keyed by the relative path.
                if (existingGlobal != null && cidRegistry.IsValidClipId(existingGlobal.ClipId))
                    assignedId = existingGlobal.ClipId.Trim().ToUpperInvariant();
                else
                    assignedId = cidRegistry.AssignNewForKey(rel);

                // The ID is reserved both in the registry and in the layout's `ReservedClipIds`.
                // The layout list is checked case-insensitively first so the same ID is never
                // stored twice.
                cidRegistry.Reserve(assignedId);
                Dispatcher.Invoke(() =>
                {
                    if (!_layout.ReservedClipIds.Contains(assignedId, StringComparer.OrdinalIgnoreCase))
                        _layout.ReservedClipIds.Add(assignedId);
                });

                progress?.Report(new ImportProgress
                {
                    Cur = cur,
                    Total = total,
                    File = fileName,
                    Stage = ImportStage.Adding,
                });

                string? normalizedRel = null;
                if (!string.IsNullOrWhiteSpace(normalizedAbs) && File.Exists(normalizedAbs))
                {
                    normalizedRel = MakeRelative(normalizedAbs);
                    if (string.IsNullOrWhiteSpace(normalizedRel))
                        normalizedRel = Path.GetRelativePath(_audioRootPath, normalizedAbs);
                    normalizedRel = CanonRel(normalizedRel);
                }

                // The clip is appended on the UI thread with no colour tag. The new tile appears
                // only after the tab is redrawn below.
                Dispatcher.Invoke(() => tab.Clips.Add(new ClipItem
                {
                    Path = rel,
                    NormalizedPath = normalizedRel,
                    ColorTag = "None",
                    ClipId = assignedId
                }));

                added++;
            }

            // The tab is redrawn once after the loop instead of once per file. Its panel is
            // cleared and `LoadedCount` reset before `RefreshPlaylistTab`, so tiles reload from
            // the start. A tab absent from `_tabs` still gets the model change and a dirty layout.
            if (added > 0)
            {
                Dispatcher.Invoke(() =>
                {
                    MarkLayoutDirty();

                    if (_tabs.TryGetValue(tabName, out var rt))
                    {
                        rt.Panel.Children.Clear();
                        rt.LoadedCount = 0;
                        RefreshPlaylistTab(tabName);
                    }

                    InvalidateSearchIndex();
                });
            }

            return added;
        }

        /// <summary>
        /// Returns the path inside `_Imports` that the import should use, or null if anything
        /// throws. It counts a reused file as Skipped and a real copy as Copied.
        /// </summary>
        private string CopyToImportsFolder(string sourceFile, string importsDir, ImportStats stats)
        {
            try
            {
                string srcFull = Path.GetFullPath(sourceFile);
                string importsFull = Path.GetFullPath(importsDir);

                // A source already inside `_Imports` is used where it is, with no copy. The
                // trailing separator stops a sibling folder such as `_Imports2` from matching.
                if (srcFull.StartsWith(importsFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    stats.Skipped++;
                    return srcFull;
                }

                string dest = Path.Combine(importsDir, Path.GetFileName(srcFull));

                // An existing file with the same name in _Imports is reused only when its content
                // is the same; another file of that name is copied as "name (2).ext" and so on.
                for (int n = 2; File.Exists(dest); n++)
                {
                    if (new FileInfo(dest).Length == new FileInfo(srcFull).Length &&
                        File.ReadAllBytes(dest).AsSpan().SequenceEqual(File.ReadAllBytes(srcFull)))
                    {
                        stats.Skipped++;
                        return dest;
                    }
                    dest = Path.Combine(importsDir, $"{Path.GetFileNameWithoutExtension(srcFull)} ({n}){Path.GetExtension(srcFull)}");
                }

                // With `overwrite` false, a file created at `dest` by someone else after the check
                // makes `Copy` throw. The catch below then returns null.
                File.Copy(srcFull, dest, overwrite: false);
                stats.Copied++;
                return dest;
            }
            catch
            {
                return null;
            }
        }

        private void Rescan_Click(object sender, RoutedEventArgs e)
        {
            // Rescanning needs an existing root. Otherwise the user is pointed to the menu command
            // and nothing is cleared.
            if (string.IsNullOrWhiteSpace(_audioRootPath) || !Directory.Exists(_audioRootPath))
            {
                MessageBox.Show("No Audio Root set. Use File > Set Audio Root...",
                                "BelteLin",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                return;
            }

            PopulateLibraryTabFromRoot(_audioRootPath);
            RefreshAllPlaylistTabs();
        }

        private void AudioDevice_Click(object sender, RoutedEventArgs e)
        {
            var win = new AudioDeviceWindow(_settings.AudioDeviceId) { Owner = this };
            bool? ok = win.ShowDialog();

            if (ok == true)
            {
                // A blank device selection is stored as "" and the settings are saved only when
                // the dialog returns true.
                _settings.AudioDeviceId = string.IsNullOrWhiteSpace(win.SelectedDeviceId) ? "" : win.SelectedDeviceId;
                SettingsStore.Save(_settings);
            }
        }

        private void MenuExit_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Discards every TabItem and runtime, then rebuilds them from the layout: the library tab
        /// first, then playlist tabs in layout order. Selection, tile loading, transport visibility
        /// and SFX visuals are reapplied afterwards, since all panels are new.
        /// </summary>
        private void BuildTabsUiFromLayout()
        {
            _tabs.Clear();
            TabsControl.Items.Clear();

            AddTabUi(LibraryTabName, isLibrary: true);

            int playable = 0;
            _allTileMetas.Clear();

            foreach (var t in _layout.Tabs)
            {
                if (string.IsNullOrWhiteSpace(t.Name)) continue;
                if (string.Equals(t.Name, LibraryTabName, StringComparison.OrdinalIgnoreCase)) continue;

                // In demo mode the library counts as one of `MaxTabs`, so only `MaxTabs - 1`
                // playlist tabs are built. For example, a `MaxTabs` of 2 gives one playlist tab,
                // and a value of 0 or 1 gives none. The clamp keeps the limit from going negative.
                if (!_license.IsLicensed && playable >= Math.Max(0, _license.MaxTabs - 1))
                    break;

                AddTabUi(t.Name.Trim(), isLibrary: false);
                playable++;
            }

            // `SelectTabByName` falls back to the library when the saved name is not among the
            // built tabs.
            SelectTabByName(!string.IsNullOrWhiteSpace(_layout.SelectedTabName) ? _layout.SelectedTabName : LibraryTabName);

            RefreshAllPlaylistTabs();

            // After the refresh, every panel is emptied and filled with only its first 60 pending
            // tiles. The rest load as the scroller nears its end.
            foreach (var rt in _tabs.Values)
            {
                rt.Panel.Children.Clear();
                rt.LoadedCount = 0;

                if (rt.PendingFiles != null && rt.PendingFiles.Count > 0)
                    LoadMoreTilesForTab(rt, 60);
            }

            ApplyTransportVisibility(_layout.ShowTransport);

            // SFX visuals are applied for every layout tab name, including tabs not built under
            // the demo limit.
            foreach (var t in _layout.Tabs)
                ApplySfxVisualsToTabTiles(t.Name);

            // The "+" tab is added last, and only when licensed, so it stays after all real tabs.
            if (_license.IsLicensed)
                AddPlusTabUi();
        }

        /// <summary>
        /// Copies a tile's colour tag into the matching clip of its source playlist tab, matched by
        /// canonical relative path. Library tiles, unknown tabs and files that cannot be made
        /// relative are ignored, and a blank colour is stored as "None". It does not mark the
        /// layout dirty.
        /// </summary>
        private void PersistTileColorToLayout(TileMeta meta)
        {
            if (string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return;

            var tab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, meta.SourceTabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null) return;

            tab.Clips ??= new List<ClipItem>();

            string rel = MakeRelative(meta.FilePath);
            if (string.IsNullOrWhiteSpace(rel)) return;

            var item = tab.Clips.FirstOrDefault(c => string.Equals(CanonRel(c.Path), CanonRel(rel), StringComparison.OrdinalIgnoreCase));
            if (item == null) return;

            item.ColorTag = string.IsNullOrWhiteSpace(meta.ColorTag) ? "None" : meta.ColorTag;
        }

        private bool IsPlaylistVisualTab(string? tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName)) return false;
            if (string.Equals(tabName, LibraryTabName, StringComparison.OrdinalIgnoreCase)) return false;

            var layoutTab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));

            // True only for a layout tab with `IsPlaylist` set and `IsSfxTab` not set. Blank
            // names, the library and names missing from the layout all give false.
            return layoutTab?.IsPlaylist == true && layoutTab?.IsSfxTab != true;
        }

        private void ApplyTabPresentation(TabRuntime rt)
        {
            if (rt == null || rt.Panel == null) return;

            bool playlistMode = IsPlaylistVisualTab(rt.Name);

            rt.Panel.Margin = playlistMode
                ? new Thickness(6, 8, 6, 8)
                : new Thickness(6);

            // `ViewportWidth` is 0 before the scroller has been laid out, so `ActualWidth` is used
            // instead.
            double viewportWidth = rt.Scroller?.ViewportWidth ?? 0;
            if (viewportWidth <= 0 && rt.Scroller != null)
                viewportWidth = rt.Scroller.ActualWidth;

            // Playlist rows fill the viewport minus 28 for margins and the scrollbar, but are
            // never narrower than 520. For example, a viewport of 900 gives 872, and one of 400
            // gives 520.
            double listWidth = Math.Max(520, viewportWidth - 28);

            foreach (var child in rt.Panel.Children)
            {
                // Only Button children are resized: 72-high full-width rows in playlist mode, and
                // fixed 220 by 125 tiles otherwise.
                if (child is not Button b) continue;

                if (playlistMode)
                {
                    b.Width = listWidth;
                    b.Height = 72;
                    b.Margin = new Thickness(8, 4, 8, 4);
                }
                else
                {
                    b.Width = 220;
                    b.Height = 125;
                    b.Margin = new Thickness(8);
                }
            }
        }

        private void AddTabUi(string tabName, bool isLibrary)
        {
            var tabItem = new TabItem
            {
                Header = BuildTabHeader(tabName, isLibrary),
                Tag = tabName
            };

            tabItem.ContextMenu = BuildTabHeaderContextMenu(tabName);

            var tilesPanel = new WrapPanel
            {
                Margin = new Thickness(6),
                Background = Brushes.Transparent
            };

            tilesPanel.AllowDrop = true;
            tilesPanel.PreviewMouseLeftButtonDown += Tiles_PreviewMouseLeftButtonDown;
            tilesPanel.PreviewMouseMove += Tiles_PreviewMouseMove;
            tilesPanel.DragOver += Tiles_DragOver;
            tilesPanel.Drop += Tiles_Drop;

            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = tilesPanel,
                Background = new SolidColorBrush(Color.FromRgb(20, 24, 36))
            };

            // Lazy loading: when more files are pending than loaded and the view is within 200 of
            // the bottom, 30 more tiles are added. For example, an extent of 2000, a viewport of
            // 600 and an offset of 1250 give 2050, which is at least 2000, so a batch is loaded.
            scroller.ScrollChanged += (s, ev) =>
            {
                var key = tabItem.Tag as string ?? "";
                if (!_tabs.TryGetValue(key, out var rt)) return;

                if (rt.PendingFiles.Count > rt.LoadedCount)
                {
                    if (s is not ScrollViewer sv) return;
                    if (sv.VerticalOffset + sv.ViewportHeight + 200 >= sv.ExtentHeight)
                        LoadMoreTilesForTab(rt, 30);
                }
            };

            // A click inside the scroller that does not land within a Button clears the tile
            // selection.
            scroller.PreviewMouseLeftButtonDown += (s, ev) =>
            {
                var btn = FindAncestor<Button>(ev.OriginalSource as DependencyObject);
                if (btn == null)
                    ClearSelection();
            };

            tabItem.Content = scroller;
            TabsControl.Items.Add(tabItem);

            var runtime = new TabRuntime(tabName, isLibrary, tabItem, tilesPanel, scroller);
            // Assigning by key replaces any earlier runtime under the same name.
            _tabs[tabName] = runtime;

            // Presentation is reapplied on resize. Playlist-mode tabs also reapply it on every
            // scroll change, so row widths follow viewport changes such as the vertical scrollbar
            // appearing.
            scroller.SizeChanged += (_, __) => ApplyTabPresentation(runtime);
            scroller.ScrollChanged += (_, __) =>
            {
                if (IsPlaylistVisualTab(runtime.Name))
                    ApplyTabPresentation(runtime);
            };

            ApplyTabPresentation(runtime);
        }

        /// <summary>
        /// Selects a tab by its Tag, matched case-insensitively. A blank name means the library,
        /// and an unknown name falls back to the library. If neither is present, the selection is
        /// left unchanged.
        /// </summary>
        private void SelectTabByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                name = LibraryTabName;

            foreach (var o in TabsControl.Items)
            {
                if (o is TabItem ti && ti.Tag is string s && string.Equals(s, name, StringComparison.OrdinalIgnoreCase))
                {
                    TabsControl.SelectedItem = ti;
                    return;
                }
            }

            foreach (var o in TabsControl.Items)
            {
                if (o is TabItem ti && ti.Tag is string s && string.Equals(s, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                {
                    TabsControl.SelectedItem = ti;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the selected tab's name: the Tag if it is a non-blank string, otherwise a string
        /// header, otherwise the first TextBlock's text in a StackPanel header. It returns null
        /// when nothing usable is selected.
        /// </summary>
        private string? GetSelectedTabName()
        {
            if (TabsControl.SelectedItem is TabItem ti)
            {
                if (ti.Tag is string tagStr && !string.IsNullOrWhiteSpace(tagStr))
                    return tagStr;

                if (ti.Header is string s && !string.IsNullOrWhiteSpace(s))
                    return s;

                if (ti.Header is StackPanel sp)
                {
                    var tb = sp.Children.OfType<TextBlock>().FirstOrDefault();
                    if (tb != null && !string.IsNullOrWhiteSpace(tb.Text))
                        return tb.Text;
                }
            }
            return null;
        }

        private void PopulateLibraryTabFromRoot(string rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath)) return;

            if (!_tabs.TryGetValue(LibraryTabName, out var libRuntime)) return;
            // The panel is cleared before the directory check, so a vanished root leaves the
            // library tab showing no tiles.
            libRuntime.Panel.Children.Clear();

            if (!Directory.Exists(rootPath)) return;

            // The search is recursive. Extensions are lower-cased before lookup in
            // `AudioExtensions`, so ".WAV" and ".wav" are treated alike.
            var files = Directory.EnumerateFiles(rootPath, "*.*", SearchOption.AllDirectories);
            var filtered = new List<string>();
            foreach (var f in files)
            {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (Array.IndexOf(AudioExtensions, ext) >= 0)
                    filtered.Add(f);
            }
            // The sort is by file name alone with ordinal comparison, so it is case-sensitive and
            // ignores folders. For example, "B.wav" sorts before "a.wav".
            filtered.Sort((a, b) => string.Compare(Path.GetFileName(a), Path.GetFileName(b), StringComparison.Ordinal));

            // In demo mode only the first `MaxClips` files after sorting are kept.
            int maxLoad = _license.IsLicensed ? int.MaxValue : _license.MaxClips;
            libRuntime.PendingFiles = filtered.Take(maxLoad).ToList();

            libRuntime.LoadedCount = 0;
            // The first 50 tiles are loaded now and the rest on scroll. Durations load in the
            // background, and the search index is invalidated because the library contents
            // changed.
            LoadMoreTilesForTab(libRuntime, 50);
            PreloadDurationsForTabAsync(libRuntime);
            InvalidateSearchIndex();
        }

        private void RefreshAllPlaylistTabs()
        {
            // The tile metadata is cleared before every playlist tab is refreshed.
            _allTileMetas.Clear();
            // The loop runs over a copy of the list, so changes to `_layout.Tabs` during a refresh
            // cannot invalidate its enumeration. Blank names and names equal to the library's are
            // skipped, and names are trimmed to match the keys `BuildTabsUiFromLayout` uses.
            var layoutTabs = _layout.Tabs.ToList();
            foreach (var t in layoutTabs)
            {
                if (string.IsNullOrWhiteSpace(t.Name)) continue;
                if (string.Equals(t.Name, LibraryTabName, StringComparison.OrdinalIgnoreCase)) continue;

                RefreshPlaylistTab(t.Name.Trim());
            }
        }
    }
}
