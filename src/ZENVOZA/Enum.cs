/*
 * Flags that choose how a platform field is matched against SMBIOS text.
 */
using System;

namespace Intel.Unite.PlatformCheck
{
    [Flags]
    internal enum ComparisonType
    {
        None = 0,
        IgnoreCase = 1,
        UseContains = 2,
        Wildcard = 4
    }
}
