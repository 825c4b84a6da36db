/*
 * Plays sound-effect tiles through WASAPI, optionally limited to a tile's IN/OUT segment, and
 * keeps the cue, Up Next, clip-mark, colour and transport state of the tiles in step with the
 * layout model. Each running effect is an SfxPlayback entry in _activeSfx, guarded by _sfxLock,
 * and the PlaybackStopped handler removes it again. A per-tile SfxPlayingCount drives the card
 * highlight: it is raised when an effect starts and lowered when it stops or fails. Cueing sets
 * _cuedMeta and then refreshes the badges and the Up Next line. Marks set on the paused program
 * tile are written into the matching layout clip as seconds before the badges are redrawn.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SharpVectors.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using File = System.IO.File;
using Path = System.IO.Path;

namespace BroadcastPlayout
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Picks the output device, opens the file, seeks to IN, registers the effect, bumps the
        /// tile count and hooks the stop handler, and only then calls Init and Play. A start that
        /// throws is undone in the catch block, because no PlaybackStopped event follows it.
        /// </summary>
        private void PlaySfxFile(string filePath, Button clickedButton)
        {
            var meta = clickedButton.Tag as TileMeta;
            // sourcePath prefers the tile's stored path but is only passed to the start log.
            string sourcePath = meta?.FilePath ?? filePath;

            // The argument path is the file actually opened; both paths are logged so they can be
            // told apart.
            string playPath = filePath; // keep identity stable

            // Kept outside the try so that a failed start can release what it opened.
            WasapiOut? output = null;
            AudioFileReader? reader = null;
            SfxPlayback? sfx = null;
            // counted records whether this call raised SfxPlayingCount, so the catch block lowers
            // only what it added.
            bool counted = false;

            try
            {
                MMDevice dev;

                // Use the selected playback device if set, fall back to default
                if (!string.IsNullOrWhiteSpace(_settings.AudioDeviceId))
                {
                    // A stored device ID that GetDevice rejects is cleared and saved, so later
                    // plays go straight to the default render endpoint instead of failing the same
                    // way.
                    try
                    {
                        dev = _enumerator.GetDevice(_settings.AudioDeviceId);
                    }
                    catch
                    {
                        _settings.AudioDeviceId = "";
                        SettingsStore.Save(_settings);
                        dev = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    }
                }
                else
                {
                    dev = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                }

                // Shared mode, event-driven callbacks, 200 ms latency.
                output = new WasapiOut(dev, AudioClientShareMode.Shared, true, 200);
                reader = new AudioFileReader(playPath);

                // SFX IN/OUT (segment) support
                TimeSpan segStart = TimeSpan.Zero;
                // Without tile metadata the segment spans the whole file and segmentActive stays
                // false, so no OUT timer is created.
                TimeSpan segEnd = reader.TotalTime;
                bool segmentActive = false;

                if (meta != null)
                {
                    // A missing mark means file start or file end. Example on a 10 s file: IN 5 s
                    // and OUT 3 s gives OUT <= IN, so OUT becomes 10 s and 5–10 s plays.
                    var inP = meta.InPoint ?? TimeSpan.Zero;
                    var outP = meta.OutPoint ?? reader.TotalTime;

                    // clamp + sanity
                    if (inP < TimeSpan.Zero) inP = TimeSpan.Zero;
                    if (inP > reader.TotalTime) inP = reader.TotalTime;
                    if (outP < TimeSpan.Zero) outP = TimeSpan.Zero;
                    if (outP > reader.TotalTime) outP = reader.TotalTime;

                    // If OUT not after IN, treat as "full"
                    if (outP <= inP) outP = reader.TotalTime;

                    segStart = inP;
                    segEnd = outP;

                    // True only when the segment is narrower than the file.
                    segmentActive = (segStart > TimeSpan.Zero) || (segEnd < reader.TotalTime);

                    // Seeking before Init makes playback begin at IN.
                    if (segStart > TimeSpan.Zero)
                        reader.CurrentTime = segStart;
                }

                // playTime only feeds the start log.
                var playTime = segEnd - segStart;
                if (playTime < TimeSpan.Zero) playTime = TimeSpan.Zero;

                sfx = new SfxPlayback
                {
                    Output = output,
                    Reader = reader,
                    SegmentActive = segmentActive,
                    SegmentEnd = segEnd
                };

                // Runs before this entry is added to _activeSfx.
                EnforceSfxLimit();

                lock (_sfxLock)
                    _activeSfx.Add(sfx);

                // Only the 0→1 transition highlights the card, so overlapping plays of one tile
                // highlight it once.
                if (meta != null)
                {
                    meta.SfxPlayingCount++;
                    counted = true;
                    if (meta.SfxPlayingCount == 1)
                    {
                        // Invoke runs synchronously on the UI thread before playback is started.
                        Dispatcher.Invoke(() => SetCardPlaying(meta));
                    }
                }

                // SFX IN/OUT enforcement: stop exactly at OUT
                if (sfx.SegmentActive && sfx.SegmentEnd < reader.TotalTime)
                {
                    // Created only when OUT lies before the file end; with just IN set, reaching
                    // the end of the file stops playback. Polling every 50 ms means the stop lands
                    // up to about one tick after OUT.
                    var timer = new DispatcherTimer(DispatcherPriority.Background)
                    {
                        Interval = TimeSpan.FromMilliseconds(50)
                    };

                    timer.Tick += (_, __) =>
                    {
                        try
                        {
                            // Playback ended or was stopped elsewhere, so the timer only retires
                            // itself.
                            if (output.PlaybackState != PlaybackState.Playing)
                            {
                                timer.Stop();
                                return;
                            }

                            if (reader.CurrentTime >= sfx.SegmentEnd)
                            {
                                // Stopping the output raises PlaybackStopped, whose handler does
                                // the cleanup.
                                timer.Stop();
                                try { output.Stop(); } catch { }
                            }
                        }
                        catch
                        {
                            // Any error while polling, for example from a reader already disposed,
                            // stops both the timer and the output.
                            timer.Stop();
                            try { output.Stop(); } catch { }
                        }
                    };

                    sfx.SegmentTimer = timer;
                    timer.Start();
                }

                // Attached before Init and Play so every started effect passes through this
                // cleanup: it leaves the active list, its timer stops, its output and reader are
                // disposed, and the stop is logged and published.
                output.PlaybackStopped += (_, __) =>
                {
                    lock (_sfxLock)
                        _activeSfx.Remove(sfx);

                    try
                    {
                        if (sfx.SegmentTimer != null)
                        {
                            sfx.SegmentTimer.Stop();
                            sfx.SegmentTimer = null;
                        }
                    }
                    catch { }

                    // Each dispose is wrapped on its own, so a failure in one does not skip the
                    // other.
                    try { sfx.Output.Dispose(); } catch { }
                    try { sfx.Reader.Dispose(); } catch { }

                    SfxLog_NoteStopped(sfx, "Stopped");
                    if (meta != null)
                        PublishRemoteEvent("SFX STOPPED CLIPID=" + (meta.ClipId ?? ""));

                    if (meta != null)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // Math.Max keeps the count at 0 or above; the card clears only when
                            // this tile's last running instance ends.
                            meta.SfxPlayingCount = Math.Max(0, meta.SfxPlayingCount - 1);
                            if (meta.SfxPlayingCount == 0)
                            {
                                ClearCardPlaying();
                            }
                        });
                    }
                };

                // Init must come before Play; the session play is noted between the two.
                output.Init(reader);
                NoteSessionPlayStarted(meta);
                output.Play();

                // Broadcast SFX trigger with clip identity
                if (meta != null)
                {
                    var clipId = meta.ClipId ?? "";
                    // Double quotes become apostrophes and CR/LF become spaces, so NAME stays one
                    // quoted field on one line: a name of Big "Hit" plus a newline is sent as
                    // NAME="Big 'Hit' ".
                    var name = GetTileDisplayName(meta).Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
                    PublishRemoteEvent($"SFX STARTED CLIPID={clipId} NAME=\"{name}\"");
                }

                // Logged only after Play returned without throwing.
                SfxLog_NoteStarted(sfx, meta, sourcePath, playPath, reader.TotalTime, playTime);
            }
            catch (Exception ex)
            {
                // No stop event follows a failed start, so the entry leaves the active list and
                // what was opened is released here. The playing state is rolled back only when
                // this play raised the count; the Math.Max below keeps it at 0 or above.
                if (sfx != null)
                    lock (_sfxLock)
                        _activeSfx.Remove(sfx);
                // Both disposes tolerate objects that were never created.
                try { output?.Dispose(); } catch { }
                try { reader?.Dispose(); } catch { }

                // BeginInvoke queues the message box instead of blocking the current thread on it.
                Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(this,
                    "The sound effect could not be played.\n\nDetails: " + ex.Message,
                    "BelteLin", MessageBoxButton.OK, MessageBoxImage.Warning)));

                if (meta != null && counted)
                {
                    Dispatcher.Invoke(() =>
                    {
                        meta.SfxPlayingCount = Math.Max(0, meta.SfxPlayingCount - 1);
                        if (meta.SfxPlayingCount == 0)
                        {
                            ClearCardPlaying();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// A tab cannot be both an SFX tab and a playlist. SFX tabs lose the playlist flag, and
        /// PlaylistBeforeSfx records that the flag had been set. Non-SFX tabs clear that record.
        /// Example: an SFX tab saved with IsPlaylist true and no record ends with IsPlaylist false
        /// and PlaylistBeforeSfx true.
        /// </summary>
        private void NormalizeTabModesAfterLoad()
        {
            if (_layout?.Tabs == null)
                return;

            foreach (var t in _layout.Tabs)
            {
                if (t == null)
                    continue;

                if (t.IsSfxTab)
                {
                    if (t.IsPlaylist)
                    {
                        if (t.PlaylistBeforeSfx == null)
                        {
                            // An existing record is left as it is.
                            t.PlaylistBeforeSfx = true;
                        }

                        t.IsPlaylist = false;
                    }
                }
                else
                {
                    t.PlaylistBeforeSfx = null;
                }
            }
        }

        /// <summary>
        /// Returns the index of the first clip whose resolved path equals fullPath, ignoring case.
        /// It returns -1 for blank input, an unknown or empty tab, or no match. Clips whose path
        /// does not resolve are skipped.
        /// </summary>
        private int GetPlaylistIndexForFullPath(string tabName, string fullPath)
        {
            if (string.IsNullOrWhiteSpace(tabName) || string.IsNullOrWhiteSpace(fullPath))
                return -1;

            var t = _layout.Tabs.FirstOrDefault(x =>
                string.Equals(x.Name, tabName, StringComparison.OrdinalIgnoreCase));

            if (t?.Clips == null || t.Clips.Count == 0)
                return -1;

            for (int i = 0; i < t.Clips.Count; i++)
            {
                var stored = t.Clips[i].Path;
                var full = ResolvePath(stored);

                if (string.IsNullOrWhiteSpace(full))
                    continue;

                if (string.Equals(full, fullPath, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        private string GetActiveTabNameFromUI()
        {
            // The header text serves as the tab name; the result is null when nothing is selected.
            if (TabsControl?.SelectedItem is TabItem ti)
                return ti.Header?.ToString();

            return null;
        }

        /// <summary>
        /// Finds the next playable playlist file. During an insert it starts from the resume index,
        /// otherwise from the clip after the current one. It tries at most Clips.Count entries and
        /// skips missing files. Example with 4 clips, index 2 and looping on: start 3; if clip 3 is
        /// missing, i becomes 4, wraps to 0, and clip 0 is returned if its file exists. Without
        /// looping the scan returns null at 4.
        /// </summary>
        private string TryGetPlaylistUpNextFullPath()
        {
            if (!_playlistActive || string.IsNullOrWhiteSpace(_playlistTabName))
                return null;

            var t = _layout.Tabs.FirstOrDefault(x =>
                string.Equals(x.Name, _playlistTabName, StringComparison.OrdinalIgnoreCase));

            if (t?.Clips == null || t.Clips.Count == 0)
                return null;

            int start = (_playlistInsertActive && _playlistResumeIndex >= 0)
                ? _playlistResumeIndex
                : (_playlistIndex + 1);

            int count = t.Clips.Count;

            int i = start;
            for (int tries = 0; tries < count; tries++)
            {
                if (i >= count)
                {
                    if (_playlistLoop)
                        i = 0;
                    else
                        return null; // no next beyond end
                }

                var stored = t.Clips[i].Path;
                var full = ResolvePath(stored);

                if (!string.IsNullOrWhiteSpace(full) && File.Exists(full))
                    return full;

                i++;
            }

            return null;
        }

        private void RefreshUpNextUI()
        {
            // Skipped while a layout loads, so the partly rebuilt tabs are not read.
            if (_isLoadingLayout)
                return;

            if (UpNextText == null)
                return;

            // 1) If something is cued, that is always the "next" (highest priority)
            if (_cuedMeta != null &&
                !string.IsNullOrWhiteSpace(_cuedMeta.FilePath) &&
                File.Exists(_cuedMeta.FilePath))
            {
                // A cued tile outranks the playlist, but only when its file still exists.
                UpNextText.Text = "Up Next: " + GetTileDisplayName(_cuedMeta);
                UpNextText.Visibility = Visibility.Visible;
                return;
            }

            // 2) Otherwise, if playlist is actively running, show next queued playlist item
            var upNextPath = TryGetPlaylistUpNextFullPath();
            if (!string.IsNullOrWhiteSpace(upNextPath))
            {
                TileMeta meta = null;

                // The tile's metadata gives the alias-aware name; without a tile the bare file
                // name is shown.
                var tile = FindTileButtonInTab(_playlistTabName, upNextPath);

                if (tile?.Tag is TileMeta m)
                    meta = m;

                if (meta != null)
                    UpNextText.Text = "Up Next: " + GetTileDisplayName(meta);
                else
                    UpNextText.Text = "Up Next: " + (System.IO.Path.GetFileNameWithoutExtension(upNextPath) ?? "Clip");

                UpNextText.Visibility = Visibility.Visible;
                return;
            }

            // 3) Otherwise hide
            UpNextText.Text = "";
            // Hidden rather than Collapsed keeps the line's layout space reserved.
            UpNextText.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows or clears every cue indicator of one tile. Each visual part may be null when the
        /// tile is not realized, so each is checked on its own.
        /// </summary>
        private void RefreshCueBadge(TileMeta meta)
        {
            if (meta == null) return;

            bool isCued = ReferenceEquals(_cuedMeta, meta);

            // If the tile isn't realized, the overlay may be null.
            if (meta.CueBadge != null)
                meta.CueBadge.Visibility = isCued ? Visibility.Visible : Visibility.Collapsed;

            // keep badge text in sync
            if (meta.CueBadgeText != null)
                meta.CueBadgeText.Text = isCued ? "CUED" : "";

            if (meta.CueGlowBorder != null)
            {
                // The glow border is never collapsed; it switches between visible and hidden brush
                // and effect pairs.
                meta.CueGlowBorder.BorderBrush = isCued ? CueGlowVisibleBrush : CueGlowHiddenBrush;
                meta.CueGlowBorder.Effect = isCued ? CueGlowVisibleEffect : CueGlowHiddenEffect;
            }

            // still use the tile Card border as a bonus (not dependent on overlays)
            if (meta.Card != null)
            {
                if (isCued)
                {
                    meta.Card.BorderBrush = CueOutlineBrush;
                    meta.Card.BorderThickness = new Thickness(2);

                    // optional glow
                    if (meta.Card.Effect == null)
                        meta.Card.Effect = CardSelectedDropShadow;
                }
                else
                {
                    // don’t fight "currently playing" green if it’s the same tile
                    if (ReferenceEquals(_currentPlayingMeta, meta)) return;

                    meta.Card.BorderBrush = TileBorder;
                    meta.Card.BorderThickness = new Thickness(NormalBorderThickness);
                    meta.Card.Effect = null;
                }
            }
        }

        /// <summary>
        /// The previous tile is refreshed after _cuedMeta changes, so its badge reads as not cued.
        /// Up Next is refreshed last because a cue takes first place there.
        /// </summary>
        private void SetCuedTile(TileMeta next)
        {

            var prev = _cuedMeta;
            _cuedMeta = next;

            if (prev != null)
                RefreshCueBadge(prev);

            if (_cuedMeta != null)
                RefreshCueBadge(_cuedMeta);

            RefreshUpNextUI();
        }

        /// <summary>
        /// An alias wins outright. Otherwise the name is the file name cut before the first "__C__"
        /// or "__N" marker: "Jingle__N0042.wav" gives "Jingle". The idx &gt; 0 test stops a leading
        /// marker from producing an empty name.
        /// </summary>
        private string GetTileDisplayName(TileMeta meta)
        {
            if (meta == null) return "";

            // Alias is the ONLY editable display override
            if (!string.IsNullOrWhiteSpace(meta.Alias))
                return meta.Alias.Trim();

            // Otherwise strip our metadata keys from the filename
            var baseName = Path.GetFileNameWithoutExtension(meta.FilePath) ?? "";
            if (string.IsNullOrWhiteSpace(baseName)) return "";

            // Cut at "__C__" or "__N" or "__N####"
            int idx = baseName.IndexOf("__C__", StringComparison.OrdinalIgnoreCase);
            if (idx > 0) return baseName.Substring(0, idx);

            idx = baseName.IndexOf("__N", StringComparison.OrdinalIgnoreCase);
            if (idx > 0) return baseName.Substring(0, idx);

            // Fallback: strip the last two underscore-delimited tokens if they look like category/index
            var parts = baseName.Split(new[] { "__" }, StringSplitOptions.None);
            // Fallback: drops the last two "__" tokens when the second-last is C, N or starts with
            // N- and the last has at least four characters.
            if (parts.Length >= 3)
            {
                var category = parts[^2];
                var stamp = parts[^1];

                bool catLike = category.Equals("C", StringComparison.OrdinalIgnoreCase)
                            || category.Equals("N", StringComparison.OrdinalIgnoreCase)
                            || category.StartsWith("N-", StringComparison.OrdinalIgnoreCase);

                bool stampLike = stamp.Length >= 4; // timestamp
                if (catLike && stampLike)
                    return string.Join("__", parts.Take(parts.Length - 2));
            }

            return baseName;
        }

        /// <summary>
        /// Depth-first, pre-order search of the visual tree with a case-sensitive name match.
        /// Returns the first hit, or null for a null root; elements not yet in the visual tree are
        /// not found.
        /// </summary>
        private static T FindDescendantByName<T>(DependencyObject root, string name)
    where T : FrameworkElement
        {
            if (root == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);

                if (child is T t && string.Equals(t.Name, name, StringComparison.Ordinal))
                    return t;

                var found = FindDescendantByName<T>(child, name);
                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// Same walk without a name test: it returns the first element of type T in pre-order.
        /// </summary>
        private static T FindFirstDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);

                if (child is T t) return t;

                var found = FindFirstDescendant<T>(child);
                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// Only "Slow", in any letter case, picks the slow pair; any other mode, including null,
        /// uses the quick settings.
        /// </summary>
        private (int ms, int steps) GetTileStopFade()
        {
            if (string.Equals(_settings.TileStopFadeMode, "Slow", StringComparison.OrdinalIgnoreCase))
                return (_settings.FadeOutMsSlow, _settings.FadeStepsSlow);

            return (_settings.FadeOutMsQuick, _settings.FadeStepsQuick);
        }

        /// <summary>
        /// Minutes do not wrap at 60 and seconds are truncated: 75 min 5.9 s gives "75:05".
        /// Negative spans show "00:00".
        /// </summary>
        private static string FormatMmSs(TimeSpan ts)
        {
            if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
            var totalMin = (int)ts.TotalMinutes;
            var sec = ts.Seconds;
            return $"{totalMin:00}:{sec:00}";
        }

        /// <summary>
        /// Applies the same clamping as PlaySfxFile, but against the stored FullDuration. Example:
        /// full 30 s, IN 10 s, no OUT gives 20 s. An IN of 40 s is clamped to 30 s; OUT 30 s is not
        /// after it, so OUT stays 30 s and the result is 0.
        /// </summary>
        private TimeSpan ComputeEffectiveDuration(TileMeta meta)
        {
            var inP = meta.InPoint ?? TimeSpan.Zero;
            var outP = meta.OutPoint ?? meta.FullDuration;

            // clamp
            if (inP < TimeSpan.Zero) inP = TimeSpan.Zero;
            if (outP < TimeSpan.Zero) outP = TimeSpan.Zero;
            if (inP > meta.FullDuration) inP = meta.FullDuration;
            if (outP > meta.FullDuration) outP = meta.FullDuration;

            // sanity: OUT must be after IN
            if (outP <= inP) outP = meta.FullDuration;

            // effective = OUT - IN (but handles the "full" case too)
            var eff = outP - inP;
            if (eff < TimeSpan.Zero) eff = TimeSpan.Zero;
            return eff;
        }

        private void ClearMarksForTargets(List<TileMeta> targets)
        {
            if (targets == null || targets.Count == 0) return;

            foreach (var m in targets)
            {
                m.InPoint = null;
                m.OutPoint = null;

                RefreshClipBadge(m);
                RefreshClipDuration(m);
                PersistClipMarksIfPossible(m);
            }

            // A single dirty mark covers the whole batch.
            MarkLayoutDirty();
        }

        /// <summary>
        /// Chosen in order: the tab now playing, the selected UI tab, then the Library.
        /// </summary>
        private string GetTransportTabName()
        {
            // If something is currently playing, transport follows that tab.
            if (!string.IsNullOrWhiteSpace(_currentlyPlayingTabName))
                return _currentlyPlayingTabName;

            // Otherwise: active tab in the UI
            var ui = GetSelectedTabName();
            if (!string.IsNullOrWhiteSpace(ui))
                return ui;

            return LibraryTabName;
        }

        /// <summary>
        /// Tile buttons in panel child order, which defines the indexes used by the transport. An
        /// unknown tab gives an empty list.
        /// </summary>
        private List<Button> GetTransportButtonsForTab(string tabName)
        {
            if (!_tabs.TryGetValue(tabName, out var tr))
            {
                return new List<Button>();
            }

            // Only tile buttons (Tag == TileMeta)
            return tr.Panel.Children
                .OfType<Button>()
                .Where(b => b.Tag is TileMeta)
                .ToList();
        }

        /// <summary>
        /// First button whose tile path equals fullPath, ignoring case; -1 when there is none.
        /// </summary>
        private int FindIndexForPath(List<Button> buttons, string fullPath)
        {
            for (int i = 0; i < buttons.Count; i++)
            {
                var meta = buttons[i].Tag as TileMeta;
                if (meta != null && string.Equals(meta.FilePath, fullPath, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Clamps the index into range: with 5 tiles, 9 becomes 4 and -1 becomes 0. Returns false
        /// when the tile's file is missing. The last-played fields it sets feed
        /// TryGetPreferredStartTarget.
        /// </summary>
        private bool TryPlayByIndex(string tabName, int index)
        {
            var buttons = GetTransportButtonsForTab(tabName);
            if (buttons.Count == 0) return false;

            if (index < 0) index = 0;
            if (index >= buttons.Count) index = buttons.Count - 1;

            var btn = buttons[index];
            var meta = btn.Tag as TileMeta;
            if (meta == null) return false;

            if (string.IsNullOrWhiteSpace(meta.FilePath) || !File.Exists(meta.FilePath))
                return false;

            if (_playlistActive)
                StopPlaylist(false);

            PlayProgramFile_Persistent(meta.FilePath, btn);

            _lastPlayedPath = meta.FilePath;
            _lastPlayedTabName = tabName;
            return true;
        }

        /// <summary>
        /// Chooses the tile to start: a single selected tile in the transport tab, else the last
        /// played path if that tab holds it, else index 0. An empty tab falls back to the Library;
        /// false with index 0 means both are empty.
        /// </summary>
        private bool TryGetPreferredStartTarget(out string tabName, out int index)
        {
            tabName = GetTransportTabName();
            var buttons = GetTransportButtonsForTab(tabName);

            // If the transport tab has no clips, fall back to Library
            if (buttons.Count == 0)
            {
                tabName = LibraryTabName;
                buttons = GetTransportButtonsForTab(tabName);
                if (buttons.Count == 0)
                {
                    index = 0;
                    return false;
                }
            }

            // Prefer explicit selection (if exactly one, and it's in the transport tab)
            if (_selectedTiles.Count == 1)
            {
                var sel = _selectedTiles.First();
                if (string.Equals(sel.SourceTabName, tabName, StringComparison.OrdinalIgnoreCase))
                {
                    var selIndex = FindIndexForPath(buttons, sel.FilePath);
                    if (selIndex >= 0)
                    {
                        index = selIndex;
                        return true;
                    }
                }
            }

            // Prefer last played when it belongs to this tab
            if (!string.IsNullOrWhiteSpace(_lastPlayedPath))
            {
                // Matched against this tab's buttons only, so a last-played file from another tab
                // is ignored.
                var lpIndex = FindIndexForPath(buttons, _lastPlayedPath);
                if (lpIndex >= 0)
                {
                    index = lpIndex;
                    return true;
                }
            }

            index = 0;
            return true;
        }

        /// <summary>
        /// Writes the menu's checked state into the layout; ApplyTransportVisibility alone changes
        /// only the visuals.
        /// </summary>
        private void MenuShowTransport_Click(object sender, RoutedEventArgs e)
        {
            var show = MenuShowTransport.IsChecked;
            ApplyTransportVisibility(show);

            _layout.ShowTransport = show;
            MarkLayoutDirty();
        }

        private void ApplyTransportVisibility(bool show)
        {
            TransportBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

            if (MenuShowTransport != null)
                MenuShowTransport.IsChecked = show;
        }

        /// <summary>
        /// The click passes the item's own tag to apply; the checked state is not set here.
        /// </summary>
        private MenuItem MakeColorItem(string header, string tag, Action<string> apply)
        {
            var mi = new MenuItem { Header = header, Tag = tag, IsCheckable = true };
            mi.Click += (_, __) => apply(tag);
            return mi;
        }

        /// <summary>
        /// Null entries are skipped. The model is updated and persisted for every other tile, the
        /// playing one included, but that tile's visuals are not redrawn. The layout is marked
        /// dirty only when at least one tile changed.
        /// </summary>
        private void ApplyColorTagToTargets(string tag, List<TileMeta> targets)
        {
            if (targets == null || targets.Count == 0) return;

            bool any = false;

            foreach (var m in targets)
            {
                if (m == null) continue;

                // Always update the model
                m.ColorTag = tag;
                PersistTileColorToLayout(m);
                any = true;

                // Leave the currently playing tile's visuals alone
                if (!ReferenceEquals(_currentPlayingMeta, m))
                    RefreshTileVisual(m);
            }

            if (any)
                MarkLayoutDirty();
        }

        /// <summary>
        /// Copies the bundled sample show into the shows folder once. An existing file is never
        /// replaced, and any error leaves things as they were.
        /// </summary>
        private void EnsureSampleShowExists()
        {
            try
            {
                var showsFolder = GetDefaultShowsFolder();
                var dst = Path.Combine(showsFolder, "Sample.cpt");

                // Already exists - do nothing
                if (File.Exists(dst))
                    return;

                var src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleShows", "Sample.cpt");
                if (!File.Exists(src))
                    return;

                Directory.CreateDirectory(showsFolder);
                File.Copy(src, dst, false);
            }
            catch
            {
                // best-effort, ignore
            }
        }

        /// <summary>
        /// Returns early when the tile has no duration text. FullDuration is read lazily; if the
        /// read yields nothing it stays zero and is tried again on the next call.
        /// </summary>
        private void RefreshClipDuration(TileMeta meta)
        {
            if (meta == null) return;

            if (meta.DurationText == null)
                return;

            // Full duration should be stable; if it's still 0, read it once.
            if (meta.FullDuration <= TimeSpan.Zero)
                meta.FullDuration = GetDurationSafe(meta.FilePath) ?? TimeSpan.Zero;

            bool hasClip = meta.InPoint.HasValue || meta.OutPoint.HasValue;
            var dur = hasClip ? ComputeEffectiveDuration(meta) : meta.FullDuration;

            // Same mm:ss form as FormatMmSs.
            meta.DurationText.Text = $"{(int)dur.TotalMinutes:00}:{dur.Seconds:00}";

            // Make the whole badge gold when clipped
            if (meta.DurationBadge != null)
            {
                if (hasClip)
                {
                    // New gold brushes are created on each call for clipped tiles.
                    meta.DurationBadge.Background = new SolidColorBrush(Color.FromRgb(70, 52, 18));
                    meta.DurationBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 198, 92));
                }
                else
                {
                    meta.DurationBadge.Background = BadgeBg;
                    meta.DurationBadge.BorderBrush = BadgeBorder;
                }
            }
        }

        /// <summary>
        /// Shows IN, OUT or IN/OUT with a scissors icon. The inlines are cleared first so repeated
        /// calls do not stack icons. The clip ID and session badges are refreshed only on this
        /// visible path.
        /// </summary>
        private void RefreshClipBadge(TileMeta meta)
        {
            if (meta == null) return;

            if (meta.ClipBadge == null)
                return;

            bool hasIn = meta.InPoint.HasValue;
            bool hasOut = meta.OutPoint.HasValue;
            bool show = hasIn || hasOut;

            meta.ClipBadge.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) 
                return; // nothing else to update

            if (meta.ClipBadgeText == null)
                return;

            string label = (hasIn && hasOut) ? "IN/OUT" : (hasIn ? "IN" : "OUT");

            
            meta.ClipBadgeText.Inlines.Clear();

            var icon = new SvgViewbox
            {
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform,
                Opacity = 0.9,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
                Source = new Uri("pack://application:,,,/Assets/Icons/SVG/scissors.svg", UriKind.Absolute)
            };

            meta.ClipBadgeText.Inlines.Add(new InlineUIContainer(icon) { BaselineAlignment = BaselineAlignment.Center });
            meta.ClipBadgeText.Inlines.Add(new Run(label));

            RefreshClipIdBadge(meta);
            RefreshSessionPlayBadge(meta);
        }

        /// <summary>
        /// Covers every known tile, realized or not.
        /// </summary>
        private void RefreshAllClipIdBadges()
        {
            foreach (var meta in _allTileMetas)
            {
                RefreshClipIdBadge(meta);
                RefreshSessionPlayBadge(meta);
            }
        }

        /// <summary>
        /// Stops descending at each tile button, and refreshes only the clip ID badge, not the
        /// session badge.
        /// </summary>
        private void RefreshClipIdBadgesInVisual(DependencyObject root)
        {
            if (root == null) return;

            if (root is Button b && b.Tag is TileMeta meta)
            {
                RefreshClipIdBadge(meta);
                return; // no need to keep traversing inside the tile button
            }

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                RefreshClipIdBadgesInVisual(child);
            }
        }

        /// <summary>
        /// Writes marks into the layout clip whose canonical relative path matches the tile.
        /// Library tiles, missing tabs, paths that cannot be made relative and unmatched clips are
        /// skipped silently. Only the model changes; callers mark the layout dirty.
        /// </summary>
        private void PersistClipMarksIfPossible(TileMeta meta)
        {
            if (meta == null) return;

            // Never persist from Library
            if (string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return;

            var t = _layout.Tabs.FirstOrDefault(x => string.Equals(x.Name, meta.SourceTabName, StringComparison.OrdinalIgnoreCase));
            if (t == null) return;

            var rel = MakeRelative(meta.FilePath);
            if (string.IsNullOrWhiteSpace(rel)) return;

            var clip = t.Clips?.FirstOrDefault(c =>
                string.Equals(CanonRel(c.Path), CanonRel(rel), StringComparison.OrdinalIgnoreCase));

            if (clip == null) return;

            // Store seconds only if set; otherwise null (so we don't write IN="" / OUT="")
            clip.InSec = meta.InPoint.HasValue ? (double?)meta.InPoint.Value.TotalSeconds : null;
            clip.OutSec = meta.OutPoint.HasValue ? (double?)meta.OutPoint.Value.TotalSeconds : null;
        }

        private void MarkIn_Click(object sender, RoutedEventArgs e)
        {
            // Marks can be set only while paused, so the position read below is a stopped
            // playhead. Trims stay locked when unlicensed, as in the tile menu.
            if (!IsPaused || _currentPlayingMeta == null || !_license.IsLicensed) return;

            var meta = _currentPlayingMeta;

            // The open reader's position is used when one exists, otherwise the playhead.
            var pos = (_reader != null) ? _reader.CurrentTime : GetCurrentPlayheadTime();
            meta.InPoint = pos;

            // If OUT exists and is now <= IN, clear OUT
            if (meta.OutPoint != null && meta.OutPoint.Value <= meta.InPoint.Value)
                meta.OutPoint = null;

            PersistClipMarksIfPossible(meta);
            MarkLayoutDirty();

            RefreshClipBadge(meta);
            RefreshClipDuration(meta);
        }

        /// <summary>
        /// Same gates and position source as MarkIn_Click.
        /// </summary>
        private void MarkOut_Click(object sender, RoutedEventArgs e)
        {
            if (!IsPaused || _currentPlayingMeta == null || !_license.IsLicensed) return;

            var meta = _currentPlayingMeta;

            var pos = (_reader != null) ? _reader.CurrentTime : GetCurrentPlayheadTime();

            // Out must be after In
            if (meta.InPoint != null && pos <= meta.InPoint.Value)
                meta.OutPoint = null;
            else
                meta.OutPoint = pos;


            PersistClipMarksIfPossible(meta);
            MarkLayoutDirty();

            RefreshClipBadge(meta);
            RefreshClipDuration(meta);
        }
    }
}
