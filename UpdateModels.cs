using System;
using System.Diagnostics;

namespace BroadcastPlayout
{
    /// <summary>
    /// UpdateAvailableInfo
    /// ------------------
    /// ROLE:
    /// - Read-only data contract
    /// - Represents an update that is ready to run
    /// </summary>
    public sealed record UpdateAvailableInfo(
        Version LatestVersion,
        string InstallerPath,
        string ReleaseNotesUrl)
    {
        /// <summary>
        /// Starts the already-downloaded installer.
        /// </summary>
        public void RunInstaller()
        {
            // UseShellExecute lets the shell open the file by its association, e.g. an .msi
            // through the installer service.
            Process.Start(new ProcessStartInfo
            {
                FileName = InstallerPath,
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// UpdateManifest
    /// --------------
    /// Describes the latest published release.
    /// </summary>
    public sealed class UpdateManifest
    {
        public string? Product { get; set; }
        /// <summary>
        /// A string here, while UpdateAvailableInfo carries a parsed Version.
        /// </summary>
        public string? LatestVersion { get; set; }
        public string? ReleasedUtc { get; set; }

        public string? DownloadUrl { get; set; }
        /// <summary>
        /// Hex or other format is not fixed by this type; whatever consumes it must agree on the
        /// encoding.
        /// </summary>
        public string? Sha256 { get; set; }
        public string? ReleaseNotesUrl { get; set; }

        public bool Mandatory { get; set; }
    }
}
