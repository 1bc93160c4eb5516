/*
 * Defines asset download states with fixed numeric values, and a flags enum of filters in which
 * each member is one bit.
 */
using System;

namespace SolbeTec.Plugins.MiscPlugins.Marketplace
{
    internal enum eAssetDownloadStatus
    {
        Complete = 0,
        Downloading = 1,
        Cancelled = 2,
        Failed = 3,
        Pending = 4,
        Verifying = 5,
    }

    [Flags]
    internal enum eFilters
    {
        None = 0,
        Downloaded = 1 << 0,

        Gms2 = 1 << 1,
        Gms1 = 1 << 2,
        Gms2_3 = 1 << 3,

        /// <summary>
        /// VersionsMask is 2 | 4 | 8 = 14, so ANDing a filter with it keeps only the version bits
        /// and drops Downloaded.
        /// </summary>
        VersionsMask = Gms2 | Gms1 | Gms2_3
    }
}
