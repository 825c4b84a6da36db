/*
 * Holds the main window's playback and layout state and the helpers that run around playback: the
 * exit prompt for unsaved layouts, the reset done when leaving one layout for another, clip
 * identity checks, per-show play counts, the play log, a delayed update check and the playhead
 * reads used for mark in/out. A program clip start arms one pending log record through
 * PlayLog_NoteStarted, and PlayLog_NoteStopped later completes it from the shared stopwatch
 * _playSw and writes it to CSV. Sound effects keep one log context per playback in a dictionary
 * guarded by _sfxLock, so several can overlap. BeginLayoutBoundary cancels the layout token, bumps
 * the generation and stops playback before a new layout takes over.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BroadcastPlayout
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private MMDevice _selectedDevice;
        private TileMeta _cuedMeta;
        private bool _updateCheckStarted;
        private PersistentAudioEngine _engine;
        private PersistentAudioEngine.PlaybackHandle _programHandle;
        private AudioFileReader _markReader;
        private string _markReaderPath;
        private VolumeSampleProvider _programVolume;
        private long _playStartTokenCounter;
        private bool _playlistInsertActive;
        private string _activeTabName;
        private bool _handlingPlaybackStopped;
        private const int MaxSimultaneousSfx = 4;
        private bool _isLoadingLayout;
        private bool _demoImportNoticeShown;
        private bool _isSwitchingShows;
        private bool _savePromptInProgress;
        private UpdateService _updateSvc;
        private bool _isFullScreen;
        private TileMeta _logMeta;
        private bool _logArmed;
        private DateTime _logStartLocal;
        private bool _showSessionActive;
        private TileMeta _logCurrentMeta;
        private bool _cuedStartsPlaylist;
        private string _cuedPlaylistTabName;
        private bool _loadingTiles;
        private bool _isProgrammaticTrigger;
        private bool _suppressHotkeys;
        private TimeSpan? _markIn;
        private TimeSpan? _markOut;
        private bool _cueModeEnabled;
        /// <summary>
        /// Incremented once by each BeginLayoutBoundary call, so it counts layout changes during
        /// this run.
        /// </summary>
        private int _layoutGeneration;
        /// <summary>
        /// Held true only while BeginLayoutBoundary calls StopPlayback, then reset to false.
        /// </summary>
        private bool _stopRequested;
        private bool _expiryWarnedThisRun;
        private bool _segmentActive;
        private string _lastPlayedPath;
        private string _lastPlayedTabName;
        private TileMeta _rangeAnchorMeta;
        private string _rangeAnchorTab;
        private const double NormalBorderThickness = 1.0;
        private const double SelectedBorderThickness = 2.0;
        private bool _isPaused;
        private string _pausedPath;
        private Button _pausedButton;
        private Point _dragStart;
        private bool _isDraggingTiles;
        private Button _dragButton;
        private TileMeta _dragMeta;
        private WrapPanel _dragPanel;
        private const string DragFormat = "BelteLin.TileMeta";
        private bool _playlistActive;
        private string _playlistTabName;
        private int _playlistIndex;
        private bool _playlistLoop;
        private string _currentlyPlayingTabName;
        private IWavePlayer _output;
        private AudioFileReader _reader;
        private bool _isFadingOut;
        private const int FadeOutMs = 350;
        private const int FadeSteps = 30;
        private Brush _topStatusNormalBg;
        private DispatcherTimer _flashTimer;
        private bool _flashOn;
        private bool _isFlashing;
        private bool _layoutDirty;
        private bool _isClosingFromPrompt;
        /// <summary>
        /// Declared volatile so every read sees the latest value written by any thread, without a
        /// lock.
        /// </summary>
        private volatile float _vuLeftPeak;
        private volatile float _vuRightPeak;
        private float _vuLeftDisplayed;
        private float _vuRightDisplayed;
        private float _vuLeftPeakHold;
        private float _vuRightPeakHold;
        private const int PeakHoldMs = 500;
        private const float PeakHoldFall = 0.03f;
        /// <summary>
        /// Meter floor in dBFS; through DbToLinear, -40 dB is 0.01 of full scale.
        /// </summary>
        private const float VuFloorDb = -40f;
        /// <summary>
        /// Reference level in dBFS; through DbToLinear, -20 dB is 0.1 of full scale.
        /// </summary>
        private const float VuRefDb = -20f;
        private MeteringSampleProvider _meter;
        private string _audioRootPath;
        private string _currentlyPlayingPath;
        private const int MaxRecentShows = 10;
        private System.Timers.Timer _remainingTimer;
        private Button _currentPlayingButton;
        private TileMeta _currentPlayingMeta;
        private Brush _previousCardBackground;
        private Brush _previousCardBorderBrush;
        private TabItem _plusTabItem;
        private TabItem _lastNormalTabItem;
        private string _layoutFilePath;
        private DateTime _playStartUtc;
        private TimeSpan _playTotal;
        private bool _isRenderingAttached;
        private DispatcherTimer _settingsSaveTimer;
        private const string LibraryTabName = "All Clips";
        private const string LayoutExtCpt = ".cpt";
        private PersistentAudioEngine.PlaybackHandle _testHandle;

        /// <summary>
        /// Converts decibels to a linear amplitude as 10^(db/20). For example, 0 dB gives 1.0, -6
        /// dB gives about 0.501 and -20 dB gives 0.1.
        /// </summary>
        private static float DbToLinear(double db) => (float)Math.Pow(10.0, db / 20.0);

        /// <summary>
        /// False when settings are not loaded yet, so the large stop button stays hidden until a
        /// setting turns it on.
        /// </summary>
        public bool ShowLargeStopButton => _settings?.ShowLargeStopButton ?? false;

        // ===============================
        // Closing: prompt for unsaved layout
        // ===============================
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            // A close started by the prompt flow skips the checks, so the user is not asked twice.
            if (_isClosingFromPrompt) return;
            if (!_layoutDirty) return;

            // An unlicensed copy cannot write this show file, so the only choice offered is to
            // discard changes or keep the window open.
            if (!_license.IsLicensed && !string.IsNullOrWhiteSpace(_layoutFilePath) && !IsDemoShowWriteAllowed(_layoutFilePath))
            {
                var demoResult = MessageBox.Show(this,
                    "This Show is read-only in BelteLin Demo Mode, so your changes cannot be saved.\n\nExit and discard these changes?",
                    "BelteLin — Demo Mode",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Any answer other than Yes, including closing the dialog, keeps the window open.
                if (demoResult != MessageBoxResult.Yes)
                    e.Cancel = true;
                return;
            }

            var result = MessageBox.Show(this,
                "Your show layout has unsaved changes.\n\nDo you want to save before exiting?",
                "BelteLin",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            // No closes without saving, so the unsaved changes are lost.
            if (result == MessageBoxResult.No) return;

            try
            {
                // A layout that was never saved has no path, so Save As runs instead. The user may
                // cancel it, which leaves the layout dirty.
                if (string.IsNullOrWhiteSpace(_layoutFilePath))
                {
                    SaveLayoutAs_Click(this, new RoutedEventArgs());
                }
                else
                {
                    // UI state is copied into the layout object before writing, or the file would
                    // miss recent edits.
                    SyncLayoutFromUi();
                    WriteLayoutFile(_layoutFilePath);
                    _settings.LastLayoutPath = _layoutFilePath ?? "";
                    SettingsStore.Save(_settings);
                    MarkLayoutClean();
                }

                // If the layout is still dirty here, for example because Save As was cancelled,
                // the close is cancelled so no edits are lost.
                if (_layoutDirty)
                    e.Cancel = true;
            }
            catch (Exception ex)
            {
                // A failed save reports the error and keeps the window open rather than exiting
                // with the changes unsaved.
                MessageBox.Show(this, "Failed to save layout:\n\n" + ex.Message, "BelteLin", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Cancel = true;
            }
        }

        private void PersistSessionCountsIntoLayout()
        {
            if (_layout == null) return;

            // Rebuilt from scratch with positive counts only, so zero counts are not stored. For
            // example, session counts {A:3, B:0} become {A:3} in the layout.
            _layout.SessionPlayCounts.Clear();
            foreach (var kv in _sessionPlayCounts)
            {
                if (kv.Value > 0)
                    _layout.SessionPlayCounts[kv.Key] = kv.Value;
            }
        }

        // ===============================
        // Layout boundary: stop everything tied to the previous layout
        // ===============================
        private void BeginLayoutBoundary(string reason)
        {
            try
            {
                // Cancelling the old token signals async work started for the previous layout.
                // Each step has its own try so that one failure does not skip the later resets.
                try { _layoutCts.Cancel(); } catch { }
                try { _layoutCts.Dispose(); } catch { }

                _layoutCts = new CancellationTokenSource();
                // A fresh token source and a higher generation mark the start of the new layout.
                _layoutGeneration++;

                try { _uiTimer.Stop(); } catch { }
                try { StopTopBarFlash(); } catch { }

                try
                {
                    // The flag is raised only for the duration of this stop, then cleared.
                    _stopRequested = true;
                    StopPlayback(true);
                    _stopRequested = false;
                }
                catch { }

                try { SetCuedTile(null); } catch { }

                _playlistActive = false;
                _playlistInsertActive = false;
                // -1 means there is no playlist position to resume.
                _playlistResumeIndex = -1;
                _handlingPlaybackStopped = false;

                // Tile metadata from the old layout is dropped so later lookups cannot find stale
                // tiles.
                try { _allTileMetas.Clear(); } catch { }

                _rangeAnchorMeta = null;
                _rangeAnchorTab = null;
            }
            catch { }
        }

        /// <summary>
        /// Compares tiles by ClipId when both have one, ignoring case. Otherwise it compares their
        /// canonical playback paths. Two empty paths never count as equal, so tiles with neither an
        /// id nor a path never match.
        /// </summary>
        private bool IsSameTile(TileMeta a, TileMeta b)
        {
            if (a == null || b == null) return false;

            if (!string.IsNullOrWhiteSpace(a.ClipId) && !string.IsNullOrWhiteSpace(b.ClipId))
                return string.Equals(a.ClipId, b.ClipId, StringComparison.OrdinalIgnoreCase);

            string pathA = CanonFullPath(GetPlaybackPath(a));
            string pathB = CanonFullPath(GetPlaybackPath(b));
            if (string.IsNullOrWhiteSpace(pathA) || string.IsNullOrWhiteSpace(pathB)) return false;

            return string.Equals(pathA, pathB, StringComparison.OrdinalIgnoreCase);
        }

        public void StartShowSession()
        {
            _showSessionActive = true;
            // Per-clip tick records and session counts are cleared before the badges are reset, so
            // every tile starts the session at zero.
            _lastPlayCountTickByClipId.Clear();
            _sessionPlayCounts.Clear();

            foreach (var meta in _allTileMetas)
            {
                meta.SessionPlayCount = 0;
                RefreshSessionPlayBadge(meta);
            }

            // The cleared counts are written into the layout, marked dirty and saved if possible,
            // so the reset survives a restart.
            PersistSessionCountsIntoLayout();
            MarkLayoutDirty();
            SaveLayoutSilentlyIfPossible();
        }

        private void ValidateLoadedTiles()
        {
            // Walks a copy of the list. A tile is flagged missing when its playback path is blank
            // or no file exists there, and the tooltip text then names that path.
            foreach (var meta in _allTileMetas.ToList())
            {
                string path = GetPlaybackPath(meta);
                bool missing = string.IsNullOrWhiteSpace(path) || !File.Exists(path);
                ApplyMissingVisual(meta, missing, missing ? "Missing file:\n" + path : null);
            }
        }

        private TimeSpan? GetCurrentPlayheadForMeta(TileMeta meta)
        {
            if (meta == null) return null;

            // Matches only by ClipId, so a tile without an id never reports a playhead. The
            // position is the base offset plus the stopwatch time, or the segment start plus that
            // time when a segment is playing. It is then clamped to zero and, when the total is
            // known, to the total. For example, a base of 10 s with 2.5 s elapsed gives 12.5 s,
            // which a 12 s total clamps to 12 s.
            if (_programHandle != null && _currentPlayingMeta != null &&
                !string.IsNullOrWhiteSpace(meta.ClipId) && !string.IsNullOrWhiteSpace(_currentPlayingMeta.ClipId) &&
                string.Equals(meta.ClipId, _currentPlayingMeta.ClipId, StringComparison.OrdinalIgnoreCase))
            {
                TimeSpan pos = _playBase + _playSw.Elapsed;
                if (_segmentActive)
                    pos = _segmentStart + _playSw.Elapsed;
                if (pos < TimeSpan.Zero) pos = TimeSpan.Zero;
                if (_playTotal > TimeSpan.Zero && pos > _playTotal) pos = _playTotal;
                return pos;
            }

            // Same calculation for playback through the file reader, used when no engine handle is
            // active.
            if (_reader != null && _currentPlayingMeta != null &&
                !string.IsNullOrWhiteSpace(meta.ClipId) && !string.IsNullOrWhiteSpace(_currentPlayingMeta.ClipId) &&
                string.Equals(meta.ClipId, _currentPlayingMeta.ClipId, StringComparison.OrdinalIgnoreCase))
            {
                TimeSpan pos = _playBase + _playSw.Elapsed;
                if (_segmentActive)
                    pos = _segmentStart + _playSw.Elapsed;
                if (pos < TimeSpan.Zero) pos = TimeSpan.Zero;
                if (_playTotal > TimeSpan.Zero && pos > _playTotal) pos = _playTotal;
                return pos;
            }

            return null;
        }

        /// <summary>
        /// Path.GetFullPath throws on null, empty or malformed paths. The fallback then returns the
        /// trimmed input, or "" for null, so callers can compare without a try.
        /// </summary>
        private static string CanonFullPath(string path)
        {
            try
            {
                return Path.GetFullPath(path).Trim();
            }
            catch
            {
                return (path ?? "").Trim();
            }
        }

        /// <summary>
        /// The meta argument must not be null. ClipIds decide the match when both sides have one.
        /// Otherwise the canonical path is compared with _currentlyPlayingPath, and a blank path on
        /// either side means no match.
        /// </summary>
        private bool IsSameClipAsCurrent(TileMeta meta)
        {
            if (_currentPlayingMeta != null && !string.IsNullOrWhiteSpace(meta.ClipId) && !string.IsNullOrWhiteSpace(_currentPlayingMeta.ClipId))
                return string.Equals(meta.ClipId, _currentPlayingMeta.ClipId, StringComparison.OrdinalIgnoreCase);

            string metaPath = CanonFullPath(GetPlaybackPath(meta));
            string currentPath = CanonFullPath(_currentlyPlayingPath ?? "");
            if (string.IsNullOrWhiteSpace(metaPath) || string.IsNullOrWhiteSpace(currentPath)) return false;

            return string.Equals(metaPath, currentPath, StringComparison.OrdinalIgnoreCase);
        }

        // ===============================
        // Play log
        // ===============================
        private string GetLogsDir()
        {
            try
            {
                // Logs go into a Logs folder under the audio root only when that root exists.
                // Otherwise they go under the roaming AppData folder. The folder is not created
                // here.
                if (!string.IsNullOrWhiteSpace(_audioRootPath))
                {
                    string root = _audioRootPath.Trim();
                    if (Directory.Exists(root))
                        return Path.Combine(root, "Logs");
                }
            }
            catch { }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelteLin", "Logs");
        }

        private void PlayLog_NoteStarted(TileMeta meta, string sourcePath, string playbackPath, TimeSpan clipTotal, TimeSpan inPt, TimeSpan? outPt)
        {
            // Arms one pending record. Calling again before a stop overwrites it, so only the
            // latest start is logged.
            _logArmed = true;
            _logStartLocal = DateTime.Now;
            _logMeta = meta;
            _logSourcePath = sourcePath ?? "";
            _logPlaybackPath = playbackPath ?? "";
            _logClipTotal = clipTotal;

            // The expected segment is the out point minus the in point, or the clip length minus
            // the in point when there is no out point, and it is clamped at zero. For example, a
            // 3:00 clip with in at 0:20 gives 2:40, and an out point of 0:15 with in at 0:20 gives
            // 0.
            if (outPt.HasValue)
            {
                TimeSpan segment = outPt.Value - inPt;
                if (segment < TimeSpan.Zero) segment = TimeSpan.Zero;
                _logSegment = segment;
                return;
            }

            TimeSpan remaining = clipTotal - inPt;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            _logSegment = remaining;
        }

        private static double TryParseDouble(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0.0;

            // Tries the invariant culture first, so "1.5" always parses, then the current culture,
            // so "1,5" parses where a comma is the decimal separator. Unparseable text returns
            // 0.0, which looks the same as a real zero.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                return value;
            if (double.TryParse(s, out value))
                return value;

            return 0.0;
        }

        private void SfxLog_NoteStarted(SfxPlayback sfx, TileMeta meta, string sourcePath, string playbackPath, TimeSpan clipTotal, TimeSpan segmentDuration)
        {
            try
            {
                DateTime startLocal = DateTime.Now;
                DateTime startUtc = DateTime.UtcNow;

                var entry = new PlayLogEntry
                {
                    PlayedAtLocal = startLocal,
                    ClipId = meta?.ClipId ?? ""
                };
                // Without tile metadata, the display name falls back to the file name without its
                // extension.
                entry.DisplayName = meta == null
                    ? (Path.GetFileNameWithoutExtension(sourcePath) ?? "SFX")
                    : GetTileDisplayName(meta);
                entry.SourcePath = sourcePath ?? "";
                entry.PlaybackPath = playbackPath ?? "";
                // The clip counts as normalized when both paths are present and differ, meaning
                // playback used a different file from the source.
                entry.WasNormalized = !string.IsNullOrWhiteSpace(sourcePath) && !string.IsNullOrWhiteSpace(playbackPath) &&
                                      !string.Equals(sourcePath, playbackPath, StringComparison.OrdinalIgnoreCase);
                entry.ClipTotalDuration = clipTotal;
                entry.SegmentDuration = segmentDuration;
                // Starts at zero. SfxLog_NoteStopped later fills in the real value on this same
                // entry object.
                entry.ActualDurationPlayed = TimeSpan.Zero;

                var context = new SfxLogContext
                {
                    StartLocal = startLocal,
                    StartUtc = startUtc,
                    Meta = meta,
                    SourcePath = entry.SourcePath,
                    PlaybackPath = entry.PlaybackPath,
                    WasNormalized = entry.WasNormalized,
                    ClipTotal = clipTotal,
                    Segment = segmentDuration,
                    Entry = entry
                };

                // Each sound effect playback gets its own context, so overlapping effects are
                // logged independently.
                lock (_sfxLock)
                {
                    _sfxLog[sfx] = context;
                }

                // The entry is added on the dispatcher thread, so the visible log shows the effect
                // as soon as it starts.
                Dispatcher.BeginInvoke(new Action(() => _playLog.Add(entry)));
            }
            catch { }
        }

        private void SfxLog_NoteStopped(SfxPlayback sfx, string stopReason)
        {
            SfxLogContext context = null;
            try
            {
                // Taking and removing the context in one locked step means a second stop for the
                // same playback finds nothing and returns, so each effect is written to CSV once.
                lock (_sfxLock)
                {
                    if (_sfxLog.TryGetValue(sfx, out context))
                        _sfxLog.Remove(sfx);
                }

                if (context == null) return;

                // Elapsed wall-clock time since the start, clamped to zero and to the segment
                // length when one is set. For example, a 4 s segment stopped 6 s after its start
                // logs 4 s.
                TimeSpan played = DateTime.UtcNow - context.StartUtc;
                if (played < TimeSpan.Zero) played = TimeSpan.Zero;
                if (context.Segment > TimeSpan.Zero && played > context.Segment) played = context.Segment;

                if (context.Entry != null)
                    context.Entry.ActualDurationPlayed = played;

                PlayLogEntry entry = context.Entry;
                // If no entry was stored, one is rebuilt from the context with the same fields.
                if (entry == null)
                {
                    entry = new PlayLogEntry();
                    entry.PlayedAtLocal = context.StartLocal;
                    entry.ClipId = context.Meta?.ClipId ?? "";
                    entry.DisplayName = context.Meta == null
                        ? (Path.GetFileNameWithoutExtension(context.SourcePath) ?? "SFX")
                        : GetTileDisplayName(context.Meta);
                    entry.SourcePath = context.SourcePath;
                    entry.PlaybackPath = context.PlaybackPath;
                    entry.WasNormalized = context.WasNormalized;
                    entry.ClipTotalDuration = context.ClipTotal;
                    entry.SegmentDuration = context.Segment;
                    entry.ActualDurationPlayed = played;
                }

                AppendPlayLogCsv(entry);
            }
            catch { }
        }

        private void RefreshAllSessionPlayBadges()
        {
            foreach (var meta in _allTileMetas)
                RefreshSessionPlayBadge(meta);
        }

        private static bool TryParsePlayedAt(string s, out DateTime dt)
        {
            dt = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Uses the current culture's date rules. Blank or unparseable text returns false with
            // MinValue.
            return DateTime.TryParse(s, out dt);
        }

        /// <summary>
        /// Splits one CSV line. Commas split fields only outside quotes, and a doubled quote inside
        /// quotes becomes one literal quote. For example, a,"b,""c""", gives a, then b,"c", then an
        /// empty field.
        /// </summary>
        private static List<string> ParseCsvLine(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        current.Append(ch);
                    }
                }
                else if (ch == ',')
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else if (ch == '"')
                {
                    // A quote also switches to quoted mode in the middle of an unquoted field; the
                    // quote itself is never copied.
                    inQuotes = true;
                }
                else
                {
                    current.Append(ch);
                }
            }

            // The last field is always added, so an empty line yields one empty field.
            fields.Add(current.ToString());
            return fields;
        }

        /// <summary>
        /// Null or empty becomes "". A value with a comma, quote, CR or LF is wrapped in quotes
        /// with inner quotes doubled, which ParseCsvLine reverses. For example, He said "hi"
        /// becomes "He said ""hi""".
        /// </summary>
        private static string CsvEsc(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";

            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";

            return value;
        }

        private void PlayLog_NoteStopped(string reason)
        {
            // Disarming first makes repeat stop calls do nothing, so each armed start is logged
            // once.
            if (!_logArmed) return;
            _logArmed = false;

            TileMeta meta = _logMeta;
            if (meta == null) return;

            string clipId = meta.ClipId ?? "";
            // Quotes become apostrophes and line breaks become spaces, so the reason stays on one
            // line of the remote event text.
            string safeReason = (reason ?? "Unknown").Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
            PublishRemoteEvent("STOPPED CLIPID=" + clipId + " REASON=" + safeReason);
            PublishRemoteStateSnapshot();

            // Played time is taken from the shared stopwatch and, unlike the sound effect path, is
            // not clamped to the segment length.
            TimeSpan played = _playSw.Elapsed;

            var entry = new PlayLogEntry
            {
                PlayedAtLocal = _logStartLocal,
                ClipId = meta.ClipId ?? "",
                DisplayName = Path.GetFileName(_logSourcePath),
                SourcePath = _logSourcePath,
                PlaybackPath = _logPlaybackPath,
                WasNormalized = !string.Equals(_logSourcePath, _logPlaybackPath, StringComparison.OrdinalIgnoreCase),
                ClipTotalDuration = _logClipTotal,
                SegmentDuration = _logSegment,
                ActualDurationPlayed = played
            };

            // Added to the visible list directly, without dispatching, then appended to the CSV
            // file.
            _playLog.Add(entry);
            AppendPlayLogCsv(entry);
        }

        // ===============================
        // License file location
        // ===============================
        private static string LicenseFolderPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelteLin", "License");

        /// <summary>
        /// Lives under the machine-wide ProgramData folder, so every user account on the machine
        /// reads the same license file.
        /// </summary>
        internal static string LicenseFilePath => Path.Combine(LicenseFolderPath, "beltelin.lic");

        private void ExportPlayLog_Click(object sender, RoutedEventArgs e)
        {
            // Passes GetLogsDir as a delegate, so the window resolves the folder when it needs it.
            // A reset request from the window starts a new show session.
            var window = new ExportPlayLogWindow(GetLogsDir) { Owner = this };
            window.ShowSessionResetRequested += () => StartShowSession();
            window.ShowDialog();
        }

        // ===============================
        // Update check (delayed after load)
        // ===============================
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Waits 8 seconds after load. The flag then ensures the check runs once even if Loaded
            // fires again.
            await Task.Delay(TimeSpan.FromSeconds(8));

            if (_updateCheckStarted) return;
            _updateCheckStarted = true;

            try
            {
                Version current = GetCurrentAppVersion();
                var svc = new UpdateService("BelteLin", current);

                var offer = await svc.CheckOnlyAsync(default(CancellationToken));
                if (offer == null) return;

                Activate();
                // Setting Topmost on and straight off brings the window to the front without
                // leaving it pinned above other windows.
                Topmost = true;
                Topmost = false;
                Focus();

                string message = "A new version of BelteLin is available.\n\n" +
                                 $"Current: {current}\n" +
                                 $"Latest:  {offer.LatestVersion}\n\n" +
                                 "Download now?";

                if (MessageBox.Show(this, message, "BelteLin Update Available", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                    return;

                var downloadWindow = new BelteLin.UpdateDownloadWindow(svc, offer) { Owner = this };
                // Stops unless the dialog returned true and produced download info.
                if (!downloadWindow.ShowDialog().GetValueOrDefault() || downloadWindow.DownloadInfo == null)
                    return;

                if (MessageBox.Show(this, $"Update downloaded: v{downloadWindow.DownloadInfo.LatestVersion}\n\nInstall now?", "BelteLin Update", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Starts the installer and then shuts the app down. Any failure in this flow
                    // is swallowed, so a failed check never interrupts the user.
                    downloadWindow.DownloadInfo.RunInstaller();
                    Application.Current.Shutdown();
                }
            }
            catch (Exception)
            {
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // ===============================
        // Mark in/out helpers
        // ===============================
        private TimeSpan GetCurrentPlayheadTime()
        {
            // The stopwatch time plus the base offset, clamped to zero. The upper clamp uses the
            // mark reader's length when one is open, otherwise the playback reader's.
            TimeSpan pos = _playBaseOffset + _playSw.Elapsed;
            if (pos < TimeSpan.Zero) pos = TimeSpan.Zero;

            try
            {
                if (_markReader != null)
                {
                    if (pos > _markReader.TotalTime)
                        pos = _markReader.TotalTime;
                }
                else if (_reader != null && pos > _reader.TotalTime)
                {
                    pos = _reader.TotalTime;
                }
            }
            catch { }

            return pos;
        }

        /// <summary>
        /// Keeps the open reader when the path matches, ignoring case. Otherwise it disposes the
        /// old reader and opens the new file. A blank or missing path leaves the current reader
        /// untouched.
        /// </summary>
        private void PrepareMarkReaderForCurrentClip(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;

                if (_markReader != null && string.Equals(_markReaderPath, filePath, StringComparison.OrdinalIgnoreCase))
                    return;

                try { _markReader?.Dispose(); } catch { }

                _markReader = new AudioFileReader(filePath);
                _markReaderPath = filePath;
            }
            catch
            {
                // If opening fails, both the reader and its path are cleared, so no stale reader
                // stays paired with the wrong file.
                try { _markReader?.Dispose(); } catch { }
                _markReader = null;
                _markReaderPath = null;
            }
        }
    }
}
