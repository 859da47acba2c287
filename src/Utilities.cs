/*
 * Treats the process as running on Windows only for the NT and Win9x platform IDs; every other
 * platform value returns false.
 */
using System;

namespace AlreTro
{
    static class Utilities
    {
        internal static bool IsWindows()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32Windows:
                    return true;
                default:
                    return false;
            }
        }
    }
}
