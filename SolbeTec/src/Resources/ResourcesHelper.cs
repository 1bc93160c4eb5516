/*
 * Static helpers the IDE uses to find, create, delete, open and import project resources. Lookups
 * read ProjectManager.Current or ProjectInfo and return empty lists or null when no project is
 * loaded. Editors are opened by looking up a type's defaultEditorCommand in IDEAssetData and
 * running it through Command.execute; a script path is first mapped back to its owning resource
 * and sub-resource. Picker lists are built in two passes: the project tree is filtered into a set,
 * where a container is kept if it or any descendant matches, and the sorted tree is then walked
 * again to build ListViewItems. Importing .yy files runs on a background task that groups files by
 * their enclosing .yyp, loads each project read-only, copies the named resources and their
 * dependents into the current project, and runs one load at a time through the shared isWaiting
 * flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.Plugins;
using SolbeTec.Utils;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.GUI.Gadgets.Resources;
using static SolbeTec.Utils.SearchReplace;
using ContextMenu = SolbeTec.GUI.Gadgets.ContextMenu;
using Directory = System.IO.Directory;
using Thread = System.Threading.Thread;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Holds only static members; the one piece of shared mutable state is the isWaiting flag used
    /// by the .yy import path.
    /// </summary>
    public class ResourcesHelper
    {
        public enum eIncludedFileOption
        {
            Properties = 0,
            ExternalEditor,
            ScriptEditor
        }
        /// <summary>
        /// Yields null when no project is loaded or GetResourcesByType gives null, so the caller
        /// always gets an enumerable. When a project exists, the Select is lazy and is evaluated
        /// each time the caller enumerates it.
        /// </summary>
        public static IEnumerable<T> RetrieveResourceListByType<T>() where T : ResourceBase
        {
            GMProject project = ProjectManager.Current;
            IEnumerable<T> resTypeList = project?.GetResourcesByType<T>()?.Select(_res => _res as T);
            return resTypeList ?? new List<T>();
        }

        // Super cheap version that just gets resources IDs.
        public static IEnumerable<T> RetrieveResourceIdListByType<T>() where T : ResourceBase
        {
            // The 'false' argument and the Where predicate are passed straight to
            // GetProjectResources. Only resources of runtime type T or a subclass pass the
            // predicate, so the cast below cannot fail.
            GMProject project = ProjectManager.Current;
            if (project == null)
            {
                // If there is no user project. Return empty.
                return new List<T>();
            }

            // We get all resources that's in root, sub-folder of resources, prefabs and prefabs' sub-folders
            IEnumerable<ResourceBase> resList = project.GetProjectResources(_resources => _resources.Where(_res => _res is T), false);
            
            // .ToList() iterates once but we have to iterate again to actually cast.
            var idlist = new List<T>(resList.Count());
            // resList is enumerated twice, once by Count() to size the list and once here, so the
            // predicate runs twice per resource.
            foreach (ResourceBase res in resList)
            {
                idlist.Add((T)res);
            }

            return idlist;
        }

        /// <summary>
        /// Unlike the other lookups this goes through ProjectInfo.UserProject and yields null when
        /// that is null.
        /// </summary>
        public static ResourceBase RetrieveResourceByName(string _name)
        {
            return ProjectInfo.UserProject?.FindResourceByName(_name);
        }

        /// <summary>
        /// Collects the code files of scripts, objects, timelines and rooms by asking each
        /// resource's ResourceAdapter for its associated script files. A resource with no adapter,
        /// or whose adapter returns null, adds nothing. With no current project the result is an
        /// empty list.
        /// </summary>
        public static List<string> GetProjectScriptFiles()
        {
            if (ProjectInfo.Current == null) return new List<string>();

            // 1024 is only the starting capacity; the list grows past it as needed.
            var result = new List<string>(1024);
            var scriptResources = RetrieveResourceListByType<GMScript>();
            var objectResources = RetrieveResourceListByType<GMObject>();
            var timelineResources = RetrieveResourceListByType<GMTimeline>();
            var roomResources = RetrieveResourceListByType<GMRoom>();

            // Concat<ResourceBase> widens the first sequence so the other three, each of a
            // different element type, can be chained onto it.
            foreach (var res in scriptResources.Concat<ResourceBase>(objectResources).Concat(timelineResources).Concat(roomResources))
            {
                var list = res.adapter<ResourceAdapter>()?.GetAssociatedScriptFiles();
                if (list != null)
                    result.AddRange(list);
            }

            return result;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. A script ignores the sub-resource.
        /// Any GMEvent sub-resource, from an object or a timeline, uses the event's path. A room
        /// uses an instance's creation code when given one, otherwise its own. Unmatched
        /// combinations give null.
        /// </summary>
        public static string GetResourceCodePath(ResourceBase _resource, ResourceBase _subresource)
        {
            ResourceBase resId      = _resource;
            ResourceBase subResId   = _subresource;
            // Checked before the sub-resource, so a GMScript always gives its own script path
            // whatever _subresource holds.
            if (resId is GMScript _scriptRes)
            {
                return _scriptRes.GetFullScriptPath();
            }
            
            // Placed before the room checks, so it applies to any owner whose sub-resource is an
            // event.
            if (subResId is GMEvent _resEvent)
            {
                return _resEvent.GetFullCodePath();
            }

            if (resId is GMRoom _resRoom)
            {
                if (subResId is GMRInstance _resRoomInstance)
                {
                    return _resRoomInstance.GetFullCreationCodePath();
                }
                else
                {
                    return _resRoom.GetFullCreationCodePath();
                }
            }

            // For a room UI the caller must pass a GMRInstance as the sub-resource, because the
            // result of the 'as' cast is dereferenced directly.
            if (resId is GMRoomUI)
            {
                return (_subresource as GMRInstance).GetFullCreationCodePath();
            }

            // Only a GMExtensionFunction whose parent is a GMExtensionFile gives a path. It is
            // built with RalvoVel from the current project directory, the directory part of the
            // extension's hosted file path, and the file's filename. Any other sub-resource falls
            // through to null.
            if (resId is GMExtension _resExtension)
            {
                GMExtensionFile _resFile = (_subresource as GMExtensionFunction)?.parent as GMExtensionFile;
                if (_resFile != null)
                    return RalvoVel.Combine(RalvoVel.Combine(ProjectManager.CurrentProjectDir, RalvoVel.GetDirectoryName(_resExtension.GetHostedFilePath())),_resFile.filename);
            }

            return null;
        }

        /// <summary>
        /// A linear search across every extension, then every file, then every function. The name
        /// match uses ordinal, case-sensitive string equality. If the same name appears twice, the
        /// first in extension and file order is returned, and null if none matches.
        /// </summary>
        public static GMExtensionFunction FindExtensionFunction(string _name)
        {
	        IEnumerable<GMExtension> _allExtensions = RetrieveResourceListByType<GMExtension>();
            foreach (GMExtension ext in _allExtensions)
            {
                foreach (GMExtensionFile extFile in ext.files)
                {
                    GMExtensionFunction extFunction = extFile.functions.Find(_f => _f.name == _name);
                    if (extFunction != null)
                        return extFunction;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as FindExtensionFunction, but over each file's constants list.
        /// </summary>
        public static GMExtensionConstant FindExtensionConstant(string _name)
        {
	        IEnumerable<GMExtension> _allExtensions = RetrieveResourceListByType<GMExtension>();
            foreach (GMExtension ext in _allExtensions)
            {
                foreach (GMExtensionFile extFile in ext.files)
                {
                    GMExtensionConstant extConstant = extFile.constants.Find(_f => _f.name == _name);
                    if (extConstant != null)
                        return extConstant;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares property values for equality. Collections are compared by contents rather than
        /// by reference, and everything else falls back to Equals.
        /// </summary>
        public static bool CompareResourcePropertyValue(object _a, object _b)
        {
            // Reference equality also covers the case where both values are null.
            if (_a == _b)
                return true;

            // Exactly one of the two is null. From here on both are non-null, so the GetType calls
            // are safe.
            if ((_a == null) != (_b == null))
                return false;

            // Runtime types must match exactly, so a List<int> never equals an int[] with the same
            // items, and a boxed int never equals a boxed long.
            if (_a.GetType() != _b.GetType())
                return false;

            if (_a is ICollection)
            {
                ICollection list_a = (ICollection)_a;
                ICollection list_b = (ICollection)_b;

                // The count check runs first and is cheap; the element checks below only run for
                // collections of equal size.
                if (list_a.Count != list_b.Count)
                    return false;

                // Lists are compared position by position with Equals, so the same items in a
                // different order count as different.
                if (_a is IList)
                {
                    IList list_aa = (IList)_a;
                    IList list_bb = (IList)_b;
                    for (var i = 0; i < list_aa.Count; i++)
                    {
                        if (list_aa[i].Equals(list_bb[i]) == false)
                            return false;
                    }
                }
                else
                {
                    // For other collections, dynamic dispatch picks Enumerable.Except at runtime,
                    // and any element of a that is missing from b means not equal. Except works on
                    // distinct values, so with equal counts {1,1,2} and {1,2,2} compare as equal:
                    // multiplicity is not checked.
                    foreach (var i in Enumerable.Except((dynamic)list_a, (dynamic)list_b))
                    {
                        return false;
                    }
                }

                return true;
            }

            return _a.Equals(_b);
        }

        /// <summary>
        /// Turns text into a value of _type, trying each supported shape in order. It returns true
        /// with the value, or false with null after printing the exception. Failures of a primitive
        /// conversion are not reported; instead the text is retried as a Colour.
        /// </summary>
        public static bool TryParseString(string _stringVal, Type _type, out object _result)
        {
            try
            {
                if (_type == typeof(string))
                {
                    _result = _stringVal;
                    return true;
                }

                // Convert.ChangeType parses with the current culture, so for example "1,5" to
                // double depends on the user's locale settings.
                if (_type.IsPrimitive)
                {
                    _result = Convert.ChangeType(_stringVal, _type);
                    return true;
                }

                // Enum.Parse is case-sensitive here. It accepts member names, comma-separated
                // names and numeric text.
                if (_type.IsEnum)
                {
                    _result = Enum.Parse(_type, _stringVal);
                    return true;
                }

                // IsAssignableFrom is true for List<string> itself and also for anything it
                // implements or derives from, such as IList<string>, IEnumerable<string> or even
                // object. So an object-typed property gets a List<string>. The split does not
                // trim: "a, b" gives "a" and " b".
                if (_type.IsAssignableFrom(typeof(List<string>)))
                {
                    _result = new List<string>(_stringVal.Split(','));
                    return true;
                }

                // Only reached when the type cannot take a List<string>, because any interface
                // both list types share is caught by the test above.
                if (_type.IsAssignableFrom(typeof(ResourceList<string>)))
                {
                    _result = new ResourceList<string>(_stringVal.Split(','));
                    return true;
                }

                // Fallback for any other type: it must have a public constructor that accepts the
                // single string, otherwise the exception is caught below.
                _result = Activator.CreateInstance(_type, _stringVal);
                return true;
            }
            catch (Exception e)
            {
                // A failed primitive conversion is retried by reading the text as a Colour and
                // converting the text form of its Value. This lets colour notation fill numeric
                // properties. The Colour constructor runs outside the try, so an exception from it
                // leaves this method.
                if (_type.IsPrimitive)
                {
                    Colour cColour = new Colour(_stringVal);
                    return TryParseString(cColour.Value.ToString(), _type, out _result);
                }
                else
                    Console.WriteLine(e.ToString());
            }
            
            _result = null;
            return false;
        }

        /// <summary>
        /// Pairs are (caption, pattern). The first entry joins the image extensions from TelvoTia
        /// with the .swf and .json patterns so that all supported sprite sources show together.
        /// </summary>
        public static List<Tuple<string, string>> GetSpriteFileFilters()
        {
            List<Tuple<string, string>> filters = new List<Tuple<string, string>>();
            filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_AllSupported"), TelvoTia.GetExtensionFilter() + ";*.swf;*.json"));
            filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_ImageFiles"), TelvoTia.GetExtensionFilter()));
            filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "Spine"), "*.json"));
            filters.Add(new Tuple<string, string>(Language.GetString("Sprite_FileFilters_SwfFiles"), "*.swf"));
            return filters;
        }

        /// <summary>
        /// Wraps the single resource so it goes through the same filtering, grouping and
        /// recent-history handling as a batch.
        /// </summary>
        public static void OpenResourceEditor(ResourceBase _res, TabItem _workspaceTab = null, object _userdata = null)
        {
            OpenResourceEditors(new List<ResourceBase>() { _res }, _workspaceTab, _userdata);
        }

        /// <summary>
        /// Opens editors for many resources at once. Ghost resources and resources from prefab
        /// projects are dropped, resources are grouped by exact runtime type, and each group is
        /// sent to the first editor command found along its type's base chain.
        /// </summary>
        public static void OpenResourceEditors(IEnumerable<ResourceBase> _resList, TabItem _workspaceTab = null, object _userdata = null)
        {
            List<ResourceBase> resList = _resList.Where(x => !x.IsGhost() && !x.IsInPrefabProject()).ToList();
            // Nothing to open: no command runs and the recent list is not touched.
            if (!resList.Any())
            {
                return;
            }

            // Sort editors by type
            var resDictByType = new Dictionary<Type, List<ResourceBase>>();
            foreach (ResourceBase _res in resList)
            {
                Type _resType = _res.GetType();
                // Keys are exact runtime types, so subclasses form their own groups even when they
                // end up using a base type's editor.
                if (resDictByType.TryGetValue(_resType, out List<ResourceBase> _resTypeList))
                {
                    _resTypeList.Add(_res);
                }
                else
                {
                    resDictByType[_resType] = new List<ResourceBase> {_res};
                }
            }

            // Recover resources with known editors
            var allowedResList = new List<ResourceBase>();
            // Groups are visited in reverse of the dictionary's enumeration order, which decides
            // the order editor commands are issued.
            foreach (KeyValuePair<Type, List<ResourceBase>> _resDictPair in resDictByType.Reverse())
            {
                // Walks from the concrete type up through its base types, stopping before
                // ResourceBase. The first type with a non-blank defaultEditorCommand wins, so a
                // subclass with no entry of its own uses its parent's editor. A group with no
                // command anywhere in the chain is skipped silently.
                for (Type _resType = _resDictPair.Key; _resType != typeof(ResourceBase); _resType = _resType.BaseType)
                {
                    string _command = IDEAssetData.GetData(_resType.Name)?.defaultEditorCommand;
                    if (!string.IsNullOrWhiteSpace(_command))
                    {
                        List<ResourceBase> resTypeList = _resDictPair.Value;
                        // Reverses the group's list in place, so the command gets the resources in
                        // the opposite of their input order.
                        resTypeList.Reverse();
                        Command.execute(_command, resTypeList, null, _workspaceTab, _userdata);
                        
                        string _resNames = string.Join(",", resTypeList.Select(_res => _res.name));
                        Console.WriteLine("{0} [{1}]", _command, _resNames);
                        allowedResList.AddRange(resTypeList);
                        break;
                    }
                }
            }
            
            // Add opened resource to 'Recent' history
            if (allowedResList.Any())
            {
                // Only resources that were actually sent to an editor command are recorded as
                // recent.
                Command.execute("add_recent_resource_item", allowedResList);
            }
        }

        /// <summary>
        /// Maps a resource plus a script path to the resource that owns the code, and writes the
        /// matching sub-resource to _subResId. Event and creation-code matches compare the end of
        /// _script with each candidate's code path. Returns null only for a null resource. When
        /// nothing matches, the input resource comes back with a null sub-resource.
        /// </summary>
        public static ResourceBase GetResourceIdsFromScriptPath(ResourceBase _resource, string _script, out ResourceBase _subResId)
        {
            ResourceBase resId = _resource;
            _subResId = null;

            if (resId == null) return null;

            // A room instance is its own sub-resource, and its owner is returned as the resource
            // to open.
            if (resId is GMRInstance _resRoomInstance)
            {
                _subResId = _resRoomInstance;
                return _resRoomInstance.OwnerResource;
            }
            else if (resId is GMRoom _resRoom)
            {
                // If the path ends with the room's own creation-code filename, the room itself is
                // the target and the sub-resource stays null. Otherwise the path is treated as an
                // instance's creation code inside this room.
                string ccFilename = RalvoVel.GetFileName(_resRoom.GetCreationCodePath());
                if (!_script.EndsWith(ccFilename))
                {
                    //we need to make sure we are looking up the resource sub id based on the instance creation code since this is in the room
                    _subResId = _resRoom.FindInstanceFromCCFilename(_script);
                }
                return _resRoom;
            }
            else if (resId is GMObject _obj)
            {
                // Objects return on the first event whose code path is a suffix of _script. If
                // none matches, the loop falls through and the object is returned with no
                // sub-resource.
                foreach (GMEvent _evnt in _obj.eventList)
                {
                    string _eventFilename = _evnt.GetCodePath();
                    if (_script.EndsWith(_eventFilename))
                    {
                        _subResId = _evnt;
                        return _obj;
                    }
                }
            }
            else if (resId is GMTimeline _timeline)
            {
                foreach (GMMoment _evnt in _timeline.momentList)
                {
                    // A timeline's code lives on each moment's event, so the match and the
                    // sub-resource both use _evnt.evnt rather than the moment.
                    string _eventFilename = _evnt.evnt.GetCodePath();
                    if (_script.EndsWith(_eventFilename))
                    {
                        _subResId = _evnt.evnt;
                        return _timeline;
                    }
                }
            }

            return resId;
        }

        /// <summary>
        /// Opens the editor for the code behind a script path and positions it at a given line and
        /// column. It resolves the owner first, then passes a Result with the navigation data to
        /// the owner type's default editor command.
        /// </summary>
        public static void OpenResourceScript(ResourceBase _resId, string _script, int _line = -1, int _column = -1, GUIBase _chainParent = null, string _dndHash = null) 
        {
            // Get the proper owning ResourceId and subResource
	        ResourceBase _resource = GetResourceIdsFromScriptPath(_resId, _script, out ResourceBase _subResource);
	        // Only a null input resource gives a null owner. Any non-null resource continues, with
	        // or without a sub-resource.
	        if (_resource == null) 
	            return;

            Result _result = new Result()
            {
                subresource = _subResource,
                script = _script,
                lineNum = _line > 0 ? _line - 1 : _line,
                charNum = _column > 0 ? _column - 1 : _column,
                parentChain = _chainParent,
                DnDHash = _dndHash
            };

            // Unlike OpenResourceEditors, this looks up only the owner's exact type and does not
            // walk base types. A type without its own command opens nothing, and the resource is
            // not added to the recent list.
            string _command = IDEAssetData.GetData(_resource.GetType().Name)?.defaultEditorCommand;
            if (!string.IsNullOrEmpty(_command))
            {
                var _resList = new List<ResourceBase> { _resource };
                Command.execute(_command, _resList, _result);
            }
        }

        /// <summary>
        /// With the newer code editor every object goes to one command and the result is true even
        /// for an empty list. Otherwise each object with events gets a full-screen document window
        /// holding a tab per event. The result is true if at least one object had events.
        /// </summary>
        public static bool OpenObjectEvents(List<GMObject> _objects)
        {
            if (IDE.IsCodeEditor2Enabled)
            {
                Command.execute("open_script_editor", _objects);
                return true;
            }

            bool retVal = false;

            // Find the tabs with the most events already opened - these are our preferences
            var windows = DocumentWindow.GetFullScreenEditors();
            // Null objects and objects with no events are skipped and do not count toward the
            // return value.
            foreach (var obj in _objects)
            {
                if (obj == null)
                {
                    continue;
                }

                if (obj.eventList != null && obj.eventList.Any())
	            {
                    DocumentWindow bestWindow = null;
                    // Starts at -1 so that a window with zero tabs can still be chosen: its count
                    // of 0 beats -1.
                    int bestWindowEventCount = -1;
		            foreach (var window in windows)
		            {
			            var tabs = window.GetTabList<DocumentTabItem>();

			            // Counts this window's tabs that belong to the current object; the check
			            // below compares it with the window's total.
			            var count = tabs.Count(_tab => _tab.AssociatedResource == obj);
                        // A window qualifies only if every tab belongs to this object. For
                        // example, 3 of 3 qualifies, but 2 of 3 is rejected. Among qualifying
                        // windows the one with the most tabs wins. The comparison is strict, so on
                        // a tie the window found first is kept.
                        if (count == tabs.Count && count > bestWindowEventCount)
			            {
				            bestWindow = window;
				            bestWindowEventCount = count;
			            }
		            }

                    // Didn't find matching window, make a new one
                    if (bestWindow == null)
                    {
                        // No window holds only this object's tabs, so a fresh full-screen window
                        // is created for it.
                        bestWindow = DocumentWindow.CreateFullScreenWindow(null, -1, null);
                    }

                    // Check all events are open
                    var tabs2 = bestWindow.GetTabList<DocumentTabItem>();
                    // The window is focused before tabs are opened, so the tabs open in the window
                    // the user is looking at.
                    IDE.WindowManager.SetFocus(bestWindow);
		            foreach (var evnt in obj.eventList)
		            {
			            // Don't create a duplicate tab
			            var evntTab = tabs2.Find(_tab => _tab.SubResource == evnt);
			            // tabs2 was taken before any tab was opened in this loop, so it only
			            // guards against tabs that existed beforehand.
			            if (evntTab != null)
				            continue;
			            
			            var script = evnt.GetFullCodePath();

                        // Opens a tab for this event's code file in the chosen window.
                        bestWindow.OpenDocumentTab(obj, evnt, script, -1, false);
		            }

		            retVal = true;
	            }
            }

            return retVal;
        }

        /// <summary>
        /// Shows a resource picker popup at the mouse position. Any extra items come first, then
        /// the items from BuildResourceListView. Selecting an item passes its Tag, cast to
        /// ResourceBase, to _onSelected, so the 'none' item, whose Tag is null, reports null. A
        /// freshly created resource arrives through the 'add new' item's Tag.
        /// </summary>
        public static AssetExplorer ShowResourceAssetExplorer(ResourceListViewParams _params, Action<ResourceBase> _onSelected)
        {
            // With no caption key supplied, a default localisation key is used for the popup
            // caption.
            var assetExplorer = new AssetExplorer(_params.Owner, ((_params.LocalisationCaption == null) ? "AssetExplorer_SelectResource" : _params.LocalisationCaption), _params.LocalisationArgs, _params.ShowResourceContextMenu);

            // Add the extra items - if any

            if (_params.ExtraListItems != null)
            {
                foreach (ListViewItem _extraItem in _params.ExtraListItems)
                {
                    // Extra items are added before the resource list, so they appear above the
                    // 'none' and 'add new' entries.
                    assetExplorer.AddChildGadget(_extraItem, true);
                }
            }

            // Add the assets themselves
            IList<ListViewItem> _assetList = BuildResourceListView(_params, assetExplorer);
            foreach (ListViewItem _item in _assetList)
            {
                assetExplorer.AddChildGadget(_item, true);
            }

            // Set the on-selected callback
            assetExplorer.OnItemSelected.DoEveryTime((_item) => { _onSelected?.Invoke(_item.Tag as ResourceBase); });

            if (_params.FocusParent != null)
            {
                // The focus parent is only overridden when the caller supplies one.
                assetExplorer.FocusParent = _params.FocusParent;
            }
            
            assetExplorer.ActivateAtMouse();
            return assetExplorer;
        }
        
        /// <summary>
        /// Reads every serialiser metadata entry that is a ResourceMetaData and carries
        /// IDEAssetData, and keeps those marked primary. Sorting, when asked for, uses the
        /// localised display name, so the order follows the current UI language.
        /// </summary>
        public static List<IDEAssetData> GetPrimaryResourceTypes(bool _bSorted = false)
        {
            IEnumerable<IDEAssetData> result = SerialiseInfo.MetaData().Select(_meta => (_meta as ResourceMetaData)?.GetUserData<IDEAssetData>()).Where(_assetData => _assetData != null && _assetData.isPrimary);
            if (_bSorted)
            {
                // OrderBy is lazy; the sort runs when ToList below materialises the result.
                result = result.OrderBy(_md => Language.GetString(_md.localisedName));
            }

            return result.ToList();
        }

        /// <summary>
        /// Same metadata scan as GetPrimaryResourceTypes, but keeps types that have a creation
        /// hotkey name, primary or not.
        /// </summary>
        public static List<IDEAssetData> GetResourceTypesWithCreationHotkey()
        {
            return SerialiseInfo.MetaData()
                .Select(_meta => (_meta as ResourceMetaData)?.GetUserData<IDEAssetData>())
                .Where(_assetData => _assetData != null && _assetData.CreationHotkeyName != null)
                .ToList();
        }

        public static bool ValidateInstanceNameIsUniqueForRoom(string _name, GMRoom _room)
        {
            // An instance may not share a name with any project resource; FindResourceByName
            // decides how that match is made. With no project loaded this check is skipped.
            if (ProjectManager.Current?.FindResourceByName(_name) != null)
                return false;
            // Instance names in the room are compared ignoring case, so "Player" clashes with an
            // existing "player". A null room, or a room with a null creation-order list, skips
            // this check.
            if (_room?.instanceCreationOrder?.Find(_res => _name.Equals(_res.name, StringComparison.OrdinalIgnoreCase)) != null)
                return false;
            return true;
        }

        /// <summary>
        /// A name is unique if no other resource of the static type T uses it and it is not a
        /// built-in GML name. The lookup uses typeof(T), not the runtime type of _resource.
        /// </summary>
        public static bool ValidateResourceNameIsUnique<T>(string _name, T _resource) where T : ResourceBase
        {
            GMProject _project = ProjectManager.Current;
            if (_project != null)
            {
                ResourceBase _previousResource = _project.FindResourceByName(_name, typeof(T));
                // Finding the same resource that is being validated, for example when renaming to
                // the current name, does not count as a clash.
                if (_previousResource != null && _previousResource != _resource)
                    return false;
            }
            // Built-in names are rejected even when no project is loaded.
            if (ResourceValidation.IsBuiltInGMLName(_name))
                return false;
            return true;
        }

        /// <summary>
        /// Builds a short event label. EventNames.GetShortName returns a localisation key and can
        /// also set a prefix key and a suffix value.
        /// </summary>
        public static string GetLocalisedShortName(GMEvent _event)
        {
            string _prefix = null;
            string _suffix = null;
            string _ev = Language.GetString(EventNames.GetShortName(_event, out _prefix, out _suffix));

            // The localised text is used as a format string, with the suffix in its {0} slot.
            if (_suffix != null)
                _ev = string.Format(_ev, _suffix);

            // The prefix is localised and prepended only after formatting, so any braces in the
            // prefix text are never treated as format items.
            if (_prefix != null)
                _ev = Language.GetString(_prefix) + _ev;

            return _ev;
        }

        /// <summary>
        /// Asks whichever command handler answers "get_asset_target_container" to add containers to
        /// the list, and returns the first one, or null if none was added.
        /// </summary>
        public static IResourceContainer DefaultAssetContainer()
        {
            List<IResourceContainer> containers = new List<IResourceContainer>(1);
            Command.execute("get_asset_target_container", containers);
            return (containers.Count <= 0) ? null : containers[0];
        }

        /// <summary>
        /// Creates a resource of the given type, names it, adds it to the container, or to the
        /// project when no container is given, and optionally saves and selects it. It returns null
        /// if there is no project, the type has no factory, or the project refuses the add.
        /// </summary>
        public static ResourceBase CreateNewResource(Type _resourceType, string _name = null, IResourceContainer _container = null, bool _saveProjectNow = true, bool RenameOnCreate = false)
        {
            GMProject _project = ProjectManager.Current;
            if (_project == null)
                return null;
            IDEAssetData _assetData = IDEAssetData.GetData(_resourceType.Name);
            // The resource comes from the type's metadata factory. A missing metaData or factory
            // gives null, so nothing is added and the method returns null.
            ResourceBase _newResource = _assetData.metaData?.createResource();
            if (_newResource != null)
            {
                IResourceContainer _newResourceContainer = (_container ?? _project);
                // Folders get a name unique within their container. Without a supplied name they
                // use the localised default group name, and the flag tells MakeUniqueFolderName
                // that the default is in use.
                if (_newResource is GMFolder)
                {
                    string _newFolderName = _name;
                    bool bDefaultGroupName = false;
                    if (string.IsNullOrWhiteSpace(_newFolderName))
                    {
                        _newFolderName = Language.GetString("AssetBrowser_DefaultGroupName");
                        bDefaultGroupName = true;
                    }
                    _newResource.name = _newResourceContainer.MakeUniqueFolderName(_newFolderName, bDefaultGroupName);
                }
                else
                {
                    // An explicit name is used as given, with no uniqueness check here; callers
                    // use the Validate methods for that.
                    if (string.IsNullOrWhiteSpace(_name))
                    {
                        // No name provided - make one based on the type [name it back after it's been retrieved]
                        string _newResourceName = _name;
                        if (!string.IsNullOrEmpty(_assetData?.singularName))
                        {
                            // The English text is used whatever the UI language, with all spaces
                            // removed, so a singular name of "Tile Set" gives "TileSet".
                            _newResourceName = Language.GetExactString("English", _assetData.singularName).Replace(" ", string.Empty);
                        }
                        else
                        {
                            _newResourceName = _resourceType.Name;
                        }

                        // A "feather_apply_asset_naming_rule" handler may return a replacement
                        // base name. An empty or non-string result keeps the name built above.
                        string featherNewResourceName = Command.execute("feather_apply_asset_naming_rule", _newResource, _newResourceName) as string;
                        if (!string.IsNullOrEmpty(featherNewResourceName))
                        {
                            _newResourceName = featherNewResourceName;
                        }
                        // Uniqueness is checked against the project for the new resource's runtime
                        // type.
                        _newResource.name = _project.MakeUniqueResourceName(_newResourceName, _newResource.GetType());
                    }
                    else
                    {
                        _newResource.name = _name;
                    }
                }
                
                // The save request and the selection for renaming only happen when the project
                // accepts the resource.
                if (_project.AddResourceToProject(_newResource, _newResourceContainer))
                {
                    if (_saveProjectNow)
                        FileIO.RequestProjectSave();
                    // Selects the new asset in the asset browser for renaming.
                    if (RenameOnCreate)
                        Command.execute("select_resource_node", _newResource, true);
                    return _newResource;
                }
            }
            return null;
        }

        /// <summary>
        /// Asks for confirmation before deleting a resource, naming the assets that still reference
        /// it. The resource is removed and _onDelete is called only if the user picks OK. Returns
        /// the dialog, or null for a null resource.
        /// </summary>
        public static ConfirmDialog DeleteResource(ResourceBase _res, Action _onDelete = null)
        {
            if (_res == null)
                return null;
            var _resDependents = new List<string>();
            // Only non-null references in the Active state are listed as dependents.
            foreach (ResourceBase _depRes in _res.references.Where(r => r != null && r.State == ResourceState.Active))
            {
                ResourceBase _resDepParent = _depRes;
                // Climbs from a referencing resource to its outermost owner that still sits
                // directly under a project or folder, or has no parent. A sub-resource nested
                // inside an asset is therefore reported under that asset's name.
                while (_resDepParent?.parent?.GetType() != null && _resDepParent?.parent?.GetType() != typeof(GMProject) && _resDepParent?.parent?.GetType() != typeof(GMFolder))
                {
                    _resDepParent = _resDepParent.parent;
                }

                // Names are listed once each and only for active owners; unnamed owners are left
                // out.
                if (_resDepParent.State == ResourceState.Active && !string.IsNullOrEmpty(_resDepParent.name) && !_resDependents.Contains(_resDepParent.name))
                {
                    _resDependents.Add(_resDepParent.name);
                }
            }
            string _message;
            string[] _messageArgs;
            // The message key depends on whether dependents were found. With dependents, the
            // message receives both the resource name and the comma-separated dependent names.
            if (_resDependents.Any())
            {
                _message = "AssetBrowser_ResourceDelete_ConfirmWithDependents";
                _messageArgs = new string[2] { _res.name, string.Join(", ", _resDependents) };
            }
            else
            {
                // A one-item list, so the joined text is just the resource's own name.
                var _deleteResourceList = new List<string>() { _res.name };
                _message = "AssetBrowser_ResourceDelete_Confirm";
                _messageArgs = new string[1] { string.Join(", ", _deleteResourceList) };
            }

            return ConfirmDialog.ShowDialog("OKCancelDialog", (_result) =>
            {
                if (_result == ConfirmDialog.eResult.OK)
                {
                    _res.RemoveResourceFromProject();
                    _onDelete?.Invoke();
                }
            }, _message, null, null, false, -1, _messageArgs);
        }

        /// <summary>
        /// Sets the drag-and-drop flag on the code unit that the resource/sub-resource pair
        /// identifies. Object and timeline events are set through the sub-resource, a script
        /// directly, and a room either itself or through one of its instances. Any other
        /// combination leaves everything unchanged.
        /// </summary>
        public static void SetDnD(ResourceBase _resourceId, ResourceBase _subResourceId, bool _dnd)
        {
	        if (_resourceId == null) return;

	        if (_resourceId is GMObject)
	        {
		        if (_subResourceId is GMEvent _res)
		        {
			        _res.isDnD = _dnd;
			        return;
		        }
	        }
            else if (_resourceId is GMScript _script)
	        {
                _script.isDnD = _dnd;
                return;
            }
            else if (_resourceId is GMTimeline)
	        {
		        if (_subResourceId is GMEvent _res)
		        {
                    _res.isDnD = _dnd;
			        return;
		        }
	        }
	        else if(_resourceId is GMRoom _room)
	        {
				// A room with no sub-resource means the room's own creation code.
				if (_subResourceId == null)
                {
                    _room.isDnd = _dnd;
			        return;
                }
                else if(_subResourceId is GMRInstance _roomInstance)
                {
                    _roomInstance.isDnd = _dnd;
                    // Turning drag-and-drop on for an instance also marks it as having creation
                    // code. Turning it off leaves hasCreationCode as it was.
                    if (_dnd == true)
                    {
                        _roomInstance.hasCreationCode = true;
                    }
                    return;
                }
	        }


            return;
		}

        public static IList<ListViewItem> BuildResourceListView(ResourceListViewParams _params, AssetExplorer assetExplorer)
        {
            // Items are ordered: 'none', then 'add new', then the filtered resource tree. Requires
            // a loaded project, since ProjectManager.Current and ProjectInfo.Current are used
            // directly. The set of matches is built over the unsorted resources plus transitively
            // needed prefabs, and the same sequence is then sorted A to Z with folders first and
            // turned into items.
            List<ListViewItem> items = new List<ListViewItem>();

            // Add the 'none' and 'add-new' options (if requested)
            if (_params.AddNone)
            {
                ListViewItem noneItem = new ListViewItem("ListViewExplorer/none_icon.png", "ListViewExplorer_None", null);
                items.Add(noneItem);
            }

            if (_params.AddNew)
            {
                // Selecting this item creates a resource, stores it as the item's Tag so the
                // picker's selection callback can report it, and closes the popup.
                ListViewItem newItem = new ListViewItem("ListViewExplorer/add_new_icon.png", "ListViewExplorer_NewResource", null);
                newItem.OnSelected.DoEveryTime(() =>
                {
                    InvokeCreateNewAsset(_params, assetExplorer, (newRes) =>
                    {
                        newItem.Tag = newRes;
                        assetExplorer.DeactivatePopup();
                    });
                });
                // Not counted as a resource when the item count is shown.
                newItem.IncludeInItemCount = false;
                items.Add(newItem);
            }

            // Create the resource filter
            var filter = new ResourceFilter(_params);

            // Get the resources and assemble the list items
            IEnumerable<ResourceBase> _resList = ProjectManager.Current.GetResources(ContainerSorting.None, false).Concat(ProjectInfo.Current.PrefabsTransitivelyNeeded());

            // Filtering operates on a back-up parallel data structure
            HashSet<ResourceBase> resMap = ResourcesHelper.BuildFilteredResourceSet(_resList, filter.FilterFunc);

            // Sort
            IEnumerable<ResourceBase> _sortedResources = ContainerSorting.AtoZFoldersFirst(_resList);

            // Build the representative gadgets
            items.AddRange(BuildListItems(_sortedResources, resMap));
   
            // The list holds only top-level items; nested resources are children of their group
            // items.
            return items;
        }

        /// <summary>
        /// With exactly one allowed type the resource is created at once. With several, a context
        /// menu at focusParent offers each primary type that has a factory. With none, nothing
        /// happens. onCreation is called even when creation failed and returned null.
        /// </summary>
        public static void InvokeCreateNewAsset(ResourceListViewParams _params, GUIBase focusParent, Action<ResourceBase> onCreation)
        {
            if (_params.Types.Length == 1)
            {
                ResourceBase _res = CreateSingleNewResource(_params.Types[0], _params);
                onCreation?.Invoke(_res);
            }
            else if (_params.Types.Length > 0)
            {
                ContextMenu menu = new ContextMenu();
                foreach (Type type in _params.Types)
                {
                    var assetData = IDEAssetData.GetData(type.Name);
                    // Non-primary types, and types with no asset data, are left out of the menu.
                    if (assetData?.isPrimary != true)
                    {
                        continue;
                    }

                    if (assetData.metaData?.createResource != null)
                    {
                        menu.AddEntry(Language.GetString(assetData.singularName), assetData.fontIcon, null,
                            () =>
                            {
                                ResourceBase _res = CreateSingleNewResource(type, _params);
                                onCreation?.Invoke(_res);
                            }
                        );
                    }
                }
                // The menu may end up empty if none of the types qualified.
                menu.ActivateMenuAtGadgetPos(focusParent, true);
            }
        }
        
        static ResourceBase CreateSingleNewResource(Type type, ResourceListViewParams _params)
        {
            // An explicit target container wins. Otherwise the command-provided default is used,
            // and if that is null as well CreateNewResource falls back to the project.
            IResourceContainer newResourceContainerAsset = _params.AddNewContainer ?? DefaultAssetContainer();
            ResourceBase _res = CreateNewResource(type, _params.AddNewName, newResourceContainerAsset);
            // The caller's callback runs only for a resource that was actually created.
            if (_params.AddNewResourceCallback != null && _res != null)
            {
                _params.AddNewResourceCallback(_res);
            }
            return _res;
        }

        /// <summary>
        /// Turns picker parameters into a single predicate. The predicate reads _params each time
        /// it runs, so later changes to the parameters affect it.
        /// </summary>
        public class ResourceFilter
        {
            public ResourceFilterDelegate FilterFunc { get; private set; }

            public ResourceFilter(ResourceListViewParams _params)
            {
                FilterFunc = (_res) =>
                {
                    // A non-empty type list must contain the exact runtime type; a subclass of a
                    // listed type is rejected.
                    if (_params.Types?.Any() == true)
                    {
                        if (!_params.Types.Contains(_res.GetType()))
                        {
                            return false;
                        }
                    }

                    if (_params.IgnoreList != null && _params.IgnoreList.Contains(_res))
                        return false;

                    // A caller-supplied predicate can only narrow the result further.
                    if (_params.FilterFunction != null && !_params.FilterFunction(_res))
                        return false;

                    // Only an empty, non-null type list triggers this. With Types null, ?.Any()
                    // yields null, which is not equal to false, so non-primary resources stay in.
                    if ((_params.Types?.Any() == false) &&
                        (_params.FilterFunction == null) &&
                        (_res.IsPrimary == false))
                    {
                        // with an empty type list and no filter function, the non-primary members are excluded
                        return false;
                    }

                    return true;
                };
            }
        }

	    /// <summary>
	    /// Gives the set of resources to show: every resource that matches, plus every container
	    /// with a matching resource somewhere below it.
	    /// </summary>
	    public static HashSet<ResourceBase> BuildFilteredResourceSet(IEnumerable<ResourceBase> _resources, ResourceFilterDelegate _resFilter)
        {
            var resultList = new HashSet<ResourceBase>();
            foreach (ResourceBase _res in _resources)
            {
                BuildFilterList(_res, _resFilter, resultList);
            }
            return resultList;
        }

        static bool BuildFilterList(ResourceBase _res, ResourceFilterDelegate _resFilter, HashSet<ResourceBase> _map)
        {
            bool _thisMatches = false;

            // A container can also match in its own right, for example when the filter passes it
            // directly.
            if (_resFilter(_res))
                _thisMatches = true;

            if (_res is IResourceContainer _container)
            {
                if (_container.ContainsChildren())
                {
                    // Check all my children
                    foreach (ResourceBase _child in _container.GetResources(ContainerSorting.None, false))
                    {
                        // Each child is always visited, because the compound |= evaluates its
                        // right side even after a match. This is how matching descendants deeper
                        // down still get into the set.
                        _thisMatches |= BuildFilterList(_child, _resFilter, _map);
                    }
                }
            }

            // A folder holding one matching sprite ends up in the set together with that sprite,
            // so the tree can show a path down to it.
            if (_thisMatches)
            {
                _map.Add(_res);
            }

            return _thisMatches;
        }

        /// <summary>
        /// Gives a resource's icon. A per-resource adapter, used for prefabs, wins over the type's
        /// icon, and a type's font icon is preferred over its image path. Null for a null resource
        /// or an unknown type.
        /// </summary>
        public static string GetResourceIcon(ResourceBase res)
        {
            if (res == null)
            {
                return null;
            }

            // Prefab icons are per-resource
            IDEResourceAdapter resourceAdapter = res.adapter<IDEResourceAdapter>();
            if (resourceAdapter != null)
            {
                return resourceAdapter.iconPath;
            }

            var assetData = IDEAssetData.GetData(res.GetType().Name);
            if (assetData != null)
            {
                return assetData.fontIcon ?? assetData.iconPath;
            }

            return null;
        }

        static IList<ListViewItem> BuildListItems(IEnumerable<ResourceBase> _resList, HashSet<ResourceBase> resSet)
        {
            IList<ListViewItem> itemList = new List<ListViewItem>();

            foreach (ResourceBase _res in _resList)
            {
                // This was filtered out
                if (resSet.Contains(_res) == false)
                {
                    // Resources outside the filtered set, including whole folders with no matches,
                    // are skipped.
                    continue;
                }

                var resContainer = _res as IResourceContainer;
                if (resContainer != null && resContainer.ContainsChildren())
                {
                    // Sub-folder
                    IList<ListViewItem> childList = BuildListItems(resContainer.GetResources(ContainerSorting.AtoZFoldersFirst, false), resSet);
                    var folderIcon = "ListViewExplorer/folder_icon.png";

                    var groupLabel = _res.name;
                    // Prefab project groups use a .png beside their .yyp file when one exists, and
                    // show the prefab's display name instead of the resource name.
                    if (_res is GMProject project && project.IsPrefabProject() == true)
                    {
                        PrefabMetadata meta = project.mPrefabMetadata;
                        string prefabIconPath = FileIO.ChangeExtension(project.pathToYYP, ".png");
                        if (FileIO.CheckFileExists(prefabIconPath))
                            folderIcon = prefabIconPath;
                        groupLabel = meta.DisplayName;
                    }
                    ListViewItem item = new ListViewItem(folderIcon, null, groupLabel);
                    item.Tag = _res;
                    item.IsGroup = true;
                    foreach (ListViewItem child in childList)
                    {
                        item.AddChildGadget(child);
                    }

                    // A group whose children were all filtered out is dropped. A container with no
                    // children at all takes the single-resource branch instead.
                    if (childList.Count > 0)
                    {
                        itemList.Add(item);
                    }
                }
                else
                {
                    // Single resource
                    ListViewItem item = new ListViewItem(_res, null, _res.name);
                    item.Tag = _res;
                    itemList.Add(item);
                }
            }

            return itemList;
        }

        /// <summary>
        /// Lets the user pick one .yy file and passes it to ImportFromYY with the default target. A
        /// null container is replaced by the current project. Dialog errors are only logged.
        /// </summary>
        public static void OpenBrowserToImportFromYY(IResourceContainer _container)
        {
            if (_container == null)
            {
                _container = ProjectInfo.Current;
            }
            
            IOpenFileDialog dialog = FileSystem.OpenFileDialog();
            dialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_ResourceFile"), "*.yy"));
            dialog.MultiSelect = false;
            dialog.InitialDirectory = null;

            dialog.ShowDialog((_filename,
                    _userdata) => { ImportFromYY(new List<string> {(string) _filename}); },
                (_result, _message, _userData) =>
                {
                    Log.WriteLine(eLog.Default,
                        "OpenBrowserToImportFromYY: ShowDialog Error: " + _message);
                } );
        }

        public static void ImportFromYY(List<string> _files, IResourceContainer _target = null)
        {
            IDE.BlockInput();
            IDE.WindowManager.UpdateProgressBar("Import", 0.1f);

            // Read on the calling thread before the background task starts; it decides whether
            // imported resources are opened in editors afterwards.
            bool bOpenResource = PreferencesManager.Get<bool>("cloud.General Settings.AlwaysOpenDroppedResources");
#pragma warning disable 4014
            // The import runs on a thread-pool task and is not awaited. UI work inside it is
            // queued to the window manager's post-layout or post-input hooks, and input stays
            // blocked until one of those callbacks unblocks it.
            Task.Run(() =>
#pragma warning restore 4014
            {
                // Get a list of .yyp files we want to load, and all the resources within each one
                Dictionary<string, List<string>> projects = new Dictionary<string, List<string>>();
                var oldVersion = false;

                foreach (string file in _files)
                {
                    // Files whose extension is not exactly ".yy" are skipped silently; the
                    // comparison is ordinal.
                    if (".yy" != RalvoVel.GetExtension(file))
                        continue;

                    string bestProject = RalvoVel.GetDirectoryName(file);
                    string root = RalvoVel.GetPathRoot(file);
                    DirectoryInfo di = new DirectoryInfo(bestProject);
                    // Moves up from the file's directory one level at a time until a directory
                    // holding a .yyp file is found or the path root is reached.
                    while (!di.GetFiles("*.yyp").Any() && bestProject != root)
                    {
                        bestProject = RalvoVel.GetDirectoryName(bestProject);
                        di = new DirectoryInfo(bestProject);
                    }

                    // Reaching the root aborts the whole import, including files that would have
                    // succeeded. The return only leaves the task lambda, after a warning and
                    // cleanup have been queued to the UI thread.
                    if (root == bestProject)
                    {
                        // Can't find a parent project, so ignore this resource
                        WindowManager.OnPostLayout.DoOnce(() => 
                        {
                            MessageDialog.ShowWarning("ImportFromYY_Title", "ImportFromYY_NoProjectFound", new string[] { file });

                            IDE.UnblockInput();
                            IDE.WindowManager.CompleteProgressBar("Import");
                        });
                        return;
                    }

                    // Make sure we're only selecting one project file
                    bestProject = di.GetFiles("*.yyp").First().FullName;
                    List<string> resources;
                    // Files from the same project share one list of names, so each project is
                    // loaded only once.
                    if (!projects.TryGetValue(bestProject, out resources))
                    {
                        resources = new List<string>();
                    }

                    // Read the .yy file to get the resource name
                    FileSystem.ReadText(file, (_res, _ud) =>
                    {
                        // The read is awaited with wait(), so the name is in the list before it is
                        // stored below. A file with no "%Name" key is treated as the old format,
                        // and so is a file that fails to parse or lacks "name", since the indexer
                        // then throws.
                        try
                        {
                            Dictionary<string, object> yy =
                                JsonConvert.DeserializeObject<Dictionary<string, object>>((string) _res);
                            resources.Add(yy["name"] as string);
                            if (!yy.ContainsKey("%Name"))
                                oldVersion = true;
                        }
                        catch (Exception e)
                        {
                            Log.WriteLine(eLog.Default,
                                "Parse error loading " + file + " - " + e.Message);
                            oldVersion = true;
                        }
                    }).wait();

                    // Reassigning is harmless for an existing entry, since it is the same list
                    // instance.
                    projects[bestProject] = resources;
                }

                // Reached when every file was skipped for its extension.
                if (!projects.Any())
                {
                    WindowManager.OnPostLayout.DoOnce(() => 
                    {
                        MessageDialog.ShowWarning("ImportFromYY_Title", "ImportFromYY_NothingToImport");

                        // Cancel the process bar
                        IDE.WindowManager.CompleteProgressBar("Import");
                        IDE.UnblockInput();
                    });
                    return;
                }

                // Are the resources in an old File Format
                if (oldVersion)
                {
                    // In the old-format case only the first project is offered for conversion; any
                    // others in this import are ignored.
                    string projectYYP = projects.First().Key;
                    // Bring up a last chance dialog box saying that we can convert the project if needs be, and bring up messages that it's finished on a job done
                    MacroExpansion.Expand("${project_full_filename}");
                    var resourceNames = projects.First().Value;
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        ConfirmDialog.ShowDialog("YesNoDialog",
	                        (_result) =>
	                        {
		                        if (_result == ConfirmDialog.eResult.Yes)
		                        {
			                        // Conversion output goes in a "<project>.yyp.converted"
			                        // directory next to the project, which the save dialog opens
			                        // in.
			                        FileSystem.CreateDirectory(projectYYP + ".converted").wait();

			                        ISaveFileDialog saveFile = FileSystem.SaveFileDialog();
			                        saveFile.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_YYP"),
				                        "*.yyp"));
			                        saveFile.FileName = RalvoVel.GetFileName(projectYYP);
			                        saveFile.InitialDirectory = projectYYP + ".converted";
			                        saveFile.ShowDialog((_saveResult, _userData) =>
			                        {
				                        string path = _saveResult as string;
				                        ProjectTool.Convert(projectYYP, path, (_success) =>
				                        {
					                        // The converted project is loaded only if the target
					                        // file exists and conversion reported success; every
					                        // other outcome shows the same warning.
					                        if (FileIO.CheckFileExists(path))
					                        {
						                        if (_success)
						                        {
							                        SerialiserSettings _settings = new SerialiserSettings(true, true);
							                        ProjectManager.LoadProject(path,
								                        _settings, false,
								                        (projectLoadResult) => {
									                        if (projectLoadResult is
                                                                ProjectManager.ProjectLoadSuccess loadSuccess)
									                        {
										                        // The converted project is loaded read-only, its
										                        // named resources and their non-group dependents are
										                        // copied into the current project, and it is then
										                        // closed and deleted.
										                        loadSuccess.Project.isReadOnly = true;

										                        var resList = new List<ResourceBase>();
										                        foreach (var resourceName in resourceNames)
										                        {
											                        var _res = loadSuccess.Project.FindResourceByName(
												                        resourceName);
											                        if (_res == null || resList.Contains(_res))
												                        continue;

											                        resList.Add(_res);

											                        var _dependents =
												                        _res.GetDependentResources().ToList();
											                        foreach (var _dependent in _dependents)
											                        {
												                        if (!resList.Contains(_dependent) &&
												                            !(_dependent is GMBaseGroup))
												                        {
													                        resList.Add(_dependent);
												                        }
											                        }
										                        }

                                                                if (resList.Any())
                                                                {
                                                                    // Copy dependent resources
                                                                    ProjectInfo.Current.ImportResources(resList,
                                                                        loadSuccess.Project,
                                                                        _target);
                                                                }
										                        ProjectInfo.CloseProject(loadSuccess.Project);
										                        loadSuccess.Project.Delete();
									                        }
									                        else
									                        {
										                        MessageDialog.ShowWarning(
											                        "Convert_Failed_Title",
											                        "Convert_Failed_Message");
									                        }
								                        }, false);

							                        return;
						                        }
					                        }

					                        MessageDialog.ShowWarning("Convert_Failed_Title",
						                        "Convert_Failed_Message");
				                        });
			                        });
		                        }
	                        },
                            "ImportFromYY_OldFormat", "ImportFromYY_Title", null, true, -1, new[] {projectYYP});

                        // Cancel the process bar
                        IDE.WindowManager.CompleteProgressBar("Import");
                        // Progress and input are released as soon as the dialog is queued, without
                        // waiting for the user's choice or the conversion.
                        IDE.UnblockInput();
                    });
                    return;
                }

                // The flag is cleared before the first load. Each later project waits in the loop
                // below until the previous load, or its conflict prompt, has finished.
                isWaiting = false;
                // Do this synchronously - and with a wait to stop two concurrent loads / dialogs of death
                foreach (var project in projects)
                {
                    // The loop polls isWaiting every 100 ms on this background thread. The flag is
                    // set and cleared by LoadProject and its UI callbacks.
                    string projectYYP = project.Key;
                    var resourceNames = project.Value;
                    while (isWaiting)
                    {
                        Thread.Sleep(100); //10 Checks a second is enough, right?
                    }
                    
                    // LoadProject sets isWaiting before returning whenever work is still pending,
                    // so the next pass of this loop blocks until that work ends.
                    LoadProject(_target, bOpenResource, projectYYP, resourceNames);

                }

                // Waits for the last project's import to finish before releasing input and the
                // progress bar.
                while (isWaiting)
                {
                    Thread.Sleep(100); //10 Checks a second is enough, right?
                }

                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    IDE.WindowManager.CompleteProgressBar("Import");
                    IDE.UnblockInput();
                });
            });
        }

        /// <summary>
        /// True while a project import or a source-control prompt is in progress. The import task
        /// polls it to run the loads one after another.
        /// </summary>
        private static bool isWaiting;

        /// <summary>
        /// Loads a project for import, but first checks its directory for source-control conflicts.
        /// If there are conflicts, the user is asked whether to load anyway.
        /// </summary>
        private static void LoadProject(IResourceContainer _target, bool bOpenResource, string projectYYP, List<string> resourceNames)
        {
            if (!SourceControl.HasConflicts(Path.GetDirectoryName(projectYYP)))
            {
                LoadProjectWithWaitingFlagManagement(_target, bOpenResource, projectYYP, resourceNames);
            }
            else
            {
                // Set before the prompt is queued, so the import loop waits for the user's answer.
                isWaiting = true;
                // Input is unblocked so the user can answer the dialog, then blocked again
                // whichever button is chosen.
                IDE.UnblockInput();
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    IDE.WindowManager.CompleteProgressBar("Import");
                    ConfirmDialog.ShowDialog("YesNoDialog",
                        (_res)=>
                        {
                            if (_res == ConfirmDialog.eResult.Yes)
                            {
                                IDE.BlockInput();
                                IDE.WindowManager.UpdateProgressBar("Import", 0.1f);
                                LoadProjectWithWaitingFlagManagement(_target, bOpenResource, projectYYP, resourceNames);
                            }
                            else
                            {
                                IDE.BlockInput();
                                // Declining skips this project: the flag is cleared and the import
                                // loop moves on.
                                isWaiting = false;
                            }
                        }, "SourceControlConflictsDetectedOnLoad", "Dialog_Confirm", null, true);
                });
            }
        }

        /// <summary>
        /// Loads one project read-only, copies the named resources and their dependents, then
        /// closes and deletes the loaded copy. isWaiting stays true from the start until the copy
        /// is done or the load fails.
        /// </summary>
        private static void LoadProjectWithWaitingFlagManagement(IResourceContainer _target, bool bOpenResource, string projectYYP, List<string> resourceNames)
        {
            // ImportLoad is true only while this load is running and is cleared in both the
            // success and failure branches.
            ProjectInfo.ImportLoad = true;
            isWaiting = true;
            SerialiserSettings _settings = new SerialiserSettings(true, true);
            ProjectManager.LoadProject(projectYYP, _settings, false,
                (projectLoadResult) => {
                    // ReSharper disable once ConvertIfStatementToSwitchStatement 
                    if (projectLoadResult is ProjectManager.ProjectLoadSuccess loadSuccess)
                    {
                        loadSuccess.Project.isReadOnly = true;
                        ProjectInfo.ImportLoad = false;
                        // Co-ordinate
                        var resList = new List<ResourceBase>();
                        foreach (var resourceName in resourceNames)
                        {
                            var _res = loadSuccess.Project.FindResourceByName(resourceName);
                            if (_res == null || resList.Contains(_res))
                                continue;

                            resList.Add(_res);
                            // Each named resource brings along its dependents, except group
                            // resources. Contains checks keep each resource in the list once.
                            var _dependents = _res.GetDependentResources().ToList();
                            foreach (var _dependent in _dependents)
                            {
                                if (!resList.Contains(_dependent) && !(_dependent is GMBaseGroup))
                                {
                                    resList.Add(_dependent);
                                }
                            }
                        }

                        // The copy, the cleanup and clearing the flag are deferred to the
                        // post-input hook, so the import loop keeps waiting until they have run.
                        WindowManager.OnPostInput.DoOnce(()=>
                        {
                            if (resList.Any())
                            {
                                // Copy dependent resources
                                ProjectInfo.Current.ImportResources(resList, loadSuccess.Project, _target);
                            }

                            ProjectInfo.CloseProject(loadSuccess.Project);
                            loadSuccess.Project.Delete();

                            isWaiting = false;
                            // Editors open only after the copy, on the resources from the loaded
                            // project.
                            if (bOpenResource)
                            {
                                OpenResourceEditors(resList);
                            }
                        });
                    }
                    else if (projectLoadResult is ProjectManager.ProjectLoadFailed)
                    {
                        // On failure only a console line is written here; the error dialog comes
                        // from the check below.
                        Console.WriteLine("ImportFromYY - project load failed");
                        ProjectInfo.ImportLoad = false;
                        isWaiting = false;
                    }
                }, false);
            
            // A success keeps the flag set until its deferred step runs, and a pending load keeps
            // it set too. So the flag can only be false here if a failure was reported before
            // LoadProject returned, and only then is the error dialog shown.
            if (!isWaiting)
            {
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    ConfirmDialog.ShowDialog("ErrorDialog", null, "Error_ProjectLoadFailure",
                        "Dialog_Error", null, true,
                        -1, new[] {MacroExpansion.Expand(projectYYP)});
                });
            }
        }
    }
}
