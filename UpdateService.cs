/*
 * Checks a remote JSON manifest for a newer build of the application, downloads the installer into
 * a per-user updates folder and hands its path to the caller. Two flows share the same steps:
 * CheckForUpdatesAndDownloadAsync does everything in one call and returns silently on failure,
 * while CheckOnlyAsync followed by DownloadOfferAsync lets the caller decide between check and
 * download. Each public method holds a process-wide semaphore for its whole run, so these calls
 * never overlap, even across instances. Downloads land in a temporary file that is hashed before
 * it is moved to the final name, so an installer this code places there has passed the hash check
 * whenever the manifest gave one.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BroadcastPlayout;

/// <summary>
/// Instances differ only in the product name and version they compare against; the manifest
/// address, updates folder and gate are static and shared.
/// </summary>
public sealed class UpdateService
{
    // Internal and settable only so the linked tests can point it at a local server.
    internal static Uri ManifestUri =
        new("https://updates.example/updates/latest.json");

    private readonly string _appName;
    private readonly Version _currentVersion;
    /// <summary>
    /// Being static, it serializes the public methods across every instance in the process; a
    /// capacity of one makes it a lock that async code can await.
    /// </summary>
    private static readonly SemaphoreSlim _updateGate = new(1, 1);

    /// <summary>
    /// Raised with fractions from 0 to 1 only by CheckForUpdatesAndDownloadAsync;
    /// DownloadOfferAsync reports through its own progress argument instead.
    /// </summary>
    public event Action<double>? DownloadProgressChanged;

    // ---- Two-phase API (Check only vs Check + Download) ----
    public sealed record UpdateOffer(
        Version LatestVersion,
        Uri DownloadUri,
        string? Sha256,
        string? ReleaseNotesUrl,
        bool Mandatory
    );

    public UpdateService(string appName, Version currentVersion)
    {
        _appName = appName;
        _currentVersion = currentVersion;
    }

    /// <summary>
    /// Runs check, download, verification and move in one pass, so the caller learns of an update
    /// only through onUpdateReadyToInstall. That callback runs while the gate is held, so it must
    /// not await CheckOnlyAsync or DownloadOfferAsync on any instance, which wait on the same gate.
    /// </summary>
    public async Task CheckForUpdatesAndDownloadAsync(
       Func<UpdateAvailableInfo, Task> onUpdateReadyToInstall,
       CancellationToken ct = default)
    {
        // Prevent overlapping update calls
        await _updateGate.WaitAsync(ct).ConfigureAwait(false);
        // The wait sits outside the try, so a cancelled wait throws without releasing a slot it
        // never took.
        try
        {
            UpdateManifest? manifest;
            try { manifest = await FetchManifestAsync(ct).ConfigureAwait(false); }
            catch { return; }

            if (manifest is null) return;

            // A manifest for another product, compared ignoring case, is treated as no update.
            if (!string.Equals(manifest.Product, _appName, StringComparison.OrdinalIgnoreCase))
                return;

            if (!Version.TryParse(manifest.LatestVersion, out var latest)) return;
            // Only a strictly newer version proceeds; Version treats missing parts as lower, so a
            // manifest saying 2.1 counts as older than a current 2.1.0.
            if (latest <= _currentVersion) return;

            if (string.IsNullOrWhiteSpace(manifest.DownloadUrl)) return;

            var updatesDir = GetUpdatesDir();
            Directory.CreateDirectory(updatesDir);

            var downloadUri = new Uri(manifest.DownloadUrl);
            // For a URL path ending in a slash GetFileName gives an empty name and the fallback is
            // used, e.g. app name Player and version 3.1 give PlayerSetup_3.1.exe.
            var fileName = Path.GetFileName(downloadUri.LocalPath);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = $"{_appName}Setup_{latest}.exe";

            var installerPath = Path.Combine(updatesDir, fileName);
            var tempPath = installerPath + ".download";

            // If we already have it and it matches SHA, reuse
            if (File.Exists(installerPath))
            {
                bool ok;
                // A cached installer is reused only if it hashes correctly or the manifest has no
                // hash; a hashing error counts as a mismatch, and the file is then deleted and
                // fetched again.
                try { ok = await VerifySha256IfProvidedAsync(installerPath, manifest.Sha256, ct).ConfigureAwait(false); }
                catch { ok = false; }

                if (ok)
                {
                    await onUpdateReadyToInstall(new UpdateAvailableInfo(latest, installerPath, manifest.ReleaseNotesUrl)).ConfigureAwait(false);
                    return;
                }

                TryDelete(installerPath);
            }

            // Clears a leftover side file from an interrupted earlier run before writing a new
            // one.
            TryDelete(tempPath);

            try
            {
                // Forwards each fraction to DownloadProgressChanged; Progress<T> posts reports
                // asynchronously, so handlers may run on another thread and even after the
                // download has returned.
                var progress = new Progress<double>(p => DownloadProgressChanged?.Invoke(p));
                await DownloadFileAsync(downloadUri, tempPath, progress, ct).ConfigureAwait(false);
            }
            catch
            {
                TryDelete(tempPath);
                return;
            }

            bool shaOk;
            try { shaOk = await VerifySha256IfProvidedAsync(tempPath, manifest.Sha256, ct).ConfigureAwait(false); }
            catch { shaOk = false; }

            if (!shaOk)
            {
                TryDelete(tempPath);
                return;
            }

            // A failed move leaves no temp file and skips the callback, so the caller simply sees
            // no update.
            try
            {
                TryDelete(installerPath);
                File.Move(tempPath, installerPath, overwrite: true);
            }
            catch
            {
                TryDelete(tempPath);
                return;
            }

            try
            {
                // Exceptions from the caller's handler are swallowed like every other failure in
                // this flow.
                await onUpdateReadyToInstall(new UpdateAvailableInfo(latest, installerPath, manifest.ReleaseNotesUrl)).ConfigureAwait(false);
            }
            catch
            {
                // swallow
            }
        }
        finally
        {
            _updateGate.Release();
        }
    }

    /// <summary>
    /// Performs the same checks as the one-call flow without touching disk; a failed fetch and each
    /// failed check return null, so null means either no newer version or a check that could not
    /// complete.
    /// </summary>
    public async Task<UpdateOffer?> CheckOnlyAsync(CancellationToken ct = default)
    {
        await _updateGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            UpdateManifest? manifest;
            try { manifest = await FetchManifestAsync(ct).ConfigureAwait(false); }
            catch { return null; }

            if (manifest is null) return null;

            if (!string.Equals(manifest.Product, _appName, StringComparison.OrdinalIgnoreCase))
                return null;

            if (!Version.TryParse(manifest.LatestVersion, out var latest)) return null;
            if (latest <= _currentVersion) return null;

            if (string.IsNullOrWhiteSpace(manifest.DownloadUrl)) return null;

            var uri = new Uri(manifest.DownloadUrl);

            return new UpdateOffer(
                LatestVersion: latest,
                DownloadUri: uri,
                Sha256: manifest.Sha256,
                ReleaseNotesUrl: manifest.ReleaseNotesUrl,
                Mandatory: manifest.Mandatory);
        }
        finally
        {
            _updateGate.Release();
        }
    }

    /// <summary>
    /// Downloads the installer described by an offer from CheckOnlyAsync. Unlike the one-call flow,
    /// download errors and cancellation are rethrown after the temp file is removed, and errors
    /// while verifying or moving also reach the caller; only a hash mismatch returns null.
    /// </summary>
    public async Task<UpdateAvailableInfo?> DownloadOfferAsync(
        UpdateOffer offer,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        await _updateGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var updatesDir = GetUpdatesDir();
            Directory.CreateDirectory(updatesDir);

            var fileName = Path.GetFileName(offer.DownloadUri.LocalPath);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = $"{_appName}Setup_{offer.LatestVersion}.exe";

            var installerPath = Path.Combine(updatesDir, fileName);

            // Use a unique temp name to avoid collisions between concurrent downloads
            var tempPath = installerPath + "." + Guid.NewGuid().ToString("N") + ".download";

            // If we already have it and it matches SHA, reuse
            if (File.Exists(installerPath))
            {
                var ok = await VerifySha256IfProvidedAsync(installerPath, offer.Sha256, ct).ConfigureAwait(false);
                if (ok)
                {
                    // A reused file still reports completion, so a progress display waiting for
                    // 1.0 finishes.
                    progress?.Report(1.0);
                    return new UpdateAvailableInfo(offer.LatestVersion, installerPath, offer.ReleaseNotesUrl);
                }

                TryDelete(installerPath);
            }

            TryDelete(tempPath);

            // A failed or cancelled download leaves no partial file behind.
            try
            {
                await DownloadFileAsync(offer.DownloadUri, tempPath, progress, ct).ConfigureAwait(false);
            }
            catch
            {
                TryDelete(tempPath);
                throw;
            }

            var shaOk = await VerifySha256IfProvidedAsync(tempPath, offer.Sha256, ct).ConfigureAwait(false);
            if (!shaOk)
            {
                TryDelete(tempPath);
                return null;
            }

            TryDelete(installerPath);
            File.Move(tempPath, installerPath, overwrite: true);

            progress?.Report(1.0);

            return new UpdateAvailableInfo(offer.LatestVersion, installerPath, offer.ReleaseNotesUrl);
        }
        finally
        {
            _updateGate.Release();
        }
    }

    // ---------- manifest + downloads ----------
    private static async Task<UpdateManifest?> FetchManifestAsync(CancellationToken ct)
    {
        // Each call builds its own client with a three-second timeout; a slow or failing server
        // throws, which callers treat as no update.
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(3) };

        // Defeat edge caching, always fresh
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true
        };
        http.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");

        // CDN/WAF is picky about UA/Accept; mimic browser fetch
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Mozilla/5.0 (Windows NT 10.0; Win64; x64) BelteLin/1.1.5");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json,text/plain,*/*");
        http.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en-US,en;q=0.9");

        using var resp = await http.GetAsync(ManifestUri, ct).ConfigureAwait(false);
        // Any non-success status becomes an HttpRequestException here.
        resp.EnsureSuccessStatusCode();

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The manifest's fields bind regardless of letter case in the JSON; a body of literal null
        // yields a null manifest, which callers treat as no update.
        return JsonSerializer.Deserialize<UpdateManifest>(
            json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    /// <summary>
    /// Streams the response body straight to destPath in 80 KB chunks instead of buffering it,
    /// reporting the fraction read when the server sends a Content-Length.
    /// </summary>
    private static async Task DownloadFileAsync(Uri uri, string destPath, IProgress<double>? progress, CancellationToken ct)
    {
        using var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All
        };

        using var http = new System.Net.Http.HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) BelteLinUpdater/1.0");
        http.DefaultRequestHeaders.Accept.ParseAdd("*/*");

        // ResponseHeadersRead returns once headers arrive, so the body is read as a stream below
        // rather than loaded into memory first.
        using var resp = await http.GetAsync(uri, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct)
                                   .ConfigureAwait(false);

        resp.EnsureSuccessStatusCode();

        var total = resp.Content.Headers.ContentLength;

        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create truncates any existing file; FileShare.Read lets others read it while it
        // is written.
        await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.Read);

        var buffer = new byte[1024 * 80];
        long readTotal = 0;

        while (true)
        {
            var read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
            if (read <= 0) break;

            await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            readTotal += read;

            // Progress is reported only for a known positive length, e.g. a total of 1,000,000
            // bytes after 81,920 bytes read reports 0.08192.
            if (total is > 0)
                progress?.Report(readTotal / (double)total.Value);
        }

        // A completed download ends at 1.0 even when no length was known.
        progress?.Report(1.0);
    }

    // ---------- integrity ----------
    private static async Task<bool> VerifySha256IfProvidedAsync(string path, string? expectedHex, CancellationToken ct)
    {
        // If manifest doesn't provide a hash, accept the file.
        if (string.IsNullOrWhiteSpace(expectedHex)) return true;

        // Trimming, removing spaces and lowercasing let a hash written in uppercase or grouped
        // with spaces still match the lowercase hex computed below.
        expectedHex = expectedHex.Trim().Replace(" ", "").ToLowerInvariant();

        // Opening or hashing the file can throw; the one-call flow treats that as a mismatch,
        // while DownloadOfferAsync passes it on.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);

        var actualHex = Convert.ToHexString(hash).ToLowerInvariant();
        return string.Equals(actualHex, expectedHex, StringComparison.OrdinalIgnoreCase);
    }

    private static string GetUpdatesDir()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The folder is fixed and does not depend on the appName given to the constructor, so
        // every instance shares it.
        return Path.Combine(local, "BelteLin", "Updates");
    }

    private static void TryDelete(string path)
    {
        // File.Delete does not throw for a missing file; other errors, such as a locked file, are
        // ignored and leave the file in place.
        try { File.Delete(path); } catch { }
    }
}
