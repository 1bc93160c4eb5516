/*
 * Imports a project or a set of extension resources from XML description files into the IDE.
 * LoadGMX (through ReadGMX) and ImportExtensionResources both fill per-type resource lists.
 * AddExtensionResource turns each "type\...\name" path into a resource object. The imports then
 * count the resources that have a file, and LoadAllResourceFiles reads those files asynchronously.
 * Results pass through ProcessResourceFileLoaded or ReadConfigs into ResourceFileLoaded, which
 * counts successes and failures and calls LoadComplete once the total is reached. From the start
 * of loading until LoadComplete, m_patchData listens to ResourceManager.OnAdd so that
 * PatchReferences can run at the end.
 */
using Core.CoreOS.FileAPI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Plugins;
using SolbeTec.TextEditor;
using SolbeTec.MVCFormat;
using SolbeTec.MVC;

namespace SolbeTec.GMX
{
    public partial class GMXFile
    {
        /// <summary>
        /// Loads one extension description file into a new GMExtension whose tree path is
        /// "extensions", and resets the static name lists. Reading is asynchronous. On success,
        /// _callback gets the parse result, the controller added while parsing (null if none was
        /// added) and the extension's GMLReparsed flag. If the file can't be read, it gets (false,
        /// null, false).
        /// </summary>
        public static void LoadExtensionGMX(GMXFile gmxFile, string _extgmxFile, string _extensionName, ImportResultCallback _callback)
        {
            GMExtension ext = new GMExtension();
            ext.ResourceTreePath = "extensions";
            ext.Name = _extensionName;
            gmxFile.m_GMXPath = RalvoVel.GetDirectoryName(_extgmxFile);
            ObjectNames = new List<string>();
            ScriptNames = new List<string>();
            ext.ResourceFileName = RalvoVel.GetFileNameWithoutExtension(RalvoVel.GetFileNameWithoutExtension(_extgmxFile));

            FileSystem.ReadText(
                _extgmxFile,
                (object _result, object _userData) =>
                {
                    GMExtension_Controller extensionResource = null;

                    NewResourceDelegate onAdd = null;
                    // The handler unsubscribes itself on its first call, so only the first
                    // controller that ResourceManager adds after this point is kept.
                    onAdd = (ControllerBase _controller) =>
                    {
                        ResourceManager.OnAdd -= onAdd;
                        extensionResource = _controller as GMExtension_Controller;
                    };
                    // Subscribed before ReadFromFile, so a controller added during parsing is
                    // captured and passed to the callback.
                    ResourceManager.OnAdd += onAdd;

                    var parseSuccess = ext.ReadFromFile((string)_result, null, gmxFile);

                    _callback(parseSuccess, extensionResource, ext.GMLReparsed);
                },
                (FileError _result, string __message, object _userData) =>
                {
                    _callback(false, null, false);
                }
            );
        }

        /// <summary>
        /// The lists are indexed by the integer value of the resource type.
        /// </summary>
        private IList<GMXResource> GetResourceList(eResourceType _type)
        {
            return m_ResourceLists[(int)_type];
        }

        /// <summary>
        /// Maps an object name to its reference value: "self" gives -1 and "other" gives -2.
        /// "&lt;undefined&gt;", an empty name and an unknown object all give -100. A found object
        /// returns its position in the object list, which is 0 or more.
        /// </summary>
        public int FindObject(string _name)
        {
            int retval = -1;

            switch (_name)
            {
                case "self":
                    retval = -1;
                    break;

                case "other":
                    retval = -2;
                    break;

                case "<undefined>":
                    retval = -100;
                    break;

                default:
                    retval = FindResourceIndex(_name, eResourceType.eObject);
                    if (retval < 0)
                    {
                        retval = -100;
                    }
                    break;
            }

            return retval;
        }

