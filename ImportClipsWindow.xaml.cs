/*
 * Collects a list of audio files and a destination tab, then returns them as an ImportResult
 * without copying anything itself. The host supplies delegates for the audio root, a routine that
 * makes sure that root is set, the tab names and the current tab. The constructor reads them once
 * to fill the view model, and Import reads the root again. Rows are added through a file dialog,
 * deduplicated by path, and shown through the nested Vm, whose change notifications drive the
 * bound preview and count texts. Import checks the root, then the files, then the tab, and returns
 * a true dialog result only when all three pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace BroadcastPlayout
{
    public partial class ImportClipsWindow : Window
    {
        /// <summary>
        /// Called with a prompt message before import. Import turns any exception it throws into a
        /// warning box and aborts, so it signals "no root" by throwing.
        /// </summary>
        private readonly Func<string> _getAudioRoot;
        private readonly Action<string> _ensureAudioRootIsSet;
        private readonly Func<string[]> _getTabNames;
        private readonly Func<string> _getCurrentTabName;

        /// <summary>
        /// Null until Import succeeds, and reset to null by Cancel, so callers should check
        /// DialogResult or null before use.
        /// </summary>
        public ImportResult? Result { get; private set; }

        public object ViewModel => _vm;
        private readonly Vm _vm = new();

        public ImportClipsWindow(
            Func<string> getAudioRoot,
            Action<string> ensureAudioRootIsSet,
            Func<string[]> getTabNames,
            Func<string> getCurrentTabName)
        {
            InitializeComponent();

            _getAudioRoot = getAudioRoot;
            _ensureAudioRootIsSet = ensureAudioRootIsSet;
            _getTabNames = getTabNames;
            _getCurrentTabName = getCurrentTabName;

            DataContext = _vm;

            RefreshTabsAndRoot();
        }

        /// <summary>
        /// Only affects the dialog filter and extension checks in AddFiles_Click. It raises no
        /// change notification, because NormalizeOnImport is a plain auto-property.
        /// </summary>
        public void SetNormalizeOnImport(bool enabled)
        {
            _vm.NormalizeOnImport = enabled;
        }

        private void RefreshTabsAndRoot()
        {
            _vm.Tabs.Clear();
            // Blank tab names are dropped, so the tab list never offers an empty entry.
            foreach (var t in _getTabNames().Where(x => !string.IsNullOrWhiteSpace(x)))
                _vm.Tabs.Add(t);

            _vm.AudioRoot = _getAudioRoot() ?? "";

            var current = _getCurrentTabName() ?? "";
            // Contains is case-sensitive here: a current tab "news" against the entry "News" falls
            // back to the first tab. With no tabs at all, SelectedTab becomes null.
            _vm.SelectedTab = _vm.Tabs.Contains(current)
                ? current
                : _vm.Tabs.FirstOrDefault();
        }

        // =========================
        // UI ACTIONS
        // =========================
        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            // Uses the file picker as a folder picker: the user selects any existing file and only
            // its directory is kept as SourceFolder.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Pick any file in the folder you want to import from",
                CheckFileExists = true,
                Multiselect = false
            };

            // Reopens in the last folder only while that folder still exists on disk.
            if (!string.IsNullOrWhiteSpace(_vm.SourceFolder) && Directory.Exists(_vm.SourceFolder))
                dlg.InitialDirectory = _vm.SourceFolder;

            if (dlg.ShowDialog(this) == true)
            {
                var dir = Path.GetDirectoryName(dlg.FileName);
                if (!string.IsNullOrWhiteSpace(dir))
                    _vm.SourceFolder = dir;
            }
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select clip(s) to import",
                Multiselect = true,

                // Default filter based on Normalize setting.
                Filter = _vm.NormalizeOnImport
                    ? "Audio (Common)|*.wav;*.mp3;*.aac;*.m4a;*.flac;*.ogg;*.opus;*.aif;*.aiff;*.wma|All Files|*.*"
                    : "Audio (WAV, MP3)|*.wav;*.mp3"
            };

            // Keep the dialog opening in the same folder you're working from
            if (!string.IsNullOrWhiteSpace(_vm.SourceFolder) && Directory.Exists(_vm.SourceFolder))
                dlg.InitialDirectory = _vm.SourceFolder;

            if (dlg.ShowDialog(this) != true)
                return;

            var files = dlg.FileNames;

            // If Normalize is OFF, hard-restrict to WAV + MP3 even if the user changed the dialog filter.
            if (!_vm.NormalizeOnImport)
            {
                var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".wav", ".mp3" };
                // Comparison ignores case, so "Intro.WAV" is kept and "bed.flac" is dropped. If
                // only some files are dropped, that happens silently; the message below appears
                // only when none remain.
                files = files.Where(f => allowed.Contains(Path.GetExtension(f))).ToArray();

                if (files.Length == 0)
                {
                    MessageBox.Show(this,
                        "When Normalize is OFF, only WAV and MP3 files can be imported.",
                        "Import",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
            }

            // remember folder
            var dir = Path.GetDirectoryName(files.FirstOrDefault() ?? "");
            if (!string.IsNullOrWhiteSpace(dir))
                _vm.SourceFolder = dir;

            foreach (var f in files)
            {
                if (string.IsNullOrWhiteSpace(f)) continue;
                // Skips files that vanished between picking them in the dialog and adding them.
                if (!File.Exists(f)) continue;

                // Linear scan with case-insensitive paths, so picking "C:\a.wav" again as
                // "c:\A.WAV" adds nothing.
                if (_vm.Files.Any(x => string.Equals(x.FullPath, f, StringComparison.OrdinalIgnoreCase)))
                    continue;

                long size = 0;
                // A failing size lookup keeps the file with size 0, shown as "0 B", rather than
                // rejecting it.
                try { size = new FileInfo(f).Length; } catch { }

                _vm.Files.Add(new FileRow
                {
                    FullPath = f,
                    SizeBytes = size
                });
            }

            // The grid follows Files by itself, but SelectedCountText is computed and needs this
            // explicit notification.
            _vm.NotifyCounts();
        }

        private void RemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedFile is null) return;
            // SelectedFile is cleared afterwards so the view model no longer points at a row that
            // has left the list.
            _vm.Files.Remove(_vm.SelectedFile);
            _vm.SelectedFile = null;
            _vm.NotifyCounts();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = null;
            DialogResult = false;
            Close();
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // enforce Audio Root (prompt to browse)
            try
            {
                // The delegate may prompt the user, so the root is read again afterwards to pick
                // up a newly chosen folder.
                _ensureAudioRootIsSet("Import requires Audio Root to be set.");
                _vm.AudioRoot = _getAudioRoot() ?? "";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Audio Root Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var root = (_vm.AudioRoot ?? "").Trim();
            // Checks the disk even after the delegate returns, so a root pointing at a deleted
            // folder still blocks import.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                MessageBox.Show(this,
                    "Audio Root is not set or does not exist.",
                    "Import",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Rows are re-checked at import time: blank paths and files deleted since they were
            // added are dropped, and duplicates collapse ignoring case.
            var files = _vm.Files
                .Select(x => x.FullPath)
                .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (files.Length == 0)
            {
                MessageBox.Show(this,
                    "Add at least one valid file to import.",
                    "Import",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var tab = (_vm.SelectedTab ?? "").Trim();
            if (string.IsNullOrWhiteSpace(tab))
            {
                MessageBox.Show(this,
                    "Choose a destination tab.",
                    "Import",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The tab must match a known tab ignoring case. When the tab list is empty this check
            // is skipped and any non-blank name passes.
            if (_vm.Tabs is not null && _vm.Tabs.Count > 0 &&
                !_vm.Tabs.Any(t => string.Equals(t, tab, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this,
                    "Selected tab is not valid.",
                    "Import",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Only the tab, file paths and source folder are handed back; the normalize flag and
            // audio root are not part of the result.
            Result = new ImportResult
            {
                TabName = tab,
                SourceFiles = files,
                SourceFolder = _vm.SourceFolder
            };

            DialogResult = true;
            Close();
        }

        // =========================
        // ViewModel
        // =========================
        public sealed class Vm : INotifyPropertyChanged
        {
            /// <summary>
            /// Plain property without change notification, set from outside through
            /// SetNormalizeOnImport.
            /// </summary>
            public bool NormalizeOnImport { get; set; }

            public event PropertyChangedEventHandler? PropertyChanged;

            // solid defaults (non-null warnings)
            private string _sourceFolder = "";
            private string _audioRoot = "";

            public string SourceFolder
            {
                get => _sourceFolder;
                set
                {
                    _sourceFolder = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DestinationPreview));
                }
            }

            private string? _selectedTab;
            /// <summary>
            /// Setters do not compare old and new values, so every assignment raises notifications,
            /// even an unchanged one.
            /// </summary>
            public string? SelectedTab
            {
                get => _selectedTab;
                set
                {
                    _selectedTab = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DestinationPreview));
                }
            }

            public ObservableCollection<FileRow> Files { get; } = new();

            private FileRow? _selectedFile;
            public FileRow? SelectedFile
            {
                get => _selectedFile;
                set { _selectedFile = value; OnPropertyChanged(); }
            }

            public string AudioRoot
            {
                get => _audioRoot;
                set { _audioRoot = value; OnPropertyChanged(); OnPropertyChanged(nameof(DestinationPreview)); }
            }

            /// <summary>
            /// Computed on each read; the UI only refreshes it when NotifyCounts is called.
            /// </summary>
            public string SelectedCountText => $"{Files.Count} file(s)";

            /// <summary>
            /// Built from AudioRoot and SelectedTab on every read, which is why their setters also
            /// raise a change for this property.
            /// </summary>
            public string DestinationPreview
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(AudioRoot))
                        return "Destination: (Audio Root not set)";

                    var tab = string.IsNullOrWhiteSpace(SelectedTab) ? "(none)" : SelectedTab;
                    // Example: root "D:\Audio" with tab "News" gives "Destination:
                    // D:\Audio\_Imports   →   Tab: News".
                    return $"Destination: {System.IO.Path.Combine(AudioRoot, "_Imports")}   →   Tab: {tab}";
                }
            }


            public void NotifyCounts() => OnPropertyChanged(nameof(SelectedCountText));

            public ObservableCollection<string> Tabs { get; } = new();

            /// <summary>
            /// CallerMemberName supplies the calling property's name, so setters can call this with
            /// no argument.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// One selected file. Name, Folder, SizeText and BitrateText are all derived from the
        /// init-only path and size.
        /// </summary>
        public sealed class FileRow
        {
            public string FullPath { get; init; } = "";
            public string Name => System.IO.Path.GetFileName(FullPath);
            public string Folder => System.IO.Path.GetDirectoryName(FullPath) ?? "";

            public long SizeBytes { get; init; }
            public string SizeText => FormatBytes(SizeBytes);

            /// <summary>
            /// Opens the file with an NAudio reader on every read of this property, so each binding
            /// refresh reads the file again.
            /// </summary>
            public string BitrateText => TryGetBitrateText(FullPath);

            /// <summary>
            /// Takes average bytes per second times 8, then integer-divides by 1000: 176400 bytes/s
            /// gives 1411 kbps. Any other extension, and any reader exception, yields a dash.
            /// </summary>
            private static string TryGetBitrateText(string path)
            {
                try
                {
                    var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();

                    if (ext == ".wav")
                    {
                        using var r = new NAudio.Wave.WaveFileReader(path);
                        int bytesPerSec = r.WaveFormat.AverageBytesPerSecond;
                        int kbps = bytesPerSec * 8 / 1000;
                        return $"{kbps} kbps";
                    }

                    if (ext == ".mp3")
                    {
                        using var r = new NAudio.Wave.Mp3FileReader(path);
                        int bytesPerSec = r.Mp3WaveFormat.AverageBytesPerSecond;
                        int kbps = bytesPerSec * 8 / 1000;
                        return $"{kbps} kbps";
                    }

                    // For these formats the rate comes from the reader's output WaveFormat, while
                    // MP3 uses the reader's Mp3WaveFormat. AAC, M4A, OGG and Opus fall through to
                    // the dash.
                    if (ext == ".wma" || ext == ".aif" || ext == ".aiff" || ext == ".flac")
                    {
                        using var r = new NAudio.Wave.MediaFoundationReader(path);
                        int bytesPerSec = r.WaveFormat.AverageBytesPerSecond;
                        int kbps = bytesPerSec * 8 / 1000;
                        return $"{kbps} kbps";
                    }

                    return "—";
                }
                catch
                {
                    return "—";
                }
            }

            /// <summary>
            /// Divides by 1024 at each step and prints at most one decimal: 1536 gives "1.5 KB",
            /// and 1048576 gives "1 MB". Sizes beyond the GB step stay expressed in GB.
            /// </summary>
            private static string FormatBytes(long bytes)
            {
                if (bytes < 1024) return $"{bytes} B";
                double kb = bytes / 1024d;
                if (kb < 1024) return $"{kb:0.#} KB";
                double mb = kb / 1024d;
                if (mb < 1024) return $"{mb:0.#} MB";
                double gb = mb / 1024d;
                return $"{gb:0.#} GB";
            }
        }

        /// <summary>
        /// Returned through Result; SourceFiles defaults to an empty array rather than null.
        /// </summary>
        public sealed class ImportResult
        {
            public string? TabName { get; init; }
            public string[] SourceFiles { get; init; } = Array.Empty<string>();
            public string? SourceFolder { get; init; }
        }
    }

    /// <summary>
    /// Progress snapshot: Cur of Total items, the current file, its stage and an optional detail.
    /// </summary>
    public sealed class ImportProgress
    {
        public int Cur { get; init; }
        public int Total { get; init; }
        public string File { get; init; } = "";
        public ImportStage Stage { get; init; }
        public string? Detail { get; init; }

    }
}
