/*
 * Keeps the current license state in the application's Properties dictionary under a fixed key, so
 * any window can read it once startup code has called SetCurrent.
 */
using System.Windows;

namespace BroadcastPlayout
{
    public static class LicenseManager
    {
        private const string LicenseStateKey = "BelteLin_LicenseState";

        public static LicenseState Current
        {
            get
            {
                if (Application.Current.Properties.Contains(LicenseStateKey) &&
                    Application.Current.Properties[LicenseStateKey] is LicenseState state)
                {
                    return state;
                }

                // When nothing is stored yet, a new unlicensed state limited to two tabs and two
                // clips is built on each read; it is not cached.
                return new LicenseState
                {
                    IsLicensed = false,
                    StatusText = "UNLICENSED - License state missing",
                    MaxTabs = 2,
                    MaxClips = 2
                };
            }
        }

        public static void SetCurrent(LicenseState state)
        {
            Application.Current.Properties[LicenseStateKey] = state;
        }
    }
}
