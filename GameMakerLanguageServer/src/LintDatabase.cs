/*
 * Stores a severity setting for each lint code and answers questions about those codes. Each code
 * is a public LintType property, and a static table ties many codes to the LintProfile tier they
 * belong to. The constructor walks the class's public properties by reflection and wraps each one,
 * except Profile, in a LintMessageMetadata keyed by its code. Only after that does it assign every
 * starting severity and the standard profile. Get reads that metadata cache and throws on a miss,
 * IsMessageProhibitedInProfile compares a code's tier with a caller's profile, and
 * InvalidateLocalization forwards to every cached metadata object. Because the cache comes from
 * reflection, adding a code means adding a property, and giving it a tier also means adding an
 * entry to the static table.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.Config;
using DalroMex.Feather;
using System.Reflection;

namespace GameMakerLanguageServer
{
    /// <summary>
    /// One instance holds both the per-code severities and the metadata lookup, and every metadata
    /// object it creates is handed a reference back to this same instance.
    /// </summary>
    public class LintDatabase : ILintDatabase
    {
        /// <summary>
        /// Maps each metadata.Code to its metadata. It is filled once in the constructor and only
        /// read afterwards, by Get and InvalidateLocalization.
        /// </summary>
        private readonly Dictionary<string, LintMessageMetadata> propertyInfoCache;

        /// <summary>
        /// Static tier table shared by every instance: each listed code maps to the smallest
        /// LintProfile under which it may be reported, as IsMessageProhibitedInProfile reads it.
        /// Codes absent here have no tier and are never reported as prohibited. Entries are grouped
        /// by tier, not sorted by number, and lookups are exact, case-sensitive string matches with
        /// the GM prefix included.
        /// </summary>
        private static readonly Dictionary<string, LintProfile> MessageProfile = new()
        {
            ["GM1000"] = LintProfile.parse,
            ["GM1001"] = LintProfile.parse,
            ["GM1002"] = LintProfile.parse,
            ["GM1003"] = LintProfile.parse,
            ["GM1004"] = LintProfile.parse,
            ["GM1005"] = LintProfile.parse,
            ["GM1006"] = LintProfile.parse,
            ["GM1007"] = LintProfile.parse,
            ["GM1008"] = LintProfile.parse,
            ["GM1012"] = LintProfile.parse,
            ["GM1014"] = LintProfile.parse,
            ["GM1015"] = LintProfile.parse,
            ["GM1016"] = LintProfile.parse,
            ["GM1017"] = LintProfile.parse,
            ["GM1021"] = LintProfile.parse,
            ["GM1022"] = LintProfile.parse,
            ["GM1023"] = LintProfile.parse,
            ["GM1024"] = LintProfile.parse,
            ["GM1025"] = LintProfile.parse,
            ["GM1026"] = LintProfile.parse,
            ["GM1027"] = LintProfile.parse,
            ["GM1030"] = LintProfile.parse,
            ["GM1031"] = LintProfile.parse,
            ["GM1032"] = LintProfile.parse,
            ["GM1033"] = LintProfile.parse,
            ["GM1034"] = LintProfile.parse,
            ["GM1036"] = LintProfile.parse,
            ["GM1037"] = LintProfile.parse,
            ["GM1038"] = LintProfile.parse,
            ["GM1039"] = LintProfile.parse,
            ["GM1040"] = LintProfile.parse,
            ["GM1050"] = LintProfile.parse,
            ["GM1051"] = LintProfile.parse,
            ["GM1054"] = LintProfile.parse,
            ["GM1055"] = LintProfile.parse,
            ["GM1057"] = LintProfile.parse,
            ["GM1059"] = LintProfile.parse,
            ["GM1064"] = LintProfile.parse,
            ["GM1065"] = LintProfile.parse,
            ["GM1100"] = LintProfile.parse,
            ["GM2001"] = LintProfile.parse,
            ["GM2007"] = LintProfile.parse,
            ["GM2039"] = LintProfile.parse,
            ["GM2043"] = LintProfile.parse,
            ["GM2044"] = LintProfile.parse,
            ["GM2045"] = LintProfile.parse,
            ["GM2047"] = LintProfile.parse,
            ["GM2061"] = LintProfile.parse,
            ["GM2064"] = LintProfile.parse,
            ["GM1009"] = LintProfile.standard,
            ["GM1010"] = LintProfile.standard,
            ["GM1011"] = LintProfile.standard,
            ["GM1013"] = LintProfile.standard,
            ["GM1019"] = LintProfile.standard,
            ["GM1020"] = LintProfile.standard,
            ["GM1028"] = LintProfile.standard,
            ["GM1029"] = LintProfile.standard,
            ["GM1035"] = LintProfile.standard,
            ["GM1041"] = LintProfile.standard,
            ["GM1042"] = LintProfile.standard,
            ["GM1043"] = LintProfile.standard,
            ["GM1044"] = LintProfile.standard,
            ["GM1045"] = LintProfile.standard,
            ["GM1046"] = LintProfile.standard,
            ["GM1048"] = LintProfile.standard,
            ["GM1049"] = LintProfile.standard,
            ["GM1052"] = LintProfile.standard,
            ["GM1056"] = LintProfile.standard,
            ["GM1058"] = LintProfile.standard,
            ["GM1060"] = LintProfile.standard,
            ["GM1062"] = LintProfile.standard,
            ["GM1063"] = LintProfile.standard,
            ["GM2001"] = LintProfile.standard,
            ["GM2016"] = LintProfile.standard,
            ["GM2017"] = LintProfile.standard,
            ["GM2018"] = LintProfile.standard,
            ["GM2020"] = LintProfile.standard,
            ["GM2021"] = LintProfile.standard,
            ["GM2022"] = LintProfile.standard,
            ["GM2023"] = LintProfile.standard,
            ["GM2025"] = LintProfile.standard,
            ["GM2038"] = LintProfile.standard,
            ["GM2040"] = LintProfile.standard,
            ["GM2063"] = LintProfile.full,
            ["GM2036"] = LintProfile.full,
            ["GM2037"] = LintProfile.full,
            ["GM2060"] = LintProfile.full,
            ["GM2050"] = LintProfile.full,
            ["GM2026"] = LintProfile.full,
            ["GM2046"] = LintProfile.full,
            ["GM2051"] = LintProfile.full,
            ["GM2041"] = LintProfile.full,
            ["GM2058"] = LintProfile.full,
            ["GM2053"] = LintProfile.full,
            ["GM2014"] = LintProfile.full,
            ["GM2027"] = LintProfile.full,
            ["GM2057"] = LintProfile.full,
            ["GM2011"] = LintProfile.full,
            ["GM2055"] = LintProfile.full,
            ["GM2002"] = LintProfile.full,
            ["GM2009"] = LintProfile.full,
            ["GM2059"] = LintProfile.full,
            ["GM2008"] = LintProfile.full,
            ["GM2062"] = LintProfile.full,
            ["GM2003"] = LintProfile.full,
            ["GM2032"] = LintProfile.full,
            ["GM2028"] = LintProfile.full,
            ["GM2005"] = LintProfile.full,
            ["GM2030"] = LintProfile.full,
            ["GM2052"] = LintProfile.full,
            ["GM2048"] = LintProfile.full,
            ["GM2034"] = LintProfile.full,
            ["GM2010"] = LintProfile.full,
            ["GM2012"] = LintProfile.full,
            ["GM2006"] = LintProfile.full,
            ["GM2029"] = LintProfile.full,
            ["GM2019"] = LintProfile.full,
            ["GM2031"] = LintProfile.full,
            ["GM2056"] = LintProfile.full,
            ["GM2000"] = LintProfile.full,
            ["GM2042"] = LintProfile.full,
            ["GM2004"] = LintProfile.full,
            ["GM2035"] = LintProfile.full,
            ["GM2013"] = LintProfile.full,
            ["GM2049"] = LintProfile.full,
            ["GM2033"] = LintProfile.full,
            ["GM2054"] = LintProfile.full,
            ["GM2015"] = LintProfile.full
        };

        /// <summary>
        /// Each GMxxxx property holds the configured LintType for the code of the same name. The
        /// property name doubles as the lookup key because the constructor builds metadata from it
        /// by reflection, so renaming one changes its cache key and breaks its match with the
        /// static tier table. Numbers with no property get no metadata, so Get throws for them.
        /// </summary>
        public LintType GM1000 { get; set; }
        public LintType GM1001 { get; set; }
        public LintType GM1002 { get; set; }
        public LintType GM1003 { get; set; }
        public LintType GM1004 { get; set; }
        public LintType GM1005 { get; set; }
        public LintType GM1006 { get; set; }
        public LintType GM1007 { get; set; }
        public LintType GM1008 { get; set; }
        public LintType GM1009 { get; set; }
        public LintType GM1010 { get; set; }
        public LintType GM1011 { get; set; }
        public LintType GM1012 { get; set; }
        public LintType GM1013 { get; set; }
        public LintType GM1014 { get; set; }
        public LintType GM1015 { get; set; }
        public LintType GM1016 { get; set; }
        public LintType GM1017 { get; set; }

        // 1018 is deprecated.
        public LintType GM1019 { get; set; }
        public LintType GM1020 { get; set; }
        public LintType GM1021 { get; set; }
        public LintType GM1022 { get; set; }
        public LintType GM1023 { get; set; }
        public LintType GM1024 { get; set; }
        public LintType GM1025 { get; set; }
        public LintType GM1026 { get; set; }
        public LintType GM1027 { get; set; }
        public LintType GM1028 { get; set; }
        public LintType GM1029 { get; set; }
        public LintType GM1030 { get; set; }
        public LintType GM1031 { get; set; }
        public LintType GM1032 { get; set; }
        public LintType GM1033 { get; set; }
        public LintType GM1034 { get; set; }
        public LintType GM1035 { get; set; }
        public LintType GM1036 { get; set; }
        public LintType GM1037 { get; set; }
        public LintType GM1038 { get; set; }
        public LintType GM1039 { get; set; }
        public LintType GM1040 { get; set; }
        public LintType GM1041 { get; set; }
        public LintType GM1042 { get; set; }
        public LintType GM1043 { get; set; }
        public LintType GM1044 { get; set; }
        public LintType GM1045 { get; set; }
        public LintType GM1046 { get; set; }

        // 1047 is deprecated.
        public LintType GM1048 { get; set; }
        public LintType GM1049 { get; set; }
        public LintType GM1050 { get; set; }
        public LintType GM1051 { get; set; }
        public LintType GM1052 { get; set; }

        // 1053 is deprecated.
        public LintType GM1054 { get; set; }
        public LintType GM1055 { get; set; }
        public LintType GM1056 { get; set; }
        public LintType GM1057 { get; set; }
        public LintType GM1058 { get; set; }
        public LintType GM1059 { get; set; }
        public LintType GM1060 { get; set; }

        // 1061 is deprecated.
        public LintType GM1062 { get; set; }
        public LintType GM1063 { get; set; }
        public LintType GM1064 { get; set; }
        public LintType GM1065 { get; set; }
        public LintType GM1100 { get; set; }
        /// <summary>
        /// The GM2xxx properties work like the GM1xxx ones. Their tiers in the static table span
        /// parse, standard and full, so a code's number range says nothing about its tier.
        /// </summary>
        public LintType GM2000 { get; set; }
        public LintType GM2001 { get; set; }
        public LintType GM2002 { get; set; }
        public LintType GM2003 { get; set; }
        public LintType GM2004 { get; set; }
        public LintType GM2005 { get; set; }
        public LintType GM2006 { get; set; }
        public LintType GM2007 { get; set; }
        public LintType GM2008 { get; set; }
        public LintType GM2009 { get; set; }
        public LintType GM2010 { get; set; }
        public LintType GM2011 { get; set; }
        public LintType GM2012 { get; set; }
        public LintType GM2013 { get; set; }
        public LintType GM2014 { get; set; }
        public LintType GM2015 { get; set; }
        public LintType GM2016 { get; set; }
        public LintType GM2017 { get; set; }
        public LintType GM2018 { get; set; }
        public LintType GM2019 { get; set; }
        public LintType GM2020 { get; set; }
        public LintType GM2021 { get; set; }
        public LintType GM2022 { get; set; }
        public LintType GM2023 { get; set; }

        // 2024 is deprecated.
        public LintType GM2025 { get; set; }
        public LintType GM2026 { get; set; }
        public LintType GM2027 { get; set; }
        public LintType GM2028 { get; set; }
        public LintType GM2029 { get; set; }
        public LintType GM2030 { get; set; }
        public LintType GM2031 { get; set; }
        public LintType GM2032 { get; set; }
        public LintType GM2033 { get; set; }
        public LintType GM2034 { get; set; }
        public LintType GM2035 { get; set; }
        public LintType GM2036 { get; set; }
        public LintType GM2037 { get; set; }
        public LintType GM2038 { get; set; }
        public LintType GM2039 { get; set; }
        public LintType GM2040 { get; set; }
        public LintType GM2041 { get; set; }
        public LintType GM2042 { get; set; }
        public LintType GM2043 { get; set; }
        public LintType GM2044 { get; set; }
        public LintType GM2045 { get; set; }
        public LintType GM2046 { get; set; }
        public LintType GM2047 { get; set; }
        public LintType GM2048 { get; set; }
        public LintType GM2049 { get; set; }
        public LintType GM2050 { get; set; }
        public LintType GM2051 { get; set; }
        public LintType GM2052 { get; set; }
        public LintType GM2053 { get; set; }
        public LintType GM2054 { get; set; }
        public LintType GM2055 { get; set; }
        public LintType GM2056 { get; set; }
        public LintType GM2057 { get; set; }
        public LintType GM2058 { get; set; }
        public LintType GM2059 { get; set; }
        public LintType GM2060 { get; set; }
        public LintType GM2061 { get; set; }
        public LintType GM2062 { get; set; }
        public LintType GM2063 { get; set; }
        public LintType GM2064 { get; set; }

        /// <summary>
        /// The initializer runs before the constructor body, which then sets standard, so a new
        /// instance starts at standard, not full. Profile is also a public property, which is why
        /// the reflection loop must skip it by name.
        /// </summary>
        public LintProfile Profile { get; set; } = LintProfile.full;

        /// <summary>
        /// Order matters here: the metadata cache is built first from reflection, then Profile and
        /// the per-code severities are assigned. Each metadata object receives this instance and
        /// its PropertyInfo, not a LintType value.
        /// </summary>
        public LintDatabase()
        {
            propertyInfoCache = new Dictionary<string, LintMessageMetadata>();
            // Type.GetProperties() with no binding flags returns public instance and static
            // properties, which here are the GM properties plus Profile. It yields them in no
            // guaranteed order, which does not matter because the results go into a dictionary.
            foreach (PropertyInfo propertyInfo in typeof(LintDatabase).GetProperties())
            {
                // Comparing against nameof keeps this check in step if Profile is renamed. Any
                // other public property added to the class would need the same exclusion, or it
                // would be cached as a lint code.
                if (propertyInfo.Name == nameof(Profile)) //not a lint message
                    continue;

                LintMessageMetadata? metadata = LintDatabase.FromPropertyInfo(propertyInfo, this);
                if (metadata is not null)
                {
                    // Dictionary.Add throws ArgumentException when the key is already present, so
                    // every property must yield a distinct Code or construction fails.
                    propertyInfoCache.Add(metadata.Code, metadata);
                }
            }

            //		Set profiles.
            Profile = LintProfile.standard;

            //		Set all levels to the default values.
            GM1000 = LintType.@default;
            // Starting severities are assigned one code at a time. A property that receives no
            // assignment in this constructor keeps the LintType member whose underlying value is
            // zero.
            GM1001 = LintType.@default;
            GM1002 = LintType.@default;
            GM1003 = LintType.@default;
            GM1004 = LintType.@default;
            GM1005 = LintType.@default;
            GM1006 = LintType.@default;
            GM1007 = LintType.@default;
            GM1008 = LintType.@default;
            // Most GM10xx codes start at @default and most GM2xxx codes start at warning, with
            // warning and info exceptions scattered through both ranges. Each line here is the
            // only source of that code's starting severity.
            GM1009 = LintType.warning;
            GM1010 = LintType.@default;
            GM1011 = LintType.warning;
            GM1012 = LintType.@default;
            GM1013 = LintType.@default;
            GM1014 = LintType.@default;
            GM1015 = LintType.@default;
            GM1016 = LintType.@default;
            GM1017 = LintType.warning;
            GM1019 = LintType.@default;
            GM1020 = LintType.@default;
            GM1021 = LintType.@default;
            GM1022 = LintType.@default;
            GM1023 = LintType.warning;
            GM1024 = LintType.warning;
            GM1025 = LintType.@default;
            GM1026 = LintType.@default;
            GM1027 = LintType.@default;
            GM1028 = LintType.@default;
            GM1029 = LintType.warning;
            GM1030 = LintType.@default;
            GM1031 = LintType.@default;
            GM1032 = LintType.@default;
            GM1033 = LintType.warning;
            GM1034 = LintType.@default;
            GM1035 = LintType.warning;
            GM1036 = LintType.@default;
            GM1038 = LintType.warning;
            GM1039 = LintType.@default;
            GM1040 = LintType.@default;
            GM1041 = LintType.@default;
            // GM1042 is the only GM10xx code that starts at info.
            GM1042 = LintType.info;
            GM1043 = LintType.warning;
            GM1044 = LintType.warning;
            GM1045 = LintType.warning;
            GM1046 = LintType.@default;
            GM1048 = LintType.@default;
            GM1049 = LintType.@default;
            GM1050 = LintType.@default;
            GM1051 = LintType.warning;
            GM1052 = LintType.@default;
            GM1054 = LintType.@default;
            GM1055 = LintType.@default;
            GM1056 = LintType.warning;
            GM1057 = LintType.@default;
            GM1058 = LintType.@default;
            GM1059 = LintType.@default;
            GM1060 = LintType.warning;
            GM1062 = LintType.warning;
            GM1063 = LintType.warning;
            GM1064 = LintType.@default;
            GM1065 = LintType.@default;
            GM1100 = LintType.@default;
            GM2000 = LintType.warning;
            GM2001 = LintType.warning;
            GM2002 = LintType.info;
            GM2003 = LintType.warning;
            GM2004 = LintType.info;
            GM2005 = LintType.warning;
            GM2006 = LintType.warning;
            GM2007 = LintType.warning;
            GM2008 = LintType.warning;
            GM2009 = LintType.warning;
            GM2010 = LintType.warning;
            GM2011 = LintType.warning;
            GM2012 = LintType.warning;
            GM2013 = LintType.warning;
            GM2014 = LintType.warning;
            GM2015 = LintType.warning;
            GM2016 = LintType.warning;
            GM2017 = LintType.info;
            GM2018 = LintType.warning;
            GM2019 = LintType.warning;
            // GM2020, GM2021 and GM2045 are the only GM2xxx codes left at @default.
            GM2020 = LintType.@default;
            GM2021 = LintType.@default;
            GM2022 = LintType.warning;
            GM2023 = LintType.warning;
            GM2025 = LintType.warning;
            GM2026 = LintType.warning;
            GM2027 = LintType.warning;
            GM2028 = LintType.warning;
            GM2029 = LintType.warning;
            GM2030 = LintType.warning;
            GM2031 = LintType.warning;
            GM2032 = LintType.warning;
            GM2033 = LintType.warning;
            GM2034 = LintType.warning;
            GM2035 = LintType.warning;
            GM2036 = LintType.warning;
            GM2037 = LintType.warning;
            GM2038 = LintType.warning;
            GM2039 = LintType.warning;
            GM2040 = LintType.warning;
            GM2041 = LintType.warning;
            GM2042 = LintType.warning;
            GM2043 = LintType.warning;
            GM2044 = LintType.warning;
            GM2045 = LintType.@default;
            GM2046 = LintType.warning;
            GM2047 = LintType.info;
            GM2048 = LintType.warning;
            GM2049 = LintType.warning;
            GM2050 = LintType.warning;
            GM2051 = LintType.warning;
            GM2052 = LintType.warning;
            GM2053 = LintType.warning;
            GM2054 = LintType.warning;
            GM2055 = LintType.warning;
            GM2056 = LintType.warning;
            GM2057 = LintType.warning;
            GM2058 = LintType.warning;
            GM2059 = LintType.warning;
            GM2060 = LintType.warning;
            GM2061 = LintType.info;
            GM2062 = LintType.warning;
            GM2063 = LintType.warning;
            GM2064 = LintType.warning;
        }

        /// <summary>
        /// Initializes a new LintMessage, upon instantiation.
        /// </summary>
        /// <param name="info">The PropertyInfo with which to initialize the Lint Message.</param>
        private static LintMessageMetadata FromPropertyInfo(PropertyInfo info, LintDatabase lintDatabase)
        {
            // Both checks run before construction, so a null argument fails here with an
            // ArgumentNullException that names the offending parameter.
            if (info == null) throw new ArgumentNullException(nameof(info));
            if (lintDatabase == null) throw new ArgumentNullException(nameof(lintDatabase));

            // The property name, for example GM1100, is passed as the first argument, and the
            // constructor then uses metadata.Code as the cache key that Get matches against.
            return new LintMessageMetadata(info.Name, info, lintDatabase);
        }

        /// <summary>Gets the lint message for the given lint message code.</summary>
        /// <param name="code">The lint message code without the "GM" prefix. E.g.: 1100.</param>
        public LintMessageMetadata Get(string code)
        {
            // Lookup is exact and case-sensitive against metadata.Code. An unknown code throws
            // ArgumentException rather than returning null, so callers probing codes that may not
            // exist must catch it. A null code makes TryGetValue itself throw
            // ArgumentNullException.
            if (!propertyInfoCache.TryGetValue(code, out LintMessageMetadata value))
                throw new ArgumentException("The lint code '" + code + "' could not be found in the database.", nameof(code));

            return value;
        }

        /// <summary>Returns whether a given lint message should be prohibited under the given LintProfile.</summary>
        /// <param name="code">The lint message code without the "GM" prefix. E.g.: 1100.</param>
        /// <param name="profile">The maximum profile the user can use.</param>
        public bool IsMessageProhibitedInProfile(string code, LintProfile profile)
        {
            // Unlike Get, this method never throws for a bad code: null, empty and unknown codes
            // all return false, meaning not prohibited.
            if (string.IsNullOrEmpty(code))
                return false;

            // Only codes present in the static tier table can ever be prohibited. The check reads
            // that shared table and the profile argument, never the instance's own Profile
            // property.
            if (!MessageProfile.TryGetValue(code, out LintProfile value))
                return false;

            // Enum comparison uses the underlying numeric values, so this depends on LintProfile's
            // members being declared from narrowest to broadest. For example, if parse < standard
            // < full, a full-tier code checked against standard gives full > standard, which is
            // true (prohibited), while a parse-tier code is never prohibited under any profile.
            return value > profile;
        }

        /// <summary>Queues all lint messages to have their descriptions refetched when next accessed.</summary>
        public void InvalidateLocalization()
        {
            // Works through the cache built in the constructor, so every property-backed code is
            // invalidated regardless of its current severity or tier. Codes that have no property
            // are not affected.
            foreach (LintMessageMetadata? metadata in propertyInfoCache.Values)
            {
                metadata.InvalidateLocalization();
            }
        }
    }
}
