/*
 * Holds the user settings as one mutable object with a parameterless constructor and public
 * get/set properties. That shape is what lets SettingsStore round-trip it through JSON and
 * SettingsWindow copy it property by property. The initializers supply the defaults when no
 * settings file exists or a saved file lacks a property.
 */
using System.Collections.Generic;

namespace BroadcastPlayout
{
    public sealed class AppSettings
    {
        public string AudioRootPath { get; set; }
        public string AudioDeviceId { get; set; }

        public string LastLayoutPath { get; set; } = "";
        public List<string> RecentShowPaths { get; set; } = new();

        public bool ShowTransportControls { get; set; } = true;

        /// <summary>
        /// Only "Slow" selects the slow fade in SettingsWindow, in any letter case and with
        /// surrounding spaces ignored; any other text, including null, is treated as "Quick".
        /// </summary>
        public string TileStopFadeMode { get; set; } = "Quick"; // "Quick" or "Slow"

        // Playback & safety
        public int FadeOutMsQuick { get; set; } = 250;
        public int FadeStepsQuick { get; set; } = 20;

        public bool ShowClipIds { get; set; } = true;
        public int FadeOutMsSlow { get; set; } = 700;
        public int FadeStepsSlow { get; set; } = 30;

        public bool MuteWindowsSystemSounds { get; set; } = true;

        public bool ShowLargeStopButton { get; set; } = false; // default OFF

        public bool NormalizeOnImport { get; set; } = true;
        /// <summary>
        /// Without an initializer this starts at the enum's zero value.
        /// </summary>
        public BelteLin.Audio.LoudnessTargetPreset LoudnessTarget { get; set; }
        public bool ShowSessionPlayCountsOnTiles { get; set; }
        public double LoudnessTruePeakDbtp { get; set; } = -1.0;
        public bool EnableRemoteControl { get; set; }
        /// <summary>
        /// Copied by SettingsWindow.Clone with the other settings.
        /// </summary>
        public bool CueModeEnabled { get; set; } = false;
        public bool StartFullScreen { get; set; } = false;

    }
}
