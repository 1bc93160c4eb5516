/*
 * Keeps two shared registries: gadget classes keyed by their simple class name, and a directory of
 * layout XML files that serves each layout's XML by LayoutID or by name. Loading turns a layout's
 * XML into gadget objects. Element names are looked up in the gadget registry, and any element
 * that is not a gadget is tried as a reference to another layout, which is expanded recursively.
 * Saving walks a gadget tree back into XML and writes each sublayout as a reference instead of its
 * contents, so a saved file can be loaded again the same way. Gadget assemblies and layout files
 * must be registered before CreateLayout, AddLayout or CreateGadgets can resolve anything. A
 * background pass can also collect every localisation key it can find and compare them with the
 * English language pack.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Layout 
{
    /// <summary>
    /// All state lives in the two static fields at the end of the class, so every caller on every
    /// thread shares one gadget registry and one layout directory.
    /// </summary>
    public static class LayoutManager                          
    {
        public static void Tick()
        {
            // Forwards the periodic tick to the layout files directory; what happens on a tick is
            // up to that directory.
            ms_layoutFilesDirectory.Tick();
        }

        /// <summary>
        /// Registers each class that passes IsConstructableClassThatImplements&lt;IGadget&gt;,
        /// using its simple Name as the key. Clashes are only reported between types in the same
        /// assembly, because seenNames is local to one call. If an earlier assembly already
        /// registered a name, TryAdd returns false and the new type is ignored without a log line.
        /// </summary>
        public static void RegisterGadgets(Assembly _gadgetAssembly)
        {
            ForEachGadgetInAssemblyDo
            (
                _gadgetAssembly,
                (TypeInfo _gadgetType) =>
                {
                    // The key is the simple Name, not FullName, so two classes with the same name
                    // in different namespaces collide; CreateGadget later matches this key against
                    // XML element names.
                    ms_gadgetFactory.TryAdd(_gadgetType.Name, _gadgetType);
                },
                (TypeInfo _settingsGadgetType) =>
                {
                    // Runs after the gadget callback for the same type, so a settings gadget is
                    // also registered as an ordinary layout gadget.
                    SettingsGadgetFactory.RegisterGadget(_settingsGadgetType);
                },
                (TypeInfo _clashingType) =>
                {
                    Log.WriteLine(eLog.Critical, $"Layout Manager: Attempting to register '{_clashingType.FullName}' from assembly '{_gadgetAssembly.GetName().Name}'. The gadget name '{_clashingType.Name}' is already in use, this may be caused by conflicting plugins");
                }
            );
        }

        /// <summary>
        /// Visits DefinedTypes in the order the assembly reports them. The first type with a given
        /// simple name wins, and any later type with that name goes to _onNameClash only.
        /// </summary>
        public static void ForEachGadgetInAssemblyDo
        (
            Assembly _gadgetAssembly,
            Action<TypeInfo> _onGadgetFound,
            Action<TypeInfo> _onSettingsGadgetFound,
            Action<TypeInfo> _onNameClash
        )
        {
            // Tracks only the names seen in this one assembly.
            HashSet<string> seenNames = new HashSet<string>();
            foreach (TypeInfo type in _gadgetAssembly.DefinedTypes)
            {
                if (!IsConstructableClassThatImplements<IGadget>(type))
                {
                    continue;
                }

                // A clashing type is reported but gets neither the gadget nor the settings
                // callback.
                if (!seenNames.Contains(type.Name))
                {
                    seenNames.Add(type.Name);
                    _onGadgetFound(type);
                    // Only types already accepted as gadgets are checked here, so a class that
                    // implements ISettingsGadget without IGadget is never reported.
                    if (IsConstructableClassThatImplements<ISettingsGadget>(type))
                    {
                        _onSettingsGadgetFound(type);
                    }
                }
                else
                {
                    _onNameClash(type);
                }
            }
        }

        /// <summary>
        /// Interfaces and structs fail IsClass. The public parameterless constructor is required
        /// because CreateGadget and GetGadgetConstructor build instances with
        /// Activator.CreateInstance(type) and pass no arguments.
        /// </summary>
        public static bool IsConstructableClassThatImplements<T>(TypeInfo _typeInfoOfClass)
        {
            return _typeInfoOfClass.IsClass
                && _typeInfoOfClass.IsAssignableTo(typeof(T))
                && _typeInfoOfClass.GetConstructor(Type.EmptyTypes) != null;
        }

        /// <summary>
        /// Finds every *.xml file below the folder, subfolders included, and registers each one.
        /// wait() blocks the caller until the search finishes, so registration happens on the
        /// calling thread.
        /// </summary>
        public static void LoadLayoutFolder(string _folderpath)
        {
            string[] files = null;
            SolbeTec.FileAPI.FileSystem.GetDirectoryEntries
            (
                _folderpath,
                "*.xml",
                System.IO.SearchOption.AllDirectories,
                (object _result, object _data) =>
                {
                    // The callback writes the captured local, and that local is read only after
                    // wait() returns.
                    files = (string[])_result;
                },
                null
            ).wait();

            // Stays null if the callback never ran with a result, and in that case nothing is
            // registered.
            if (files != null)
            {
                foreach (string file in files)
                {
                    RegisterLayoutFile(file);
                }
            }
        }

        /// <summary>
        /// Parses one file into a LayoutFileDirectory and stores it under its path. Any exception
        /// is caught and turned into a deferred error report, so a bad file never stops the files
        /// that follow it in LoadLayoutFolder.
        /// </summary>
        public static void RegisterLayoutFile(string _filepath)
        {
            string errorMessage;
            try
            {
                LayoutFileDirectory directory = LayoutFileDirectory.LoadFrom(_filepath);
                ms_layoutFilesDirectory.AssociateFileWithKey(_filepath, directory);
                // Returning here skips the error report that follows.
                return;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            string message = "Error loading directory from layout file '" + _filepath + "'. " + errorMessage;
            // The nested DoOnce calls wait until the IDE has loaded and then until the next layout
            // pass. This lets a file that fails during startup still be logged and shown in a
            // dialog once the UI exists.
            WindowManager.OnIDELoaded.DoOnce(() =>
            {
                WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() =>
                {
                    Log.WriteLine(eLog.Critical, message);
                    // The full message is passed in the string array argument, so the dialog shows
                    // the same text that was logged.
                    Gadgets.ConfirmDialog.ShowDialog("ErrorDialog_AutoHeight", null, "LayoutLoadErrorMessage", "Dialog_Error", null, true, -1, new string[] { message }, false, null).StyleName = "confirm_dialog_auto_height";
                }));
            });
        }

        public static void UnregisterLayoutFile(string _filepath)
        {
            // Null or empty paths are ignored rather than passed on to the directory.
            if (string.IsNullOrEmpty(_filepath))
            {
                return;
            }
            ms_layoutFilesDirectory.RemoveFile(_filepath);
        }

        /// <summary>
        /// Reads one layout file and merges its Layout elements into _layouts, optionally recording
        /// in _filepaths which file each ID came from. The arguments travel in a LoadInfo through
        /// ReadXML's userData, because the static callbacks Layout_OnLoad and Layout_OnError have
        /// no other way to reach them.
        /// </summary>
        public static void LoadLayout
        (
            string _filepath,
            ConcurrentDictionary<LayoutID, XmlElement> _layouts,
            Dictionary<LayoutID, string> _filepaths = null,
            bool _errorOnNotFound = true
        )
        {
            LoadInfo info = new LoadInfo
            {
                Filepath = _filepath,
                Filepaths = _filepaths,
                Layouts = _layouts,
                ErrorNotFound = _errorOnNotFound
            };
            // wait() blocks until the read has finished.
            SolbeTec.FileAPI.FileSystem.ReadXML(_filepath, Layout_OnLoad, Layout_OnError, 0, null, info).wait();
        }

        public static void UnloadLayouts()
        {
            // Clears only the layout directory; registered gadget types stay in the factory.
            ms_layoutFilesDirectory.Clear();
        }

        /// <summary>
        /// Throws LayoutManagerException for every error, except FileNotFound when the caller
        /// passed _errorOnNotFound = false, which leaves nothing loaded and raises no error. The
        /// error text comes from the language key "FileError_" followed by the enum name.
        /// </summary>
        private static void Layout_OnError(FileError _result, string _message, object _userData)
        {
            if ((_userData as LoadInfo).ErrorNotFound || _result != FileError.FileNotFound)
            {
                throw new LayoutManagerException(string.Format("Attempted to load layout file but received error '{0}' - '{1}'", Language.GetString("FileError_" + _result.ToString()), _message));
            }
        }

        /// <summary>
        /// Returns silently if the result is not an XmlDocument or the user data is not a LoadInfo.
        /// </summary>
        private static void Layout_OnLoad(object _result, object _userData)
        {
            LoadInfo info = _userData as LoadInfo;
            XmlDocument document = _result as XmlDocument;
            if (document == null || info == null)
            {
                return;
            }

            // The path is relative to the root element, so only direct children named Layout are
            // read; deeper Layout elements, such as sublayout references inside a layout, are left
            // as part of their parent's XML.
            foreach (XmlElement layout in document.DocumentElement.SelectNodes("Layout"))
            {
                string name = layout.GetAttribute("layout_name");
                string guid = layout.GetAttribute("layout_guid");
                LayoutID id = new LayoutID(name, guid);
                if (name == null)
                {
                    continue;
                }

                // The first definition of an ID wins. For example, if two files both define a
                // layout with the same name and guid, the file loaded first keeps it and the
                // second only produces the duplicate message, written to both the trace and the
                // log.
                if (!info.Layouts.ContainsKey(id))
                {
                    info.Layouts.TryAdd(id, layout);
                    if (info.Filepaths != null)
                    {
                        // Filepaths is a plain Dictionary, so its Add runs only for IDs that were
                        // just accepted into Layouts.
                        info.Filepaths.Add(id, info.Filepath);
                    }
                }
                else
                {
                    string message = string.Format("Failed to load layout '{0}' from file '{1}' as it has a duplicate name", name, info.Filepath);
                    System.Diagnostics.Trace.WriteLine(message);
                    Log.WriteLine(eLog.Default, message);
                }
            }
        }

        /// <summary>
        /// Runs on a Task, so the call returns at once and any exception stays inside the task. It
        /// gathers candidate localisation keys from layouts, preferences, option properties and DnD
        /// actions. It then compares them with the English pack's keys, builds a text report and,
        /// on the next post-layout event, asks for a path to save that report to.
        /// </summary>
        public static void CheckLocalisedStrings()
        {
            Task task = new Task(() =>
            {
                Dictionary<string, List<string>> layoutStringsByName = GetAllLocalisedStrings();
                List<string> unlocalised = new List<string>();

                // Layout strings
                List<string> layoutStrings = new List<string>();
                foreach (List<string> strings in layoutStringsByName.Values)
                {
                    layoutStrings.AddRange(strings);
                }
                // Each category is de-duplicated on its own so its count in the report is a
                // distinct count; the combined list is de-duplicated again below.
                layoutStrings = layoutStrings.Distinct().ToList();
                unlocalised.AddRange(layoutStrings);

                // Preference strings
                List<KeyValuePair<string, Preference>> preferences = PreferencesManager.Find("*", PrefSearchOptions.Wildcard);
                List<string> preferenceStrings = new List<string>();
                foreach (KeyValuePair<string, Preference> preference in preferences)
                {
                    // A null Attributes counts as not deprecated, so that preference is still
                    // scanned.
                    if (preference.Value.Attributes?.Deprecated ?? false)
                    {
                        continue;
                    }

                    // Every dot-separated segment except the last is collected. For example, the
                    // key "a.b.c" adds "a" and "b", and "c" is not added.
                    string[] parts = preference.Key.Split('.');
                    for (int index = 0; index < parts.Length - 1; index++)
                    {
                        preferenceStrings.Add(parts[index]);
                    }
                    ListExtensions.AddXNull(preferenceStrings, preference.Value.Attributes?.localised_description);
                }
                preferenceStrings = preferenceStrings.Distinct().ToList();
                unlocalised.AddRange(preferenceStrings);

                // Option strings
                IEnumerable<SerialiseMetaData> optionsMetaData = SerialiseInfo.MetaData().Where(_meta => _meta.type.Name.StartsWith("GM") && _meta.type.Name.EndsWith("Options"));
                List<string> optionStrings = new List<string>();
                List<string> optionLines = new List<string>();
                foreach (SerialiseMetaData meta in optionsMetaData)
                {
                    foreach (PropertyInfo property in (meta as ResourceMetaData).adapterType.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public))
                    {
                        Prefs prefs = null;
                        if (property.IsDefined(typeof(Prefs)))
                        {
                            prefs = property.GetCustomAttribute<Prefs>();
                        }

                        // Properties without a Prefs attribute, or with a deprecated one, are
                        // skipped.
                        if (prefs == null || (prefs?.Deprecated ?? false))
                        {
                            continue;
                        }

                        // Here the last two segments are dropped. For example, "a.b.c.d" adds "a"
                        // and "b". The description is then added even when it is null, and
                        // optionLines keeps a "full_name : description" line for the report.
                        string[] parts = prefs.full_name.Split('.');
                        for (int index = 0; index < parts.Length - 2; index++)
                        {
                            optionStrings.Add(parts[index]);
                        }
                        optionStrings.Add(prefs.localised_description);
                        optionLines.Add(prefs.full_name + " : " + prefs.localised_description);
                    }
                }
                optionStrings = optionStrings.Distinct().ToList();
                unlocalised.AddRange(optionStrings);

                // DnD strings
                List<string> dndStrings = new List<string>();
                foreach (DnDLibrary library in DnDManager.GetLibraries(eDnDMode.Default))
                {
                    foreach (DnDSection section in library.Sections)
                    {
                        foreach (DnDAction action in section.Actions)
                        {
                            dndStrings.Add(action.Name);
                            dndStrings.Add(action.Description);
                            // For an action with a layout, the menu_options attributes anywhere in
                            // that layout's XML are collected. The first value of the first list
                            // that Values yields is split on '|', so "One|Two" adds "One" and
                            // "Two".
                            if (!string.IsNullOrWhiteSpace(action.Definition.LayoutName))
                            {
                                LayoutID layoutId = RetrieveLayoutID(action.Definition.LayoutName);
                                Dictionary<string, List<string>> menuStrings = new Dictionary<string, List<string>>();
                                GetAllStringsOfAttributes(ms_layoutFilesDirectory.GetXmlForLayout(layoutId), ref menuStrings, action.Definition.LayoutName, new string[] { "menu_options" });
                                if (menuStrings.Count > 0)
                                {
                                    List<string> firstList = menuStrings.Values.First();
                                    string[] options = firstList?.First()?.Split('|');
                                    foreach (string option in options)
                                    {
                                        dndStrings.Add(option);
                                    }
                                }
                            }

                            // Also collects the localisation names that DnDLanguage reports for
                            // the action's Story.
                            foreach (DnDLanguage.DNDLocalisationEntry entry in DnDLanguage.GetDNDLocalisationEntries(action.Story))
                            {
                                dndStrings.Add(entry.LocalisationName);
                            }
                        }
                    }
                }
                dndStrings = dndStrings.Distinct().ToList();
                unlocalised.AddRange(dndStrings);
                // The same key can appear in several categories, so the merged list is
                // de-duplicated once more before matching.
                unlocalised = unlocalised.Distinct().ToList();

                // Strings in the English pack that were not found anywhere
                List<string> unused = new List<string>();
                // Takes keys from every pack named "English", so a key present in two such packs
                // is seen twice.
                IEnumerable<string> englishKeys = Language.AvailablePacks
                    .Where(_pack => _pack.LanguageName == "English")
                    .SelectMany(_pack => _pack.Lookups)
                    .Select(_kvp => _kvp.Key);
                // Remove deletes a matching collected string and returns true. Afterwards
                // unlocalised holds only collected strings with no English key, and unused holds
                // English keys nothing matched. For example, collected {A, B} against English {B,
                // C} gives unlocalised {A} and unused {C}. A key repeated across English packs
                // lands in unused on its second pass, because it was already removed on the first.
                foreach (string key in englishKeys)
                {
                    if (!unlocalised.Remove(key))
                    {
                        unused.Add(key);
                    }
                }

                // The report's sections come in this order: layouts by path, preferences, options,
                // DnD, unused, then unlocalised.
                string output = "Found " + layoutStrings.Count.ToString() + " strings in layouts\n";
                foreach (KeyValuePair<string, List<string>> entry in layoutStringsByName)
                {
                    output = output + entry.Key + ":\n" + string.Join("\n", entry.Value) + "\n";
                }
                output += "\n\n";

                output = output + "Found " + preferenceStrings.Count.ToString() + " strings in preferences\n";
                // Lists every preference with a non-blank description, deprecated ones included,
                // so this section's lines need not match the count above it.
                foreach (KeyValuePair<string, Preference> preference in preferences)
                {
                    if (!string.IsNullOrWhiteSpace(preference.Value.Attributes?.localised_description))
                    {
                        output = output + preference.Key + " : " + preference.Value.Attributes.localised_description + "\n";
                    }
                }
                output += "\n\n";

                output = output + "Found " + optionStrings.Count.ToString() + " strings in options\n";
                foreach (string line in optionLines)
                {
                    output = output + line + "\n";
                }
                output += "\n\n";

                output = output + "Found " + dndStrings.Count.ToString() + " strings in DnD System\n";
                foreach (string line in dndStrings)
                {
                    output = output + line + "\n";
                }
                output += "\n\n";

                output = output + unused.Count.ToString() + " potentially unused - but could be in harder to reach DnD systems, enums, magic strings, lists, etc..:\n";
                output += string.Join("\n", unused);
                output += "\n\n";

                output = output + unlocalised.Count.ToString() + " potentially unlocalised:\n";
                output += string.Join("\n", unlocalised);

                // The save dialog is opened from the next post-layout event, not from the task
                // itself. The report is written only if the dialog's callback runs with a path.
                WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(() =>
                {
                    ISaveFileDialog dialog = SolbeTec.FileAPI.FileSystem.SaveFileDialog();
                    dialog.Filters.Add(new Tuple<string, string>("localised string info", "*.txt"));
                    dialog.ShowDialog((object _path, object _data) =>
                    {
                        System.IO.File.WriteAllText(_path as string, output);
                    }, null);
                }));
            });
            task.Start();
        }

        /// <summary>
        /// Collects the seven localise_* attributes from every node of every registered layout.
        /// Keys are node paths such as "Main : Button", and values are distinct lists. The result
        /// is rebuilt from a key-ordered sequence so the report lists paths alphabetically.
        /// </summary>
        private static Dictionary<string, List<string>> GetAllLocalisedStrings()
        {
            Dictionary<string, List<string>> strings = new Dictionary<string, List<string>>();
            ms_layoutFilesDirectory.ForEachRegisteredLayoutID((LayoutID _layoutId) =>
            {
                GetAllStringsOfAttributes
                (
                    ms_layoutFilesDirectory.GetXmlForLayout(_layoutId),
                    ref strings,
                    _layoutId.Name,
                    new string[] { "localise_name", "localise_caption", "localise_tooltip", "localise_tooltip_description", "localise_default_caption", "localise_title", "localise_text" }
                );
            });
            return strings
                .OrderBy(_kvp => _kvp.Key)
                .ToDictionary(_pair => _pair.Key, _pair => _pair.Value);
        }

        /// <summary>
        /// Works depth first, building each child's key as the parent key plus " : " plus the
        /// child's Name. Values are appended to any list already stored under that key, and the key
        /// is written only when at least one value was found. For example, &lt;Layout&gt;&lt;Button
        /// localise_caption="K"/&gt;&lt;/Layout&gt; under the name "Main" gives "Main : Button"
        /// mapped to ["K"] and no entry for "Main".
        /// </summary>
        private static void GetAllStringsOfAttributes
        (
            XmlNode _node,
            ref Dictionary<string, List<string>> _strings,
            string _name,
            string[] _elements
        )
        {
            List<string> found;
            if (!_strings.TryGetValue(_name, out found))
            {
                found = new List<string>();
            }

            foreach (string element in _elements)
            {
                // Null propagation covers a null node and nodes with no attributes, such as text
                // and comment children, which get keys like "... : #text" but never add values.
                string value = _node?.Attributes?.GetNamedItem(element)?.InnerText;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    found.Add(value);
                }
            }

            if (found.Count > 0)
            {
                _strings[_name] = found.Distinct().ToList();
            }

            if (_node == null)
            {
                return;
            }

            foreach (XmlNode child in _node.ChildNodes)
            {
                // ref is passed down so every level writes into the same dictionary.
                GetAllStringsOfAttributes(child, ref _strings, _name + " : " + child.Name, _elements);
            }
        }

        public static XmlElement RetrieveLayout(LayoutID _layoutID)
        {
            // A null ID returns null without asking the directory.
            if (_layoutID != null)
            {
                return ms_layoutFilesDirectory.GetXmlForLayout(_layoutID);
            }
            return null;
        }

        public static LayoutID RetrieveLayoutID(string _layoutName)
        {
            return ms_layoutFilesDirectory.LookupLayoutIDByName(_layoutName);
        }

        /// <summary>
        /// Only elements named Layout can yield an ID. An empty guid falls back to a lookup by
        /// name; otherwise the ID is built directly from name and guid, and nothing checks here
        /// that such a layout is registered.
        /// </summary>
        public static LayoutID RetrieveLayoutID(XmlElement _layout)
        {
            LayoutID id = null;
            if (_layout != null && _layout.Name == "Layout")
            {
                string name = _layout.GetAttribute("layout_name");
                string guid = _layout.GetAttribute("layout_guid");
                if (string.IsNullOrEmpty(guid))
                {
                    id = RetrieveLayoutID(name);
                }
                else
                {
                    id = new LayoutID(name, guid);
                }
            }
            return id;
        }

        /// <summary>
        /// The argument is looked up as a layout name. The root call passes no GUIBase, so
        /// sublayouts met at the top level are not recorded on any gadget. Returns null when the
        /// layout cannot be found.
        /// </summary>
        public static List<IGadget> CreateLayout(string _layoutID)
        {
            List<IGadget> gadgets = null;
            LayoutID id = RetrieveLayoutID(_layoutID);
            XmlElement layout = RetrieveLayout(id);
            if (layout != null)
            {
                LayoutInstanceID instance = new LayoutInstanceID(id);
                gadgets = CreateGadgets(null, layout, instance);
            }
            return gadgets;
        }

        /// <summary>
        /// Each call creates a fresh LayoutInstanceID, so adding the same layout twice gives two
        /// separate instances. Returns null and leaves the gadget untouched when the layout is not
        /// found.
        /// </summary>
        public static LayoutInstanceID AddLayout(IGadget _g, LayoutID _layoutid)
        {
            XmlElement layout = RetrieveLayout(_layoutid);
            if (layout != null)
            {
                LayoutInstanceID instance = new LayoutInstanceID(_layoutid);
                _g.AddLayout(layout, instance);
                return instance;
            }
            return null;
        }

        /// <summary>
        /// The element's Name is the factory key. An unregistered name, or a type that is not an
        /// IGadget, gives null, which CreateGadgets then treats as a possible layout reference.
        /// </summary>
        internal static IGadget CreateGadget(XmlElement _layoutXmlElement, LayoutInstanceID _ownerLayout)
        {
            IGadget gadget = null;
            Type type;
            if (ms_gadgetFactory.TryGetValue(_layoutXmlElement.Name, out type))
            {
                gadget = Activator.CreateInstance(type) as IGadget;
                if (gadget != null)
                {
                    // OwnerLayout is set before Load, so BasicLoad inside Load can pass it on to
                    // the gadget's children.
                    gadget.OwnerLayout = _ownerLayout;
                    gadget.Load(_layoutXmlElement);
                }
            }
            return gadget;
        }

        /// <summary>
        /// Each element child becomes a gadget if its name is registered; otherwise, if it is a
        /// Layout reference, that layout's top-level gadgets are expanded inline into the returned
        /// list. For example, &lt;Gadgets&gt;&lt;Button/&gt;&lt;Layout
        /// layout_name="X"/&gt;&lt;/Gadgets&gt; yields the Button plus X's top-level gadgets. _g
        /// records an instance grouped under "Gadgets", which SaveSubLayouts later uses to write
        /// the reference back inside a Gadgets element. Elements that are neither are skipped
        /// without a message.
        /// </summary>
        internal static List<IGadget> CreateGadgets(GUIBase _g, XmlElement _xmlNode, LayoutInstanceID _ownerLayout)
        {
            List<IGadget> gadgets = new List<IGadget>();
            foreach (XmlElement element in _xmlNode.ChildNodes.OfType<XmlElement>())
            {
                IGadget gadget = CreateGadget(element, _ownerLayout);
                if (gadget != null)
                {
                    gadgets.Add(gadget);
                    continue;
                }

                LayoutID subLayoutId = RetrieveLayoutID(element);
                XmlElement subLayout = RetrieveLayout(subLayoutId);
                if (subLayout != null)
                {
                    LayoutInstanceID subInstance = new LayoutInstanceID(subLayoutId, _xmlNode.Name);
                    AddToSubLayouts(_g, subInstance);
                    // The recursion passes null, so references nested inside a sublayout are not
                    // recorded on _g; the gadgets created there are owned by subInstance.
                    gadgets.AddRange(CreateGadgets(null, subLayout, subInstance));
                }
            }
            return gadgets;
        }

        /// <summary>
        /// Does nothing for a null gadget, creates the list on first use, and skips an instance the
        /// list already contains.
        /// </summary>
        internal static void AddToSubLayouts(GUIBase _g, LayoutInstanceID _instance)
        {
            if (_g == null)
            {
                return;
            }

            if (_g.SubLayouts == null)
            {
                _g.SubLayouts = new List<LayoutInstanceID> { _instance };
                return;
            }

            if (!_g.SubLayouts.Contains(_instance))
            {
                _g.SubLayouts.Add(_instance);
            }
        }

        /// <summary>
        /// stylename is assigned straight to the gadget when _setStyles is true, or kept as a
        /// StyleValue otherwise. layout_id and layout_guid are combined into one LayoutID, and
        /// every other attribute goes through ParseAttribute. The list is returned either way, but
        /// StyleManager.Set applies it only when _setStyles is true.
        /// </summary>
        public static List<StyleManager.StyleValue> LoadStyleAttributes<T>(T _gadget, XmlElement _xmlNode, bool _setStyles = true) where T : GUIBase, IGadget
        {
            List<StyleManager.StyleValue> attributes = new List<StyleManager.StyleValue>();
            string layoutId = null;
            string layoutGuid = null;
            foreach (XmlAttribute attribute in _xmlNode.Attributes)
            {
                switch (attribute.LocalName)
                {
                    case "stylename":
                        if (_setStyles)
                        {
                            // StyleName is assigned during the loop, so it is already in place
                            // when StyleManager.Set applies the other attributes.
                            _gadget.StyleName = attribute.Value;
                            break;
                        }
                        attributes.Add(new StyleManager.StyleValue(attribute.LocalName, attribute.Value));
                        break;
                    case "layout_id":
                        layoutId = attribute.Value;
                        break;
                    case "layout_guid":
                        layoutGuid = attribute.Value;
                        break;
                    default:
                        ParseAttribute(attribute.LocalName, attribute.Value, attributes);
                        break;
                }
            }

            // A guid without a layout_id is ignored.
            if (!string.IsNullOrEmpty(layoutId))
            {
                _gadget.LayoutID = new LayoutID(layoutId, layoutGuid);
            }

            if (_setStyles)
            {
                StyleManager.Set(_gadget, attributes, true);
            }
            return attributes;
        }

        /// <summary>
        /// The order matters: styles first, then the gadget's children built under its own
        /// OwnerLayout, then LayoutCreated once those children exist.
        /// </summary>
        public static void BasicLoad<T>(T _gadget, XmlElement _xmlNode) where T : GUIBase, IGadget
        {
            LoadStyleAttributes(_gadget, _xmlNode, true);
            _gadget.AddLayout(_xmlNode, _gadget.OwnerLayout);
            _gadget.LayoutCreated();
        }

        /// <summary>
        /// The first character picks the type: '[' is read as a JSON array into an ArrayList, '{'
        /// as a JSON object into a dictionary, and anything else is kept as the raw string. For
        /// example, "[1,2]" becomes a list and "12px" stays a string. An empty value is stored as
        /// an empty string.
        /// </summary>
        public static void ParseAttribute(string _attr_name, string _attr_value, List<StyleManager.StyleValue> _attributes)
        {
            if (_attr_value.Length > 0)
            {
                switch (_attr_value[0])
                {
                    case '[':
                        ArrayList list = SolbeTec.Core.Utils.FileAPI.JsonHelper.DeserializeList(_attr_value);
                        _attributes.Add(new StyleManager.StyleValue(_attr_name, list));
                        return;
                    case '{':
                        Dictionary<string, object> obj = SolbeTec.Core.Utils.FileAPI.JsonHelper.DeserializeObject(_attr_value);
                        _attributes.Add(new StyleManager.StyleValue(_attr_name, obj));
                        return;
                    default:
                        _attributes.Add(new StyleManager.StyleValue(_attr_name, _attr_value));
                        return;
                }
            }
            _attributes.Add(new StyleManager.StyleValue(_attr_name, _attr_value));
        }

        /// <summary>
        /// Gadgets, ChildGadgets and ChildWindows lists are built through AddGadgets using the
        /// matching add method; any other element is tried as a layout reference. A context menu is
        /// attached last, after all children exist.
        /// </summary>
        public static void BasicAddLayout<T>(T _gadget, XmlElement _xmlNode, LayoutInstanceID _ownerLayout, bool _attachContextRightClick = true) where T : GUIBase, IGadget
        {
            foreach (XmlElement element in _xmlNode.ChildNodes.OfType<XmlElement>())
            {
                switch (element.Name)
                {
                    case "Gadgets":
                        AddGadgets(_gadget, element, _ownerLayout, (GUIBase _x) => _gadget.AddGadget(_x, -1));
                        break;
                    case "ChildGadgets":
                        AddGadgets(_gadget, element, _ownerLayout, (GUIBase _x) => _gadget.AddChildGadget(_x, -1));
                        break;
                    case "ChildWindows":
                        AddGadgets(_gadget, element, _ownerLayout, _gadget.AddWindow);
                        break;
                    default:
                        LayoutID subLayoutId = RetrieveLayoutID(element);
                        XmlElement subLayout = RetrieveLayout(subLayoutId);
                        if (subLayout != null)
                        {
                            // Unlike CreateGadgets, this instance carries no group name, so
                            // SaveSubLayouts writes its reference directly under the gadget's
                            // element.
                            LayoutInstanceID subInstance = new LayoutInstanceID(subLayoutId);
                            // A sublayout is recorded only while loading the gadget's own layout,
                            // so layouts referenced from inside an added sublayout are not written
                            // into this gadget's save by SaveSubLayouts.
                            if (_ownerLayout == null || _ownerLayout == _gadget.OwnerLayout)
                            {
                                AddToSubLayouts(_gadget, subInstance);
                            }
                            _gadget.AddLayout(subLayout, subInstance);
                        }
                        break;
                }
            }
            AddContextMenu(_gadget, _xmlNode, _ownerLayout, _attachContextRightClick);
        }

        /// <summary>
        /// Passing _g to CreateGadgets lets layout references inside the list be recorded on it
        /// under the list element's name. The foreach casts each created gadget to GUIBase, so
        /// every gadget in the list must derive from GUIBase or the cast throws.
        /// </summary>
        public static void AddGadgets(GUIBase _g, XmlElement _listNode, LayoutInstanceID _ownerLayout, Action<GUIBase> _addAction)
        {
            foreach (GUIBase gadget in CreateGadgets(_g, _listNode, _ownerLayout))
            {
                _addAction(gadget);
            }
        }

        /// <summary>
        /// Builds a document with a Layouts root and one Layout node, lets the gadget write itself
        /// into that node, and hands the result to the directory for writing to _filepath.
        /// </summary>
        public static void SaveLayout(IGadget _baseGadget, LayoutID _layoutname, string _filepath)
        {
            XmlDocument document = CreateLayoutDocument();
            XmlElement layoutNode = CreateLayoutNode(document, _layoutname);
            _baseGadget.Save(layoutNode, document);
            ms_layoutFilesDirectory.SaveLayoutFile(_filepath, document);
        }

        /// <summary>
        /// The root is the document's only child, which CreateLayoutNode relies on when it appends
        /// to FirstChild.
        /// </summary>
        public static XmlDocument CreateLayoutDocument()
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("Layouts");
            document.AppendChild(root);
            return document;
        }

        /// <summary>
        /// Expects a document from CreateLayoutDocument, since it appends to FirstChild. It writes
        /// the same layout_name and layout_guid pair that Layout_OnLoad reads back into a LayoutID.
        /// </summary>
        public static XmlElement CreateLayoutNode(XmlDocument _document, LayoutID _layoutname)
        {
            XmlElement layout = _document.CreateElement("Layout");
            layout.SetAttribute("layout_name", _layoutname.Name);
            layout.SetAttribute("layout_guid", _layoutname.ID.ToString());
            _document.FirstChild.AppendChild(layout);
            return layout;
        }

        /// <summary>
        /// The save-side mirror of BasicLoad: it writes the gadget's own attributes, then its
        /// contents, with no ignore list.
        /// </summary>
        public static XmlElement BasicSave(GUIBase _gadget, XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement element = SaveGadget(_gadget, _parentNode, _parentDocument);
            SaveContents(_gadget, element, _parentDocument, null);
            return element;
        }

        /// <summary>
        /// The element is named after the runtime class name, which is the same key RegisterGadgets
        /// uses, so loading maps it back to the same type. layout_id and tooltip_style are written
        /// only when present. A null style name becomes an empty string, and a missing colour is
        /// written as a fixed default string.
        /// </summary>
        public static XmlElement SaveGadget(GUIBase _gadget, XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement element = _parentDocument.CreateElement(_gadget.GetType().Name);
            element.SetAttribute("stylename", _gadget.StyleName ?? "");
            if (_gadget.LayoutID != null && !string.IsNullOrEmpty(_gadget.LayoutID.Name))
            {
                element.SetAttribute("layout_id", _gadget.LayoutID.Name);
                element.SetAttribute("layout_guid", _gadget.LayoutID.ID.ToString());
            }
            element.SetAttribute("flow_index", _gadget.FlowIndex.ToString());
            element.SetAttribute("override_flow_index", _gadget.OverrideFlowIndex.ToString());
            element.SetAttribute("override_flow_control", _gadget.OverrideFlowControl.ToString());
            element.SetAttribute("tooltip", _gadget.ToolTipCaption);
            element.SetAttribute("localise_tooltip", _gadget.ToolTipLocalisationCaption);
            if (!string.IsNullOrEmpty(_gadget.ToolTipStyle))
            {
                element.SetAttribute("tooltip_style", _gadget.ToolTipStyle);
            }
            element.SetAttribute("height", GUIMeasurement.ToString(_gadget.Height));
            element.SetAttribute("width", GUIMeasurement.ToString(_gadget.Width));
            element.SetAttribute("left", GUIMeasurement.ToString(_gadget.Left));
            element.SetAttribute("right", GUIMeasurement.ToString(_gadget.Right));
            element.SetAttribute("top", GUIMeasurement.ToString(_gadget.Top));
            element.SetAttribute("bottom", GUIMeasurement.ToString(_gadget.Bottom));
            element.SetAttribute("margin_left", GUIMeasurement.ToString(_gadget.MarginLeft));
            element.SetAttribute("margin_right", GUIMeasurement.ToString(_gadget.MarginRight));
            element.SetAttribute("margin_top", GUIMeasurement.ToString(_gadget.MarginTop));
            element.SetAttribute("margin_bottom", GUIMeasurement.ToString(_gadget.MarginBottom));
            element.SetAttribute("colour", _gadget.ContentColour != null ? _gadget.ContentColour.ToString() : "#00000000");
            element.SetAttribute("bind_property", _gadget.BindPropertyName ?? string.Empty);
            element.SetAttribute("help_tag", _gadget.HelpTag ?? string.Empty);
            _parentNode.AppendChild(element);
            return element;
        }

        /// <summary>
        /// Writes only the given node name and the layout ID, with no style or geometry attributes.
        /// </summary>
        public static XmlElement SaveGadgetAs(string _nodeName, GUIBase _gadget, XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement element = _parentDocument.CreateElement(_nodeName);
            if (_gadget.LayoutID != null && !string.IsNullOrEmpty(_gadget.LayoutID.Name))
            {
                element.SetAttribute("layout_id", _gadget.LayoutID.Name);
                element.SetAttribute("layout_guid", _gadget.LayoutID.ID.ToString());
            }
            _parentNode.AppendChild(element);
            return element;
        }

        /// <summary>
        /// A gadget is saved only if it is an IGadget, has no OwnerLayout or the same one as the
        /// parent (compared with ==), and is not in the ignore list. Gadgets expanded from a
        /// sublayout carry that sublayout's instance as OwnerLayout, so they are skipped here and
        /// the sublayout is saved as a reference instead.
        /// </summary>
        public static bool ShouldSaveGadget(GUIBase _gadget, LayoutInstanceID _parentLayout, List<GUIBase> _ignoreList)
        {
            if (_gadget is IGadget && (_gadget.OwnerLayout == null || _parentLayout == _gadget.OwnerLayout))
            {
                return _ignoreList == null || _ignoreList.IndexOf(_gadget) < 0;
            }
            return false;
        }

        /// <summary>
        /// The list element is appended only if something was saved into it, so empty lists leave
        /// no node in the file.
        /// </summary>
        public static void SaveContentList(string _name, IEnumerable<GUIBase> _contents, XmlElement _parentNode, XmlDocument _parentDocument, LayoutInstanceID _parentLayout, List<GUIBase> _ignoreList = null)
        {
            XmlElement listNode = _parentDocument.CreateElement(_name);
            SaveContentList(_contents, listNode, _parentDocument, _parentLayout, _ignoreList);
            if (listNode.HasChildNodes)
            {
                _parentNode.AppendChild(listNode);
            }
        }

        public static void SaveContentList(IEnumerable<GUIBase> _contents, XmlElement _parentNode, XmlDocument _parentDocument, LayoutInstanceID _parentLayout, List<GUIBase> _ignoreList = null)
        {
            foreach (GUIBase gadget in _contents)
            {
                if (ShouldSaveGadget(gadget, _parentLayout, _ignoreList))
                {
                    ((IGadget)gadget).Save(_parentNode, _parentDocument);
                }
            }
        }

        /// <summary>
        /// Filters each list by the gadget's own OwnerLayout. Writes Gadgets, ChildGadgets and
        /// ChildWindows, then sublayout references, then the context menu.
        /// </summary>
        public static void SaveContents(GUIBase _gadget, XmlElement _parentNode, XmlDocument _parentDocument, List<GUIBase> _ignoreList = null)
        {
            SaveContentList("Gadgets", _gadget.Gadgets, _parentNode, _parentDocument, _gadget.OwnerLayout, _ignoreList);
            SaveContentList("ChildGadgets", _gadget.ChildGadgets, _parentNode, _parentDocument, _gadget.OwnerLayout, _ignoreList);
            SaveContentList("ChildWindows", _gadget.ChildWindows, _parentNode, _parentDocument, _gadget.OwnerLayout, _ignoreList);
            SaveSubLayouts(_gadget, _parentNode, _parentDocument);
            SaveContextMenu(_gadget, _parentNode, _parentDocument, _gadget.OwnerLayout);
        }

        /// <summary>
        /// Writes one Layout reference per recorded instance, with layout_name, layout_guid and
        /// group_guid. When the group name differs from the current parent's name, the reference
        /// goes into a new element named after the group, and one such element is created per
        /// sublayout. For example, under &lt;Button&gt; with the group "Gadgets" it produces
        /// &lt;Button&gt;&lt;Gadgets&gt;&lt;Layout .../&gt;&lt;/Gadgets&gt;&lt;/Button&gt;, which
        /// BasicAddLayout later loads back through AddGadgets.
        /// </summary>
        public static void SaveSubLayouts(GUIBase _gadget, XmlElement _parentNode, XmlDocument _parentDocument)
        {
            if (_gadget.SubLayouts == null)
            {
                return;
            }

            foreach (LayoutInstanceID subLayout in _gadget.SubLayouts)
            {
                if (subLayout == null)
                {
                    continue;
                }

                XmlElement container = _parentNode;
                string groupName = subLayout.Group.Data;
                XmlElement layoutNode = _parentDocument.CreateElement("Layout");
                layoutNode.SetAttribute("layout_name", subLayout.LayoutID.Name);
                layoutNode.SetAttribute("layout_guid", subLayout.LayoutID.ID.ToString());
                if (!string.IsNullOrEmpty(groupName) && groupName != container.LocalName)
                {
                    container = _parentDocument.CreateElement(groupName);
                    _parentNode.AppendChild(container);
                    layoutNode.SetAttribute("group_name", groupName);
                }
                layoutNode.SetAttribute("group_guid", subLayout.Group.ID.ToString());
                container.AppendChild(layoutNode);
            }
        }

        /// <summary>
        /// Only the first direct ContextMenu child is used. It is built through the gadget factory
        /// and then attached to the gadget.
        /// </summary>
        public static void AddContextMenu(GUIBase _gadget, XmlElement _parentNode, LayoutInstanceID _ownerLayout, bool _attachRightClick)
        {
            XmlElement menuNode = (XmlElement)_parentNode.SelectSingleNode("ContextMenu");
            if (menuNode != null)
            {
                (CreateGadget(menuNode, _ownerLayout) as Gadgets.ContextMenu).AttachToGadget_FromLayout(_gadget, _attachRightClick);
            }
        }

        /// <summary>
        /// The menu is saved under the same ownership rule as the other children.
        /// </summary>
        public static void SaveContextMenu(GUIBase _gadget, XmlElement _parentNode, XmlDocument _parentDocument, LayoutInstanceID _parentLayout)
        {
            if (_gadget.ContextMenu != null && ShouldSaveGadget(_gadget.ContextMenu, _parentLayout, null))
            {
                _gadget.ContextMenu.Save(_parentNode, _parentDocument);
            }
        }

        /// <summary>
        /// Does nothing unless the node, the gadget and its context menu all exist. Otherwise it
        /// removes the first ContextMenu element found under a descendant that has the gadget's
        /// class name and a matching layout_id. A null LayoutID contributes an empty string to the
        /// XPath expression.
        /// </summary>
        public static void StripContextMenu(XmlElement _node, GUIBase _gadget)
        {
            if (_node == null || _gadget == null || _gadget.ContextMenu == null)
            {
                return;
            }

            XmlNode menuNode = _node.SelectSingleNode(".//" + _gadget.GetType().Name + "[@layout_id='" + _gadget.LayoutID?.ToString() + "']/ContextMenu[@layout_id= '" + _gadget.ContextMenu.LayoutID?.ToString() + "']");
            if (menuNode != null)
            {
                menuNode.ParentNode.RemoveChild(menuNode);
            }
        }

        /// <summary>
        /// Returns a delegate that creates a new instance each time it is called, or null for an
        /// unregistered name. Unlike CreateGadget, it sets no OwnerLayout and does not call Load.
        /// </summary>
        public static Func<IGadget> GetGadgetConstructor(string _gadget)
        {
            Type type;
            if (ms_gadgetFactory.TryGetValue(_gadget, out type))
            {
                return () => (IGadget)Activator.CreateInstance(type);
            }
            return null;
        }

        /// <summary>
        /// Keys are simple class names, matched against XML element names when layouts are loaded.
        /// </summary>
        private static ConcurrentDictionary<string, Type> ms_gadgetFactory = new ConcurrentDictionary<string, Type>();
        /// <summary>
        /// Maps each registered file path to its parsed layouts and answers lookups by LayoutID and
        /// by name; UnloadLayouts empties it.
        /// </summary>
        private static ConcurrentLayoutFilesDirectory ms_layoutFilesDirectory = new ConcurrentLayoutFilesDirectory();

        /// <summary>
        /// Carries LoadLayout's arguments through ReadXML's userData to the static callbacks.
        /// </summary>
        private class LoadInfo
        {
            public ConcurrentDictionary<LayoutID, XmlElement> Layouts;
            /// <summary>
            /// Optional; when null, the file each layout came from is not recorded.
            /// </summary>
            public Dictionary<LayoutID, string> Filepaths;
            public string Filepath;
            /// <summary>
            /// When false, only FileNotFound is suppressed; every other error still throws.
            /// </summary>
            public bool ErrorNotFound;
        }
    }                                                                   
} 
