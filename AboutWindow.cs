/*
 * Fills an about dialog with build details, links and a help text read from disk. The constructor
 * writes the build fields, sets the link targets and asks BuildFlowDocFromCandidates for the body
 * text. That method reads the first candidate that has text through TryReadFileFromBestPath, which
 * looks beside the executable and then in parent folders. It hands that text to
 * MarkdownToFlowDocument, which walks the lines once, buffering paragraph or bullet lines and
 * turning them into blocks when the line kind changes. Hyperlinks added by the converter are wired
 * to Link_RequestNavigate, which opens them through the shell.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;

using FlowDocumentMD = System.Windows.Documents.FlowDocument;
using HyperlinkMD = System.Windows.Documents.Hyperlink;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace BroadcastPlayout
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // InitializeComponent has to come first: the named elements written below, such as
            // AppNameText, RepoLink and BodyViewer, exist only after it has run.
            InitializeComponent();

            // These two addresses appear again as literals in MarkdownToFlowDocument, so a change
            // here needs the same change there.
            var repoUrl = "https://code.example/broadcast-playout";
            var releasesUrl = "https://code.example/broadcast-playout/releases";

            // ---- Basic info ----
            AppNameText.Text = "Broadcast Playout";
            // The version line is built only from BuildInfo constants, so it shows the values
            // fixed at build time, not anything read at runtime.
            VersionText.Text = $"Version {BuildInfo.AppVersion} • Build {BuildInfo.GitSha} • {BuildInfo.BuildTimeUtc}";
            AuthorText.Text = $"Developed by {BuildInfo.Author}";
            MachineIdText.Text = MachineId.GetMachineId();

            // ---- Links ----
            RepoLink.NavigateUri = new System.Uri(repoUrl);
            ReleaseLink.NavigateUri = new System.Uri(releasesUrl);

            // ---- Load visible markdown doc (defaults: ABOUT.md then GUIDE.md) ----
            BodyViewer.Document = BuildFlowDocFromCandidates(new[] { "ABOUT.md", "GUIDE.md" });

            // ---- Update banner color ----
            NewVersionBanner.Foreground = new SolidColorBrush(Color.FromRgb(255, 213, 74));
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// UseShellExecute lets the operating system open the URI with its default handler; marking
        /// the event handled keeps other handlers up the element tree from acting on it.
        /// </summary>
        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.ToString(),
                UseShellExecute = true
            });
            e.Handled = true;
        }

        // ---------------- Helper methods ----------------

        private static string? FindFileUpwards(string fileName, int maxLevels)
        {
            // Walks from the executable's folder toward the root, checking the folder itself
            // first. The loop bound is inclusive, so maxLevels 12 checks up to 13 folders. A blank
            // base directory, or reaching the root where Parent is null, ends the search with
            // null.
            var baseDir = AppContext.BaseDirectory;
            if (string.IsNullOrWhiteSpace(baseDir)) return null;

            var dir = new DirectoryInfo(baseDir);

            for (int i = 0; i <= maxLevels; i++)
            {
                if (dir == null) break;

                var candidate = Path.Combine(dir.FullName, fileName);
                if (File.Exists(candidate)) return candidate;

                dir = dir.Parent;
            }

            return null;
        }

        /// <summary>
        /// Prefers a copy next to the executable and falls back to the nearest ancestor folder
        /// holding the file; returns null when neither exists. Read errors from File.ReadAllText
        /// are not caught here and reach the caller.
        /// </summary>
        private static string? TryReadFileFromBestPath(string fileName)
        {
            // 1) Publish/runtime copy
            var exeNearby = Path.Combine(AppContext.BaseDirectory, fileName);
            if (File.Exists(exeNearby)) return File.ReadAllText(exeNearby);

            // 2) Commit copy (found by walking up)
            var repoCopy = FindFileUpwards(fileName, maxLevels: 12);
            // A null path means no parent folder holds the file.
            if (!string.IsNullOrWhiteSpace(repoCopy) && File.Exists(repoCopy))
                return File.ReadAllText(repoCopy);

            return null;
        }

        /// <summary>
        /// Shows or collapses NewVersionBanner. When hidden it returns before touching the text, so
        /// the previous text stays. When shown, RemoteVersion and AppVersion only appear in the
        /// message; visibility depends solely on the caller's flag.
        /// </summary>
        private void SetUpdateBanner(bool show, Color color)
        {
            NewVersionBanner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

            if (!show) return;

            var local = BuildInfo.AppVersion;
            var remote = BuildInfo.RemoteVersion;

            NewVersionBanner.Text =
                $"New version available: {remote} (you have {local}) • Click to view release";

            // Always sync dynamic color for the update banner
            NewVersionBanner.Foreground = new SolidColorBrush(Color.FromRgb(255, 213, 74));
        }

        /// <summary>
        /// Line-by-line plain-text conversion: CRLF becomes LF, a prefix of one to six '#' followed
        /// by a space is removed, and a leading '- ' or '* ' becomes '• '. For example '## Setup'
        /// gives 'Setup', '#tag' and '####### x' stay as written, and '- item' gives '• item'.
        /// Lines are rejoined with LF.
        /// </summary>
        private static string ToDisplayText(string md)
        {
            // Light "markdown-ish" stripping for display purposes only.
            var lines = md.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];

                // headings: "# ", "## ", etc
                int k = 0;
                while (k < line.Length && line[k] == '#') k++;
                if (k > 0 && k <= 6 && k < line.Length && line[k] == ' ')
                    line = line.Substring(k + 1);

                // bullets
                if (line.StartsWith("- ")) line = "• " + line.Substring(2);
                else if (line.StartsWith("* ")) line = "• " + line.Substring(2);

                lines[i] = line;
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Picks the body from an ordered list of file names. A name equal to HIDDEN.md in any case
        /// wins over everything and yields an empty document. Otherwise the first file whose text
        /// is not blank is converted, so a whitespace-only ABOUT.md falls through to GUIDE.md. A
        /// null list or no readable file gives the 'No doc found.' placeholder.
        /// </summary>
        private FlowDocumentMD BuildFlowDocFromCandidates(string[] candidates)
        {
            // Ensure it is EMPTY, not missing
            var hidden = candidates?.FirstOrDefault(f =>
                string.Equals(f, "HIDDEN.md", StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(hidden))
            {
                return new FlowDocumentMD(new Paragraph(new Run(""))) { FontSize = 12 };
            }

            foreach (var file in candidates ?? new string[0])
            {
                // The file name is passed on so the converter can recognise SOFTWARE_LINKS.md and
                // append its links.
                var md = TryReadFileFromBestPath(file);
                if (!string.IsNullOrWhiteSpace(md))
                    return MarkdownToFlowDocument(md, file);
            }

            return new FlowDocumentMD(new Paragraph(new Run("No doc found.")))
            {
                FontSize = 12
            };
        }

        /// <summary>
        /// Single pass with a small buffer: consecutive plain lines are joined into one paragraph
        /// and consecutive bullet lines into one list. A blank line, rule, heading or snip marker
        /// flushes the buffer before adding its own block. The checks run in a fixed order, so a
        /// line starting with '---' is a rule and never a bullet. Only trailing whitespace is
        /// trimmed, so markers count only at column 0.
        /// </summary>
        private FlowDocumentMD MarkdownToFlowDocument(string md, string? fileName = null)
        {
            var doc = new FlowDocumentMD { FontSize = 12 };
            var lines = md.Replace("\r\n", "\n").Split('\n');

            // Keep buffered lines with their "kind" so bullets don't turn into paragraphs
            var bufferedLines = new List<string>();
            // bufferedKind records which kind the buffered lines are, so each flush helper acts
            // only on its own kind.
            var bufferedKind = '\0'; // '\0' = none, 'P' = paragraph, 'B' = bullet

            // Joins buffered paragraph lines with single spaces, so source line breaks inside a
            // paragraph are dropped: 'Press' then 'Start' gives 'Press Start'. It returns without
            // clearing when the buffer holds bullets, leaving them for FlushBullets.
            void FlushParagraph()
            {
                if (bufferedLines.Count == 0) return;
                if (bufferedKind == 'B') return; // safety: bullets shouldn't be buffered as paragraph

                // Buffered paragraph lines are joined with spaces
                var text = string.Join(" ", bufferedLines).Trim();
                bufferedLines.Clear();
                if (text.Length == 0) return;

                doc.Blocks.Add(new Paragraph(new Run(text)) { Margin = new Thickness(0, 0, 0, 6) });
            }

            // Turns the buffered bullet lines into one WPF List with a disc marker, and each item
            // text also gets a '•' prefix. A leading '- ' or '* ' still left after the entry
            // marker was cut off is removed again, and empty items are skipped.
            void FlushBullets()
            {
                if (bufferedLines.Count == 0) return;
                if (bufferedKind != 'B') return; // safety

                var list = new List
                {
                    MarkerStyle = TextMarkerStyle.Disc,
                    MarkerOffset = 18,
                    Padding = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 6)
                };

                foreach (var item in bufferedLines)
                {
                    var text = item.Trim();
                    if (text.Length == 0) continue;

                    // Force bullet formatting to show in ListItem
                    if (text.StartsWith("- ")) text = text.Substring(2);
                    else if (text.StartsWith("* ")) text = text.Substring(2);

                    list.ListItems.Add(new ListItem(new Paragraph(new Run("• " + text))
                    {
                        Margin = new Thickness(0),
                        TextIndent = 0
                    }));
                }

                bufferedLines.Clear();
                doc.Blocks.Add(list);
            }

            // The paragraph flush runs first, then the bullet flush; only the one matching
            // bufferedKind does anything. The kind is then reset so the next line starts a fresh
            // block.
            void FlushBuffer()
            {
                FlushParagraph();
                FlushBullets();
                bufferedKind = '\0';
            }

            // Example: lines 'Intro', 'more', '- a', '- b', 'End' give a paragraph 'Intro more', a
            // two-item list, then a paragraph 'End'. A blank line between 'Intro' and 'more' would
            // give two paragraphs instead.
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd();

                // Blank line ends any current block
                if (string.IsNullOrWhiteSpace(line))
                {
                    FlushBuffer();
                    continue;
                }

                // Snip marker ends the rest of doc
                if (line.Contains("SNIP - Don't show below here", StringComparison.OrdinalIgnoreCase))
                {
                    // The marker is matched anywhere in the line, ignoring case. The buffer is
                    // flushed first so text above the marker still shows, and the break below
                    // drops every later line.
                    FlushBuffer();

                    doc.Blocks.Add(new Paragraph(new Run("(Snipped: rest of document)")){ Margin = new Thickness(0, 8, 0, 0) });

                    // Add links if this is the SOFTWARE_LINKS doc
                    if (fileName != null &&
                        fileName.Equals("SOFTWARE_LINKS.md", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only SOFTWARE_LINKS.md gets these two hyperlinks. They are wired to
                        // Link_RequestNavigate so clicks open through the shell.
                        var backup = new Run("Source Code Backup");
                        var linkBackup = new HyperlinkMD(backup) { NavigateUri = new System.Uri("https://code.example/broadcast-playout") };
                        linkBackup.RequestNavigate += Link_RequestNavigate;

                        var latest = new Run("Latest Release");
                        var linkLatest = new HyperlinkMD(latest) { NavigateUri = new System.Uri("https://code.example/broadcast-playout/releases") };
                        linkLatest.RequestNavigate += Link_RequestNavigate;

                        var p = new Paragraph
                        {
                            Margin = new Thickness(0, 8, 0, 0)
                        };
                        p.Inlines.Add(linkBackup);
                        p.Inlines.Add("   |   ");
                        p.Inlines.Add(linkLatest);

                        doc.Blocks.Add(p);
                    }

                    // Leaving the loop here means the final FlushBuffer finds an empty buffer.
                    break;
                }

                // Horizontal rule
                if (line.StartsWith("---"))
                {
                    FlushBuffer();
                    doc.Blocks.Add(new Paragraph(new Run("────────────────")) { Margin = new Thickness(0, 6, 0, 6) });
                    continue;
                }

                // Headings
                int k = 0;
                while (k < line.Length && line[k] == '#') k++;
                // A heading needs one to six '#' followed by a space; '#tag' or seven hashes fall
                // through and end up as paragraph text.
                if (k > 0 && k <= 6 && k < line.Length && line[k] == ' ')
                {
                    FlushBuffer();
                    var text = line.Substring(k + 1).Trim();

                    // Levels 1 to 3 get 18, 16 and 14; levels 4 to 6 all share 12.5.
                    double size = k switch
                    {
                        1 => 18,
                        2 => 16,
                        3 => 14,
                        _ => 12.5
                    };

                    doc.Blocks.Add(new Paragraph(new Run(text))
                    {
                        FontSize = size,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 6, 0, 6)
                    });
                    continue;
                }

                // Bullets
                if (line.StartsWith("- ") || line.StartsWith("* "))
                {
                    // A bullet after paragraph lines closes the paragraph first. Consecutive
                    // bullets keep adding to the same list, with the two-character marker already
                    // removed.
                    if (bufferedKind == 'P') FlushParagraph();
                    bufferedKind = 'B';
                    bufferedLines.Add(line.Substring(2));
                    continue;
                }

                // Plain paragraph line
                if (bufferedKind == 'B') FlushBullets();
                // By here any open list has been closed; the line starts or extends the paragraph
                // buffer.
                bufferedKind = 'P';
                bufferedLines.Add(line);
            }

            // flush any remaining
            FlushBuffer();

            return doc;
        }
    }
}
