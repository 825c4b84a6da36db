/*
 * Builds per-clip playback summaries from the play-log CSV files in a logs folder and saves them
 * as a CSV file or a QuestPDF report. It can also append a show-session marker to
 * show_sessions.csv. On export, the click handler turns the date pickers and 12-hour combo boxes
 * into an inclusive range. It then settles the destination path and lists playlog_*.csv files.
 * BuildCollatedRows folds their lines into one row per clip, and ExportCsv or ExportPdf writes the
 * result. The logs folder comes from the injected delegate, called afresh on every reset and
 * export. The latest session marker is read back only to annotate the PDF.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Colors = QuestPDF.Helpers.Colors;
using IContainer = QuestPDF.Infrastructure.IContainer;

namespace BroadcastPlayout
{
    public partial class ExportPlayLogWindow : Window
    {
        /// <summary>
        /// Supplies the logs folder; the constructor rejects null. It is invoked at each reset and
        /// export rather than cached, so a folder change between clicks is picked up.
        /// </summary>
        private readonly Func<string> _getLogsDir;

        /// <summary>
        /// Raised only after a session marker line has been written and its file closed; if writing
        /// throws, the catch in ResetStats_Click runs instead and no subscriber is notified.
        /// </summary>
        public event Action? ShowSessionResetRequested;

        public DateTime FromDate { get; set; } = DateTime.Today;
        public DateTime ToDate { get; set; } = DateTime.Today;

        public ExportPlayLogWindow(Func<string> getLogsDir)
        {
            InitializeComponent();
            _getLogsDir = getLogsDir ?? throw new ArgumentNullException(nameof(getLogsDir));

            // Setting the window itself as DataContext lets bindings in the markup resolve against
            // these properties; the export logic itself reads the dates from DpFrom and DpTo.
            DataContext = this;
            FromDate = DateTime.Today;
            ToDate = DateTime.Today;

            InitializeTimeSelectors();

            // Deferred to ContextIdle so it runs after loading and pending binding work have
            // settled; a picker that already holds a date keeps it, and only an empty one is
            // filled with today.
            Loaded += (_, _) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var today = DateTime.Today;

                    if (!DpFrom.SelectedDate.HasValue)
                        DpFrom.SelectedDate = today;

                    if (!DpTo.SelectedDate.HasValue)
                        DpTo.SelectedDate = today;
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            };
        }

        /// <summary>
        /// Hours are the strings "1" to "12", minutes the two-digit strings "00" to "59", plus
        /// "AM"/"PM". The default selections below must match these item strings exactly for
        /// SelectedItem to take.
        /// </summary>
        private void InitializeTimeSelectors()
        {
            for (int hour = 1; hour <= 12; hour++)
            {
                CbFromHour.Items.Add(hour.ToString());
                CbToHour.Items.Add(hour.ToString());
            }

            for (int minute = 0; minute <= 59; minute++)
            {
                var value = minute.ToString("00");
                CbFromMinute.Items.Add(value);
                CbToMinute.Items.Add(value);
            }

            CbFromAmPm.Items.Add("AM");
            CbFromAmPm.Items.Add("PM");
            CbToAmPm.Items.Add("AM");
            CbToAmPm.Items.Add("PM");

            // Default range = full day: 12:00 AM – 11:59 PM
            CbFromHour.SelectedItem = "12";
            CbFromMinute.SelectedItem = "00";
            CbFromAmPm.SelectedItem = "AM";
            // The To side defaults to 11:59 PM; with includeEndOfMinute this becomes
            // 23:59:59.9999999, so the default range spans the whole day.
            CbToHour.SelectedItem = "11";
            CbToMinute.SelectedItem = "59";
            CbToAmPm.SelectedItem = "PM";
        }

        /// <summary>
        /// Converts a 12-hour selection into a DateTime on the given day. The failure exceptions
        /// carry user-facing text that ExportReport_Click shows in its catch. For example, 12 AM
        /// gives hour 0, 12 PM gives 0 + 12 = 12, and 3 PM gives 15.
        /// </summary>
        private static DateTime BuildSelectedDateTime(
            DateTime date,
            ComboBox hourBox,
            ComboBox minuteBox,
            ComboBox amPmBox,
            bool includeEndOfMinute)
        {
            if (hourBox.SelectedItem == null ||
                minuteBox.SelectedItem == null ||
                amPmBox.SelectedItem == null)
            {
                throw new InvalidOperationException("Please select a valid hour, minute, and AM/PM value.");
            }

            if (!int.TryParse(hourBox.SelectedItem.ToString(), out var hour))
                throw new InvalidOperationException("Invalid hour selection.");

            if (!int.TryParse(minuteBox.SelectedItem.ToString(), out var minute))
                throw new InvalidOperationException("Invalid minute selection.");

            var meridiem = amPmBox.SelectedItem.ToString() ?? "AM";

            // 12 must map to 0 before the PM shift, otherwise 12 AM would become noon and 12 PM
            // would become 24.
            if (hour == 12)
                hour = 0;

            if (string.Equals(meridiem, "PM", StringComparison.OrdinalIgnoreCase))
                hour += 12;

            // Taking date.Date drops any time part the picker value carries, so only the combo
            // boxes decide the time.
            var result = date.Date.AddHours(hour).AddMinutes(minute);

            if (includeEndOfMinute)
            {
                // Stepping to one tick before the next minute makes the range end include the
                // entire selected minute. For example, 3:00 PM becomes 15:00:59.9999999, which
                // suits the strict greater-than test in BuildCollatedRows.
                result = result.AddMinutes(1).AddTicks(-1);
            }

            return result;
        }

        /// <summary>
        /// Appends one "StartedAtLocal,SessionId" row for the current moment, then notifies
        /// listeners and updates the status text. Any I/O failure is reported in a warning box.
        /// </summary>
        private void ResetStats_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var logsDir = _getLogsDir();
                Directory.CreateDirectory(logsDir);

                var now = DateTime.Now;
                var sessionId = now.ToString("yyyyMMdd_HHmmss");

                var sessionFile = Path.Combine(logsDir, "show_sessions.csv");
                // Existence is checked before the Append-mode stream creates the file, so the
                // header line is written only when the file is new.
                bool fileExists = File.Exists(sessionFile);

                // FileShare.Read lets other readers keep the file open while this line is
                // appended.
                using (var stream = new FileStream(
                    sessionFile,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    if (!fileExists)
                    {
                        writer.WriteLine("StartedAtLocal,SessionId");
                    }

                    // The session id is the same moment in compact form, e.g. 2:05:09 PM becomes
                    // "_140509" after the date. GetLatestSessionStart later reads only the first
                    // column back.
                    writer.WriteLine($"{now:yyyy-MM-dd HH:mm:ss},{sessionId}");
                }

                ShowSessionResetRequested?.Invoke();
                TxtStatus.Text = $"Show stats reset at {now:yyyy-MM-dd HH:mm:ss}.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Reset Stats failed.\n\n{ex.Message}",
                    "BelteLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Format index 1 means PDF and any other index means CSV. The extension, the dialog
        /// filter, the suggested name and the choice of writer all hang on this one test.
        /// </summary>
        private bool IsPdfSelected => CbFormat.SelectedIndex == 1;

        /// <summary>
        /// Swaps the extension of an already typed destination when the format changes, e.g.
        /// C:\out\report.csv becomes C:\out\report.pdf. A bare file name with no folder part is
        /// left untouched. The TbDest null check covers the handler firing before that control
        /// exists.
        /// </summary>
        private void CbFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TbDest == null)
                return;

            var current = TbDest.Text?.Trim();
            if (string.IsNullOrWhiteSpace(current))
                return;

            try
            {
                var directory = Path.GetDirectoryName(current);
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(current);
                var ext = IsPdfSelected ? ".pdf" : ".csv";

                if (!string.IsNullOrWhiteSpace(directory))
                    TbDest.Text = Path.Combine(directory, fileNameWithoutExt + ext);
            }
            catch
            {
                // If the path is partially typed/invalid, leave it alone.
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e) => ChooseDestination();

        /// <summary>
        /// Shows a save dialog and returns false when the user cancels, which lets
        /// ExportReport_Click stop quietly. Only the base file name of any current text is carried
        /// into the dialog, with the extension of the selected format.
        /// </summary>
        private bool ChooseDestination()
        {
            var ext = IsPdfSelected ? ".pdf" : ".csv";
            var filter = IsPdfSelected ? "PDF Report (*.pdf)|*.pdf" : "CSV (*.csv)|*.csv";

            var suggestedName = IsPdfSelected
                ? $"BelteLin_Playback_Report_{DateTime.Now:yyyy-MM-dd}.pdf"
                : $"BelteLin_PlayLog_Summary_{DateTime.Now:yyyy-MM-dd}.csv";

            if (!string.IsNullOrWhiteSpace(TbDest.Text))
            {
                // Any exception from an unusable typed path leaves the dated default name in
                // place.
                try { suggestedName = Path.GetFileNameWithoutExtension(TbDest.Text) + ext; }
                catch { }
            }

            var dlg = new SaveFileDialog
            {
                Title = IsPdfSelected ? "Export BelteLin PDF Report" : "Export BelteLin Play Log",
                Filter = filter,
                DefaultExt = ext,
                AddExtension = true,
                FileName = suggestedName
            };

            if (dlg.ShowDialog(this) != true)
                return false;

            TbDest.Text = dlg.FileName;
            return true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Checks run in order: both dates present, times buildable, range ordered, destination
        /// chosen, log files present, matching plays found. Each early exit shows its own message,
        /// and any exception from writing ends in the "Export failed" box.
        /// </summary>
        private void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DpFrom.SelectedDate == null || DpTo.SelectedDate == null)
                {
                    MessageBox.Show(this,
                        "Please select both a From and To date.",
                        "BelteLin",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                DateTime from = BuildSelectedDateTime(DpFrom.SelectedDate.Value, CbFromHour, CbFromMinute, CbFromAmPm, false);
                // From takes the start of its minute and To the end of its minute. The same date
                // and time on both sides, e.g. 3:00 PM to 3:00 PM, therefore still covers one full
                // minute.
                DateTime to = BuildSelectedDateTime(DpTo.SelectedDate.Value, CbToHour, CbToMinute, CbToAmPm, true);

                // Equal values pass; only a To strictly earlier than From is refused.
                if (to < from)
                {
                    MessageBox.Show(this,
                        "The 'To' date/time must be the same as or later than the 'From' date/time.",
                        "BelteLin",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(TbDest.Text))
                {
                    if (!ChooseDestination())
                        return;
                }

                var destination = TbDest.Text.Trim();
                // The extension is forced to match the format even if something else was typed.
                // For example, D:\logs\out.txt with PDF selected becomes D:\logs\out.pdf, and the
                // box is updated to show it.
                destination = Path.ChangeExtension(destination, IsPdfSelected ? ".pdf" : ".csv");
                TbDest.Text = destination;

                var dir = Path.GetDirectoryName(destination);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                var logsDir = _getLogsDir();
                Directory.CreateDirectory(logsDir);

                // Files are read in case-insensitive name order. The totals do not depend on this
                // order, but the text fields a clip row keeps come from the first line seen, so
                // the order decides them.
                var files = Directory.GetFiles(logsDir, "playlog_*.csv")
                                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                     .ToList();

                if (files.Count == 0)
                {
                    MessageBox.Show(this,
                        $"No playlog_*.csv files found in:\n\n{logsDir}",
                        "BelteLin",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Read before collation, but used only by the PDF writer, which shows it only when
                // it falls inside the range.
                var sessionStart = GetLatestSessionStart(logsDir);

                var rows = BuildCollatedRows(files, from, to);

                if (rows.Count == 0)
                {
                    MessageBox.Show(this,
                        "No plays were found for the selected date and time range.",
                        "BelteLin",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                if (IsPdfSelected)
                {
                    ExportPdf(destination, rows, from, to, sessionStart);
                }
                else
                {
                    ExportCsv(destination, rows);
                }

                // The same totals ExportPdf computes, recomputed here for the status line and the
                // summary box.
                var totalPlays = rows.Sum(x => x.PlayCount);
                var totalSeconds = rows.Sum(x => x.TotalActualSeconds);

                TxtStatus.Text = $"Export complete — {rows.Count} unique clips, {totalPlays} plays, {FormatDuration(totalSeconds)} total playback.";

                if (ChkOpenFolder.IsChecked == true)
                    OpenContainingFolder(destination);

                MessageBox.Show(this,
                    $"Export complete.\n\n" +
                    $"Period: {FormatReportPeriod(from, to)}\n\n" +
                    $"Unique Clips: {rows.Count}\n" +
                    $"Total Plays: {totalPlays}\n" +
                    $"Total Playback: {FormatDuration(totalSeconds)}\n\n" +
                    $"Saved:\n{destination}",
                    "BelteLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Export failed.\n\n{ex.Message}",
                    "BelteLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// One mutable accumulator per clip key; BuildCollatedRows updates its fields in place as
        /// matching lines are read.
        /// </summary>
        private sealed class CollatedRow
        {
            /// <summary>
            /// The clip ID, or the source path when the ID is blank. Keys are compared
            /// case-insensitively through the dictionary comparer.
            /// </summary>
            public string Key = "";
            public string ClipId = "";
            public string DisplayName = "";
            public string SourcePath = "";
            public string PlaybackPath = "";
            public bool EverNormalized;
            public int PlayCount;
            public DateTime FirstPlayedAt;
            public DateTime LastPlayedAt;
            public double TotalActualSeconds;
            public double TotalSegmentSeconds;
            public double MaxActualSeconds;
        }

        /// <summary>
        /// Aggregates every data line whose timestamp lies within the inclusive range. Column
        /// layout read: 0 timestamp, 1 clip ID, 2 display name, 3 source path, 4 playback path, 5
        /// normalized flag, 7 segment seconds, 8 actual seconds; column 6 is not read. Lines with
        /// fewer than nine fields, an unparsable time, or a blank key are skipped without notice.
        /// </summary>
        private List<CollatedRow> BuildCollatedRows(List<string> files, DateTime rangeStart, DateTime rangeEnd)
        {
            var map = new Dictionary<string, CollatedRow>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in files)
            {
                // Reset per file so the first line of each file is treated as its header and
                // skipped.
                bool isFirstLine = true;

                foreach (var line in File.ReadLines(file))
                {
                    if (isFirstLine)
                    {
                        isFirstLine = false;
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    var parts = ParseCsvLine(line);
                    if (parts.Count < 9)
                        continue;

                    // DateTime.TryParse uses the current culture, so log timestamps must be in a
                    // form that culture accepts.
                    if (!DateTime.TryParse(parts[0], out var playedAt))
                        continue;

                    // Both ends are inclusive: a play exactly at rangeStart or rangeEnd is
                    // counted.
                    if (playedAt < rangeStart || playedAt > rangeEnd)
                        continue;

                    var clipId = parts[1]?.Trim() ?? "";
                    var displayName = parts[2] ?? "";
                    var sourcePath = parts[3] ?? "";
                    var playbackPath = parts[4] ?? "";
                    var wasNormalized = string.Equals(parts[5]?.Trim(), "TRUE", StringComparison.OrdinalIgnoreCase);
                    var segmentSeconds = TryParseDouble(parts[7]);
                    var actualSeconds = TryParseDouble(parts[8]);

                    // A line with a blank clip ID falls back to its source path as key. The same
                    // file logged once with ID "A1" and once without an ID therefore yields two
                    // separate rows.
                    var key = !string.IsNullOrWhiteSpace(clipId) ? clipId : sourcePath;
                    if (string.IsNullOrWhiteSpace(key))
                        continue;

                    // The first line seen for a key seeds the text fields and both timestamps. The
                    // counters start at zero and are incremented just below, so that line is
                    // counted exactly once.
                    if (!map.TryGetValue(key, out var row))
                    {
                        row = new CollatedRow
                        {
                            Key = key,
                            ClipId = clipId,
                            DisplayName = displayName,
                            SourcePath = sourcePath,
                            PlaybackPath = playbackPath,
                            EverNormalized = wasNormalized,
                            PlayCount = 0,
                            FirstPlayedAt = playedAt,
                            LastPlayedAt = playedAt,
                            TotalActualSeconds = 0,
                            TotalSegmentSeconds = 0,
                            MaxActualSeconds = 0
                        };

                        map[key] = row;
                    }

                    row.PlayCount += 1;
                    row.TotalActualSeconds += actualSeconds;
                    row.TotalSegmentSeconds += segmentSeconds;
                    // The maximum starts at zero, so MaxActualSeconds never drops below 0 even if
                    // a logged duration is negative.
                    row.MaxActualSeconds = Math.Max(row.MaxActualSeconds, actualSeconds);
                    row.EverNormalized = row.EverNormalized || wasNormalized;

                    if (playedAt < row.FirstPlayedAt)
                        row.FirstPlayedAt = playedAt;

                    if (playedAt > row.LastPlayedAt)
                        row.LastPlayedAt = playedAt;

                    // Later lines only fill fields that are still blank and never overwrite a
                    // value already set.
                    if (string.IsNullOrWhiteSpace(row.DisplayName) && !string.IsNullOrWhiteSpace(displayName))
                        row.DisplayName = displayName;

                    if (string.IsNullOrWhiteSpace(row.SourcePath) && !string.IsNullOrWhiteSpace(sourcePath))
                        row.SourcePath = sourcePath;

                    if (string.IsNullOrWhiteSpace(row.PlaybackPath) && !string.IsNullOrWhiteSpace(playbackPath))
                        row.PlaybackPath = playbackPath;

                    if (string.IsNullOrWhiteSpace(row.ClipId) && !string.IsNullOrWhiteSpace(clipId))
                        row.ClipId = clipId;
                }
            }

            // Most-played clips come first; ties are ordered by display name, case-insensitively.
            return map.Values
                      .OrderByDescending(x => x.PlayCount)
                      .ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
                      .ToList();
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. Timestamps are written as 24-hour
        /// "yyyy-MM-dd HH:mm:ss". The three duration columns hold FormatDuration text such as
        /// "01:15", not raw seconds.
        /// </summary>
        private void ExportCsv(string destination, List<CollatedRow> rows)
        {
            using var stream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));

            writer.WriteLine("Key,ClipId,DisplayName,SourcePath,PlaybackPath,EverNormalized,PlayCount,FirstPlayedAt,LastPlayedAt,TotalActual,TotalSegment,MaxActual");

            foreach (var row in rows)
            {
                writer.WriteLine(
                    $"{CsvEsc(row.Key)},{CsvEsc(row.ClipId)},{CsvEsc(row.DisplayName)},{CsvEsc(row.SourcePath)},{CsvEsc(row.PlaybackPath)},{(row.EverNormalized ? "TRUE" : "FALSE")},{row.PlayCount},{row.FirstPlayedAt:yyyy-MM-dd HH:mm:ss},{row.LastPlayedAt:yyyy-MM-dd HH:mm:ss},{FormatDuration(row.TotalActualSeconds)},{FormatDuration(row.TotalSegmentSeconds)},{FormatDuration(row.MaxActualSeconds)}");
            }
        }

        /// <summary>
        /// Reads the optional event details from the form and lays out a Letter-size report. The
        /// details box appears only if at least one field is non-blank. Summary and table use the
        /// same rows and totals as the CSV path.
        /// </summary>
        private void ExportPdf(string destination, List<CollatedRow> rows, DateTime from, DateTime to, DateTime? sessionStart)
        {
            var eventType = GetEventTypeText();
            var eventName = TbEvent.Text?.Trim() ?? "";
            var network = TbNetwork.Text?.Trim() ?? "";
            var venue = TbVenue.Text?.Trim() ?? "";
            var producer = TbProducer.Text?.Trim() ?? "";
            var notes = TbNotes.Text?.Trim() ?? "";

            var totalPlays = rows.Sum(x => x.PlayCount);
            var totalSeconds = rows.Sum(x => x.TotalActualSeconds);
            var reportPeriod = FormatReportPeriod(from, to);

            // The session start is shown only inside the reported range. For example, a reset at
            // 14:05 today falls inside a default full-day range for today and is printed, while a
            // reset from yesterday is left out.
            DateTime? sessionStartForReport = (sessionStart.HasValue && sessionStart.Value >= from && sessionStart.Value <= to)
                ? sessionStart
                : null;

            // QuestPDF builds the document from the header, content and footer descriptors below;
            // GeneratePdf renders it and writes it to the destination path.
            Document.Create(document =>
            {
                document.Page(page =>
                {
                    page.Size(PageSizes.Letter);
                    page.Margin(36);
                    page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));

                    page.Header().PaddingBottom(12).Column(column =>
                    {
                        column.Spacing(2);
                        column.Item().Text("BelteLin").FontSize(22).Bold();
                        column.Item().Text("PLAYBACK REPORT").FontSize(11).SemiBold().FontColor(Colors.Grey.Darken1);
                    });

                    page.Content().Column(column =>
                    {
                        column.Spacing(12);

                        if (!string.IsNullOrWhiteSpace(eventType) ||
                            !string.IsNullOrWhiteSpace(eventName) ||
                            !string.IsNullOrWhiteSpace(network) ||
                            !string.IsNullOrWhiteSpace(venue) ||
                            !string.IsNullOrWhiteSpace(producer) ||
                            !string.IsNullOrWhiteSpace(notes))
                        {
                            column.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(info =>
                            {
                                info.Spacing(4);

                                if (!string.IsNullOrWhiteSpace(eventName))
                                    info.Item().Text(eventName).FontSize(14).SemiBold();

                                if (!string.IsNullOrWhiteSpace(eventType))
                                    AddInfoLine(info, "Event Type / Sport", eventType);

                                if (!string.IsNullOrWhiteSpace(network))
                                    AddInfoLine(info, "Network / Platform", network);

                                if (!string.IsNullOrWhiteSpace(venue))
                                    AddInfoLine(info, "Venue", venue);

                                if (!string.IsNullOrWhiteSpace(producer))
                                    AddInfoLine(info, "Producer", producer);

                                if (!string.IsNullOrWhiteSpace(notes))
                                    AddInfoLine(info, "Notes", notes);
                            });
                        }

                        column.Item().Text(text =>
                        {
                            text.Span("Report Period: ").SemiBold();
                            text.Span(reportPeriod);
                        });

                        if (sessionStartForReport.HasValue)
                        {
                            column.Item().Text(text =>
                            {
                                text.Span("Show Session Started: ").SemiBold();
                                text.Span(sessionStartForReport.Value.ToString("MMMM d, yyyy h:mm:ss tt"));
                            });
                        }

                        column.Item().Background(Colors.Grey.Lighten3).Padding(10).Row(row =>
                        {
                            row.RelativeItem().Column(summary =>
                            {
                                summary.Item().Text(rows.Count.ToString()).FontSize(14).Bold();
                                summary.Item().Text("Unique Clips");
                            });

                            row.RelativeItem().Column(summary =>
                            {
                                summary.Item().Text(totalPlays.ToString()).FontSize(14).Bold();
                                summary.Item().Text("Total Plays");
                            });

                            row.RelativeItem().Column(summary =>
                            {
                                summary.Item().Text(FormatDuration(totalSeconds)).FontSize(14).Bold();
                                summary.Item().Text("Total Playback");
                            });
                        });

                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // The clip name takes a 3.4 relative share. Clip ID, plays and
                                // duration get fixed point widths, and the two time columns split
                                // the rest equally.
                                columns.RelativeColumn(3.4f);
                                columns.ConstantColumn(54);
                                columns.ConstantColumn(44);
                                columns.ConstantColumn(72);
                                columns.RelativeColumn(1.65f);
                                columns.RelativeColumn(1.65f);
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCellStyle).Text("Clip");
                                header.Cell().Element(HeaderCellStyle).Text("Clip ID");
                                header.Cell().Element(HeaderCellStyle).AlignCenter().Text("Plays");
                                header.Cell().Element(HeaderCellStyle).AlignCenter().Text("Duration");
                                header.Cell().Element(HeaderCellStyle).Text("First Played");
                                header.Cell().Element(HeaderCellStyle).Text("Last Played");
                            });

                            foreach (var row in rows)
                            {
                                // Falls back to the key (clip ID or source path) when no display
                                // name was ever logged for the clip.
                                table.Cell().Element(DataCellStyle).Text(string.IsNullOrWhiteSpace(row.DisplayName) ? row.Key : row.DisplayName);
                                table.Cell().Element(DataCellStyle).Text(row.ClipId);
                                table.Cell().Element(DataCellStyle).AlignCenter().Text(row.PlayCount.ToString());
                                table.Cell().Element(DataCellStyle).AlignCenter().Text(FormatDuration(row.TotalActualSeconds));
                                // Only the time of day is printed here, so the date of first and
                                // last play does not appear in the table.
                                table.Cell().Element(DataCellStyle).Text(row.FirstPlayedAt.ToString("h:mm:ss tt"));
                                table.Cell().Element(DataCellStyle).Text(row.LastPlayedAt.ToString("h:mm:ss tt"));
                            }
                        });
                    });

                    page.Footer().PaddingTop(10).BorderTop(1).BorderColor(Colors.Grey.Lighten2).Row(row =>
                    {
                        row.RelativeItem().Text($"Generated by BelteLin • {DateTime.Now:MMMM d, yyyy h:mm tt}")
                            .FontSize(8)
                            .FontColor(Colors.Grey.Darken1);

                        row.ConstantItem(100).AlignRight().Text(text =>
                        {
                            text.Span("Page ").FontSize(8);
                            text.CurrentPageNumber().FontSize(8);
                        });
                    });
                });
            }).GeneratePdf(destination);
        }

        /// <summary>
        /// The same day gives e.g. "March 4, 2024 • 12:00 AM - 11:59 PM". Different days print both
        /// full dates, each with its time.
        /// </summary>
        private static string FormatReportPeriod(DateTime from, DateTime to)
        {
            if (from.Date == to.Date)
            {
                return $"{from:MMMM d, yyyy} • {from:h:mm tt} - {to:h:mm tt}";
            }

            return $"{from:MMMM d, yyyy h:mm tt} - {to:MMMM d, yyyy h:mm tt}";
        }

        /// <summary>
        /// Passed to Element so every header cell shares one dark background, padding and white
        /// 8-point semi-bold text.
        /// </summary>
        private static IContainer HeaderCellStyle(IContainer container)
        {
            return container
                .Background(Colors.Grey.Darken2)
                .PaddingVertical(6)
                .PaddingHorizontal(4)
                .DefaultTextStyle(x => x.FontSize(8).SemiBold().FontColor(Colors.White));
        }

        private static IContainer DataCellStyle(IContainer container)
        {
            return container
                .BorderBottom(1)
                .BorderColor(Colors.Grey.Lighten2)
                .PaddingVertical(5)
                .PaddingHorizontal(4)
                .DefaultTextStyle(x => x.FontSize(8));
        }

        /// <summary>
        /// Writes one "Label: value" line into the details box with only the label in semi-bold.
        /// </summary>
        private static void AddInfoLine(ColumnDescriptor column, string label, string value)
        {
            column.Item().Text(text =>
            {
                text.Span(label + ": ").SemiBold();
                text.Span(value);
            });
        }

        /// <summary>
        /// Reads the combo box text, so a typed value is used as well as a picked item; null
        /// becomes an empty string.
        /// </summary>
        private string GetEventTypeText()
        {
            return CbEventType.Text?.Trim() ?? "";
        }

        /// <summary>
        /// Returns the greatest parsable start time rather than the last line, so row order in the
        /// file does not matter. A missing file, no valid rows or any read error gives null, and
        /// the report then omits the session line.
        /// </summary>
        private DateTime? GetLatestSessionStart(string logsDir)
        {
            try
            {
                var sessionFile = Path.Combine(logsDir, "show_sessions.csv");
                if (!File.Exists(sessionFile))
                    return null;

                DateTime? latest = null;
                bool firstLine = true;

                foreach (var line in File.ReadLines(sessionFile))
                {
                    if (firstLine)
                    {
                        firstLine = false;
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    var parts = ParseCsvLine(line);
                    if (parts.Count < 1)
                        continue;

                    if (!DateTime.TryParse(parts[0], out var startedAt))
                        continue;

                    if (!latest.HasValue || startedAt > latest.Value)
                        latest = startedAt;
                }

                return latest;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Shell-executing a folder path opens it in the system file browser. A missing folder
        /// returns early, and any failure is swallowed because the export has already succeeded.
        /// </summary>
        private static void OpenContainingFolder(string filePath)
        {
            try
            {
                var folder = Path.GetDirectoryName(filePath);
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    return;

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch
            {
                // non-fatal
            }
        }

        /// <summary>
        /// Tries invariant culture first, so "12.5" reads as 12.5 in any locale. It then falls back
        /// to the current culture, e.g. "12,5" under a comma-decimal culture. Blank or unparsable
        /// text gives 0, which adds no time but still counts the play.
        /// </summary>
        private static double TryParseDouble(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariantResult))
                return invariantResult;

            if (double.TryParse(value, out var fallbackResult))
                return fallbackResult;

            return 0;
        }

        /// <summary>
        /// Seconds are truncated, not rounded. Examples: 0 or less gives "00:00", 75.4 gives
        /// "01:15", and 3725 gives "1:02:05". Minutes are zero-padded only when there are no hours.
        /// </summary>
        private static string FormatDuration(double seconds)
        {
            if (seconds <= 0)
                return "00:00";

            var ts = TimeSpan.FromSeconds(seconds);

            if (ts.TotalHours >= 1)
                return $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}";

            return $"{(int)ts.TotalMinutes:00}:{ts.Seconds:00}";
        }

        /// <summary>
        /// Splits one line on commas outside quotes. Inside quotes, a doubled quote yields one
        /// literal quote, and a lone quote ends the quoted part. It never fails: an empty line
        /// yields one empty field. For example, a,"b,c","""" gives a, then b,c, then a single
        /// quote.
        /// </summary>
        private static List<string> ParseCsvLine(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (inQuotes)
                {
                    if (c == '"')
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
                        current.Append(c);
                    }
                }
                else
                {
                    if (c == ',')
                    {
                        fields.Add(current.ToString());
                        current.Clear();
                    }
                    else if (c == '"')
                    {
                        inQuotes = true;
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
            }

            fields.Add(current.ToString());
            return fields;
        }

        /// <summary>
        /// Quotes a value only when it holds a comma, quote, CR or LF, doubling any inner quotes;
        /// ParseCsvLine undoes this. Null and empty both give an empty field.
        /// </summary>
        private static string CsvEsc(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";

            return value;
        }
    }
}
