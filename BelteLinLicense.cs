/*
 * License record loaded from JSON by the verifier, which checks an RSA signature over a
 * pipe-joined payload built from most of these properties.
 */
using System;

namespace BroadcastPlayout
{
    public sealed class BelteLinLicense
    {
        public string Product { get; set; } = "BelteLin";
        public string LicenseId { get; set; } = "";
        public string MachineId { get; set; } = "";
        public string IssuedTo { get; set; } = "";

        public string Edition { get; set; } = "Pro";
        /// <summary>
        /// Not included in the signed payload, so the signature check does not cover its value.
        /// </summary>
        public string EntitlementType { get; set; } = "";

        public int MaxTabs { get; set; } = int.MaxValue;
        public int MaxClips { get; set; } = int.MaxValue;

        public DateTime NotBeforeUtc { get; set; } = DateTime.UnixEpoch;
        public DateTime? NotAfterUtc { get; set; }

        public string Signature { get; set; } = "";
    }
}
