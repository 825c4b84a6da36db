/*
 * Drives the program output. A clip starts on the persistent audio engine with its trim points and
 * gain, after the clip already playing has been faded out and stopped. The end-of-playback
 * callback is queued back onto the dispatcher, and only the handle that is still current may clear
 * state, log the stop and auto-advance. Around that path sit tile helpers that keep per-clip gain,
 * loop flag, hotkey and session play counts on the tile and write them into the layout's tab clip
 * items, skipping the library tab. Other members drive the VU meters from the peak fields each UI
 * tick, fetch an update manifest, show a once-per-run license expiry notice and open the purchase
 * page.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Input;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BroadcastPlayout
{
    public partial class MainWindow : Window, INotifyPropertyChanged, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Async void, so the awaited fade of the old clip finishes before any new-clip state is
        /// set, and an exception outside the try block reaches no caller. The order is: drop the
        /// cue, stop the old clip, normalize the trims, start the engine, then update tiles,
        /// labels, log and timers.
        /// </summary>
        private async void PlayProgramFile_Persistent(string filePath, Button clickedButton)
        {
            if (_engine == null) return;

            // Nulling the old volume provider means SetTileGainDb and PreviewTileGainDb can only
            // reach the live clip through the engine handle, not through a stale provider.
            _programVolume = null; // not used in persistent mode
            // When program starts, stop cueing (optional policy — keep it simple)
            if (_cuedMeta != null) SetCuedTile(null);

            // Stop existing program
            if (_programHandle != null)
            {
                // The interruption is logged before the fade is awaited, so it is recorded against
                // the clip that was playing.
                PlayLog_NoteStopped("InterruptedByNewClip");
                // This clears _programHandle. If the old handle's end callback fires later, it
                // fails the reference check below and neither logs a stop nor auto-advances.
                await StopProgramForSwitchAsync();
                ClearPlayingVisualsForMeta(_currentPlayingMeta);
                ClearPlayingTileHighlight();
                // A session play is counted here only when the new clip replaces one that was
                // playing; this method has no counting call on the idle path.
                if (clickedButton.Tag is TileMeta newMetaForStart)
                    NoteSessionPlayStarted(newMetaForStart);
            }

            // ---- Override duration to trimmed duration BEFORE UI bar setup ----
            TimeSpan inPoint = TimeSpan.Zero;
            TimeSpan? outPoint = null;

            TileMeta? metaTag = clickedButton.Tag as TileMeta;
            if (metaTag != null)
            {
                // A missing InPoint plays from the file start. A null OutPoint plays to the file
                // end.
                inPoint = metaTag.InPoint ?? TimeSpan.Zero;
                outPoint = metaTag.OutPoint;

                // Normalize
                if (inPoint < TimeSpan.Zero) inPoint = TimeSpan.Zero;
                // A negative out point becomes zero, which the next check then drops. For example,
                // OutPoint -2s becomes 0, which is not after an in point of 0, so the clip plays
                // to the end.
                if (outPoint.HasValue && outPoint.Value < TimeSpan.Zero) outPoint = TimeSpan.Zero;

                // Ignore empty ranges (OutPoint <= InPoint)
                if (outPoint.HasValue && outPoint.Value <= inPoint) outPoint = null;
            }

            // Compute trimmed duration
            TimeSpan rawTotal = TimeSpan.Zero;
            // The file is opened only to read its length. A read failure leaves zero, so
            // _playTotal is zero unless an out point is set.
            try { using (var afr = new AudioFileReader(filePath)) rawTotal = afr.TotalTime; }
            catch { rawTotal = TimeSpan.Zero; }

            if (outPoint.HasValue)
            {
                // Example: In 0:05 and Out 0:35 give a trimmed length of 0:30.
                _playTotal = outPoint.Value - inPoint;
                if (_playTotal < TimeSpan.Zero) _playTotal = TimeSpan.Zero;
            }
            else
            {
                // Example: a 3:00 file with In 0:10 gives 2:50. An in point past the end goes
                // negative and is clamped to zero.
                _playTotal = rawTotal > TimeSpan.Zero ? (rawTotal - inPoint) : TimeSpan.Zero;
                if (_playTotal < TimeSpan.Zero) _playTotal = TimeSpan.Zero;
            }

            _playBase = inPoint;       // timebar elapsed starts at trim-in
            _playBaseOffset = inPoint; // scrub base

            // The log records the tile's own path as the source, kept apart from the path actually
            // handed to the engine.
            string sourceFile = metaTag?.FilePath ?? filePath;
            string actualPlayedFile = filePath;

            // Hand to engine (persistent device) + track completion
            PersistentAudioEngine.PlaybackHandle? handle = null;

            try
            {
                // Gain is clamped to the -20..+10 dB range. startAt and stopAt receive the
                // normalized trims, and a null stopAt plays to the end.
                handle = _engine!.PlayFile(
                    filePath,
                    gainDb: (float)ClampGainDb(metaTag?.GainDb ?? 0.0),
                    startAt: inPoint,
                    stopAt: outPoint,
                    onPlaybackEnded: () =>
                    {
                        // BeginInvoke queues the handling on the window's dispatcher, so the
                        // fields and UI below are touched on the UI thread whatever thread raises
                        // the callback.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Only handle if this is still the current handle
                            if (handle == null) return;
                            // The lambda captures the variable, not its value at creation, so the
                            // queued work sees the handle PlayFile returned. A callback from a
                            // clip that has since been replaced fails this check and is ignored.
                            if (!ReferenceEquals(_programHandle, handle)) return;

                            _programHandle = null;

                            // _stopRequested tells a user stop apart from a natural end. It is
                            // cleared afterwards so the next clip's end is logged as Completed
                            // unless another stop is requested.
                            string stopMode = _stopRequested ? "ManualStop" : "Completed";
                            PlayLog_NoteStopped(stopMode);

                            // Only auto-advance on natural completion
                            if (!_stopRequested)
                            {
                                AdvanceAfterPlaybackEnded();
                            }

                            _stopRequested = false;
                        }));
                    });

                // The handle becomes current only after PlayFile returns without throwing.
                _programHandle = handle;
            }
            catch (Exception ex)
            {
                // On failure the method returns before any now-playing state, highlight or timer
                // is set, so the old clip's visuals stay cleared.
                MessageBox.Show(this,
                    "Audio playback failed.\n\nDetails: " + ex.Message,
                    "BelteLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // UI state
            _currentlyPlayingPath = filePath;
            _currentPlayingMeta = clickedButton.Tag as TileMeta;
            if (_currentPlayingMeta != null)
            {
                string id = _currentPlayingMeta.ClipId ?? "";
                // Quotes become apostrophes and line breaks become spaces, so the name stays one
                // quoted token in the single-line event. For example, He said "hi" is sent as
                // NAME="He said 'hi'".
                string name = GetTileDisplayName(_currentPlayingMeta).Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
                PublishRemoteEvent($"PLAYING CLIPID={id} NAME=\"{name}\"");
                PublishRemoteStateSnapshot();
            }
            _lastPlayedPath = filePath;
            // This falls back to the previous clip's tab name, because _currentlyPlayingTabName is
            // overwritten only on the lines after this one.
            _lastPlayedTabName = (clickedButton.Tag as TileMeta)?.SourceTabName
                                 ?? _currentlyPlayingTabName;
            var m = clickedButton.Tag as TileMeta;
            if (m != null)
                _currentlyPlayingTabName = m.SourceTabName;
            else
                _currentlyPlayingTabName = null;

            HighlightPlayingTile(clickedButton);
            PrepareMarkReaderForCurrentClip(filePath);
            if (_currentPlayingMeta != null) RefreshTileVisual(_currentPlayingMeta);

            // Clip label
            string label =
                (clickedButton.Tag is TileMeta m2) ? GetTileDisplayName(m2) :
                (System.IO.Path.GetFileNameWithoutExtension(filePath) ?? "Clip");

            NowPlayingText.Text = label ?? "";

            ResetTileProgressBar(clickedButton);

            // Start UI clock + timer
            _playStartUtc = DateTime.UtcNow;
            // The UTC start time and the stopwatch are the zero point for the UI timer. The timer
            // starts last so its first tick sees the new clip's state.
            _playSw.Restart();
            // The log receives the raw file length and the trims, not the trimmed _playTotal.
            PlayLog_NoteStarted(
                meta: metaTag,
                playbackPath: actualPlayedFile,
                sourcePath: sourceFile,
                clipTotal: rawTotal,
                inPt: inPoint,
                outPt: outPoint
            );
            SetRemainingBlockPlaying();
            _uiTimer.Start();
            // Render priority defers the marker placement until after layout has run.
            Dispatcher.BeginInvoke(new Action(UpdateVuReferenceMarkers), DispatcherPriority.Render);
            UpdateTransportButtons();
        }

        private void LargeStop_Click(object sender, RoutedEventArgs e)
        {
            // The large stop button shares the transport stop path.
            TransportStop_Click(sender, e);
        }

        private Version GetCurrentAppVersion()
        {
            // An assembly without a version reports 1.0.0.0.
            return typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
        }

        private static async Task<UpdateManifest> FetchManifestAsync(CancellationToken ct)
        {
            // Cache-busting query so proxies never serve a stale manifest
            var url = new Uri($"{ManifestUri}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");

            // A new client is created per call with a 5-second timeout. A timeout, a non-success
            // status or malformed JSON throws to the caller.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Property names match case-insensitively.
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A JSON literal null deserializes to null. Throwing here means callers get either a
            // manifest or an exception.
            if (manifest == null)
                throw new Exception("Manifest deserialized to null.");

            return manifest;
        }

        /// <summary>
        /// Fetches the manifest and parses its version and the running assembly's version; "0.0.0"
        /// is used when the assembly has none. Fetch errors surface through the returned task.
        /// </summary>
        public static async Task CheckForUpdateOnStartupAsync()
        {
            var manifest = await FetchManifestAsync(CancellationToken.None);
            string current = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

            if (Version.TryParse(manifest.LatestVersion, out var latestVersion) &&
                Version.TryParse(current, out var currentVersion))
            {
                _ = latestVersion > currentVersion;
            }
        }

        private void ApplyMissingVisual(TileMeta meta, bool missing, string? tooltip = null)
        {
            // Disabling the button blocks clicks on a missing file, and the reduced opacity plus
            // the overlays mark the tile.
            meta.IsMissing = missing;

            if (meta.HostButton != null)
            {
                meta.HostButton.IsEnabled = !missing;
                meta.HostButton.ToolTip = missing ? (tooltip ?? "File missing") : null;
                meta.HostButton.Opacity = missing ? 0.65 : 1.0;
            }

            if (meta.MissingDimOverlay != null)
                meta.MissingDimOverlay.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;

            if (meta.MissingOverlayImage != null)
                meta.MissingOverlayImage.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshSessionPlayBadge(TileMeta meta)
        {
            // Both badge elements are required, otherwise nothing is updated.
            if (meta.SessionPlaysBadge == null || meta.SessionPlaysBadgeText == null) return;

            meta.SessionPlaysBadgeText.Text = meta.SessionPlayCount.ToString();
            // The count text is updated even when the badge is hidden, so turning the setting on
            // shows the current value.
            meta.SessionPlaysBadge.Visibility = _settings.ShowSessionPlayCountsOnTiles
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Counts one play on the tile and, for clips with an id, in the per-id dictionary, then
        /// saves the layout at once.
        /// </summary>
        private void NoteSessionPlayStarted(TileMeta meta)
        {
            if (meta == null) return;

            string clipId = meta.ClipId ?? "";

            // Debounce: ignore a second start of the same clip within 350 ms
            if (!string.IsNullOrWhiteSpace(clipId))
            {
                long nowTick = Environment.TickCount64;
                // Example: last counted start at tick 10,000 and now 10,200 gives a gap of 200,
                // which is under 350, so it is ignored. At 10,400 the start counts. Ignored starts
                // do not refresh the timestamp, so the window is measured from the last counted
                // start. The >= 0 test treats a backwards clock as a new start.
                if (_lastPlayCountTickByClipId.TryGetValue(clipId, out long lastTick) &&
                    nowTick - lastTick >= 0 && nowTick - lastTick < 350)
                    return;

                _lastPlayCountTickByClipId[clipId] = nowTick;
            }

            // Clips without an id still count on the tile badge but never enter the dictionary
            // kept in the layout.
            meta.SessionPlayCount++;
            RefreshSessionPlayBadge(meta);

            if (!string.IsNullOrWhiteSpace(clipId))
            {
                // When the id is absent, TryGetValue leaves previous at 0, so the first play
                // stores 1.
                _sessionPlayCounts.TryGetValue(clipId, out int previous);
                _sessionPlayCounts[clipId] = previous + 1;
            }

            MarkLayoutDirty();
            SaveLayoutSilentlyIfPossible();
        }

        /// <summary>
        /// Clears first so counts from a previously loaded layout do not carry over. Entries with
        /// blank keys or counts of zero or less are dropped.
        /// </summary>
        private void RestoreSessionCountsFromLayout()
        {
            _sessionPlayCounts.Clear();

            if (_layout?.SessionPlayCounts == null) return;

            foreach (var kv in _layout.SessionPlayCounts)
            {
                if (kv.Value > 0 && !string.IsNullOrWhiteSpace(kv.Key))
                    _sessionPlayCounts[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Fades the engine's master volume, not the clip's own gain, then stops the handle and
        /// restores master volume to 1.0. The next clip therefore starts at full master level
        /// whatever the level was before the fade.
        /// </summary>
        private async Task StopProgramForSwitchAsync()
        {
            if (_engine == null || _programHandle == null)
                return;

            int fadeMs = Math.Max(0, _settings.FadeOutMsQuick);
            int steps = Math.Max(1, _settings.FadeStepsQuick);
            // This uses integer division. For example, a 300 ms fade in 10 steps gives 30 ms per
            // step, and a 5 ms fade in 10 steps gives 0, which is raised to 1 ms.
            int stepDelay = Math.Max(1, fadeMs / steps);

            try
            {
                if (fadeMs > 0)
                {
                    float startVol = _engine.MasterVolume;

                    for (int i = 0; i < steps; i++)
                    {
                        // t runs from 1/steps up to exactly 1, so u = (1-t)^2 falls quadratically
                        // and the last step is silent. With 10 steps the first step is at 0.81 of
                        // the start volume.
                        float t = (float)(i + 1) / steps;
                        float u = 1f - t;
                        u = u * u;

                        _engine.MasterVolume = startVol * u;
                        await Task.Delay(stepDelay);
                    }
                }
            }
            catch { }

            // The handle is cleared even when Stop throws, so a later call does not fade again.
            try { _programHandle.Stop(); } catch { }
            _programHandle = null;

            // Master volume is reset to unity, not to startVol.
            try { _engine.MasterVolume = 1.0f; } catch { }
        }

        /// <summary>
        /// Runs once per UI tick and consumes the peak fields, resetting them so each tick shows
        /// only the peaks written since the previous tick.
        /// </summary>
        private void UpdateVuMetersUi()
        {
            if (VuLeftHost == null || VuRightHost == null
                || VuLeftCover == null || VuRightCover == null)
                return;

            double leftW = VuLeftHost.ActualWidth;
            double rightW = VuRightHost.ActualWidth;
            // Before layout the hosts have zero width, so nothing is drawn.
            if (leftW <= 0 || rightW <= 0)
                return;

            // Read incoming peaks
            float inL = _vuLeftPeak;
            float inR = _vuRightPeak;

            inL = Math.Clamp(inL, 0f, 1f);
            inR = Math.Clamp(inR, 0f, 1f);

            // Reset accumulators immediately so the next UI tick gets fresh data
            _vuLeftPeak = 0f;
            _vuRightPeak = 0f;

            // ---- Smooth / attack-release ----
            // Instant-ish rise, slightly slower fall
            _vuLeftDisplayed = (inL > _vuLeftDisplayed)
                ? _vuLeftDisplayed + (inL - _vuLeftDisplayed) * 0.60f
                : _vuLeftDisplayed * 0.92f;

            _vuRightDisplayed = (inR > _vuRightDisplayed)
                ? _vuRightDisplayed + (inR - _vuRightDisplayed) * 0.60f
                : _vuRightDisplayed * 0.92f;

            _vuLeftDisplayed = Math.Clamp(_vuLeftDisplayed, 0f, 1f);
            _vuRightDisplayed = Math.Clamp(_vuRightDisplayed, 0f, 1f);

            // ---- Peak hold ----
            // When a new peak exceeds the current hold, update the hold and start a 500 ms pause.
            // After the pause expires, the hold decays toward 0 at PeakHoldFall per UI tick.
            var now = DateTime.UtcNow;
            // Using >= means a peak equal to the hold also restarts the hold timer.
            if (inL >= _vuLeftPeakHold)
            {
                _vuLeftPeakHold = inL;
                _vuLeftHoldUntilUtc = now.AddMilliseconds(PeakHoldMs);
            }
            else if (now > _vuLeftHoldUntilUtc)
            {
                _vuLeftPeakHold = Math.Max(0f, _vuLeftPeakHold - PeakHoldFall);
            }

            if (inR >= _vuRightPeakHold)
            {
                _vuRightPeakHold = inR;
                _vuRightHoldUntilUtc = now.AddMilliseconds(PeakHoldMs);
            }
            else if (now > _vuRightHoldUntilUtc)
            {
                _vuRightPeakHold = Math.Max(0f, _vuRightPeakHold - PeakHoldFall);
            }

            // ---- Meter fill (covers the right side) ----
            VuLeftCover.Width = leftW * (1.0 - _vuLeftDisplayed);
            VuRightCover.Width = rightW * (1.0 - _vuRightDisplayed);

            // ---- Peak-hold lines (track the held peak level) ----
            if (VuLeftPeakLine != null)
            {
                // The line width is subtracted so a full-scale hold stays inside the host.
                // Example: a 200-pixel host with a 2-pixel line at hold 1.0 gives x = 198.
                double lineX = (leftW - VuLeftPeakLine.Width) * _vuLeftPeakHold;
                SetLineX(VuLeftPeakLine, lineX);
            }

            if (VuRightPeakLine != null)
            {
                double lineX = (rightW - VuRightPeakLine.Width) * _vuRightPeakHold;
                SetLineX(VuRightPeakLine, lineX);
            }

            UpdateVuReferenceMarkers();
        }
        /// <summary>
        /// Shows at most one notice per run. It returns quietly when there is no license file, no
        /// license object or no expiry date. Only RENTAL and TRIAL-or-blank entitlement types get a
        /// notice, and any exception is swallowed.
        /// </summary>
        private void WarnIfLicenseExpiringSoon()
        {
            if (_expiryWarnedThisRun) return;

            try
            {
                if (!File.Exists(LicenseFilePath)) return;

                string machineId = MachineId.GetMachineId();
                // The code relies on the result carrying the license even when Ok is false, which
                // is how an expired license is detected below.
                var lvResult = LicenseVerifier.TryLoadAndVerify(LicenseFilePath, machineId);
                if (lvResult.License == null) return;

                BelteLinLicense lic = lvResult.License;

                if (!lic.NotAfterUtc.HasValue)
                    return;

                DateTime expiresUtc = lic.NotAfterUtc.Value.ToUniversalTime();
                DateTime nowUtc = DateTime.UtcNow;

                // Trimming and upper-casing make values such as " rental " match.
                string entitlementType = (lic.EntitlementType ?? "").Trim().ToUpperInvariant();

                // ----------------------------
                // Rent-to-Own expiry handling
                // ----------------------------
                if (entitlementType == "RENTAL")
                {
                    // Expired but still mathematically valid:
                    // warn with day count until expiration.
                    if (!lvResult.Ok && string.Equals(lvResult.Reason, "License expired.", StringComparison.OrdinalIgnoreCase))
                    {
                        // This branch runs only when the verifier's reason text matches exactly,
                        // ignoring case. The flag is set before the dialog so the notice is not
                        // shown again this run.
                        _expiryWarnedThisRun = true;

                        string expiredMsg =
                            "Your BelteLin Rent-to-Own license has expired.\n\n" +
                            $"License valid-through date: {expiresUtc.ToLocalTime():MMM d, yyyy}\n\n" +
                            "Your previous successful Rent-to-Own payments remain credited.\n\n" +
                            "If a newer BelteLin license file has already been emailed to you, install it from Help > About.\n\n" +
                            "Otherwise, you can review or resume your Rent-to-Own plan online.\n\n" +
                            "Would you like to open your BelteLin license page now?";

                        var expiredChoice = MessageBox.Show(
                            this,
                            expiredMsg,
                            "BelteLin Rent-to-Own",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);

                        if (expiredChoice == MessageBoxResult.Yes)
                        {
                            OpenBelteLinPurchasePage(lic.LicenseId);
                        }

                        return;
                    }

                    // If some other error occurred, do not show expiry popup.
                    if (!lvResult.Ok)
                        return;

                    TimeSpan remaining = expiresUtc - nowUtc;
                    double remainingDays = remaining.TotalDays;

                    // Only warn during the final 7 days.
                    if (remainingDays > 7.0)
                        return;

                    // A license the verifier still accepts but whose date has passed gets no
                    // notice.
                    if (remainingDays <= 0)
                        return;

                    // Rounds up partial days. For example, 2.1 days shows 3 and 0.3 days shows 1.
                    int dayCount = Math.Max(1, (int)Math.Ceiling(remainingDays));

                    _expiryWarnedThisRun = true;

                    string msg =
                        $"Your BelteLin Rent-to-Own license is valid for {dayCount} more day{(dayCount == 1 ? "" : "s")}.\n\n" +
                        $"Valid through: {expiresUtc.ToLocalTime():MMM d, yyyy}\n\n" +
                        "If your next Rent-to-Own payment has already been processed, a renewed beltelin.lic file may already be in your email.\n\n" +
                        "Install the renewed license from Help > About.\n\n" +
                        "BelteLin will remain fully functional through the valid-through date above.";

                    MessageBox.Show(
                        this,
                        msg,
                        "BelteLin Rent-to-Own",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // ----------------------------
                // Eval expiry handling
                // ----------------------------
                if (entitlementType == "TRIAL" || string.IsNullOrWhiteSpace(entitlementType))
                {
                    // Expired but still mathematically valid:
                    // warn with expiration date and conversion options.
                    if (!lvResult.Ok && string.Equals(lvResult.Reason, "License expired.", StringComparison.OrdinalIgnoreCase))
                    {
                        // The trial branch mirrors the rental branch; only the texts and captions
                        // differ.
                        _expiryWarnedThisRun = true;

                        string expiredMsg =
                            "Your BelteLin evaluation has expired.\n\n" +
                            $"Evaluation ended: {expiresUtc.ToLocalTime():MMM d, yyyy}\n\n" +
                            "You can continue using BelteLin in Demo Mode, or choose a BelteLin Pro license.\n\n" +
                            "BelteLin Pro — $799 one-time\nor $39/month Rent-to-Own.\n\n" +
                            "Would you like to view your license options now?";

                        var expiredChoice = MessageBox.Show(
                            this,
                            expiredMsg,
                            "BelteLin Evaluation Expired",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);

                        if (expiredChoice == MessageBoxResult.Yes)
                        {
                            OpenBelteLinPurchasePage(lic.LicenseId);
                        }

                        return;
                    }

                    // If some other error occurred, do not show expiry popup.
                    if (!lvResult.Ok)
                        return;

                    TimeSpan remaining = expiresUtc - nowUtc;
                    double remainingDays = remaining.TotalDays;

                    // Only warn during the final 7 days.
                    if (remainingDays > 7.0)
                        return;

                    if (remainingDays <= 0)
                        return;

                    // Same rounding as the rental branch.
                    int dayCount = Math.Max(1, (int)Math.Ceiling(remainingDays));

                    _expiryWarnedThisRun = true;

                    string msg =
                        $"Your BelteLin evaluation has {dayCount} day{(dayCount == 1 ? "" : "s")} remaining.\n\n" +
                        $"Expiration date: {expiresUtc.ToLocalTime():MMM d, yyyy}\n\n" +
                        "Your evaluation will remain fully functional until it expires.\n\n" +
                        "BelteLin Pro is available for $799 one-time or $39/month Rent-to-Own.\n\n" +
                        "Would you like to view your license options?";

                    var choice = MessageBox.Show(
                        this,
                        msg,
                        "BelteLin Evaluation",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (choice == MessageBoxResult.Yes)
                    {
                        OpenBelteLinPurchasePage(lic.LicenseId);
                    }

                    return;
                }
            }
            catch (Exception)
            {
                // Nag only.
                // Never block startup or PTT.
            }
        }

        /// <summary>
        /// A blank id opens nothing. The id is URL-escaped, and shell execution hands the link to
        /// the system's default handler.
        /// </summary>
        private void OpenBelteLinPurchasePage(string licenseId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(licenseId))
                    return;

                string url =
                    "https://licensing.example/signer/purchase.php?license=" +
                    Uri.EscapeDataString(licenseId);

                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // If the shell cannot launch the link, a message is shown instead of an error.
                MessageBox.Show(
                    this,
                    "BelteLin could not open the purchase page.\n\nPlease visit www.product-site.example or contact support@vendor.example.",
                    "BelteLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        /// <summary>
        /// A clip counts as present if any named tab other than the library tab holds an item with
        /// the same ClipId or the same canonical relative path. Null tabs, clips and blank ids or
        /// paths are skipped.
        /// </summary>
        private bool IsClipPresentInAnyNonLibraryTab(TileMeta? meta)
        {
            if (meta == null) return false;

            string? clipId = meta.ClipId;
            // Both sides go through CanonRel so that differences in how a path is written do not
            // prevent a match.
            string canonRel = CanonRel(MakeRelative(meta.FilePath));

            foreach (var t in _layout.Tabs)
            {
                if (t == null) continue;
                if (string.IsNullOrWhiteSpace(t.Name)) continue;
                if (string.Equals(t.Name, LibraryTabName, StringComparison.OrdinalIgnoreCase)) continue;
                if (t.Clips == null) continue;

                foreach (var c in t.Clips)
                {
                    if (c == null) continue;

                    if (!string.IsNullOrWhiteSpace(clipId) &&
                        string.Equals(c.ClipId, clipId, StringComparison.OrdinalIgnoreCase))
                        return true;

                    if (!string.IsNullOrWhiteSpace(canonRel) &&
                        string.Equals(CanonRel(c.Path), canonRel, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Example: 12 becomes 10 and -30 becomes -20. NaN fails both comparisons and is returned
        /// unchanged.
        /// </summary>
        private static double ClampGainDb(double db)
        {
            if (db < -20) return -20;
            if (db > 10) return 10;
            return db;
        }

        /// <summary>
        /// Writes the clamped gain into the clip item whose canonical path matches, in the tab
        /// named by the tile. Marking the layout dirty is left to the caller.
        /// </summary>
        private void PersistTileGainIfPossible(TileMeta meta)
        {
            if (meta == null) return;

            // Never persist Library UI state
            if (string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return;

            // Find the tab
            var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, meta.SourceTabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null) return;

            // Resolve tile path into project-relative path (same logic as Add Tile)
            string rel = MakeRelative(meta.FilePath);
            if (string.IsNullOrWhiteSpace(rel)) return;

            var item = tab.Clips?.FirstOrDefault(c => string.Equals(CanonRel(c.Path), CanonRel(rel), StringComparison.OrdinalIgnoreCase));
            if (item == null) return;

            item.GainDb = ClampGainDb(meta.GainDb);
        }

        /// <summary>
        /// The order is: clamp, write to the layout item, mark dirty, then apply to live output if
        /// this tile is playing.
        /// </summary>
        private void SetTileGainDb(TileMeta meta, double newDb)
        {
            meta.GainDb = ClampGainDb(newDb);

            PersistTileGainIfPossible(meta);
            MarkLayoutDirty();

            // Apply to current live output (if this tile is the one currently playing)
            if (ReferenceEquals(_currentPlayingMeta, meta))
            {
                if (_usePersistentEngineForProgram && _programHandle != null)
                    _programHandle.SetGainDb((float)meta.GainDb);
                else if (_programVolume != null)
                    _programVolume.Volume = DbToLinear(meta.GainDb);
            }
        }

        /// <summary>
        /// Changes only the live output and leaves meta.GainDb untouched, so the dialog can be
        /// cancelled.
        /// </summary>
        private void PreviewTileGainDb(TileMeta? meta, double newDb)
        {
            if (meta == null) return;

            newDb = ClampGainDb(newDb);

            // Apply to current live output (if this tile is the one currently playing)
            if (ReferenceEquals(_currentPlayingMeta, meta))
            {
                if (_usePersistentEngineForProgram && _programHandle != null)
                    _programHandle.SetGainDb((float)newDb);
                else if (_programVolume != null)
                    _programVolume.Volume = DbToLinear(newDb);
            }

            // DO NOT persist/save here
        }
        /// <summary>
        /// Previews move only the live gain. OK commits the dialog's result, and Cancel reapplies
        /// the clamped original to the live output.
        /// </summary>
        private void OpenClipGainWindow(TileMeta meta)
        {
            if (meta == null) return;

            double original = ClampGainDb(meta.GainDb);

            var wnd = new ClipGainWindow(
                currentGainDb: original,
                onPreview: (db) => PreviewTileGainDb(meta, db)
            )
            {
                Owner = this
            };

            bool? ok = wnd.ShowDialog();

            if (ok == true)
            {
                // OK: commit + persist
                SetTileGainDb(meta, wnd.ResultGainDb);
            }
            else
            {
                // Cancel: restore original live gain
                PreviewTileGainDb(meta, original);
            }
        }

        /// <summary>
        /// Matches the layout item by canonical path first, then by ClipId, and writes only the
        /// loop flag. It also links the tile to the matched item.
        /// </summary>
        private void PersistTileLoopIfPossible(TileMeta meta)
        {
            if (meta == null) return;

            // Never persist Library UI state
            if (string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return;

            var tab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, meta.SourceTabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null) return;

            string rel = MakeRelative(meta.FilePath);
            if (string.IsNullOrWhiteSpace(rel)) return;

            var item = tab.Clips?.FirstOrDefault(c =>
                string.Equals(CanonRel(c.Path), CanonRel(rel), StringComparison.OrdinalIgnoreCase));

            // Fallback: persist by ClipId
            if (item == null && !string.IsNullOrWhiteSpace(meta.ClipId))
            {
                item = tab.Clips?.FirstOrDefault(c =>
                    string.Equals(c.ClipId, meta.ClipId, StringComparison.OrdinalIgnoreCase));
            }

            if (item == null) return;

            // ONLY LoopClip changes here
            item.LoopClip = meta.LoopClip;

            // keep in-memory meta in sync
            meta.SourceClipItem = item;
        }
        /// <summary>
        /// Stores the flag, writes it to the layout, updates the badge and marks the layout dirty.
        /// </summary>
        private void SetTileLoopClip(TileMeta meta, bool loop)
        {
            if (meta == null) return;

            meta.LoopClip = loop;

            PersistTileLoopIfPossible(meta);   // DOESN’T change start/end
            RefreshLoopBadge(meta);
            MarkLayoutDirty();
        }
        private void RefreshLoopBadge(TileMeta meta)
        {
            if (meta?.LoopBadge == null) return;
            meta.LoopBadge.Visibility = meta.LoopClip ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Hotkeys are keyed by ClipId, so one is ensured first. _suppressHotkeys stops the key
        /// pressed in the capture dialog from triggering a tile, and the finally block clears it on
        /// every early return.
        /// </summary>
        private void AssignHotkeyToTile(TileMeta meta)
        {
            if (meta == null) return;
            EnsureClipIdForTile(meta);
            if (string.IsNullOrWhiteSpace(meta.ClipId)) return;

            _suppressHotkeys = true;

            try
            {
                var w = new HotkeyCaptureWindow(meta.Hotkey)
                {
                    Owner = this
                };

                bool? ok = w.ShowDialog();
                if (ok != true) return;

                string hk = w.CapturedHotkey;
                if (string.IsNullOrWhiteSpace(hk)) return;

                // Another tile holding the same key counts as a conflict only when it belongs to a
                // different clip; tiles of the same clip share the key.
                var conflict = _allTileMetas.FirstOrDefault(m =>
                    m != null &&
                    !string.IsNullOrWhiteSpace(m.Hotkey) &&
                    string.Equals(m.Hotkey, hk, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(m.ClipId, meta.ClipId, StringComparison.OrdinalIgnoreCase));

                if (conflict != null)
                {
                    var r = MessageBox.Show(
                        this,
                        $"{hk.ToUpperInvariant()} is already assigned to another clip.\n\nReassign it to this clip?",
                        "Hotkey in use",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (r != MessageBoxResult.Yes) return;
                }

                SetHotkeyForClipId(meta, hk);
            }
            finally
            {
                _suppressHotkeys = false;
            }
        }

        /// <summary>
        /// Plays the tile at an index in the tab's transport button list. It returns false for an
        /// index out of range, a button without tile metadata or a playback file that is missing,
        /// so the caller can tell whether playback started.
        /// </summary>
        private bool TryPlayByIndex_NormalizedAware(string tabName, int index)
        {
            var buttons = GetTransportButtonsForTab(tabName);
            if (buttons == null || buttons.Count == 0)
                return false;

            if (index < 0 || index >= buttons.Count)
                return false;

            var b = buttons[index];
            if (b == null) return false;

            if (b.Tag is TileMeta meta)
            {
                // IMPORTANT: block playback for missing tiles
                string p = GetPlaybackPath(meta);
                if (string.IsNullOrWhiteSpace(p) || !File.Exists(p))
                    return false;

                PlayFile(p, b);
                return true;
            }

            return false;
        }
    }
}
