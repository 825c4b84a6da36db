/*
 * Shows one audio file's waveform in a popup and lets the user set IN and OUT marks, either with
 * the Mark buttons at the last hovered position or by dragging markers in WaveformView. On load
 * the window checks the file, reads its duration, builds peak and zero-crossing data on worker
 * threads, fills the view, and then enables the buttons and starts a 50 ms timer that polls
 * PlayheadProvider. Button marks go through ApplyMarks, while drag marks arrive through the view's
 * MarksChanged event. Both paths refresh the marks and length text and pass the new pair to the
 * owner's callback. WaveformView maps time to X linearly across its width, snaps dragged marks to
 * nearby zero crossings, and records marker pill rectangles while rendering so that a mouse-down
 * can hit-test them.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BroadcastPlayout
{
    public partial class WaveformPopup : Window
    {
        /// <summary>
        /// Checked for existence and read only in the Loaded handler; the constructor just displays
        /// it.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// Initial marks, pushed into the view only after loading finishes; later edits change the
        /// view, not these fields.
        /// </summary>
        private readonly TimeSpan? _inPoint;
        private readonly TimeSpan? _outPoint;
        /// <summary>
        /// Owner callback, may be null; it receives the pair after clamping, from both the buttons
        /// and dragging.
        /// </summary>
        private readonly Action<TimeSpan?, TimeSpan?>? _onMarksChanged;

        /// <summary>
        /// Null while no timer runs; StartPlayheadTimer treats a non-null value as already started.
        /// </summary>
        private DispatcherTimer? _playheadTimer;
        /// <summary>
        /// Set in OnClosed so that the async load, which can resume after the window has closed,
        /// does not start the timer.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Polled on every timer tick; a null provider or a null result shows dashes and removes
        /// the playhead line.
        /// </summary>
        public Func<TimeSpan?>? PlayheadProvider { get; set; }

        public WaveformPopup(string filePath, TimeSpan? inPoint, TimeSpan? outPoint, Action<TimeSpan?, TimeSpan?>? onMarksChanged = null)
        {
            InitializeComponent();
            // The buttons stay off until the load succeeds, because the mark handlers need a
            // nonzero Duration and the view events are wired only then.
            MarkInBtn.IsEnabled = false;
            MarkOutBtn.IsEnabled = false;

            _filePath = filePath;
            _inPoint = inPoint;
            _outPoint = outPoint;
            _onMarksChanged = onMarksChanged;

            FileNameText.Text = System.IO.Path.GetFileName(filePath);
            InfoText.Text = filePath;

            // All file work is deferred to Loaded, so a failure can show a message owned by this
            // window and close it.
            Loaded += WaveformPopup_Loaded;
        }

        private void StartPlayheadTimer()
        {
            // A popup closed while its waveform was still loading starts no timer.
            if (_playheadTimer != null || _closed) return;
            // Background priority lets input and rendering go first; 50 ms gives at most 20
            // playhead updates a second.
            _playheadTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
            _playheadTimer.Tick += (_, __) =>
            {
                // DispatcherTimer ticks on the UI thread, so the provider runs there and may touch
                // UI state.
                var t = PlayheadProvider?.Invoke();
                // The marks summary stays; the playhead follows it.
                MarksText.Text = FormatMarks(WaveView.Duration, WaveView.InPoint, WaveView.OutPoint) +
                    (t.HasValue ? $"   PLAYHEAD: {t.Value:mm\\:ss\\.f}" : "   PLAYHEAD: ------");
                // PlayheadTime is registered with AffectsRender, so this assignment alone causes
                // the view to repaint.
                WaveView.PlayheadTime = t;
            };
            _playheadTimer.Start();
        }

        private void StopPlayheadTimer()
        {
            // Exceptions from Stop are swallowed; clearing the field allows a new timer later, but
            // after close _closed blocks one.
            try { _playheadTimer?.Stop(); } catch { }
            _playheadTimer = null;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set before stopping so that any load continuation still pending sees the window as
            // closed.
            _closed = true;
            StopPlayheadTimer();
            base.OnClosed(e);
        }

        private void MarkIn_Click(object sender, RoutedEventArgs e)
        {
            // Because OnMouseLeave does not clear HoverTime, the IN point is the last position
            // hovered inside the view; before any hover it is zero.
            if (WaveView is null) return;
            // Duration stays zero until loading completes, so clicks before then do nothing.
            if (WaveView.Duration.TotalSeconds <= 0) return;

            var newIn = WaveView.HoverTime ?? TimeSpan.Zero;
            ApplyMarks(newIn, WaveView.OutPoint);
        }

        private void MarkOut_Click(object sender, RoutedEventArgs e)
        {
            if (WaveView is null) return;
            if (WaveView.Duration.TotalSeconds <= 0) return;

            // With no hover yet, OUT defaults to the end of the file. Neither button path goes
            // through zero-crossing snapping.
            var newOut = WaveView.HoverTime ?? WaveView.Duration;
            ApplyMarks(WaveView.InPoint, newOut);
        }

        /// <summary>
        /// Clamps both marks into [0, duration], drops OUT when it is not after IN, pushes the pair
        /// into the view, refreshes both texts and notifies the owner. Example: duration 3:00, IN
        /// 1:10, new OUT 0:50 → OUT becomes null, so the view shows no OUT and the length runs to
        /// the end.
        /// </summary>
        private void ApplyMarks(TimeSpan? newIn, TimeSpan? newOut)
        {
            var dur = WaveView.Duration;

            // clamp in case the hover time is slightly out of range
            if (newIn.HasValue)
            {
                var v = newIn.Value;
                if (v < TimeSpan.Zero) v = TimeSpan.Zero;
                if (v > dur) v = dur;
                newIn = v;
            }

            if (newOut.HasValue)
            {
                var v = newOut.Value;
                if (v < TimeSpan.Zero) v = TimeSpan.Zero;
                if (v > dur) v = dur;
                newOut = v;
            }

            // ensure OUT > IN (small safety rule)
            if (newIn.HasValue && newOut.HasValue && newOut.Value <= newIn.Value)
                newOut = null;

            // push into view
            WaveView.InPoint = newIn;
            // Both are AffectsRender dependency properties, so the view repaints from these
            // setters as well as from the InvalidateVisual call below.
            WaveView.OutPoint = newOut;

            // Must come after the view properties are set, since it reads the marks back from
            // WaveView rather than from the arguments.
            UpdateEffectiveLenText();

            // update UI text
            MarksText.Text = FormatMarks(dur, newIn, newOut);

            // notify whoever owns this popup
            _onMarksChanged?.Invoke(newIn, newOut);

            // repaint markers
            WaveView.InvalidateVisual();
        }

        /// <summary>
        /// Length between the effective marks: a missing IN counts as 0 and a missing OUT as the
        /// end. Example: duration 3:00, IN 0:30, no OUT → 2:30.0.
        /// </summary>
        private void UpdateEffectiveLenText()
        {
            if (WaveView is null) return;

            var dur = WaveView.Duration;
            if (dur <= TimeSpan.Zero)
            {
                // Shown before loading finishes, when Duration is still zero.
                EffectiveLenText.Text = "LEN: —";
                return;
            }

            TimeSpan inT = WaveView.InPoint ?? TimeSpan.Zero;
            TimeSpan outT = WaveView.OutPoint ?? dur;

            // clamp & sanity
            if (inT < TimeSpan.Zero) inT = TimeSpan.Zero;
            if (outT < TimeSpan.Zero) outT = TimeSpan.Zero;
            if (inT > dur) inT = dur;
            if (outT > dur) outT = dur;

            // Example: duration 120 s, IN 100 s, OUT 90 s → OUT becomes 120 s, giving a length of
            // 20 s.
            if (outT <= inT)
                outT = dur; // fall back if user crossed them

            var len = outT - inT;
            if (len < TimeSpan.Zero) len = TimeSpan.Zero;

            // Same minutes:seconds.tenths form as FormatMarks; tenths come from integer division
            // of milliseconds. Example: 150.37 s → "02:30.3".
            EffectiveLenText.Text = $"   LENGTH: {(int)len.TotalMinutes:00}:{len.Seconds:00}.{len.Milliseconds / 100}";
        }


        /// <summary>
        /// This async void handler keeps every awaited step inside try, so failures become a
        /// message box and a close rather than an unhandled exception.
        /// </summary>
        private async void WaveformPopup_Loaded(object sender, RoutedEventArgs e)
        {
            // A blank or missing path closes the window before any overlay or timer is set up.
            if (string.IsNullOrWhiteSpace(_filePath) || !File.Exists(_filePath))
            {
                MessageBox.Show(this, $"File not found:\n{_filePath}", "Waveform", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }

            // Always hidden again in finally, whether loading succeeds, fails, or the window is
            // closed.
            LoadingOverlay.Visibility = Visibility.Visible;

            try
            {
                // Duration first (fast-ish)
                TimeSpan duration;
                // The reader is opened only for TotalTime and disposed at once; the heavy passes
                // open the file again on their own.
                using (var reader = new AudioFileReader(_filePath))
                    duration = reader.TotalTime;

                // Heavy work off the UI thread
                var waveform = await Task.Run(() =>
                    WaveformBuilder.Build(_filePath, targetPoints: 1600, maxZeroCrossings: 100000, zeroStrideFrames: 8)
                );

                // Peaks render even while Duration is still zero; markers and the playhead wait
                // for Duration.
                WaveView.Peaks = waveform.Peaks;

                // ZeroCrossingBuilder streams the file again on a worker thread and records
                // channel-0 sign changes, at most 20000 of them, one per window of at least 64
                // samples.
                var crossings = await Task.Run(() =>
                    ZeroCrossingBuilder.BuildZeroCrossings(_filePath, 20000, 64)
                );

                // Set after the awaits; mouse handling, TimeToX and the marker drawing all stay
                // inert until this is nonzero.
                WaveView.Duration = duration;

                // SnapTimeToNearestZero searches this array with Array.BinarySearch, so it needs
                // times in ascending order; as a plain property it takes effect on the next drag,
                // not by repainting.
                WaveView.ZeroCrossingsSec = waveform.ZeroCrossingsSec;
                WaveView.SnapToZeroCrossings = true;
                WaveView.InPoint = _inPoint;
                WaveView.OutPoint = _outPoint;
                // Text starts from the constructor marks; the timer later appends the playhead to
                // this same summary.
                MarksText.Text = FormatMarks(duration, _inPoint, _outPoint);

                // Mouse events come in on the UI thread, so Invoke runs at once; NaN from
                // OnMouseLeave hides the hover line, and any other X is clamped to the view width.
                WaveView.HoverXChanged += x =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (double.IsNaN(x))
                        {
                            HoverLine.Visibility = Visibility.Collapsed;
                            return;
                        }

                        HoverLine.Visibility = Visibility.Visible;
                        if (x < 0) x = 0;
                        if (x > WaveView.ActualWidth) x = WaveView.ActualWidth;

                        HoverLine.X1 = x;
                        HoverLine.X2 = x;
                        HoverLine.Y1 = 0;
                        HoverLine.Y2 = WaveView.ActualHeight;
                    });
                };

                // Enabled only here, once Duration, Peaks and marks are all in the view.
                MarkInBtn.IsEnabled = true;
                MarkOutBtn.IsEnabled = true;

                // Raised on every drag move, so the owner is notified many times per drag; the
                // view invalidates itself, so no repaint call is needed here.
                WaveView.MarksChanged += (newIn, newOut) =>
                {
                    MarksText.Text = FormatMarks(WaveView.Duration, newIn, newOut);

                    UpdateEffectiveLenText();

                    // push changes into the engine immediately
                    _onMarksChanged?.Invoke(newIn, newOut);
                };

                UpdateEffectiveLenText();

                // Started last, so the playhead text is never written before the marks text
                // exists; it does nothing if the window was closed during loading.
                StartPlayheadTimer();

            }
            catch (Exception ex)
            {
                // Any exception from opening, decoding or building lands here; the window then
                // closes, and finally still hides the overlay.
                MessageBox.Show(this, $"Failed to load waveform:\n{ex.Message}", "Waveform", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Formats duration and marks as mm:ss.t, with "—" for a missing mark. Example: IN 75.25 s
        /// → "01:15.2"; minutes are truncated, so 100 minutes or more show three digits.
        /// </summary>
        private static string FormatMarks(TimeSpan duration, TimeSpan? inPt, TimeSpan? outPt)
        {
            string d = $"{(int)duration.TotalMinutes:00}:{duration.Seconds:00}.{(duration.Milliseconds / 100)}";
            string fi = inPt.HasValue ? $"{(int)inPt.Value.TotalMinutes:00}:{inPt.Value.Seconds:00}.{(inPt.Value.Milliseconds / 100)}" : "—";
            string fo = outPt.HasValue ? $"{(int)outPt.Value.TotalMinutes:00}:{outPt.Value.Seconds:00}.{(outPt.Value.Milliseconds / 100)}" : "—";
            return $"Duration: {d}   IN: {fi}   OUT: {fo}";
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }

/// <summary>
/// Custom-drawn element: peaks, duration, marks and playhead are render-affecting dependency
/// properties, and left-button dragging moves the IN or OUT marker.
/// </summary>
public sealed class WaveformView : FrameworkElement
    {
        /// <summary>
        /// Filled by DrawMarker during each render, 12 px larger on each side than the drawn pill,
        /// and read by OnMouseLeftButtonDown for hit-testing.
        /// </summary>
        private Rect? _inPillRect;
        private Rect? _outPillRect;

        /// <summary>
        /// Which marker, if any, is being dragged between mouse-down and mouse-up.
        /// </summary>
        private enum DragTarget { None, In, Out }
        private DragTarget _dragging = DragTarget.None;

        /// <summary>
        /// A click or hover within 8 px on either side of a marker line counts as a hit on it.
        /// </summary>
        private const double HitPx = 8.0;
/// <summary>
/// Default true; when false, dragged marks keep the exact time under the pointer.
/// </summary>
public static readonly DependencyProperty SnapToZeroCrossingsProperty =
    DependencyProperty.Register(
        nameof(SnapToZeroCrossings),
        typeof(bool),
        typeof(WaveformView),
        new FrameworkPropertyMetadata(true));

public bool SnapToZeroCrossings
{
    get => (bool)GetValue(SnapToZeroCrossingsProperty);
    set => SetValue(SnapToZeroCrossingsProperty, value);
}

/// <summary>
/// Crossing times in seconds, in ascending order for the binary search; null or empty turns
/// snapping off.
/// </summary>
public double[]? ZeroCrossingsSec { get; set; }

// Snap radius should be tighter than your marker hit test if you want precise editing.
private static readonly TimeSpan SnapRadius = TimeSpan.FromMilliseconds(8);

        /// <summary>
        /// Updated on every mouse move over the view and never cleared, so it keeps the last
        /// position after the pointer leaves.
        /// </summary>
        public TimeSpan? HoverTime { get; private set; }

public event Action<TimeSpan?>? HoverTimeChanged;

/// <summary>
/// Raw X in the view's own coordinates, or NaN when the pointer leaves.
/// </summary>
public event Action<double>? HoverXChanged;

        /// <summary>
        /// IN is checked first, so where the two inflated pills overlap the IN marker wins.
        /// </summary>
        private DragTarget HitTestPills(Point p)
        {
            if (_inPillRect.HasValue && _inPillRect.Value.Contains(p))
                return DragTarget.In;

            if (_outPillRect.HasValue && _outPillRect.Value.Contains(p))
                return DragTarget.Out;

            return DragTarget.None;
        }

                /// <summary>
                /// One amplitude per drawn column, clamped to 0..1 when rendering.
                /// </summary>
                public float[]? Peaks
        {
            get => (float[]?)GetValue(PeaksProperty);
            set => SetValue(PeaksProperty, value);
        }

        /// <summary>
        /// Zero disables marker drawing, the playhead and all mouse interaction.
        /// </summary>
        public TimeSpan Duration
        {
            get => (TimeSpan)GetValue(DurationProperty);
            set => SetValue(DurationProperty, value);
        }

        /// <summary>
        /// Null means no mark; the OUT property below follows the same rule.
        /// </summary>
        public TimeSpan? InPoint
        {
            get => (TimeSpan?)GetValue(InPointProperty);
            set => SetValue(InPointProperty, value);
        }

        public TimeSpan? OutPoint
        {
            get => (TimeSpan?)GetValue(OutPointProperty);
            set => SetValue(OutPointProperty, value);
        }
        /// <summary>
        /// Raised only by dragging; setting InPoint or OutPoint directly does not raise it.
        /// </summary>
        public event Action<TimeSpan?, TimeSpan?>? MarksChanged;


        /// <summary>
        /// Focusable so that the Focus call on mouse-down can take keyboard focus.
        /// </summary>
        public WaveformView()
        {
            Focusable = true;
        }

        public static readonly DependencyProperty PeaksProperty =
            DependencyProperty.Register(nameof(Peaks), typeof(float[]), typeof(WaveformView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty DurationProperty =
            DependencyProperty.Register(nameof(Duration), typeof(TimeSpan), typeof(WaveformView),
                new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty InPointProperty =
            DependencyProperty.Register(nameof(InPoint), typeof(TimeSpan?), typeof(WaveformView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty OutPointProperty =
            DependencyProperty.Register(nameof(OutPoint), typeof(TimeSpan?), typeof(WaveformView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Smallest spacing that dragging keeps between IN and OUT.
        /// </summary>
        private static readonly TimeSpan MinGap = TimeSpan.FromMilliseconds(50);
        
        public static readonly DependencyProperty PlayheadTimeProperty =
            DependencyProperty.Register(
                nameof(PlayheadTime),
                typeof(TimeSpan?),
                typeof(WaveformView),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public TimeSpan? PlayheadTime
        {
            get => (TimeSpan?)GetValue(PlayheadTimeProperty);
            set => SetValue(PlayheadTimeProperty, value);
        }

        

        /// <summary>
        /// Draws peaks as vertical lines spread evenly over the width, then the playhead, then the
        /// markers, which are drawn last and so sit on top. Example: 1600 peaks in 800 px → peak i
        /// at x = 800·i/1599.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            var rect = new Rect(0, 0, ActualWidth, ActualHeight);
            // Tiny layouts draw nothing, and the pill rectangles keep their old values.
            if (rect.Width <= 4 || rect.Height <= 4) return;

            var peaks = Peaks;
            if (peaks == null || peaks.Length == 0)
            {
                DrawCenteredText(dc, "No waveform");
                return;
            }

            var centerY = rect.Height / 2.0;
            // Peaks use 90% of the height in total, leaving a 5% margin at the top and bottom.
            var halfH = (rect.Height * 0.45);

            var pen = new Pen(new SolidColorBrush(Color.FromRgb(170, 170, 170)), 1.0);
            pen.Freeze();

            int n = peaks.Length;
            for (int i = 0; i < n; i++)
            {
                double x = (rect.Width * i) / (n - 1.0);
                double a = Math.Clamp(peaks[i], 0f, 1f);

                double y1 = centerY - (a * halfH);
                double y2 = centerY + (a * halfH);

                dc.DrawLine(pen, new Point(x, y1), new Point(x, y2));
                
                _inPillRect = null;
                _outPillRect = null;
            }

            // Keep playhead drawing; the timer updates PlayheadTime (read-only here)
            if (PlayheadTime.HasValue && Duration.TotalSeconds > 0)
            {
                // TimeToX clamps the ratio, so a playhead past either end is drawn at that edge.
                var x = TimeToX(PlayheadTime.Value);
                var pen2 = new Pen(
                    new SolidColorBrush(Color.FromArgb(200, 120, 180, 255)),
                    1.5);
                pen2.Freeze();

                dc.DrawLine(pen2,
                    new Point(x, 0),
                    new Point(x, ActualHeight));
            }


            // Markers
            if (Duration.TotalSeconds > 0)
            {
                // DrawMarker also records the pill hit rectangles, so an unset mark leaves no pill
                // to grab.
                if (InPoint.HasValue)
                    DrawMarker(dc, InPoint.Value, Duration, rect, Color.FromRgb(80, 220, 140), "IN");

                if (OutPoint.HasValue)
                    DrawMarker(dc, OutPoint.Value, Duration, rect, Color.FromRgb(255, 120, 120), "OUT");
            }
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Only the hover line is hidden; HoverTime keeps its last value.
            HoverXChanged?.Invoke(double.NaN);
        }

        /// <summary>
        /// Moves t to the nearest zero crossing if one lies within 8 ms. Example: z = [1.000,
        /// 1.010], t = 1.004 → insertion point 1, lower wins at 4 ms, snaps to 1.000; t = 1.030 →
        /// insertion point 2, lo = hi = 1, 20 ms away, so t is kept.
        /// </summary>
        private TimeSpan SnapTimeToNearestZero(TimeSpan t)
        {
            var z = ZeroCrossingsSec;
            if (!SnapToZeroCrossings || z == null || z.Length == 0 || Duration.TotalSeconds <= 0)
                return t;

            var tSec = t.TotalSeconds;
            // The ends of the file are returned exactly and never move to a crossing.
            if (tSec <= 0) return TimeSpan.Zero;
            if (tSec >= Duration.TotalSeconds) return Duration;

            int idx = Array.BinarySearch(z, tSec);
            if (idx >= 0) return TimeSpan.FromSeconds(z[idx]);

            // The complement of a negative result is the index of the first larger element; lo and
            // hi are clamped so both stay valid at the array ends.
            idx = ~idx;
            int hi = Math.Min(z.Length - 1, idx);
            int lo = Math.Max(0, idx - 1);

            var lower = z[lo];
            var upper = z[hi];

            double candSec = (tSec - lower) <= (upper - tSec) ? lower : upper;
            var cand = TimeSpan.FromSeconds(candSec);

            // Snap only if within radius, otherwise leave as-is
            if (Math.Abs((cand - t).TotalMilliseconds) <= SnapRadius.TotalMilliseconds)
                return cand;

            return t;
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Before loading, moves are ignored, including the hover-line event.
            if (Duration.TotalSeconds <= 0) return;

            var p = e.GetPosition(this);

            HoverXChanged?.Invoke(p.X);

            var t = XToTime(p.X);
            // Hover is updated even during a drag, so a later button click uses where the drag
            // ended.
            HoverTime = t;
            HoverTimeChanged?.Invoke(t);

            // Requiring the button to be pressed stops a stale drag state from moving a marker
            // after the button went up elsewhere.
            if (_dragging != DragTarget.None && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // we’re dragging a line
                var t2 = XToTime(p.X);

                var inPt = InPoint;
                var outPt = OutPoint;

                // Only the dragged mark changes; the other keeps its value and acts as the bound
                // for ClampIn or ClampOut.
                if (_dragging == DragTarget.In)
                    inPt = ClampIn(t2, outPt);
                else if (_dragging == DragTarget.Out)
                    outPt = ClampOut(t2, inPt);

                InPoint = inPt;
                OutPoint = outPt;

                // Fired on each move, with the values just stored.
                MarksChanged?.Invoke(inPt, outPt);

                InvalidateVisual();
                return;
            }

            // not dragging: update cursor based on hover over IN/OUT
            var target = HitTestMarker(p.X);
            // The resize cursor appears only near a marker line; hovering a pill alone does not
            // change the cursor.
            Cursor = (target == DragTarget.None) ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.SizeWE;
        }

        /// <summary>
        /// Starts a drag when the press lands on a pill or near a line; other clicks are left
        /// unhandled.
        /// </summary>
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (Duration.TotalSeconds <= 0) return;

            Focus();
            var p = e.GetPosition(this);

            // Prefer pill drag
            var target = HitTestPills(p);

            // Fallback: line drag
            if (target == DragTarget.None)
                target = HitTestMarker(p.X);

            if (target != DragTarget.None)
            {
                _dragging = target;
                // Capture keeps move and up events coming when the pointer leaves the element;
                // XToTime clamps, so dragging past an edge pins the mark there.
                CaptureMouse();
                e.Handled = true;
            }
        }


        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            if (_dragging != DragTarget.None)
            {
                // Cleared before the capture is released, so any move event raised during release
                // does not drag.
                _dragging = DragTarget.None;
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Example: width 800, duration 80 s, IN 10 s at 100 px, OUT 10.5 s at 105 px, click at 104
        /// → both hit, OUT is 1 px away and wins.
        /// </summary>
        private DragTarget HitTestMarker(double x)
        {
            if (ActualWidth <= 1 || Duration.TotalSeconds <= 0)
                return DragTarget.None;

            double xIn = InPoint.HasValue ? TimeToX(InPoint.Value) : double.NaN;
            double xOut = OutPoint.HasValue ? TimeToX(OutPoint.Value) : double.NaN;

            bool hitIn = InPoint.HasValue && Math.Abs(x - xIn) <= HitPx;
            bool hitOut = OutPoint.HasValue && Math.Abs(x - xOut) <= HitPx;

            // If both are near, pick nearest
            if (hitIn && hitOut)
                return (Math.Abs(x - xIn) <= Math.Abs(x - xOut)) ? DragTarget.In : DragTarget.Out;

            if (hitIn) return DragTarget.In;
            if (hitOut) return DragTarget.Out;
            return DragTarget.None;
        }

        /// <summary>
        /// Linear mapping clamped to [0, duration]. Example: width 800, duration 200 s, x = 200 →
        /// 50 s.
        /// </summary>
        private TimeSpan XToTime(double x)
        {
            var w = ActualWidth;
            if (w <= 1 || Duration.TotalSeconds <= 0) return TimeSpan.Zero;

            double ratio = x / w;
            if (ratio < 0) ratio = 0;
            if (ratio > 1) ratio = 1;

            return TimeSpan.FromSeconds(Duration.TotalSeconds * ratio);
        }

        /// <summary>
        /// Inverse of XToTime, clamped to [0, width]; it returns 0 while there is no layout or no
        /// duration.
        /// </summary>
        private double TimeToX(TimeSpan t)
        {
            var w = ActualWidth;
            if (w <= 1 || Duration.TotalSeconds <= 0) return 0;

            double ratio = t.TotalSeconds / Duration.TotalSeconds;
            if (ratio < 0) ratio = 0;
            if (ratio > 1) ratio = 1;

            return w * ratio;
        }

        /// <summary>
        /// Snapping comes first and the gap rule second, so the gap wins. Example: OUT 10 s,
        /// candidate 9.98 s → IN 9.95 s even if a crossing lies at 9.98 s.
        /// </summary>
        private TimeSpan? ClampIn(TimeSpan candidate, TimeSpan? outPt)
        {
            // Clamp IN to [0 ... dur]
            var t = SnapTimeToNearestZero(ClampToDuration(candidate));


            // Only enforce spacing if we already have an OUT
            if (outPt.HasValue)
            {
                var maxIn = outPt.Value - MinGap;
                // With OUT under 50 ms, IN is held at zero and may end up closer than MinGap.
                if (maxIn < TimeSpan.Zero) maxIn = TimeSpan.Zero;
                if (t > maxIn) t = maxIn;
            }

            return t;
        }

        /// <summary>
        /// Mirror of ClampIn. Example: IN 5 s, candidate 5.01 s → OUT 5.05 s.
        /// </summary>
        private TimeSpan? ClampOut(TimeSpan candidate, TimeSpan? inPt)
        {
            // Clamp OUT to [0 ... dur]
            var t = SnapTimeToNearestZero(ClampToDuration(candidate));


            // Only enforce spacing if we already have an IN
            if (inPt.HasValue)
            {
                var minOut = inPt.Value + MinGap;
                // With IN within 50 ms of the end, OUT is held at the end.
                if (minOut > Duration) minOut = Duration;
                if (t < minOut) t = minOut;
            }

            return t;
        }

        private TimeSpan ClampToDuration(TimeSpan t)
        {
            if (t < TimeSpan.Zero) return TimeSpan.Zero;
            if (t > Duration) return Duration;
            return t;
        }

        /// <summary>
        /// Draws the line, then a label pill to its right; near the right edge the pill flips to
        /// the left. Example: width 800, x = 790, pill 30 px → 826 &gt; 800, so px = 754.
        /// </summary>
        private void DrawMarker(DrawingContext dc, TimeSpan mark, TimeSpan duration, Rect rect, Color color, string label)
        {
            var durSec = duration.TotalSeconds;
            if (durSec <= 0) return;

            double secs = Math.Max(0, Math.Min(durSec, mark.TotalSeconds));
            double x = rect.Width * (secs / durSec);

            var pen = new Pen(new SolidColorBrush(color), 2.0);
            pen.Freeze();
            dc.DrawLine(pen, new Point(x, 0), new Point(x, rect.Height));

            var ft = new FormattedText(
                label,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                10,
                Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            const double pad = 4;

            double pillW = ft.Width + pad * 2;
            double pillH = ft.Height + pad * 2;

            // pill anchored near the top, offset to the right a bit
            double px = x + 6;
            double py = 6;

            // keep it inside the control
            if (px + pillW > rect.Width) px = x - 6 - pillW;
            // A very wide pill on a narrow view is pinned to the left edge and may overlap the
            // line.
            if (px < 0) px = 0;

            var r = new Rect(px, py, pillW, pillH);
            dc.DrawRoundedRectangle(new SolidColorBrush(color), null, r, 6, 6);

            dc.DrawText(ft, new Point(px + pad, py + pad));
            // Example: pill at (754, 6) sized 30×22 → hit area at (742, −6) sized 54×46, easier to
            // grab than the drawn pill.
            var hitR = new Rect(r.X, r.Y, r.Width, r.Height);
            hitR.Inflate(12, 12); // expand outward by 12px on each side

            // The label text decides which hit rectangle is stored, so only the labels IN and OUT
            // can be dragged by their pills.
            if (label == "IN")
                _inPillRect = hitR;
            else if (label == "OUT")
                _outPillRect = hitR;
        }

        private void DrawCenteredText(DrawingContext dc, string text)
        {
            var ft = new FormattedText(
                text,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                13,
                Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // Centered in the element's current size; white text assumes a dark background behind
            // the view.
            dc.DrawText(ft, new Point((ActualWidth - ft.Width) / 2.0, (ActualHeight - ft.Height) / 2.0));
        }
    }
}
