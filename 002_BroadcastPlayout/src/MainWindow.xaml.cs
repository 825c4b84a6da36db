using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace BroadcastPlayout
{
    public partial class MainWindow : Window
    {
        // ---- Device / Playback ----
        private readonly MMDeviceEnumerator _enumerator = new MMDeviceEnumerator();
        private MMDevice? _selectedDevice;
        private IWavePlayer? _output;
        private AudioFileReader? _reader;

        // ---- Settings ----
        private AppSettings _settings = new AppSettings();

        // Set while a fade-out is in progress
        private bool _isFadingOut = false;
        private const int FadeOutMs = 200;
        private const int FadeSteps = 10;

        // Original TopStatusBar background (so flashing is temporary)
        private Brush? _topStatusNormalBg;

        // Timer used for the last 10 seconds flashing effect
        private DispatcherTimer? _flashTimer;
        private bool _flashOn;
        private bool _isFlashing;

        // Simple peak counters for a basic VU meter
        private volatile float _vuLeftPeak;
        private volatile float _vuRightPeak;

        // Smoothed animation state (0..1)
        private float _vuLeftDisplayed;
        private float _vuRightDisplayed;

        // Peak-hold + hold timing (based on displayed/animated value)
        private float _vuLeftPeakHold;
        private float _vuRightPeakHold;
        private DateTime _vuLeftHoldUntilUtc = DateTime.MinValue;
        private DateTime _vuRightHoldUntilUtc = DateTime.MinValue;

        private const int PeakHoldMs = 500;

        // Fall speed per UI tick (50ms). Example: 0.03 = ~0.6s from 100% to 0%
        private const float PeakHoldFall = 0.03f;

        // A typical broadcast-ish scale: -60 dB (bottom) to 0 dB (top)
        private const float VuFloorDb = -60f;
        private const float VuRefDb = -20f;

        // ---- Audio formats ----
        private static readonly string[] AudioExtensions = { ".wav", ".mp3" };

        // ---- Prepared-clips library tab ----
        private const string LibraryTabName = "All Clips";

        // ---- File / playback state ----
        private MeteringSampleProvider? _meter;
        private string? _audioRootPath;
        private string? _currentlyPlayingPath;

        // ---- Clip clipboard ----
        private string? _clipClipboardPath;
        private string? _clipClipboardSourceTab;
        private bool _clipClipboardIsCut;

        // ---- Tile highlight ----
        private Button? _currentPlayingButton;
        private TileMeta? _currentPlayingMeta;
        private Brush? _previousCardBackground;
        private Brush? _previousCardBorderBrush;

        // Tile colors
        private static readonly Brush TileBg = new SolidColorBrush(Color.FromRgb(26, 32, 48));
        private static readonly Brush TileBgHover = new SolidColorBrush(Color.FromRgb(34, 42, 62));
        private static readonly Brush TileBorder = new SolidColorBrush(Color.FromRgb(44, 51, 68));
        private static readonly Brush TileBorderHover = new SolidColorBrush(Color.FromRgb(90, 110, 150));

        private static readonly Brush TilePlayingBg = new SolidColorBrush(Color.FromRgb(30, 70, 45));
        private static readonly Brush TilePlayingBorder = new SolidColorBrush(Color.FromRgb(60, 190, 120));

        private static readonly Brush BadgeBg = new SolidColorBrush(Color.FromRgb(20, 24, 36));
        private static readonly Brush BadgeBorder = new SolidColorBrush(Color.FromRgb(44, 51, 68));

        private static readonly Brush PlayingBadgeBg = new SolidColorBrush(Color.FromRgb(20, 40, 28));
        private static readonly Brush PlayingBadgeBorder = new SolidColorBrush(Color.FromRgb(60, 190, 120));

        private static readonly Brush ProgressTrackBg = new SolidColorBrush(Color.FromRgb(20, 24, 36));
        private static readonly Brush ProgressTrackBorder = new SolidColorBrush(Color.FromRgb(44, 51, 68));
        private static readonly Brush ProgressFillBg = new SolidColorBrush(Color.FromRgb(60, 190, 120));

        // Remaining time colors
        private static readonly Brush RemainingNeutral = new SolidColorBrush(Color.FromRgb(48, 56, 72));
        private static readonly Brush RemainingPlaying = new SolidColorBrush(Color.FromRgb(35, 140, 70));
        private static readonly Brush RemainingWarning = new SolidColorBrush(Color.FromRgb(200, 50, 50));

        // ---- Tab runtime state ----
        private sealed class TabRuntime
        {
            public string Name { get; }
            public bool IsLibrary { get; }
            public TabItem TabItem { get; }
            public WrapPanel Panel { get; }

            public TabRuntime(string name, bool isLibrary, TabItem tabItem, WrapPanel panel)
            {
                Name = name;
                IsLibrary = isLibrary;
                TabItem = tabItem;
                Panel = panel;
            }
        }

        private sealed class TileMeta
        {
            public string FilePath { get; }
            public string SourceTabName { get; }

            public Border Card { get; }
            public Border PlayingBadge { get; }
            public Border ProgressTrack { get; }
            public Border ProgressFill { get; }

            public TileMeta(
                string filePath,
                string sourceTabName,
                Border card,
                Border playingBadge,
                Border progressTrack,
                Border progressFill)
            {
                FilePath = filePath;
                SourceTabName = sourceTabName;
                Card = card;
                PlayingBadge = playingBadge;
                ProgressTrack = progressTrack;
                ProgressFill = progressFill;
            }
        }

        private readonly Dictionary<string, TabRuntime> _tabs =
            new Dictionary<string, TabRuntime>(StringComparer.OrdinalIgnoreCase);

        // ---- Layout model (saved to .bplayout.json) ----
        private sealed class LayoutModel
        {
            [JsonPropertyName("audioRoot")]
            public string AudioRootPath { get; set; } = "";

            [JsonPropertyName("selectedTab")]
            public string SelectedTabName { get; set; } = "";

            [JsonPropertyName("tabs")]
            public List<TabLayout> Tabs { get; set; } = new List<TabLayout>();

            public static LayoutModel CreateDefault()
            {
                return new LayoutModel
                {
                    Tabs = new List<TabLayout>
        {
            new TabLayout { Name = "Bumps", Items = new List<string>() },
            new TabLayout { Name = "Open", Items = new List<string>() },
            new TabLayout { Name = "Promos", Items = new List<string>() }
        },
                    SelectedTabName = LibraryTabName
                };
            }
        }

        private sealed class TabLayout
        {
            [JsonPropertyName("name")]
            public string Name { get; set; } = "";

            [JsonPropertyName("items")]
            public List<string> Items { get; set; } = new List<string>();
        }

        private static class LayoutJson
        {
            public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
            {
                WriteIndented = true
            };
        }

        private LayoutModel _layout = LayoutModel.CreateDefault();
        private string? _layoutFilePath;

        // ---- Bottom remaining display + countdown ----
        private readonly DispatcherTimer _uiTimer = new DispatcherTimer();
        private DateTime _playStartUtc;
        private TimeSpan _playTotal;

        // ---- +Tab UI ----
        private TabItem? _plusTabItem;
        private TabItem? _lastNormalTabItem;

        public MainWindow()
        {
            InitializeComponent();

            // The first call may see zero widths before layout; the second runs at Loaded priority
            // once ActualWidth is set.
            Loaded += (_, _) =>
            {
                UpdateVuReferenceMarkers();

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateVuReferenceMarkers();
                }), DispatcherPriority.Loaded);
            };

            SizeChanged += (_, _) =>
            {
                UpdateVuReferenceMarkers();
            };

            TabsControl.SelectionChanged += TabsControl_SelectionChanged;

            _uiTimer.Interval = TimeSpan.FromMilliseconds(50);
            _uiTimer.Tick += UiTimer_Tick;

            _settings = SettingsStore.Load();
            _audioRootPath = _settings.AudioRootPath;

            // Try to open last layout if available; otherwise create default.
            if (!string.IsNullOrWhiteSpace(_settings.LastLayoutPath)
                && File.Exists(_settings.LastLayoutPath))
            {
                try
                {
                    LoadLayoutFromFile(_settings.LastLayoutPath);
                    // LoadLayoutFromFile already builds tabs and scans the root, so the default
                    // setup below is skipped; any failure falls through to the default layout.
                    return;
                }
                catch
                {
                    // fall back to default below
                }
            }

            // Reached with the default layout, or after a failed load; the root from settings is
            // still used for the library.
            BuildTabsUiFromLayout();

            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
            {
                PopulateLibraryTabFromRoot(_audioRootPath);
            }

            NowPlayingText.Text = "Now Playing: (none)";
            RemainingText.Text = "Remaining: --:--";
            SetRemainingBlockNeutral();
        }

        private void VuHost_Loaded(object sender, RoutedEventArgs e)
        {
            // Start with the meters fully covered
            if (VuLeftHost != null && VuLeftCover != null)
                VuLeftCover.Width = VuLeftHost.ActualWidth;

            if (VuRightHost != null && VuRightCover != null)
                VuRightCover.Width = VuRightHost.ActualWidth;
        }

        private void UpdateVuReferenceMarkers()
        {
            if (VuLeftHost == null || VuRightHost == null)
                return;

            // Clamp 0..1 using your existing helper
            var refNorm = DbToNorm(VuRefDb, VuFloorDb);

            // === Reference markers (vertical lines) ===
            if (VuLeftRefLine != null)
            {
                var barW = VuLeftHost.ActualWidth;

                // Position the line within the overlay canvas
                var x = (barW - VuLeftRefLine.Width) * refNorm;
                SetLineX(VuLeftRefLine, x);
            }

            if (VuRightRefLine != null)
            {
                var barW = VuRightHost.ActualWidth;
                var x = (barW - VuRightRefLine.Width) * refNorm;
                SetLineX(VuRightRefLine, x);
            }
        }

        private void TabsControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TabsControl.SelectedItem is not TabItem ti)
                return;

            // The "+" tab is recognised by this tag; selecting it reverts the selection first so
            // the prompt does not leave "+" as the current tab.
            if (ti.Tag is string tag && tag == "__PLUS__")
            {
                // revert visually to last real tab (or Library)
                if (_lastNormalTabItem != null && _lastNormalTabItem != _plusTabItem)
                    TabsControl.SelectedItem = _lastNormalTabItem;
                else
                    SelectTabByName(LibraryTabName);

                // now actually create the tab
                AddTab_Click(this, new RoutedEventArgs());
                return;
            }

            // Remembers the last real tab as the revert target for the "+" tab.
            if (ti != _plusTabItem)
                _lastNormalTabItem = ti;
        }

        private void AddPlusTabUi()
        {
            _plusTabItem = new TabItem
            {
                Header = "+",
                ToolTip = "Add Tab",
                Tag = "__PLUS__"
            };

            _plusTabItem.Content = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(20, 24, 36)),
                Padding = new Thickness(8)
            };

            // Added last so "+" is always the rightmost tab.
            TabsControl.Items.Add(_plusTabItem);
        }

        // ---- Layout menu handlers ----
        private void NewLayout_Click(object sender, RoutedEventArgs e)
        {
            StopPlayback();

            _layout = LayoutModel.CreateDefault();
            _layoutFilePath = null;

            // Keep current audio root
            BuildTabsUiFromLayout();

            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                PopulateLibraryTabFromRoot(_audioRootPath);
        }

        private void OpenLayout_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Open Layout",
                Filter = "Broadcast Playout Layout (*.bplayout.json)|*.bplayout.json|JSON (*.json)|*.json|All Files (*.*)|*.*"
            };

            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                var json = File.ReadAllText(dlg.FileName);
                var layout = JsonSerializer.Deserialize<LayoutModel>(json, LayoutJson.Options)
                             ?? throw new Exception("Layout file was empty.");

                _layout = layout;
                _layoutFilePath = dlg.FileName;

                // An empty audioRoot in the file keeps the current root rather than clearing it.
                if (!string.IsNullOrWhiteSpace(_layout.AudioRootPath))
                {
                    _audioRootPath = _layout.AudioRootPath;
                    _settings.AudioRootPath = _audioRootPath;
                    SettingsStore.Save(_settings);
                }

                // Rebuilding clears every tab panel, so the library has to be rescanned
                // afterwards.
                BuildTabsUiFromLayout();

                if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                    PopulateLibraryTabFromRoot(_audioRootPath);

                // Applied again after the rescan because the rebuild already selected the tab
                // before the library was filled.
                SelectTabByName(_layout.SelectedTabName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Failed to open layout:\n\n" + ex.Message,
                    "Broadcast Playout",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void LoadLayoutFromFile(string filePath)
        {
            var json = File.ReadAllText(filePath);
            var layout = JsonSerializer.Deserialize<LayoutModel>(json, LayoutJson.Options)
                         ?? throw new Exception("Layout file was empty.");

            _layout = layout;
            _layoutFilePath = filePath;

            if (!string.IsNullOrWhiteSpace(_layout.AudioRootPath))
            {
                _audioRootPath = _layout.AudioRootPath;
                // Settings are written once at the end, after the file loaded and parsed, so a bad
                // file leaves LastLayoutPath unchanged.
                _settings.AudioRootPath = _audioRootPath;
                // saved below together with LastLayoutPath
            }

            BuildTabsUiFromLayout();

            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                PopulateLibraryTabFromRoot(_audioRootPath);

            SelectTabByName(_layout.SelectedTabName);

            _settings.LastLayoutPath = filePath;
            SettingsStore.Save(_settings);
        }

        private void SaveLayout_Click(object sender, RoutedEventArgs e)
        {
            // If no current file, act like Save As
            if (string.IsNullOrWhiteSpace(_layoutFilePath))
            {
                SaveLayoutAs_Click(sender, e);
                return;
            }

            try
            {
                SyncLayoutFromUi();
                WriteLayoutFile(_layoutFilePath);

                // Storing the path makes the next start reopen this layout.
                _settings.LastLayoutPath = _layoutFilePath ?? "";
                SettingsStore.Save(_settings);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Failed to save layout:\n\n" + ex.Message,
                    "Broadcast Playout",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void SaveLayoutAs_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Title = "Save Layout As",
                Filter = "Broadcast Playout Layout (*.bplayout.json)|*.bplayout.json|JSON (*.json)|*.json|All Files (*.*)|*.*",
                FileName = "layout.bplayout.json"
            };

            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                SyncLayoutFromUi();
                // The path is set before writing, so later plain Saves go to this file even if
                // this write throws.
                _layoutFilePath = dlg.FileName;
                WriteLayoutFile(_layoutFilePath);

                _settings.LastLayoutPath = _layoutFilePath ?? "";
                SettingsStore.Save(_settings);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Failed to save layout:\n\n" + ex.Message,
                    "Broadcast Playout",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Tab items are edited in _layout directly, so only the root and selected tab need copying
        /// in before serialising.
        /// </summary>
        private void WriteLayoutFile(string path)
        {
            // Keep layout model normalized before serializing
            _layout.AudioRootPath = _audioRootPath ?? "";
            _layout.SelectedTabName = GetSelectedTabName() ?? "";

            var json = JsonSerializer.Serialize(_layout, LayoutJson.Options);
            File.WriteAllText(path, json);
        }

        // ---- Tab context menu / tab management ----
        private System.Windows.Controls.ContextMenu BuildTabHeaderContextMenu(string tabName)
        {
            var cm = new ContextMenu();

            var rename = new MenuItem { Header = "Rename Tab..." };
            var del = new MenuItem { Header = "Delete Tab" };

            // The library tab is matched by name, case-insensitively, so the reserved name can
            // never be renamed or deleted.
            bool isLibrary = string.Equals(tabName, LibraryTabName, StringComparison.OrdinalIgnoreCase);

            // Disable destructive actions for the library tab
            rename.IsEnabled = !isLibrary;
            del.IsEnabled = !isLibrary;

            rename.Click += (_, _) =>
            {
                // Selects the right-clicked tab first because the rename and delete handlers act
                // on the selected tab.
                SelectTabByName(tabName); // safety
                RenameTab_Click(this, new RoutedEventArgs());
            };

            del.Click += (_, _) =>
            {
                SelectTabByName(tabName); // safety
                DeleteTab_Click(this, new RoutedEventArgs());
            };

            cm.Items.Add(rename);
            cm.Items.Add(del);
            return cm;
        }

        private void AddTab_Click(object sender, RoutedEventArgs e)
        {
            // A cancelled prompt returns null and blank names are ignored; names are trimmed
            // before the duplicate check.
            var name = TextPromptWindow.Prompt(this, "Add Tab", "Tab name:", "New Tab");
            if (string.IsNullOrWhiteSpace(name))
                return;

            name = name.Trim();

            if (string.Equals(name, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this,
                    "\"" + LibraryTabName + "\" is reserved.",
                    "Broadcast Playout",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // _tabs compares names case-insensitively, so "promos" is rejected when "Promos"
            // exists.
            if (_tabs.ContainsKey(name))
            {
                MessageBox.Show(this,
                    "A tab with that name already exists.",
                    "Broadcast Playout",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Tabs are only changed in the model; the UI is rebuilt from it each time.
            _layout.Tabs.Add(new TabLayout { Name = name, Items = new List<string>() });
            BuildTabsUiFromLayout();

            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                PopulateLibraryTabFromRoot(_audioRootPath);

            SelectTabByName(name);
        }

        private void RenameTab_Click(object sender, RoutedEventArgs e)
        {
            var current = GetSelectedTabName();

            if (string.IsNullOrWhiteSpace(current) ||
                string.Equals(current, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this,
                    "Select a playlist tab to rename (not the library tab).",
                    "Broadcast Playout",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var newName = TextPromptWindow.Prompt(this, "Rename Tab", "New tab name:", current);
            if (string.IsNullOrWhiteSpace(newName))
                return;

            newName = newName.Trim();

            if (string.Equals(newName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this,
                    "\"" + LibraryTabName + "\" is reserved.",
                    "Broadcast Playout",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (_tabs.ContainsKey(newName))
            {
                MessageBox.Show(this,
                    "A tab with that name already exists.",
                    "Broadcast Playout",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Returns quietly if the UI tab has no model entry; nothing is renamed then.
            var tabLayout = _layout.Tabs.FirstOrDefault(t => string.Equals(t.Name, current, StringComparison.OrdinalIgnoreCase));
            if (tabLayout == null)
                return;

            tabLayout.Name = newName;
            BuildTabsUiFromLayout();

            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                PopulateLibraryTabFromRoot(_audioRootPath);

            SelectTabByName(newName);
        }

        private void DeleteTab_Click(object sender, RoutedEventArgs e)
        {
            var current = GetSelectedTabName();

            if (string.IsNullOrWhiteSpace(current) ||
                string.Equals(current, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this,
                    "Select a playlist tab to delete (not the library tab).",
                    "Broadcast Playout",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(this,
                "Delete tab \"" + current + "\"?",
                "Broadcast Playout",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            // Removes every model entry matching the name ignoring case; the clips stay on disk.
            _layout.Tabs.RemoveAll(t => string.Equals(t.Name, current, StringComparison.OrdinalIgnoreCase));

            BuildTabsUiFromLayout();

            if (!string.IsNullOrWhiteSpace(_audioRootPath) && Directory.Exists(_audioRootPath))
                PopulateLibraryTabFromRoot(_audioRootPath);

            SelectTabByName(LibraryTabName);
        }

        private void SetAudioRoot_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AudioSettingsWindow(_audioRootPath)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var ok = dlg.ShowDialog();
            if (ok == true && !string.IsNullOrWhiteSpace(dlg.SelectedRootPath))
            {
                _audioRootPath = dlg.SelectedRootPath;
                _settings.AudioRootPath = _audioRootPath;
                SettingsStore.Save(_settings);

                // Kept in the layout too so saving writes the new root.
                _layout.AudioRootPath = _audioRootPath ?? "";

                // Re-scan library, then refresh playlist tabs from their stored relative paths
                PopulateLibraryTabFromRoot(_audioRootPath);
                // Playlist items are stored relative to the root, so they are resolved again
                // against the new root and missing files drop out of view.
                RefreshAllPlaylistTabs();
            }
        }

        private void Rescan_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_audioRootPath) || !Directory.Exists(_audioRootPath))
            {
                MessageBox.Show("No Audio Root set. Use File > Set Audio Root...",
                    "Broadcast Playout",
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
            var ok = win.ShowDialog();
            if (ok == true)
            {
                // The new device id only applies from the next clip started; the current output
                // keeps its device.
                _settings.AudioDeviceId = string.IsNullOrWhiteSpace(win.SelectedDeviceId) ? "" : win.SelectedDeviceId;
                SettingsStore.Save(_settings);
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            var win = new AboutWindow
            {
                Owner = this
            };
            win.ShowDialog();
        }

        private void MenuExit_Click(object sender, RoutedEventArgs e) => Close();

        // ---- Tabs UI ----
        private void BuildTabsUiFromLayout()
        {
            // Everything is rebuilt from _layout; tile highlights and context menus on old tiles
            // are discarded with them.
            _tabs.Clear();
            TabsControl.Items.Clear();

            // Library tab always comes first
            AddTabUi(LibraryTabName, isLibrary: true);

            foreach (var tab in _layout.Tabs)
            {
                // Blank names and any tab using the reserved library name are skipped so there is
                // only one library tab.
                if (string.IsNullOrWhiteSpace(tab.Name))
                    continue;

                if (string.Equals(tab.Name, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                    continue;

                AddTabUi(tab.Name.Trim(), isLibrary: false);
            }

            // Selection runs before the "+" tab is added, so it cannot pick "+".
            SelectTabByName(!string.IsNullOrWhiteSpace(_layout.SelectedTabName) ? _layout.SelectedTabName : LibraryTabName);
            RefreshAllPlaylistTabs();
            AddPlusTabUi();
        }

        private void AddTabUi(string tabName, bool isLibrary)
        {
            var tabItem = new TabItem { Header = tabName };
            tabItem.ContextMenu = BuildTabHeaderContextMenu(tabName);

            var panel = new WrapPanel { Margin = new Thickness(6) };

            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = panel,
                Background = new SolidColorBrush(Color.FromRgb(20, 24, 36))
            };

            tabItem.Content = scroller;
            TabsControl.Items.Add(tabItem);

            // Keyed by the trimmed name; a later tab with the same name ignoring case replaces the
            // earlier entry here while both TabItems remain.
            _tabs[tabName] = new TabRuntime(tabName, isLibrary, tabItem, panel);
        }

        private void SelectTabByName(string? name)
        {
            // Null or blank selects the library; an unknown name also falls back to it.
            if (string.IsNullOrWhiteSpace(name))
                name = LibraryTabName;

            foreach (var item in TabsControl.Items)
            {
                if (item is TabItem ti && ti.Header is string header &&
                    string.Equals(header, name, StringComparison.OrdinalIgnoreCase))
                {
                    TabsControl.SelectedItem = ti;
                    return;
                }
            }

            // Fall back to the library tab
            foreach (var item in TabsControl.Items)
            {
                if (item is TabItem ti && ti.Header is string header &&
                    string.Equals(header, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                {
                    TabsControl.SelectedItem = ti;
                    return;
                }
            }
        }

        private string? GetSelectedTabName()
        {
            if (TabsControl.SelectedItem is TabItem ti && ti.Header is string header)
                return header;

            return null;
        }

        private void PopulateLibraryTabFromRoot(string? rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
                return;

            if (!_tabs.TryGetValue(LibraryTabName, out var library))
                return;

            // Cleared before the existence check, so a missing root leaves the library empty
            // rather than stale.
            library.Panel.Children.Clear();

            if (!Directory.Exists(rootPath))
                return;

            // All subfolders are scanned; extensions are compared lower-cased, so ".WAV" matches.
            var files = Directory.EnumerateFiles(rootPath, "*.*", SearchOption.AllDirectories)
                .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => Path.GetFileName(f))
                .ToList();

            foreach (var file in files)
            {
                library.Panel.Children.Add(CreateTile(file, LibraryTabName));
            }
        }

        private void RefreshAllPlaylistTabs()
        {
            // A copy is iterated so the loop does not depend on the list staying unchanged.
            foreach (var tab in _layout.Tabs.ToList())
            {
                if (string.IsNullOrWhiteSpace(tab.Name))
                    continue;

                if (string.Equals(tab.Name, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                    continue;

                RefreshPlaylistTab(tab.Name.Trim());
            }
        }

        private void RefreshPlaylistTab(string tabName)
        {
            if (!_tabs.TryGetValue(tabName, out var runtime))
                return;

            if (runtime.IsLibrary)
                return;

            runtime.Panel.Children.Clear();

            var tab = _layout.Tabs.FirstOrDefault(x =>
                string.Equals(x.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null)
                return;

            // Items that cannot be resolved or whose file is missing are hidden but stay in the
            // layout, so they reappear when the file returns.
            foreach (var item in tab.Items.ToList())
            {
                var full = ResolvePath(item);
                if (full != null && File.Exists(full))
                    runtime.Panel.Children.Add(CreateTile(full, tabName));
            }
        }

        private void ForceTileVisualRefresh(System.Windows.Controls.Button btn)
        {
            var meta = btn.Tag as TileMeta;
            if (meta == null)
                return;

            // If this tile is NOT currently playing, restore its normal colors immediately
            if (_currentPlayingButton != btn)
            {
                meta.Card.Background = TileBg;
                meta.Card.BorderBrush = TileBorder;

                // Re-apply hover styling if the mouse is actually over it right now
                if (btn.IsMouseOver)
                {
                    meta.Card.Background = TileBgHover;
                    meta.Card.BorderBrush = TileBorderHover;
                }
            }
        }
        private void StartTopBarFlash()
        {
            // Repeated calls each UI tick during the last ten seconds must not restart the timer
            // or reset the toggle.
            if (_isFlashing) return;
            if (TopStatusBar == null) return;

            _isFlashing = true;
            _flashOn = false;

            // Remember original look (only once)
            if (_topStatusNormalBg == null)
                _topStatusNormalBg = TopStatusBar.Background;

            if (_flashTimer == null)
            {
                _flashTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(250) // flash speed
                };
            }

            // Detaching first keeps the handler attached once when the timer is reused.
            _flashTimer.Tick -= FlashTimer_Tick;
            _flashTimer.Tick += FlashTimer_Tick;
            _flashTimer.Start();
        }

        private void StopTopBarFlash()
        {
            if (!_isFlashing) return;
            if (TopStatusBar == null) return;

            _isFlashing = false;

            if (_flashTimer != null)
                _flashTimer.Stop();

            // Restore normal background
            if (_topStatusNormalBg != null)
                TopStatusBar.Background = _topStatusNormalBg;
        }

        private void FlashTimer_Tick(object? sender, EventArgs e)
        {
            if (TopStatusBar == null) return;

            _flashOn = !_flashOn;

            // Toggle between red (danger) and normal
            if (_flashOn)
            {
                // Use a visible “danger glow” (reddish)
                TopStatusBar.Background = new SolidColorBrush(Color.FromRgb(80, 20, 20));
            }
            else
            {
                if (_topStatusNormalBg != null)
                    TopStatusBar.Background = _topStatusNormalBg;
            }
        }
        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        private static float Clamp(float v, float min, float max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        private static float Abs(float v) => v < 0f ? -v : v;
        private static float Max(float a, float b) => a > b ? a : b;

        /// <summary>
        /// Maps floorDb..0 dB onto 0..1, clamping both ends; for example -30 dB on a -60 floor
        /// gives 0.5.
        /// </summary>
        private static float DbToNorm(float db, float floorDb)
        {
            if (db < floorDb) db = floorDb;
            if (db > 0f) db = 0f;
            return (db - floorDb) / (0f - floorDb);
        }

        private static void SetLineX(Rectangle line, double x)
        {
            Canvas.SetLeft(line, x);
            Canvas.SetTop(line, 0);
        }

        // ---- Clipboard (Copy / Cut / Paste) ----
        private void ClipboardCopy(TileMeta meta)
        {
            _clipClipboardPath = meta.FilePath;
            _clipClipboardSourceTab = meta.SourceTabName;
            _clipClipboardIsCut = false;
        }

        private void ClipboardCut(TileMeta meta)
        {
            _clipClipboardPath = meta.FilePath;
            _clipClipboardSourceTab = meta.SourceTabName;
            _clipClipboardIsCut = true;
        }

        /// <summary>
        /// Only named playlist tabs in the layout accept a paste; the library is filled from disk.
        /// </summary>
        private bool CanPasteTo(string tabName)
        {
            if (string.IsNullOrWhiteSpace(_clipClipboardPath))
                return false;

            if (string.IsNullOrWhiteSpace(tabName))
                return false;

            // No pasting into the library tab (it’s auto-populated)
            if (string.Equals(tabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
                return false;

            // Must be a real playlist tab name
            return _layout.Tabs.Any(t => string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
        }

        private void ClipboardPasteTo(string tabName)
        {
            if (!CanPasteTo(tabName))
                return;

            if (string.IsNullOrWhiteSpace(_clipClipboardPath))
                return;

            // Paste = add clip into target tab
            AddClipToTab(tabName, _clipClipboardPath);

            // Cut = also remove from source tab (but NOT from Library, and only if different tab)
            if (_clipClipboardIsCut &&
                !string.IsNullOrWhiteSpace(_clipClipboardSourceTab) &&
                !string.Equals(_clipClipboardSourceTab, LibraryTabName, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(_clipClipboardSourceTab, tabName, StringComparison.OrdinalIgnoreCase))
            {
                RemoveClipFromTab(_clipClipboardSourceTab, _clipClipboardPath);
            }

            // Clear clipboard after cut-paste
            if (_clipClipboardIsCut)
            {
                _clipClipboardPath = null;
                _clipClipboardSourceTab = null;
                _clipClipboardIsCut = false;
            }
        }

        // ---- Fade-out Stop ----
        private void FadeOutAndStopNow()
        {
            // Guards against a second click on the playing tile starting a parallel fade timer.
            if (_isFadingOut)
                return;

            // If nothing is playing, just stop (safety)
            if (_output == null || _reader == null)
            {
                StopPlayback();
                return;
            }

            _isFadingOut = true;

            // The reader is captured so that if another clip starts during the fade, the timer
            // neither changes its volume nor stops it.
            var fadingReader = _reader;
            var startVol = _reader.Volume;
            // 200 / 10 gives 20 ms per tick; with ten ticks the volume falls by a tenth of its
            // start value each time, silent after about 200 ms.
            var stepMs = Math.Max(1, FadeOutMs / 10);

            int step = 0;
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(stepMs) };

            t.Tick += (_, _) =>
            {
                step++;
                var frac = 1.0f - (step / 10.0f);
                if (frac < 0f) frac = 0f;

                try
                {
                    // Volume is only touched while the faded reader is still the current one; a
                    // disposed or replaced reader is left alone.
                    if (_reader != null && _reader == fadingReader)
                        _reader.Volume = startVol * frac;
                }
                catch
                {
                    // ignore
                }

                if (step >= FadeSteps)
                {
                    t.Stop();
                    _isFadingOut = false;

                    // Real stop when the fade completes (only if the faded clip is still playing)
                    if (_reader == fadingReader)
                        StopPlayback(internalStop: true);
                }
            };

            t.Start();
        }

        private Button CreateTile(string fullPath, string sourceTabName)
        {
            // Duration is read by opening the file once per tile; unreadable files show "--:--"
            // instead of failing the scan.
            var title = Path.GetFileNameWithoutExtension(fullPath) ?? "Clip";
            var dur = GetDurationSafe(fullPath);
            // Minutes are total minutes, so 125 s shows 02:05 and 75 min shows 75:00.
            var durText = dur is null ? "--:--" : $"{(int)dur.Value.TotalMinutes:00}:{dur.Value.Seconds:00}";

            // Button hosts the rounded card and handles clicks
            var btn = new Button
            {
                Width = 220,
                Height = 125,
                Margin = new Thickness(8),
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                FocusVisualStyle = null
            };

            // Visual card
            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = TileBg,
                BorderBrush = TileBorder,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12),
                SnapsToDevicePixels = true
            };

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // progress track row

            // ---- Header (centered title + PLAYING badge) ----
            var header = new Grid();
            Grid.SetRow(header, 0);

            var playingBadge = new Border
            {
                Background = PlayingBadgeBg,
                BorderBrush = PlayingBadgeBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Visibility = Visibility.Collapsed
            };

            playingBadge.Child = new TextBlock
            {
                Text = "▶ PLAYING",
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Opacity = 0.95
            };

            var titleText = new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = 16,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                MaxHeight = 32,
                Margin = new Thickness(4, 8, 4, 4),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            header.Children.Add(titleText);
            header.Children.Add(playingBadge);

            // ---- Footer ----
            var footer = new Grid();
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(footer, 1);

            var durBorder = new Border
            {
                Background = BadgeBg,
                BorderBrush = BadgeBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            Grid.SetColumn(durBorder, 1);

            durBorder.Child = new TextBlock
            {
                Text = durText,
                Foreground = Brushes.White,
                Opacity = 0.92,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center
            };

            footer.Children.Add(durBorder);

            // ---- Progress bar ----
            var progressTrack = new Border
            {
                Height = 6,
                Background = ProgressTrackBg,
                BorderBrush = ProgressTrackBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 10, 0, 0),
                SnapsToDevicePixels = true
            };

            Grid.SetRow(progressTrack, 2);

            var progressGrid = new Grid();
            var progressFill = new Border
            {
                Background = ProgressFillBg,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 0
            };

            progressGrid.Children.Add(progressFill);
            progressTrack.Child = progressGrid;

            grid.Children.Add(header);
            grid.Children.Add(footer);
            grid.Children.Add(progressTrack);

            card.Child = grid;

            var meta = new TileMeta(fullPath, sourceTabName, card, playingBadge, progressTrack, progressFill);
            btn.Tag = meta;
            btn.Content = card;

            // Clip button to rounded rectangle
            btn.Loaded += (_, _) =>
            {
                // Set on Loaded because ActualWidth and ActualHeight are zero before layout.
                btn.Clip = new RectangleGeometry
                {
                    Rect = new Rect(0, 0, btn.ActualWidth, btn.ActualHeight),
                    RadiusX = 12,
                    RadiusY = 12
                };
            };

            // Click plays the clip
            btn.Click += Tile_Click;

            // Hover effects on card
            btn.MouseEnter += (_, _) =>
            {
                // Hover colours are not applied to the playing tile, so the green highlight stays.
                if (_currentPlayingButton == btn)
                    return;

                card.Background = TileBgHover;
                card.BorderBrush = TileBorderHover;
            };

            btn.MouseLeave += (_, _) =>
            {
                if (_currentPlayingButton == btn)
                    return;

                card.Background = TileBg;
                card.BorderBrush = TileBorder;
            };

            // Right-click context menu
            btn.ContextMenu = BuildTileContextMenu(meta);

            return btn;
        }

        private ContextMenu BuildTileContextMenu(TileMeta meta)
        {
            var menu = new ContextMenu();

            // Clipboard actions
            var copyItem = new MenuItem { Header = "Copy" };
            var cutItem = new MenuItem { Header = "Cut" };

            // Cut is disabled for Library (you can still copy from Library)
            cutItem.IsEnabled = !string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase);

            copyItem.Click += (_, _) => ClipboardCopy(meta);
            cutItem.Click += (_, _) => ClipboardCut(meta);

            menu.Items.Add(copyItem);
            menu.Items.Add(cutItem);
            menu.Items.Add(new Separator());

            // Paste-here is ONLY meaningful if we’re inside a real tab (not Library)
            if (!string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                var pasteHere = new MenuItem { Header = "Paste into this Tab" };
                // Enabled state reflects the clipboard when the tile was built, not when the menu
                // opens.
                pasteHere.IsEnabled = CanPasteTo(meta.SourceTabName);
                pasteHere.Click += (_, _) => ClipboardPasteTo(meta.SourceTabName);
                menu.Items.Add(pasteHere);
            }

            // Paste to a chosen tab (always useful)
            var pasteTo = new MenuItem { Header = "Paste to Tab..." };

            foreach (var tab in _layout.Tabs)
            {
                if (string.IsNullOrWhiteSpace(tab.Name))
                    continue;

                var tabName = tab.Name.Trim();

                var item = new MenuItem { Header = tabName };
                item.IsEnabled = CanPasteTo(tabName);
                item.Click += (_, _) => ClipboardPasteTo(tabName);

                pasteTo.Items.Add(item);
            }

            if (pasteTo.Items.Count == 0)
            {
                pasteTo.IsEnabled = false;
                pasteTo.Header = "Paste to Tab... (no tabs yet)";
            }
            else
            {
                // Disable if nothing is in clipboard
                if (string.IsNullOrWhiteSpace(_clipClipboardPath))
                    pasteTo.IsEnabled = false;
            }

            menu.Items.Add(pasteTo);
            menu.Items.Add(new Separator());

            // Library tiles: Add to tab; playlist tiles: Remove from this tab
            if (string.Equals(meta.SourceTabName, LibraryTabName, StringComparison.OrdinalIgnoreCase))
            {
                var parent = new MenuItem { Header = "Add to Tab..." };

                foreach (var tab in _layout.Tabs)
                {
                    if (string.IsNullOrWhiteSpace(tab.Name))
                        continue;

                    var tabName = tab.Name.Trim();
                    var item = new MenuItem { Header = tabName };
                    item.Click += (_, _) => AddClipToTab(tabName, meta.FilePath);
                    parent.Items.Add(item);
                }

                if (parent.Items.Count == 0)
                {
                    parent.IsEnabled = false;
                    parent.Header = "Add to Tab... (no tabs yet)";
                }

                menu.Items.Add(parent);
            }
            else
            {
                var remove = new MenuItem { Header = "Remove from this Tab" };
                remove.Click += (_, _) => RemoveClipFromTab(meta.SourceTabName, meta.FilePath);
                menu.Items.Add(remove);
            }

            return menu;
        }

        private void AddClipToTab(string tabName, string fullPath)
        {
            var tab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null)
                return;

            // Stored relative to the root with forward slashes; files outside the root stay
            // absolute.
            var rel = MakeRelative(fullPath);
            if (string.IsNullOrWhiteSpace(rel))
                return;

            // Duplicates are checked ignoring case, so one file appears at most once per tab.
            if (tab.Items.Any(x => string.Equals(x, rel, StringComparison.OrdinalIgnoreCase)))
                return;

            tab.Items.Add(rel);
            RefreshPlaylistTab(tabName);
        }

        private void RemoveClipFromTab(string tabName, string fullPath)
        {
            var tab = _layout.Tabs.FirstOrDefault(t =>
                string.Equals(t.Name, tabName, StringComparison.OrdinalIgnoreCase));
            if (tab == null)
                return;

            // The same conversion as when adding, so the stored string matches.
            var rel = MakeRelative(fullPath);
            if (string.IsNullOrWhiteSpace(rel))
                return;

            tab.Items.RemoveAll(x => string.Equals(x, rel, StringComparison.OrdinalIgnoreCase));
            RefreshPlaylistTab(tabName);
        }

        private TimeSpan? GetDurationSafe(string path)
        {
            try
            {
                // The reader is disposed at once; it only serves to read the length.
                using var af = new AudioFileReader(path);
                return af.TotalTime;
            }
            catch
            {
                return null;
            }
        }

        private string MakeRelative(string fullPath)
        {
            // With no root set, the full path is stored as is.
            if (string.IsNullOrWhiteSpace(_audioRootPath))
                return fullPath;

            try
            {
                var root = Path.GetFullPath(_audioRootPath);
                var full = Path.GetFullPath(fullPath);

                // Example: root C:\Audio and file C:\Audio\Bumps\a.wav give "Bumps/a.wav".
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return fullPath;

                return Path.GetRelativePath(root, full).Replace('\\', '/');
            }
            catch
            {
                return fullPath;
            }
        }

        private string? ResolvePath(string? relOrFull)
        {
            if (string.IsNullOrWhiteSpace(relOrFull))
                return null;

            // Absolute entries are used as stored.
            if (Path.IsPathRooted(relOrFull))
                return relOrFull;

            // Relative entries need a root; without one they resolve to null and are hidden.
            if (string.IsNullOrWhiteSpace(_audioRootPath))
                return null;

            try
            {
                // Stored separators are forward slashes; they are converted back for Windows
                // paths.
                var rel = relOrFull.Replace('/', '\\');
                return Path.Combine(_audioRootPath, rel);
            }
            catch
            {
                return null;
            }
        }

        private void SyncLayoutFromUi()
        {
            _layout.SelectedTabName = GetSelectedTabName() ?? "";
            _layout.AudioRootPath = _audioRootPath ?? "";
        }

        private void Tile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn)
                return;

            if (btn.Tag is not TileMeta meta)
                return;

            var file = meta.FilePath;
            // Tiles whose file vanished after the scan do nothing when clicked.
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                return;

            // Click the same tile that is currently playing => fade out
            if (!string.IsNullOrWhiteSpace(_currentlyPlayingPath) &&
                string.Equals(_currentlyPlayingPath, file, StringComparison.OrdinalIgnoreCase) &&
                _output != null)
            {
                FadeOutAndStopNow();
                return;
            }

            // Otherwise: play the clicked clip instantly
            PlayFile(file, btn);
        }

        private void PlayFile(string filePath, Button clickedButton)
        {
            // Hard cut any previous playback/reader (immediate hop to new clip)
            StopPlayback();

            // Device: the saved one if set, otherwise the default output
            MMDevice device;
            if (!string.IsNullOrWhiteSpace(_settings.AudioDeviceId))
            {
                try
                {
                    // A stored device id that no longer resolves throws here; the catch falls back
                    // to the default render endpoint and clears the saved id so the next play
                    // skips the failed lookup.
                    device = _enumerator.GetDevice(_settings.AudioDeviceId);
                }
                catch
                {
                    // Saved device is no longer available: use the default and forget it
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

            // Output
            _output = new WasapiOut(_selectedDevice, AudioClientShareMode.Shared, true, 50);
            _reader = new AudioFileReader(filePath);

            // VU meter (uses the actual playback reader)
            _meter = new MeteringSampleProvider(_reader, _reader.WaveFormat.SampleRate / 20); // ~50ms interval
            // This runs on the audio thread; it only raises the volatile peaks, and the UI tick
            // reads and resets them, so peaks between ticks are kept rather than overwritten.
            _meter.StreamVolume += (_, a) =>
            {
                // Raw stereo track values 0..1ish
                if (a.MaxSampleValues.Length > 0)
                    _vuLeftPeak = Max(_vuLeftPeak, Abs(a.MaxSampleValues[0]));

                if (a.MaxSampleValues.Length > 1)
                    _vuRightPeak = Max(_vuRightPeak, Abs(a.MaxSampleValues[1]));
            };

            _output.PlaybackStopped += Output_PlaybackStopped;

            // The output plays through the meter, so the levels shown are those of the samples
            // actually sent to the device.
            _output.Init(_meter);
            _output.Play();

            _currentlyPlayingPath = filePath;
            // Highlight currently-playing tile
            HighlightPlayingTile(clickedButton);

            NowPlayingText.Text = "Now Playing: " + (Path.GetFileNameWithoutExtension(filePath) ?? "Clip");

            // Remaining time is based on wall-clock time since Play, not the reader position; the
            // countdown and progress come from this start and the reader's total time.
            _playStartUtc = DateTime.UtcNow;
            _playTotal = _reader.TotalTime;

            SetRemainingBlockPlaying();
            _uiTimer.Start();

            // When a new clip begins, reposition the reference markers
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateVuReferenceMarkers();
            }), DispatcherPriority.Loaded);
        }

        private void Output_PlaybackStopped(object? sender, StoppedEventArgs e)
        {
            // NAudio may raise PlaybackStopped off the UI thread, so all state and control changes
            // are marshalled to the dispatcher first.
            Dispatcher.Invoke(() =>
            {
                // If playback ended naturally (end of clip) -> Stop() may already be called by reader end,
                // but we still want UI reset and release.
                if (_output == null && _reader == null)
                    return;

                StopPlayback(internalStop: true);
            });
        }

        private void StopPlayback(bool internalStop = false)
        {
            // The timer stops first so a tick cannot act on the half-torn-down reader.
            _uiTimer.Stop();

            // Always ensure flashing stops when playback stops
            StopTopBarFlash();

            // Reset VU meter to zero
            if (VuLeftHost != null && VuLeftCover != null)
                VuLeftCover.Width = VuLeftHost.ActualWidth;

            if (VuRightHost != null && VuRightCover != null)
                VuRightCover.Width = VuRightHost.ActualWidth;

            try
            {
                if (_output != null)
                {
                    // The handler is detached before Stop so a deliberate stop does not come back
                    // through Output_PlaybackStopped.
                    _output.PlaybackStopped -= Output_PlaybackStopped;
                    _output.Stop();
                }
            }
            catch { /* ignore */ }

            // Reader and output are each released in their own try so a failure in one still
            // releases the other and the fields are always cleared.
            try { _reader?.Dispose(); } catch { /* ignore */ }
            _reader = null;

            try { _output?.Dispose(); } catch { /* ignore */ }
            _output = null;

            _currentlyPlayingPath = null;

            // Remove highlight and reset progress
            ClearPlayingTileHighlight();

            NowPlayingText.Text = "Now Playing: (none)";
            RemainingText.Text = "Remaining: --:--";
            SetRemainingBlockNeutral();
            // Reset VU animation state
            _vuLeftPeak = 0f;
            _vuRightPeak = 0f;
            _vuLeftDisplayed = 0f;
            _vuRightDisplayed = 0f;

            _vuLeftPeakHold = 0f;
            _vuRightPeakHold = 0f;
            _vuLeftHoldUntilUtc = DateTime.MinValue;
            _vuRightHoldUntilUtc = DateTime.MinValue;

            if (VuLeftHost != null && VuLeftCover != null)
                VuLeftCover.Width = VuLeftHost.ActualWidth;

            if (VuRightHost != null && VuRightCover != null)
                VuRightCover.Width = VuRightHost.ActualWidth;

            if (VuLeftPeakLine != null) SetLineX(VuLeftPeakLine, 0);
            if (VuRightPeakLine != null) SetLineX(VuRightPeakLine, 0);
        }

        private void UiTimer_Tick(object? sender, EventArgs e)
        {
            if (_reader == null)
                return;

            // Example: a 125 s clip after 118 s shows 00:07, turns the box red and flashes the
            // bar; at exactly 0 the flash stops and playback ends.
            var elapsed = DateTime.UtcNow - _playStartUtc;
            var remaining = _playTotal - elapsed;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;

            RemainingText.Text = "Remaining: " + $"{(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";

            // Last 10 seconds: turn remaining box red + flash the top status bar
            if (remaining.TotalSeconds <= 10 && remaining.TotalSeconds > 0)
            {
                SetRemainingBlockWarning();
                StartTopBarFlash();
            }
            else
            {
                // Between 0 and 10 s the warning colour is kept; only above 10 s is the playing
                // colour restored.
                if (remaining.TotalSeconds > 10)
                    SetRemainingBlockPlaying();

                StopTopBarFlash();
            }

            UpdatePlayingProgress(elapsed);

            if (remaining == TimeSpan.Zero)
                StopPlayback(internalStop: true);

            // -------------------------
            // VU meter (smoothed animation)
            // -------------------------

            // Raw peaks from the meter event (0..1+)
            float rawLeft = _vuLeftPeak;
            // Peaks are reset after reading so each tick shows only what arrived since the
            // previous one.
            float rawRight = _vuRightPeak;
            _vuLeftPeak = 0f;
            _vuRightPeak = 0f;

            // Samples above full scale are clamped so the bar never exceeds 100%.
            rawLeft = Clamp01(rawLeft);
            rawRight = Clamp01(rawRight);

            // Convert to dBFS
            float leftDb = (float)(20.0 * Math.Log10(Math.Max(0.0001f, rawLeft)));
            float rightDb = (float)(20.0 * Math.Log10(Math.Max(0.0001f, rawRight)));

            // Map dB into 0..1 over the chosen window (floor -> full)
            float leftTarget = Clamp((leftDb - VuFloorDb) / (0f - VuFloorDb), 0f, 1f);
            float rightTarget = Clamp((rightDb - VuFloorDb) / (0f - VuFloorDb), 0f, 1f);

            // Fast-attack / linear-decay animation
            _vuLeftDisplayed = (leftTarget > _vuLeftDisplayed) ? leftTarget : Max(0f, _vuLeftDisplayed - PeakHoldFall);
            _vuRightDisplayed = (rightTarget > _vuRightDisplayed) ? rightTarget : Max(0f, _vuRightDisplayed - PeakHoldFall);

            // Apply to the "cover" bars (remaining area)
            if (VuLeftHost != null && VuLeftCover != null)
            {
                var w = VuLeftHost.ActualWidth;
                // The coloured gradient is fixed; the right-aligned cover hides the unlit part, so
                // cover width is the bar width times one minus the level.
                VuLeftCover.Width = w * (1.0 - Clamp01(_vuLeftDisplayed));
            }

            if (VuRightHost != null && VuRightCover != null)
            {
                var w = VuRightHost.ActualWidth;
                VuRightCover.Width = w * (1.0 - Clamp01(_vuRightDisplayed));
            }

            // -------------------------
            // Peak-hold + slow fall (broadcast-meter behaviour)
            // -------------------------
            var nowUtc = DateTime.UtcNow;

            // A new high resets the hold to 500 ms from now; only after it expires does the marker
            // start to fall at the same rate as the bar.
            if (_vuLeftDisplayed > _vuLeftPeakHold)
            {
                _vuLeftPeakHold = _vuLeftDisplayed;
                _vuLeftHoldUntilUtc = nowUtc.AddMilliseconds(PeakHoldMs);
            }
            else if (nowUtc > _vuLeftHoldUntilUtc)
            {
                _vuLeftPeakHold = Max(0f, _vuLeftPeakHold - PeakHoldFall);
            }

            if (_vuRightDisplayed > _vuRightPeakHold)
            {
                _vuRightPeakHold = _vuRightDisplayed;
                _vuRightHoldUntilUtc = nowUtc.AddMilliseconds(PeakHoldMs);
            }
            else if (nowUtc > _vuRightHoldUntilUtc)
            {
                _vuRightPeakHold = Max(0f, _vuRightPeakHold - PeakHoldFall);
            }

            // Position the peak-hold line
            if (VuLeftHost != null && VuLeftPeakLine != null)
            {
                var barW = VuLeftHost.ActualWidth;
                // The line width is subtracted so a full-scale peak keeps the 2 px marker inside
                // the bar.
                var x = (barW - VuLeftPeakLine.Width) * Clamp01(_vuLeftPeakHold);
                SetLineX(VuLeftPeakLine, x);
            }

            if (VuRightHost != null && VuRightPeakLine != null)
            {
                var barW = VuRightHost.ActualWidth;
                var x = (barW - VuRightPeakLine.Width) * Clamp01(_vuRightPeakHold);
                SetLineX(VuRightPeakLine, x);
            }
        }

        private void HighlightPlayingTile(Button btn)
        {
            // Restore previous tile if any
            ClearPlayingTileHighlight();

            // Set before the meta check so hover effects skip this button even if it has no
            // metadata.
            _currentPlayingButton = btn;
            var meta = btn.Tag as TileMeta;
            if (meta == null)
                return;

            _currentPlayingMeta = meta;

            // Highlight the card
            meta.Card.Background = TilePlayingBg;
            meta.Card.BorderBrush = TilePlayingBorder;

            // Show PLAYING badge
            meta.PlayingBadge.Visibility = Visibility.Visible;

            // Reset progress fill to 0
            meta.ProgressFill.Width = 0;
        }

        private void ClearPlayingTileHighlight()
        {
            if (_currentPlayingMeta != null && _currentPlayingButton != null)
            {
                // Restore standard tile look
                _currentPlayingMeta.Card.Background = TileBg;
                _currentPlayingMeta.Card.BorderBrush = TileBorder;

                // Hide PLAYING badge
                _currentPlayingMeta.PlayingBadge.Visibility = Visibility.Collapsed;

                // Reset progress
                _currentPlayingMeta.ProgressFill.Width = 0;

                // If the tile is currently hovered, re-apply hover colors
                if (_currentPlayingButton.IsMouseOver)
                {
                    _currentPlayingMeta.Card.Background = TileBgHover;
                    _currentPlayingMeta.Card.BorderBrush = TileBorderHover;
                }
            }

            _currentPlayingButton = null;
            _currentPlayingMeta = null;
            _previousCardBackground = null;
            _previousCardBorderBrush = null;
        }

        private void UpdatePlayingProgress(TimeSpan elapsed)
        {
            if (_currentPlayingMeta == null)
                return;

            // A zero-length clip would divide by zero, so its bar stays empty.
            if (_playTotal.TotalMilliseconds <= 0)
            {
                _currentPlayingMeta.ProgressFill.Width = 0;
                return;
            }

            double fraction = elapsed.TotalMilliseconds / _playTotal.TotalMilliseconds;
            if (fraction < 0) fraction = 0;
            if (fraction > 1) fraction = 1;

            double trackWidth = _currentPlayingMeta.ProgressTrack.ActualWidth;
            // Before layout the track width is zero; the fill is left unchanged until it is
            // measured.
            if (trackWidth <= 0)
                return;

            _currentPlayingMeta.ProgressFill.Width = trackWidth * fraction;
        }

        private void SetRemainingBlockNeutral()
        {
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
            // Playback is stopped before the enumerator is disposed because the device came from
            // it.
            StopPlayback();
            _enumerator.Dispose();
            base.OnClosed(e);
        }

        // ---- Simple text prompt dialog ----
        private sealed class TextPromptWindow : Window
        {
            private readonly TextBox _tb;
            private bool _ok;

            private TextPromptWindow(string title, string prompt, string? defaultValue)
            {
                Title = title;
                Width = 420;
                Height = 160;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ResizeMode = ResizeMode.NoResize;

                var grid = new Grid { Margin = new Thickness(12) };
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                grid.Children.Add(new TextBlock { Text = prompt, Margin = new Thickness(0, 0, 0, 8) });

                _tb = new TextBox
                {
                    Text = defaultValue ?? "",
                    Margin = new Thickness(0, 0, 0, 10)
                };
                Grid.SetRow(_tb, 1);
                grid.Children.Add(_tb);

                var buttons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                Grid.SetRow(buttons, 2);

                var okButton = new Button
                {
                    Content = "OK",
                    Width = 90,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                okButton.Click += (_, _) =>
                {
                    _ok = true;
                    Close();
                };

                var cancelButton = new Button
                {
                    Content = "Cancel",
                    Width = 90
                };
                cancelButton.Click += (_, _) =>
                {
                    _ok = false;
                    Close();
                };

                buttons.Children.Add(okButton);
                buttons.Children.Add(cancelButton);
                grid.Children.Add(buttons);

                Content = grid;

                Loaded += (_, _) =>
                {
                    _tb.Focus();
                    _tb.SelectAll();
                };
            }

            public static string? Prompt(Window owner, string title, string prompt, string? defaultValue)
            {
                var dlg = new TextPromptWindow(title, prompt, defaultValue) { Owner = owner };
                dlg.ShowDialog();

                // Closing with the window's own close button leaves _ok false, which counts as
                // cancel.
                if (!dlg._ok)
                    return null;

                // The text is returned untrimmed; callers trim it.
                return dlg._tb.Text;
            }
        }
    }
}
