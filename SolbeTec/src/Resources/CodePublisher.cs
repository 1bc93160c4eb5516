/*
 * Tracks the GML code files of the loaded project's scripts, rooms, room instances, objects and
 * timelines, and announces them through weak events. SetActive(true) hooks project loading, disk
 * changes and document renames, then passes each project resource through OnResourceAdded. That
 * method registers each code path through VerifyScriptFile and attaches delete and change
 * watchers, so later additions, path changes and removals update the tables and raise OnAdd or
 * OnDelete. m_allCodeFiles maps a path to an MD5 hash or a marker, and m_allCodeResources maps the
 * same path to its owner. ReparseAll asks OnParseFile listeners to parse, results return through
 * CodeParsed to OnCodeParsed, and Suspend queues resource additions until it is lifted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GMLParserLibrary;
using SolbeTec.GUI.Gadgets.Documents;

using SolbeTec.Utils;

namespace SolbeTec.Resources
{
    public static class CodePublisher
    {
        /// <summary>
        /// Signature used by OnAdd and OnParseFile: the resource that owns the code, and the code
        /// path as VerifyScriptFile stored it.
        /// </summary>
        public delegate void AddCodeCallback(ResourceBase _resource, string filename);
        public delegate void ChangedCodeCallback(ResourceBase _resource, string filename);
        public delegate void DeleteCodeCallback(string filename);
        /// <summary>
        /// CodeParsed always passes false for _onload when it raises this.
        /// </summary>
        internal delegate void ParsedCodeCallback(ResourceBase _resource, string _filename, bool _onload, GMLInfo _gml);

        /// <summary>Fired when a code file is registered or becomes available again</summary>
        public static WeakEventStruct<AddCodeCallback> OnAdd = new WeakEventStruct<AddCodeCallback>();
        /// <summary>Fired when a code file is removed or its path changes</summary>
        public static WeakEventStruct<DeleteCodeCallback> OnDelete = new WeakEventStruct<DeleteCodeCallback>();
        /// <summary>Fired when a bit of GML has been parsed</summary>
        internal static WeakEventStruct<ParsedCodeCallback> OnCodeParsed = new WeakEventStruct<ParsedCodeCallback>();
        /// <summary>Fired when we want to parse the file, either because the publisher was activated or a reparse was requested.
        /// Do not hook this function external to the IDE, external classes should just hook OnCodeParsed</summary>
        public static WeakEventStruct<AddCodeCallback> OnParseFile = new WeakEventStruct<AddCodeCallback>();

        /// <summary>
        /// Code path to the hyphen-separated hex string of its MD5 hash, or to Unhashed before the
        /// first disk change is seen, or to Unavailable when the owner has no creation code. The
        /// add paths test only for a key's presence to avoid registering a file twice.
        /// </summary>
        private static Dictionary<string, string> m_allCodeFiles;
        /// <summary>
        /// Code path to the resource that owns it: the object for an event, the timeline for a
        /// moment, the instance for instance creation code.
        /// </summary>
        private static Dictionary<string, ResourceBase> m_allCodeResources;
        private const string Unhashed = "unhashed";
        private const string Unavailable = "unavailable";
        public static bool IsActive { get { return isInitialized; } }

        /// <summary>
        /// The one hasher shared by every ProjectFilesModified call; it is recreated on both
        /// initialise and shutdown.
        /// </summary>
        static MD5 m_md5;

        static bool isInitialized;

        /// <summary>
        /// Enabling always asks for a full reparse, even when DoInitialize returns early because
        /// the publisher is already active.
        /// </summary>
        public static void SetActive(bool isEnabled)
        {
            if (isEnabled)
            {
                DoInitialize();
                ReparseAll();
            }
            else
            {
                DoShutdown();
            }
        }

        private static void DoInitialize()
        {
            // Without this guard a second activation would subscribe every handler again and drop
            // the tables already built.
            if (isInitialized)
                return;
                
            // The cast picks the overload that takes the message, so the same delegate can be
            // removed in DoShutdown.
            IDE.OnProjectLoaded.DoEveryTime((Action<IDE.ProjectLoadedMessage>)OnProjectLoaded);

            // Each activation starts with empty tables, so no entry from an earlier session
            // survives.
            m_allCodeFiles = new Dictionary<string, string>();
            m_allCodeResources = new Dictionary<string, ResourceBase>();

            FileAPI.FileSystem.OnFilesChanged.DoEveryTime(ProjectFilesModified);
            m_md5 = MD5.Create();
            DocumentRef.OnDocumentRenamed.DoEveryTime(DocumentRef_OnDocumentRenamed);
            // Set before the project's resources are registered: OnResourceAdded returns early
            // until it is.
            isInitialized = true;
            // The loaded event will not fire again for a project that finished loading before
            // activation, so its resources are registered here.
            if (IDE.IsProjectLoadingComplete)
                OnProjectLoaded(); // someone has misordered the Load code!
        }

        private static void DoShutdown()
        {
            if (!isInitialized)
                return;
            IDE.OnProjectLoaded.Remove((Action<IDE.ProjectLoadedMessage>)OnProjectLoaded);
            // The tables are replaced with empty ones rather than set to null.
            m_allCodeFiles = new Dictionary<string, string>();
            m_allCodeResources = new Dictionary<string, ResourceBase>();
            SolbeTec.FileAPI.FileSystem.OnFilesChanged.Remove(ProjectFilesModified);
            m_md5 = MD5.Create();
            SolbeTec.GUI.Gadgets.Documents.DocumentRef.OnDocumentRenamed.Remove(DocumentRef_OnDocumentRenamed);
            GMProject project = ProjectManager.Current;
            // Only the project's resource-added hook is detached here; the watchers attached to
            // individual resources are left as they are.
            if (project != null)
            {
                project.OnResourceAdded -= OnResourceAdded;
            }
            isInitialized = false;
        }

        /// <summary>
        /// A renamed document keeps its hash and its owner under the new key; neither OnAdd nor
        /// OnDelete is raised. The keys must match the old path exactly for the move to take
        /// effect.
        /// </summary>
        private static void DocumentRef_OnDocumentRenamed(string _old, string _new)
        {
            ResourceBase resource;
            if (m_allCodeResources.TryGetValue(_old, out resource))
            {
                m_allCodeResources.Remove(_old);
                m_allCodeResources[_new] = resource;
            }

            string gml;
            if (m_allCodeFiles.TryGetValue(_old, out gml))
            {
                m_allCodeFiles.Remove(_old);
                m_allCodeFiles[_new] = gml;
            }
        }

        private static void OnProjectLoaded(IDE.ProjectLoadedMessage projectLoadedMessage)
        {
            OnProjectLoaded();
        }

        /// <summary>
        /// Future additions are hooked first, then every existing resource returned by the
        /// non-child container filter goes through the same OnResourceAdded path.
        /// </summary>
        private static void OnProjectLoaded()
        {
            if (ProjectManager.Current == null)
                return;
            GMProject project = ProjectManager.Current;
            project.OnResourceAdded += OnResourceAdded;
            List<ResourceBase> resources = project.GetProjectResources(ContainerSorting.NonChildContainerFilter, false).ToList();
            for (int i = 0; i < resources.Count; i++)
            {
                ResourceBase resource = resources[i];
                OnResourceAdded(resource);
            }
        }

        /// <summary>Parse all GML</summary> 
        /// <param name="_filesToParse">A list of filesnames to parse. If this list is null, the whole project is re-parsed.</param>
        public static void ReparseAll(List<string> _filesToParse=null)
        {
            // Does nothing while inactive or when no listener would parse anything.
            if (!isInitialized)
                return;

            if (OnParseFile.HasNoListeners)
                return;
            // With null, every registered path is sent. With a list, only names already in
            // m_allCodeResources are sent: for ["a.gml", "b.gml"] with only a.gml registered, one
            // OnParseFile is raised.
            if (_filesToParse == null)
            {
                foreach (var item in m_allCodeResources)
                    OnParseFile.Throw(item.Value, item.Key);
            }
            else
            {
                foreach (var item in _filesToParse)
                {
                    ResourceBase resource;
                    if (m_allCodeResources.TryGetValue(item, out resource))
                        OnParseFile.Throw(resource, item);
                }
            }
        }

        /// <summary>
        /// Called when the source code on disk has changed or been deleted.
        /// We hash the GML of each known changed file and store the hash;
        /// a file that was unavailable before gets an OnAdd.
        /// </summary>
        private static void ProjectFilesModified(IReadOnlyList<string> _changed, IReadOnlyList<string> _deleted)
        {
            // Incoming paths are collapsed to the project_dir form the keys use; a file the
            // publisher never registered is ignored. Only _changed is read here.
            List<string> changedFiles = new List<string>();
            foreach (var change in _changed)
            {
                string changeColl = MacroExpansion.Collapse("project_dir", change);
                if (m_allCodeFiles.Keys.Contains(changeColl))
                    changedFiles.Add(changeColl);
            }

            foreach (var item in changedFiles)
            {
                // When no text can be read for a file, its entry is left unchanged, so an
                // Unavailable marker stays in place until the file can be read.
                string gml = DocumentHelper.GetDocumentText(item);
                if (gml != null)
                {
                    //If the file has been recreated, fire an OnAdd.
                    if (m_allCodeFiles[item].Equals(Unavailable))
                        OnAdd.Throw(m_allCodeResources[item], item);
                    byte[] fnContent = Encoding.UTF8.GetBytes(gml);
                    // BitConverter.ToString gives uppercase hex byte pairs joined by hyphens.
                    string hash = BitConverter.ToString(m_md5.ComputeHash(fnContent));
                    m_allCodeFiles[item] = hash;
                }
            }
        }

        /// <summary>
        /// Empties both tables but keeps every subscription; does nothing while inactive.
        /// </summary>
        internal static void CloseProject()
        {
            if (!isInitialized)
                return;
            m_allCodeResources.Clear();
            m_allCodeFiles.Clear();
        }

        internal static void CodeParsed(ResourceBase _resource, string _filename, GMLInfo _gml, JavaScriptInfo _js = null)
        {
            if (!isInitialized)
                return;

            // Results with null GML, or with no listeners attached, are dropped.
            if (OnCodeParsed.HasListeners && _gml != null)
            {
                OnCodeParsed.Throw(_resource, _filename, false, _gml);
            }
        }

        /// <summary>
        /// Every registration goes through here. An empty path is ignored. The path is collapsed to
        /// its project_dir form and OnAdd is raised before the owner and marker are stored.
        /// Registering a path that is already known overwrites its owner and resets its marker.
        /// </summary>
        private static void VerifyScriptFile(ResourceBase _resource, string _script)
        {
            if (!isInitialized)
                return;

            if (String.IsNullOrEmpty(_script))
                return;

            _script = MacroExpansion.Collapse("project_dir", _script);
            OnAdd.Throw(_resource, _script);
            m_allCodeResources[_script] = _resource;

            // An instance without creation code, or a room with no creation code file, is recorded
            // as Unavailable; its owner is kept so a later change can announce it through OnAdd.
            if (_resource is GMRInstance)
            {
                // An instance that has no creation code is still recorded, as Unavailable.
                if (!(_resource as GMRInstance).hasCreationCode)
                {
                    m_allCodeFiles[_script] = Unavailable;
                    return;
                }
            }
            else if (_resource is GMRoom && String.IsNullOrEmpty((_resource as GMRoom).creationCodeFile))
            {
                m_allCodeFiles[_script] = Unavailable;
                return;
            }

            // Scripts, objects, timelines, rooms that have a code file and instances that have
            // creation code all start as Unhashed until a disk change hashes them.
            m_allCodeFiles[_script] = Unhashed;
        }

        /// <summary>
        /// While set, OnResourceAdded queues resources in m_pendingAddResources instead of
        /// processing them.
        /// </summary>
        static bool m_bSuspended = false;
        static List<ResourceBase> m_pendingAddResources = new List<ResourceBase>();
        /// <summary>
        /// Setting the same state again does nothing. On resume the flag is cleared before the
        /// queue is replayed in arrival order, so each queued resource is processed at once rather
        /// than queued again.
        /// </summary>
        public static void Suspend(bool _suspend)
        {
            if (_suspend == m_bSuspended)
                return;

            m_bSuspended = _suspend;
            System.Console.WriteLine("CodePublisher Suspended=> {0}", m_bSuspended);
            if (!m_bSuspended)
            {
                foreach (var item in m_pendingAddResources)
                {
                    OnResourceAdded(item);
                }
                m_pendingAddResources.Clear();
            }
        }

        /// <summary>
        /// Each branch tests the runtime type on its own, registers the resource's code paths and
        /// attaches watchers, so code that appears later is registered too. Nothing is done while
        /// inactive.
        /// </summary>
        private static void OnResourceAdded(ResourceBase _resource)
        {
            if (!isInitialized)
                return;

            if (m_bSuspended)
            {
                m_pendingAddResources.Add(_resource);
                return;
            }

            GMScript script = _resource as GMScript;
            if (script != null)
            {
                // The script's own path decides whether it is new; the stored key is this path
                // after VerifyScriptFile collapses it.
                string filename = script.GetFullScriptPath(null);

                if (!m_allCodeFiles.ContainsKey(filename))
                {
                    VerifyScriptFile(_resource, filename);
                    script.OnDeleted += ScriptSetDeleted;
                }
            }

            GMRoom room = _resource as GMRoom;
            if (room != null)
            {
                // A room whose creation code path is already registered is skipped as a whole,
                // including its layers and instances.
                if (!m_allCodeFiles.ContainsKey(room.GetFullCreationCodePath("${project_dir}", null)))
                {
                    VerifyScriptFile(_resource, room.GetFullCreationCodePath("${project_dir}", null));
                    room.OnDeleted += RoomSetDeleted;
                    if (room.layers != null)
                    {
                        // The flattened list covers nested layers; only instance layers carry
                        // code.
                        foreach (var item in GMRoom.RetrieveAllSubLayers(room.layers))
                        {
                            GMRInstanceLayer instanceLayer = item as GMRInstanceLayer;
                            if (instanceLayer != null)
                            {
                                // Watching the instance list lets InstanceLayerChanged register
                                // instances added later.
                                instanceLayer.StartWatchingForChange(InstanceLayerChanged, null);

                                if (instanceLayer.instances != null)
                                {
                                    foreach (GMRInstance instance in instanceLayer.instances)
                                    {
                                        // Instances without creation code are not registered here,
                                        // but they still get delete and change watchers, so
                                        // turning on hasCreationCode later registers them through
                                        // InstanceSetChanged.
                                        if (instance.hasCreationCode)
                                        {
                                            string creationCode = instance.GetFullCreationCodePath("${project_dir}", null);
                                            VerifyScriptFile(instance, creationCode);

                                        }
                                        instance.OnDeleted += InstanceSetDeleted;
                                        instance.StartWatchingForChange(InstanceSetChanged, null);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            GMRoomUI roomDev = _resource as GMRoomUI;
            if (roomDev != null)
            {
                var allInstances = roomDev.allInstances;

                // Watching allInstances lets RoomUIInstancesChanged pick up instances added later.
                roomDev.StartWatchingForChange(RoomUIInstancesChanged, "allInstances");

                foreach (GMRInstance instance in allInstances)
                {
                    if (instance.hasCreationCode)
                    {
                        string creationCode = instance.GetFullCreationCodePath("${project_dir}", null);
                        VerifyScriptFile(instance, creationCode);
                    }
                    instance.OnDeleted += InstanceSetDeleted;
                    instance.StartWatchingForChange(InstanceSetChanged, null);
                }
            }

            GMObject obj = _resource as GMObject;
            if (obj != null)
            {
                // Every event is registered under the object that owns it, and the object itself
                // is watched so that ObjectSetChanged finds new events.
                if (obj.eventList != null)
                {
                    for (int eventListCount = 0; eventListCount < obj.eventList.Count; eventListCount++)
                    {
                        GMEvent ev = obj.eventList[eventListCount];
                        string codepath = ev.GetFullCodePath(null);
                        OnEventAdded(ev, obj, codepath);
                    }
                }
                obj.StartWatchingForChange(ObjectSetChanged, null);
            }

            GMTimeline timeline = _resource as GMTimeline;
            if (timeline != null)
            {
                // Each moment's code path comes from its event, and the timeline is the owner;
                // TimelineSetChanged picks up moments added later.
                for (int i = 0; i < timeline.momentList.Count; i++)
                {
                    GMMoment mc = timeline.momentList[i];
                    string codepath = mc.evnt.GetFullCodePath(null);
                    OnMomentAdded(mc, timeline, codepath);
                }
                timeline.StartWatchingForChange(TimelineSetChanged, null);
            }
        }

        /// <summary>
        /// Registers one event's code under its object and keeps the entry current: deleting the
        /// event removes it, restoring re-registers it, and a change to the path moves it. The
        /// watcher lambda captures _codepath and updates it, so each later move is compared with
        /// the latest path.
        /// </summary>
        private static void OnEventAdded(GMEvent _ev, GMObject _obj, string _codepath)
        {
            _codepath = MacroExpansion.Collapse("project_dir", _codepath);

            VerifyScriptFile(_obj, _codepath);

            _ev.OnDeleted += o => ObjectSetDeleted(_ev, _obj);
            _ev.OnRestored += (o, data) =>
            {
                string codepath = _ev.GetFullCodePath(null);
                VerifyScriptFile(_obj, codepath);
            };
            _ev.StartWatchingForChange((o, property) =>
            {
                //if the path changes, we need to recreate the code entry
                string codepath = _ev.GetFullCodePath(null);
                // For a move from A to B: OnDelete(A), then B is registered (raising OnAdd), then
                // A's hash entry is removed, and B becomes the path the next change is compared
                // with.
                if (codepath != _codepath)
                {
                    OnDelete.Throw(_codepath);
                    VerifyScriptFile(_obj, codepath);
                    m_allCodeFiles.Remove(_codepath);
                    _codepath = codepath;
                }
            }, null);
        }

        /// <summary>
        /// Same handling as OnEventAdded, but for a timeline moment; the path is read from the
        /// moment's event and the timeline is the owner.
        /// </summary>
        public static void OnMomentAdded(GMMoment mc, GMTimeline _timeline, string _codepath)
        {
            _codepath = MacroExpansion.Collapse("project_dir", _codepath);
            VerifyScriptFile(_timeline, _codepath);
            mc.OnDeleted += o => MomentSetDeleted(mc, _timeline);
            mc.OnRestored += (o, data) =>
            {
                string codepath = mc.evnt.GetFullCodePath(null);
                VerifyScriptFile(_timeline, codepath);
            };
            mc.StartWatchingForChange((o, property) =>
            {
                //if the path changes, we need to recreate the code entry
                string codepath = mc.evnt.GetFullCodePath(null);
                if (codepath != _codepath)
                {
                    OnDelete.Throw(_codepath);
                    VerifyScriptFile(_timeline, codepath);
                    m_allCodeFiles.Remove(_codepath);
                    _codepath = codepath;
                }
            }, null);
        }


        /// <summary>
        /// Reacts only to changes of "instances". Each instance whose creation code path is unknown
        /// is registered, and one without code is recorded as Unavailable. Watchers are attached
        /// only at the first registration, so repeated notifications do not add them twice.
        /// </summary>
        private static void InstanceLayerChanged(object _sender, string propertyName)
        {

            if (propertyName == "instances")
            {
                GMRInstanceLayer instanceLayer = _sender as GMRInstanceLayer;
                if (instanceLayer.instances != null)
                {
                    foreach (GMRInstance instance in instanceLayer.instances)
                    {
                        string creationCode = instance.GetFullCreationCodePath("${project_dir}", null);
                        if (!m_allCodeFiles.ContainsKey(creationCode))
                        {
                            VerifyScriptFile(instance, creationCode);
                            instance.StartWatchingForChange(InstanceSetChanged, null);
                            instance.OnDeleted += InstanceSetDeleted;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any property change triggers a rescan of allInstances; only unknown creation code paths
        /// are registered and watched.
        /// </summary>
        private static void RoomUIInstancesChanged(object _sender, string _property)
        {
            GMRoomUI roomdev = _sender as GMRoomUI;

            if (roomdev != null)
            {
                var allInstances = roomdev.allInstances;

                foreach (GMRInstance instance in allInstances)
                {
                    string creationCode = instance.GetFullCreationCodePath("${project_dir}", null);
                    if (!m_allCodeFiles.ContainsKey(creationCode))
                    {
                        VerifyScriptFile(instance, creationCode);
                        instance.StartWatchingForChange(InstanceSetChanged, null);
                        instance.OnDeleted += InstanceSetDeleted;
                    }
                }
            }
        }

        /// <summary>
        /// The path is read from the event when it is deleted; the entry is announced with OnDelete
        /// and removed from the hash table.
        /// </summary>
        private static void ObjectSetDeleted(GMEvent _event, GMObject _owner)
        {
            string codepath = _event.GetFullCodePath(null);
            OnDelete.Throw(codepath);
            m_allCodeFiles.Remove(codepath);
        }

        private static void MomentSetDeleted(GMMoment _moment, GMTimeline _owner)
        {
            string codepath = _moment.evnt.GetFullCodePath(null);
            OnDelete.Throw(codepath);
            m_allCodeFiles.Remove(codepath);
        }

        /// <summary>
        /// Only a change to hasCreationCode matters, and only a path not yet known is registered. A
        /// path already present, for example one marked Unavailable, is left unchanged here.
        /// </summary>
        private static void InstanceSetChanged(object _sender, string _property)
        {
            GMRInstance instance = _sender as GMRInstance;
            if (instance != null && "hasCreationCode" == _property)
            {
                string creationCode = instance.GetFullCreationCodePath("${project_dir}", null);
                if (!m_allCodeFiles.ContainsKey(creationCode))
                {
                    VerifyScriptFile(instance, creationCode);
                }
            }
        }

        /// <summary>
        /// Every property change except isSerialising rescans the event list; only paths not yet
        /// known go through OnEventAdded.
        /// </summary>
        private static void ObjectSetChanged(object _sender, string _property)
        {
            GMObject obj = _sender as GMObject;

            if (obj != null && _property != "isSerialising")
            {
                if (obj.eventList != null)
                {
                    for (int eventListCount = 0; eventListCount < obj.eventList.Count; eventListCount++)
                    {
                        GMEvent ev = obj.eventList[eventListCount];
                        string codepath = ev.GetFullCodePath(null);
                        if (!m_allCodeFiles.ContainsKey(codepath))
                        {
                            OnEventAdded(ev, obj, codepath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same rescan as ObjectSetChanged, for moments, with the same isSerialising exception.
        /// </summary>
        private static void TimelineSetChanged(object _sender, string _property)
        {
            GMTimeline timeline = _sender as GMTimeline;
            if (timeline != null && _property != "isSerialising")
            {
                var momentList = timeline.momentList;
                if (momentList != null)
                {
                    for (int momentListCount = 0; momentListCount < momentList.Count; momentListCount++)
                    {
                        GMMoment mc = momentList[momentListCount];
                        string codepath = mc.evnt.GetFullCodePath(null);
                        if (!m_allCodeFiles.ContainsKey(codepath))
                        {
                            OnMomentAdded(mc, timeline, codepath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both tables are cleared and the handler detached only when the path is known, but
        /// OnDelete is raised in every case.
        /// </summary>
        private static void ScriptSetDeleted(object _sender)
        {
            GMScript script = _sender as GMScript;
            if (script != null)
            {
                string filename = script.GetFullScriptPath(null);
                if (m_allCodeFiles.ContainsKey(filename))
                {
                    m_allCodeFiles.Remove(filename);
                    m_allCodeResources.Remove(filename);
                    script.OnDeleted -= ScriptSetDeleted;
                }
                OnDelete.Throw(filename);
            }
        }

        /// <summary>
        /// Unlike a script, a room raises OnDelete only when its creation code path was known.
        /// </summary>
        private static void RoomSetDeleted(object _sender)
        {
            GMRoom room = _sender as GMRoom;
            if (room != null)
            {
                string filename = room.GetFullCreationCodePath("${project_dir}", null);
                if (m_allCodeFiles.ContainsKey(filename))
                {
                    m_allCodeFiles.Remove(filename);
                    m_allCodeResources.Remove(filename);
                    room.OnDeleted -= RoomSetDeleted;
                    OnDelete.Throw(filename);
                }
            }
        }

        /// <summary>
        /// While the project is closing, the instance is only detached: nothing is removed and no
        /// OnDelete is raised. Otherwise a known path is removed from both tables and announced
        /// after the watchers are detached.
        /// </summary>
        private static void InstanceSetDeleted(object _sender)
        {
            GMRInstance instance = _sender as GMRInstance;
            if (instance != null)
            {
                if (IDE.ProjectClosing)
                {
                    instance.OnDeleted -= InstanceSetDeleted;
                    instance.StopWatchingForChange(InstanceSetChanged, null);
                    return;
                }
                string filename = instance.GetFullCreationCodePath("${project_dir}", null);
                if (m_allCodeFiles.ContainsKey(filename))
                {
                    m_allCodeFiles.Remove(filename);
                    m_allCodeResources.Remove(filename);
                    instance.OnDeleted -= InstanceSetDeleted;
                    instance.StopWatchingForChange(InstanceSetChanged, null);
                    OnDelete.Throw(filename);
                }
            }
        }
    }
}
