/*
 * Checks that SettingsStore.Save and Load round-trip each kind of field, and that Load gives
 * defaults for a missing, cut-short or null file while keeping the values a partial file does set.
 * Every test gets a fresh temp folder: the field initializers save the old variables and create
 * the folder, the constructor redirects the variables and verifies that the settings path moved,
 * and Dispose restores the variables and deletes the folder.
 */
using BelteLin.Audio;
using Xunit;

namespace BroadcastPlayout.Tests;

// Points the app-data folder at a temp folder through XDG_CONFIG_HOME (Linux; Windows takes it
// from the shell, so there the tests refuse to run rather than touch the real settings). Shares a
// collection with the other tests that change the environment.
[Collection("Environment")]
public sealed class SettingsTests : IDisposable
{
    private static readonly string[] Vars = { "XDG_CONFIG_HOME", "HOME" };
    /// <summary>
    /// Initializers run before the constructor body, so these are the values from before the
    /// redirect; a null means unset and is restored as unset.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly string _dir = Directory.CreateTempSubdirectory("bp-settings-").FullName;

    public SettingsTests()
    {
        // HOME is set as well, so neither variable leads back to the real user folder.
        foreach (var v in Vars)
            Environment.SetEnvironmentVariable(v, _dir);
        if (!SettingsFile.StartsWith(_dir))
        {
            // A throwing constructor leaves no instance for the runner to dispose, so it restores
            // the variables and deletes the folder itself first.
            Dispose();
            throw new InvalidOperationException("The app-data folder did not follow XDG_CONFIG_HOME.");
        }
    }

    public void Dispose()
    {
        foreach (var (v, value) in _saved)
            Environment.SetEnvironmentVariable(v, value);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Recomputed on each use, so it reflects whichever variables are in force at that moment.
    /// </summary>
    private string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BroadcastPlayout", "settings.json");

    [Fact]
    public void Saved_settings_load_back()
    {
        var settings = new AppSettings
        {
            AudioRootPath = "/shows/audio",
            RecentShowPaths = new() { "/shows/morning.cpt", "/shows/evening.cpt" },
            TileStopFadeMode = "Slow",
            FadeOutMsSlow = 1500,
            ShowClipIds = false,
            LoudnessTarget = LoudnessTargetPreset.AtscMinus24,
            LoudnessTruePeakDbtp = -2.5,
            EnableRemoteControl = true,
        };

        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();

        Assert.True(File.Exists(SettingsFile));
        Assert.Equal("/shows/audio", loaded.AudioRootPath);
        Assert.Equal(settings.RecentShowPaths, loaded.RecentShowPaths);
        Assert.Equal("Slow", loaded.TileStopFadeMode);
        Assert.Equal(1500, loaded.FadeOutMsSlow);
        Assert.False(loaded.ShowClipIds);
        Assert.Equal(LoudnessTargetPreset.AtscMinus24, loaded.LoudnessTarget);
        Assert.Equal(-2.5, loaded.LoudnessTruePeakDbtp);
        Assert.True(loaded.EnableRemoteControl);
    }

    [Theory]
    [InlineData(null, true)]                          // never saved
    [InlineData("{ \"ShowClipIds\": fal", true)]      // cut short
    [InlineData("null", true)]
    [InlineData("{ \"ShowClipIds\": false }", false)] // older file: the rest keep their defaults
    public void Missing_corrupt_and_partial_files_load_as_defaults(string? fileText, bool showClipIds)
    {
        // Null leaves no file at all; every other case writes the text exactly as given.
        if (fileText != null)
        {
            // The settings folder does not exist yet in a fresh temp folder, and WriteAllText does
            // not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, fileText);
        }

        var loaded = SettingsStore.Load();
        var defaults = new AppSettings();

        Assert.Equal(showClipIds, loaded.ShowClipIds);
        Assert.Equal(defaults.FadeOutMsSlow, loaded.FadeOutMsSlow);
        Assert.Equal(defaults.TileStopFadeMode, loaded.TileStopFadeMode);
        Assert.Equal(defaults.ShowTransportControls, loaded.ShowTransportControls);
        // Even a file holding a literal null must give a usable list rather than null.
        Assert.NotNull(loaded.RecentShowPaths);
    }
}
