namespace BelteLin.Audio
{
    /// <summary>
    /// What each loudness preset means: its integrated target for the import normalisation and
    /// the label shown in Settings.
    /// </summary>
    public static class LoudnessPresetMap
    {
        /// <summary>
        /// ConvertOnly changes the format of an import but leaves its loudness alone.
        /// </summary>
        public static bool IsConvertOnly(LoudnessTargetPreset preset) => preset == LoudnessTargetPreset.ConvertOnly;

        /// <summary>
        /// The integrated loudness target in LUFS. ConvertOnly has no target, and it and any
        /// unknown stored number give -16, the value of the default preset; callers check
        /// IsConvertOnly first.
        /// </summary>
        public static int ToIntegratedLufs(LoudnessTargetPreset preset)
        {
            switch (preset)
            {
                case LoudnessTargetPreset.EbuR128Minus23: return -23;
                case LoudnessTargetPreset.AtscMinus24: return -24;
                default: return -16;
            }
        }

        public static string ToLabel(LoudnessTargetPreset preset)
        {
            switch (preset)
            {
                case LoudnessTargetPreset.StreamingMinus16: return "Streaming (-16 LUFS)";
                case LoudnessTargetPreset.EbuR128Minus23: return "EBU R128 (-23 LUFS)";
                case LoudnessTargetPreset.AtscMinus24: return "ATSC A/85 (-24 LKFS)";
                case LoudnessTargetPreset.ConvertOnly: return "Convert only (no loudness change)";
                default: return preset.ToString();
            }
        }
    }
}
