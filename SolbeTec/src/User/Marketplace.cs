/*
 * Defines the data for marketplace listings and manifest pages, filled either by DataContract JSON
 * serialization or from an already-parsed dictionary through JsonHelper. MarketplaceExtension
 * holds one listing mapped to JSON names by DataMember and compares field by field in IsEqual.
 * MarketplaceManifestData wraps a page of listings with account, signature and paging fields. The
 * two ways of filling them do not populate the same members, so which one was used decides what is
 * set: the manifest's dictionary constructor reads no listings, and the serializer never sets
 * Extensions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using SolbeTec;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Resources;

namespace SolbeTec.User
{
    #region MarketplaceExtension

    /// <summary>
    /// Only members marked DataMember are serialized; MyRating travels as text through
    /// DataMember_MyRating.
    /// </summary>
    [DataContract]
    public class MarketplaceExtension
    {
        /// <summary>
        /// Leaves every property at its default; the serializer fills fields without calling this
        /// constructor.
        /// </summary>
        public MarketplaceExtension()
        {
        }

        /// <summary>
        /// Lowercase, like Keywords after the dictionary constructor has lowercased them.
        /// </summary>
        internal const string KEYWORD_FREE = "free";

        [DataMember(Name = "icon")]
        public string IconURL { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "internal_name")]
        public string PackageName { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "video")]
        public string Video { get; set; }

        [DataMember(Name = "screenshots")]
        public string[] Screenshots { get; set; }

        [DataMember(Name = "keywords")]
        public string Keywords { get; set; }

        [DataMember(Name = "author_id")]
        public string AuthorId { get; set; }

        [DataMember(Name = "publisher_name")]
        public string PublisherName { get; set; }

        [DataMember(Name = "rating")]
        public float Rating { get; set; }

        [DataMember(Name = "rating_url")]
        public string RatingUrl { get; set; }

        /// <summary>
        /// Written as invariant-culture text. Null or blank reads as 0; otherwise exponents and
        /// thousands separators are accepted with "." as the decimal mark, so "1,234.5" gives
        /// 1234.5. Any other text throws FormatException.
        /// </summary>
        [DataMember(Name = "my_rating")]
        public string DataMember_MyRating
        {
            get => MyRating.ToString(CultureInfo.InvariantCulture);
            set => MyRating = string.IsNullOrWhiteSpace(value) ? 0 : float.Parse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
        }
        public float MyRating { get; set; }

        [DataMember(Name = "review_count")]
        public float ReviewCount { get; set; }

        [DataMember(Name = "age_rating")]
        public string AgeRating { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        [DataMember(Name = "store_page")]
        public string AssetPageUrl { get; set; }

        [DataMember(Name = "category")]
        public string Category { get; set; }

        [DataMember(Name = "hidden")]
        public bool Hidden { get; set; }

        [DataMember(Name = "dload")]
        public string Download { get; set; }

        [DataMember(Name = "filesize")]
        public int FileSize { get; set; }

        [DataMember(Name = "checksum")]
        public string Checksum { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "built_with")]
        public string MadeWithVersion { get; set; }

        [DataMember(Name = "gm_version")]
        public string GameMakerVersion { get; set; }

        [DataMember(Name = "published_at")]
        public string PublishedDate { get; set; }

        /// <summary>
        /// Known values of the GameMakerVersion property above.
        /// </summary>
        public const string GameMakerVersion_Studio2_3 = "2.3";
        public const string GameMakerVersion_Studio2 = "zeus";
        public const string GameMakerVersion_Studio1 = "studio";

        /// <summary>
        /// Compares every mapped field except MyRating. Strings compare ordinally and floats with
        /// ==, so a NaN rating never matches. Screenshots match when both refer to the same array,
        /// both are null, or their elements are equal in sequence.
        /// </summary>
        public bool IsEqual(MarketplaceExtension _ext)
        {
            if (_ext == null)
                return false;
            if (IconURL == _ext.IconURL && Name == _ext.Name && PackageName == _ext.PackageName && Description == _ext.Description &&
                Video == _ext.Video && (Screenshots == _ext.Screenshots || (Screenshots != null && _ext.Screenshots != null && Screenshots.SequenceEqual(_ext.Screenshots))) && AuthorId == _ext.AuthorId && PublisherName == _ext.PublisherName && Rating == _ext.Rating &&
                RatingUrl == _ext.RatingUrl && ReviewCount == _ext.ReviewCount && AgeRating == _ext.AgeRating && Version == _ext.Version && State == _ext.State && AssetPageUrl == _ext.AssetPageUrl &&
                Category == _ext.Category && Hidden == _ext.Hidden && Download == _ext.Download && FileSize == _ext.FileSize && Checksum == _ext.Checksum && Url == _ext.Url && MadeWithVersion == _ext.MadeWithVersion && 
                GameMakerVersion == _ext.GameMakerVersion && PublishedDate == _ext.PublishedDate && Keywords == _ext.Keywords)
                return true;
            return false;
        }

        /// <summary>
        /// Reads every field from the parsed dictionary; my_rating goes through the same string
        /// setter and its parsing.
        /// </summary>
        public MarketplaceExtension(Dictionary<string, object> _dict)
        {
            IconURL = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "icon");
            Name = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "name");
            PackageName = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "internal_name");
            // HTML entities are decoded, so "&amp;" becomes "&".
            Description = EvdaRenHttpUtility.HtmlDecode(Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "description"));
            Video = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "video");
            Screenshots = Core.Utils.FileAPI.JsonHelper.ReadStringArrayField(_dict, "screenshots");
            AuthorId = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "author_id");
            PublisherName = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "publisher_name");
            Rating = Core.Utils.FileAPI.JsonHelper.ReadField<float>(_dict, "rating");
            RatingUrl = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "rating_url");
            DataMember_MyRating = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "my_rating");
            ReviewCount = Core.Utils.FileAPI.JsonHelper.ReadField<float>(_dict, "review_count");
            AgeRating = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "age_rating");
            Version = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "version");
            State = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "state");
            AssetPageUrl = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "store_page");
            Category = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "category");
            Hidden = Core.Utils.FileAPI.JsonHelper.ReadField<bool>(_dict, "hidden");
            Download = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "dload");
            FileSize = Core.Utils.FileAPI.JsonHelper.ReadField<int>(_dict, "filesize");
            Checksum = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "checksum");
            Url = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "url");
            MadeWithVersion = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "built_with");
            GameMakerVersion = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "gm_version");
            PublishedDate = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "published_at");
            // Lowercased with the current culture on this path only; deserialized keywords keep
            // their received casing.
            Keywords = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "keywords").ToLower();
        }
    }

    #endregion

    #region MarketplaceManifestData

    [DataContract(Name = "manifest")]
    class MarketplaceManifestData
    {
        [DataMember(Name = "email")]
        public string email { get; set; }

        [DataMember(Name = "session")]
        public string Session { get; set; }

        /// <summary>
        /// Filled only by serialization. Extensions below is not serialized, and only the
        /// parameterless constructor sets it, to an empty dictionary.
        /// </summary>
        [DataMember(Name = "extensions")]
        public List<MarketplaceExtension> ExtensionsList { get; set; }

        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        [DataMember(Name="public_key")]
        public string PublicKey { get; set; }

        [DataMember(Name="page")]
        public int Page { get; set; }

        [DataMember(Name="total_pages")]
        public int TotalPages { get; set; }

        [DataMember(Name="per_page")]
        public int ItemsPerPage { get; set; }
        
        public Dictionary<string,MarketplaceExtension> Extensions { get; set; }

        /// <summary>
        /// Strings become empty and paging becomes zero, while ExtensionsList stays null.
        /// </summary>
        internal MarketplaceManifestData()
        {
            email = string.Empty;
            Session = string.Empty;
            Extensions = new Dictionary<string, MarketplaceExtension>();
            Signature = string.Empty;
            PublicKey = string.Empty;
            Page = 0;
            TotalPages = 0;
            ItemsPerPage = 0;
        }

        /// <summary>
        /// Reads only the scalar fields, leaving both ExtensionsList and Extensions null.
        /// </summary>
        internal MarketplaceManifestData(Dictionary<string, object> _dict)
        {
            email = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "email");
            Session = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "session");
            Signature = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "signature");
            PublicKey = Core.Utils.FileAPI.JsonHelper.ReadStringField(_dict, "public_key");
            Page = Core.Utils.FileAPI.JsonHelper.ReadField<int>(_dict, "page");
            TotalPages = Core.Utils.FileAPI.JsonHelper.ReadField<int>(_dict, "total_pages");
            ItemsPerPage = Core.Utils.FileAPI.JsonHelper.ReadField<int>(_dict, "per_page");
        }
    }

    #endregion
}