        public int FindResourceIndex(String _name, eResourceType _type)
        {
            // Empty and "<undefined>" names return -1 without building the map or logging.
            if (_name.Length == 0 || _name.Equals("<undefined>"))
            {
                return -1;
            }

            // The name-to-index map for a type is built from that type's list on the first lookup
            // and reused afterwards, so names added to the list later are not in it. With
            // duplicate names the later position wins: two "spr_a" at 3 and 7 map to 7.
            Dictionary<String, int> nameToIndex = m_ResourceIndexMaps[(int)_type];
            if (nameToIndex == null)
            {
                IList<GMXResource> list = GetResourceList(_type);
                nameToIndex = new Dictionary<String, int>(list.Count);
                m_ResourceIndexMaps[(int)_type] = nameToIndex;
                for (int i = 0; i < list.Count; i++)
                {
                    nameToIndex[list[i].Name] = i;
                }
            }

            int result = -1;
            // A miss returns -1 and logs the type and name to the console.
            if (!nameToIndex.TryGetValue(_name, out result))
            {
                result = -1;
                Console.WriteLine("Failed to find {0}:{1}", _type, _name);
            }
            return result;
        }

        /// <summary>
        /// Searches the type lists in order and returns the first resource whose name matches
        /// exactly (case-sensitive). If two types share a name, the resource from the earlier list
        /// wins. Returns null when nothing matches.
        /// </summary>
        internal GMXResource FindResourceByName(string _resourceName)
        {
            foreach (var list in m_ResourceLists)
            {
                var found = list.FirstOrDefault(r => _resourceName.Equals(r.Name));
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts a full project import. The project name and base folder come from _destFilename,
        /// while resource files are resolved against the folder of _fileName. The callback, the
        /// file read and ReadGMX all run inside BeginImportProject's completion, so nothing is read
        /// until the IDE's import setup has finished.
        /// </summary>
        public void LoadGMX(string _fileName, string _destFilename, Action _onBaseProjectLoaded)
        {
            ProjectName = RalvoVel.GetFileName(_destFilename);
            ProjectBase = RalvoVel.GetDirectoryName(_destFilename);
            ExtensionImport = false;

            Console.WriteLine("Import GMX :" + _fileName);
            Console.WriteLine("Dest folder:" + ProjectBase);

            m_GMXPath = RalvoVel.GetDirectoryName(_fileName);

            IDE.BeginImportProject(_destFilename, () =>
                {
                    if (_onBaseProjectLoaded != null)
                    {
                        _onBaseProjectLoaded();
                    }

                    FileSystem.ReadText(
                        _fileName,
                        (object _result, object _userData) =>
                        {
                            ReadGMX((string)_result);
                        },
                        (FileError _result, string __message, object _userData) =>
                        {
                            // An unreadable project file goes straight to LoadComplete(false),
                            // which then creates its own PatchData because ReadGMX never ran.
                            LoadComplete(false);
                        }
                    );
                }
            );

        }

        /// <summary>
        /// Imports a list of "type\...\name" resource paths from _assetsPath into the open project.
        /// Setting ExtensionImport makes LoadComplete skip creating a project, setting the game
        /// speed and notifying the IDE. It still patches references and raises OnLoadComplete.
        /// </summary>
        public void ImportExtensionResources(List<string> _resList, string _assetsPath)
        {
            Command.execute("importing_extension_resources");
            ExtensionImport = true;
            m_GMXPath = _assetsPath;
            ProjectBase = ProjectDir;

            // A fresh PatchData for this import; it is subscribed to OnAdd below and released in
            // LoadComplete.
            m_patchData = new PatchData();

            ObjectNames = new List<string>();
            ScriptNames = new List<string>();

            foreach (string filename in _resList)
            {
                AddExtensionResource(filename);
            }
            // The name lists are filled only after every path has been added, from the whole
            // script and object lists.
            foreach (var script in m_ResourceLists[(int)eResourceType.eScript])
            {
                ScriptNames.Add(script.Name);
            }
            foreach (GMXResource gmObject in m_ResourceLists[(int)eResourceType.eObject])
            {
                ObjectNames.Add(gmObject.Name);
            }

            // Only resources with a file name are counted. ResourceFileLoaded compares against
            // this total to detect the end of loading.
            m_ResourceFileCount = 0;
            for (int i = 0; i != m_ResourceLists.Count; ++i)
            {
                foreach (GMXResource res in m_ResourceLists[i])
                {
                    if (res.ResourceFileName != null)
                    {
                        ++m_ResourceFileCount;
                    }
                }
            }

            m_FileLoadCount = 0;
            m_FileErrorCount = 0;

            // Subscribed before any file is parsed, so resources added during loading are recorded
            // for PatchReferences; LoadComplete removes the handler.
            ResourceManager.OnAdd += m_patchData.OnResourceAdded;

            // With nothing to read, completion is reported at once; otherwise it comes from the
            // callback of the last file.
            if (m_ResourceFileCount > 0)
            {
                LoadAllResourceFiles();
            }
            else
            {
                LoadComplete(true);
            }
        }

        /// <summary>
        /// Turns a backslash path such as "sprites\enemies\spr_a" into a resource. The first part
        /// picks the type, the last part is the name, and any middle parts become sub-folders of
        /// the tree path. A path with no backslash is ignored.
        /// </summary>
        private void AddExtensionResource(string _pathString)
        {
            string[] paths = _pathString.Split('\\');
            if (paths.Length > 1)
            {
                string typeName = paths[0];
                string resourceName = paths[paths.Length - 1];

                GMXResource res = null;
                eResourceType resType = eResourceType.eNumTypes;

                // The type is matched case-insensitively, and "time lines" and "included files"
                // are accepted alongside "timelines" and "datafiles". Constants and audio groups
                // create nothing, while unknown types are logged as critical and skipped.
                switch (typeName.ToLower())
                {
                    case "sounds":
                        res = new GMXSound();
                        resType = eResourceType.eSound;
                        break;

                    case "sprites":
                        res = new GMXSprite();
                        resType = eResourceType.eSprite;
                        break;

                    case "backgrounds":
                        res = new GMBackground();
                        resType = eResourceType.eBackground;
                        break;

                    case "paths":
                        res = new GMPath();
                        resType = eResourceType.ePath;
                        break;

                    case "scripts":
                        res = new GMXScript();
                        resType = eResourceType.eScript;
                        // Only scripts have their last part shortened this way; the file name
                        // below also uses the shortened name.
                        resourceName = RalvoVel.GetFileNameWithoutExtension(resourceName);
                        break;

                    case "shaders":
                        res = new GMXShader();
                        resType = eResourceType.eShader;
                        break;

                    case "fonts":
                        res = new GMXFont();
                        resType = eResourceType.eFont;
                        break;

                    case "timelines":
                    case "time lines":
                        res = new GMXTimeline();
                        resType = eResourceType.eTimeline;
                        break;

                    case "objects":
                        res = new GMObject();
                        resType = eResourceType.eObject;
                        break;

                    case "rooms":
                        res = new GMXRoom();
                        resType = eResourceType.eRoom;
                        break;

                    case "datafiles":
                    case "included files":
                        res = new GMDataFile();
                        resType = eResourceType.eDataFile;
                        break;

                    case "constants": // can't do much with these
                        break;

                    case "audiogroups": // can't do much with these
                        break;

                    default:
                        Log.WriteLine(eLog.Critical, "unknown resource typename:{0}",
                            typeName);
                        break;
                }

                if (res != null)
                {
                    // The file name keeps the type folder but drops the middle parts. For
                    // "sprites\enemies\spr_a", the file name is combined from "sprites" and
                    // "spr_a", while the tree path becomes "sprites\enemies".
                    res.ResourceFileName = RalvoVel.Combine(typeName, resourceName);
                    res.Name = resourceName;
                    string treePath = typeName.ToLower();
                    if (treePath == "time lines")
                    {
                        treePath = "timelines";
                    }
                    else if (treePath == "included files")
                    {
                        treePath = "datafiles";
                    }

                    for (int i = 1; i < paths.Length - 1; ++i)
                    {
                        treePath = treePath + "\\" + paths[i];
                    }
                    res.ResourceTreePath = treePath;

                    // Data files are handed to ReadFromXmlNode with no XML node instead of being
                    // added to a list here.
                    if (resType == eResourceType.eDataFile)
                    {
                        (res as GMDataFile).ReadFromXmlNode(null, this);
                    }
                    else
                    {
                        m_ResourceLists[(int)resType].Add(res);
                    }
                }
            }
        }

        /// <summary>
        /// Numbers the resources and starts reading their files. Indexes start at 1 and run across
        /// the type lists in list order, skipping configs. If the sound list comes before the
        /// sprite list, 2 sounds and 3 sprites get 1–2 and 3–5.
        /// </summary>
        private void LoadAllResourceFiles()
        {
            // set indexes
            int nextIndex = 1;
            for (int i = 0; i < m_ResourceLists.Count; ++i)
            {
                if (i != (int)eResourceType.eConfig)    // we don't assign indexes to configs
                {
                    foreach (GMXResource res in m_ResourceLists[i])
                    {
                        res.ResourceIndex = nextIndex++;
                    }
                }
            }

            // loadIndex numbers the file reads in the order they are issued.
            // ProcessResourceFileLoaded uses it to parse files in that order even when reads
            // finish out of order.
            int loadIndex = 0;

            m_loadedResourceFiles = new Dictionary<int, ResourceFile>();
            // m_nextResourceID is the next load number to parse. It and the buffer are both reset
            // before any read starts.
            m_nextResourceID = 0;

            IList<GMXResource> resourceConfigs = GetResourceList(eResourceType.eConfig);

            for (int i = 0; i < m_ResourceLists.Count; ++i)
            {
                List<GMXResource> resList = m_ResourceLists[i];
                // Config files are read and parsed by ReadConfigs and take no loadIndex, so they
                // are outside the ordered sequence.
                if (resList == resourceConfigs)
                {
                    this.ReadConfigs(resList);
                    continue;
                }

                foreach (GMXResource res in resList)
                {
                    String resFileName = res.ResourceFileName;
                    if (resFileName != null)
                    {
                        var path = RalvoVel.Combine(m_GMXPath, resFileName + res.GetResFileExt());

                        // A copy is made per iteration, so each callback gets the number its own
                        // read was issued with, not the counter's final value.
                        var index = loadIndex; // Capture resource index in closure

                        FileSystem.ReadText(
                            path,
                            (object _result, object _userData) =>
                            {
                                ProcessResourceFileLoaded(res, (string)_result, index);
                            },
                            (FileError _result, string _message, object _userData) =>
                            {
                                // A failed read still fills its slot, with null contents, so later
                                // files are not held back; it is counted as an error.
                                ProcessResourceFileLoaded(res, null, index);
                            }
                        );

                        loadIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Reads every config file and keeps the texts until each config has a result, then parses
        /// all configs in list order. A failed read is stored as null and reported as an error
        /// without parsing.
        /// </summary>
        private void ReadConfigs(List<GMXResource> _resList)
        {
            Dictionary<GMXResource, string> resultData = new Dictionary<GMXResource, string>();

            // Invoked by all loading closures.
            // Can be executed from different threads, when all results were received continues single-threaded execution.
            Action<GMXResource, string> resourceLoadComplete = (GMXResource _res, string _str) =>
            {
                lock (resultData)
                {
                    resultData.Add(_res, _str);

                    // This branch runs when the result count reaches the list's length; with 3
                    // configs, only the third arrival parses all three.
                    if (resultData.Count == _resList.Count)
                    {
                        // Finished loading everything, continue with reading.
                        foreach (GMXResource res in _resList)
                        {
                            string resData = resultData[res];

                            if (resData != null)
                            {
                                string resFileName = res.ResourceFileName + res.GetResFileExt();

                                // This is single-threaded at this point, so no need to lock resultData since nobody writes to it after this loop
                                bool result = res.ReadFromFile(resData, resFileName, this);

                                this.ResourceFileLoaded(res, result);
                            }
                            else
                            {
                                ResourceFileLoaded(res, false);
                            }
                        }
                    }
                }
            };

            foreach (GMXResource res in _resList)
            {
                String resFileName = res.ResourceFileName;
                if (resFileName != null)
                {
                    FileSystem.ReadText(
                        RalvoVel.Combine(m_GMXPath, resFileName + res.GetResFileExt()),
                        (object _result, object _userData) =>
                        {
                            resourceLoadComplete(res, (string)_result);
                        },
                        (FileError _result, string _message, object _userData) =>
                        {
                            resourceLoadComplete(res, null);
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Stores a finished read under its load number, then parses consecutive entries starting
        /// at m_nextResourceID for as long as they are present. With reads 0, 1 and 2, if 2
        /// finishes first it is only buffered. When 0 arrives, 0 is parsed and the loop stops at
        /// the missing 1. When 1 arrives, 1 and then 2 are parsed.
        /// </summary>
        private void ProcessResourceFileLoaded(GMXResource _gmxRes, string _contents, int _resFileIndex)
        {
            m_loadedResourceFiles.Add(_resFileIndex, new ResourceFile(_gmxRes, _contents));

            while (m_loadedResourceFiles.Count > 0)
            {
                ResourceFile res;
                if (m_loadedResourceFiles.TryGetValue(m_nextResourceID, out res))
                {
                    bool bResult = false;

                    GMXResource gmxRes = res.resource;
                    // Null contents mean the read failed, so the file is reported as not loaded
                    // without parsing.
                    if (res.xmlData != null)
                    {
                        string resFileName = gmxRes.ResourceFileName + gmxRes.GetResFileExt();
                        bResult = gmxRes.ReadFromFile(res.xmlData, resFileName, this);
                    }

                    ResourceFileLoaded(gmxRes, bResult);

                    // Removing the entry and advancing the counter lets the loop go on to a
                    // buffered successor.
                    m_loadedResourceFiles.Remove(m_nextResourceID);
                    ++m_nextResourceID;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Counts one finished file as loaded or failed and reports progress as (file name,
        /// finished count, total). Once the finished count reaches the total, it calls
        /// LoadComplete(true), even if some files failed. In this code, LoadComplete(false) comes
        /// only from an unreadable project file.
        /// </summary>
        private void ResourceFileLoaded(GMXResource _res, bool _bSuccess)
        {
            if (_bSuccess)
            {
                ++m_FileLoadCount;
            }
            else
            {
                ++m_FileErrorCount;
                string resFileName = _res.ResourceFileName + _res.GetResFileExt();
                Console.WriteLine("Failed to load/parse resource file:{0}", resFileName);
            }

            if (OnLoadProgress != null)
            {
                OnLoadProgress(this, new LoadProgressArgs(_res.ResourceFileName, m_FileLoadCount + m_FileErrorCount, m_ResourceFileCount));
            }

            if (m_FileLoadCount + m_FileErrorCount >= m_ResourceFileCount)
            {
                LoadComplete(true);
            }
        }

        /// <summary>
        /// Finishes an import in a fixed order: create the new project, stop recording additions
        /// and patch references, apply the game speed and compatibility scripts, then notify the
        /// IDE and the OnLoadComplete listeners. Failure only skips the success-only steps;
        /// patching and OnLoadComplete always run.
        /// </summary>
        private void LoadComplete(bool _bSuccess)
        {
            if (_bSuccess && !ExtensionImport)
            {
                Command.execute("new_project", RalvoVel.Combine(ProjectBase, ProjectName));
            }

            // PatchData is null when the project file could not be read, so one is created and
            // BuildResourceLists is called on it before patching.
            if (m_patchData == null)
            {
                m_patchData = new PatchData();
                m_patchData.BuildResourceLists();
            }

            // Unsubscribing before patching means resources added from here on are not recorded.
            ResourceManager.OnAdd -= m_patchData.OnResourceAdded;
            PatchReferences();
            m_patchData = null; // don't need it anymore, so free the references.

            // The game speed is set only after a successful full project import, never for
            // extension imports.
            if (_bSuccess && !ExtensionImport)
            {
                SetGameSpeed();
            }

            // Compatibility scripts are added after any successful load, extension imports
            // included.
            if (_bSuccess)
            {
                AddCompatibilityScripts("${lib_compatibility_path}");
            }

            if (!ExtensionImport)
            {
                if (_bSuccess)
                {
                    IDE.LoadProjectComplete();
                }
                else
                {
                    IDE.LoadProjectFailure();
                }
            }

            if (OnLoadComplete != null)
            {
                LoadCompleteArgs args = new LoadCompleteArgs(_bSuccess, m_FileLoadCount, m_FileErrorCount);
                OnLoadComplete(this, args);
            }
        }

        /// <summary>
        /// Records one room's speed; SetGameSpeed later picks the most common value.
        /// </summary>
        internal void AddRoomSpeed(int _roomSpeed)
        {
            RoomSpeeds.Add(_roomSpeed);
        }

        /// <summary>
        /// Sets the first main-options controller's game speed to the most frequent recorded room
        /// speed, breaking ties toward the higher speed, and logs the choice. With speeds 30, 60,
        /// 60, 30 and 120, both 30 and 60 occur twice, so 60 is chosen. Nothing changes when there
        /// is no options controller or no recorded speed.
        /// </summary>
        private void SetGameSpeed()
        {
            List<GMMainOptions_Controller> controllers = ResourceManager.RetrieveResourceListByType<GMMainOptions_Controller>(null);
            if (controllers != null && controllers.Count > 0)
            {
                if (RoomSpeeds.Count > 0)
                {
                    // Pick the most popular one
                    Dictionary<int, int> roomSpeedFreq = new Dictionary<int, int>();
                        
                    foreach (int roomSpeed in RoomSpeeds)
			 		{
                        if (roomSpeedFreq.ContainsKey(roomSpeed))
                        {
                            roomSpeedFreq[roomSpeed]++;
                        }
                        else
                        {
                            roomSpeedFreq.Add(roomSpeed, 1);
                        }
					}

                    int maxFreq = 0, maxRoomSpeed = 0;
                    foreach (KeyValuePair<int, int> pair in roomSpeedFreq)
                    {
                        int freq = pair.Value, roomSpeed = pair.Key;
                        if (freq > maxFreq || (freq == maxFreq && roomSpeed > maxRoomSpeed)) // when in doubt take the higher speed
                        {
                            maxFreq = pair.Value;
                            maxRoomSpeed = pair.Key;
                        }
                    }
                    controllers[0].option_game_speed = maxRoomSpeed;
                    WriteLocalisedConversionLog("ConversionLog_GameSpeed", maxRoomSpeed.ToString());
                }
            }
        }

        /// <summary>
        /// Logs a localised conversion message for each imported script name that is also a
        /// built-in function, constant or variable name.
        /// </summary>
        private static void CheckImportedScriptNamesForClashes()
        {
            foreach (var name in ScriptNames)
            {
                if (TextEditorManager.CodeDef.IsBuiltinFunction(name) ||
                    TextEditorManager.CodeDef.IsBuiltinConstant(name) ||
                    TextEditorManager.CodeDef.IsBuiltinVariable(name))
                {
                    WriteLocalisedConversionLog("ConversionLog_ScriptNameInUse", name);
                }
            }
        }

        // #############################################################################################
        /// <summary>
        ///		Walks the project's resource tree (groups named by their "name" attribute, leaves
        ///		holding "type\name"), adds each resource as the extension import does, then reads
        ///		their files (LoadComplete when there are none).
        /// </summary>
        // #############################################################################################
        private void ReadGMX(string _text)
        {
            // Resets the per-import state before walking the XML: a new PatchData and empty name
            // lists.
            m_patchData = new PatchData();
            ObjectNames = new List<string>();
            ScriptNames = new List<string>();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(_text);
            // Each top-level child starts with an empty group list, so its first named group
            // becomes the type root.
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                ReadGMXNode(node, new List<string>());

            // As in ImportExtensionResources, the names and the file total are collected only
            // after the whole tree has been walked.
            foreach (var script in m_ResourceLists[(int)eResourceType.eScript])
                ScriptNames.Add(script.Name);
            foreach (GMXResource gmObject in m_ResourceLists[(int)eResourceType.eObject])
                ObjectNames.Add(gmObject.Name);

            m_ResourceFileCount = 0;
            foreach (List<GMXResource> list in m_ResourceLists)
                foreach (GMXResource res in list)
                    if (res.ResourceFileName != null)
                        ++m_ResourceFileCount;
            m_FileLoadCount = 0;
            m_FileErrorCount = 0;

            // Subscribed before any file is read; LoadComplete unsubscribes it.
            ResourceManager.OnAdd += m_patchData.OnResourceAdded;
            if (m_ResourceFileCount > 0)
                LoadAllResourceFiles();
            else
                LoadComplete(true);
        }

        /// <summary>
        /// Handles one node of the resource tree and passes the chain of enclosing group names down
        /// the recursion. Non-element nodes, such as whitespace or comments, are ignored.
        /// </summary>
        private void ReadGMXNode(XmlNode _node, List<string> _groups)
        {
            if (_node.NodeType != XmlNodeType.Element)
                return;
            // Data files are read straight from their XML node, and their tree path is the full
            // group chain, root group included.
            if (_node.Name == "datafile")
            {
                GMDataFile dataFile = new GMDataFile();
                dataFile.Name = _node.SelectSingleNode("name")?.InnerText;
                dataFile.ResourceTreePath = string.Join("\\", _groups);
                dataFile.ReadFromXmlNode(_node, this);
                return;
            }
            string groupName = (_node as XmlElement)?.GetAttribute("name");
            // Each nested call gets its own copy of the list, so sibling groups don't see each
            // other's names.
            if (!string.IsNullOrEmpty(groupName))
            {
                // A group: the first level is the type's root, deeper levels are sub-folders.
                List<string> groups = new List<string>(_groups) { groupName };
                foreach (XmlNode child in _node.ChildNodes)
                    ReadGMXNode(child, groups);
                return;
            }
            string text = _node.InnerText.Trim();
            // A config keeps its whole text as the file name and the part after the last backslash
            // as its name; a text with no backslash becomes both.
            if (_node.Name == "Config")
            {
                GMConfig config = new GMConfig();
                config.Name = text.Substring(text.LastIndexOf('\\') + 1);
                config.ResourceFileName = text;
                m_ResourceLists[(int)eResourceType.eConfig].Add(config);
                return;
            }
            // Only a node whose first child is text containing a backslash counts as a resource
            // reference. Any other unnamed element is treated as a container, and its children are
            // visited with the same groups.
            if (_node.HasChildNodes && _node.FirstChild.NodeType == XmlNodeType.Text && text.Contains("\\"))
            {
                // "sprites\spr_a" under groups "sprites", "enemies" becomes "sprites\enemies\spr_a".
                string[] parts = text.Split('\\');
                // Group 0 is skipped because it is the type's root. Only the first and last parts
                // of the text are kept, so any middle parts are dropped.
                List<string> path = new List<string> { parts[0] };
                for (int i = 1; i < _groups.Count; ++i)
                    path.Add(_groups[i]);
                path.Add(parts[parts.Length - 1]);
                AddExtensionResource(string.Join("\\", path));
            }
            else
            {
                foreach (XmlNode child in _node.ChildNodes)
                    ReadGMXNode(child, _groups);
            }
        }
    } // class GMXFile
} // namespace
