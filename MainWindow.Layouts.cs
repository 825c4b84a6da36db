/*
 * Manages show layouts for the main window: creating, opening and saving show files as JSON, and
 * keeping the tab strip, tiles and the `_layout` model in step. A load sets `_isLoadingLayout`,
 * deserializes and normalizes the model, and rebuilds the tabs. It then finishes in a dispatcher
 * callback at Loaded priority, which clears the flag. `TabsControl_SelectionChanged` ignores
 * events while that flag is set. Every save path calls `SyncLayoutFromUi` and then
 * `WriteLayoutFile`, which enforces the demo write limit and stamps the root path, selected tab,
 * transport visibility and session counts into the model. Tab header menus, the "+" tab, full
 * screen and tile order are handled here too.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using FlowDirection = System.Windows.FlowDirection;
using MenuItem = System.Windows.Controls.MenuItem;
using Separator = System.Windows.Controls.Separator;
using TextBox = System.Windows.Controls.TextBox;
using FontWeights = System.Windows.FontWeights;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;

namespace BroadcastPlayout
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Copies the on-screen tile order of a panel into its tab's Clips list. Clips are matched
        /// case-insensitively on relative path. For example, a panel showing [b, a] against a model
        /// of [a, b, c] gives [b, a, c].
        /// </summary>
        private void PersistPanelOrderToLayout(WrapPanel panel)
        {
            var tabName = GetTabNameForPanel(panel);
            if (string.IsNullOrWhiteSpace(tabName))
                return;

            if (string.Equals(tabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return; // All Clips is dynamic

            var tabLayout = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tabLayout == null)
                return;

            // A deserialized tab can have a null Clips list; giving it an empty list lets the
            // reorder below run without null checks.
            tabLayout.Clips ??= new List<ClipItem>();

            // Current UI order
            var uiRelOrder = new List<string>();
            foreach (var child in panel.Children)
            {
                // Only Buttons whose Tag is a TileMeta count as tiles; any other child of the
                // panel is ignored.
                if (child is not Button b) continue;
                if (b.Tag is not TileMeta meta) continue;

                // Tiles hold absolute file paths, while ClipItem.Path is relative, so each path is
                // converted before matching. Paths that come back blank are dropped.
                var rel = MakeRelative(meta.FilePath);
                if (!string.IsNullOrWhiteSpace(rel))
                    uiRelOrder.Add(rel);
            }

            if (uiRelOrder.Count == 0)
                return; // don't wipe an existing order accidentally

            // Reorder model.Clips to match UI order (preserving any extra model entries at the end)
            var reordered = new List<ClipItem>(tabLayout.Clips.Count);

            // First pass: walks the panel order and takes the first model clip matching each path.
            // Panel paths with no model entry add nothing.
            foreach (var rel in uiRelOrder)
            {
                var item = tabLayout.Clips.FirstOrDefault(c =>
                    string.Equals(c.Path, rel, StringComparison.OrdinalIgnoreCase));
                if (item != null)
                    reordered.Add(item);
            }

            // Second pass: model clips with no tile on the panel keep their original relative
            // order and go after the reordered ones, so nothing is lost from the model.
            foreach (var item in tabLayout.Clips)
            {
                if (!uiRelOrder.Any(r => string.Equals(r, item.Path, StringComparison.OrdinalIgnoreCase)))
                    reordered.Add(item);
            }

            // Replaces the list reference rather than editing it in place, so code iterating the
            // old list is not disturbed.
            tabLayout.Clips = reordered;
        }
        /// <summary>
        /// Clears the tile selection when the panel background is clicked. It walks up the visual
        /// tree from the clicked element, and a Button ancestor means a tile was hit.
        /// </summary>
        private void TilesPanel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // If the user clicked a tile button, don't change selection here.
            // (Button Click/PreviewMouseDown handlers will handle it.)
            var dep = e.OriginalSource as DependencyObject;
            // The walk ends when GetParent returns null at the tree root; reaching that point
            // without meeting a Button means empty space was clicked.
            while (dep != null)
            {
                if (dep is Button)
                    return;

                dep = VisualTreeHelper.GetParent(dep);
            }

            // Clicked empty space in the panel -> clear
            ClearSelection(true);
        }
        /// <summary>
        /// Tracks the active tab and turns a click on the "+" tab into an Add Tab request.
        /// </summary>
        private void TabsControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Building tabs and selecting the saved tab during a load both raise this event.
            // Returning early keeps selection clearing and the Up Next refresh from running
            // against a half-built layout.
            if (_isLoadingLayout)
                return;

            // A tile selection never carries over from one tab to another.
            ClearSelection(true);

            if (TabsControl.SelectedItem is TabItem ti)
            {
                // If someone clicks exactly on the "+" tab, redirect to Add Tab
                if (ti.Tag is string tag && tag == "__PLUS__")
                {
                    // Avoid recursion: if the last real tab was "+"...
                    if (_lastNormalTabItem is not null && !ReferenceEquals(_lastNormalTabItem, _plusTabItem))
                        TabsControl.SelectedItem = _lastNormalTabItem;
                    else
                        SelectTabByName(LibraryTabName);

                    // Selection is moved back to a real tab first, so "+" never stays selected,
                    // even when Add Tab is refused or cancelled.
                    AddTab_Click(this, new RoutedEventArgs());
                    return;
                }

                // Normal tab tracking
                if (!ReferenceEquals(ti, _plusTabItem))
                    _lastNormalTabItem = ti;

                // The trimmed header text is used as the tab's name key elsewhere, so headers are
                // expected to carry the bare tab name.
                _activeTabName = ti.Header?.ToString()?.Trim();
            }
            else
            {
                // Handles items that are not TabItems by reading a public Name property through
                // reflection. If there is no such property, _activeTabName becomes null.
                var obj = TabsControl.SelectedItem;
                var name = obj?.GetType().GetProperty("Name")?.GetValue(obj)?.ToString();
                _activeTabName = name?.Trim();
            }

            // Up Next and the transport buttons depend on _activeTabName, so they are refreshed
            // only after it has been set.
            RefreshUpNextUI();
            UpdateTransportButtons();
        }
        /// <summary>
        /// Derives a display base name from a show path. ".bplayout.json" is tested before ".json",
        /// so "Morning.bplayout.json" yields "Morning" rather than "Morning.bplayout".
        /// </summary>
        private static string GetShowBaseName(string path)
        {
            var file = Path.GetFileName(path);

            // Support legacy suffixes
            if (file.EndsWith(".bplayout.json", StringComparison.OrdinalIgnoreCase))
                file = file[..^".bplayout.json".Length];
            else if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                file = file[..^".json".Length];
            else if (file.EndsWith(LayoutExtCpt, StringComparison.OrdinalIgnoreCase))
                file = file[..^LayoutExtCpt.Length];
            else
                file = Path.GetFileNameWithoutExtension(file);

            // A name that ends up blank, such as for a file called ".json", falls back to
            // "Untitled".
            return string.IsNullOrWhiteSpace(file) ? "Untitled" : file;
        }

        /// <summary>
        /// Creates the "+" tab. TabsControl_SelectionChanged recognises it by its "__PLUS__" Tag
        /// and by the _plusTabItem reference. Items.Add appends it after any tabs already present.
        /// </summary>
        void AddPlusTabUi()
        {
            _plusTabItem = new TabItem
            {
                Header = "+",
                ToolTip = "Add Tab",
                Tag = "__PLUS__"
            };

            var minimalContent = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(20, 24, 36)),
                Padding = new Thickness(8)
            };
            _plusTabItem.Content = minimalContent;

            TabsControl.Items.Add(_plusTabItem);
        }
        /// <summary>
        /// Makes the window borderless and maximized. The _isFullScreen flag makes a repeat call do
        /// nothing.
        /// </summary>
        private void EnterFullScreen()
        {
            if (_isFullScreen)
                return;

            // The window is set back to Normal before the style changes, then maximized again, so
            // the maximize is reapplied to the window after its border is removed.
            WindowState = WindowState.Normal;

            // Go to a styleless "maximized" state
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;

            _isFullScreen = true;
        }

        /// <summary>
        /// The early return needs both a cleared flag and a bordered window. A borderless window is
        /// therefore restored even if _isFullScreen is already false.
        /// </summary>
        private void ExitFullScreen()
        {
            if (!_isFullScreen && WindowStyle != WindowStyle.None)
                return;

            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;

            // The bordered window is left maximized, not returned to its earlier size.
            WindowState = WindowState.Maximized;

            _isFullScreen = false;
        }
        /// <summary>
        /// In full screen there is no title bar, so a right-click on empty header space opens a
        /// one-item menu for leaving full screen.
        /// </summary>
        private void HeaderArea_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isFullScreen)
                return;

            // Don't hijack right-click when the user right-clicked a control
            // (buttons, textboxes, etc. have their own context menu behavior)
            if (e.OriginalSource is DependencyObject dep
                && (FindAncestor<Button>(dep) != null
                    || FindAncestor<TextBox>(dep) != null
                    || FindAncestor<ComboBox>(dep) != null))
            {
                return;
            }

            // Build a BelteLin-themed context menu
            var menu = new ContextMenu();

            // Apply your app’s ContextMenu + item styles if they exist
            menu.Style = TryFindResource("TileContextMenuStyle") as Style;

            // The item and separator styles are optional; when a resource is missing, the menu
            // keeps default styling for that element type.
            var itemStyle = TryFindResource("TileContextMenuItemStyle") as Style;
            if (itemStyle != null)
                menu.Resources[typeof(MenuItem)] = itemStyle;

            var sepStyle = TryFindResource("TileContextMenuSeparatorStyle") as Style;
            if (sepStyle != null)
                menu.Resources[typeof(Separator)] = sepStyle;

            // Menu items
            var miExit = new MenuItem { Header = "Exit Full Screen" };
            miExit.Click += (_, __) => ExitFullScreen();

            menu.Items.Add(miExit);

            // Anchor-based placement (prevents "appears after next right click")
            menu.PlacementTarget = HeaderArea;
            // MousePoint with HeaderArea as the target opens the menu at the cursor on this same
            // click.
            menu.Placement = PlacementMode.MousePoint;

            // Open immediately
            menu.IsOpen = true;

            // Marking the event handled stops any other right-click handling along the route from
            // also acting on this click.
            e.Handled = true;
        }
        /// <summary>
        /// Opens the settings dialog modally. On OK, it saves the settings and applies each changed
        /// option at once.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The old full-screen setting is captured so the window mode is toggled only when the
            // user changed it.
            var before = _settings.StartFullScreen;

            var win = new SettingsWindow(_settings) { Owner = this };

            if (win.ShowDialog() == true)
            {
                // The dialog hands back a settings object, which replaces _settings and is saved
                // before it is applied.
                _settings = win.UpdatedSettings;

                SettingsStore.Save(_settings);
                SystemSoundController.Apply(_settings.MuteWindowsSystemSounds);
                RefreshAllClipIdBadges();
                RefreshAllSessionPlayBadges();


                // If they turned Cue mode off, clear the red cue highlight immediately
                _cueModeEnabled = _settings.CueModeEnabled;
                // Turning cue mode off clears the cued tile; turning it on leaves the current cue
                // state as it is.
                if (!_cueModeEnabled)
                    SetCuedTile(null);

                ApplyRemoteControlFromSettings();

                // Pill text/visibility immediately
                OnPropertyChanged(nameof(ShowLargeStopButton));

                // If they toggled fullscreen from the menu, apply immediately
                if (_settings.StartFullScreen != before)
                {
                    if (_settings.StartFullScreen) EnterFullScreen();
                    else ExitFullScreen();
                }
            }
        }
        /// <summary>
        /// Resets a tile's playing badge, progress bar and colouring to idle.
        /// </summary>
        void ClearPlayingVisualsForMeta(TileMeta meta)
        {
            if (meta == null) return;

            // PlayingBadge is used without a null check. Any exception is swallowed, and in that
            // case the progress and normal-visual steps are skipped.
            try
            {
                meta.PlayingBadge.Visibility = Visibility.Collapsed;
                if (meta.ProgressFill != null)
                    meta.ProgressFill.Width = 0;

                ApplyTileNormalVisual(meta);
            }
            catch { }
        }

        private void NewLayout_Click(object sender, RoutedEventArgs e)
        {
            // As on Open, a cancelled or failed save keeps the current show.
            if (!PromptSaveIfDirty())
                return;

            // Playback is stopped before the model is replaced, so no clip from the old show keeps
            // playing.
            StopPlayback(true);

            BeginLayoutBoundary("New Layout");

            // Clearing the file path makes the next Save go through Save As.
            _layout = LayoutModel.CreateDefault();
            _layoutFilePath = null;
            // The F-key map goes with the old show's clips.
            _hotkeyMap.Clear();

            BuildTabsUiFromLayout();

            // The library tab is filled from disk only when the audio root is set and still
            // exists.
            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                PopulateLibraryTabFromRoot(_audioRootPath);

            UpdateShowTitle();
            _uiTimer.Start();
        }

        private void OpenLayout_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Open Show",
                Filter =
                    "BelteLin Show (*.cpt)|*.cpt|" +
                    "Legacy Broadcast Playout Layout (*.bplayout.json)|*.bplayout.json|" +
                    "JSON (*.json)|*.json|" +
                    "All Files (*.*)|*.*",

                InitialDirectory = GetDefaultShowsFolder(),
                Multiselect = false,
                CheckFileExists = true
            };

            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                // Loading can return without loading anything, for example when a load is already
                // running or the save prompt is cancelled.
                LoadLayoutFromFile(dlg.FileName);
                UpdateShowTitle();
                AddRecentShow(dlg.FileName);
            }
            catch (Exception ex)
            {
                // Unlike the save paths, which show only ex.Message, this shows the full exception
                // text including the stack trace.
                MessageBox.Show(this, "Failed to open show:\n\n" + ex.ToString(),
                    "BelteLin", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads a show file into _layout and rebuilds the UI. Exceptions from the synchronous part
        /// reach the caller; any from the deferred callback do not.
        /// </summary>
        private void LoadLayoutFromFileInternal(string filePath)
        {
            // The flag stays set until the deferred callback below finishes, so selection events
            // raised during the rebuild are ignored.
            _isLoadingLayout = true;
            try
            {
                var json = File.ReadAllText(filePath);
                // A file whose JSON is the literal null deserializes to null and is turned into an
                // exception here.
                var model = JsonSerializer.Deserialize<LayoutModel>(json, LayoutJson.Options)
                            ?? throw new Exception("Layout file was empty.");

                _layout = model;
                // The comparer is fixed before session counts are restored from the model, so
                // lookups ignore case.
                EnsureSessionPlayCountsComparer();


                _layoutFilePath = filePath;

                // Important: clear runtime hotkey map so we can rebuild it from the loaded profile
                _hotkeyMap.Clear();

                // The steps run in order: the legacy upgrade first, then duplicate-ID cleanup,
                // then session-count restore, so each works on the already-upgraded model.
                UpgradeLegacyLayoutIfNeeded();
                CleanupDuplicateClipIds();
                // Restore number-key session counts from layout
                RestoreSessionCountsFromLayout();

                // Normalize paths against CURRENT runtime root
                var pathsChanged = false;
                // Each clip path is rewritten to canonical relative form, and any change is noted
                // so the file can be re-saved later.
                foreach (var tab in _layout.Tabs)
                {
                    if (tab?.Clips == null) continue;
                    foreach (var clip in tab.Clips)
                    {
                        var canon = CanonRel(clip.Path);
                        if (clip.Path != canon)
                        {
                            clip.Path = canon;
                            pathsChanged = true;
                        }
                    }
                }

                // Ensure IDs exist (if any was missing; normally not needed after upgrade)
                var idsChanged = EnsureClipIdsForProfile();
                NormalizeTabModesAfterLoad();

                // A root path stored in the show overrides the settings root only when it is
                // non-blank; otherwise the current root stays.
                if (!string.IsNullOrWhiteSpace(_layout.AudioRootPath))
                {
                    _audioRootPath = _layout.AudioRootPath;
                    _settings.AudioRootPath = _audioRootPath;
                }

                // The runtime tab lookup is emptied first, so tabs from the previous show do not
                // survive the rebuild.
                _tabs.Clear();
                BuildTabsUiFromLayout();
                ApplyTransportVisibility(_layout.ShowTransport);

                if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                    PopulateLibraryTabFromRoot(_audioRootPath);

                SelectTabByName(_layout.SelectedTabName);

                // The rest runs at Loaded priority, after the newly built tabs have been
                // processed, so tile loading sees a laid-out UI.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // fully loaded
                        ResetAllTabsUiAndLoadFirstBatch();
                        RefreshUpNextUI();
                        UpdateTransportButtons();

                        _settings.LastLayoutPath = filePath;
                        SettingsStore.Save(_settings);
                        AddRecentShow(filePath);

                        // When paths or IDs were changed during the load, the show is re-saved so
                        // the file matches the model; otherwise it is simply marked clean.
                        if (pathsChanged || idsChanged)
                            SaveLayoutSilentlyIfPossible();
                        else
                            MarkLayoutClean();

                        UpdateShowTitle();
                    }
                    finally
                    {
                        _isLoadingLayout = false;
                    }
                }), DispatcherPriority.Loaded);
            }
            catch
            {
                // Resets the flag before rethrowing, because the deferred callback that would
                // normally clear it was never queued.
                _isLoadingLayout = false;
                throw;
            }

        }
        /// <summary>
        /// Makes sure SessionPlayCounts uses a case-insensitive comparer, creating an empty one
        /// when it is missing.
        /// </summary>
        private void EnsureSessionPlayCountsComparer()
        {
            if (_layout == null) return;

            if (_layout.SessionPlayCounts == null)
            {
                _layout.SessionPlayCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                return;
            }

            // If this dictionary was deserialized with an ordinal comparer, rebuild it.
            if (!Equals(_layout.SessionPlayCounts.Comparer, StringComparer.OrdinalIgnoreCase))
            {
                // Copying into a new dictionary with OrdinalIgnoreCase merges keys that differ
                // only in case. The value enumerated last wins, so "A"=1 then "a"=2 leaves one
                // entry with value 2.
                var rebuilt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _layout.SessionPlayCounts)
                    rebuilt[kv.Key] = kv.Value;
                _layout.SessionPlayCounts = rebuilt;
            }
        }
        /// <summary>
        /// Yields every descendant of type T, depth first, lazily. Matches nested inside other
        /// matches are yielded as well.
        /// </summary>
        static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) yield return t;

                foreach (var c in FindVisualChildren<T>(child))
                    yield return c;
            }
        }

        private void LoadLayoutFromFile(string filePath)
        {
            // A second load request that arrives while one is still running is ignored.
            if (_isLoadingLayout)
                return;

            // If the user cancels the save prompt, or the save fails, the current show stays
            // loaded.
            if (!PromptSaveIfDirty())
                return;

            LoadLayoutFromFileInternal(filePath);
        }

        /// <summary>
        /// Saves to the current file. With no file yet, it hands over to Save As.
        /// </summary>
        private void SaveLayout_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_layoutFilePath))
            {
                // No known file yet -> Save As
                SaveLayoutAs_Click(sender, e);
                return;
            }

            // The demo check runs before SyncLayoutFromUi, so a blocked save leaves the model
            // untouched.
            if (!IsDemoShowWriteAllowed(_layoutFilePath))
            {
                ShowDemoShowLimitMessage();
                return;
            }

            try
            {
                // The UI state is pulled into _layout first, because WriteLayoutFile serializes
                // only the model.
                SyncLayoutFromUi();
                WriteLayoutFile(_layoutFilePath);
                AddRecentShow(_layoutFilePath);

                _settings.LastLayoutPath = _layoutFilePath ?? "";
                SettingsStore.Save(_settings);
                UpdateShowTitle();
                MarkLayoutClean();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to save show:\n\n" + ex.Message,
                    "BelteLin", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Picks a new .cpt file and writes the show there. An unlicensed copy that already has a
        /// registered demo show is stopped first.
        /// </summary>
        private void SaveLayoutAs_Click(object sender, RoutedEventArgs e)
        {
            if (!_license.IsLicensed && !string.IsNullOrWhiteSpace(GetRegisteredDemoShowPath()))
            {
                ShowDemoShowLimitMessage();
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Save Show As",
                Filter = "BelteLin Show (*.cpt)|*.cpt|All Files (*.*)|*.*",
                DefaultExt = LayoutExtCpt,
                AddExtension = true,
                InitialDirectory = GetDefaultShowsFolder(),
                FileName = string.IsNullOrWhiteSpace(_layoutFilePath)
                    ? "Untitled.cpt"
                    : (GetShowBaseName(_layoutFilePath) + LayoutExtCpt)
            };

            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                SyncLayoutFromUi();
                // The path is fixed up before writing, and _layoutFilePath then points at the new
                // file for later saves.
                _layoutFilePath = EnsureCptExtension(dlg.FileName);
                WriteLayoutFile(_layoutFilePath);

                _settings.LastLayoutPath = _layoutFilePath ?? "";
                SettingsStore.Save(_settings);
                UpdateShowTitle();
                MarkLayoutClean();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to save show:\n\n" + ex.Message,
                    "BelteLin", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



        /// <summary>
        /// Saves the show for a save-before-switch prompt. It returns true only when a file was
        /// written. A cancelled dialog, a demo block or an error returns false, and errors are
        /// shown to the user.
        /// </summary>
        private bool SaveIfPossibleForPrompt()
        {
            try
            {
                // If the current show has never been saved, prompt Save As
                if (string.IsNullOrWhiteSpace(_layoutFilePath))
                {
                    if (!_license.IsLicensed && !string.IsNullOrWhiteSpace(GetRegisteredDemoShowPath()))
                    {
                        ShowDemoShowLimitMessage();
                        return false;
                    }

                    var dlg = new SaveFileDialog
                    {
                        Title = "Save Show As",
                        Filter = "BelteLin Show (*.cpt)|*.cpt|All Files (*.*)|*.*",
                        DefaultExt = LayoutExtCpt,
                        AddExtension = true,
                        InitialDirectory = GetDefaultShowsFolder(),
                        FileName = string.IsNullOrWhiteSpace(_layoutFilePath)
                            ? "Untitled.cpt"
                            : (GetShowBaseName(_layoutFilePath) + LayoutExtCpt)
                    };

                    if (dlg.ShowDialog(this) != true)
                        return false;

                    SyncLayoutFromUi();
                    _layoutFilePath = EnsureCptExtension(dlg.FileName);
                    WriteLayoutFile(_layoutFilePath);

                    _settings.LastLayoutPath = _layoutFilePath ?? "";
                    SettingsStore.Save(_settings);
                    AddRecentShow(_layoutFilePath);
                    UpdateShowTitle();
                    MarkLayoutClean();
                    return true;
                }

                // The path is already known here, so only the demo write check remains before a
                // silent save.
                if (!IsDemoShowWriteAllowed(_layoutFilePath))
                {
                    ShowDemoShowLimitMessage();
                    return false;
                }

                // Existing file -> save silently, then allow switching
                SyncLayoutFromUi();
                WriteLayoutFile(_layoutFilePath);
                AddRecentShow(_layoutFilePath);

                _settings.LastLayoutPath = _layoutFilePath ?? "";
                SettingsStore.Save(_settings);
                UpdateShowTitle();
                MarkLayoutClean();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to save show:\n\n" + ex.Message,
                    "BelteLin", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        /// <summary>
        /// Counts the tabs in the model, not the TabItems, and gives 0 when the layout or its tab
        /// list is null.
        /// </summary>
        int GetUserTabCount()
        {
            return _layout?.Tabs?.Count ?? 0;
        }
        /// <summary>
        /// Serializes _layout to path. The demo check here also protects callers that skip their
        /// own check, by throwing.
        /// </summary>
        void WriteLayoutFile(string path)
        {
            if (!IsDemoShowWriteAllowed(path))
                throw new InvalidOperationException("BelteLin Demo Mode allows one saved Show. This Show is read-only until BelteLin is activated.");

            _layout.AudioRootPath = _audioRootPath ?? "";

            // capture current selected tab name (for next load)
            _layout.SelectedTabName = GetSelectedTabName() ?? "";

            _layout.ShowTransport = (MenuShowTransport?.IsChecked == true);

            // persist number-key session counts into the show file
            PersistSessionCountsIntoLayout();

            var json = JsonSerializer.Serialize(_layout, LayoutJson.Options);
            // WriteAllText replaces the whole file. Demo registration happens only after the write
            // has succeeded.
            File.WriteAllText(path, json);
            RegisterDemoShowIfNeeded(path);
        }
        /// <summary>
        /// Builds the right-click menu for a tab header. The library tab gets only Rename and
        /// Delete, both disabled.
        /// </summary>
        ContextMenu BuildTabHeaderContextMenu(string tabName)
        {
            var ctx = new ContextMenu();

            // Apply your tile menu style if possible
            ctx.Style = TryFindResource("TileContextMenuStyle") as Style;

            // Optional typed item styles if you defined them
            var itemStyle = TryFindResource("TileContextMenuItemStyle") as Style;
            if (itemStyle != null)
                ctx.Resources[typeof(MenuItem)] = itemStyle;

            var sepStyle = TryFindResource("TileContextMenuSeparatorStyle") as Style;
            if (sepStyle != null)
                ctx.Resources[typeof(Separator)] = sepStyle;

            bool isLibrary = string.Equals(tabName, LibraryTabName, StringComparison.OrdinalIgnoreCase);

            if (!isLibrary)
            {
                var tabLayout = _layout.Tabs.FirstOrDefault(t =>
                    string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));

                // Loop applies only to playlist tabs that are not SFX tabs. If no model tab has
                // this name, every item starts unchecked.
                var miLoop = new MenuItem
                {
                    Header = "Loop Playlist",
                    IsCheckable = true,
                    IsChecked = tabLayout?.Loop ?? false,
                    IsEnabled = tabLayout?.IsPlaylist == true && tabLayout?.IsSfxTab != true
                };

                // Playlist Mode is disabled on SFX tabs. For an unknown tab, null compared with
                // true stays enabled.
                var miPlaylistMode = new MenuItem
                {
                    Header = "Playlist Mode",
                    IsCheckable = true,
                    IsChecked = tabLayout?.IsPlaylist ?? false,
                    IsEnabled = tabLayout?.IsSfxTab != true
                };

                var miSfxTab = new MenuItem
                {
                    Header = "SFX Tab",
                    IsCheckable = true,
                    IsChecked = tabLayout?.IsSfxTab ?? false
                };

                // Apply immediately; don’t wait for Save / layout sync. The handlers keep the three
                // items in step with the tab and with a running playlist.
                var modeMenu = new TabModeMenuContext
                {
                    playlistMode = miPlaylistMode,
                    loop = miLoop,
                    sfxTab = miSfxTab,
                    tabMenu = new TabMenuContext { window = this, tabName = tabName }
                };
                miPlaylistMode.Click += modeMenu.OnPlaylistModeClick;
                miLoop.Click += modeMenu.OnLoopClick;
                miSfxTab.Click += modeMenu.OnSfxTabClick;

                ctx.Items.Add(miPlaylistMode);
                ctx.Items.Add(miLoop);
                ctx.Items.Add(miSfxTab);
                ctx.Items.Add(new Separator());
            }
            var miRename = new MenuItem
            {
                Header = "Rename Tab...",
                IsEnabled = !isLibrary
            };
            // The tab name is captured when the menu is built, so a menu built before a rename
            // still targets the old name.
            miRename.Click += (_, __) => RenameTabDialog(tabName);
            ctx.Items.Add(miRename);

            var miDelete = new MenuItem
            {
                Header = "Delete Tab",
                IsEnabled = !isLibrary
            };
            miDelete.Click += (_, __) => DeleteTabDialog(tabName);
            ctx.Items.Add(miDelete);

            return ctx;
        }

        /// <summary>
        /// Adds a new empty user tab after checking the license tab limit, demo mode and the chosen
        /// name.
        /// </summary>
        private void AddTab_Click(object sender, RoutedEventArgs e)
        {
            var license = LicenseManager.Current;
            var currentUserTabs = GetUserTabCount();
            // The limit is compared with the model tab count, so the library tab and the "+" tab
            // are not counted.
            if (currentUserTabs >= license.MaxTabs)
            {
                MessageBox.Show(
                    this,
                    license.IsLicensed
                        ? $"Your license allows up to {license.MaxTabs} tabs."
                        : $"Demo mode allows only {license.MaxTabs} tabs.\n\nActivate BelteLin to unlock more.",
                    "BelteLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // In demo mode, don't allow CREATING tabs (adding new tabs)
            if (!_license.IsLicensed)
            {
                MessageBox.Show(this,
                    "BelteLin is UNLICENSED.\n\nTab creation is disabled in demo mode.",
                    "BelteLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            string name = TextPromptWindow.Prompt(
                this,
                "Add Tab",
                "Tab name:",
                "New Tab");

            if (string.IsNullOrWhiteSpace(name))
                return;

            // The name is trimmed, so "  Music " is checked and stored as "Music".
            name = name.Trim();

            if (string.Equals(name, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "\"All Clips\" is reserved.", "BelteLin", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Prevent duplicate tab names
            if (_tabs.ContainsKey(name))
            {
                MessageBox.Show(this, "A tab with that name already exists.", "BelteLin", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _layout.Tabs.Add(new TabLayout
            {
                Name = name,
                Clips = new List<ClipItem>()   // empty tab, you can drag in later
            });
            // The tab is added to the model and marked dirty before the UI is rebuilt, because
            // BuildTabsUiFromLayout creates tabs from _layout.
            MarkLayoutDirty();
            BuildTabsUiFromLayout();

            // Refresh library view immediately
            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                PopulateLibraryTabFromRoot(_audioRootPath);

            // Select the new tab
            SelectTabByName(name);
        }
    }
}
