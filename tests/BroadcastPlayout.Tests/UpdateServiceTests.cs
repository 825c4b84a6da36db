/*
 * Tests UpdateService against a small HTTP server on loopback that serves whatever bytes the
 * _files map holds for a path. The constructor redirects the download folder, starts the server
 * and its accept loop, then points the static ManifestUri at it; Dispose undoes each step, setting
 * _stopped first so the loop ends quietly. Each test fills _files with a manifest and an
 * installer, then checks what the service offers, where it stores the download, and how it handles
 * hash mismatches and files already on disk.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BroadcastPlayout.Tests;

// Serves the manifest and installer from 127.0.0.1 and points LocalApplicationData, where
// downloads go, at a temp folder through XDG_DATA_HOME (Linux). Shares a collection with the other
// tests that change the environment.
[Collection("Environment")]
public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// The running version the service compares against; it has four parts set, which is what makes
    /// the 1.2 case below count as older.
    /// </summary>
    private static readonly Version Current = new(1, 2, 0, 0);
    private readonly byte[] _installer = Encoding.ASCII.GetBytes("installer bytes v2.0");
    /// <summary>
    /// Keys are request paths without the leading slash; tests add and remove entries between
    /// calls.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();
    /// <summary>
    /// Port 0 lets the OS choose; the real port is known only once Start has run.
    /// </summary>
    private readonly TcpListener _server = new(IPAddress.Loopback, 0);
    private readonly string _dir = Directory.CreateTempSubdirectory("bp-update-").FullName;
    private readonly string? _savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// ManifestUri is static and shared by every test, so the original is kept and put back in
    /// Dispose.
    /// </summary>
    private readonly Uri _savedManifestUri = UpdateService.ManifestUri;
    /// <summary>
    /// Tells the accept loop that an exception came from Dispose stopping the listener, not from a
    /// request.
    /// </summary>
    private bool _stopped;

    public UpdateServiceTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        if (!UpdatesDir.StartsWith(_dir))
        {
            Dispose();
            throw new InvalidOperationException("LocalApplicationData did not follow XDG_DATA_HOME.");
        }
        _server.Start();
        _ = ServeAsync();
        // Must come after Start: Url reads the port from LocalEndpoint, which is still 0 before
        // then.
        UpdateService.ManifestUri = new Uri(Url("updates/latest.json"));
    }

    public void Dispose()
    {
        _stopped = true;
        _server.Stop();
        UpdateService.ManifestUri = _savedManifestUri;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedDataHome);
        Directory.Delete(_dir, true);
    }

    private string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)_server.LocalEndpoint).Port}/{path}";

    private string UpdatesDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteLin", "Updates");

    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    // HTTP/1.1, one GET per connection: the file at the path, else 404.
    private async Task ServeAsync()
    {
        while (true)
        {
            try
            {
                using var client = await _server.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // A request line such as "GET /updates/latest.json HTTP/1.1" gives
                // "updates/latest.json"; a connection closed before any line gives null and so the
                // empty path.
                var path = (await reader.ReadLineAsync())?.Split(' ')[1].TrimStart('/') ?? "";
                // Skips the headers up to the blank line that ends them.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                var found = _files.TryGetValue(path, out var body);
                body ??= Array.Empty<byte>();
                // Content-Length plus Connection: close tell the client where the body ends; a
                // path with no file gets a 404 with an empty body.
                var head = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(body);
            }
            catch when (_stopped) { return; }
            catch { }
        }
    }

    /// <summary>
    /// Lets manifests be written with single quotes inside C# strings, and swaps the URL
    /// placeholder for this server's installer address.
    /// </summary>
    private void Manifest(string json) =>
        _files["updates/latest.json"] = Encoding.UTF8.GetBytes(json.Replace('\'', '"').Replace("URL", Url("files/BelteLinSetup.exe")));

    [Fact]
    public async Task A_newer_version_is_offered_and_downloaded()
    {
        _files["files/BelteLinSetup.exe"] = _installer;
        Manifest($"{{'product':'BelteLin','latestVersion':'2.0','downloadUrl':'URL','sha256':'{Sha(_installer)}','mandatory':true}}");
        var svc = new UpdateService("BelteLin", Current);

        var offer = await svc.CheckOnlyAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotNull(offer);
        // The manifest's "2.0" parses to a two-part Version.
        Assert.Equal(new Version(2, 0), offer.LatestVersion);
        Assert.Equal(Url("files/BelteLinSetup.exe"), offer.DownloadUri.ToString());
        Assert.True(offer.Mandatory);

        var info = await svc.DownloadOfferAsync(offer).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotNull(info);
        // Stored in the updates folder under the last segment of the download URL.
        Assert.Equal(Path.Combine(UpdatesDir, "BelteLinSetup.exe"), info.InstallerPath);
        Assert.Equal(_installer, File.ReadAllBytes(info.InstallerPath));
    }

    [Theory]
    [InlineData("{'Product':'BelteLin','LatestVersion':'1.2.0.0','DownloadUrl':'URL'}")] // same
    [InlineData("{'Product':'BelteLin','LatestVersion':'1.2','DownloadUrl':'URL'}")]     // 1.2 < 1.2.0.0
    [InlineData("{'Product':'BelteLin','LatestVersion':'1.1.9','DownloadUrl':'URL'}")]   // older
    [InlineData("{'Product':'OtherApp','LatestVersion':'9.0','DownloadUrl':'URL'}")]
    [InlineData("{'Product':'BelteLin','LatestVersion':'v9','DownloadUrl':'URL'}")]
    [InlineData("{'Product':'BelteLin','LatestVersion':'9.0','DownloadUrl':' '}")]
    [InlineData("{'Product':'BelteLin','LatestVersion':")]
    [InlineData("null")]
    [InlineData(null)]                                                                  // 404
    public async Task Nothing_is_offered_unless_the_manifest_names_a_newer_build_of_this_product(string? manifest)
    {
        // With no manifest registered, the server answers the request with a 404.
        if (manifest != null)
            Manifest(manifest);

        var offer = await new UpdateService("BelteLin", Current).CheckOnlyAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Null(offer);
    }

    [Fact]
    public async Task Downloads_must_match_their_sha256()
    {
        var svc = new UpdateService("BelteLin", Current);
        var url = new Uri(Url("files/BelteLinSetup.exe"));
        var installerPath = Path.Combine(UpdatesDir, "BelteLinSetup.exe");
        _files["files/BelteLinSetup.exe"] = _installer;

        // A mismatch is refused and leaves nothing behind.
        var wrong = new UpdateService.UpdateOffer(new Version(2, 0), url, Sha(new byte[] { 1 }), null, false);
        Assert.Null(await svc.DownloadOfferAsync(wrong).WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Empty(Directory.GetFiles(UpdatesDir));

        // Case and spaces in the hash do not matter.
        var spaced = string.Join(" ", Sha(_installer).ToLowerInvariant().Chunk(8).Select(c => new string(c)));
        // A record copy with only the hash changed.
        var offer = wrong with { Sha256 = spaced };
        Assert.NotNull(await svc.DownloadOfferAsync(offer).WaitAsync(TimeSpan.FromSeconds(10)));

        // A file already there that matches is used without downloading again...
        _files.Remove("files/BelteLinSetup.exe");
        Assert.Equal(installerPath, (await svc.DownloadOfferAsync(offer).WaitAsync(TimeSpan.FromSeconds(10)))?.InstallerPath);

        // ...and one that does not is replaced by a fresh download.
        File.WriteAllText(installerPath, "stale");
        _files["files/BelteLinSetup.exe"] = _installer;
        Assert.NotNull(await svc.DownloadOfferAsync(offer).WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(_installer, File.ReadAllBytes(installerPath));
        // A single file shows the replacement left no second or temporary file beside it.
        Assert.Single(Directory.GetFiles(UpdatesDir));
    }
}
