using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using SolbeTec.MVCFormat;
using SolbeTec.TextEditor;
using SolbeTec.GMLParserLibrary;
using JavaScriptInfo = SolbeTec.GMLParserLibrary.JavaScriptInfo;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Utils;

namespace SolbeTec.MVC
{
    /// <summary>
    /// Handles the creation, deletion, checksum calcuation, etc. of code files
    /// </summary>
    public static class CodePublisher
    {
        public delegate void AddCodeCallback(ControllerBase _resource, string filename);
        public delegate void ChangedCodeCallback(ControllerBase _resource, string filename);
        public delegate void DeleteCodeCallback(string filename);
        internal delegate void ParsedCodeCallback(ControllerBase _resource, string _filename, bool _onload, GMLInfo _gml);

        /// <summary>
        /// Keyed by the collapsed file path; the value is an MD5 string, or the Unhashed or
        /// Unavailable marker.
        /// </summary>
        private static Dictionary<string, string> m_allCodeFiles;
        private static Dictionary<string, ControllerBase> m_allCodeResources;
        /// <summary>
        /// A file has been registered, but no change event has hashed its contents yet.
        /// </summary>
        private const string Unhashed = "unhashed";
        /// <summary>
        /// The file has no backing creation code yet, so the next change that reads it is announced
        /// through OnAdd.
        /// </summary>
        private const string Unavailable = "unavailable";

        private static WeakEvent<AddCodeCallback> m_OnAdd = null;
        private static WeakEvent<DeleteCodeCallback> m_OnDelete = null;
        internal static WeakEvent<ParsedCodeCallback> OnCodeParsed = null;
        public static WeakEvent<AddCodeCallback> OnParseFile;

        public static WeakEvent<AddCodeCallback> OnAdd
        {
            get { return m_OnAdd; }
            set { m_OnAdd = value; }
        }

        public static WeakEvent<DeleteCodeCallback> OnDelete
        {
            get { return m_OnDelete; }
            set { m_OnDelete = value; }
        }

        /// <summary>
        /// Initializes the static class.
        /// </summary>
        public static void Initialise()
        {
            ResourceManager.OnAdd += new NewResourceDelegate(OnResourceAdded);
            m_allCodeFiles = new Dictionary<string, string>();
            m_allCodeResources = new Dictionary<string, ControllerBase>();
            // Subscribed after both dictionaries exist, because ProjectFilesModified reads
            // m_allCodeFiles.
            FileSystem.OnFilesChanged += new FilesChangedCallback(ProjectFilesModified);
            // The hasher is created here, so any change event that arrives before Initialise would
            // throw.
            m_md5 = MD5.Create();
        }

        /// <summary>
        /// Forces a Reparse of every currently in memory resource that has code associated with it
        /// we reparse everything that's in memory, because an analyser it might require
        /// additional information from resources NOT currently affected by the file we're parsing
        /// </summary>
        public static void ReparseAll()
        {
            if (OnParseFile == null)
                return;

            // Each entry is passed as (resource, path), in the order that AddCodeCallback takes
            // them.
            foreach (var elem in m_allCodeResources)
                OnParseFile.Throw(new object[] { elem.Value, elem.Key });
        }

        /// <summary>
        /// Called in response to a global FS change event.
        /// Every changed file which we know gets its checksum recalculated; files that were
        /// unavailable until now are announced as newly added.
        /// </summary>
        private static void ProjectFilesModified(IReadOnlyList<string> _changed, IReadOnlyList<string> _deleted)
        {
            // get the normalized filenames that have changed
            var affected = new List<string>();
            foreach (var filename in _changed)
            {
                // Paths are tracked in project_dir macro form, so the incoming absolute path is
                // collapsed before the lookup.
                var normFilename = SolbeTec.Core.Utils.MacroExpansion.Collapse("project_dir", filename);
                if (m_allCodeFiles.Keys.Contains(normFilename))
                    affected.Add(normFilename);
            }

            // refresh each affected file
            foreach (var af in affected)
            {
                var newContents = DocumentHelper.GetDocumentText(af);
                // An unreadable file keeps its old hash or marker, so an Unavailable file stays
                // pending until a later change can read it.
                if (newContents == null)
                    continue;

                // tell those listening about 'newly created'
                if (m_allCodeFiles[af].Equals( Unavailable))
                    m_OnAdd.Throw(new object[] { m_allCodeResources[af], af });

                // calculate any updated checksum
                var bytes = System.Text.Encoding.UTF8.GetBytes(newContents);
                // BitConverter gives hyphenated upper-case hex, for example "D4-1D-8C-...". This
                // is 47 characters for the 16-byte digest.
                var hashStr = BitConverter.ToString(m_md5.ComputeHash(bytes));
                m_allCodeFiles[af] = hashStr;
            }
        }

