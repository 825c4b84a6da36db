/*
 * Handles tile selection, the global transport buttons, stepping through playlists, the Demo Mode
 * limit of one saved Show, tile alias renaming and checking the saved audio device. Selection
 * lives in the shared _selectedTiles set, and each change to it goes through RefreshTileVisual.
 * That method layers the normal or hover look, then the selected look, then the playing look, so
 * the playing tile's look is applied last. The transport handlers use the Program handle first
 * when one exists; otherwise they use the running playlist, then the deck output or the preferred
 * start target. Renames update the on-screen TileMeta, copy the alias into the matching clip in
 * _layout, and mark the layout dirty.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;


namespace BroadcastPlayout
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
		// Converts older saved layouts (plain path lists) into clip items
		private void UpgradeLegacyLayoutIfNeeded()
		{
			// A layout with no tab list has nothing to convert, so the method returns without
			// doing anything.
			if (_layout?.Tabs == null) return;

			foreach (var tab in _layout.Tabs)
			{
				// A tab that already has clips counts as upgraded, and its legacy list is left as
				// it is.
				if (tab.Clips != null && tab.Clips.Count > 0) continue;

				// Legacy model had: List<string> Items
				if (tab.LegacyItems != null && tab.LegacyItems.Count > 0)
				{
					// Blank entries are dropped. For example, legacy items ["a.wav", " ", "b.wav"]
					// become two clips with ColorTag "None". If every entry is blank, the result
					// is an empty clip list.
					tab.Clips = tab.LegacyItems
						.Where(x => !string.IsNullOrWhiteSpace(x))
						.Select(x => new ClipItem { Path = x, ColorTag = "None" })
						.ToList();

					// Clearing the legacy list means a second call takes the else branch and does
					// not convert the tab again.
					tab.LegacyItems = null;
				}
				else
				{
					// Keep it safe (avoid null lists)
					tab.Clips ??= new List<ClipItem>();
				}
			}
		}
        // Returns the metas currently rendered in the given tab (in display order)
		private List<TileMeta> GetTileMetasForTab(string tabName)
		{
			// Each early return below gives back an empty list, never null, so callers can always
			// check Count.
			var list = new List<TileMeta>();
			if (string.IsNullOrWhiteSpace(tabName)) return list;

			// Tabs dictionary is keyed by tab name
			if (!_tabs.TryGetValue(tabName, out var tr)) return list;

			if (tr?.Panel == null) return list;

			// IMPORTANT: we want every visible tile button's Tag as TileMeta
			foreach (var child in FindVisualChildren<Button>(tr.Panel))
			{
				// Only buttons whose Tag is a TileMeta are collected, in the order
				// FindVisualChildren returns them. SelectRange relies on that order for its index
				// range.
				var meta = child?.Tag as TileMeta;
				if (meta != null) list.Add(meta);
			}
			return list;
		}

        private void AddToSelection(TileMeta meta)
		{
			if (meta == null) return;
			// HashSet.Add returns false for a tile that is already selected, so a repeated add
			// does not redraw it.
			if (_selectedTiles.Add(meta))
			{
				RefreshTileVisual(meta);
			}
		}

		private void RemoveFromSelection(TileMeta meta)
		{
			if (meta == null) return;
			// The tile is redrawn only when it was actually in the set.
			if (_selectedTiles.Remove(meta))
			{
				RefreshTileVisual(meta);
			}
		}

		private void SelectOnly(TileMeta meta)
		{
			// ClearSelection is called with its default argument here, so the range anchor is
			// reset as well.
			ClearSelection();
			AddToSelection(meta);
		}

		private void SelectRange(string tabName, TileMeta from, TileMeta to, bool clearFirst)
		{
			// The anchor is kept so that repeated Shift-style range picks extend from the same
			// starting tile.
			if (clearFirst) ClearSelection(resetRangeAnchor: false); // keep anchor; we set it outside

			var list = GetTileMetasForTab(tabName);
			if (list.Count == 0) return;

			// Tiles are matched by file path with case ignored, not by reference. If two tiles
			// share a path, the first one wins.
			int i1 = list.FindIndex(m => string.Equals(m.FilePath, from.FilePath, StringComparison.OrdinalIgnoreCase));
			int i2 = list.FindIndex(m => string.Equals(m.FilePath, to.FilePath, StringComparison.OrdinalIgnoreCase));
			// If either end is not among the rendered tiles, only the target tile is selected.
			if (i1 < 0 || i2 < 0)
			{
				// Fallback: just select target
				AddToSelection(to);
				return;
			}

			// The ends are put in order. For example, from at index 4 and to at index 1 become i1
			// = 1 and i2 = 4, so tiles 1, 2, 3 and 4 are selected, both ends included.
			if (i1 > i2) { var t = i1; i1 = i2; i2 = t; }

			for (int i = i1; i <= i2; i++)
				AddToSelection(list[i]);
		}
		private bool IsSelected(TileMeta meta) => _selectedTiles.Contains(meta);
		private void ClearSelection(bool resetRangeAnchor = true)
		{
			// An empty set skips the redraw loop entirely.
			if (_selectedTiles.Count > 0)
			{
				// Snapshot first because RefreshTileVisual can touch the collection indirectly
				var snapshot = _selectedTiles.ToList();
				_selectedTiles.Clear();

				foreach (var m in snapshot)
					RefreshTileVisual(m);
			}

			if (resetRangeAnchor)
			{
				// The anchor tab is cleared together with the anchor tile, so a stale tab cannot
				// be paired with a new tile.
				_rangeAnchorMeta = null;
				_rangeAnchorTab = null;
			}
		}

		/// <summary>
		/// IsPlaying and IsPaused are recomputed on each read from the Program state checks, not
		/// cached.
		/// </summary>
		private bool IsPlaying => IsProgramPlayingNow();
		private bool IsPaused => IsProgramPausedNow();

		// ==========================
		// Global transport (NO mode dropdown)
		// ==========================
		private void PausePlayback()
		{
			// If Program is playing, fade it out and stop it
			if (_programHandle != null)
			{
				// _stopRequested is true only while FadeOutAndStopNow runs. It is reset right
				// after the call returns.
				_stopRequested = true;
				FadeOutAndStopNow();
				_stopRequested = false;
				return;
			}

			// Otherwise fall back: pause any deck output
			try
			{
				// Used only when there is no Program handle. Any exception from the output is
				// swallowed, and in that case _isPaused keeps its old value.
				_output?.Pause();
				_isPaused = true;
			}
			catch { }
		}

		private void ResumePlayback()
		{
			// If Program is paused, Program transport handles resume; don't touch SFX here
			if (_programHandle != null) return;

			// Otherwise (no Program job) resume any paused deck output
			try
			{
				// Runs only when there is no Program job. Pausing and resuming Program go through
				// _programHandle in the button handlers.
				_output?.Play();
				_isPaused = false;
			}
			catch { }
		}
		private bool TryGetActivePlaylistTab(out string tabName)
		{
			// tabName is set to an empty string, never null, when the method returns false.
			tabName = "";

			// 1) Prefer the actually-running playlist tab
			if (_playlistActive && !string.IsNullOrWhiteSpace(_playlistTabName))
			{
				// The running playlist tab is used without checking IsPlaylist again.
				tabName = _playlistTabName;
				return true;
			}

			// 2) If something is currently playing, use that tab if it is a playlist tab
			if (!string.IsNullOrWhiteSpace(_currentlyPlayingTabName) && !string.Equals(_currentlyPlayingTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
			{
				// Tab names are compared with case ignored, both here and in every other tab
				// lookup in this code.
				var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, _currentlyPlayingTabName, StringComparison.OrdinalIgnoreCase));
				if (tab?.IsPlaylist == true)
				{
					tabName = _currentlyPlayingTabName;
					return true;
				}
			}

			// 3) Fall back to the selected tab if it is a playlist tab
			var selected = GetSelectedTabName();
			// The Library tab is never picked as a playlist in either fallback step.
			if (!string.IsNullOrWhiteSpace(selected) && !string.Equals(selected, LibraryTabName, StringComparison.OrdinalIgnoreCase))
			{
				var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, selected, StringComparison.OrdinalIgnoreCase));
				if (tab?.IsPlaylist == true)
				{
					tabName = selected;
					return true;
				}
			}

			return false;
		}

		private int GetPlaylistCount(string tabName)
		{
			var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
			// Returns 0 when the tab is missing or its clip list is null.
			return tab?.Clips?.Count ?? 0;
		}
		private void StartPlaylistIfPossible(string tabName, int startIndex)
		{
			var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
			if (tab == null) return;
			if (!tab.IsPlaylist) return;
			if (tab.Clips == null || tab.Clips.Count == 0) return;

			// The start index is clamped into range. With 4 clips, a startIndex of 7 becomes 3 and
			// -2 becomes 0.
			StartPlaylistAt(tabName, Math.Max(0, Math.Min(startIndex, tab.Clips.Count - 1)));
		}
		// ==========================
		// Transport button handlers
		// ==========================
		private void TransportPlay_Click(object sender, RoutedEventArgs e)
		{
			// Prefer Program first
			if (_programHandle != null)
			{
				// When a Program handle exists, Play only resumes a paused handle and never starts
				// a new clip.
				if (_programHandle.IsPaused)
				{
					_programHandle.Resume();
					ResumeProgramUiClock();
				}

				UpdateTransportButtons();
				return;

			}
			else
			{
				// With no Program handle, a paused deck is resumed, and an idle deck starts the
				// preferred tab and index if one can be found.
				if (IsPaused)
				{
					ResumePlayback();
					ResumeProgramUiClock();
				}
				else if (!IsPlaying)
				{
					if (TryGetPreferredStartTarget(out var tabName, out var index))
						TryPlayByIndex(tabName, index);
				}
			}
			// The buttons are refreshed on every path, so their enabled state follows the new
			// playback state.
			UpdateTransportButtons();
		}

		/// <summary>
		/// Pause works as a toggle: a second press resumes. The UI clock is paused or resumed
		/// together with the audio.
		/// </summary>
		private void TransportPause_Click(object sender, RoutedEventArgs e)
		{
			// Prefer Program: pause/resume respects your fade-aware behavior
			if (_programHandle != null)
			{
				if (_programHandle.IsPaused)
				{
					_programHandle.Resume();
					ResumeProgramUiClock();
				}
				else
				{
					_programHandle.Pause();
					PauseProgramUiClock();
				}
				UpdateTransportButtons();
				return;
			}

			if (IsPaused)
			{
				ResumePlayback();
				ResumeProgramUiClock();
			}
			else
			{
				PausePlayback();
				PauseProgramUiClock();
			}

			UpdateTransportButtons();
		}

		private void TransportStop_Click(object sender, RoutedEventArgs e)
		{
			// Sound effects are stopped first. The playlist is then ended without its own audio
			// stop, and FadeOutAndStopNow below handles stopping the audio.
			StopAllSfx();
			// Full stop
			if (_playlistActive)
				StopPlaylist(stopAudioAlso: false);

			FadeOutAndStopNow();
			UpdateTransportButtons();
		}

		private void TransportPrev_Click(object sender, RoutedEventArgs e)
		{
			// If playlist mode is running, always go to previous in playlist
			if (_playlistActive)
			{
				// While a playlist is active, Prev and Next step through the playlist's own index
				// instead of the tab's tile order.
				PlaylistPrev();
				UpdateTransportButtons();
				return;
			}

			var tabName = GetTransportTabName();
			// If no current index can be found for the tab, only the buttons are refreshed.
			if (!TryGetTransportCurrentIndex(tabName, out int current))
			{
				UpdateTransportButtons();
				return;
			}

			// current - 1 is passed on without clamping. A result of -1 on the first tile is left
			// to TryPlayByIndex_NormalizedAware to handle.
			TryPlayByIndex_NormalizedAware(tabName, current - 1);
			UpdateTransportButtons();
		}

		private void TransportNext_Click(object sender, RoutedEventArgs e)
		{
			// If playlist mode is running, always go to next in playlist
			if (_playlistActive)
			{
				PlayNextInPlaylist();
				UpdateTransportButtons();
				return;
			}

			var tabName = GetTransportTabName();
			if (!TryGetTransportCurrentIndex(tabName, out int current))
			{
				UpdateTransportButtons();
				return;
			}

			// current + 1 is likewise passed on unchecked and may be one past the last tile.
			TryPlayByIndex_NormalizedAware(tabName, current + 1);
			UpdateTransportButtons();
		}
		private void ResetTileProgressBar(Button btn)
		{
			// Buttons whose Tag is not a TileMeta are ignored.
			if (btn?.Tag is not TileMeta meta) return;

			// Hide progress (bar disappears)
			// IMPORTANT: do not touch PositionLabel text (it’s the countdown)
			try
			{
				// Only the fill width is reset, so the bar disappears while the countdown label
				// keeps its text.
				if (meta.ProgressFill != null)
					meta.ProgressFill.Width = 0;
			}
			catch { }
		}
		// ---------- Playlist controls ----------
		
		private void PlaylistPrev()
		{
			// Does nothing unless a playlist is running and it has a tab name.
			if (!_playlistActive || string.IsNullOrWhiteSpace(_playlistTabName)) return;

			var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, _playlistTabName, StringComparison.OrdinalIgnoreCase));
			if (tab?.Clips == null || tab.Clips.Count == 0) return;

			_playlistIndex--;

			// At the start of the list, looping wraps to the end. With 5 clips and index 0, the
			// index becomes -1 and then 4. Without looping, the index is held at 0 and the first
			// clip plays again.
			if (_playlistIndex < 0)
			{
				if (_playlistLoop)
					_playlistIndex = tab.Clips.Count - 1;
				else
					_playlistIndex = 0;
			}

			PlayCurrentPlaylistIndexOrStopIfEmpty();
		}
		private void ToggleSelection(TileMeta meta)
		{
			if (meta == null) return;
			// The playing tile cannot be toggled into or out of the selection.
			if (ReferenceEquals(_currentPlayingMeta, meta)) return;
			if (_selectedTiles.Contains(meta)) _selectedTiles.Remove(meta);
			else _selectedTiles.Add(meta);
			RefreshTileVisual(meta);
		}

		private void SelectSingle(TileMeta meta)
		{
			if (meta == null) return;
			// If the tile is already the only selection, the method returns early and avoids
			// clearing and redrawing it.
			if (_selectedTiles.Count == 1 && _selectedTiles.Contains(meta)) return; // already selected
			ClearSelection();
			// The selection is still cleared when the target is the playing tile, but that tile is
			// not added.
			if (!ReferenceEquals(_currentPlayingMeta, meta))
			{
				_selectedTiles.Add(meta);
				RefreshTileVisual(meta);
			}
		}
		private void ApplySelectionVisualIfNeeded(TileMeta meta)
		{
			// Playing always wins
			if (ReferenceEquals(_currentPlayingMeta, meta))
				return;

			if (IsSelected(meta))
			{
				meta.Card.BorderBrush = SelectedBorderBrush;
				meta.Card.BorderThickness = new Thickness(SelectedBorderThickness);
				return;
			}

			// not selected, not playing -> normal border
			meta.Card.BorderThickness = new Thickness(NormalBorderThickness);
		}

		// Make the visuals follow state (click-select vs play)
		private void RefreshTileVisual(TileMeta meta)
		{
			// 1) Hover/normal first (ONLY from actual button content)
			var b = FindTileButtonInTab(meta.SourceTabName, meta.FilePath);
			if (b != null)
			{
				if (b.IsMouseOver)
					ApplyTileHoverVisual(meta);
				else
					ApplyTileNormalVisual(meta);
			}
			else
			{
				// If the tile isn't currently in a visual tree (e.g., Library is showing via ItemsSource),
				// just reset visuals to a safe default.
				ApplyTileNormalVisual(meta);
			}

			// 2) Selection re-applied after base state (unless playing)
			ApplySelectionVisualIfNeeded(meta);

			// 3) Playing overrides everything
			bool isPlaying = ReferenceEquals(_currentPlayingMeta, meta);

			// Show/hide the PLAY icon badge
			if (meta.PlayingBadge != null)
				meta.PlayingBadge.Visibility = isPlaying ? Visibility.Visible : Visibility.Collapsed;

			// Highlight currently playing clip
			if (isPlaying)
			{
				meta.Card.Background = TilePlayingBg;
				meta.Card.BorderBrush = TilePlayingBorder;
				// A selected tile that is playing still gets the fixed thickness of 2, not
				// SelectedBorderThickness.
				meta.Card.BorderThickness = new Thickness(2);
			}
			else
			{
				// Only clear this one tile’s hover glow when it goes to normal; a selected tile
				// keeps the thick border the selection step gave it.
				meta.Card.Effect = null;
				// A selected tile gets SelectedBorderThickness again here, because a tile that
				// just stopped playing may still have the playing thickness.
				meta.Card.BorderThickness = new Thickness(IsSelected(meta) ? SelectedBorderThickness : NormalBorderThickness);
			}
		}
		private string GetDemoShowMarkerPath()
		{
			var dir = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"BelteLin");
			// The folder is created on every call. CreateDirectory does nothing if the folder
			// already exists.
			Directory.CreateDirectory(dir);
			return Path.Combine(dir, "demo-show.txt");
		}

		private static string NormalizeShowPath(string path)
		{
			if (string.IsNullOrWhiteSpace(path)) return "";
			try
			{
				// GetFullPath resolves relative paths against the current directory. It can throw
				// on malformed input, and in that case the trimmed original is returned.
				return Path.GetFullPath(path).Trim();
			}
			catch
			{
				return path.Trim();
			}
		}

		private static bool SameShowPath(string a, string b)
		{
			var na = NormalizeShowPath(a);
			var nb = NormalizeShowPath(b);
			// Two empty or blank paths never count as the same Show, even though their strings are
			// equal.
			return !string.IsNullOrWhiteSpace(na)
				&& !string.IsNullOrWhiteSpace(nb)
				&& string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
		}

		// Returns the one Show path Demo Mode may write to, or null if no demo Show is registered yet.
		// Licensed users are never locked to one Show.
		private string? GetRegisteredDemoShowPath()
		{
			if (_license.IsLicensed) return null;

			try
			{
				var marker = GetDemoShowMarkerPath();
				// No marker file means no demo Show has been registered yet, so any first save is
				// allowed.
				if (!File.Exists(marker)) return null;

				var saved = NormalizeShowPath(File.ReadAllText(marker));
				if (string.IsNullOrWhiteSpace(saved)) return null;

				// If the registered demo Show has since been deleted/moved, allow a new first one.
				if (!File.Exists(saved))
				{
					// If the registered Show file no longer exists, the marker is deleted, so the
					// next save registers a new demo Show.
					try { File.Delete(marker); } catch { }
					return null;
				}

				return saved;
			}
			catch
			{
				// A failure to read the marker is treated as "nothing registered", which allows
				// the write.
				return null;
			}
		}

		private bool IsDemoShowWriteAllowed(string targetPath)
		{
			if (_license.IsLicensed) return true;

			var target = NormalizeShowPath(targetPath);
			// A blank or unresolvable target is refused in Demo Mode.
			if (string.IsNullOrWhiteSpace(target)) return false;

			var registered = GetRegisteredDemoShowPath();
			// With nothing registered, any target may be written. RegisterDemoShowIfNeeded then
			// records it as the demo Show.
			if (string.IsNullOrWhiteSpace(registered)) return true;

			return SameShowPath(registered, target);
		}

		private void RegisterDemoShowIfNeeded(string path)
		{
			if (_license.IsLicensed) return;
			// A Show is registered only once. An existing valid registration is never overwritten.
			if (!string.IsNullOrWhiteSpace(GetRegisteredDemoShowPath())) return;

			var normalized = NormalizeShowPath(path);
			if (string.IsNullOrWhiteSpace(normalized)) return;

			try
			{
				// The normalized path is stored, so later comparisons in SameShowPath work on full
				// paths.
				File.WriteAllText(GetDemoShowMarkerPath(), normalized);
			}
			catch (Exception)
			{
			}
		}

		private void ShowDemoShowLimitMessage()
		{
			var registered = GetRegisteredDemoShowPath();
			// A fallback name is shown when no registration can be read.
			var name = string.IsNullOrWhiteSpace(registered)
				? "your saved Demo Show"
				: System.IO.Path.GetFileNameWithoutExtension(registered);

			MessageBox.Show(this,
				"BelteLin Demo Mode allows one saved Show.\n\n" +
				"Your Demo Show is: " + name + "\n\n" +
				"You can continue editing and saving that Show. Other Shows may be opened and played in Demo Mode, but changes to them cannot be saved.\n\n" +
				"Activate BelteLin to create and save unlimited Shows.",
				"BelteLin — Demo Mode", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		private void MarkLayoutDirty()
		{
			// Changing the dirty flag also refreshes the window title so that it shows the unsaved
			// state.
			_layoutDirty = true;
			UpdateShowTitle();
		}

		private void MarkLayoutClean()
		{
			_layoutDirty = false;
			UpdateShowTitle();
		}

		// ---------------------- Devices -> Settings ----------------------
		private void ValidateSavedAudioDevice()
		{
			if (string.IsNullOrWhiteSpace(_settings.AudioDeviceId))
				return;

			try
			{
				// GetDevice throws for an ID the enumerator does not know, and that exception is
				// taken to mean the device is gone.
				_enumerator.GetDevice(_settings.AudioDeviceId);
			}
			catch
			{
				// Device no longer exists (USB unplugged, driver removed, etc.)
				_settings.AudioDeviceId = "";

				// Save later (coalesced). No need to hammer disk on startup.
				ScheduleSettingsSave(delayMs: 1000);
			}
		}
		private void RefreshTileTitle(TileMeta meta)
		{
			if (meta?.TitleText == null) return;
			// The title shown comes from GetTileDisplayName, so a new alias appears at once.
			meta.TitleText.Text = GetTileDisplayName(meta);
		}

		// Drives rename of 1..N selected tiles.
		private void RenameTiles(List<TileMeta> targets)
		{
			if (targets == null || targets.Count == 0) return;

			// The dialog is prefilled only for a single tile. A multi-tile rename starts blank so
			// that no single alias is assumed for all of them.
			string existing = targets.Count == 1 ? (targets[0].Alias ?? "") : "";
			string? newAlias = ShowRenameDialog(
				targets.Count > 1 ? $"Rename {targets.Count} tiles" : "Rename tile",
				targets.Count > 1
					? "Enter an alias to apply to ALL selected tiles (blank clears):"
					: "Enter a tile alias (blank clears):",
				existing);

			// A null answer means the dialog was cancelled. An empty string is a real answer and
			// clears the aliases.
			if (newAlias == null) return; // cancelled

			// Whitespace-only input is stored as null, which clears the alias, rather than as an
			// empty string.
			var clean = string.IsNullOrWhiteSpace(newAlias) ? null : newAlias.Trim();
			foreach (var meta in targets)
			{
				meta.Alias = clean;
				RefreshTileTitle(meta);
			}

			// The aliases are written into the layout before it is marked dirty, so a later save
			// includes them.
			PersistTileAliasesIfPossible(targets);
			MarkLayoutDirty();
		}

		private void ClearTileAliases(List<TileMeta> targets)
		{
			if (targets == null || targets.Count == 0) return;

			foreach (var meta in targets)
			{
				meta.Alias = null;
				RefreshTileTitle(meta);
			}

			PersistTileAliasesIfPossible(targets);
			MarkLayoutDirty();
		}

		// Small modal prompt; returns the entered text, or null when cancelled.
		private string? ShowRenameDialog(string title, string prompt, string initialText)
		{
			var win = new Window
			{
				Title = title,
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				Width = 460,
				Height = 190,
				ResizeMode = ResizeMode.NoResize,
				WindowStyle = WindowStyle.ToolWindow,
				ShowInTaskbar = false,
				Background = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
				Foreground = Brushes.Black
			};

			var greyBorder = new SolidColorBrush(Color.FromRgb(150, 150, 150));

			var textStyle = new Style(typeof(TextBlock));
			textStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.Black));

			var boxStyle = new Style(typeof(TextBox));
			boxStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
			boxStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
			boxStyle.Setters.Add(new Setter(Control.BorderBrushProperty, greyBorder));
			boxStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
			boxStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));

			var buttonStyle = new Style(typeof(Button));
			buttonStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
			buttonStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(232, 232, 232))));
			buttonStyle.Setters.Add(new Setter(Control.BorderBrushProperty, greyBorder));
			buttonStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
			buttonStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 5, 10, 5)));

			var grid = new Grid { Margin = new Thickness(16), Background = Brushes.Transparent };
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

			var label = new TextBlock
			{
				Text = prompt,
				Style = textStyle,
				FontSize = 13,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 0, 0, 10)
			};
			Grid.SetRow(label, 0);
			grid.Children.Add(label);

			var tb = new TextBox
			{
				Text = initialText ?? "",
				Style = boxStyle,
				Height = 30,
				VerticalContentAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 0, 14)
			};
			Grid.SetRow(tb, 1);
			grid.Children.Add(tb);

			var buttons = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Bottom
			};

			var ok = new Button
			{
				Content = "OK",
				Style = buttonStyle,
				Width = 90,
				Height = 30,
				IsDefault = true,
				Margin = new Thickness(0, 0, 8, 0)
			};
			var cancel = new Button
			{
				Content = "Cancel",
				Style = buttonStyle,
				Width = 90,
				Height = 30,
				IsCancel = true
			};
			buttons.Children.Add(ok);
			buttons.Children.Add(cancel);
			Grid.SetRow(buttons, 2);
			grid.Children.Add(buttons);

			win.Content = grid;

			string? answer = null;
			// The text is captured only on OK. Setting DialogResult closes the modal window.
			ok.Click += (_, __) =>
			{
				answer = tb.Text;
				win.DialogResult = true;
			};
			// The box is focused and its text selected once the window loads, so typing replaces
			// the current alias.
			win.Loaded += (_, __) =>
			{
				tb.Focus();
				tb.SelectAll();
			};

			// Cancel, Escape (through IsCancel) or closing the window give a result that is not
			// true, and the method returns null.
			return win.ShowDialog() == true ? answer : null;
		}

		private void PersistTileAliasesIfPossible(List<TileMeta> targets)
		{
			if (targets == null || targets.Count == 0) return;

			foreach (var meta in targets)
			{
				if (meta == null) continue;
				// Tiles in the Library tab have no clip entry to update, so they are skipped.
				if (string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
					continue;

				var tab = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, meta.SourceTabName, StringComparison.OrdinalIgnoreCase));
				if (tab == null) continue;

				var rel = MakeRelative(meta.FilePath);
				if (string.IsNullOrWhiteSpace(rel)) continue;

				// Both sides are converted with CanonRel so that differences in how the paths are
				// written still match. Only the first matching clip is updated.
				var item = tab.Clips?.FirstOrDefault(c => string.Equals(CanonRel(c.Path), CanonRel(rel), StringComparison.OrdinalIgnoreCase));
				if (item == null) continue;

				// Whitespace is trimmed again, and a blank alias is stored as null.
				item.Alias = string.IsNullOrWhiteSpace(meta.Alias) ? null : meta.Alias!.Trim();
			}
		}
	}
}
