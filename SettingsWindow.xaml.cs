/*
 * Edits a copy of AppSettings in a dialog: the constructor clones the caller's settings into
 * UpdatedSettings and loads the controls from it. The Closing handler then writes the controls
 * back into that copy unless DialogResult is false. The caller's object is not changed here.
 * Settings without a control, such as the fade step counts, the true-peak value and the paths,
 * pass through unchanged because Clone copies every property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelteLin.Audio;

namespace BroadcastPlayout
{
    public partial class SettingsWindow : Window
    {
        public AppSettings UpdatedSettings { get; private set; }

        public SettingsWindow(AppSettings current)
        {
            InitializeComponent();

            UpdatedSettings = Clone(current);

            // Tile stop fade mode
            var mode = (UpdatedSettings.TileStopFadeMode ?? "Quick").Trim();
            // Index 1 means "Slow" and index 0 "Quick" both here and in SettingsWindow_Closing, so
            // the combo's item order has to keep that mapping.
            FadeModeCombo.SelectedIndex = mode.Equals("Slow", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            // Timings
            QuickFadeMsText.Text = UpdatedSettings.FadeOutMsQuick.ToString(CultureInfo.InvariantCulture);
            // Both timings are written with the invariant culture, the same culture
            // ParseIntOrDefault reads with, so the text parses back to the same number.
            SlowFadeMsText.Text = UpdatedSettings.FadeOutMsSlow.ToString(CultureInfo.InvariantCulture);

            CueModeCheckBox.IsChecked = UpdatedSettings.CueModeEnabled;
            ShowClipIdsCheckBox.IsChecked = UpdatedSettings.ShowClipIds;
            EnableRemoteControlCheckBox.IsChecked = UpdatedSettings.EnableRemoteControl;
            MuteWindowsSoundsCheckBox.IsChecked = UpdatedSettings.MuteWindowsSystemSounds;
            ShowLargeStopCheckBox.IsChecked = UpdatedSettings.ShowLargeStopButton;
            ShowSessionPlayCountsCheckBox.IsChecked = UpdatedSettings.ShowSessionPlayCountsOnTiles;
            StartFullScreenCheckBox.IsChecked = UpdatedSettings.StartFullScreen;
            NormalizeOnImportCheckBox.IsChecked = UpdatedSettings.NormalizeOnImport;

            // Builds one item per enum value, pairing it with its label. DisplayMemberPath shows
            // the label, and SelectedValuePath makes SelectedValue the enum value itself, which is
            // what the constructor sets and Closing reads.
            LoudnessTargetCombo.ItemsSource =
            Enum.GetValues(typeof(LoudnessTargetPreset))
                .Cast<LoudnessTargetPreset>()
                .Select(p => new { Preset = p, Label = LoudnessPresetMap.ToLabel(p) })
                .ToList();

            LoudnessTargetCombo.DisplayMemberPath = "Label";
            LoudnessTargetCombo.SelectedValuePath = "Preset";
            LoudnessTargetCombo.SelectedValue = UpdatedSettings.LoudnessTarget;
        }

        /// <summary>
        /// Closing by the title bar collects the values into UpdatedSettings and sets DialogResult
        /// to true, so the edits are applied. Cancel has already set DialogResult to false, so its
        /// close collects nothing and the caller keeps its settings.
        /// </summary>
        private void SettingsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (DialogResult == false)
                return;

            UpdatedSettings.TileStopFadeMode = (FadeModeCombo.SelectedIndex == 1) ? "Slow" : "Quick";

            // Bad text is corrected, not rejected: for the quick fade "abc" becomes 250, "9000"
            // becomes 5000 and "-20" becomes 0; the slow fade falls back to 700 and caps at 10000.
            UpdatedSettings.FadeOutMsQuick = ParseIntOrDefault(QuickFadeMsText.Text, 250, 0, 5000);
            UpdatedSettings.FadeOutMsSlow = ParseIntOrDefault(SlowFadeMsText.Text, 700, 0, 10000);
            // IsChecked is a nullable bool, so an indeterminate (null) box is stored as false.
            UpdatedSettings.CueModeEnabled = CueModeCheckBox.IsChecked == true;
            UpdatedSettings.ShowClipIds = ShowClipIdsCheckBox.IsChecked == true;
            UpdatedSettings.EnableRemoteControl = EnableRemoteControlCheckBox.IsChecked == true;
            UpdatedSettings.MuteWindowsSystemSounds = MuteWindowsSoundsCheckBox.IsChecked == true;
            UpdatedSettings.ShowLargeStopButton = ShowLargeStopCheckBox.IsChecked == true;
            UpdatedSettings.ShowSessionPlayCountsOnTiles = ShowSessionPlayCountsCheckBox.IsChecked == true;
            UpdatedSettings.StartFullScreen = StartFullScreenCheckBox.IsChecked == true;
            UpdatedSettings.NormalizeOnImport = NormalizeOnImportCheckBox.IsChecked == true;

            // With no selection SelectedValue is null, the pattern fails and the cloned preset
            // stays.
            if (LoudnessTargetCombo.SelectedValue is LoudnessTargetPreset selected)
                UpdatedSettings.LoudnessTarget = selected;

            DialogResult = true;

        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Parses with the invariant culture, where NumberStyles.Integer allows surrounding white
        /// space and a leading sign. It uses the fallback when parsing fails, then clamps the
        /// result to min..max, fallback included.
        /// </summary>
        private static int ParseIntOrDefault(string text, int fallback, int min, int max)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                v = fallback;

            if (v < min) v = min;
            if (v > max) v = max;
            return v;
        }

        /// <summary>
        /// RecentShowPaths gets its own list so changes to the copy leave the caller's list alone,
        /// and a null list becomes empty. A property added to AppSettings but not copied here would
        /// come out of the dialog at its default value.
        /// </summary>
        private static AppSettings Clone(AppSettings s)
        {
            return new AppSettings
            {
                AudioRootPath = s.AudioRootPath,
                AudioDeviceId = s.AudioDeviceId,
                LastLayoutPath = s.LastLayoutPath,
                RecentShowPaths = s.RecentShowPaths != null ? new List<string>(s.RecentShowPaths) : new List<string>(),
                ShowTransportControls = s.ShowTransportControls,
                TileStopFadeMode = s.TileStopFadeMode,
                FadeOutMsQuick = s.FadeOutMsQuick,
                FadeOutMsSlow = s.FadeOutMsSlow,
                FadeStepsQuick = s.FadeStepsQuick,
                FadeStepsSlow = s.FadeStepsSlow,
                CueModeEnabled = s.CueModeEnabled,
                ShowClipIds = s.ShowClipIds,
                EnableRemoteControl = s.EnableRemoteControl,
                MuteWindowsSystemSounds = s.MuteWindowsSystemSounds,
                ShowLargeStopButton = s.ShowLargeStopButton,
                NormalizeOnImport = s.NormalizeOnImport,
                LoudnessTarget = s.LoudnessTarget,
                ShowSessionPlayCountsOnTiles = s.ShowSessionPlayCountsOnTiles,
                LoudnessTruePeakDbtp = s.LoudnessTruePeakDbtp,
                StartFullScreen = s.StartFullScreen
        };
        }
    }
}
