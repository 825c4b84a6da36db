/*
 * Lists loudness target presets, with explicit numeric values 0 through 3.
 */
using System.Text.Json;

namespace BelteLin.Audio
{
    public enum LoudnessTargetPreset
    {
        StreamingMinus16 = 0,
        EbuR128Minus23 = 1,
        AtscMinus24 = 2,
        ConvertOnly = 3
    }
}
