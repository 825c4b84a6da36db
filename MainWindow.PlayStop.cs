/*
 * Runs the main window's playout transport. It advances the active playlist to the next clip that
 * can be played, starts a clip through a WASAPI output with a metering provider when no tile
 * button exists for it, and tears playback down again. StopPlayback is the shared reset: it stops
 * the engine handle and the NAudio reader and output, and clears visuals and VU state; a new clip
 * is started only after it runs. A UI timer compares a stopwatch with the clip's total time to
 * drive the remaining-time block, the playing tile's progress bar and a flash in the last ten
 * seconds. While an engine program handle is set, the timer takes that branch instead of the local
 * reader and output.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BroadcastPlayout
{
  public partial class MainWindow : Window, INotifyPropertyChanged
  {
    /// <summary>
    /// Tries clips from _playlistIndex onward and skips entries whose resolved file is missing. The
    /// guard makes at most clipCount attempts per call, so a list with no playable files ends
    /// instead of looping. For example, with 3 clips, index 2, loop on and clip 2 missing, the
    /// index becomes 3, wraps to 0, and clip 0 plays.
    /// </summary>
    private void PlayCurrentPlaylistIndexOrStopIfEmpty()
    {
      // No active playlist only clears the playlist state; whatever audio is running keeps
      // playing.
      if (!_playlistActive || string.IsNullOrWhiteSpace(_playlistTabName))
      {
        StopPlaylist(stopAudioAlso: false);
        return;
      }

      var tab = _layout.Tabs.FirstOrDefault(t =>
        string.Equals(t.Name, _playlistTabName, StringComparison.OrdinalIgnoreCase));
      if (tab == null)
      {
        StopPlaylist(stopAudioAlso: false);
        return;
      }

      // An empty tab ends both the playlist and the current audio.
      if (tab.Clips == null || tab.Clips.Count == 0)
      {
        StopPlaylist(stopAudioAlso: false);
        StopPlayback(internalStop: true);
        return;
      }

      // Unlicensed, the walk ends at the demo clip limit, the bound RefreshPlaylistTab builds
      // rows to.
      int clipCount = _license.IsLicensed ? tab.Clips.Count : Math.Min(tab.Clips.Count, _license.MaxClips);

      for (int guard = 0; guard < clipCount; guard++)
      {
        // The index can sit past the end after the last clip, or when the demo limit shrinks
        // clipCount; looping wraps it to 0, otherwise everything stops.
        if (_playlistIndex >= clipCount)
        {
          if (_playlistLoop)
          {
            _playlistIndex = 0;
          }
          else
          {
            StopPlaylist(stopAudioAlso: false);
            StopPlayback(internalStop: true);
            return;
          }
        }

        string rel = tab.Clips[_playlistIndex].Path;
        string full = ResolvePath(rel);
        if (!string.IsNullOrWhiteSpace(full) && File.Exists(full))
        {
          // The remote event goes out only once a file is known to exist, before playback starts.
          PublishPlaylistRemoteEvent();

          var btn = FindTileButtonInTab(_playlistTabName!, full);
          if (btn != null)
          {
            if (btn.Tag is TileMeta m)
            {
              // The tile's playback path is preferred, and the plain clip path is used when that
              // file is missing.
              var startPath = GetPlaybackPath(m);
              if (!string.IsNullOrWhiteSpace(startPath) && File.Exists(startPath))
                PlayFile(startPath, btn);
              else
                PlayFile(full, btn);
            }
            else
            {
              PlayFile(full, btn);
            }

            RefreshUpNextUI();
            return;
          }

          // A clip with no matching tile still plays, just without a highlighted button.
          PlayFileWithoutButton(full);
          RefreshUpNextUI();
          return;
        }

        // A missing file advances to the next entry within the same call.
        _playlistIndex++;
      }

      // Reached only when every attempt hit a missing file.
      StopPlaylist(stopAudioAlso: false);
      StopPlayback(internalStop: true);
    }

    // ---- Little helpers used by the rest of this class ----
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
      // The start element itself is checked first, so a T passed in is returned unchanged.
      while (current != null)
      {
        if (current is T t) return t;
        current = VisualTreeHelper.GetParent(current);
      }
      return null;
    }

    private string? GetTabNameForPanel(WrapPanel panel)
    {
      // Panels are matched by reference, so only the exact panel instance held in _tabs yields a
      // name.
      foreach (var kvp in _tabs)
        if (ReferenceEquals(kvp.Value.Panel, panel))
          return kvp.Key;
      return null;
    }

    // Find tile button by tab + full path (robust when we lose `sender` later)
    private Button? FindTileButtonInTab(string tabName, string fullPath)
    {
      if (!_tabs.TryGetValue(tabName, out var rt)) return null;
      // Returns the first Button child whose tile path matches case-insensitively; other children
      // are skipped.
      foreach (var child in rt.Panel.Children)
      {
        if (child is Button b && b.Tag is TileMeta m &&
            string.Equals(m.FilePath, fullPath, StringComparison.OrdinalIgnoreCase))
        {
          return b;
        }
      }
      return null;
    }

    // Play without a tile button (e.g., playlist advanced)
    private void PlayFileWithoutButton(string filePath)
    {
      // The previous output is stopped and disposed, with its PlaybackStopped handler detached,
      // before a new one is built.
      StopPlayback(internalStop: true);
      _isPaused = false;

      MMDevice device;
      if (!string.IsNullOrWhiteSpace(_settings.AudioDeviceId))
      {
        try
        {
          device = _enumerator.GetDevice(_settings.AudioDeviceId);
        }
        catch
        {
          device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
          _settings.AudioDeviceId = "";
          SettingsStore.Save(_settings);
        }
      }
      else
      {
        device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
      }
      _selectedDevice = device;

      _output = new WasapiOut(_selectedDevice, AudioClientShareMode.Shared, useEventSync: true, latency: 200);
      _reader = new AudioFileReader(filePath);

      // A block of SampleRate/20 samples gives about 20 meter callbacks a second; at 44100 Hz that
      // is 2205 samples per block.
      _meter = new MeteringSampleProvider(_reader, _reader.WaveFormat.SampleRate / 20);
      _meter.StreamVolume += (_, a) =>
      {
        // Keeps the largest absolute sample per channel, with channel 0 as left and 1 as right;
        // mono audio feeds only the left peak.
        if (a.MaxSampleValues.Length > 0) { var v = Abs(a.MaxSampleValues[0]); _vuLeftPeak = Max(_vuLeftPeak, v); }
        if (a.MaxSampleValues.Length > 1) { var v = Abs(a.MaxSampleValues[1]); _vuRightPeak = Max(_vuRightPeak, v); }
      };

      // The stop handler is attached before Init and Play, so an end of playback is always seen.
      _output.PlaybackStopped += Output_PlaybackStopped;
      _output.Init(_meter);
      _output.Play();

      if (_currentPlayingMeta != null)
        NoteSessionPlayStarted(_currentPlayingMeta);

      AttachRenderingIfNeeded();

      _currentlyPlayingPath = filePath;
      _lastPlayedPath = filePath;
      _lastPlayedTabName = _currentlyPlayingTabName ?? _lastPlayedTabName;

      NowPlayingText.Text = "Now Playing: " + (System.IO.Path.GetFileNameWithoutExtension(filePath) ?? "Clip");
      _playStartUtc = DateTime.UtcNow;
      _playSw.Restart();
      // The reader's total time is the denominator that UiTimer_Tick and UpdatePlayingProgress
      // measure the stopwatch against.
      _playTotal = _reader.TotalTime;

      SetRemainingBlockPlaying();
      _uiTimer.Start();
      // Queued at Render priority so the reference markers are placed once layout has run.
      Dispatcher.BeginInvoke(new Action(UpdateVuReferenceMarkers), DispatcherPriority.Render);
      UpdateTransportButtons();
    }

    /// <summary>
    /// Stop playback and reset state.
    /// </summary>
    private void StopPlayback(bool internalStop = false)
    {
      // The reason is logged before any state is torn down.
      PlayLog_NoteStopped(internalStop ? "InternalStop" : "ManualStop");
      _uiTimer.Stop();
      StopTopBarFlash();

      _currentlyPlayingTabName = null;

      // Widening each cover to its host's full width hides the meter bar.
      if (VuLeftHost != null && VuLeftCover != null)
      {
        VuLeftCover.Width = VuLeftHost.ActualWidth;
      }
      if (VuRightHost != null && VuRightCover != null)
      {
        VuRightCover.Width = VuRightHost.ActualWidth;
      }

      // The program clip on the engine is stopped too; Stop raises no end callback, and a late
      // one finds no current handle.
      try { _programHandle?.Stop(); } catch { }
      _programHandle = null;

      try
      {
        if (_output != null)
        {
          // The handler comes off before Stop, so a stop from here does not run
          // Output_PlaybackStopped.
          _output.PlaybackStopped -= Output_PlaybackStopped;
          if (_output.PlaybackState != PlaybackState.Stopped)
            _output.Stop();
        }
      }
      catch { }

      // Each dispose has its own try, so one failure does not leave the later objects alive.
      try { _markReader?.Dispose(); } catch { }
      _markReader = null;
      _markReaderPath = null;

      try { _reader?.Dispose(); } catch { }
      _reader = null;

      try { _output?.Dispose(); } catch { }
      _output = null;

      _currentlyPlayingPath = null;

      ClearPlayingVisualsForMeta(_currentPlayingMeta);
      ClearPlayingTileHighlight();

      NowPlayingText.Text = "(none) ";
      RemainingText.Text = "Remaining: --:--.0";

      // With a cued tile, clearing the cue runs; otherwise only the up-next display is refreshed.
      if (_cuedMeta != null)
        SetCuedTile(null);
      else
        RefreshUpNextUI();

      SetRemainingBlockNeutral();

      // Zeroed peaks and a MinValue hold time make the next clip's meters start from rest with no
      // hold active.
      _vuLeftPeak = 0; _vuRightPeak = 0;
      _vuLeftDisplayed = 0; _vuRightDisplayed = 0;
      _vuLeftPeakHold = 0; _vuRightPeakHold = 0;
      _vuLeftHoldUntilUtc = DateTime.MinValue;
      _vuRightHoldUntilUtc = DateTime.MinValue;

      if (VuLeftPeakLine != null) SetLineX(VuLeftPeakLine, 0);
      if (VuRightPeakLine != null) SetLineX(VuRightPeakLine, 0);

      UpdateTransportButtons();
    }

    private void UpdateTransportButtons()
    {
      // Skipped while a layout loads, because the tab's buttons are not yet complete.
      if (_isLoadingLayout)
        return;

      bool programPlaying = IsProgramPlayingNow();
      bool programPaused = IsProgramPausedNow();
      string tab = GetTransportTabName();
      // Prev and Next need at least two clips on the transport tab to have anywhere to move.
      bool hasEnoughClips = GetTransportButtonsForTab(tab).Count() >= 2;

      if (BtnPrev != null)
        BtnPrev.IsEnabled = hasEnoughClips;

      if (BtnNext != null)
        BtnNext.IsEnabled = hasEnoughClips;

      if (BtnPause != null)
        BtnPause.IsEnabled = programPlaying;

      // Play stays available while paused, so it can resume.
      if (BtnPlay != null)
        BtnPlay.IsEnabled = !programPlaying || programPaused;

      // Stop stays enabled while a playlist is active, even between clips.
      if (BtnStop != null)
        BtnStop.IsEnabled = programPlaying || programPaused || _playlistActive;
    }

    private void UiTimer_Tick(object sender, EventArgs e)
    {
      // Engine playback is timed by the stopwatch against _playTotal, not by reader position.
      if (_programHandle != null)
      {
        var elapsed = _playSw.Elapsed;
        UpdatePlayingProgress(elapsed);

        // For example, a total of 95.3 s and 90 s elapsed leaves 5.3 s, shown as "Remaining:
        // 00:05.3", which is inside the warning window. Minutes come from TotalMinutes, so a
        // 75-minute clip shows 75.
        var remaining = (_playTotal.TotalMilliseconds > 0) ? (_playTotal - elapsed) : TimeSpan.Zero;
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;

        int mins = (int)remaining.TotalMinutes;
        int secs = remaining.Seconds;
        int tenths = remaining.Milliseconds / 100;
        RemainingText.Text = $"Remaining: {mins:00}:{secs:00}.{tenths}";

        // At exactly zero, or with an unknown total, the block returns to the playing color and
        // the flash stops.
        if (_playTotal.TotalMilliseconds > 0 && remaining > TimeSpan.Zero && remaining <= TimeSpan.FromSeconds(10))
        {
          SetRemainingBlockWarning();
          StartTopBarFlash();
        }
        else
        {
          SetRemainingBlockPlaying();
          StopTopBarFlash();
        }

        UpdateVuMetersUi();
        return;
      }

      if (_reader != null && _output != null)
      {
        var elapsed = _playSw.Elapsed;
        UpdatePlayingProgress(elapsed);

        // With an unknown total, only the flash is stopped and the block color is left as it was.
        if (_playTotal.TotalMilliseconds > 0)
        {
          var remaining = _playTotal - elapsed;
          if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;

          if (remaining > TimeSpan.Zero && remaining <= TimeSpan.FromSeconds(10))
          {
            SetRemainingBlockWarning();
            StartTopBarFlash();
          }
          else
          {
            SetRemainingBlockPlaying();
            StopTopBarFlash();
          }
        }
        else
        {
          StopTopBarFlash();
        }
      }

      UpdateVuMetersUi();
    }

    // ===== Normal tile visual helpers (tag-aware) =====
    private (Brush bg, Brush br) GetTaggedNormalBrushes(string? tag)
    {
      // Tag matching is case-sensitive; null, "None" and any unknown tag get the plain tile
      // brushes.
      var t = tag ?? "None";
      switch (t)
      {
        case "Slate": return (TagSlateBg, TagSlateBr);
        case "Blue": return (TagBlueBg, TagBlueBr);
        case "Purple": return (TagPurpleBg, TagPurpleBr);
        case "Amber": return (TagAmberBg, TagAmberBr);
        default: return (TileBg, TileBorder);
      }
    }

    private void ApplyTileNormalVisual(TileMeta meta)
    {
      // The playing tile is left alone so its playing look is not overwritten.
      if (ReferenceEquals(_currentPlayingMeta, meta))
        return;

      var (bg, br) = GetTaggedNormalBrushes(meta.ColorTag);
      meta.Card.Background = bg;
      meta.Card.BorderBrush = br;
      meta.Card.BorderThickness = new Thickness(NormalBorderThickness);

      ApplySelectionVisualIfNeeded(meta);
      // Besides painting, the tag color is written back to the model.
      PersistTileColorToModel(meta, meta.ColorTag);

      meta.Card.CornerRadius = new CornerRadius(12);
    }

    private void ApplyTileHoverVisual(TileMeta meta)
    {
      if (ReferenceEquals(_currentPlayingMeta, meta))
        return;
      meta.Card.Background = TileBgHover;
      meta.Card.BorderBrush = TileBorderHover;
      meta.Card.BorderThickness = new Thickness(NormalBorderThickness);
      ApplySelectionVisualIfNeeded(meta);
      meta.Card.CornerRadius = new CornerRadius(12);
    }

    private void HighlightPlayingTile(Button btn)
    {
      // The button is recorded even when its Tag is not a TileMeta; in that case the previous meta
      // stays current.
      var prevMeta = _currentPlayingMeta;
      _currentPlayingButton = btn;
      if (btn.Tag is not TileMeta currentMeta)
        return;

      NoteSessionPlayStarted(currentMeta);

      _currentPlayingMeta = currentMeta;

      // The previous tile's progress and badge are cleared in a try, so a failure there does not
      // block the new highlight.
      if (prevMeta != null)
      {
        try
        {
          if (prevMeta.ProgressFill != null) prevMeta.ProgressFill.Width = 0;
          if (prevMeta.PlayingBadge != null) prevMeta.PlayingBadge.Visibility = Visibility.Collapsed;
        }
        catch { }
      }

      try
      {
        if (currentMeta.ProgressFill != null) currentMeta.ProgressFill.Width = 0;
      }
      catch { }

      // The previous tile is refreshed only after _currentPlayingMeta has moved on, so it is no
      // longer treated as playing.
      if (prevMeta != null)
      {
        RefreshTileVisual(prevMeta);
        prevMeta.Card.Effect = null;
      }

      RefreshTileVisual(currentMeta);
    }

    private void ClearPlayingTileHighlight()
    {
      // Restores the hover or tag colors depending on where the mouse is, but only when both the
      // meta and the button are known.
      if (_currentPlayingMeta != null && _currentPlayingButton != null)
      {
        _currentPlayingMeta.PlayingBadge.Visibility = Visibility.Collapsed;
        _currentPlayingMeta.ProgressFill.Width = 0;

        bool hovered = _currentPlayingButton.IsMouseOver;
        if (hovered)
        {
          _currentPlayingMeta.Card.Background = TileBgHover;
          _currentPlayingMeta.Card.BorderBrush = TileBorderHover;
        }
        else
        {
          var (bg, br) = GetTaggedNormalBrushes(_currentPlayingMeta.ColorTag);
          _currentPlayingMeta.Card.Background = bg;
          _currentPlayingMeta.Card.BorderBrush = br;
        }
      }

      // The fields are always cleared, even when there was nothing to restore.
      _currentPlayingButton = null;
      _currentPlayingMeta = null;
      _previousCardBackground = null;
      _previousCardBorderBrush = null;
    }

    private void UpdatePlayingProgress(TimeSpan elapsed)
    {
      if (_currentPlayingMeta == null) return;
      if (_playTotal.TotalMilliseconds <= 0.0)
      {
        _currentPlayingMeta.ProgressFill.Width = 0;
        return;
      }

      // For example, 30 s elapsed of 120 s gives 0.25, which fills 50 px of a 200 px track; the
      // fraction is clamped to between 0 and 1.
      double frac = elapsed.TotalMilliseconds / _playTotal.TotalMilliseconds;
      if (frac < 0) frac = 0;
      if (frac > 1) frac = 1;

      double trackWidth = _currentPlayingMeta.ProgressTrack.ActualWidth;
      // Before layout the track width is 0, and the fill keeps its last width.
      if (trackWidth <= 0) return;

      _currentPlayingMeta.ProgressFill.Width = trackWidth * frac;
    }

    // ===== Remaining time color helpers =====
    private void SetRemainingBlockNeutral()
    {
      // Null-checked so the call is harmless when the block element is absent.
      if (RemainingBlock != null)
        RemainingBlock.Background = RemainingNeutral;
    }

    private void SetRemainingBlockPlaying()
    {
      if (RemainingBlock != null)
        RemainingBlock.Background = RemainingPlaying;
    }

    private void SetRemainingBlockWarning()
    {
      if (RemainingBlock != null)
        RemainingBlock.Background = RemainingWarning;
    }

    protected override void OnClosed(EventArgs e)
    {
      // The engine is disposed first, then StopPlayback resets state; the enumerator is disposed
      // last, after the output that used its device is gone.
      try { _engine?.Dispose(); } catch { }
      StopPlayback(true);
      SystemSoundController.Restore();
      _enumerator.Dispose();
      base.OnClosed(e);
    }
  }
}
