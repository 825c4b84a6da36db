/*
 * Derives a machine id from the registry MachineGuid. It prefixes the GUID, upper-cases it, hashes
 * it with SHA-256, and formats the first 16 hash bytes as "CP-" plus four dash-separated groups of
 * eight uppercase hex digits.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BroadcastPlayout
{
    public static class MachineId
    {
        public static string GetMachineId()
        {
            // Most stable + readable
            var machineGuid = ReadMachineGuid() ?? "UNKNOWN";

            // Hash it so we don't embed raw MachineGuid in the license
            var raw = "BelteLin|" + machineGuid;
            // Upper-casing before hashing makes the id independent of the GUID's letter case.
            var rawUpper = raw.ToUpperInvariant();

            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawUpper));

            static string Hex(byte[] b, int offset, int len) =>
                string.Concat(b.Skip(offset).Take(len).Select(x => x.ToString("X2")));

            // Each group joins two 2-byte hex runs, giving
            // "CP-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX"; the last 16 hash bytes are unused.
            return $"CP-{Hex(bytes, 0, 2)}{Hex(bytes, 2, 2)}-" +
                   $"{Hex(bytes, 4, 2)}{Hex(bytes, 6, 2)}-" +
                   $"{Hex(bytes, 8, 2)}{Hex(bytes, 10, 2)}-" +
                   $"{Hex(bytes, 12, 2)}{Hex(bytes, 14, 2)}";
        }

        /// <summary>
        /// Returns null when the key or value is missing or not a string. GetMachineId then hashes
        /// the "UNKNOWN" fallback, so all such machines share one id.
        /// </summary>
        private static string? ReadMachineGuid()
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
    }
}
