/*
 * Brings older hotkey records up to the current format. UpgradeRecord runs the versioning library
 * over a record, using type versions gathered from this assembly and conversions taken from
 * Hotkey, HotkeyCombo and HotkeyCollection. The other methods add empty type tags to records that
 * lack them, going from a platform override down into its combos.
 */
using GMSCJsonTree;
using System;
using SolbeTec.Core.Utils;


namespace SolbeTec.KeyboardShortcuts.Serialization
{

    public static class HotkeyUpgrading
    {
        internal static void UpgradeRecord(GMRecord record, string dollarTag)
        {
            try
            {
                // Any failure here is logged and swallowed, so callers go on with a record that
                // may be only partly converted.
                var versionList = GMSCJsonLibrary.Versioning.TypeVersionList.HarvestFromAssembly(typeof(HotkeyUpgrading).Assembly);
                var upgradeInfo = GMSCJsonLibrary.Versioning.FileConversionFunctionDictionary.FromTypes(typeof(Hotkey), typeof(HotkeyCombo), typeof(HotkeyCollection));
                GMSCJsonLibrary.Versioning.Converting.DynamicFileConversion.ConvertFileTreeToVersionGivenByVersioningHelper(record, versionList, upgradeInfo, dollarTag, "");
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Failed upgrading hotkey record - " + e.Message);
            }
        }

        internal static void AddEmptyDollarTagToRecord(GMRecord record, string dollarTag)
        {
            // A record that already has the tag keeps its value, so a second call changes nothing.
            if (!record.TryFindValueOf(dollarTag, out _))
                record.Add(dollarTag, GMSCJsonTree.GMString.Of(""));
        }

        internal static void ConvertPlatformOverride(GMRecord record)
        {
            AddEmptyDollarTagToRecord(record, "$PlatformOverride");

            if (record.TryFindValueOf("Combo", out var comboNode))
            {
                // A Combo value that is not an array throws InvalidCastException to the caller.
                foreach (var node in (GMArray)comboNode)
                {
                    if (node is GMRecord comboRecord)
                    {
                        ConvertCombo(comboRecord);
                    }
                }
            }
        }

        internal static void ConvertCombo(GMRecord record)
        {
            AddEmptyDollarTagToRecord(record, "$HotkeyCombo");
        }
    }
}
