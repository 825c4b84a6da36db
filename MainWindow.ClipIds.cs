/*
 * Keeps clip identity, hotkeys and remote triggering consistent between the persisted show model
 * and the on-screen tiles, and adds the window's play log, import normalization, save prompt and
 * transport helpers. Two copies of each clip are kept in step: ClipItem entries in _layout.Tabs,
 * which are saved, and TileMeta objects in _allTileMetas, which back the buttons. Each new ClipId
 * is issued by RemoteServices.ClipIds, reserved there and added to _layout.ReservedClipIds. Tiles
 * are matched to ClipItems by ClipId or by the CanonRel form of their relative path. Any change to
 * the model calls MarkLayoutDirty, and hotkey edits also save the show at once.
 */
using BroadcastPlayout.RemoteControl;
using BelteLin.Audio;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Shapes;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Path = System.IO.Path;

namespace BroadcastPlayout
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Gives one hotkey to every tile and ClipItem that shares meta's ClipId. The hotkey is
        /// trimmed and upper-cased, so " f5 " becomes "F5"; blank input becomes null and clears the
        /// hotkey. Other clips that hold the same key lose it before it is applied, so a key never
        /// ends up on two clips. Ends by saving the show file silently.
        /// </summary>
        private void SetHotkeyForClipId(TileMeta meta, string hotkey)
        {
            if (meta == null) return;

            // Make sure clipId exists (legacy safety)
            EnsureClipIdForTile(meta);
            // If the tile still has no ClipId after EnsureClipIdForTile, there is nothing to key
            // the hotkey to, so nothing changes.
            if (string.IsNullOrWhiteSpace(meta.ClipId))
                return;

            hotkey = string.IsNullOrWhiteSpace(hotkey) ? null : hotkey.Trim().ToUpperInvariant();

            // If a hotkey is being applied, enforce "no duplicates" hotkeys:
            // One hotkey can only belong to ONE clipId across the whole app.
            if (!string.IsNullOrWhiteSpace(hotkey))
            {
                // 1) Clear the hotkey from any OTHER TileMeta that currently uses it
                foreach (var m in _allTileMetas)
                {
                    if (m == null) continue;
                    // Tiles that share this ClipId, such as the same clip placed on another tab,
                    // are skipped here because step 3 sets their hotkey anyway.
                    if (string.Equals(m.Hotkey, hotkey, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(m.ClipId, meta.ClipId, StringComparison.OrdinalIgnoreCase))
                    {
                        // The other clip's runtime map entries are dropped first, so the key
                        // cannot go on firing that clip while step 5 points it at this one.
                        RemoveHotkeyMappingsForClipId(m.ClipId);
                        m.Hotkey = null;
                        RefreshHotkeyBadge(m);
                    }
                }

                // 2) Clear the hotkey from any OTHER ClipItem that currently uses it (EVEN IF CONCEALED)
                foreach (var tab in _layout.Tabs)
                {
                    if (tab?.Clips == null) continue;
                    foreach (var ci in tab.Clips)
                    {
                        if (ci == null) continue;
                        // ClipItems are checked on every tab, including ones with no tile on
                        // screen, so a saved duplicate cannot come back when the show is reloaded.
                        if (string.Equals(ci.Hotkey, hotkey, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(ci.ClipId, meta.ClipId, StringComparison.OrdinalIgnoreCase))
                        {
                            ci.Hotkey = null;
                        }
                    }
                }
            }

            // 3) Apply to ALL TileMetas with this clipId (including duplicates across tabs)
            foreach (var m in _allTileMetas.Where(m => m != null && string.Equals(m.ClipId, meta.ClipId, StringComparison.OrdinalIgnoreCase)))
            {
                // Every tile copy shows the same badge text.
                m.Hotkey = hotkey;
                RefreshHotkeyBadge(m);
            }

            // 4) Apply to ALL ClipItems with this clipId ALSO IF CONCEALED
            foreach (var tab in _layout.Tabs)
            {
                if (tab?.Clips == null) continue;
                foreach (var ci in tab.Clips)
                {
                    if (ci == null) continue;
                    if (string.Equals(ci.ClipId, meta.ClipId, StringComparison.OrdinalIgnoreCase))
                    {
                        ci.Hotkey = hotkey;
                    }
                }
            }

            // 5) Update runtime hotkey map
            RemoveHotkeyMappingsForClipId(meta.ClipId);

            // Only strings that TryParseFKey accepts get a runtime key. Other text is still stored
            // on the tiles and ClipItems but cannot be pressed.
            if (!string.IsNullOrWhiteSpace(hotkey) && TryParseFKey(hotkey, out Key k))
            {
                // The map holds one tile per key. Any tile with this ClipId works, because each
                // one points at the same clip.
                _hotkeyMap[k] = meta;
            }

            MarkLayoutDirty();
            // Saved straight away rather than left dirty. Without a show path the save does
            // nothing and the change stays marked dirty.
            SaveLayoutSilentlyIfPossible();
        }


        /// <summary>
        /// Blank ids are ignored, so tiles without a ClipId never match.
        /// </summary>
        private void RemoveHotkeyMappingsForClipId(string clipId)
        {
            if (string.IsNullOrWhiteSpace(clipId)) return;
            // The keys are copied into a list first because removing entries from a Dictionary
            // while enumerating it throws InvalidOperationException.
            foreach (Key k in _hotkeyMap.Where(kv => kv.Value != null && string.Equals(kv.Value.ClipId, clipId, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key).ToList())
            {
                _hotkeyMap.Remove(k);
            }
        }





        /// <summary>
        /// Appends one CSV row per play to a log file named after the local date, so each calendar
        /// day gets its own file.
        /// </summary>
        private void AppendPlayLogCsv(PlayLogEntry entry)
        {
            try
            {
                var logsDir = GetLogsDir();
                Directory.CreateDirectory(logsDir);

                var fileName = $"playlog_{DateTime.Now:yyyy-MM-dd}.csv";
                var path = Path.Combine(logsDir, fileName);

                // Checked before the stream is opened, because FileMode.Append creates the file
                // and the header would otherwise be skipped.
                bool newFile = !File.Exists(path);

                // UTF8 without BOM is fine for CSV in most places
                using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                using var sw = new StreamWriter(fs, new UTF8Encoding(false));

                if (newFile)
                {
                    sw.WriteLine(
                        "PlayedAtLocal,ClipId,DisplayName,SourcePath,PlaybackPath,WasNormalized,ClipTotalDuration,SegmentDuration,ActualDurationPlayed");
                }

                // Durations are written as seconds with two decimals in the invariant culture, so
                // 83.456 s becomes "83.46" whatever the regional settings. WasNormalized is
                // written as True or False.
                string row =
                    $"{entry.PlayedAtLocal:yyyy-MM-dd HH:mm:ss}," +
                    $"{Escape(entry.ClipId)}," +
                    $"{Escape(entry.DisplayName)}," +
                    $"{Escape(entry.SourcePath)}," +
                    $"{Escape(entry.PlaybackPath)}," +
                    $"{entry.WasNormalized}," +
                    $"{entry.ClipTotalDuration.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture)}," +
                    $"{entry.SegmentDuration.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture)}," +
                    $"{entry.ActualDurationPlayed.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture)}";

                sw.WriteLine(row);
            }
            catch
            {
                // Logging must never break playback
            }
        }

        /// <summary>
        /// Applies CSV quoting. A field with a comma or a double quote is wrapped in quotes and its
        /// quotes are doubled, so a,"b" becomes "a,""b""". Null and empty both become an empty
        /// field.
        /// </summary>
        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Contains(",") || value.Contains("\""))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }



        /// <summary>
        /// Gives a tile a ClipId if it has none, then copies that id onto the matching ClipItem so
        /// the id is saved with the show.
        /// </summary>
        private void EnsureClipIdForTile(TileMeta meta)
        {
            if (meta == null) return;

            // Already assigned
            if (!string.IsNullOrWhiteSpace(meta.ClipId)) return;

            // Assign now (legacy migration / safety)
            AssignClipIdIfNeeded(meta);

            // Also persist into the model if possible
            var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, meta.SourceTabName, StringComparison.OrdinalIgnoreCase));
            // When the tile's tab is not in the layout (the library tab, for example), the tile
            // keeps its new id but nothing is written to the model.
            if (tab == null) return;

            // FilePath is full, so it is made root-relative before it is compared with c.Path.
            var canonPath = CanonRel(MakeRelative(meta.FilePath));
            // Compared case-insensitively on CanonRel forms, so "./Jingles\Intro.wav" and
            // "jingles/intro.wav" match.
            var clip = tab.Clips?.FirstOrDefault(c => string.Equals(CanonRel(c.Path), canonPath, StringComparison.OrdinalIgnoreCase));
            // The layout is marked dirty only when a ClipItem was actually updated.
            if (clip != null)
            {
                clip.ClipId = meta.ClipId;
                MarkLayoutDirty();
            }
        }


        /// <summary>
        /// Issues a fresh ClipId from the registry for a tile that has none. An existing id is
        /// never replaced.
        /// </summary>
        private void AssignClipIdIfNeeded(TileMeta meta)
        {
            if (meta == null) return;
            if (!string.IsNullOrWhiteSpace(meta.ClipId)) return;

            // The registry issues ids from a new Guid each time, so repeated calls do not produce
            // the same input.
            var reg = RemoteServices.ClipIds;

            // Assign new ClipID for this tile
            meta.ClipId = reg.AssignNew(Guid.NewGuid());

            // Reserve it so no other tile/profile can reuse it
            reg.Reserve(meta.ClipId);
            // The list is created on first use, and the id is added only if it is not already
            // there (ignoring case), so it holds no duplicates.
            _layout.ReservedClipIds ??= new List<string>();
            if (!_layout.ReservedClipIds.Contains(meta.ClipId, StringComparer.OrdinalIgnoreCase))
                _layout.ReservedClipIds.Add(meta.ClipId);
        }


        /// <summary>
        /// Starts or stops remote TCP control to match the EnableRemoteControl setting, using port
        /// 7000. Does nothing when no remote service exists.
        /// </summary>
        private void ApplyRemoteControlFromSettings()
        {
            try
            {
                var remote = RemoteServices.Remote;
                if (remote == null) return;

                if (_settings.EnableRemoteControl)
                    remote.StartTcp(7000);
                else
                    remote.StopTcp();
            }
            catch (Exception ex)
            {
                // A failure to start or stop is shown as a warning and not thrown, so the caller
                // goes on. The setting itself is not changed.
                MessageBox.Show(
                    "Remote Control could not be enabled:\n\n" + ex.Message +
                    "\n\nCheck the Output window for details.",
                    "BelteLin Remote Control",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }







        /// <summary>
        /// Returns true when the caller may go on to load another show and false when the user
        /// cancelled. True is returned at once while shows are being switched, while a save prompt
        /// is already active, or when there are no unsaved changes.
        /// </summary>
        private bool PromptSaveIfDirty()
        {
            // We can only "save" if we have a Show opened AND it is licensed (writable).
            // In Demo Mode, the Show is view-only — so do NOT offer Yes/No/Cancel.
            if (_isSwitchingShows) return true;
            if (_savePromptInProgress) return true;
            if (!_layoutDirty)
                return true;
            // Demo mode: demo shows are read-only, so the only valid answer is "yes, discard".
            if (!_license.IsLicensed &&
                !string.IsNullOrWhiteSpace(_layoutFilePath) &&
                !IsDemoShowWriteAllowed(_layoutFilePath))
            {
                // Only Yes or No is offered here, because a demo show that cannot be written has
                // no save option. Yes discards the changes.
                var discardDemo = MessageBox.Show(
                    this,
                    "This Show is read-only in BelteLin Demo Mode, so your changes cannot be saved.\n\n" +
                    "Discard the changes and load another Show?",
                    "BelteLin — Demo Mode",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                return discardDemo == MessageBoxResult.Yes;
            }

            // Yes saves first, No discards, and Cancel stops the load.
            var result = MessageBox.Show(
                this,
                "You have unsaved changes.\n\nSave before loading another show?",
                "BelteLin",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Cancel)
                return false;

            // When the save fails, its false result stops the load, so the changes are not lost.
            if (result == MessageBoxResult.Yes)
                return SaveIfPossibleForPrompt();

            // No
            return true;
        }




        /// <summary>
        /// Picks where transport stepping starts in a tab's ordered list of buttons. It tries, in
        /// order: the clip now playing, the last played path, the single selected tile, and then
        /// index 0. It returns false only when the tab has no buttons.
        /// </summary>
        private bool TryGetTransportCurrentIndex(string tabName, out int idx)
        {
            idx = 0;

            var buttonsInOrder = GetTransportButtonsForTab(tabName);
            if (buttonsInOrder.Count == 0)
                return false;

            // 1) If something is currently playing in this tab, follow it
            if (_currentPlayingMeta != null && !string.IsNullOrWhiteSpace(_currentPlayingMeta.FilePath))
            {
                // The playing tile may be on another tab. A negative index means its path is not
                // among this tab's buttons, so the next rule is tried.
                int playingIdx = FindIndexForPath(buttonsInOrder, _currentPlayingMeta.FilePath);
                if (playingIdx >= 0)
                {
                    idx = playingIdx;
                    return true;
                }
            }

            // 2) If we previously played a clip, follow that
            if (!string.IsNullOrWhiteSpace(_lastPlayedPath))
            {
                int lastIdx = FindIndexForPath(buttonsInOrder, _lastPlayedPath);
                if (lastIdx >= 0)
                {
                    idx = lastIdx;
                    return true;
                }
            }

            // 3) If a single selected tile is in this tab, start from it
            if (_selectedTiles.Count == 1)
            {
                // Used only when exactly one tile is selected and it belongs to this tab, since
                // several selected tiles give no single start point.
                var meta = _selectedTiles.First();
                if (string.Equals(meta.SourceTabName, tabName, StringComparison.OrdinalIgnoreCase))
                {
                    int selIdx = FindIndexForPath(buttonsInOrder, meta.FilePath);
                    if (selIdx >= 0)
                    {
                        idx = selIdx;
                        return true;
                    }
                }
            }

            // 4) Default: start at top
            idx = 0;
            return true;
        }



        /// <summary>
        /// A program handle counts as playing even while it is paused. Without a handle, the output
        /// device must report Playing and a current path must be set.
        /// </summary>
        private bool IsProgramPlayingNow()
        {
            if (_programHandle != null) return true;

            return _output != null &&
                   _output.PlaybackState == PlaybackState.Playing &&
                   !string.IsNullOrWhiteSpace(_currentlyPlayingPath);
        }

        /// <summary>
        /// With a handle, its own IsPaused flag decides. Otherwise the output device must report
        /// Paused.
        /// </summary>
        private bool IsProgramPausedNow()
        {
            if (_programHandle != null)
                return _programHandle.IsPaused;

            return _output != null && _output.PlaybackState == PlaybackState.Paused;
        }

        /// <summary>
        /// Stops the play stopwatch so the UI's elapsed time stands still during a pause. Errors
        /// are ignored so pausing the clock never breaks playback.
        /// </summary>
        private void PauseProgramUiClock()
        {
            try
            {
                if (_playSw != null && _playSw.IsRunning)
                    _playSw.Stop();
            }
            catch { }
        }

        /// <summary>
        /// Restarts the same stopwatch without resetting it, so elapsed time carries on from where
        /// it paused.
        /// </summary>
        private void ResumeProgramUiClock()
        {
            try
            {
                if (_playSw != null && !_playSw.IsRunning)
                    _playSw.Start();
            }
            catch { }
        }



        /// <summary>
        /// Repairs a loaded layout in two passes. First it keeps only the first ClipItem for each
        /// canonical path within each tab. Then it gives a new id to every ClipItem whose ClipId is
        /// missing or already used by an earlier item anywhere in the show. If anything changed,
        /// the show is marked dirty and the playlist tabs are rebuilt.
        /// </summary>
        private void CleanupDuplicateClipIds()
        {
            var reg = RemoteServices.ClipIds;

            var seenClipIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int changes = 0;

            // --- Dedupe within each profile tab by FILE PATH (robust key) ---
            foreach (var tab in _layout.Tabs)
            {
                if (tab?.Clips == null) continue;

                var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var deduped = new List<ClipItem>();

                foreach (var ci in tab.Clips)
                {
                    // ClipItems whose canonical path is blank are left out of deduped too, but
                    // they do not count as changes. They disappear only when some other difference
                    // in count makes the list get replaced.
                    var rel = CanonRel(ci.Path);
                    if (string.IsNullOrWhiteSpace(rel)) continue;

                    if (seenPaths.Contains(rel))
                    {
                        changes++;
                        continue;
                    }

                    seenPaths.Add(rel);
                    deduped.Add(ci);
                }

                // The list is replaced only when something was dropped, so tabs that are already
                // clean keep their original list object.
                if (tab.Clips.Count != deduped.Count)
                    tab.Clips = deduped;
            }

            // --- Ensure uniqueness per ClipId (including remapped duplicates across profiles) ---
            seenClipIds.Clear();
            // Tabs are walked in layout order, so the first ClipItem to use an id keeps it and
            // each later item with the same id gets a new one.
            foreach (var tab in _layout.Tabs)
            {
                if (tab?.Clips == null) continue;

                foreach (var ci in tab.Clips)
                {
                    // missing => assign (+ reserve)
                    if (string.IsNullOrWhiteSpace(ci.ClipId))
                    {
                        ci.ClipId = reg.AssignNew(Guid.NewGuid());
                        reg.Reserve(ci.ClipId);
                        _layout.ReservedClipIds ??= new();
                        if (!_layout.ReservedClipIds.Contains(ci.ClipId, StringComparer.OrdinalIgnoreCase))
                            _layout.ReservedClipIds.Add(ci.ClipId);
                        changes++;
                        continue;
                    }

                    // duplicate => reassign a new unique id (never silently reuse the duplicate)
                    if (seenClipIds.Contains(ci.ClipId))
                    {
                        // Each new id is reserved in the registry and in ReservedClipIds, the same
                        // way as for a missing id.
                        ci.ClipId = reg.AssignNew(Guid.NewGuid());
                        reg.Reserve(ci.ClipId);
                        _layout.ReservedClipIds ??= new();
                        if (!_layout.ReservedClipIds.Contains(ci.ClipId, StringComparer.OrdinalIgnoreCase))
                            _layout.ReservedClipIds.Add(ci.ClipId);
                        changes++;
                        continue;
                    }

                    seenClipIds.Add(ci.ClipId);
                }
            }

            if (changes > 0)
            {
                MarkLayoutDirty();

                // Rebuild tabs so runtime TileMeta/HostButton/Tag match persisted values
                foreach (var name in _tabs.Keys.ToList())
                {
                    if (string.Equals(name, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    RefreshPlaylistTab(name);
                }
            }
        }

        /// <summary>
        /// Presses a clip's tile as if it were clicked, for remote or other programmatic callers.
        /// Returns false when no tile has the id or the tile has no button, and true once the click
        /// has been run, even if playback did not start.
        /// </summary>
        public bool TriggerClipById(string clipId, TriggerSource source, string remoteFrom = null)
        {
            if (string.IsNullOrWhiteSpace(clipId)) return false;
            // Trimmed and upper-cased first, so " ab12 " and "AB12" find the same tile. The lookup
            // itself also ignores case.
            clipId = clipId.Trim().ToUpperInvariant();

            // Dispatcher safety
            if (!this.Dispatcher.CheckAccess())
            {
                // Calls from other threads run synchronously on the UI thread and pass back its
                // result. The recursive call gets the already normalized id.
                return this.Dispatcher.Invoke(() =>
                    TriggerClipById(clipId, source, remoteFrom));
            }

            var meta = FindTileMetaByClipId(clipId);
            if (meta == null)
            {
                LogRemote($"NOTFOUND {clipId} src={source} from={remoteFrom}");
                return false; // REAL failure (no button can be pressed)
            }

            if (meta.HostButton != null)
            {
                LogRemote($"TRIGGER {clipId} src={source} from={remoteFrom}");

                if (string.IsNullOrWhiteSpace(meta.ClipId))
                {
                    AssignClipIdIfNeeded(meta);

                    var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, meta.SourceTabName, StringComparison.OrdinalIgnoreCase));
                    var canonPath = CanonRel(meta.FilePath);
                    var clip = tab?.Clips?.FirstOrDefault(c => string.Equals(CanonRel(c.Path), canonPath, StringComparison.OrdinalIgnoreCase));
                    if (clip != null)
                    {
                        clip.ClipId = meta.ClipId;
                        MarkLayoutDirty();
                    }
                }

                // The flag is raised only for the length of the simulated click. It is cleared in
                // finally, so an exception in Tile_Click cannot leave it set.
                _isProgrammaticTrigger = true;
                try
                {
                    Tile_Click(meta.HostButton, new RoutedEventArgs(Button.ClickEvent));

                    // The playing visuals are applied only when the click actually made this
                    // button the current one.
                    if (ReferenceEquals(_currentPlayingButton, meta.HostButton) && _currentPlayingMeta != null)
                    {
                        // Visuals
                        _currentPlayingMeta.Card.Background = TilePlayingBg;
                        _currentPlayingMeta.Card.BorderBrush = TilePlayingBorder;
                        _currentPlayingMeta.PlayingBadge.Visibility = Visibility.Visible;
                    }
                }
                finally { _isProgrammaticTrigger = false; }

                return true;
            }

            LogRemote($"NOBUTTON {clipId} src={source} from={remoteFrom}");
            return false; // button wasn't realised
        }

        // ---------------- Core Helpers ----------------

        private bool IsInVisualTree(DependencyObject obj)
        {
            // True when the element has a visual parent. A root element or a detached element
            // gives false.
            return VisualTreeHelper.GetParent(obj) != null;
        }

        private void LogRemote(string msg)
        {
        }

        /// <summary>
        /// Returns the first tile in _allTileMetas whose ClipId matches, ignoring case. When the
        /// same clip sits on several tabs, list order decides which tile is returned.
        /// </summary>
        private TileMeta FindTileMetaByClipId(string clipId)
        {
            if (_allTileMetas == null) return null;

            foreach (var m in _allTileMetas)
            {
                if (!string.IsNullOrWhiteSpace(m.ClipId) &&
                    string.Equals(m.ClipId, clipId, StringComparison.OrdinalIgnoreCase))
                {
                    return m;
                }
            }

            return null;
        }




        /// <summary>
        /// Puts a relative path into one comparable form: backslashes become slashes, surrounding
        /// whitespace is trimmed, and every leading "./" is removed. " .\Jingles\Intro.wav" becomes
        /// "Jingles/Intro.wav". Letter case is kept, so callers compare with OrdinalIgnoreCase.
        /// </summary>
        private static string CanonRel(string rel)
        {
            if (string.IsNullOrWhiteSpace(rel)) return "";
            rel = rel.Replace('\\', '/').Trim();
            while (rel.StartsWith("./")) rel = rel.Substring(2);
            return rel;
        }



        /// <summary>
        /// Returns the path playback should use for an imported file. That is a cached WAV under
        /// _Imports/_Normalized when normalizing on import is enabled and ffmpeg is available. In
        /// every other case, including a failed conversion, the copied file itself is returned.
        /// </summary>
        private string NormalizeImportedFileIfEnabled(string copiedFullPath)
        {
            if (!_settings.NormalizeOnImport) return copiedFullPath;

            if (!FfmpegUtil.IsFfmpegAvailable())
                return copiedFullPath;

            var importsDir = Path.Combine(_audioRootPath, "_Imports");
            var normalizedDir = Path.Combine(importsDir, "_Normalized");
            Directory.CreateDirectory(normalizedDir);

            var baseName = Path.GetFileNameWithoutExtension(copiedFullPath);

            var rel = MakeRelative(copiedFullPath);
            // Used when MakeRelative gives nothing, so the hash below always has a path relative
            // to the audio root.
            if (string.IsNullOrWhiteSpace(rel)) rel = Path.GetRelativePath(_audioRootPath, copiedFullPath);
            rel = CanonRel(rel);

            // Takes the first 6 hex characters (24 bits) of the SHA-256 of the canonical relative
            // path, so two sources with the same file name in different folders get different
            // cache names.
            string ShortHash6(string s)
            {
                var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s ?? ""));
                return Convert.ToHexString(hash).Substring(0, 6);
            }


            bool convertOnly = LoudnessPresetMap.IsConvertOnly(_settings.LoudnessTarget);

            // IMPORTANT: avoid collisions between different source files with same name
            string normalizedName;
            // Convert-only files carry "__C__" in the name and normalized files carry "__N" plus
            // the integer target. If ToIntegratedLufs returns -23, Intro.wav is cached as
            // Intro__N-23__ followed by six hex characters and ".wav".
            if (convertOnly)
            {
                normalizedName = baseName + "__C__" + ShortHash6(rel) + ".wav";
            }
            else
            {
                int lufs = LoudnessPresetMap.ToIntegratedLufs(_settings.LoudnessTarget);
                // Include target in cache fingerprint so switching presets doesn't reuse old results
                normalizedName = $"{baseName}__N{lufs}__{ShortHash6(rel)}.wav";
            }


            var normalizedFullPath = Path.Combine(normalizedDir, normalizedName);

            // An existing file is reused without checking it. FfmpegUtil writes it through a
            // temp file renamed on success, so a failed earlier run leaves none behind.
            if (File.Exists(normalizedFullPath))
                return normalizedFullPath;

            try
            {
                if (convertOnly)
                {
                    FfmpegUtil.ConvertToBroadcastWav(copiedFullPath, normalizedFullPath);
                }
                else
                {
                    int lufs = LoudnessPresetMap.ToIntegratedLufs(_settings.LoudnessTarget);
                    double tp = _settings.LoudnessTruePeakDbtp;
                    FfmpegUtil.NormalizeTwoPass(copiedFullPath, normalizedFullPath, lufs, tp);
                }

                return normalizedFullPath;
            }
            catch
            {
                // Any conversion error falls back to the unprocessed copy, so an import still
                // succeeds without ffmpeg output.
                return copiedFullPath;
            }
        }




        /// <summary>
        /// Writes a tile's colour tag to its ClipItem in the layout. Library tiles and tiles whose
        /// tab or ClipItem cannot be found are left alone.
        /// </summary>
        private void PersistTileColorToModel(TileMeta meta, string colorTag)
        {
            if (meta == null) return;

            var tabName = meta.SourceTabName ?? "";
            if (string.IsNullOrWhiteSpace(tabName) ||
                string.Equals(tabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return;

            var tab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tab?.Clips == null) return;

            // FilePath is absolute, so it is made root-relative and canonical before being
            // compared with ClipItem.Path.
            var rel = CanonRel(MakeRelative(meta.FilePath));
            var found = tab.Clips.FirstOrDefault(c =>
                string.Equals(CanonRel(c.Path), rel, StringComparison.OrdinalIgnoreCase));

            if (found != null)
            {
                // A blank colour is stored as "None", the same sentinel that ClipQualityScore
                // treats as no colour. The show is marked changed only when the tag changes.
                var tag = string.IsNullOrWhiteSpace(colorTag) ? "None" : colorTag;
                if (string.Equals(string.IsNullOrWhiteSpace(found.ColorTag) ? "None" : found.ColorTag, tag, StringComparison.Ordinal)) return;
                found.ColorTag = tag;
                MarkLayoutDirty();
            }
        }




        /// <summary>
        /// Rates how much user data a ClipItem carries: 10 for a ClipId, 5 for a real colour, 2 for
        /// an alias and 2 for any trim point. The highest possible score is 19. An item with a
        /// ClipId and an alias scores 12.
        /// </summary>
        private static int ClipQualityScore(ClipItem c)
        {
            int score = 0;

            // Prefer entries with a ClipId (stable identity)
            if (!string.IsNullOrWhiteSpace(c.ClipId)) score += 10;

            // Prefer explicit color (not None)
            if (!string.IsNullOrWhiteSpace(c.ColorTag) &&
                !string.Equals(c.ColorTag, "None", StringComparison.OrdinalIgnoreCase))
                score += 5;

            // Prefer alias (user-customised)
            if (!string.IsNullOrWhiteSpace(c.Alias)) score += 2;

            // Prefer trims defined
            if (c.InSec.HasValue || c.OutSec.HasValue) score += 2;

            return score;
        }

        /// <summary>
        /// Makes sure every ClipItem in the current show has a valid ClipId, and returns true if
        /// anything had to change. All ids the show already holds are reserved in the registry
        /// first, so the registry knows them before any new id is issued.
        /// </summary>
        private bool EnsureClipIdsForProfile()
        {
            var reg = RemoteServices.ClipIds;

            // Reserve everything currently used by THIS profile (including reserved IDs)
            if (_layout.ReservedClipIds == null)
                _layout.ReservedClipIds = new List<string>();

            foreach (var id in _layout.ReservedClipIds)
                reg.Reserve(id);

            foreach (var tab in _layout.Tabs)
            {
                if (tab?.Clips == null) continue;
                foreach (var ci in tab.Clips)
                {
                    if (!string.IsNullOrWhiteSpace(ci.ClipId))
                        reg.Reserve(ci.ClipId);
                }
            }

            // Assign missing ClipIds ONLY for this profile
            bool changed = false;

            foreach (var tab in _layout.Tabs)
            {
                if (tab?.Clips == null) continue;

                foreach (var ci in tab.Clips)
                {
                    // Reassign if missing OR if the registry says it's invalid for this profile
                    if (string.IsNullOrWhiteSpace(ci.ClipId) || !reg.IsValidClipId(ci.ClipId))
                    {
                        ci.ClipId = reg.AssignNewForKey(ci.Path);
                        _layout.ReservedClipIds.Add(ci.ClipId);
                        changed = true;
                    }
                }
            }


            // Ensure all IDs are reserved into layout.ReservedClipIds (so future profiles can't reuse)
            foreach (var tab in _layout.Tabs)
            {
                if (tab?.Clips == null) continue;
                foreach (var ci in tab.Clips)
                {
                    // This pass adds any valid id that is missing from ReservedClipIds, so ids the
                    // show already had before this call are recorded too.
                    if (string.IsNullOrWhiteSpace(ci.ClipId) || !reg.IsValidClipId(ci.ClipId)) continue;
                    if (!_layout.ReservedClipIds.Contains(ci.ClipId, StringComparer.OrdinalIgnoreCase))
                    {
                        _layout.ReservedClipIds.Add(ci.ClipId);
                        changed = true;
                    }
                }
            }

            // The layout is marked dirty only on change, and the caller gets the same flag back.
            if (changed) MarkLayoutDirty();
            return changed;
        }




        /// <summary>
        /// Applies the same rules as CanonRel: slashes, trimming and removal of leading "./".
        /// </summary>
        private static string RelNorm(string rel)
        {
            if (string.IsNullOrWhiteSpace(rel)) return "";
            rel = rel.Replace('\\', '/').Trim();
            while (rel.StartsWith("./")) rel = rel.Substring(2);
            return rel;
        }
        /// <summary>
        /// Shows the tile's hotkey in upper case on its badge, or hides the badge when there is
        /// none. Tiles whose badge elements were never created are skipped.
        /// </summary>
        private void RefreshHotkeyBadge(TileMeta meta)
        {
            if (meta?.HotkeyBadge == null || meta.HotkeyBadgeText == null) return;

            var hk = meta.Hotkey;

            if (string.IsNullOrWhiteSpace(hk))
            {
                meta.HotkeyBadge.Visibility = Visibility.Collapsed;
                meta.HotkeyBadgeText.Text = "";
            }
            else
            {
                meta.HotkeyBadgeText.Text = hk.Trim().ToUpperInvariant();
                meta.HotkeyBadge.Visibility = Visibility.Visible;
            }
        }



        /// <summary>
        /// Finds the ClipItem behind a tile from the tile's full path and tab name. Returns null
        /// for the library tab, an unknown tab, a path that cannot be made relative, or a path the
        /// tab does not hold.
        /// </summary>
        private ClipItem TryFindClipItemForTile(string fullPath, string sourceTabName)
        {
            if (string.Equals(sourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return null;

            var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, sourceTabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null) return null;

            var rel = MakeRelative(fullPath);
            if (string.IsNullOrWhiteSpace(rel)) return null;

            return tab.Clips?.FirstOrDefault(c => string.Equals(
                CanonRel(c.Path),
                CanonRel(rel),
                StringComparison.OrdinalIgnoreCase));
        }




        /// <summary>
        /// Reports whether a tab's panel already has a tile for this file. Paths are compared after
        /// Path.GetFullPath, so relative forms and ".." segments resolve to the same file. Case is
        /// ignored, and only Button children tagged with a TileMeta are checked.
        /// </summary>
        private static bool AlreadyHasTile(TabRuntime rt, string fullPath)
        {
            var full = Path.GetFullPath(fullPath);

            foreach (var child in rt.Panel.Children)
            {
                if (child is Button b && b.Tag is TileMeta m)
                {
                    if (string.Equals(Path.GetFullPath(m.FilePath), full, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Saves the show without any dialog when it has a file path. Session counts are copied
        /// into the layout before writing. MarkLayoutClean runs last, so a failure at any earlier
        /// step leaves the show marked dirty.
        /// </summary>
        private void SaveLayoutSilentlyIfPossible()
        {
            if (string.IsNullOrWhiteSpace(_layoutFilePath)) return;

            try
            {
                PersistSessionCountsIntoLayout();
                WriteLayoutFile(_layoutFilePath);
                AddRecentShow(_layoutFilePath);
                _settings.LastLayoutPath = _layoutFilePath ?? "";
                SettingsStore.Save(_settings);
                UpdateShowTitle();
                MarkLayoutClean();
            }
            catch { }
        }
        /// <summary>
        /// Replaces the current selection with every tile in the selected tab except the one now
        /// playing.
        /// </summary>
        private void SelectAllTilesInSelectedTab()
        {
            var tabName = GetSelectedTabName();
            if (string.IsNullOrWhiteSpace(tabName)) return;

            if (!_tabs.TryGetValue(tabName, out var rt) || rt?.Panel == null)
                return;

            // Cleared first so tiles selected on another tab are not kept and their visuals are
            // reset.
            ClearSelection();

            var metas = rt.Panel.Children
                .OfType<Button>()
                .Select(b => b.Tag as TileMeta)
                .Where(m => m != null && m != _currentPlayingMeta)
                .ToList();

            foreach (var m in metas)
            {
                _selectedTiles.Add(m);
                RefreshTileVisual(m);
            }
        }


    }







}
