/*
 * Holds the main window's shared playout state and wires startup, remote-control entry points and
 * window-level shortcuts. The constructor loads settings, applies transport visibility, then
 * either loads the last saved layout or seeds tabs from the default layout and the audio library
 * folder. Loaded handlers then create the persistent audio engine, hook VU peaks and run a
 * one-time update check at idle priority. A 100 ms thread-pool timer turns a stopwatch reading
 * into the "Remaining" text and posts it to the UI thread. Each public Remote* method first
 * re-enters itself on the dispatcher thread, then works the same state the transport buttons use,
 * and reports back through an error string or a key=value status line.
 */
using BroadcastPlayout.RemoteControl;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WpfShapes = System.Windows.Shapes;
using DIPath = System.IO.Path;
using Path = System.IO.Path;


namespace BroadcastPlayout
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Core Audio endpoint enumerator, created once with the window and kept for its lifetime.
        /// </summary>
        private readonly NAudio.CoreAudioApi.MMDeviceEnumerator _enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        private AppSettings _settings = new AppSettings();
        private bool _usePersistentEngineForProgram = true;
        /// <summary>
        /// Playlist index to return to; -1 means none, and RemoteStopAll puts it back to -1.
        /// </summary>
        private int _playlistResumeIndex = -1;
        // ----------------------
        // Play Log (WPF ListView)
        // ----------------------
        private readonly ObservableCollection<PlayLogEntry> _playLog = new();

        // Optional: track unique plays for ReferenceCount (distinct clips)
        private readonly Dictionary<string, int> _sessionPlayCounts = new(StringComparer.OrdinalIgnoreCase);

        // Log-only fields for NowPlaying when playback stops
        private string _logSourcePath = "";        // chosen Source Media File
        /// <summary>
        /// Filled only for the play log; it may differ from the source path when a normalized WAV
        /// is played instead.
        /// </summary>
        private string _logPlaybackPath = "";      // actual playback file (normalized wav or original)
        private TimeSpan _logClipTotal = TimeSpan.Zero;
        private TimeSpan _logSegment = TimeSpan.Zero;
        /// <summary>
        /// Starts as "Unknown" so a log row written before any reason is set still has a value.
        /// </summary>
        private string _logStopReason = "Unknown"; // Completed/Stopped/Error/etc.

        /// <summary>
        /// Index of the cued playlist entry; -1 means nothing is cued.
        /// </summary>
        private int _cuedPlaylistIndex = -1;


        // Global tile lists + indexes for search + f-key mapping
        private readonly List<TileMeta> _allTileMetas = new();                // every tile across all tabs
        /// <summary>
        /// The keyboard handler looks keys up here with TryGetValue, so an F-key with no entry
        /// falls through to the later shortcut checks.
        /// </summary>
        private readonly Dictionary<Key, TileMeta> _hotkeyMap = new();        // Key.F1..Key.F12 -> clip

        /// <summary>
        /// Per-session play counts keyed by clip id, compared case-insensitively so ids differing
        /// only in case share one count.
        /// </summary>
        private readonly Dictionary<string, int> _sessionPlaysByClipId =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Local wall-clock time taken when the window object is constructed.
        /// </summary>
        private DateTime _sessionStartedLocal = DateTime.Now;
        /// <summary>
        /// Playback start position within the file; the legacy remaining-time path adds the
        /// stopwatch reading to it, e.g. a start at 30 s plus 5 s elapsed gives an absolute
        /// position of 35 s.
        /// </summary>
        private TimeSpan _playBase = TimeSpan.Zero;
        private CancellationTokenSource _layoutCts = new();

        /// <summary>
        /// Shared playback clock read by both remaining-time paths of the timer and by
        /// RemoteGetStatus.
        /// </summary>
        private readonly Stopwatch _playSw = new();
        private TimeSpan _playBaseOffset = TimeSpan.Zero;
        /// <summary>
        /// Last play-count tick per clip id, stored as a long and keyed case-insensitively.
        /// </summary>
        private readonly Dictionary<string, long> _lastPlayCountTickByClipId =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // Overlap SFX playbacks: Start/Stop are fine for ReferenceCount; PlayCount needs successful start.
        private readonly Dictionary<SfxPlayback, SfxLogContext> _sfxLog = new();
        // Map original source paths -> normalized WAV paths
        private readonly Dictionary<string, string> _normalizedBySourceFull
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Observable so a bound list view updates as search hits are added or removed.
        /// </summary>
        private readonly ObservableCollection<SearchHit> _searchHits = new();
        private List<TileMeta> _searchIndex = new();

        /// <summary>
        /// Dedicated lock object declared beside the active overlap-SFX list.
        /// </summary>
        private readonly object _sfxLock = new();
        private readonly List<SfxPlayback> _activeSfx = new();

        /// <summary>
        /// Segment bounds; when a segment is active the legacy timer measures remaining time to
        /// _segmentEnd instead of to the end of the file.
        /// </summary>
        private TimeSpan _segmentStart = TimeSpan.Zero;
        private TimeSpan _segmentEnd = TimeSpan.Zero;

        /// <summary>
        /// Current tile selection; Space deletes these tiles and Ctrl+A fills the set from the
        /// selected tab.
        /// </summary>
        private readonly HashSet<TileMeta> _selectedTiles = new();
        private TimeSpan _pausedPosition = TimeSpan.Zero;

        /// <summary>
        /// License state captured once when the window is constructed.
        /// </summary>
        private readonly LicenseState _license = LicenseManager.Current;

        /// <summary>
        /// DateTime.MinValue means any hold has already expired, so the meters start with no peak
        /// hold.
        /// </summary>
        private DateTime _vuLeftHoldUntilUtc = DateTime.MinValue;
        private DateTime _vuRightHoldUntilUtc = DateTime.MinValue;


        /// <summary>
        /// Default layout in use until a saved layout file is loaded over it.
        /// </summary>
        private LayoutModel _layout = LayoutModel.CreateDefault();

        // Whether the transport controls row is shown
        public bool TransportVisible { get; set; } = true;

        /// <summary>
        /// Runtime tab records keyed by tab name, case-insensitively; RefreshTabHeader falls back
        /// to these when a header is no longer a plain string.
        /// </summary>
        private readonly Dictionary<string, TabRuntime> _tabs = new(StringComparer.OrdinalIgnoreCase);

        // Central ticker for everything (elapsed/remaining etc.)
        private readonly DispatcherTimer _uiTimer = new(DispatcherPriority.Render);

        /// <summary>
        /// Clip durations cached by path, case-insensitively, so paths differing only in case share
        /// one entry.
        /// </summary>
        private readonly Dictionary<string, TimeSpan> _durationCache = new(StringComparer.OrdinalIgnoreCase);

        // MainWindow constructor:
        public MainWindow()
        {
            // Must run before anything else here, because the handlers and calls below use named
            // XAML elements such as TabsControl, RemainingText and UnlicensedOverlay.
            InitializeComponent();

            // The license warning is queued at ApplicationIdle priority, so it shows only after
            // the window has loaded and the dispatcher has no other work.
            Loaded += (_, __) => Dispatcher.BeginInvoke(new Action(WarnIfLicenseExpiringSoon), DispatcherPriority.ApplicationIdle);

            // The persistent engine is created lazily on Loaded, and only when none exists yet,
            // with the arguments null, true, 48000 and 2.
            Loaded += (s, e) =>
            {
                if (_engine == null)
                    _engine = new PersistentAudioEngine(null, true, 48000, 2);

                // Keeps the larger of the stored and incoming peak for each channel, so readings
                // 0.4, 0.7, 0.5 leave 0.7 until some other code lowers the field.
                _engine.VuPeak += (l, r) =>
                {
                    _vuLeftPeak = Math.Max(_vuLeftPeak, l);
                    _vuRightPeak = Math.Max(_vuRightPeak, r);
                };
            };


            Closed += (s, e) =>
            {
                // The engine is disposed and nulled once the window has closed, so a Cancel at the
                // unsaved-show prompt keeps it, and later callbacks see null instead of a disposed
                // engine.
                _engine?.Dispose();
                _engine = null;
            };



            // update check (BOOT) — unlicensed or licensed
            Loaded += (_, __) =>
            {
                // Queued at idle priority so the window is usable before any network call; the
                // _updateCheckStarted flag keeps the check to one run even if Loaded fires again.
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (_updateCheckStarted)
                        return;
                    _updateCheckStarted = true;

                    try
                    {
                        var assembly = typeof(MainWindow).Assembly;
                        var current = assembly.GetName().Version ?? new Version(0, 0, 0, 0);

                        var svc = new UpdateService("BelteLin", current);
                        // ConfigureAwait(true) resumes on the UI thread, which the message boxes
                        // and window calls below require.
                        var offer = await svc.CheckOnlyAsync(default).ConfigureAwait(true);
                        // A null offer means there is nothing newer, and the check ends without
                        // showing anything.
                        if (offer == null)
                            return;

                        string prompt =
                            $"A new version of BelteLin is available.\n\n" +
                            $"Current: {current}\n" +
                            $"Latest:  {offer.LatestVersion}\n\n" +
                            $"Download now?";

                        // Activating the window and briefly toggling Topmost brings it to the
                        // front, so the modal prompt is not hidden behind other windows.
                        this.Activate();
                        this.Topmost = true;
                        this.Topmost = false;
                        this.Focus();

                        var ask = MessageBox.Show(
                            this,
                            prompt,
                            "BelteLin Update Available",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);

                        if (ask != MessageBoxResult.Yes)
                            return;

                        // The download dialog is owned by this window, so it stays on top of it
                        // and blocks input to it while open.
                        var win = new BelteLin.UpdateDownloadWindow(svc, offer)
                        {
                            Owner = this
                        };

                        win.ShowDialog();
                        // A cancelled or failed download ends the flow without asking to install.
                        if (!win.WasSuccessful)
                            return;

                        var choice = MessageBox.Show(
                            this,
                            "Download complete. Install now?",
                            "BelteLin",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (choice == MessageBoxResult.Yes)
                        {
                            // Without download info nothing can be launched, so the flow ends and
                            // the app keeps running.
                            var info = win.DownloadInfo;
                            if (info == null)
                                return;

                            // The installer is started first and the application is shut down
                            // afterwards, so the running copy exits while the installer proceeds.
                            info.RunInstaller();

                            System.Windows.Application.Current.Shutdown();
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure in checking, downloading or launching is swallowed, so the
                        // update flow can never stop the app from starting.
                        return;
                    }
                }), DispatcherPriority.ApplicationIdle);
            };


            var license = LicenseManager.Current;

            PreviewKeyDown += MainWindow_PreviewKeyDown;

            // The null check lets the constructor run when the overlay element is absent; the
            // overlay is shown only for an unlicensed state.
            if (!license.IsLicensed && UnlicensedOverlay != null)
            {
                UnlicensedOverlay.Visibility = Visibility.Visible;
            }

            // Defer VU reference marker update until after layout
            Loaded += (_, __) =>
            {
                // Called once at once and once more at Render priority, because ActualWidth can
                // still be zero when Loaded fires and the second call then sees measured widths.
                UpdateVuReferenceMarkers();
                Dispatcher.BeginInvoke(new Action(UpdateVuReferenceMarkers), System.Windows.Threading.DispatcherPriority.Render);
            };
            // Marker positions depend on host widths, so every resize recomputes them.
            SizeChanged += (_, __) => UpdateVuReferenceMarkers();

            // Handle tab activation changes
            TabsControl.SelectionChanged += TabsControl_SelectionChanged;

            // A 50 ms interval gives about 20 ticks per second; the timer is configured here but
            // not started.
            _uiTimer.Interval = TimeSpan.FromMilliseconds(50);
            _uiTimer.Tick += UiTimer_Tick;

            // Replaces the default AppSettings instance; every settings-dependent step below must
            // come after this line.
            _settings = SettingsStore.Load();

            if (_settings.StartFullScreen)
                EnterFullScreen();

            _cueModeEnabled = _settings.CueModeEnabled;

            // Applies the saved choice about muting Windows system sounds at startup.
            SystemSoundController.Apply(_settings.MuteWindowsSystemSounds);

            // Apply transport visibility:
            // - No saved layout at boot: hidden
            // - Saved layout exists at boot: use saved setting
            bool hasSavedLayout =
                !string.IsNullOrWhiteSpace(_settings.LastLayoutPath) &&
                System.IO.File.Exists(_settings.LastLayoutPath);

            // A LastLayoutPath that is blank or points to a missing file counts as having no saved
            // layout.
            if (!hasSavedLayout)
            {
                ApplyTransportVisibility(show: false);
            }
            else
            {
                ApplyTransportVisibility(_settings.ShowTransportControls);
            }


            _audioRootPath = _settings.AudioRootPath;
            // Checks the saved audio device before any layout loads and clips can play.
            ValidateSavedAudioDevice();

            EnsureSampleShowExists();
            RebuildRecentShowsMenu();

            // Remote control starts only after the window's first render.
            ContentRendered += (_, __) => ApplyRemoteControlFromSettings();
            if (!string.IsNullOrWhiteSpace(_settings.LastLayoutPath) &&
                System.IO.File.Exists(_settings.LastLayoutPath))
            {
                try
                {
                    // On success the constructor returns here, so tab seeding, library population,
                    // the remaining-time timer setup and the initial label text below run only
                    // when no saved layout was loaded.
                    LoadLayoutFromFile(_settings.LastLayoutPath);
                    UpdateShowTitle();
                    return;
                }
                catch
                {
                    // fall through to seeding
                }
            }


            // Fallback path: tabs are built from the default layout, and the library tab is filled
            // only when the saved audio root folder still exists.
            BuildTabsUiFromLayout();
            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                PopulateLibraryTabFromRoot(_audioRootPath);

            // Deferred to Loaded priority so the tab control has a selection; the selected tab
            // becomes the current playing tab only when its name is not blank.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var newActive = GetSelectedTabName();
                if (!string.IsNullOrWhiteSpace(newActive))
                    _currentlyPlayingTabName = newActive;

                RefreshUpNextUI();
                UpdateTransportButtons();
            }), System.Windows.Threading.DispatcherPriority.Loaded);

            // Placeholder text shown until playback starts; the "--:--.0" form matches the mm:ss.t
            // layout the timer writes.
            NowPlayingText.Text = "(none) ";
            RemainingText.Text = "Remaining: --:--.0";
            // Ensure no legacy single-line tooltips linger
            try { System.Windows.Controls.ToolTipService.SetIsEnabled(this, false); } catch { }
            // Turning tooltips off at window level and clearing those on the transport buttons are
            // each wrapped so a failure does not abort the constructor.
            try
            {
                if (BtnPause != null) BtnPause.ToolTip = null;
                if (BtnPlay != null) BtnPlay.ToolTip = null;
                if (BtnStop != null) BtnStop.ToolTip = null;
                if (BtnPrev != null) BtnPrev.ToolTip = null;
                if (BtnNext != null) BtnNext.ToolTip = null;
            }
            catch { }

            // Create remaining-timer for both engines (Program legacy + Library Play-All)
            if (_remainingTimer == null)
            {
                // System.Timers.Timer raises Elapsed on a thread-pool thread every 100 ms, which
                // is why every UI change below goes through Dispatcher.BeginInvoke; it is created
                // here but not started.
                _remainingTimer = new System.Timers.Timer(100) { AutoReset = true };
                _remainingTimer.Elapsed += (s, e) =>
                {
                    try
                    {
                        // 0) Program playback via persistent engine (seek clamps to _segmentEnd)
                        if (_programHandle != null)
                        {
                            // Persistent-engine path: remaining time is total minus stopwatch
                            // time, clamped at zero, and a zero or negative total gives zero.
                            TimeSpan elapsed = _playSw.Elapsed;
                            var remaining = (_playTotal.TotalMilliseconds > 0) ? _playTotal - elapsed : TimeSpan.Zero;
                            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;

                            // Minutes come from TotalMinutes so long clips show e.g. 75, not an
                            // hour wrap; tenths are truncated, so 4.65 s remaining shows
                            // "00:04.6".
                            int remMins = (int)remaining.TotalMinutes;
                            int remSecs = remaining.Seconds;
                            int remTenths = remaining.Milliseconds / 100;

                            // Send priority runs this ahead of other queued dispatcher work, so
                            // the label does not fall behind the timer.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                RemainingText.Text = $"Remaining: {remMins:00}:{remSecs:00}.{remTenths}";
                                // Warning colouring covers only the last 10 seconds and excludes
                                // exactly zero, so a finished clip does not keep the warning
                                // block.
                                if (_playTotal.TotalMilliseconds > 0 &&
                                    remaining <= TimeSpan.FromSeconds(10) &&
                                    remaining > TimeSpan.Zero)
                                {
                                    SetRemainingBlockWarning();
                                }
                                else if (_programHandle != null)
                                {
                                    SetRemainingBlockPlaying();
                                }
                                else
                                {
                                    SetRemainingBlockNeutral();
                                }
                            }), DispatcherPriority.Send);

                            // Returning here keeps the legacy reader path from also writing the
                            // label in the same tick.
                            return;
                        }

                        // 1) Guard: nothing loaded → nothing to compute
                        if (_reader == null) return;

                        // 2) Elapsed = absolute position in the file:
                        // Stopwatch baseline + magnitude of playback start position
                        TimeSpan sinceStart = _playSw.Elapsed;
                        TimeSpan elapsedAbs = _playBase + sinceStart;

                        // 3) Remaining = time left to the *logical* end of this playback:
                        // - If segmenting, clamp to segment end
                        // - Else, use total file length
                        TimeSpan legacyRemaining;
                        // Example: a segment end at 1:30 with an absolute position of 1:20 leaves
                        // 10 s; without a segment the file's total length is the end point.
                        if (_segmentActive)
                            legacyRemaining = _segmentEnd - elapsedAbs;
                        else
                            legacyRemaining = _reader.TotalTime - elapsedAbs;

                        // The clamp stops negative values from showing as a garbled time once the
                        // position passes the end.
                        if (legacyRemaining < TimeSpan.Zero) legacyRemaining = TimeSpan.Zero;

                        // 4) UI formatting
                        int lMins = (int)legacyRemaining.TotalMinutes;
                        // The same mm:ss.t split as the program path, with tenths truncated.
                        int lSecs = legacyRemaining.Seconds;
                        int lTenths = legacyRemaining.Milliseconds / 100;

                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            RemainingText.Text = $"Remaining: {lMins:00}:{lSecs:00}.{lTenths}";

                            // Zero is excluded here too, so the warning block shows only while
                            // time is still counting down.
                            if (legacyRemaining <= TimeSpan.FromSeconds(10) && legacyRemaining > TimeSpan.Zero)
                            {
                                SetRemainingBlockWarning();
                            }
                            else if (_reader != null)
                            {
                                SetRemainingBlockPlaying();
                            }
                            else
                            {
                                SetRemainingBlockNeutral();
                            }

                        }), DispatcherPriority.Send);
                    }
                    catch
                    {
                        // swallow any transient errors—don’t crash the app
                    }
                };
            }
            // The remaining block starts in its neutral look until a timer tick sets another.
            SetRemainingBlockNeutral();




            UpdateShowTitle();
            ContentRendered += (_, __) => ApplyRemoteControlFromSettings();
        }

        /// <summary>
        /// Sends a PLAYLIST event followed by a full state snapshot; when no playlist is active or
        /// its tab name is blank it sends ACTIVE=0 with zero position and count.
        /// </summary>
        private void PublishPlaylistRemoteEvent()
        {
            try
            {
                if (!_playlistActive || string.IsNullOrWhiteSpace(_playlistTabName))
                {
                    PublishRemoteEvent("PLAYLIST ACTIVE=0 POSITION=0 COUNT=0");
                    PublishRemoteStateSnapshot();
                    return;
                }

                // The clip count is found by tab name, case-insensitively; a missing tab or a null
                // clip list gives 0.
                int count = _layout.Tabs.FirstOrDefault(t =>
                    string.Equals(t.Name, _playlistTabName, StringComparison.OrdinalIgnoreCase))
                    ?.Clips?.Count ?? 0;

                // Position is 1-based for remote clients: index 2 gives POSITION=3, and -1 gives
                // 0.
                int pos = (_playlistIndex >= 0) ? (_playlistIndex + 1) : 0;

                // Quotes become apostrophes and line breaks become spaces, so the name cannot
                // close its quoted field or split the message over lines.
                string safeName = (_playlistTabName ?? "")
                    .Replace("\"", "'")
                    .Replace("\r", " ")
                    .Replace("\n", " ");

                PublishRemoteEvent($"PLAYLIST ACTIVE=1 NAME=\"{safeName}\" POSITION={pos} COUNT={count}");
                PublishRemoteStateSnapshot();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every remote event goes out through this wrapper, so a publishing failure never reaches
        /// playback code.
        /// </summary>
        private void PublishRemoteEvent(string message)
        {
            try
            {
                // The returned task is not awaited; only exceptions thrown synchronously by the
                // call reach the catch.
                RemoteServices.PublishEventAsync(message);
            }
            catch
            {
            }
        }

        private void PublishRemoteStateSnapshot()
        {
            try
            {
                // The snapshot is the RemoteGetStatus line prefixed with "STATE ", so clients get
                // the whole state in one event.
                string snapshot = RemoteGetStatus();
                PublishRemoteEvent("STATE " + snapshot);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the playlist, or advances it when one is already running; callers on other
        /// threads are marshalled with Dispatcher.Invoke, and a local copies the error because out
        /// parameters cannot be captured by the lambda.
        /// </summary>
        public bool RemotePlaylistGo(out string error)
        {
            error = "";

            if (!Dispatcher.CheckAccess())
            {
                string localError = "";
                bool ok = Dispatcher.Invoke(() => RemotePlaylistGo(out localError));
                error = localError;
                return ok;
            }

            try
            {
                // If already in playlist mode, Next is the stable behavior
                if (_playlistActive)
                {
                    PlayNextInPlaylist();
                    UpdateTransportButtons();
                    RefreshUpNextUI();
                    return true;
                }

                // Find current tab name from layout
                string tabName;
                // When no playlist tab can be found, the method fails with an error message
                // instead of starting anything.
                if (!TryGetActivePlaylistTab(out tabName))
                {
                    error = "No playlist available";
                    return false;
                }

                var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
                // A missing tab or an empty clip list gives an error message instead of an
                // exception.
                if (tab?.Clips == null || tab.Clips.Count == 0)
                {
                    error = "Playlist is empty";
                    return false;
                }

                int startIndex = 0;

                // If the clip now playing came from this tab and is found in it, the playlist
                // starts from that entry; otherwise it starts at index 0.
                if (_currentPlayingMeta != null &&
                    string.Equals(_currentPlayingMeta.SourceTabName, tabName, StringComparison.OrdinalIgnoreCase))
                {
                    int idx = FindPlaylistIndexForFile(tabName, _currentPlayingMeta.FilePath);
                    if (idx >= 0)
                        startIndex = idx;
                }

                StartPlaylistAt(tabName, startIndex);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception becomes a false result with the exception message in the error
                // text.
                error = "Playlist GO failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Advances an already running playlist; with no active playlist it returns false with an
        /// error message and changes nothing.
        /// </summary>
        public bool RemotePlaylistNext(out string error)
        {
            error = "";

            if (!Dispatcher.CheckAccess())
            {
                string localError = "";
                bool ok = Dispatcher.Invoke(() => RemotePlaylistNext(out localError));
                error = localError;
                return ok;
            }

            try
            {
                if (!_playlistActive)
                {
                    error = "No active playlist";
                    return false;
                }

                PlayNextInPlaylist();
                UpdateTransportButtons();
                RefreshUpNextUI();
                return true;
            }
            catch (Exception ex)
            {
                error = "Playlist NEXT failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Steps back in an already running playlist, with the same thread marshalling and failure
        /// reporting as RemotePlaylistNext.
        /// </summary>
        public bool RemotePlaylistPrevious(out string error)
        {
            error = "";

            if (!Dispatcher.CheckAccess())
            {
                string localError = "";
                bool ok = Dispatcher.Invoke(() => RemotePlaylistPrevious(out localError));
                error = localError;
                return ok;
            }

            try
            {
                if (!_playlistActive)
                {
                    error = "No active playlist";
                    return false;
                }

                PlaylistPrev();
                UpdateTransportButtons();
                RefreshUpNextUI();
                return true;
            }
            catch (Exception ex)
            {
                error = "Playlist PREVIOUS failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds one key=value status line, e.g. STATE=PLAYING CLIPID=A12 NAME="Intro"
        /// REMAINING=12.3 PLAYLIST=1 POSITION=3 COUNT=8, always read on the UI thread.
        /// </summary>
        public string RemoteGetStatus()
        {
            if (!Dispatcher.CheckAccess())
                return Dispatcher.Invoke(RemoteGetStatus);

            try
            {
                string state;
                // The paused check comes first, so PAUSED wins whenever both checks would hold.
                if (IsProgramPausedNow()) state = "PAUSED";
                else if (IsProgramPlayingNow()) state = "PLAYING";
                else state = "STOPPED";

                // A missing clip or clip id gives an empty CLIPID value.
                string clipId = _currentPlayingMeta?.ClipId?.Trim() ?? "";
                string name = _currentPlayingMeta != null ? GetTileDisplayName(_currentPlayingMeta) : "";

                // avoid breaking quoted protocol fields
                name = name.Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");

                double remainingSeconds = 0;
                // Remaining time is reported only while playing or paused with a positive total;
                // it is total minus the stopwatch, clamped at zero, and formatted to one decimal,
                // so 12.34 s gives 12.3.
                if ((state == "PLAYING" || state == "PAUSED") && _playTotal > TimeSpan.Zero)
                {
                    TimeSpan remaining = _playTotal - _playSw.Elapsed;
                    if (remaining < TimeSpan.Zero)
                        remaining = TimeSpan.Zero;

                    remainingSeconds = remaining.TotalSeconds;
                }

                int playlistActive = _playlistActive ? 1 : 0;
                int playlistPosition = 0;
                int playlistCount = 0;

                if (_playlistActive && !string.IsNullOrWhiteSpace(_playlistTabName))
                {
                    playlistCount = _layout.Tabs.FirstOrDefault(t =>
                        string.Equals(t.Name, _playlistTabName, StringComparison.OrdinalIgnoreCase))
                        ?.Clips?.Count ?? 0;

                    // Same 1-based rule as the playlist event: index -1 reports POSITION=0.
                    playlistPosition = _playlistIndex >= 0 ? (_playlistIndex + 1) : 0;
                }

                return
                    $"STATE={state} " +
                    $"CLIPID={clipId} " +
                    $"NAME=\"{name}\" " +
                    $"REMAINING={remainingSeconds:0.0} " +
                    $"PLAYLIST={playlistActive} " +
                    $"POSITION={playlistPosition} " +
                    $"COUNT={playlistCount}";
            }
            catch (Exception ex)
            {
                // Failures are reported as STATE=ERROR with the message quoted and its quotes
                // replaced, so clients can parse the error line too.
                return $"STATE=ERROR MESSAGE=\"{ex.Message.Replace("\"", "'")}\"";
            }
        }

        /// <summary>
        /// Playlist state is ended first with false passed, and the fade-out then stops the audio
        /// itself.
        /// </summary>
        public void RemoteStop()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RemoteStop);
                return;
            }

            if (_playlistActive)
                StopPlaylist(false);

            FadeOutAndStopNow();
            UpdateTransportButtons();
        }

        /// <summary>
        /// Ends all audio on the UI thread in order: overlap SFX first, then playlist state, then
        /// the main transport, then the playlist flags and the cue marker.
        /// </summary>
        public void RemoteStopAll()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RemoteStopAll);
                return;
            }

            // Stop overlap SFX
            StopAllSfx();

            // Stop playlist state
            if (_playlistActive)
                StopPlaylist(false);

            // Stop both transports
            if (_programHandle != null || _output != null || !string.IsNullOrWhiteSpace(_currentlyPlayingPath))
                FadeOutAndStopNow();

            // Clear any playlist leftovers
            _playlistActive = false;
            // Flags are reset directly as well, so no insert or resume point remains after a full
            // stop.
            _playlistInsertActive = false;
            _playlistResumeIndex = -1;

            // Clear cue indicator
            SetCuedTile(null);

            UpdateTransportButtons();
            RefreshUpNextUI();
        }

        /// <summary>
        /// The persistent-engine path comes first and returns, so the legacy pause is used only
        /// when no program handle exists; already-paused playback publishes no second event.
        /// </summary>
        public void RemotePause()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RemotePause);
                return;
            }

            if (_programHandle != null)
            {
                if (!_programHandle.IsPaused)
                {
                    _programHandle.Pause();
                    PauseProgramUiClock();

                    if (_currentPlayingMeta != null)
                    {
                        string cid = _currentPlayingMeta.ClipId ?? "";
                        PublishRemoteEvent($"PAUSED CLIPID={cid}");
                        PublishRemoteStateSnapshot();
                    }
                }

                UpdateTransportButtons();
                return;
            }

            // Legacy path: pauses only while playing and not already paused; it publishes the
            // PAUSED event but no state snapshot.
            if (IsPlaying && !IsPaused)
            {
                PausePlayback();
                PauseProgramUiClock();

                if (_currentPlayingMeta != null)
                {
                    string cid = _currentPlayingMeta.ClipId ?? "";
                    PublishRemoteEvent($"PAUSED CLIPID={cid}");
                }
            }

            UpdateTransportButtons();
        }

        /// <summary>
        /// Mirrors RemotePause: the persistent handle is resumed only if paused, otherwise the
        /// legacy path resumes when IsPaused is set; both publish RESUMED with the clip id.
        /// </summary>
        public void RemoteResume()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RemoteResume);
                return;
            }

            if (_programHandle != null)
            {
                if (_programHandle.IsPaused)
                {
                    _programHandle.Resume();
                    ResumeProgramUiClock();

                    if (_currentPlayingMeta != null)
                    {
                        string cid = _currentPlayingMeta.ClipId ?? "";
                        PublishRemoteEvent($"RESUMED CLIPID={cid}");
                        PublishRemoteStateSnapshot();
                    }
                }

                UpdateTransportButtons();
                return;
            }

            if (IsPaused)
            {
                ResumePlayback();
                ResumeProgramUiClock();

                if (_currentPlayingMeta != null)
                {
                    string cid = _currentPlayingMeta.ClipId ?? "";
                    PublishRemoteEvent($"RESUMED CLIPID={cid}");
                }
            }

            UpdateTransportButtons();
        }

        public void RemoteNext()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RemoteNext);
                return;
            }

            // Calls the Next button's click handler with BtnNext as the sender, so remote Next
            // behaves like a button press.
            TransportNext_Click(BtnNext, new RoutedEventArgs());
        }

        public void RemotePrevious()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RemotePrevious);
                return;
            }

            // Calls the Previous button's click handler with BtnPrev as the sender, so remote
            // Previous behaves like a button press.
            TransportPrev_Click(BtnPrev, new RoutedEventArgs());
        }

        /// <summary>
        /// Returns a fixed reply without touching the dispatcher, so clients can check the
        /// connection from any thread.
        /// </summary>
        public string RemotePing()
        {
            return "PONG";
        }


        /// <summary>
        /// First looks for a tab whose header is still the plain name string; once a header has
        /// been replaced by a built element that match fails, and the runtime record in _tabs is
        /// used instead.
        /// </summary>
        private void RefreshTabHeader(string tabName)
        {
            foreach (var item in TabsControl.Items)
            {
                if (item is TabItem ti && ti.Header is string header &&
                    string.Equals(header, tabName, StringComparison.OrdinalIgnoreCase))
                {
                    // Library status is decided by comparing the tab name with LibraryTabName,
                    // case-insensitively.
                    var isLib = string.Equals(tabName, LibraryTabName, StringComparison.OrdinalIgnoreCase);
                    ti.Header = BuildTabHeader(tabName, isLib);
                    return;
                }
            }

            if (_tabs.TryGetValue(tabName, out var runtime))
            {
                runtime.TabItem.Header = BuildTabHeader(tabName, runtime.IsLibrary);
            }
        }

        private void UpdateVuReferenceMarkers()
        {
            if (VuLeftHost == null || VuRightHost == null) return;

            // Converts the reference level to a fraction along the meter scale using the floor
            // level.
            float t = DbToNorm(VuRefDb, VuFloorDb);

            if (VuLeftRefLine != null)
            {
                // The line's own width is subtracted so it stays inside the host: with a 300-wide
                // host, a 2-wide line and t = 0.75, x = 223.5.
                double xLeft = (VuLeftHost.ActualWidth - VuLeftRefLine.Width) * t;
                SetLineX(VuLeftRefLine, xLeft);
            }

            if (VuRightRefLine != null)
            {
                double xRight = (VuRightHost.ActualWidth - VuRightRefLine.Width) * t;
                SetLineX(VuRightRefLine, xRight);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: Ctrl+T, then F-key hotkeys, Space, Ctrl+A, Ctrl+1 and Esc;
        /// each matching branch returns, so at most one of them acts per key press.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Toggle transport controls with Ctrl+T
            if (e.Key == Key.T && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;

                // Toggle visibility between Visible and Collapsed
                var visible = !(TransportBar?.Visibility == Visibility.Visible);
                // If TransportBar is null the comparison is false, so the toggle asks for visible.
                ApplyTransportVisibility(visible);

                // The new visibility is saved at once, so it applies again on next start when a
                // saved layout exists.
                _settings.ShowTransportControls = visible;
                SettingsStore.Save(_settings);
                return;
            }

            // F1–F12 -> global hotkeys (ignore when typing in a textbox)
            if (!_suppressHotkeys &&
                Keyboard.Modifiers == ModifierKeys.None &&
                Keyboard.FocusedElement is not TextBoxBase &&
                Keyboard.FocusedElement is not PasswordBox &&
                Keyboard.FocusedElement is not ComboBox)
            {
                // WPF reports some keys, such as F10, as Key.System with the real key in
                // SystemKey, so both forms are checked.
                var pressedKey = e.Key == Key.System ? e.SystemKey : e.Key;

                if (pressedKey >= Key.F1 && pressedKey <= Key.F12 &&
                    _hotkeyMap.TryGetValue(pressedKey, out var meta) &&
                    meta?.HostButton != null)
                {
                    e.Handled = true;

                    // The flag is set only around this call and cleared in finally, so Tile_Click
                    // can tell a hotkey from a mouse click even if it throws.
                    _isProgrammaticTrigger = true;
                    try
                    {
                        Tile_Click(meta.HostButton,
                            new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    }
                    finally
                    {
                        _isProgrammaticTrigger = false;
                    }

                    return;
                }
            }

            // =============================
            // SPACE = Delete tiles (safe)
            // =============================
            if (e.Key == Key.Space)
            {
                // Don’t steal typing from TextBoxes / PasswordBox
                if (Keyboard.FocusedElement is TextBoxBase || Keyboard.FocusedElement is PasswordBox)
                    return;

                // Only act if something is selected
                if (_selectedTiles != null && _selectedTiles.Count > 0)
                {
                    // Marked handled only when tiles are selected; with no selection Space keeps
                    // its normal effect on the focused control.
                    e.Handled = true; // prevent side-effects (scroll/button activation)
                    DeleteSelectedTilesFromActiveTab();
                }

                return;
            }


            // CTRL+A = Select all (Window-level, safe)
            if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Don’t steal CTRL+A from TextBoxes / PasswordBox
                if (Keyboard.FocusedElement is TextBoxBase || Keyboard.FocusedElement is PasswordBox)
                    return;

                // Handling the key here stops Ctrl+A from reaching the focused button.
                e.Handled = true; // prevent button click / click-through
                SelectAllTilesInSelectedTab();
                return;
            }

            // CTRL + 1 => Focus the single Search bar
            if (e.Key == Key.D1 && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Focus moves to the search box with its text selected, so typing replaces the
                // previous query.
                GlobalSearchBox.Focus();
                GlobalSearchBox.SelectAll();
                e.Handled = true;
                return;
            }

            // ESC: stop playback; also stop Program playlist if running visually
            if (e.Key == Key.Escape)
            {
                // With a playlist running, its state is ended without stopping audio, and the
                // fade-out call then stops the audio.
                if (_playlistActive)
                {
                    e.Handled = true;
                    StopPlaylist(stopAudioAlso: false);
                    FadeOutAndStopNow(); // existing legacy stop

                    return;
                }

                // Without a playlist, Esc is handled only when a legacy output device exists;
                // otherwise the key is left unhandled.
                if (_output != null)
                {
                    e.Handled = true;
                    FadeOutAndStopNow(); // existing legacy stop; safe for Program alone
                    return;
                }

                return;
            }
        }

        /// <summary>
        /// Accepts F1 to F12 case-insensitively after trimming, so "f3 " and "F03" both give
        /// Key.F3, while "F13", "F" or "Fx" return false with Key.None.
        /// </summary>
        static bool TryParseFKey(string text, out Key key)
        {
            key = Key.None;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim().ToUpperInvariant();
            if (!text.StartsWith("F")) return false;
            if (!int.TryParse(text.Substring(1), out int n)) return false;
            if (n < 1 || n > 12) return false;

            // The key is looked up by enum member name, built from the parsed number.
            key = (Key)Enum.Parse(typeof(Key), "F" + n);
            return true;
        }
    }
}
