/*
 * Holds remaps keyed by hotkey name, applies them to hotkeys, and loads and saves them as a JSON
 * tree file. Loading parses the file, wraps the older bare-array layout in a record, runs the
 * versioning upgrade, then rebuilds the remaps with TryFromGmRecord. Saving writes the tree from
 * ToGmRecord. Both file methods catch exceptions, log them as critical and give up, so a failed
 * load returns null.
 */
using GMSCJsonTree;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts.Serialization;


namespace SolbeTec.KeyboardShortcuts
{
    [DataContract]
    public class RemapCollection
    {
        public const int GMSCVersion = 0;
        public const string DollarTag = "$RemapCollection";

        public const string RemapsProperty = "Remaps";

        /// <summary>
        /// Returns a new list on each call, in dictionary enumeration order.
        /// </summary>
        public IReadOnlyList<Remap> Remaps => remaps.Values.ToList();
        /// <summary>
        /// Keyed by Remap.Name, so there is at most one remap per hotkey name.
        /// </summary>
        private Dictionary<string, Remap> remaps = new Dictionary<string, Remap>();
        public RemapCollection(IReadOnlyList<Remap> remaps) 
        {
            // When input names repeat, the last remap wins, since AddOrReplace overwrites.
            foreach(var remap in remaps)
            {
                AddOrReplace(remap);
            }
        }

        public RemapCollection(params Remap[] remaps) 
        {
            foreach (var remap in remaps)
            {
                AddOrReplace(remap);
            }
        }

        /// <summary>
        /// A null Name throws from the dictionary indexer.
        /// </summary>
        public void AddOrReplace(Remap remap) => remaps[remap.Name] = remap;

        /// <summary>
        /// Removes by name, so a different instance with the same name is removed too.
        /// </summary>
        public void Remove(Remap remap) => remaps.Remove(remap.Name);
        public void Clear() => remaps.Clear();

        public void ApplyToHotkeys(IReadOnlyList<Hotkey> hotkeys)
        {
             foreach(var hotkey in hotkeys)
            {
                // Hotkeys without a remap are reset to their defaults, so applying a collection
                // also undoes remaps it no longer holds.
                if (!remaps.TryGetValue(hotkey.Name, out var remap))
                {
                    hotkey.Chords = hotkey.DefaultChords;
                    continue;
                }

                hotkey.Remap(remap.Combos);
            }
        }

        [GMSCLibrary.GMSCTypeTag]
        private string resourceType { get; }

        public static RemapCollection? LoadFromFile(string path, out bool conversionOccurred)
        {
            conversionOccurred = false;
            // A missing file returns null with conversionOccurred false, the same result as a read
            // error.
            if (string.IsNullOrEmpty(path) || !Path.Exists(path))
                return null;

            try
            {
                var node = GMSCJsonLibrary.GMSCJsonReader.ParseToDynamicTree(path);
                // This hash is compared after the upgrade with the hash of the upgraded record.
                // For a bare-array file those are two different objects.
                int hashBefore = node.GetHashCode();

                GMRecord record;
                // A top-level array is the older layout with no wrapper record; its entries are
                // converted in place and then wrapped.
                if (node is GMArray version0RemapList)
                {
                    record = ConvertV0RemapsToRecord(version0RemapList);
                }
                else
                {
                    // Any other node type becomes null here, then fails at GetHashCode, and the
                    // catch returns null.
                    record = node as GMRecord;
                }

                // UpgradeRecord logs its own failures without rethrowing, so loading continues
                // with the record as it stands.
                HotkeyUpgrading.UpgradeRecord(record, DollarTag);

                int hashAfter = record.GetHashCode();
                conversionOccurred = hashBefore != hashAfter;

                // Entries that fail to parse are dropped rather than failing the whole load.
                return TryFromGmRecord(record);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, $"Error loading remaps from file '{path}' - {e.Message}");
                return null;
            }
        }

        public void SaveToFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            try
            {
                var record = ToGmRecord();

                // The whole tree is serialized into the writer's FileImage before the directory is
                // created and the file written.
                var writer = new GMSCJsonLibrary.GMSCJsonWriter("Hotkey writer", null);
                writer.WriteTree(record);

                string directoryPath = Path.GetDirectoryName(path);
                // A bare file name has an empty directory part and is written relative to the
                // current directory.
                if(!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                File.WriteAllBytes(path, writer.FileImage);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, $"Error saving remaps to file '{path}' - {e.Message}");
            }
        }

        /// <summary>
        /// Unlike Remap.TryFromGmRecord, bad entries here are skipped rather than fatal. Only a
        /// missing or non-array Remaps property gives null.
        /// </summary>
        public static RemapCollection? TryFromGmRecord(GMRecord record)
        {
            if (!record.TryFindValueOf(RemapsProperty, out var hotkeyNode)) return null;

            if (hotkeyNode is not GMArray hotkeyArray)
                return null;

            var hotkeys = new List<Remap>();
            foreach (var node in hotkeyArray)
            {
                if (node is GMRecord hotkeyRecord)
                {
                    var hotkey = Remap.TryFromGmRecord(hotkeyRecord);
                    if (hotkey != null)
                        hotkeys.Add(hotkey);
                }
            }

            return new RemapCollection(hotkeys);
        }
        public GMRecord ToGmRecord()
        {
            var record = new GMRecord();

            record.Add(DollarTag, GMString.Of($"v{GMSCVersion}"));
            record.Add(RemapsProperty, GMArray.Of(Remaps.Select(hotkey => hotkey.ToGmRecord()).ToArray()));
            return record;
        }

        private static GMRecord ConvertV0RemapsToRecord(GMArray array)
        {
            GMRecord record = new GMRecord();

            foreach(var node in array)
            {
                if(node is GMRecord hotkeyRecord)
                {
                    ConvertRemap(hotkeyRecord);
                }
            }

            record.Add(DollarTag, GMString.Of(""));
            // The same array instance, already tagged entry by entry above, becomes the Remaps
            // property.
            record.Add(RemapsProperty, array);
            return record;
        }

        private static void ConvertRemap(GMRecord record)
        {
            HotkeyUpgrading.AddEmptyDollarTagToRecord(record, Remap.DollarTag);
            if(record.TryFindValueOf(Remap.ComboPropertyValue, out var comboNode))
            {
                // A Combo value that is not an array throws InvalidCastException, which
                // LoadFromFile catches.
                foreach (var node in (GMArray)comboNode)
                {
                    if (node is GMRecord comboRecord)
                    {
                        HotkeyUpgrading.ConvertCombo(comboRecord);
                    }
                }
            }
        }
    }
}
