/*
 * Holds the shared look and data shapes for the playout window: static brushes and drop-shadow
 * effects for tile backgrounds, borders, badges, progress bars, cue glow and colour tags, plus a
 * case-insensitive regex that matches the `__C__`, `__N__` and `__N<digits>__` (optionally
 * `__N-<digits>__`) markers in names. Runtime records describe each tab (`TabRuntime`), each
 * on-screen tile (`TileMeta`) and each running effect playback (`SfxPlayback`), while `ClipItem`,
 * `TabLayout` and `LayoutModel` form the JSON layout read and written with `LayoutJson.Options`.
 * `PlayLogEntry`, `SfxLogContext` and `CollatedPlayRow` carry per-play timing and summary totals,
 * and `UpdateManifest` mirrors an update descriptor. `TextPromptWindow` is a self-built modal that
 * returns typed text or null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks; // required for Task.Run / UI invoke
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using Microsoft.Win32; // SaveFileDialog / OpenFileDialog
using NAudio.Codecs;
using NAudio.Wave;
using WinForms = System.Windows.Forms;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;

using WinformsOpenFileDialog = System.Windows.Forms.OpenFileDialog;
using WinformsDialogResult = System.Windows.Forms.DialogResult;

namespace BroadcastPlayout;
public partial class MainWindow : Window, INotifyPropertyChanged
{
    // ------------------------------------------------------------
    // BelteLin tile border
    // ------------------------------------------------------------
    private static readonly SolidColorBrush CueBorderBrush =
        new SolidColorBrush(Color.FromRgb(
            0x78, // R
            0xBE, // G
            0xFF  // B
        ));


    // ------------------------------------------------------------
    // BelteLin Screen interaction
    // ------------------------------------------------------------
    private static readonly Uri ManifestUri = new Uri("https://www.studio-updates.example/updates/latest.json");
    /// <summary>
    /// Uses the same RGB as the tile border brush above, but as a separate instance, so changing
    /// one does not affect the other.
    /// </summary>
    private static readonly SolidColorBrush CueOutlineBrush =
    new SolidColorBrush(Color.FromRgb(
        0x78, // R
        0xBE, // G
        0xFF  // B
    ));
    /// <summary>
    /// Same blue at alpha 0x46 (70 of 255, about 27% opaque), giving a faint halo rather than a
    /// solid line.
    /// </summary>
    private static readonly SolidColorBrush CueOutlineGlowBrush =
    new SolidColorBrush(Color.FromArgb(
        0x46, // A
        0x78, // R
        0xBE, // G
        0xFF  // B
    ));
    /// <summary>
    /// A slightly deeper blue than the cue outline, so a selected tile can be told apart from a
    /// cued one.
    /// </summary>
    private static readonly Brush SelectedBorderBrush =
        new SolidColorBrush(Color.FromRgb(0x5A, 0xA6, 0xFF));


    /// <summary>
    /// One static effect instance, so every element given this glow shares the same blur, colour
    /// and opacity settings.
    /// </summary>
    private static readonly DropShadowEffect TilePlayingGlow =
        new DropShadowEffect
        {
            Color = Color.FromRgb(0x00, 0xFF, 0x5A), // green
            BlurRadius = 26,
            ShadowDepth = 0,
            Opacity = 0.90
        };

    /// <summary>
    /// Lower-case entries, so callers matching file extensions against this list need to compare
    /// case-insensitively for names like `.WAV`.
    /// </summary>
    private static readonly string[] AudioExtensions = new[] { ".wav", ".mp3" };
    // ============================================================
    // THEME (GLOBAL STUDIO STYLE)
    // ============================================================

    private static readonly Brush TileBg =
        new SolidColorBrush(Color.FromRgb(0x1A, 0x20, 0x30)); // dark slate

    /// <summary>
    /// Each hover brush is a lighter step of its resting counterpart (`TileBg` and `TileBorder`).
    /// </summary>
    private static readonly Brush TileBgHover =
        new SolidColorBrush(Color.FromRgb(0x22, 0x2A, 0x3E));

    private static readonly Brush TileBorder =
        new SolidColorBrush(Color.FromRgb(0x2C, 0x33, 0x44)); // muted border

    private static readonly Brush TileBorderHover =
        new SolidColorBrush(Color.FromRgb(0x5A, 0x6E, 0x96));

    /// <summary>
    /// The playing background and border form the green pair that replaces the slate pair while a
    /// tile is audible.
    /// </summary>
    private static readonly Brush TilePlayingBg =
        new SolidColorBrush(Color.FromRgb(0x14, 0x9B, 0x46)); // green core

    private static readonly Brush TilePlayingBorder =
        new SolidColorBrush(Color.FromRgb(0x3C, 0xFF, 0x8C)); // bright green

    private static readonly Brush BadgeBg =
        new SolidColorBrush(Color.FromRgb(0x14, 0x18, 0x24));

    private static readonly Brush BadgeBorder =
        new SolidColorBrush(Color.FromRgb(0x2C, 0x33, 0x44));

    private static readonly Brush PlayingBadgeBg =
        new SolidColorBrush(Color.FromRgb(0x14, 0x28, 0x1C));

    private static readonly Brush PlayingBadgeBorder =
        new SolidColorBrush(Color.FromRgb(0x3C, 0xBE, 0x78));

    private static readonly Brush ProgressTrackBg =
        new SolidColorBrush(Color.FromRgb(0x14, 0x18, 0x24));

    private static readonly Brush ProgressTrackBorder =
        new SolidColorBrush(Color.FromRgb(0x2C, 0x33, 0x44));

    private static readonly Brush ProgressFillBg =
        new SolidColorBrush(Color.FromRgb(0x3C, 0xBE, 0x78));

    /// <summary>
    /// The three remaining-time brushes form a progression: neutral slate when idle, green while
    /// playing, red for the warning state.
    /// </summary>
    private static readonly Brush RemainingNeutral =
        new SolidColorBrush(Color.FromRgb(0x30, 0x38, 0x48));

    private static readonly Brush RemainingPlaying =
        new SolidColorBrush(Color.FromRgb(0x23, 0x8C, 0x46));

    private static readonly Brush RemainingWarning =
        new SolidColorBrush(Color.FromRgb(0xC8, 0x32, 0x32));

    /// <summary>
    /// The marked badge and clipped badge pairs each set a background and a brighter border; the
    /// clipped pair shares its amber with `ClippedTimeText`.
    /// </summary>
    private static readonly Brush MarkedBadgeBg =
        new SolidColorBrush(Color.FromRgb(0x14, 0x50, 0x32));

    private static readonly Brush MarkedBadgeBorder =
        new SolidColorBrush(Color.FromRgb(0x50, 0xC8, 0x8C));

    private static readonly Brush ClippedBadgeBg =
        new SolidColorBrush(Color.FromRgb(0x46, 0x34, 0x12));

    private static readonly Brush ClippedBadgeBorder =
        new SolidColorBrush(Color.FromRgb(0xFF, 0xC6, 0x5C));

    private static readonly Brush ClippedTimeText =
        new SolidColorBrush(Color.FromRgb(0xFF, 0xC6, 0x5C));

    /// <summary>
    /// Alpha 220 of 255 (about 86% opaque) over the same blue used by the cue glow effects.
    /// </summary>
    private static readonly Brush CueGlowVisibleBrush =
        new SolidColorBrush(Color.FromArgb(220, 120, 190, 255));

    /// <summary>
    /// Same RGB at alpha 0, so switching to this brush hides the glow without changing its colour
    /// or removing the element.
    /// </summary>
    private static readonly Brush CueGlowHiddenBrush =
        new SolidColorBrush(Color.FromArgb(0, 120, 190, 255));

    // NOTE: DropShadowEffect must be unique per usage because it carries its own opacity state.
    private static readonly DropShadowEffect CueGlowVisibleEffect =
        new DropShadowEffect
        {
            BlurRadius = 28,
            ShadowDepth = 0,
            Opacity = 0.85,
            Color = Color.FromRgb(120, 190, 255)
        };

    /// <summary>
    /// Matches the visible effect in blur and colour, differing only by zero opacity, so swapping
    /// the two toggles the glow without a visible change in shape.
    /// </summary>
    private static readonly DropShadowEffect CueGlowHiddenEffect =
        new DropShadowEffect
        {
            BlurRadius = 28,
            ShadowDepth = 0,
            Opacity = 0.00,
            Color = Color.FromRgb(120, 190, 255)
        };

    // Selection glow (shared)
    private static readonly DropShadowEffect CardSelectedDropShadow =
        new DropShadowEffect { BlurRadius = 18, ShadowDepth = 0, Opacity = 0.45 };

    // ============================================================
    // COLOR TAGS (SINGLE SOURCE OF TRUTH)
    // ============================================================

    private static readonly Brush TagSlateBg =
        new SolidColorBrush(Color.FromRgb(0x22, 0x28, 0x34)); // default

    /// <summary>
    /// Tag brushes come in pairs: the `Bg` suffix is the fill and `Br` the border, one pair per tag
    /// (slate, blue, purple, amber).
    /// </summary>
    private static readonly Brush TagSlateBr =
        new SolidColorBrush(Color.FromRgb(0xAA, 0xBE, 0xDC));

    private static readonly Brush TagBlueBg =
        new SolidColorBrush(Color.FromRgb(0x14, 0x30, 0x5C));

    private static readonly Brush TagBlueBr =
        new SolidColorBrush(Color.FromRgb(0x6E, 0xB9, 0xFF));

    private static readonly Brush TagPurpleBg =
        new SolidColorBrush(Color.FromRgb(0x38, 0x20, 0x60));

    private static readonly Brush TagPurpleBr =
        new SolidColorBrush(Color.FromRgb(0xD2, 0x96, 0xFF));

    private static readonly Brush TagAmberBg =
        new SolidColorBrush(Color.FromRgb(0x5C, 0x3A, 0x0E));

    private static readonly Brush TagAmberBr =
        new SolidColorBrush(Color.FromRgb(0xFF, 0xC6, 0x5C));

    // ============================================================
    // NORMALIZED SUFFIX CLEANER
    // ============================================================

    private static readonly Regex _normSuffixRx =
        new Regex(
            @"(__C__|__N-?\d+__|__N__)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled
        );

    /// <summary>
    /// A summary row: counts and min/max timestamps plus running totals and a maximum of seconds,
    /// so several plays of one clip can be folded into a single line.
    /// </summary>
    private sealed class CollatedPlayRow
    {
        public string Key = "";
        public string ClipId = "";
        public string DisplayName = "";
        public string SourcePath = "";
        public string PlaybackPath = "";
        public bool EverNormalized;
        /// <summary>
        /// `FirstPlayedAt` and `LastPlayedAt` bound the plays counted in `PlayCount`;
        /// `TotalActualSeconds` divided by `PlayCount` would give the mean length actually played.
        /// </summary>
        public int PlayCount;
        public DateTime FirstPlayedAt;
        public DateTime LastPlayedAt;
        public double TotalActualSeconds;
        public double TotalSegmentSeconds;
        public double MaxActualSeconds;
    }

    /// <summary>
    /// Captures the state at the moment an effect starts, so a log entry can be completed later
    /// from values that may have changed on the tile by then.
    /// </summary>
    private sealed class SfxLogContext
    {
        /// <summary>
        /// Both the local and UTC start times are kept, so elapsed time can be measured on UTC
        /// while the log shows local time.
        /// </summary>
        public DateTime StartLocal;
        public DateTime StartUtc;
        public TileMeta Meta;
        public string SourcePath = "";
        public string PlaybackPath = "";
        public bool WasNormalized;
        public TimeSpan ClipTotal = TimeSpan.Zero;
        public TimeSpan Segment = TimeSpan.Zero;
        /// <summary>
        /// The log entry is held here so the same object can be filled in when playback ends.
        /// </summary>
        public PlayLogEntry Entry;
    }

    /// <summary>
    /// Public settable properties with empty-string defaults, so a descriptor missing a text field
    /// leaves "" rather than null.
    /// </summary>
    public sealed class UpdateManifest
    {
        /// <summary>
        /// No JSON name attributes here, so with default serializer options the incoming keys must
        /// match these property names.
        /// </summary>
        public string Product { get; set; } = "";
        public string LatestVersion { get; set; } = "";
        public string ReleasedUtc { get; set; } = "";
        public bool Mandatory { get; set; }
        public string DownloadUrl { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string ReleaseNotesUrl { get; set; } = "";
    }
    /// <summary>
    /// `ClipTotalDuration`, `SegmentDuration` and `ActualDurationPlayed` differ: a 60 s clip cut to
    /// a 20 s segment and stopped after 12 s would record 60, 20 and 12 seconds.
    /// </summary>
    public class PlayLogEntry
    {
        public string ClipId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string SourcePath { get; set; } = "";
        public string PlaybackPath { get; set; } = "";
        /// <summary>
        /// Local time, unlike the UTC start kept in `SfxLogContext`.
        /// </summary>
        public DateTime PlayedAtLocal { get; set; }
        public bool WasNormalized { get; set; }
        public TimeSpan ClipTotalDuration { get; set; }
        public TimeSpan SegmentDuration { get; set; }
        public TimeSpan ActualDurationPlayed { get; set; }
        public string StopReason { get; set; } = "";
    }

    /// <summary>
    /// Plain counters for an import pass: files copied versus skipped.
    /// </summary>
    private sealed class ImportStats
    {
        public int Copied;
        public int Skipped;
    }

    /// <summary>
    /// Init-only, so a search result stays fixed once built; `Tab` names where the hit lives.
    /// </summary>
    private sealed class SearchHit
    {
        public TileMeta Meta { get; init; }
        public string Display { get; init; }
        public string Tab { get; init; }
    }

    /// <summary>
    /// Bundles one effect's output device and reader so both can be stopped and disposed together.
    /// </summary>
    private sealed class SfxPlayback
    {
        /// <summary>
        /// `null!` tells the compiler these are filled by the object initializer; creating an
        /// instance without setting them leaves them null.
        /// </summary>
        public WasapiOut Output { get; init; } = null!;
        public AudioFileReader Reader { get; init; } = null!;

        // Single source of truth (use these everywhere)
        public bool SegmentActive { get; init; } = false;
        /// <summary>
        /// Init-only like `SegmentActive`: a playback's segment is fixed at creation, and
        /// `SegmentEnd` is only meaningful when `SegmentActive` is true.
        /// </summary>
        public TimeSpan SegmentEnd { get; init; } = TimeSpan.Zero;

        /// <summary>
        /// Settable, unlike the segment fields, so the timer can be attached after the output has
        /// started.
        /// </summary>
        public DispatcherTimer? SegmentTimer { get; set; }
    }

    // ============================================================
    // MULTI-TAB RUNTIME
    // ============================================================
    private sealed class TabRuntime
    {
        /// <summary>
        /// Name, library flag and the UI references are get-only and fixed by the constructor; the
        /// SFX settings and lazy-load fields stay settable.
        /// </summary>
        public string Name { get; }
        public bool IsLibrary { get; }
        public bool IsSfxTab { get; set; }
        /// <summary>
        /// Nullable so "not recorded" (null) differs from a saved true or false.
        /// </summary>
        public bool? PlaylistBeforeSfx { get; set; }

        // UI
        public WrapPanel Wrap { get; }
        public TabItem TabItem { get; }
        public WrapPanel Panel { get; }
        public ScrollViewer Scroller { get; }

        // Lazy-load state
        public int LoadedCount { get; set; } = 0;
        /// <summary>
        /// Files still waiting to be turned into tiles; `LoadedCount` tracks how many have been
        /// built so far.
        /// </summary>
        public List<string> PendingFiles { get; set; } = new List<string>();
        /// <summary>
        /// Keys compare without regard to case, so `C:\A.wav` and `c:\a.WAV` share one duration
        /// entry.
        /// </summary>
        public Dictionary<string, TimeSpan> PendingDurations { get; set; } =
            new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes the tab, its panel and scroller as already built; the list and dictionary start
        /// empty and `LoadedCount` starts at zero.
        /// </summary>
        public TabRuntime(string name, bool isLibrary, TabItem tabItem, WrapPanel panel, ScrollViewer scroller)
        {
            Name = name;
            IsLibrary = isLibrary;
            TabItem = tabItem;
            Panel = panel;
            Scroller = scroller;
        }
    }

    // ============================================================
    // TILE META
    // ============================================================

    // Tile metadata stored in Button.Tag
    private sealed class TileMeta
    {
        /// <summary>
        /// `FilePath` and `SourceTabName` are fixed at construction; a tile shown in another tab
        /// still reports the tab it came from.
        /// </summary>
        public string FilePath { get; }
        public string SourceTabName { get; }   // original tab (for Library context menu + highlight)
        public double GainDb { get; set; } = 0.0; // -24.0 .. +24.0 dB (per-tile gain memory)

        public bool LoopClip { get; set; } = false;   // per-clip looping flag
        public Border? LoopBadge { get; set; }        // "∞ LOOP" UI badge (optional)
        public bool IsMissing { get; set; } = false;

        /// <summary>
        /// The session play count and its badge are kept side by side so the text can be refreshed
        /// whenever the count changes.
        /// </summary>
        public Border? SessionPlaysBadge { get; set; }
        public TextBlock? SessionPlaysBadgeText { get; set; }
        /// <summary>
        /// Starts at 0; a per-start value stored here lets later callbacks compare against it and
        /// tell whether they belong to the latest start of this tile.
        /// </summary>
        public long LastPlayStartToken { get; set; } = 0;

        /// <summary>
        /// The card and the playing and progress parts are required and get-only; other badges are
        /// optional and attached after the tile is built.
        /// </summary>
        public Border Card { get; }
        public Border? CueGlowBorder { get; set; }
        /// <summary>
        /// A count rather than a flag, so overlapping effect plays of one tile can be tracked.
        /// </summary>
        public int SfxPlayingCount { get; set; } = 0;
        public ClipItem? SourceClipItem { get; set; }
        public Image? MissingOverlayImage { get; set; }   // "MISSING FILE" stamp image
        public Border? MissingDimOverlay { get; set; }    // dim overlay for missing tiles
        /// <summary>
        /// Remembers the cue glow visibility from before an effect began, so it can be put back
        /// afterwards.
        /// </summary>
        public Visibility CueGlowBeforeSfx { get; set; } = Visibility.Collapsed;
        public bool SfxGlowActive { get; set; } = false;
        public int SessionPlayCount { get; set; } = 0;

        public Button? TileButton { get; set; }

        public Border PlayingBadge { get; }
        public Border ProgressTrack { get; }
        public Border ProgressFill { get; }

        public Border? ClipIdBadge { get; set; }
        public TextBlock? ClipIdBadgeText { get; set; }
        public string ClipId { get; set; }

        public Border? HotkeyBadge { get; set; }
        public TextBlock? HotkeyBadgeText { get; set; }
        public string? Hotkey { get; set; }
        /// <summary>
        /// Defaults to the text "None", the same default used by `ClipItem.ColorTag`, so untagged
        /// tiles and saved clips agree.
        /// </summary>
        public string ColorTag { get; set; } = "None";

        public Button? HostButton { get; set; }
        public TextBlock? TitleText { get; set; }
        public string? Alias { get; set; }

        public Border? CueBadge { get; set; }
        public TextBlock? CueBadgeText { get; set; }
        /// <summary>
        /// Null means no cue point; both null means the whole clip plays.
        /// </summary>
        public TimeSpan? InPoint { get; set; }
        public TimeSpan? OutPoint { get; set; }
        public string? NormalizedPath { get; set; }   // converted file path
        /// <summary>
        /// Checks the disk on every read, so deleting the converted file turns this false without
        /// any state change.
        /// </summary>
        public bool HasNormalized => !string.IsNullOrWhiteSpace(NormalizedPath) && File.Exists(NormalizedPath);

        /// <summary>
        /// Returns the converted file only when its path is non-blank and the file exists now;
        /// otherwise the original. For example, a tile whose converted file was removed falls back
        /// to `FilePath`.
        /// </summary>
        public string GetPlaybackPath()
        {
            return HasNormalized ? NormalizedPath : FilePath;
        }
        public Border? DurationBadge { get; set; }      // separate "00:48" badge
        public TextBlock? DurationText { get; set; }    // separate text inside that badge

        public Border? ClipBadge { get; set; }
        public TextBlock? ClipBadgeText { get; set; }
        /// <summary>
        /// `TimeSpan.Zero` until a length has been measured.
        /// </summary>
        public TimeSpan FullDuration { get; set; } = TimeSpan.Zero;


        /// <summary>
        /// Stores only the required parts; everything else keeps its default until set.
        /// </summary>
        public TileMeta(
            string filePath,
            string sourceTabName,
            Border card,
            Border playingBadge,
            Border progressTrack,
            Border progressFill)
        {
            FilePath = filePath;
            SourceTabName = sourceTabName;
            Card = card;
            PlayingBadge = playingBadge;
            ProgressTrack = progressTrack;
            ProgressFill = progressFill;
        }
    }

    // ============================================================
    // CLIP ITEM + LAYOUT MODEL
    // ============================================================

    // JSON model (persisted per computer)
    private sealed class ClipItem
    {
        /// <summary>
        /// Each attribute fixes the JSON key, so renaming a property does not change the saved file
        /// format.
        /// </summary>
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [JsonPropertyName("color")]
        public string ColorTag { get; set; } = "None";

        /// <summary>
        /// Cue points are saved as nullable seconds; a missing key loads as null, meaning no cue
        /// point.
        /// </summary>
        [JsonPropertyName("inSec")]
        public double? InSec { get; set; }

        [JsonPropertyName("outSec")]
        public double? OutSec { get; set; }

        [JsonPropertyName("alias")]
        public string? Alias { get; set; }

        // stable id
        [JsonPropertyName("clipId")]
        public string? ClipId { get; set; }

        [JsonPropertyName("hotkey")]
        public string? Hotkey { get; set; }

        /// <summary>
        /// Defaults to 0 dB, so a saved clip with no gain key loads at unity gain.
        /// </summary>
        [JsonPropertyName("gainDb")]
        public double GainDb { get; set; } = 0.0;

        [JsonPropertyName("loopClip")]
        public bool LoopClip { get; set; } = false;

        [JsonPropertyName("normalizedPath")]
        public string? NormalizedPath { get; set; }

    }


    /// <summary>
    /// The root of the saved layout: audio root folder, selected tab, transport visibility, the tab
    /// list, reserved clip ids and play counts.
    /// </summary>
    private sealed class LayoutModel
    {
        [JsonPropertyName("audioRoot")]
        public string AudioRootPath { get; set; } = "";

        /// <summary>
        /// Matched by name against the tabs, so renaming a tab without updating this field loses
        /// the selection.
        /// </summary>
        [JsonPropertyName("selectedTab")]
        public string SelectedTabName { get; set; } = "";

        [JsonPropertyName("showTransport")]
        public bool ShowTransport { get; set; } = true;

        [JsonPropertyName("tabs")]
        public List<TabLayout> Tabs { get; set; } = new List<TabLayout>();

        // Collections manager metadata
        [JsonPropertyName("reservedClipIds")]
        public List<string> ReservedClipIds { get; set; } = new List<string>();

        // Per-clip session play counters keyed by stable ClipId
        [JsonPropertyName("sessionPlayCounts")]
        public Dictionary<string, int> SessionPlayCounts { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Seeds three empty tabs and selects the library tab by its name constant, so a first run
        /// has somewhere to put clips.
        /// </summary>
        public static LayoutModel CreateDefault()
        {
            return new LayoutModel
            {
                Tabs = new List<TabLayout>
                {
                    new TabLayout { Name = "Bumps", Clips = new List<ClipItem>() },
                    new TabLayout { Name = "Open", Clips = new List<ClipItem>() },
                    new TabLayout { Name = "Promos", Clips = new List<ClipItem>() }
                },
                SelectedTabName = LibraryTabName
            };
        }
    }

    /// <summary>
    /// Holds both the older `items` list of plain paths and the newer `clips` list with per-clip
    /// settings, so either shape of saved file can be read.
    /// </summary>
    private sealed class TabLayout
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        // Legacy (paths only)
        [JsonPropertyName("items")]
        public List<string>? LegacyItems { get; set; }

        /// <summary>
        /// `isPlaylist` and `loop` use explicit keys; `Loop` only has meaning alongside playlist
        /// behaviour.
        /// </summary>
        [JsonPropertyName("isPlaylist")]
        public bool IsPlaylist { get; set; } = false;

        /// <summary>
        /// Without a JSON name attribute these two are written under their C# names, `IsSfxTab` and
        /// `PlaylistBeforeSfx`, unlike the camel-case keys around them.
        /// </summary>
        public bool IsSfxTab { get; set; } = false;
        public bool? PlaylistBeforeSfx { get; set; }

        [JsonPropertyName("loop")]
        public bool Loop { get; set; } = false;

        // New (path + color)
        [JsonPropertyName("clips")]
        public List<ClipItem> Clips { get; set; } = new List<ClipItem>();
    }

    private static class LayoutJson
    {
        /// <summary>
        /// Only indentation is set; property naming follows the attributes or, where there are
        /// none, the C# names.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true
        };
    }

    // Small light-themed text prompt with a high-contrast TextBox.
    private sealed class TextPromptWindow : Window
    {
        /// <summary>
        /// `_ok` is set only by the buttons, so closing from the title bar leaves it false.
        /// </summary>
        private readonly TextBox _tb;
        private bool _ok;

        /// <summary>
        /// Private: callers go through `Prompt`, which sets the owner that `CenterOwner` needs for
        /// positioning.
        /// </summary>
        private TextPromptWindow(string title, string prompt, string defaultValue)
        {
            Title = title;
            Width = 420;
            Height = 185;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5));
            Foreground = Brushes.Black;

            var label = new TextBlock
            {
                Text = prompt,
                Foreground = Brushes.Black,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };

            // `defaultValue ?? ""` keeps a null default from reaching the text box.
            _tb = new TextBox
            {
                Text = defaultValue ?? "",
                Foreground = Brushes.Black,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x8C, 0x8C, 0x8C)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4),
                Height = 30,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            };

            // `IsDefault` lets Enter press OK; on Cancel, `IsCancel` lets Esc close the dialog
            // with a false result.
            var okBtn = new Button
            {
                Content = "OK",
                Width = 90,
                Height = 30,
                Foreground = Brushes.Black,
                Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x8C, 0x8C, 0x8C)),
                BorderThickness = new Thickness(1),
                IsDefault = true,
                Margin = new Thickness(0, 0, 8, 0)
            };

            var cancelBtn = new Button
            {
                Content = "Cancel",
                Width = 90,
                Height = 30,
                Foreground = Brushes.Black,
                Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x8C, 0x8C, 0x8C)),
                BorderThickness = new Thickness(1),
                IsCancel = true
            };

            // Setting `DialogResult` on a modal window closes it and becomes the return value of
            // `ShowDialog`.
            okBtn.Click += (_, __) => { _ok = true; DialogResult = true; };
            cancelBtn.Click += (_, __) => { _ok = false; DialogResult = false; };

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttonRow.Children.Add(okBtn);
            buttonRow.Children.Add(cancelBtn);

            // Three auto-sized rows stack prompt, text box and buttons; the window's fixed size
            // must leave room for them.
            var root = new Grid { Margin = new Thickness(16) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(label, 0);
            Grid.SetRow(_tb, 1);
            Grid.SetRow(buttonRow, 2);
            root.Children.Add(label);
            root.Children.Add(_tb);
            root.Children.Add(buttonRow);

            Content = root;

            // Focuses and selects the default text once shown, so typing replaces it at once.
            Loaded += (_, __) =>
            {
                _tb.Focus();
                _tb.SelectAll();
            };
        }

        /// <summary>
        /// Blocks until the dialog closes; returns the text only for OK, and null for Cancel, Esc
        /// or the close box.
        /// </summary>
        public static string? Prompt(Window owner, string title, string prompt, string defaultValue)
        {
            var dlg = new TextPromptWindow(title, prompt, defaultValue) { Owner = owner };
            var result = dlg.ShowDialog() == true;
            // Both checks must pass; an empty entry confirmed with OK returns "" rather than null.
            return (result && dlg._ok) ? dlg._tb.Text : null;
        }
    }
}