        /// <summary>
        /// Forgets all tracked code files and their resources.
        /// </summary>
        internal static void CloseProject()
        {
            m_allCodeResources.Clear();
            m_allCodeFiles.Clear();
        }

        /// <summary>
        /// The JavaScript info is accepted but never forwarded; only GML results reach
        /// OnCodeParsed.
        /// </summary>
        internal static void CodeParsed(ControllerBase _resource, string _filename, bool _onload, GMLInfo _gml, JavaScriptInfo _js)
        {
            if (OnCodeParsed != null && _gml != null)
                OnCodeParsed.Throw(new object[] { _resource, _filename, _onload, _gml });
        }

        //## Note this is all code for resolving dependencies between resources and code files
        /// <summary>
        /// Stores the association between a particular file and a controller
        /// </summary>
        private static void VerifyScriptFile(ControllerBase _resource, string _script)
        {
            if (string.IsNullOrEmpty(_script))
                return;

            // Listeners are told about every non-empty path, including ones about to be marked
            // Unavailable.
            m_OnAdd.Throw(new object[] { _resource, _script });
            m_allCodeResources[_script] = _resource;

            //Some code strings will not have associated files until a certain event has occurred (creating a new room, instance, etc)
            //So we set any unavailable code files to only be accessible for when the corresponding controller is created.
            if (_resource is GMRInstance_Controller)
            {
                if (string.IsNullOrEmpty((_resource as GMRInstance_Controller).creationCodeFile))
                {
                    // The resource is recorded above, so a later change event that reads an
                    // Unavailable path can announce it through OnAdd.
                    m_allCodeFiles[_script] = Unavailable;
                    return;
                }
            }
            else if (_resource is GMRoom_Controller)
            {
                if (string.IsNullOrEmpty((_resource as GMRoom_Controller).creationCodeFile))
                {
                    m_allCodeFiles[_script] = Unavailable;
                    return;
                }
            }
            // Re-registering an existing path resets its hash to Unhashed and replaces the owning
            // resource.
            m_allCodeFiles[_script] = Unhashed;
            m_allCodeResources[_script] = _resource;
        }

        /// <summary>
        /// Registers the code files of a newly added resource and hooks its change and delete events.
        /// </summary>
        private static void OnResourceAdded(ControllerBase _resource)
        {
            var script = _resource as GMScript_Controller;
            if (script != null)
            {
                //If this code file has not been added, we look for its existance and add it
                var _filename = ResourceManager.GetScriptPath(script.id, null, false);
                // The ContainsKey guard stops a second OnDelete subscription when the same script
                // is added twice.
                if (!m_allCodeFiles.ContainsKey(_filename))
                {
                    VerifyScriptFile(_resource, _filename);
                    script.OnDelete += ScriptSetDeleted;
                }
            }


            var room = _resource as GMRoom_Controller;
            if (room != null)
            {
                // Everything in this block, including the instance hooks, runs only once per
                // creation-code path.
                if (!m_allCodeFiles.ContainsKey(room.CreationCode(null)))
                {
                    VerifyScriptFile(_resource, room.CreationCode(null));
                    room.OnDelete += RoomSetDeleted;

                    if (room.layers != null)
                    {
                        foreach (var layer in GMRoomHelper.RetrieveAllSubLayers(room.layers))
                        {
                            var iLayer = layer as GMRInstanceLayer_Controller;
                            if (iLayer != null)
                            {
                                iLayer.OnChange += InstanceLayerChanged;
                                if (iLayer.instances != null)
                                    foreach (var instance in iLayer.instances)
                                    {
                                        var path = ResourceManager.GetInstanceCreationCodePath(room.id, instance.view);
                                        // Instances whose creation-code file is empty still get
                                        // their change and delete hooks, so that setting
                                        // creationCodeFile later registers the file through
                                        // InstanceSetChanged.
                                        if (!string.IsNullOrEmpty(path))
                                        {
                                            if (!string.IsNullOrEmpty(instance.creationCodeFile))
                                            {
                                                VerifyScriptFile(instance, path);
                                            }
                                            instance.OnDelete += InstanceSetDeleted;
                                            instance.OnChange += InstanceSetChanged;
                                        }
                                    }
                            }
                        }
                    }
                }
            }

            var obj = _resource as GMObject_Controller;
            if (obj != null)
            {
                if (obj.eventList != null)
                {
                    for (int i = 0; i < obj.eventList.Count; i++)
                    {
                        var _ev = obj.eventList[i];
                        var _codepath = ResourceManager.GetObjectCodePath(obj.id, obj.eventList[i].view);

                        OnEventAdded(_ev, obj, _codepath);
                    }
                }
                obj.OnChange += ObjectSetChanged;
            }

            var timeline = _resource as GMTimeline_Controller;
            if (timeline != null)
            {
                // Unlike eventList, momentList is not null-checked here.
                for (int i = 0; i < timeline.momentList.Count; i++)
                {
                    var mc = timeline.momentList[i];
                    var _codepath = ResourceManager.GetTimelineCodePath(timeline.id, mc.moment);

                    VerifyScriptFile(_resource, _codepath);
                    // Capturing mc in this loop is safe because it is declared inside the loop
                    // body, so each lambda keeps its own moment.
                    mc.OnDelete += (o) => MomentSetDeleted(mc, timeline);
                }
                timeline.OnChange += TimelineSetChanged;
            }
        }

