/*
 * Keeps application preferences in an in-memory tree. It fills that tree from JSON files in
 * several priority zones, from the attributed properties of registered types and from callers, and
 * it writes the user-level zones back out. Each preference sits in the prefs_node reached by all
 * but the last segment of its dotted name, keyed there by its full name; Add and SetCore only
 * replace a value when the incoming zone is at least the stored one. Named configs form chains of
 * bases, and SetConfig turns the active chain into '@'-joined suffixes that Get tries from most to
 * least specific and that Set and Reset write to. Changes gather in m_ChangedList and reach
 * OnChange listeners at the end of each Set or Reset, or once at UpdateEnd when batched.
 * Initialise has to run first: it creates the change list and the lock object, and through
 * ClearAndLoadDefaults the tree and the config table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Resources;
using SolbeTec.FileAPI;
using Microsoft.CSharp.RuntimeBinder;
using System.Linq;
using System.Text;
using System.Threading;
using Core.CoreOS.FileAPI;

namespace SolbeTec.Core.Utils.Preferences
{
	static public class PreferencesManager
	{
		/// <summary>
		/// Listeners get m_ChangedList itself, holding the names recorded during one Set or Reset
		/// call or one UpdateBegin/UpdateEnd batch; the next call clears and reuses that list, so a
		/// listener that keeps it sees it change.
		/// </summary>
		public delegate void PreferenceChangeEvent(List<string> _changed);
		public static WeakEventStruct<PreferenceChangeEvent>	OnChange = new WeakEventStruct<PreferenceChangeEvent>();

        /// <summary>
        /// Raised by InitialiseUser once the cloud and local files have been read.
        /// </summary>
        public delegate void PreferenceLoadedEvent();
        public static WeakEventStruct<PreferenceLoadedEvent> OnLoaded = new WeakEventStruct<PreferenceLoadedEvent>();

		/// <summary>
		/// One level of the dotted name tree: nodes holds the next segments and prefs holds the
		/// preferences whose names end at this level, keyed by the whole dotted name rather than
		/// the last segment. For example, 'editor.font.size' is stored in
		/// PrefsLookup['editor'].nodes['font'].prefs under the key 'editor.font.size'.
		/// </summary>
		internal class prefs_node
		{
			internal Dictionary<string, prefs_node>	nodes = new Dictionary<string, prefs_node>(); 
			internal Dictionary<string, Preference> prefs = new Dictionary<string, Preference>(); 
		}

		/// <summary>
		/// Roots of the tree, keyed by the first name segment. A name with a single segment never
		/// gets a node, so Add hands back an unstored Preference for it.
		/// </summary>
		static Dictionary<string, prefs_node>	PrefsLookup = null;

        public static void Quit()
        {
            // Drops the tree and all config state; CurrentConfig_Full is left holding only the
            // empty suffix, so a later Get looks up plain names only.
            PrefsLookup = null;
            LoadingCount = 0;
            SimpleSpinLock = 0;
            LockObject = null;
            CurrentConfig = "";
            CurrentConfigNamespace = "";
            CurrentConfig_Full = new List<string>() { "" };
        }

        public static void Initialise(string _base_dir = "")
        {
            // Listeners from an earlier session are removed, and a fresh change list and batching
            // flag are set up before any Set can use them.
            OnChange.ClearListeners();
            m_ChangedList = new List<string>();
            m_Updating = false;

            // Any non-null object serves here: ProcessLoadedPrefs locks on it while merging each
            // loaded file.
            LockObject = 12;

            ClearAndLoadDefaults(_base_dir);
        }

        public static void ClearAndLoadDefaults(string _base_dir = "")
        {
            // Replacing the tree and config table discards every stored value, registered defaults
            // included; only ClearPrefs re-registers types.
            PrefsLookup = new Dictionary<string, prefs_node>();
            Configs = new Dictionary<string, string>();
            CurrentConfig = "";
            CurrentConfigNamespace = "";
            CurrentConfig_Full = new List<string>();

            // The copy next to the calling assembly loads before the one in _base_dir. Both use
            // the org zone, so for a key present in both the later value replaces the earlier one,
            // because Add overwrites when the stored zone is not above the incoming one.
            Load(RalvoVel.Combine(RalvoVel.GetDirectoryName(System.Reflection.Assembly.GetCallingAssembly().Location), "org_settings.json"), ePrefZone.eOrg, false);

            Load(RalvoVel.Combine(_base_dir, "org_settings.json"), ePrefZone.eOrg, false);
            Load(RalvoVel.Combine(_base_dir, "machine_settings.json"), ePrefZone.eMachine, false);

            // The language file is merged into the machine zone alongside machine_settings.json.
            Load(RalvoVel.Combine(_base_dir, "language_settings.json"), ePrefZone.eMachine, false);
        }

        /// <summary>
        /// Serializes every stored non-default value as one JSON object whose members are zone
        /// names, each holding a name-to-value map, e.g. {"eLocal" : {...}, "eCloud" : {...}};
        /// SetPreferences reads the same shape back.
        /// </summary>
        public static string CopyPreferences()
        {
            Dictionary<ePrefZone, Dictionary<string, object>> prefDict = new Dictionary<ePrefZone, Dictionary<string, object>>();
            // With the individual option, nested members of registered classes come back as
            // separate entries, while the entries for whole groups are left out.
            List<KeyValuePair<string, Preference>> allPrefs = Find("*", PrefSearchOptions.individual);
            foreach (KeyValuePair<string, Preference> element in allPrefs)
            {
                if (element.Value.priority == ePrefZone.eDefaults)
                {
                    continue; //these have no value to copy
                }

                object value = element.Value.value;
                // Colour values are stored as their string form so the serializer writes text,
                // which GetCore and SetValue turn back into a Colour.
                if (value is Colour) 
                {
                    value = value.ToString();
                }
                Dictionary<string, object> prefThisPriority = null;
                if (!prefDict.TryGetValue(element.Value.priority, out prefThisPriority))
                {
                    prefThisPriority = new Dictionary<string, object>();
                    prefDict.Add(element.Value.priority, prefThisPriority);
                }
                prefThisPriority.Add(element.Key, value);
            }

            StringBuilder aReturn = new StringBuilder();
            //wrap up the preferences in separate priority blocks
            aReturn.AppendLine("{");
            int prefsProcessed = 0;
            foreach (KeyValuePair<ePrefZone, Dictionary<string, object>> prefGroup in prefDict)
            {
                // A comma goes before every zone block after the first, keeping the JSON valid.
                if (prefsProcessed > 0)
                {
                    aReturn.AppendLine(",");
                }
                // The zone key is the enum member's name, which Enum.TryParse in SetPreferences
                // matches.
                aReturn.AppendFormat("\"{0}\" : ", prefGroup.Key);

                aReturn.Append(Core.Utils.FileAPI.JsonHelper.SerializeObject( prefGroup.Value, true, true) );
                prefsProcessed++;
            }
            aReturn.AppendLine("}"); //close the overall preferences object
            return aReturn.ToString();
        }

        public static void ClearPrefs()
        {
            // Empties the tree but keeps Configs, then rebuilds registered defaults from each type
            // in ms_registeredTypes; values loaded from files are gone until they are loaded
            // again.
            PrefsLookup.Clear();
            foreach (Type t in ms_registeredTypes)
                Register(t);
        }

        /// <summary>
        /// Members whose names are not ePrefZone names are skipped. Each accepted value goes
        /// through Add, so it only replaces a stored value whose zone is not above the named one.
        /// Every run that completes returns true.
        /// </summary>
        public static bool SetPreferences(string _prefs)
        {
            var dict = Core.Utils.FileAPI.JsonHelper.DeserializeObject(_prefs);
            foreach (var jPref in dict)
            {
                ePrefZone pz = ePrefZone.eMachine;
                if (Enum.TryParse(jPref.Key, out pz))
                {
                    var kvp = jPref.Value as Dictionary<string, object>;//prefs at this priority
                    foreach (var jPrefItem in kvp)
                    {
                        Add(jPrefItem.Key, jPrefItem.Value, pz);
                    }
                }
            }

            return true;
        }
  
        /// <summary>
        /// Salt handed to EncryptionUtil.Decrypt when RecreateClass reads preferences marked for
        /// encryption; set by InitialiseUser.
        /// </summary>
        static private string	m_encryptionSalt;
        static public bool InitialiseUser(string _dir, string _encryptionSalt)
        {
            m_encryptionSalt = _encryptionSalt;

            // The cloud file loads before the local one, and both are upgraded from older layouts
            // as they load. The return value reflects only the local file's read result.
            Load(RalvoVel.Combine(_dir, "cloud_settings.json"), ePrefZone.eCloud, false, true);
            bool success = Load(RalvoVel.Combine(_dir, "local_settings.json"), ePrefZone.eLocal, false, true).Result == FileError.OK;

            if (OnLoaded.HasListeners)
                OnLoaded.Throw();

            return success;
        }

        /// <summary>
        /// Records a config and the name of the config it is based on, '' meaning none. A name
        /// already present is left unchanged and keeps its first base.
        /// </summary>
        static public void AddConfig(string _config_name, string _basedon = "")
        {
            string base_config = "";
            if (Configs.TryGetValue(_config_name, out base_config))
            {
                return;
            }

            Configs.Add(_config_name, _basedon);
        }

        static public void SetConfig(string _config_name = "")
        {
            string base_config = "";
            // A null or empty name is replaced with a placeholder name that is then looked up like
            // any other; when Configs lacks it, the reset branch below runs.
            if (_config_name == null || _config_name == "")
            {
                _config_name = "@@@@@@@@@@@@@@@";// technically we should do a replace, but this will have an impact as the string compare will still continue to invoke all the config based prefs
            }

            // An unknown config leaves only the empty suffix, so Get falls back to plain names and
            // Set writes plain names.
            if (Configs.TryGetValue(_config_name, out base_config) == false)
            {
                CurrentConfig = "";
                CurrentConfigNamespace = "";
                CurrentConfig_Full.Clear();
                CurrentConfig_Full.Add("");

            }
            else
            {
                // Walks from the requested config through its bases, pushing '@'-prefixed names,
                // so the root base ends up on top of the stack. If any name in the chain is
                // missing from Configs, the method returns and CurrentConfig and
                // CurrentConfig_Full keep their previous values.
                Stack<string> config_hierachy = new Stack<string>();
                base_config = "";

                string lookup = _config_name;
                config_hierachy.Push('@' + _config_name);
                while (true)
                {
                    string base_lookup = "";
                    if (Configs.TryGetValue(lookup, out base_lookup) == false)
                    {
                        return;
                    }

                    if (base_lookup == "")
                    {
                        break;
                    }

                    base_config = "@" + base_lookup;
                    config_hierachy.Push(base_config);
                    lookup = base_lookup;
                }

                CurrentConfig_Full.Clear();
                base_config = "";

                // Pushing '' and then popping builds cumulative suffixes from root to leaf. For
                // config 'child' based on 'parent', which is based on '', the list becomes '',
                // '@parent', '@parent@child'.
                config_hierachy.Push("");
                while (config_hierachy.Count > 0)
                {
                    base_config += config_hierachy.Pop();
                    CurrentConfig_Full.Add(base_config);
                }

                CurrentConfig = _config_name;
                // The last entry is the full chain suffix, e.g. '@parent@child', which Set, Reset
                // and Delete append to names.
                CurrentConfigNamespace = CurrentConfig_Full[CurrentConfig_Full.Count - 1];// this should be the same, but replace it anyway
            }
        }

        /// <summary>
        /// Collects _config and, recursively, every config whose base is _config or one of its
        /// descendants; an unknown name yields an empty list.
        /// </summary>
        static List<string> GetConfigChildren(string _config)
        {
            List<string> children = new List<string>();

            string parent = "";
            if (Configs.TryGetValue(_config, out parent) == false)
            {
                return children;
            }

            children.Add(_config);
            foreach (var k in Configs)
            {
                if (k.Value == _config)
                {
                    children.AddRange(GetConfigChildren(k.Key));
                }
            }

            return children;
        }

        /// <summary>
        /// Removes the config and all configs built on it from Configs; DeleteConfig handles their
        /// stored preferences separately.
        /// </summary>
        static void DeleteConfigLookups(string _config_name)
        {
            var children = GetConfigChildren(_config_name);
            foreach (var config in children)
            {
                Configs.Remove(config);
            }
        }

        /// <summary>
        /// Locates one stored preference whose key carries a config suffix: the node holding it,
        /// its key, the Preference, and the index where the suffix starts in the key.
        /// </summary>
        internal class config_change_packet
        {
            internal prefs_node node;
            internal string name;
            internal int index;
            internal Preference prefs;
        }
        static List<config_change_packet> RecursiveSearch(prefs_node _node, string _config_name)
        {
            List<config_change_packet> packets = new List<config_change_packet>();
            foreach(var n in _node.nodes)
            {
                packets.AddRange(RecursiveSearch(n.Value, _config_name));
            }

            int clen = _config_name.Length;
            foreach (var p in _node.prefs)
            {
                string name = p.Key;
                bool found = false;
                int index = 0;
                do
                {
                    index = name.IndexOf(_config_name, index);

                    if (index < 0)
                    {
                        break;
                    }

                    // Reaching the end means the match is the last suffix in the key.
                    if (index + clen >= name.Length)
                    {
                        found = true;
                    }
                    else if (name[index+clen] == '@')
                    {
                        found = true;
                    }
                    else
                    {
                        index++; // this was a false positive and the search string is somewhere in the middle of another name
                    }
                }
                while (found == false);

                if (found)
                {
                    config_change_packet packet = new config_change_packet();
                    packet.name = name;
                    packet.node = _node;
                    packet.prefs = p.Value;
                    packet.index = index;
                    packets.Add(packet);
                }
            }
            return packets;
        }
        static List<config_change_packet> SearchForConfigs(string _config_name)
        {
            List<config_change_packet> config_packets = new List<config_change_packet>();
            foreach(var k in PrefsLookup)
            {
                config_packets.AddRange(RecursiveSearch(k.Value, _config_name));
            }
            return config_packets;
        }

        /// <summary>
        /// Because a match may be followed by more '@' parts, deleting 'parent' also removes keys
        /// such as 'x@parent@child'. This agrees with DeleteConfigLookups dropping the configs
        /// based on it.
        /// </summary>
        static public void DeleteConfig(string _config_name)
        {
            DeleteConfigLookups(_config_name);

            // grab prefs that need deleting
            List<config_change_packet> packets= SearchForConfigs("@"+_config_name);

            foreach (var p in packets)
            {
                p.node.prefs.Remove(p.name);
            }

            // Re-applying the current config resets to plain names when the active config itself
            // was deleted, and otherwise drops deleted configs from the suffix list.
            SetConfig(CurrentConfig);
        }

        static void RenameConfigLookups(string _old_config_name, string _new_config_name)
        {
            // Entries are collected first because Configs cannot be changed while it is being
            // enumerated.
            List<KeyValuePair<string, string>> changed = new List<KeyValuePair<string, string>>();
            foreach (var config in Configs)
            {
                if (config.Key == _old_config_name || config.Value == _old_config_name)
                    changed.Add(config);
            }

            // The renamed config keeps its base, and configs based on it are pointed at the new
            // name.
            foreach (var config in changed)
            {
                Configs.Remove(config.Key);
                if (config.Key == _old_config_name)
                {
                    Configs.Add(_new_config_name, config.Value);
                }
                else
                {
                    Configs.Add(config.Key, _new_config_name);
                }
            }
        }

        static public void RenameConfig(string _old_config_name, string _new_config_name)
        {
            // grab exisitng prefs / parents and rename and add back
            RenameConfigLookups(_old_config_name, _new_config_name);

            // grab prefs that need renaming
            List<config_change_packet> packets = SearchForConfigs("@" + _old_config_name);
            // Length of the '@'-prefixed old name, the span removed from each matching key.
            int clen = ("@" + _old_config_name).Length;

            foreach (var packet in packets)
            {
                // The old key is removed before the new one is added, since prefs is keyed by the
                // full name.
                packet.node.prefs.Remove(packet.name);
                string new_name = packet.name.Remove(packet.index, clen);
                new_name = new_name.Insert(packet.index, "@" + _new_config_name);
                packet.node.prefs.Add(new_name, packet.prefs);
            }

            SetConfig(CurrentConfig);
        }

        /// <summary>
        /// Starts a batch: Set and Reset stop clearing m_ChangedList and stop raising OnChange
        /// until UpdateEnd. A call made while a batch is open is ignored, so the first UpdateEnd
        /// ends the batch.
        /// </summary>
        static public void UpdateBegin()
        {
            if(m_Updating)
            {
                return;
            }
            m_ChangedList.Clear();
            m_Updating = true;
        }

        /// <summary>
        /// Raises OnChange once with every name gathered during the batch; a call without a
        /// matching UpdateBegin does nothing.
        /// </summary>
        static public void UpdateEnd()
        {
            if(m_Updating==false)
            {
                return;
            }

            m_Updating = false;
            if(m_ChangedList.Count > 0 && OnChange.HasListeners)
            {
                OnChange.Throw(m_ChangedList);
            }
        }
        
        /// <summary>
        /// Search segment that FindPreferences treats as everything at its level.
        /// </summary>
        public const string Wildcard = "*";

        /// <summary>
        /// Name of the active config, '' when none.
        /// </summary>
        static string 					CurrentConfig;
        static string 					CurrentConfigNamespace;
        /// <summary>
        /// Suffixes from '' up to the full chain; Get tries them from last to first.
        /// </summary>
        static List<string>             CurrentConfig_Full;
        /// <summary>
        /// Maps each config name to the name of the config it is based on, '' for a root.
        /// </summary>
        static Dictionary<string, string>	Configs;

        /// <summary>
        /// Types passed to Register, kept so ClearPrefs can rebuild their defaults; Register adds
        /// each type once.
        /// </summary>
        static public List<System.Type> ms_registeredTypes = new List<Type>();
        /// <summary>
        /// Names recorded as changed since the last clear; passed to OnChange listeners.
        /// </summary>
        static public List<string>		m_ChangedList;
        /// <summary>
        /// True between UpdateBegin and UpdateEnd.
        /// </summary>
        static bool						m_Updating;
        static object                   LockObject;

		/// <summary>
		/// Turns the Prefs-attributed properties of _t into a flat list of attribute objects. It
		/// recurses into properties of non-sealed class or interface type other than Colour,
		/// extending _prefix with the property's name and a dot. Default values are read from the
		/// properties of _default. Returns null when _t has no attributed properties, which lets
		/// callers tell a plain type from a preference class.
		/// </summary>
		static List<Prefs> RegisterDefaults(Type _t, string _prefix, string _inherited_prefix, object _default)
        {
            bool anyValidAttributes = false;

            List<Prefs> aReturn = new List<Prefs>();

            if (_default == null && !(_t.IsAbstract && _t.IsSealed))
            {
                // With no instance supplied, a fresh one is created, so registered types need a
                // public parameterless constructor (a static class's properties are read without
                // one). Its property values become the defaults.
                _default = Activator.CreateInstance(_t);
            }

            PropertyInfo[] aProperties = _t.GetProperties();
            foreach (PropertyInfo aItem in aProperties)
            {
                Prefs aPref = aItem.GetCustomAttribute<Prefs>();
                if (aPref != null)
                {
                    // naming stuff
                    if (_prefix != "")
                    {
                        // Anything reached through a parent property is flagged as a child, which
                        // GetAll uses to tell single members from whole groups.
                        aPref.isChild = true;
                    }
                    aPref.ReturnType = aItem.PropertyType;
                    object _obj = aItem.GetMethod.Invoke(_default, null);

                    // A full_name of the form 'name:source' names its own inheritance source and
                    // is used without _prefix; no default value is taken in that case.
                    if (aPref.full_name.Contains(":") == true)
                    {
                        string[] names = aPref.full_name.Split(':');
                        aPref.full_name = names[0];
                        aPref.inherited_from = names[1];
                    }
                    else
                    {
                        string name = aPref.full_name;
                        aPref.full_name = _prefix + name;
                        // Inside an inherited parent, each member inherits from the matching
                        // member under the parent's source: source prefix 'base.' and name 'size'
                        // give 'base.size'. Only non-inherited preferences take the value read
                        // from _default.
                        if (_inherited_prefix != "")
                        {
                            aPref.inherited_from = _inherited_prefix + name;
                        }
                        else
                        {
                            aPref.inherited_from = "";
                            aPref.value = _obj;
                        }
                    }

                    aReturn.Add(aPref);
                    aPref.GetMethod = aItem.GetMethod;
                    aPref.SetMethod = aItem.SetMethod;

                    anyValidAttributes = true;

                    // Non-sealed class and interface properties, Colour excepted, are treated as
                    // nested preference groups. For an interface, the runtime type of the current
                    // value is used, so a null value there throws.
                    if ((aItem.PropertyType.IsClass == true || aItem.PropertyType.IsInterface == true) && aItem.PropertyType.IsSealed == false &&
                        aItem.PropertyType != typeof(Colour))
                    {
                        if (aItem.PropertyType.IsInterface)
                        {
                            aPref.ReturnType = _obj.GetType();
                        }

                        // recursive add
                        string prefix = aPref.inherited_from;
                        // Children inherit from the parent's source with a dot appended, or from
                        // nothing when the parent is not inherited.
                        if (prefix != "")
                        {
                            prefix = prefix + ".";
                        }

                        // A null result means the nested type has no attributed properties, and
                        // the parent is then not marked as having children.
                        List<Prefs> children = RegisterDefaults(aPref.ReturnType, aPref.full_name + ".", prefix, _obj);
                        if (children != null)
                        {
                            aPref.hasChild = true;
                            foreach (var c in children)
                            {
                                aReturn.Add(c);
                            }
                        }
                    }
                }
            }

            if (anyValidAttributes)
            {
                return aReturn;
            }

            return null;
        }

        /// <summary>
        /// Returns the node that holds _name by walking every segment but the last, creating
        /// missing nodes when _add is true; _priority is not consulted. The result is null for a
        /// null or empty name, for a missing node when _add is false, and for a name with only one
        /// segment.
        /// </summary>
        static prefs_node FindPreference(string _name, ePrefZone _priority, bool _add = true)
        {
            if (_name == null || _name == "")
            {
                return null;
            }

            var pref_root = PrefsLookup;

            string[] name_space_path = _name.Split('.');


            prefs_node found_node = null;
            for (int i = 0; i < name_space_path.Length - 1; i++)
            {
                if (pref_root.TryGetValue(name_space_path[i], out found_node) == false)
                {
                    if (_add == false)
                    {
                        return null;
                    }

                    found_node = new prefs_node();

                    pref_root.Add(name_space_path[i], found_node);
                }
                pref_root = found_node.nodes;
            }

            return found_node;
        }

        /// <summary>
        /// Stores or updates a preference by its full name, and 'name:source' splits off an
        /// inheritance source. A new name is stored at _priority. An existing one changes only when
        /// its stored zone is not above _priority, the value is non-null, and the type or value
        /// differs. The returned object is the freshly built Preference, which is the stored one
        /// only when the name was new.
        /// </summary>
        static public Preference Add(string _name, object _value = null, ePrefZone _priority = ePrefZone.eLocal)
        {
            string inherit = "";
            if (_name.Contains(":") == true)
            {
                string[] names = _name.Split(':');
                _name = names[0];
                inherit = names[1];
            }

            prefs_node found_node = FindPreference(_name, _priority);

            Preference new_prefs = new Preference(_name, inherit, _value, _priority, null);
            Preference this_prefs = null;

            if (found_node == null)
            {
                return new_prefs;
            }

            if (found_node.prefs.TryGetValue(_name, out this_prefs) == false)
            {
                found_node.prefs.Add(_name, new_prefs);
                return new_prefs;
            }

            // only change value if it is a higher priority
            if (this_prefs.priority <= _priority && _value != null)
            {
                bool type_changed = (this_prefs.value?.GetType() != _value.GetType());
                // Comparing the runtime types first makes a change of type count as a change on
                // its own.
                if(type_changed || (dynamic)this_prefs.value != (dynamic)_value)
                {
                    this_prefs.set(_priority, _value);
                }
            }
			
			return new_prefs;
        }

		/// <summary>
		/// Rebuilds the attribute list for _t and writes each entry into the tree at the defaults
		/// zone through the private FindPreference overload. A type without attributed properties
		/// is neither remembered nor stored.
		/// </summary>
		static public void Register(Type _t)
		{
			List<Prefs> fields = RegisterDefaults(_t,"","", null);
			if(fields==null)
			{
				return;
			}

            if (ms_registeredTypes.Contains(_t) == false)
                ms_registeredTypes.Add(_t);

			foreach(Prefs p in fields)
			{
                FindPreference(p.full_name, ePrefZone.eDefaults, p.value, p);
			}
		}

        /// <summary>
        /// Removes each preference the type would register, whatever zone its current value came
        /// from.
        /// </summary>
        static public void Unregister(Type _t)
        {
            List<Prefs> fields = RegisterDefaults(_t, "", "", null);
            if (fields == null)
            {
                return;
            }

            foreach (Prefs p in fields)
            {
                RemovePreference(p.full_name);
            }
        }

		/// <summary>
		/// Creates any missing nodes and stores the registered default. An existing preference
		/// keeps its stored value but takes the new attributes and name, and unless it is inherited
		/// it gets the default passed to add at _priority.
		/// </summary>
		static private void FindPreference(string _name, ePrefZone _priority, object _value, Prefs _prefs)
		{
			if(_name==null || _name=="")
			{
				return;
			}
			var pref_root = PrefsLookup;

			string[] name_space_path = _name.Split('.');

			
			prefs_node found_node = null;
			for(int i=0; i<name_space_path.Length-1; i++)
			{
				if(pref_root.TryGetValue(name_space_path[i], out found_node)==false)
				{
					found_node = new prefs_node();
					
					pref_root.Add(name_space_path[i], found_node);
				}
				pref_root = found_node.nodes;
			}
			
			Preference new_prefs = new Preference(_name, _prefs.inherited_from, _value, _priority, null);
            Preference this_prefs = null;
            new_prefs.Attributes = _prefs;
			if(found_node.prefs.TryGetValue(_name, out this_prefs)==false)
			{
			    found_node.prefs.Add(_name, new_prefs);
			}
            else
            {
                // always override attributes, so we can get new default values and things
                this_prefs.Attributes = _prefs;
                this_prefs.name = _prefs.full_name;
                if(!this_prefs.isInherited)
                    this_prefs.add(_priority, _value);
            }
		}

        /// <summary>
        /// Follows existing nodes without creating any. The result is false for an empty name or
        /// when a segment or the preference is missing, and nodes left empty stay in the tree.
        /// </summary>
        static private bool RemovePreference(string _name)
        {
            if (_name == null || _name == "")
            {
                return false;
            }
            var pref_root = PrefsLookup;

            string[] name_space_path = _name.Split('.');


            prefs_node found_node = null;
            for (int i = 0; i < name_space_path.Length - 1; i++)
            {
                if (pref_root.TryGetValue(name_space_path[i], out found_node) == false)
                {
                    return false;
                }
                pref_root = found_node.nodes;
            }

            if(found_node.prefs.Remove(_name) == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a T from the preferences of its attributed properties. RecreateClass returns null
        /// when nothing is found, and for a reference type T the cast passes that null on.
        /// </summary>
        static public T Get<T>()
        {
            var r = RecreateClass("", typeof(T));
            return (T)r;
        }

        /// <summary>
        /// Compares each attributed property of _class with what Get returns for its name. When the
        /// type or value differs, the plain name is recorded in m_ChangedList and the new value is
        /// stored at the local zone under the name plus the active config suffix. Nested groups
        /// recurse with the property name and a dot added to _basename and are never compared as a
        /// whole.
        /// </summary>
        static private void Set(object _class, string _basename)
        {
            Type t = _class.GetType();
            object _default = _class;

            PropertyInfo[] aProperties = t.GetProperties();
            foreach (PropertyInfo aItem in aProperties)
            {
                bool new_value_change = true;
                Prefs aPref = aItem.GetCustomAttribute<Prefs>();
                if (aPref != null)
                {
                    object _obj = aItem.GetMethod.Invoke(_default, null);

                    string full_name = aPref.full_name;
                    if (full_name.Contains(":") == true)
                    {
                        full_name = full_name.Split(':')[0];
                    }

                    if ((aItem.PropertyType.IsClass == true || aItem.PropertyType.IsInterface == true) && aItem.PropertyType.IsSealed == false
                         && aItem.PropertyType != typeof(Colour))
                    {
                        Set(_obj, _basename + full_name + ".");
                        new_value_change = false;
                    }

                    if (new_value_change == true)
                    {
                        object old_value = Get<object>(_basename + full_name, false);
                        if (old_value?.GetType() != _obj?.GetType() ||
                            (dynamic)old_value != (dynamic)_obj)
                        {
                            string name = _basename + full_name;
                            m_ChangedList.Add(name);
                            Add(name + CurrentConfigNamespace, _obj, ePrefZone.eLocal);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Outside a batch the change list is cleared first and OnChange is raised straight after,
        /// so listeners see only this call's changes.
        /// </summary>
        static public void Set<T>(T _class)
        {
            if(m_Updating==false)
            {
                m_ChangedList.Clear();
            }

            Set((object)_class, "");

            if(m_Updating == false && m_ChangedList.Count > 0 && OnChange.HasListeners)
            {
                OnChange.Throw(m_ChangedList);
            }
        }

        /// <summary>
        /// Reads one preference by its exact stored name, suffix included; a missing name gives
        /// null. A group with children comes back as a rebuilt object, a Colour held as text
        /// becomes a Colour, and font data held as a dictionary becomes a FontFaceInfo.
        /// </summary>
        static internal object GetCore(string _setting)
        {
            var pref_root = PrefsLookup;

            string[] args = _setting.Split('.');

            prefs_node found_node = null;
            // Only existing nodes are followed, so a read never grows the tree.
            for (int a = 0; a < args.Length - 1; a++)
            {
                if (pref_root.TryGetValue(args[a], out found_node) == false)
                {
                    return null;
                }
                pref_root = found_node.nodes;
            }


           
            Preference found_val = null;
            if (found_node.prefs.TryGetValue(_setting, out found_val) == false)
            {
                return null;
            }


            if (found_val.Attributes != null && found_val.Attributes.hasChild == true)
            {
                var _class = RecreateClass(found_val.Attributes.full_name + ".", found_val.Attributes.ReturnType);
                return _class;
            }
            else if (found_val.Attributes != null && found_val.value != null && found_val.Attributes.ReturnType == typeof(Colour) && (found_val.value.GetType() == typeof(string)))
            {
                return new Colour((string)found_val.value);
            }
            else if (found_val.Attributes != null && found_val.value != null && found_val.Attributes.ReturnType == typeof(FontFaceInfo))
            {
                var dict = found_val.value as Dictionary<string, object>;
                if (dict != null)
                {
                    return new FontFaceInfo(dict);
                }
            }

            return found_val.value;
        }

        static public T Get<T>(string _setting, bool mayBeMissing = false)
        {
            object value = null;
            if (CurrentConfig_Full.Count == 0)
            {
                value = GetCore(_setting);
            }
            else
            {
                foreach (var _config in CurrentConfig_Full.Reverse<string>())
                {
                    value = GetCore(_setting + _config);
                    if (value != null)
                    {
                        break;
                    }
                }
            }

            // With mayBeMissing, a missing value returns default(T) at once, without the log line
            // below.
            if (mayBeMissing && value == null)
            {
                return default(T);
            }

            // The dynamic cast applies conversions found at run time, including explicit numeric
            // ones. When the binder rejects the conversion, for instance null to a value type, a
            // log line is written and default(T) is returned.
            try
            {
                return (T)(dynamic)value;
            }
            catch (RuntimeBinderException ex)
            {
                Log.WriteLine(eLog.PluginDev, "Error: Preference '" + _setting + "'not pre-set, returning a default: {0}", ex.Message);
                return default(T);
            }
        }

		/// <summary>
		/// Has a single overload, so InitClass can find it by name through reflection, which the
		/// overloaded Get would not allow.
		/// </summary>
		static public T GetSetting<T>(string _setting)
		{
			return Get<T>(_setting, false);
		}

		/// <summary>The setting's value, or _default when it is not set.</summary>
		static public T Get<T>(string _setting, T _default)
		{
			// The setting is read twice: first untyped with mayBeMissing to test whether it
			// exists, then as T.
			return Get<object>(_setting, true) == null ? _default : Get<T>(_setting, false);
		}
    
        /// <summary>
        /// Fills each attributed property of _inst from the preference named _nsPath plus the
        /// property's name, calling GetSetting with the property's type. A missing value goes
        /// through Get's fallback, so the property receives the default for its type.
        /// </summary>
        static public void InitClass(object _inst, string _nsPath)
        {
            PropertyInfo[] aProperties = _inst.GetType().GetProperties();
            foreach (PropertyInfo propInfo in aProperties)
            {
                Prefs prefInfo = propInfo.GetCustomAttribute<Prefs>();
                if(prefInfo != null)
                {
                    string name = prefInfo.full_name;
                    Type type = propInfo.PropertyType;

                    object _value = typeof(PreferencesManager)
                          .GetMethod("GetSetting")
                          .MakeGenericMethod(new Type[] { type })
                          .Invoke(null, new object[] { _nsPath + name });

                    propInfo.SetMethod.Invoke(_inst, new object[] { _value });
                }
            }
        }

		/// <summary>
		/// Sets each attributed property of _object as its own preference under _name_space through
		/// the public Set. Unless a batch is open, each of those writes clears the change list and
		/// notifies listeners on its own.
		/// </summary>
		static private void SetRecursive(string _name_space, object _object)
		{
            PropertyInfo[] aProperties = _object.GetType().GetProperties();
            foreach (PropertyInfo aItem in aProperties)
            {
                Prefs aPref = aItem.GetCustomAttribute<Prefs>();
                if (aPref != null)
                {
                    var _func = aItem.GetMethod;
                    string ns = _name_space + aPref.full_name;
                    var _call = _func.Invoke(_object, null);
                    Set(ns, _call);
                }
            }
		}

        /// <summary>
        /// Writes one value at an exact stored name, creating missing nodes; a new name is stored
        /// and recorded as changed. An existing entry is only touched when its zone is not above
        /// _priority. A group with children is then split into per-member writes. A plain value is
        /// replaced and recorded when it was null, when its type or value differs, or when its name
        /// lies under '.Platform Settings.', which is always rewritten.
        /// </summary>
        static void SetCore(Dictionary<string, prefs_node> _pool, string _setting, object _object, ePrefZone _priority)
        {
            string[] args = _setting.Split('.');

            prefs_node found_node = null;
            for(int a=0;a<args.Length-1; a++)
            {
                if (_pool.TryGetValue(args[a], out found_node) == false)
                {
                    found_node = new prefs_node();
                    _pool.Add(args[a], found_node);
                }
                _pool = found_node.nodes;
            }

            Preference new_prefs = new Preference(_setting, "", _object, _priority, null);
            Preference found_prefs = null;

            if (found_node.prefs.TryGetValue(_setting, out found_prefs) == false)
            {
                found_node.prefs.Add(_setting, new_prefs);
                m_ChangedList.Add(_setting);
            }
            else
            {
                if (found_prefs.priority <= _priority)
                {
                    if (found_prefs.Attributes != null && found_prefs.Attributes.hasChild == true)
                    {
                        SetRecursive(found_prefs.Attributes.full_name + ".", _object);
                        return;
                    }

                    if (found_prefs.value == null || found_prefs.value.GetType() != _object?.GetType() || (dynamic)found_prefs.value != (dynamic)_object || found_prefs.name.Contains(".Platform Settings."))
                    {
                        m_ChangedList.Add(found_prefs.name);
                        found_prefs.set(_priority, _object);
                    }
                }
            }
        }

        /// <summary>
        /// Writes at the local zone under the setting name plus the active config suffix, e.g.
        /// 'a.b@parent@child', so Get finds it ahead of the plain name while that config is active.
        /// </summary>
        static public void Set<T>(string _setting, T _value)
        {
            if(m_Updating==false)
            {
                m_ChangedList.Clear();
            }
            object type = _value;
            SetCore(PrefsLookup, _setting + CurrentConfigNamespace, type, ePrefZone.eLocal);

            if(m_Updating == false && m_ChangedList.Count > 0 && OnChange.HasListeners)
            {
                OnChange.Throw(m_ChangedList);
            }
        }

		/// <summary>
		/// Resets each attributed member of _object as a separate preference under _name_space,
		/// through the public Reset.
		/// </summary>
		static private void ResetRecursive(string _name_space, object _object)
		{
            PropertyInfo[] aProperties = _object.GetType().GetProperties();
            foreach (PropertyInfo aItem in aProperties)
            {
                Prefs aPref = aItem.GetCustomAttribute<Prefs>();
                if (aPref != null)
                {
                    var _func = aItem.GetMethod;
                    string ns = _name_space + aPref.full_name;
                    var _call = _func.Invoke(_object, null);
                    Reset(ns, _call);
                }
            }
		}

        /// <summary>
        /// Restores one stored preference through RestoreSetting and records it as changed. A
        /// missing name changes nothing, though the nodes on its path are created. A group with
        /// children is reset member by member only when _object supplies its current members.
        /// </summary>
        static void ResetCore(Dictionary<string, prefs_node> _pool, string _setting, object _object = null)
        {
            string[] args = _setting.Split('.');

            prefs_node found_node = null;
            for (int a = 0; a < args.Length - 1; a++)
            {
                if (_pool.TryGetValue(args[a], out found_node) == false)
                {
                    found_node = new prefs_node();
                    _pool.Add(args[a], found_node);
                }
                _pool = found_node.nodes;
            }

            Preference found_prefs = null;

            if (found_node.prefs.TryGetValue(_setting, out found_prefs) == false)
            {

            }
            else
            {
                if (found_prefs.Attributes != null && found_prefs.Attributes.hasChild == true && _object != null)
                {
                    ResetRecursive(found_prefs.Attributes.full_name + ".", _object);
                    return;
                }

                found_prefs.RestoreSetting();
                m_ChangedList.Add(found_prefs.name);
            }

        }

        /// <summary>
        /// Acts on the setting name plus the active config suffix, and clears the change list and
        /// notifies listeners the same way Set does.
        /// </summary>
        static public void Reset(string _setting, object _object = null)
        {
            if (m_Updating == false)
            {
                m_ChangedList.Clear();
            }
            ResetCore(PrefsLookup, _setting + CurrentConfigNamespace, _object);

            if (m_Updating == false && m_ChangedList.Count > 0 && OnChange.HasListeners)
            {
                OnChange.Throw(m_ChangedList);
            }
        }

		/// <summary>
		/// Creates a fresh _type, which needs a public parameterless constructor, and fills each
		/// attributed property from the preference named _prefix plus the property name, dropping
		/// any ':source' part. Nested groups are rebuilt first by recursion, using the runtime type
		/// of the default member when it has one. Returns null when no property was filled, so
		/// callers can tell an absent group from a present one.
		/// </summary>
		static internal object RecreateClass(string _prefix, Type _type)
        {
            bool worked = false;

            object[] aParams = new object[1];
            object _default = Activator.CreateInstance(_type);

            PropertyInfo[] aProperties = _type.GetProperties();
			foreach(PropertyInfo aItem in aProperties)
			{
				Prefs aPref = aItem.GetCustomAttribute<Prefs>();
				if(aPref!=null)
				{
					// Stays true when the property is plain or its group rebuild found nothing;
					// the value is then read directly by name.
					bool found_val = true;
                    if( (aItem.PropertyType.IsClass == true || aItem.PropertyType.IsInterface == true)  && aItem.PropertyType.IsSealed == false
                        && aItem.PropertyType != typeof(Colour))
					{
                        string full_name = aPref.full_name;
                        if (full_name.Contains(":") == true)
                        {
                            full_name = full_name.Split(':')[0];
                        }

                        // fetch the recursive prefs
                        object _obj = aItem.GetMethod.Invoke(_default, null);
                        if (_obj != null)
                            _obj = RecreateClass(_prefix + full_name + ".", _obj.GetType());
                        else
                            _obj = RecreateClass(_prefix + full_name + ".", aItem.PropertyType);
                        if (_obj != null)
                        {
                            found_val = false;

                            aParams[0] = _obj;
                            aItem.SetMethod.Invoke(_default, aParams);

						    worked = true;

                        }
					}

                    object _val = null;
                    if(found_val == true)
                    {
                        _val = Get<object>(_prefix + aPref.full_name.Split(':')[0], false);
                    }

					if(_val!=null)
					{
                        // Encrypted preferences are stored as text and are decrypted with the salt
                        // from InitialiseUser before assignment.
                        if(aPref.Encryption != eEncryptionApproach.None)
                        {
                            _val = EncryptionUtil.Decrypt((string)_val, aPref.Encryption, m_encryptionSalt);
                        }

                        _val = SetValue(_val, _default, aItem);

						worked = true;
					}
				}
			}

            if (worked)
            {
                return _default;
            }

            return null;
		}

        /// <summary>
        /// Adjusts stored forms to the property type before assigning: text becomes a Colour,
        /// decimal or double becomes float, and long becomes int for any property not typed long,
        /// so a stored 5L for an int property is assigned as 5. The cast from long is unchecked by
        /// default, so a value outside the int range keeps only its low 32 bits. A setter failure
        /// is logged rather than thrown, and the converted value is returned either way.
        /// </summary>
        static public object SetValue(object new_value, object o, System.Reflection.PropertyInfo p)
        {
            if(p.PropertyType == typeof(Colour) && new_value is string)
            {
                new_value = new Colour((string)new_value);
            }
            else if( p.PropertyType == typeof(float) && ( new_value is decimal || new_value is double))
            {
                new_value = (float)(dynamic)new_value;
            }
            else if (p.PropertyType != typeof(long) && new_value is long)
            {
                new_value = (int)(long)new_value;
            }

            object[] param = { new_value };
            try
            {
                p.SetMethod.Invoke(o, param);
            }
            catch (Exception _e)
            {
                Log.WriteLine(eLog.Developer, "Preferences Failed: " + _e.Message);
            }

            return new_value;
        }

		static public bool Delete(string _namespace_name)
		{
			// Removes the preference named _namespace_name plus the active config suffix,
			// following only existing nodes. The result is false when the name, a node on its path
			// or the preference is missing.
			_namespace_name += CurrentConfigNamespace;
			var pref_root = PrefsLookup;
			List<KeyValuePair<string, Preference>> pref_list = new List<KeyValuePair<string, Preference>>();

			prefs_node found_node = null;
			if(_namespace_name==null || _namespace_name=="")
			{
				return false;
			}
			string[] name_space_path = _namespace_name.Split('.');

			for(int i=0; i<name_space_path.Length-1; i++)
			{
				if(pref_root.TryGetValue(name_space_path[i], out found_node)==false)
				{
					return false;
				}
				pref_root = found_node.nodes;
			}

			if(found_node==null)
			{
				return false;
			}

			Preference	found_val = null;
			if(found_node.prefs.TryGetValue(_namespace_name, out found_val)==false)
			{
				return false;
			}

			found_node.prefs.Remove(_namespace_name);

			if(found_node.prefs.Count==0)
			{
				prefs_node child_node = null;
				if(found_node.nodes.TryGetValue(name_space_path.Last(), out child_node)==false)
				{
					return false;
				}
				found_node.nodes.Remove(name_space_path.Last());
			}

			return true;
		}

		/// <summary>
		/// Forwards to FindPreferences with copying on, so callers get the results of clone()
		/// rather than the stored objects.
		/// </summary>
		static internal List<KeyValuePair<string, Preference>> FindCore(string _search_namespace, PrefSearchOptions _return_types)
		{
            return FindPreferences(_search_namespace, _return_types);
		}

        /// <summary>
        /// Accepts three forms of name. '*' alone collects every preference through GetAll, a
        /// dotted path ending in '*' such as 'a.*' collects everything under that node, and any
        /// other name returns at most one exact match. An empty name gives null and an unknown path
        /// gives an empty list. Exact lookup never returns a deprecated preference.
        /// </summary>
        static List<KeyValuePair<string, Preference>> FindPreferences(string _search_namespace, PrefSearchOptions _return_types, bool _copyValues = true)
        {
            var pref_root = PrefsLookup;
            List<KeyValuePair<string, Preference>> pref_list = new List<KeyValuePair<string, Preference>>();

            prefs_node found_node = null;
            if (string.IsNullOrEmpty(_search_namespace))
            {
                return null;
            }
            string[] name_space_path = _search_namespace.Split('.');

            if (name_space_path.Length == 1 && name_space_path[0] == Wildcard)
            {
                foreach (KeyValuePair<string, prefs_node> node in PrefsLookup)
                {
                    pref_list.AddRange(GetAll(node.Value, _return_types));
                }
                return pref_list;
            }

            for (int i = 0; i < name_space_path.Length - 1; i++)
            {
                if (pref_root.TryGetValue(name_space_path[i], out found_node) == false)
                {
                    return pref_list;
                }
                pref_root = found_node.nodes;
            }

            if (name_space_path[name_space_path.Length - 1] == Wildcard)
            {
                pref_list.AddRange(GetAll(found_node, _return_types));
            }
            else if (found_node == null)
            {
                return pref_list;
            }
            else
            {
                Preference found_val = null;

                if (found_node.prefs.TryGetValue(_search_namespace, out found_val) == false)
                {
                    return pref_list;
                }

                if (found_val.Attributes != null && found_val.Attributes.Deprecated == true)
                {
                    return pref_list;
                }

                // With _copyValues false the stored Preference itself is returned, which
                // AddPrefsAttributeToPreference needs in order to change it in place.
                Preference copyPref = _copyValues ? found_val.clone() : found_val;

                KeyValuePair<string, Preference> _next_pair = new KeyValuePair<string, Preference>(found_val.name, copyPref);
                // A group comes back with its value replaced by a rebuilt object of its class, and
                // an enum preference held in another form is parsed from its text.
                if (copyPref.Attributes != null && copyPref.Attributes.hasChild == true)
                {
                    var _class = RecreateClass(copyPref.Attributes.full_name + ".", copyPref.ReturnType);
                    copyPref.update(_class);
                }
                else if (_next_pair.Value.Attributes != null)
                {
                    Type setPrefType = _next_pair.Value.Attributes.ReturnType;
                    if (setPrefType != _next_pair.Value.GetType() && setPrefType != null && setPrefType.IsEnum)
                    {
                        copyPref.update(Enum.Parse(setPrefType, _next_pair.Value.value.ToString()));
                    }
                }

                pref_list.Add(_next_pair);
            }

            return pref_list;
        }
		

		static public List<KeyValuePair<string, Preference>> Find(string _search_namespace, PrefSearchOptions _return_types = PrefSearchOptions.classes)
		{
			return FindCore(_search_namespace, _return_types);
		}

        /// <summary>
        /// Gathers a node's preferences, deeper nodes first. An attributed entry is kept when it is
        /// a group member and individual is requested, when it is a group and classes is requested,
        /// or when it is neither; unattributed entries are always kept. Entries from deeper nodes
        /// pass through the same test again at each level. Only group entries stored directly in
        /// the node being scanned get a rebuilt object as their value.
        /// </summary>
        static private List<KeyValuePair<string, Preference>> GetAll(prefs_node _prefs_node, PrefSearchOptions _return_types)
        {
            List<KeyValuePair<string, Preference>> pairs = new List<KeyValuePair<string, Preference>>();

            foreach(KeyValuePair<string, prefs_node> node in _prefs_node.nodes)
            {
                List<KeyValuePair<string, Preference>> returned_pairs = GetAll(node.Value, _return_types);
                foreach (KeyValuePair<string, Preference> pair in returned_pairs)
                {
                    if(pair.Value.Attributes != null && pair.Value.Attributes.isChild == true && (_return_types & PrefSearchOptions.individual)!=0)
                    {
                        pairs.Add(pair);
                    }
                    else if(pair.Value.Attributes != null && pair.Value.Attributes.hasChild == true && (_return_types & PrefSearchOptions.classes)!=0)
                    {
                        pairs.Add(pair);
                    }
                    else if(pair.Value.Attributes != null && pair.Value.Attributes.hasChild == false && pair.Value.Attributes.isChild ==false)
                    {
                        pairs.Add(pair);
                    }
                    else if(pair.Value.Attributes==null) // so theoretically if it has no attrib then it was not derived from a structure
                    {
                        pairs.Add(pair);
                    }
                }
            }

            foreach (KeyValuePair<string, Preference> pref in _prefs_node.prefs)
            {
                // Entries are taken through clone(), and any rebuilt group object below is set on
                // that result.
                var _pair = new KeyValuePair<string, Preference>(pref.Key, pref.Value.clone());
                if (_pair.Value.Attributes != null && _pair.Value.Attributes.isChild == true && (_return_types & PrefSearchOptions.individual) != 0)
                {
                    pairs.Add(_pair);
                }
                else if (_pair.Value.Attributes != null && _pair.Value.Attributes.hasChild == true && (_return_types & PrefSearchOptions.classes) !=0)
                {
                    var _class = RecreateClass(pref.Key + ".", pref.Value.Attributes.ReturnType);
                    var _pref = _pair.Value;
                    _pref.update(_class);
                    _pair = new KeyValuePair<string, Preference>(pref.Key, _pref);

                    pairs.Add(_pair);
                }
                else if (_pair.Value.Attributes != null && _pair.Value.Attributes.hasChild == false && _pair.Value.Attributes.isChild == false)
                {
                    pairs.Add(_pair);
                }
                else if(pref.Value.Attributes==null) // so theoretically if it has no attrib then it was not derived from a structure
                {
                    pairs.Add(_pair);
                }
            }
            return pairs;
        }

		/// <summary>
		/// Attaches _attribute to the stored preference with that exact name. The result is false
		/// when the name is empty or when the lookup does not return exactly one preference, as
		/// happens with a wildcard that matches several.
		/// </summary>
		static public bool AddPrefsAttributeToPreference(string _preference, Prefs _attribute)
        {
            //Note: added case where _preference is a structure and not a primitive.
            var results = FindPreferences(_preference, PrefSearchOptions.classes, false);
            if (results == null)
                return false;
            if (results.Count != 1)
            {
                return false;
            }
			results.First().Value.Attributes = _attribute;
			return true;
		}

        static public void Save(bool saveCurrentUserSettings = true)
        {
            // The '${user_directory}' token is passed on to FileSystem as written.
            Save("${user_directory}", saveCurrentUserSettings);
        }

        /// <summary>
        /// Sorts stored values from the cloud and local zones into the two maps, turning Colour
        /// into text; values in other zones are skipped. The maps must not already hold these
        /// names, since Dictionary.Add throws on a duplicate key.
        /// </summary>
        public static void GetAllModifiedPrefs(Dictionary<string, object> dLocal, Dictionary<string, object> dCloud)
        {
			List<KeyValuePair<string, Preference>> mostPrefs = Find(PreferencesManager.Wildcard, PrefSearchOptions.individual);
            foreach (var element in mostPrefs)
            {
                object value = element.Value.value; 
                if (value is Colour)
                {
                    value = value.ToString();
                }

                switch (element.Value.priority)
                {
                    case ePrefZone.eCloud:
                        dCloud.Add(element.Key, value);
                        break;
                    case ePrefZone.eLocal:
                        dLocal.Add(element.Key, value);
                        break;
                }
            }
        }

        public static void Save(string _baseDir, bool saveCurrentUserSettings = true)
        {
            Dictionary<string, object> dLocal = new Dictionary<string, object>();
            Dictionary<string, object> dCloud = new Dictionary<string, object>();

            GetAllModifiedPrefs(dLocal, dCloud);

            // Values are still collected when saveCurrentUserSettings is false, but nothing is
            // written.
            if (!saveCurrentUserSettings)
                return;

            // Each file gets a 'version' entry holding PrefsVersion, which UpgradePrefs checks
            // when the file is next loaded with upgrading on.
            dLocal[PrefsVersionKey] = PrefsVersion.ToString();
            FileSystem.WriteJSON(RalvoVel.Combine(_baseDir, "local_settings.json"), dLocal, OnComplete, null, eFileMode.Create, 0, null, false);

            dCloud[PrefsVersionKey] = PrefsVersion.ToString();
            FileSystem.WriteJSON(RalvoVel.Combine(_baseDir, "cloud_settings.json"), dCloud, OnComplete, null, eFileMode.Create, 0, null, false);
        }

        /// <summary>
        /// Completion callback for the writes; it takes no action.
        /// </summary>
        private static void OnComplete(object _result, object _userData)
        {
        }
        
        /// <summary>
        /// Count of reads started by Load that have not yet been processed or failed.
        /// </summary>
        static long LoadingCount = 0;
        /// <summary>
        /// Set to zero when a load starts; a completed or failed load raises it again.
        /// </summary>
        static long SimpleSpinLock = 0;
        /// <summary>
        /// Layout version written into saved files; UpgradePrefs migrates files that carry an older
        /// or missing version.
        /// </summary>
        static Version PrefsVersion = new Version(1, 1);
        const string PrefsVersionKey = "version";
        /// <summary>
        /// Reads a JSON file through FileSystem, passing the zone as user data so that
        /// ProcessLoadedPrefs stores every entry at that zone. On failure both messages go to the
        /// console and the counters are settled.
        /// </summary>
        public static IFileRequest Load(string _path_filename, ePrefZone _priority, bool _wait = true, bool _upgrade = false)
        {
            Interlocked.Exchange(ref SimpleSpinLock, 0); //ensure the main thread will not deal with our data yet...
            Interlocked.Increment(ref LoadingCount); 
            
            IFileRequest r = FileSystem.ReadJSON(_path_filename, (_result, _userData) => //original code in main thread: want to get our background threads to do it all
            {
                ProcessLoadedPrefs(_result, _userData, _path_filename, _upgrade);
            }, 
            (_result, _message, _userData) => { Interlocked.Decrement(ref LoadingCount); Interlocked.Exchange(ref SimpleSpinLock, 1); Console.WriteLine("Prefs: Error loading " + _path_filename); Console.WriteLine("Prefs: " + _message); }, 
            0, null, (int)_priority);

            // The call waits on the request before returning it to the caller.
            r.wait();

            return r;
        }

        private static void ProcessLoadedPrefs(object _result, object _userData, string _path_filename, bool _upgrade)
        {
            // Merges one loaded file while holding LockObject, so merges from different loads do
            // not interleave. A result that is not a string-keyed dictionary adds nothing, but the
            // counters are still updated.
            lock (LockObject)
            {          
                ePrefZone priority = (ePrefZone)_userData;
                Dictionary<string, object> obj = (_result as Dictionary<string, object>);
                if (obj != null)
                {
                    if (_upgrade)
                    {
                        //upgrade from old sets of settings here
                        UpgradePrefs(obj, _path_filename);
                        // The version entry is removed after upgrading so it is not stored as a
                        // preference.
                        obj.Remove(PrefsVersionKey);
                    }
                    foreach (KeyValuePair<string, object> element in obj)
                    {
                        Add(element.Key, element.Value, priority);
                    }
                }

                Interlocked.Increment(ref SimpleSpinLock); //Give the main thread a chance
                Interlocked.Decrement(ref LoadingCount);
            }
        }

        /// <summary>
        /// Migrates a loaded map in place according to its version. A missing or unreadable version
        /// counts as the oldest layout, whose listed keys move from their machine names to new
        /// cloud names with their values kept. Files older than 1.1 also have escaped \n, \r and \t
        /// in the two default comment texts turned into real characters. Any upgraded map is
        /// stamped with PrefsVersion and written back to the same file, and current files are left
        /// as they are.
        /// </summary>
        private static void UpgradePrefs(Dictionary<string, object> prefs, string _path_filename)
        {
            Version previousVersion = null;
            object oPreviousVersion = null;

            if (prefs.TryGetValue(PrefsVersionKey, out oPreviousVersion))
            {
                try
                {
                    // An unparseable version string is logged and treated like a missing one.
                    previousVersion = new Version(oPreviousVersion.ToString());
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            if (previousVersion == null || previousVersion < PrefsVersion)
            {
                if (previousVersion == null)
                {
                    //go back one, as this will be a cloud pref
                    Dictionary<string, string> cloudPrefMove = new Dictionary<string, string>
                      {{ "machine.Drag and Drop.Toolbox Location", "cloud.Languages.GMLVisual.Toolbox Location" },
                       { "machine.Drag and Drop.Story Mode", "cloud.Languages.GMLVisual.Story Mode" },
                       { "machine.Drag and Drop.Convert DnD Confirm", "cloud.Languages.GMLVisual.Convert DnD Confirm"},
                       { "machine.Drag and Drop.Delete DnD Node", "cloud.Languages.GMLVisual.Delete DnD Node" },
                       { "machine.Drag and Drop.Maximum Thumbnail Size", "cloud.Languages.GMLVisual.Maximum Thumbnail Size" },
                       { "machine.Drag and Drop.Minimum Thumbnail Size", "cloud.Languages.GMLVisual.Minimum Thumbnail Size" },
                       { "machine.Drag and Drop.Default Thumbnail Size", "cloud.Languages.GMLVisual.Default Thumbnail Size" },
                       { "machine.Drag and Drop.Recently Used Items", "cloud.Languages.GMLVisual.Recently Used Items" },
                       { "machine.Drag and Drop.Drag Time", "cloud.Languages.GMLVisual.Drag Time" },
                       { "machine.Drag and Drop.Chain Thickness", "cloud.Languages.GMLVisual.Chain Thickness" },
                       { "machine.Drag and Drop.Collapse New Toolbox", "cloud.Languages.GMLVisual.Collapse New Toolbox" },
                       { "machine.Drag and Drop.Collapse Story", "cloud.Languages.GMLVisual.Collapse Story" },
                      };

                    foreach (KeyValuePair<string, string> entry in cloudPrefMove)
                    {
                        string oldName = entry.Key;
                        string newName = entry.Value;
                        object value;
                        // Only keys that are present are moved, and a value already under the new
                        // name is overwritten.
                        if (prefs.TryGetValue(oldName, out value))
                        {
                            prefs.Remove(oldName);
                            prefs[newName] = value;
                        }
                    }
                }

                // A file stamped '1.0' compares below '1.1' and goes through this step; a file
                // stamped '1.1' does not reach this block at all.
                if (previousVersion < new Version("1.1"))
                {
                    string[] commentboxes = new string[2] { "machine.Object Editor.defaultcomment", "machine.Script Editor.defaultcomment" };
                    object commentboxObject;
                    foreach (string commentboxString in commentboxes)
                    {
                        if (prefs.TryGetValue(commentboxString, out commentboxObject))
                        {
                            if (commentboxObject is string)
                            {
                                string commentText = ((string)commentboxObject).Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t"); //Avoids another upgrade to specifically replace the new line character and others
                                prefs[commentboxString] = commentText;
                            }
                        }
                    }
                }

                prefs[PrefsVersionKey] = PrefsVersion.ToString();
                FileSystem.WriteJSON(_path_filename, prefs, null, null, eFileMode.Create, 0, null, false);
            }
        }

    }
}
