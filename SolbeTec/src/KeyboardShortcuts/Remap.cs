/*
 * Pairs a hotkey name with a replacement list of combos and converts it to and from a GMRecord
 * tree. Reading is all-or-nothing: a missing or wrongly typed Name or Combo, or any combo that
 * fails to parse, gives null. Writing stamps the record with a version tag.
 */
using GMSCJsonTree;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SolbeTec.KeyboardShortcuts
{
    [DataContract]
    public class Remap
    {
        public const int GMSCVersion = 0;
        public const string DollarTag = "$Remap";

        public const string NamePropertyValue = "Name";
        public const string ComboPropertyValue = "Combo";

        public string Name { get; init; }
        public IReadOnlyList<HotkeyCombo> Combos { get; init; }

        public Remap(string name, IReadOnlyList<HotkeyCombo> combos) 
        { 
            Name = name;
            Combos = combos;
        }

        public Remap(string name, params HotkeyCombo[] combos) 
        { 
            Name = name;
            Combos = combos;
        }

        public static Remap FromHotkey(Hotkey hotkey)
        {
            // Copies the hotkey's current Chords, not its defaults.
            return new Remap(hotkey.Name, hotkey.Chords);
        }

        [GMSCLibrary.GMSCTypeTag]
        private string resourceType { get; }

        public static Remap? TryFromGmRecord(GMRecord record)
        {
            if (!record.TryFindValueOf(NamePropertyValue, out var nameNode)) return null;
            if (!record.TryFindValueOf(ComboPropertyValue, out var comboNode)) return null;

            if (nameNode is not GMString nameString || comboNode is not GMArray comboArray)
                return null;

            // Non-record entries become null here, so the check below rejects the whole remap
            // rather than dropping them.
            var combos = comboArray.Select(node =>
            {
                if (node is not GMRecord record)
                    return null;

                return HotkeyCombo.TryFromGmRecord(record);
            }).ToList();

            if (combos.Any(chord => chord == null))
                return null;

            return new Remap((string)nameString, combos);
        }

        public GMRecord ToGmRecord()
        {
            var record = new GMRecord();

            // With GMSCVersion at 0 the tag holds "v0".
            record.Add(DollarTag, GMSCJsonTree.GMString.Of($"v{GMSCVersion}"));
            record.Add(NamePropertyValue, GMString.Of(Name));
            record.Add(ComboPropertyValue, GMArray.Of(Combos.Select(combo => combo.ToGmRecord()).ToArray()));
            return record;
        }
    }
}