        private static void OnEventAdded(GMEvent_Controller _ev, GMObject_Controller _obj, string _codepath)
        {
            VerifyScriptFile(_obj, _codepath);
            // These lambdas capture _codepath, and the OnChange handler below rewrites it, so the
            // delete handler uses the path passed at registration; ObjectSetDeleted recomputes the
            // path from the current view anyway.
            _ev.OnDelete += (o) => ObjectSetDeleted(_ev, _obj);
            _ev.OnRestore += (o, data) =>
            {
                var path = ResourceManager.GetObjectCodePath(_obj.id, _ev.view);
                VerifyScriptFile(_obj, path);
            };
            _ev.OnChange += (o, property) =>
            {
                //Intentional that it not verify the property was actually filename, this will occur more
                //than that property can changed when listening to OnChange, this was necessary due to
                //the FilePath reset logic in this states. If we ever get finer grain external hooks
                //to determine what changed we should consider directing this more surgically to filename changes only.
                var path = ResourceManager.GetObjectCodePath(_obj.id, _ev.view);
                // Reacts to any property change. Only a change in the computed path moves the
                // tracking entry.
                if (path != _codepath)
                {
                    // Listeners hear about the old path before the new one is registered, and the
                    // old entry is dropped afterwards. Its resource entry in m_allCodeResources is
                    // left in place.
                    m_OnDelete.Throw(new object[] { _codepath });
                    VerifyScriptFile(_obj, path);
                    m_allCodeFiles.Remove(_codepath);
                    // Keeps the captured path current, so the next change compares against the
                    // latest path.
                    _codepath = path;
                }
            };

        }

        private static void InstanceLayerChanged(object _sender, string propertyName)
        {
            if (propertyName == "instances")
            {
                var instLayer = _sender as GMRInstanceLayer_Controller;
                // The cast result is not null-checked. This handler is only subscribed on
                // GMRInstanceLayer_Controller senders.
                if (instLayer.instances != null)
                    foreach (var instance in instLayer.instances)
                    {
                        var path = instance.InstanceCreationCode();
                        if (!m_allCodeFiles.ContainsKey(path))
                        {
                            VerifyScriptFile(instance, path);
                            instance.OnChange += InstanceSetChanged;
                            instance.OnDelete += InstanceSetDeleted;
                        }
                    }
            }
        }

        /// <summary>
        /// Removes the hash entry only; the m_allCodeResources entry for this path stays.
        /// </summary>
        private static void ObjectSetDeleted(GMEvent_Controller _event,GMObject_Controller _owner)
        {
            var filename = ResourceManager.GetObjectCodePath(_owner.id, _event.view);
            m_OnDelete.Throw(new object[] { filename });
            m_allCodeFiles.Remove(filename);
        }

