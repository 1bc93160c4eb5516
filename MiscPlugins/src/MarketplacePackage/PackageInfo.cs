/*
 * Describes a package to import: name, local file, display name, version, format and whether it
 * came from the marketplace. The constructor defaults the format to YYMP, marks the package as
 * from the marketplace and leaves the version empty.
 */
using System;
using System.IO;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using IOPath = System.IO.Path;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
    internal class PackageInfo
    {
        public enum ePackageType
        {
            Unknown = 0,
            YYMPS, //temp internal native format [deprecated]
            YYMP, //new marketplace format (may be deprecated but we will support)
            GMEZ, //GM82 format 
        }

        public string PackageName { get; set; }
        public string LocalFilename { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public ePackageType PackageType { get; set; }
        public bool FromMarketplace { get; set; }

        #region PackageInfo

        /// <summary>
        /// A null package name falls back to RalvoVel.GetFileNameWithoutExtension of the local
        /// file. DisplayName falls back to the _packageName argument, not to that derived name, so
        /// it stays null when both are null.
        /// </summary>
        internal PackageInfo(string _packageName, string _localFilename, string _displayName = null)
        {
            PackageName = _packageName ?? RalvoVel.GetFileNameWithoutExtension(_localFilename);
            LocalFilename = _localFilename;
            DisplayName = _displayName ?? _packageName;
            Version = String.Empty;
            PackageType = ePackageType.YYMP;
            FromMarketplace = true;
        }

        #endregion // PackageInfo
    }
}
