using System;
using System.Threading;
using System.Windows;
using BroadcastPlayout;

namespace BelteLin
{
    public partial class UpdateDownloadWindow : Window
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public bool WasSuccessful { get; private set; }
        public UpdateAvailableInfo? DownloadInfo { get; private set; }

        public UpdateDownloadWindow(UpdateService service, UpdateService.UpdateOffer offer)
        {
            InitializeComponent();

            StatusText.Text = $"Downloading version {offer.LatestVersion}…";

            // Cancel (IsCancel, so Esc too) and the title bar both close the window; closing
            // cancels the download.
            Closed += (_, __) => _cts.Cancel();

            Loaded += async (_, __) =>
            {
                UpdateAvailableInfo? info;
                try
                {
                    // The Progress is created on the UI thread, so its reports update the bar there.
                    info = await service.DownloadOfferAsync(offer, new Progress<double>(p => Bar.Value = p), _cts.Token);
                }
                catch (Exception ex)
                {
                    // After a cancel the window is already closed and there is nothing to show.
                    if (!_cts.IsCancellationRequested)
                        StatusText.Text = "Download failed: " + ex.Message;
                    return;
                }

                if (_cts.IsCancellationRequested)
                    return;

                // DownloadOfferAsync returns null only when the file's SHA-256 does not match the
                // offer's.
                if (info == null)
                {
                    StatusText.Text = "Download failed: the file's SHA-256 checksum does not match.";
                    return;
                }

                DownloadInfo = info;
                WasSuccessful = true;
                DialogResult = true;
            };
        }
    }
}