        private static void MomentSetDeleted(GMMoment_Controller _moment, GMTimeline_Controller _owner)
        {
            var filename = ResourceManager.GetTimelineCodePath(_owner.id, _moment.moment);
            // Listeners are notified and the path is dropped, so TimelineSetChanged can register
            // a moment added at the same time later.
            m_OnDelete.Throw(new object[] { filename });
            m_allCodeFiles.Remove(filename);
            m_allCodeResources.Remove(filename);
        }

        private static void InstanceSetChanged(object _sender, string _property)
        {
            var instance = _sender as GMRInstance_Controller;

            if (instance != null)
            {
                if ("creationCodeFile" == _property)
                {
                    var path = instance.InstanceCreationCode();
                    if (!m_allCodeFiles.ContainsKey(path))
                    {
                        VerifyScriptFile(instance, path);
                    }
                }
            }
        }

        private static void ObjectSetChanged(object _sender, string _property)
        {
            var obj = _sender as GMObject_Controller;
            if (obj != null)
            {
                if (obj.eventList != null)
                {
                    for (int i = 0; i < obj.eventList.Count; i++)
                    {
                        var _codepath = ResourceManager.GetObjectCodePath(obj.id, obj.eventList[i].view);
                        var _ev = obj.eventList[i];
                        //We cannot simply listen to when the list changes, or we miss nested changes in GMEvent_Controller
                        if (!m_allCodeFiles.ContainsKey(_codepath))
                        {
                            OnEventAdded(_ev, obj, _codepath);
                        }
                    }
                }
            }
        }

        private static void TimelineSetChanged(object _sender, string _property)
        {
            var timeline = _sender as GMTimeline_Controller;
            if (timeline != null)
            {
                var moments = timeline.momentList;
                if (moments != null)
                {
                    for (int i = 0; i < moments.Count; i++)
                    {
                        var _codepath = ResourceManager.GetTimelineCodePath(timeline.id, moments[i].moment);
                        var mc = moments[i];
                        if (mc != null && !m_allCodeFiles.ContainsKey(_codepath))
                        {
                            VerifyScriptFile(timeline, _codepath);

                            //HACK: when there IS a 'change' the file name already must have changed,
                            //so we can't do an an m_OnDelete(_codepath) here.
                            mc.OnDelete += (o) => MomentSetDeleted(mc, timeline);
                        }
                    }
                }
            }
        }

        private static void ScriptSetDeleted(object _sender)
        {
            var _deleted = _sender as GMScript_Controller;
            if (_deleted != null)
            {
                var path = ResourceManager.GetScriptPath(_deleted.id, null);
                if (m_allCodeFiles.ContainsKey(path))
                {
                    m_allCodeFiles.Remove(path);
                    m_allCodeResources.Remove(path);
                    _deleted.OnDelete -= ScriptSetDeleted;
                }
                // Delete is announced even when the path was never tracked, and in that case the
                // handler stays subscribed.
                m_OnDelete.Throw(new object[] { path });
            }
        }

        private static void RoomSetDeleted(object _sender)
        {
            var _deleted = _sender as GMRoom_Controller;
            if (_deleted != null)
            {
                var path = _deleted.CreationCode();
                if (m_allCodeFiles.ContainsKey(path))
                {
                    m_allCodeFiles.Remove(path);
                    m_allCodeResources.Remove(path);
                    _deleted.OnDelete -= RoomSetDeleted;

                    // Unlike ScriptSetDeleted, nothing is announced for an untracked room path.
                    m_OnDelete.Throw(new object[] { path });
                }
            }
        }

        private static void InstanceSetDeleted(object _sender)
        {
            var _deleted = _sender as GMRInstance_Controller;
            if (_deleted != null)
            {
                // While the project is closing, only the hooks are dropped. No OnDelete is raised
                // for each instance.
                if (IDE.ProjectClosing)
                {
                    //We'll clean up all the code files during CloseProject, don't bother now
                    _deleted.OnDelete -= InstanceSetDeleted;
                    _deleted.OnChange -= InstanceSetChanged;
                    return;
                }
                var path = _deleted.InstanceCreationCode();
                if (m_allCodeFiles.ContainsKey(path))
                {
                    m_allCodeFiles.Remove(path);
                    m_allCodeResources.Remove(path);
                    _deleted.OnDelete -= InstanceSetDeleted;
                    _deleted.OnChange -= InstanceSetChanged;
                    m_OnDelete.Throw(new object[] { path });
                }
            }
        }

        private static MD5 m_md5;
    }
}
