/*
 * Snapshot of the license outcome. Its defaults describe a demo limited to two tabs and two clips,
 * while Edition and the two Allow flags stay settable after creation.
 */
namespace BroadcastPlayout
{
    public sealed class LicenseState
    {
        public bool IsLicensed { get; init; }
        public string StatusText { get; init; } = "";

        public string LicensedTo { get; init; } = "";
        public string LicenseId { get; init; } = "";
        public string MachineId { get; init; } = "";

        public int MaxTabs { get; init; } = 2;
        public int MaxClips { get; init; } = 2;

        public string Edition { get; set; } = "Demo";
        public bool AllowLayouts { get; set; } = true;
        public bool AllowAddTabs { get; set; } = true;
    }
}
