/*
 * Static helpers for the marketplace library UI. Two methods set star-button styles for hover and
 * for a stored rating; two others start an asset download through MarketplaceModule or run the
 * import command for a downloaded package.
 */
using System.Runtime.Serialization.Json;
using System.IO;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.MiscPlugins.Marketplace;
using IOPath = System.IO.Path;
using SolbeTec.FileAPI;

namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
    internal static class MarketplaceHelper
    {
        /// <summary>
        /// Stars up to and including _index get the user style and the rest get the empty style;
        /// with 5 stars and index 2, stars 0 to 2 are filled and 3 to 4 are empty.
        /// </summary>
        public static void HoverButton(Button[] _stars, int _index)
        {
            for (int i = _stars.Length - 1; i > _index; i--)
            {
                _stars[i].StyleName = "marketplace_rating_empty";
            }
            for (int i = _index; i >= 0; i--)
            {
                _stars[i].StyleName = "marketplace_rating_user";
            }
        }

        /// <summary>
        /// A fractional rating rounds up here. With 5 stars and 3.5, indices 0 to 3 satisfy i &lt;
        /// 3.5 and are filled, and only index 4 satisfies i &gt;= 3.5 and is emptied.
        /// </summary>
        public static void SetRatingStars(Button[] _stars, float _myRating)
        {
            for (int i = 0; i < _myRating; i++)
            {
                _stars[i].StyleName = "marketplace_rating_user";
            }
            for (int i = _stars.Length - 1; i >= _myRating; i--)
            {
                _stars[i].StyleName = "marketplace_rating_empty";
            }
        }

        /// <summary>
        /// The icon file is deleted as soon as DownloadAsset returns, not when the download
        /// finishes.
        /// </summary>
        public static void DoDownload(MarketplaceModule m_marketplace, User.MarketplaceExtension Extension, MarketplaceAsset Asset, MarketplaceModule.DownloadStatus SetDownloadStatus)
        {
            m_marketplace.DownloadAsset(Extension, SetDownloadStatus);
            FileSystem.DeleteFile(Asset.IconFilename );
        }

        /// <summary>
        /// Runs the import command with the package name, local file, extension name and false.
        /// </summary>
        public static void DoImport(User.MarketplaceExtension Extension, MarketplaceAsset Asset)
        {
            Command.execute("import_marketplace_package", Asset.PackageName, Asset.LocalFilename, Extension.Name, false);
        }

    }
}
