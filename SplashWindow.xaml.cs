/*
 * Shows a startup window with the running executable's version, then fades its opacity to zero and
 * closes it. ShowForThenFadeAsync shows the window, waits a minimum time and fades from full
 * opacity, while FadeOutAndCloseAsync fades from whatever the current opacity is. Both wait on an
 * animation's Completed event through a TaskCompletionSource.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace BroadcastPlayout
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
            VersionText.Text = GetAppVersion();
        }

        /// <summary>
        /// Returns "v" plus the version text, or "v?" when the module path or both version fields
        /// are empty or reading them throws.
        /// </summary>
        private static string GetAppVersion()
        {
            try
            {
                // 1) Try InformationalVersion first (strongest for ClickOnce)
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(exePath))
                    return "v?";

                var vi = FileVersionInfo.GetVersionInfo(exePath);

                // ProductVersion typically carries the informational version
                var info = vi.ProductVersion;

                // 2) Fallback to FileVersion if ProductVersion is missing
                if (string.IsNullOrWhiteSpace(info))
                    info = vi.FileVersion;

                if (string.IsNullOrWhiteSpace(info))
                    return "v?";

                return "v" + info;
            }
            catch
            {
                return "v?";
            }
        }

        /// <summary>
        /// Fades the splash window to fully black then closes it.
        /// </summary>
        public Task FadeOutAndCloseAsync(int fadeMs = 350)
        {
            var tcs = new TaskCompletionSource<bool>();

            // FillBehavior.Stop removes the animated value after completion, and Opacity snaps
            // back to its base value. The Completed handler therefore sets 0 explicitly before
            // closing to avoid a visible flash.
            var anim = new DoubleAnimation
            {
                From = Opacity,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(fadeMs),
                FillBehavior = FillBehavior.Stop
            };

            anim.Completed += (_, __) =>
            {
                try
                {
                    Opacity = 0.0;
                    Close();
                }
                catch { /* ignore */ }

                // Set outside the try so the returned task completes even if Close throws.
                tcs.TrySetResult(true);
            };

            BeginAnimation(OpacityProperty, anim);
            return tcs.Task;
        }
        /// <summary>
        /// Shows the splash for a minimum duration then fades out and closes.
        /// </summary>
        public async Task ShowForThenFadeAsync(int minMs, int fadeMs)
        {
            Show();
            Activate();

            // When called on the UI thread, the await resumes there, so the animation and Close
            // run on the dispatcher thread.
            await Task.Delay(minMs);

            var tcs = new TaskCompletionSource<bool>();

            var anim = new DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(fadeMs),
                FillBehavior = FillBehavior.Stop
            };

            anim.Completed += (_, __) => tcs.TrySetResult(true);

            BeginAnimation(OpacityProperty, anim);
            await tcs.Task;

            // Needed for the same reason as in FadeOutAndCloseAsync; here an exception from Close
            // reaches the awaiting caller.
            Opacity = 0.0;
            Close();
        }
    }
}
