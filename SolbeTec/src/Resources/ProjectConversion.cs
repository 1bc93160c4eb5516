/*
 * Converts the project currently loaded in the IDE, read through ResourceManager and
 * IDE.ms_ModelManager, into a new GMProject saved at a given path, copying each asset's files as
 * it goes. Begin records the resource order, builds the project and its configs, then starts a
 * long-running task that runs Update, a state machine that converts resources, names folders,
 * fixes parents, runs post-deserialise work and saves. ConvertResource and CheckAndFindReference
 * recurse through the model graph and share static tables: InProgress holds objects still being
 * built, ResourceLinks finished ones, and ParentLinks child-to-parent links applied later. UI work
 * is queued as one-shot OnPostLayout handlers.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Collections.Concurrent;
using SolbeTec.Core.Utils;
using SolbeTec.GMLParserLibrary;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.FileAPI;
using SolbeTec.Resources.Management;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User;
using SolbeTec.TextEditor;
using global::Core;
using global::Core.CoreOS.FileAPI;
using System.Threading.Tasks;
using System.Threading;
using SolbeTec.DnD;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Resources
{
    /// <summary>
    /// All state is static, so one conversion runs at a time; Begin refuses to start while
    /// isConverting is set, and the tables below are emptied by ClearLinks or at points inside
    /// Update.
    /// </summary>
    public static class ProjectConversion
    {
        /// <summary>
        /// Pairs a source model id with the converted resource created for it; entries of this type
        /// sit on InProgress while that resource's nested references are being resolved.
        /// </summary>
        class Guid2Resource
        {
            public ResourceBase res;
            public Guid guid;
            public Guid2Resource(Guid _guid, ResourceBase _res)
            {
                guid = _guid;
                res = _res;
            }
        }

        /// <summary>
        /// The task that runs Update; Begin creates and starts it.
        /// </summary>
        private static Task mConversionTask;
        /// <summary>
        /// Source of the token handed to the conversion task in Begin.
        /// </summary>
        private static CancellationTokenSource mCancelTask;

        /// <summary>
        /// Set from the SaveProject callback and read by the final OnPostLayout handler to choose
        /// between the success and failure paths; an exception in Update forces it to false.
        /// </summary>
        private static bool mIsSuccess = false;
        /// <summary>
        /// When true, Begin seeds the project with a fresh instance of every GMOptionsBase subclass
        /// and the Resources state skips converting the source project's options.
        /// </summary>
        private static bool mIsPackageConversion = false;
        /// <summary>
        /// Guards Begin against re-entry. Update clears it on the task thread right after queuing
        /// its completion handler, not when that handler runs.
        /// </summary>
        public static bool isConverting { get; private set; } = false;
        /// <summary>
        /// The project being built. The completion handler deletes and clears it only when
        /// _openProject is set, after reopening from disk on success or before LoadProjectFailure
        /// on failure.
        /// </summary>
        private static GMProject mProject;

        /// <summary>
        /// Invoked from the completion handler: with the new project and true after a successful
        /// save, or with null and false otherwise.
        /// </summary>
        public delegate void ConversionCallback(GMProject _project, bool _wasSuccessful);

        /// <summary>
        /// Steps of Update's loop, taken in declaration order; Saving is left only when the
        /// SaveProject callback sets End.
        /// </summary>
        private enum State
        {
            Begin,
            Resources,
            FixFolders,
            FixParents,
            PostDeserialise,
            Saving,
            End
        }

        /// <summary>
        /// Static, so Begin resets it to Begin; afterwards only Update and the save callback change
        /// it.
        /// </summary>
        private static State CurrentState = State.Begin;

        /// <summary>
        /// Source model id to its converted resource. Filled by AddLink and, for object properties,
        /// directly in ConvertResource; a hit makes ConvertResource return null and
        /// CheckAndFindReference return the existing object.
        /// </summary>
        private static Dictionary<Guid, ResourceBase> ResourceLinks = new Dictionary<Guid, ResourceBase>();
        /// <summary>
        /// Child-to-parent links collected during conversion and applied in FixParents once every
        /// resource exists. Keys go in with Dictionary.Add, so linking the same child twice throws
        /// ArgumentException, which ends the conversion through Update's catch.
        /// </summary>
        private static Dictionary<ResourceBase, ResourceBase> ParentLinks = new Dictionary<ResourceBase, ResourceBase>();
        /// <summary>
        /// Collision events whose target is their own object; FixParents fills their
        /// collisionObjectId from the parent it assigns.
        /// </summary>
        private static List<ResourceBase> SelfCollisionEvents = new List<ResourceBase>();
        /// <summary>
        /// Resources whose conversion has started but whose AddLink has not run yet.
        /// CheckAndFindReference returns these unfinished objects, so a cyclic reference resolves
        /// to the object under construction instead of recursing further; AddLink pops one entry
        /// per converted resource.
        /// </summary>
        private static Stack<Guid2Resource> InProgress = new Stack<Guid2Resource>();

        /// <summary>
        /// Source ids in resource-tree order from FlattenResources; Update walks them through
        /// Distinct, so a repeated id is converted once.
        /// </summary>
        private static List<Guid> OrderedResources = new List<Guid>();
        /// <summary>
        /// Converted resource to its position in the folder traversal done by ParentResource;
        /// ResourceOrderSort reads it for BuildResourceOrder, and PostDeserialise clears it.
        /// </summary>
        private static Dictionary<ResourceBase, int> ResourceOrderMap = new Dictionary<ResourceBase, int>();

        /// <summary>
        /// Vector and Spine sprites whose AddedToProject and UpdateSpriteOrigin calls wait until
        /// PostDeserialise, after the project's own post-deserialise step; other sprites update
        /// their origin during conversion.
        /// </summary>
        private static List<GMSprite> SWFAndSpineSprites = new List<GMSprite>();

        //original remaps from model base config key to self, name has changed.
        private static Dictionary<Type, Dictionary<string, string>> PropertyRemaps = new Dictionary<Type, Dictionary<string, string>>()
        {
            {
                typeof(GMSound), new Dictionary<string, string>()
                {
                    { "audioGroupGuid", "audioGroupId" }
                }
            },
            {
                typeof(GMTextureGroup), new Dictionary<string, string>()
                {
                    { "scaled", "isScaled" },
                }
            }
        };

        /// <summary>
        /// Returns the config property renames for exactly this type. Types absent from
        /// PropertyRemaps, subclasses of listed types included, get a new empty dictionary, so
        /// callers can look names up without a null check.
        /// </summary>
        private static Dictionary<string, string> GetPropertyRemaps(Type _type)
        {
            Dictionary<string, string> remaps;
            if (!PropertyRemaps.TryGetValue(_type, out remaps))
            {
                remaps = new Dictionary<string, string>();
            }
            return remaps;
        }

        /// <summary>
        /// Depth-first walk of the resource tree that appends to OrderedResources. Folders
        /// contribute only their children; a room is appended and then followed by the contents of
        /// the folder named after its id with "-room" appended; anything else is appended as met.
        /// Ids with no model are skipped. Example: a root holding folder F with sprite S and room
        /// R, whose room folder holds item X, yields S, R, X.
        /// </summary>
        private static void FlattenResources(Guid _id)
        {
            ModelBase model = IDE.ms_ModelManager.FindObject<ModelBase>(_id);
            if (model == null)
            {
                return;
            }

            GMFolder_Controller folder = model.controller as GMFolder_Controller;
            GMRoom_Controller room = model.controller as GMRoom_Controller;

            if (folder != null)
            {
                foreach (Guid cid in folder.children)
                {
                    FlattenResources(cid);
                }
            }
            else if (room != null)
            {
                GMFolder_Controller roomfolder = ResourceManager.RetrieveResourceByName(room.id.ToString() + "-room") as GMFolder_Controller;
                OrderedResources.Add(_id);
                if (roomfolder != null)
                {
                    FlattenResources(roomfolder.id);
                }
            }
            else
            {
                OrderedResources.Add(_id);
            }
        }

        /// <summary>
        /// Shared SourceControlAction for the file copies made by ConvertResource; it is opened at
        /// the start of the Resources state and ended after that state's loop.
        /// </summary>
        static SourceControlAction globalAction = null;

        /// <summary>
        /// Starts a conversion to _savePath and returns at once; the work continues on a
        /// long-running task, and results reach _cb and the UI through OnPostLayout. A call made
        /// while isConverting is set returns without doing anything, and _cb is not invoked for it.
        /// _openProject decides whether the IDE closes the current project and opens the result.
        /// </summary>
        public static void Begin(string _savePath, bool _openProject = true, bool _packageConversion = false, ConversionCallback _cb = null)
        {
            if (isConverting)
                return;

            isConverting = true;

            // The order comes from the "Default" view's root folder; if that view has no root, or
            // the walk finds nothing, the project controller's resource keys are used in the order
            // its key collection yields them.
            GMFolder_Controller folder = ResourceManager.GetRootFolderByViewName("Default");
            if (folder != null)
                FlattenResources(folder.id);

            if (OrderedResources.Count == 0)
                OrderedResources = ResourceManager.ProjectController.resources.Keys.ToList();

            // The project is named after the save path's file name without extension; the default
            // script type follows whether the source is a DnD project.
            mProject = new GMProject();
            mProject.name = RalvoVel.GetFileNameWithoutExtension(_savePath);

            mProject.defaultScriptType = ResourceManager.ProjectController.IsDnDProject ? eDefaultScriptType.GMLVisual : eDefaultScriptType.GML;

            // Configs are created before any resource conversion, so they exist when
            // SetupResourceConfigs selects them with SetConfig.
            CreateConfigs(mProject, ResourceManager.ProjectModel);

            mIsPackageConversion = _packageConversion;
            if (mIsPackageConversion)
            {
                // Every serialisable type deriving from GMOptionsBase is instantiated with
                // EvdaRenActivator and stored with AddResourceToStorage.
                IEnumerable<SerialiseMetaData> metas = from meta in SerialiseInfo.MetaData() where meta.type.IsSubclassOf(typeof(GMOptionsBase)) select meta;

                foreach (SerialiseMetaData meta in metas)
                {
                    GMOptionsBase options = EvdaRenActivator.CreateInstance(meta.type) as GMOptionsBase;
                    mProject.AddResourceToStorage(options, false);
                }
            }

            // Registers the save path for mProject; the path building in ConvertResource reads it
            // back through ProjectInfo.GetProjectPath, so this has to happen before the task
            // starts.
            ProjectInfo.AddProjectPath(mProject, _savePath);

            // Reset because the field is static and was left at End by any earlier run.
            CurrentState = State.Begin;
            // Make sure we reset all GUI that are using the Sources Control
            // GUULE-13174: FileAPI functions are set to return FileAPIResult.Postponed while converting a project from GMS1.4, then GMC files are copied.
            // This prevents events from being generated by various windows. 
            // But it has side effects like a black Room Editor when the conversion is done.
            ProjectInfo.Converting = true;

            // The token goes to the Task constructor, where cancelling it only prevents a task
            // that has not started yet from running.
            mCancelTask = new CancellationTokenSource();
            CancellationToken token = mCancelTask.Token;

            // LongRunning hints that this work should get its own thread rather than a pool
            // thread, since Update blocks on file I/O and keeps looping until the save completes.
            mConversionTask = new Task(() =>
            {
                Update(_openProject, _cb);

            }, token, TaskCreationOptions.LongRunning);
            mConversionTask.Start();
        }

        /// <summary>
        /// Runs the state machine on the conversion task. Input is blocked for the whole run and
        /// unblocked by the queued completion handler. An exception leaves the loop through the
        /// catch, which marks failure; the links are then cleared and the same completion handler
        /// reports the result, so a failed run still closes the progress window and invokes _cb.
        /// </summary>
        private static void Update(bool _openProject, ConversionCallback _cb)
        {
            // Captured by every progress handler queued below; each increments it when it runs on
            // the UI side, so the bar moves one step per handler, whenever the task queued it.
            int position = 0;

            IDE.BlockInput();

            try
            {
                // Saving has no transition of its own: the loop keeps re-entering it, setting
                // ProjectInfo.Converting to false on each pass, until the SaveProject callback
                // sets End.
                while (State.End != CurrentState)
                {
                    switch (CurrentState)
                    {
                        case State.Begin:
                            {
                                CurrentState = State.Resources;
                                break;
                            }
                        case State.Resources:
                            {
                                // In a package conversion the options already came from Begin, so
                                // only normal resources are converted below.
                                if (!mIsPackageConversion)
                                {
                                    //Options Resources...
                                    IEnumerable<GMOptionsBase_Controller> options = ResourceManager.RetrieveResourceListByType<GMOptionsBase_Controller>();
                                    foreach (GMOptionsBase_Controller option in options)
                                    {
                                        // Options are converted before everything else; a
                                        // converted options resource is linked and given its
                                        // config values only if the project accepts it.
                                        ResourceBase res = ConvertResource(option.id, mProject);

                                        if (res != null && mProject.AddResourceToProject(res, null))
                                        {
                                            AddLink(res, option.id);
                                            SetupResourceConfigs(res, option.id, GetPropertyRemaps(res.GetType()));
                                        }
                                    }
                                }

                                //normal resources
                                var distinctResources = OrderedResources.Distinct();

                                // Distinct is lazy, so Count here and the loop below each
                                // enumerate it; both keep the first occurrence of a repeated id,
                                // which preserves tree order.
                                int distinctResourcesCount = distinctResources.Count();

                                // One SourceControlAction collects the file copies made by every
                                // ConvertResource call in this loop and is ended after it.
                                globalAction = new SourceControlAction("ProjectConversion : CopyFiles");
                                foreach (Guid gid in distinctResources)
                                {
                                    // Ids already converted as nested references of earlier
                                    // resources are in ResourceLinks, so ConvertResource returns
                                    // null for them and they are skipped.
                                    ResourceBase _res = ConvertResource(gid, mProject);

                                    if (_res != null)
                                    {
                                        if (mProject.AddResourceToProject(_res, null))
                                        {
                                            // Note: Do not remove this call.
                                            // Side effect: it registers the asset in the the link dictionary. 
                                            AddLink(_res, gid);
                                            SetupResourceConfigs(_res, gid, GetPropertyRemaps(_res.GetType()));
                                        }
                                        else
                                        {
                                            // A resource the project refused is detached again,
                                            // and no link is recorded for it.
                                            _res.RemoveResourceFromProject();
                                        }
                                    }

                                    // Each resource queues a one-shot handler that removes itself
                                    // and reports progress. The denominator is the resource count
                                    // plus the parent link count read when the handler runs: with
                                    // 80 resources and 20 links, the first handler reports 0/100
                                    // and each later one 0.01 more.
                                    WindowManager.OnPostLayout += () =>
                                    {
                                        WindowManager.OnPostLayout.RemoveThis();

                                        IDE.WindowManager.UpdateProgressBar("converting", (float)position++ / (float)(distinctResourcesCount + ParentLinks.Count));
                                    };
                                }

                                globalAction.End(true);

                                CurrentState = State.FixFolders;

                                break;
                            }
                        // Walks every folder whose filterType is "root" and hands each child to
                        // ParentResource with the project as parent; that call recurses into
                        // subfolders and room folders and numbers each resource in
                        // ResourceOrderMap.
                        case State.FixFolders:
                            {
                                // GUULE-4701 If the project has a root folder entry even if it exists at run time it doesn't get written to the gm file.

                                List<GMFolder_Controller> root_folders = ResourceManager.RetrieveResourceListByType<GMFolder_Controller>();

                                // The GMFolder name validator is detached while folders are placed
                                // and renamed and is restored after the loop, so the names
                                // assigned in this state bypass it.
                                ValidateResourceName validator = (SerialiseInfo.GetMetaData<GMFolder>() as ResourceMetaData).nameValidator;
                                (SerialiseInfo.GetMetaData<GMFolder>() as ResourceMetaData).nameValidator = null;

                                foreach (GMFolder_Controller folder in root_folders)
                                {
                                    if (folder.filterType == "root")
                                    {
                                        foreach (Guid cid in folder.children)
                                        {
                                            GMFolder_Model model = ResourceManager.RetrieveResource(cid) as GMFolder_Model;
                                            // Resources converted earlier come back from
                                            // ResourceLinks; ParentResource sets their parent
                                            // directly, without ParentLinks.
                                            ResourceBase res = ParentResource(cid, mProject, mProject);
                                            if (res != null)
                                            {
                                                string localisedFolderName = "";
                                                // Top-level folders of known asset types take a
                                                // localised name from the language table under the
                                                // keys below; others keep the name ParentResource
                                                // gave them. Example: a child folder with filterType
                                                // "GMSound" is renamed to the string stored under
                                                // ResourceTree_Sounds.
                                                switch (model.filterType)
                                                {
                                                    case "GMScript":
                                                        localisedFolderName = "ResourceTree_Scripts";
                                                        break;
                                                    case "GMSound":
                                                        localisedFolderName = "ResourceTree_Sounds";
                                                        break;
                                                    case "GMTileSet":
                                                        localisedFolderName = "ResourceTree_Tilesets";
                                                        break;
                                                    case "GMSprite":
                                                        localisedFolderName = "ResourceTree_Sprites";
                                                        break;
                                                    case "GMObject":
                                                        localisedFolderName = "ResourceTree_Objects";
                                                        break;
                                                    case "GMRoom":
                                                        localisedFolderName = "ResourceTree_Rooms";
                                                        break;
                                                    case "GMShader":
                                                        localisedFolderName = "ResourceTree_Shaders";
                                                        break;
                                                    case "GMExtension":
                                                        localisedFolderName = "ResourceTree_Extensions";
                                                        break;
                                                    case "GMPath":
                                                        localisedFolderName = "ResourceTree_Paths";
                                                        break;
                                                    case "GMFont":
                                                        localisedFolderName = "ResourceTree_Fonts";
                                                        break;
                                                    case "GMTimeline":
                                                        localisedFolderName = "ResourceTree_Timelines";
                                                        break;
                                                    case "GMNotes":
                                                        localisedFolderName = "ResourceTree_Notes";
                                                        break;
                                                    case "GMIncludedFile":
                                                        localisedFolderName = "ResourceTree_IncludedFiles";
                                                        break;
                                                    case "GMConfig":
                                                        localisedFolderName = "ResourceTree_Configs";
                                                        break;
                                                    case "GMOptions":
                                                        localisedFolderName = "ResourceTree_Options";
                                                        break;
                                                    default:
                                                        localisedFolderName = "";
                                                        break;
                                                }

                                                if (!string.IsNullOrWhiteSpace(localisedFolderName))
                                                {
                                                    string localised = Language.GetString(localisedFolderName);
                                                    res.name = localised;
                                                }
                                            }
                                        }
                                    }
                                }

                                (SerialiseInfo.GetMetaData<GMFolder>() as ResourceMetaData).nameValidator = validator;

                                CurrentState = State.FixParents;
                                break;
                            }
                        case State.FixParents:
                            {
                                // Each collected link is applied both ways, to the child's parent
                                // field and to the parent's reference list. A progress handler is
                                // queued per link, continuing the count begun in the Resources
                                // state; here the denominator is OrderedResources.Count plus the
                                // link count.
                                foreach (KeyValuePair<ResourceBase, ResourceBase> link in ParentLinks)
                                {
                                    ResourceBase child = link.Key;
                                    ResourceBase parent = link.Value;

                                    child.parent = parent;
                                    parent.AddReference(child);

                                    WindowManager.OnPostLayout += () =>
                                    {
                                        WindowManager.OnPostLayout.RemoveThis();

                                        WindowManager windowManager = IDE.WindowManager;
                                        string resourceTreeString = "converting";
                                        windowManager.UpdateProgressBar(resourceTreeString, (float)position++ / (float)(OrderedResources.Count + ParentLinks.Count));
                                    };
                                }

                                // Runs after the link loop because each self-collision event takes
                                // its parent, assigned just above, as its collision object; the
                                // events do not depend on one another, so they are filled in
                                // parallel.
                                Parallel.ForEach(SelfCollisionEvents, (ResourceBase evnt, ParallelLoopState state) =>
                                {
                                    (evnt as GMEvent).collisionObjectId = (evnt.parent as GMObject);
                                });

                                // The project file name macros are set from the new project's path
                                // before PostDeserialise and the save.
                                DefaultMacros.SetProjectFileNameMacros(ProjectInfo.GetProjectPath(mProject));

                                CurrentState = State.PostDeserialise;
                                break;
                            }
                        case State.PostDeserialise:
                            {
                                // From here ProjectInfo.Converting stays on only when the project
                                // is going to be reopened; the Saving state turns it off.
                                ProjectInfo.Converting = _openProject;

                                mProject.PostDeserialise(mProject);

                                // Vector and Spine sprites are finished after the project's
                                // post-deserialise step; the list is emptied so that a later
                                // conversion starts without them.
                                foreach (GMSprite spr in SWFAndSpineSprites)
                                {
                                    ResourceBase res = spr;
                                    res.adapter<GMSpriteAdapter>().AddedToProject(mProject);
                                    res.adapter<GMSpriteAdapter>().UpdateSpriteOrigin();
                                }
                                SWFAndSpineSprites.Clear();

                                // The preference chooses between pruning folders left empty and
                                // adding the default folder set. The folder list is copied with
                                // ToList first, because removing a folder changes the project's
                                // resources while the loop runs.
                                bool createDefaultFolders = PreferencesManager.GetSetting<bool>("cloud.AssetBrowser.createDefaultFolders");
                                if (!createDefaultFolders)
                                {
                                    //GUULE-7548 Remove empty folders if preference is off
                                    List<ResourceBase> foldersORG = mProject.GetResources(ContainerSorting.FoldersOnly, false).ToList();
                                    foreach (GMFolder folder in foldersORG)
                                    {
                                        if (!folder.GetResources(ContainerSorting.None, false).Any())
                                        {
                                            Console.WriteLine("Removing empty folder:{0}", folder.name);
                                            folder.RemoveResourceFromProject();
                                        }
                                    }
                                }
                                else
                                {
                                    //GUULE-7548 Create default folders if preference is on
                                    ProjectManager.AddDefaultFoldersToProject(mProject);
                                }

                                // Orders resources by the traversal index ParentResource stored;
                                // the map is not needed after this and is cleared.
                                mProject.BuildResourceOrder(mProject, ResourceOrderSort);
                                ResourceOrderMap.Clear();

                                WindowManager.OnPostLayout += () =>
                                {
                                    WindowManager.OnPostLayout.RemoveThis();
                                    IDE.WindowManager.CompleteProgressBar("converting");
                                };

                                // Saving is set before SaveProject is called, so a callback that
                                // runs synchronously inside the call and sets End is not
                                // overwritten; the loop then exits on its next check.
                                CurrentState = State.Saving;
                                ProjectManager.SaveProject(mProject, (project, isSuccess, _serialiseException) =>
                                {
                                    CurrentState = State.End;
                                    mIsSuccess = isSuccess;
                                });

                                break;
                            }
                        case State.Saving:
                            {
                                ProjectInfo.Converting = false;
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the states, including those thrown deep inside
                // ConvertResource, lands here: it is logged, the flags are reset, and execution
                // falls through to the common cleanup and completion handler.
                YYDebug.PrintException("Project Conversion Exception", e);
                isConverting = false;
                mIsSuccess = false;
                ProjectInfo.Converting = false;
            }

            // The link tables are emptied on both success and failure; OrderedResources is cleared
            // at the end of this method, and ResourceOrderMap and SWFAndSpineSprites were emptied
            // in PostDeserialise when that state ran.
            ClearLinks();

            // Runs once on the UI side after the next layout: it finishes the progress bar,
            // unblocks input and hides the progress window before reporting the result.
            WindowManager.OnPostLayout += () =>
            {
                WindowManager.OnPostLayout.RemoveThis();

                IDE.WindowManager.CompleteProgressBar("converting");
                IDE.UnblockInput();
                ProjectConversionProgressWindow.Hide();
                if (mIsSuccess)
                {
                    IDE.TryShowIOSOldIconDialog();
                    _cb?.Invoke(mProject, true);

                    if (_openProject)
                    {
                        MessageDialog.ShowSuccess("Convert_Success_Title", "Convert_Success_Message");

                        // Layout saving is turned off while the current project is closed and the
                        // new one opened, and turned back on in the close callback; mProject is
                        // deleted only after the new project has been opened from its saved path.
                        UserPrefs.ProjectLayout.SaveLayout = false;
                        IDE.CloseProject(() =>
                        {
                            IDE.OpenProject(ProjectInfo.GetProjectPath(mProject), true, true);
                            UserPrefs.ProjectLayout.SaveLayout = true;
                            mProject.Delete();
                            mProject = null;
                        }, true);
                    }
                }
                else
                {
                    _cb?.Invoke(null, false);

                    if (_openProject)
                    {
                        MessageDialog.ShowWarning("Convert_Failed_Title", "Convert_Failed_Message");

                        // On failure the current project is still closed when _openProject is set,
                        // and LoadProjectFailure runs after mProject is deleted.
                        IDE.CloseProject(() =>
                        {
                            mProject.Delete();
                            mProject = null;

                            IDE.LoadProjectFailure();
                        }, true);
                    }
                }

            };
            // These run on the task thread straight after the handler is queued.
            isConverting = false;
            OrderedResources.Clear();
        }

        /// <summary>
        /// Sort key for BuildResourceOrder: the index ParentResource stored, or 0 for resources it
        /// never placed. OrderBy is stable, so equal keys keep their incoming order. Example: with
        /// A at 0 and B at 1, the input C, B, A sorts to C, A, B.
        /// </summary>
        private static IEnumerable<ResourceBase> ResourceOrderSort(IEnumerable<ResourceBase> _in)
        {
            return _in.OrderBy((_resId) =>
            {
                int id = 0;
                ResourceOrderMap.TryGetValue(_resId, out id);
                return id;
            });
        }

        /// <summary>
        /// Empties the four conversion tables; OrderedResources, ResourceOrderMap and
        /// SWFAndSpineSprites are handled inside Update.
        /// </summary>
        public static void ClearLinks()
        {
            ResourceLinks.Clear();
            ParentLinks.Clear();
            InProgress.Clear();
            SelfCollisionEvents.Clear();
        }

        /// <summary>
        /// Records the finished resource for id and pops InProgress. The pop happens even for a
        /// null resource and does not check that the top entry belongs to id, so each call has to
        /// pair with exactly one push made by ConvertResource or ConvertOptions.
        /// </summary>
        public static void AddLink(ResourceBase idRef, Guid id)
        {
            if (idRef == null)
            {
                YYDebug.BreakDebugger("should not be adding null idRefs");
            }
            else
            {
                ResourceLinks[id] = idRef;
            }

            InProgress.Pop();
        }

        /// <summary>
        /// Builds the new-format resource for one source id, choosing a branch by the model's
        /// runtime type name. Returns null when the id has no model, is already in ResourceLinks,
        /// or is a folder of an excluded filter type. Every other branch pushes its result onto
        /// InProgress before resolving nested references, so the caller has to finish with AddLink.
        /// Nested ids go through CheckAndFindReference, which recurses back here.
        /// </summary>
        public static ResourceBase ConvertResource(Guid id, GMProject _project)
        {
            ModelBase model = IDE.ms_ModelManager.FindObject<ModelBase>(id);
            GMResource_Model definitionModel = model as GMResource_Model;
            GMResourceInfo_Model definitionInfo = ResourceManager.GetResourceInfo(id);
            GMOptionsBase_Model options = definitionModel as GMOptionsBase_Model;

            if (definitionInfo != null)
            {
                string path = definitionInfo.resourcePath;
            }

            if (model == null)
            {
                StudioConsole.WriteLine("ConvertResource: there is no model for the following id: " + id.ToString());

                return null;
            }

            if (ResourceLinks.ContainsKey(id))
            {
                return null;
            }

            // Options models take the reflection-based path in ConvertOptions, which makes its own
            // push.
            if (options != null)
            {
                return ConvertOptions(options, definitionInfo);
            }
            else
            {
                // Matching is on the exact type name, so a model subclass whose name is not listed
                // below falls to the placeholder branch.
                string typeName = model.GetType().Name;

                switch (typeName)
                {
                    case "GMAnimCurve_Model":
                        {
                            GMAnimCurve_Model anim = model as GMAnimCurve_Model;
                            GMAnimCurve res = new GMAnimCurve();

                            InProgress.Push(new Guid2Resource(id, res));

                            //These should be copied "correctly" as the Editor selects horizontal, or vertical and the rest are the same between the two
                            string[] channelNames = new string[] { "x", "y" };
                            Colour[] colours = new Colour[] { Colour.Red, Colour.Blue };
                            // Channel i takes entry i of the two fixed name and colour arrays, so
                            // channel 0 is x in red and channel 1 is y in blue; points keep their
                            // x and value.
                            for (int i = 0; i < anim.channelCount; ++i)
                            {
                                GMAnimCurveChannel chan = new GMAnimCurveChannel();
                                chan.points = new ResourceList<CurvePoint>();
                                chan.name = channelNames[i];
                                chan.colour = colours[i].Value;

                                foreach (GMCurvePoint_Model point in anim.channels[i].points)
                                {
                                    chan.points.Add(new CurvePoint(point.x, point.value));
                                }

                                res.channels.Add(chan);
                            }

                            res.name = anim.resourceName();
                            // The enum cast carries the numeric function value across unchanged.
                            res.function = (eFunctionType)anim.function;

                            return res;
                        }
                    case "GMAudioGroup_Model":
                        {
                            GMAudioGroup_Model audio = model as GMAudioGroup_Model;

                            GMAudioGroup res = new GMAudioGroup();
                            InProgress.Push(new Guid2Resource(id, res));
                            // The name comes from groupName, which CheckAndFindReference also uses
                            // to match groups the project already has.
                            res.name = audio.groupName;
                            res.targets = audio.targets;
                            return res;
                        }
                    case "GMAutoTileSet_Model":
                        {
                            GMAutoTileSet_Model tileset = model as GMAutoTileSet_Model;

                            GMAutoTileSet res = new GMAutoTileSet();
                            InProgress.Push(new Guid2Resource(id, res));
                            res.name = tileset.name;
                            // The == true comparisons used for flags here and below turn a null
                            // nullable flag into false.
                            res.closed_edge = tileset.closed_edge == true;
                            res.tiles = tileset.tiles;

                            return res;
                        }
                    case "GMEvent_Model":
                        {
                            GMEvent_Model evnt = model as GMEvent_Model;

                            GMEvent res = new GMEvent();
                            // isSelf is true only when the entry on top of InProgress, the
                            // conversion that asked for this event, carries the event's own id.
                            // Such events go to SelfCollisionEvents and get their collision object
                            // in FixParents; others resolve it now.
                            bool isSelf = InProgress.Peek().guid == id;
                            InProgress.Push(new Guid2Resource(id, res));

                            if (isSelf)
                            {
                                SelfCollisionEvents.Add(res);
                            }
                            else
                            {
                                // The target object is converted and added to the project if this
                                // is its first use; an empty id resolves to null.
                                res.collisionObjectId = CheckAndFindReference(evnt.collisionObjectId, _project) as GMObject;
                            }
                            res.eventNum = evnt.enumb;
                            // The event type and number copied here are the pair
                            // EventNames.GetShortName reads in the object branch.
                            res.eventType = (int)evnt.eventtype;
                            res.isDnD = evnt.IsDnD;
                            return res;
                        }
                    case "GMExtension_Model":
                        {
                            GMExtension_Model extension = model as GMExtension_Model;

                            GMExtension res = new GMExtension();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = extension.resourceName();

                            res.androidactivityinject = extension.androidactivityinject;
                            res.androidclassname = extension.androidclassname;
                            res.androidinject = extension.androidinject;
                            res.androidmanifestinject = extension.androidmanifestinject;
                            res.androidPermissions = extension.androidPermissions.ToResourceList();
                            res.androidProps = extension.androidProps;
                            res.androidsourcedir = extension.androidsourcedir;
                            res.author = extension.author;
                            res.classname = extension.classname;
                            res.copyToTargets = extension.copyToTargets;
                            res.date = extension.date;
                            res.description = extension.description;
                            res.exportToGame = extension.exportToGame;
                            res.extensionVersion = extension.version;

                            res.files = new ResourceList<GMExtensionFile>();
                            // Extension files are converted without being added to the project and
                            // are owned by the extension through ParentLinks, which FixParents
                            // applies; the framework entry lists below follow the same pattern.
                            foreach (GMExtensionFile_Model file in extension.files)
                            {
                                GMExtensionFile cfile = CheckAndFindReference(file.id, _project, false) as GMExtensionFile;
                                ParentLinks.Add(cfile, res);
                                res.files.Add(cfile);
                            }

                            // The extension's folder is copied as a whole through its own
                            // SourceControlAction, ended at once, and only when the macro-expanded
                            // source folder exists.
                            string oldPath = MacroExpansion.Expand(ResourceManager.GetExtensionPath(extension.id));
                            string newPath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.GetDirectory());

                            if (FileIO.CheckFolderExists(oldPath))
                            {
                                SourceControlAction action = new SourceControlAction("ProjectConversion::CopyExtensionFiles");
                                action.CopyDirectory(oldPath, newPath);
                                action.End(true);
                            }

                            res.gradleinject = extension.gradleinject;
                            res.helpfile = extension.helpfile;
                            res.IncludedResources = extension.IncludedResources.ToResourceList();
                            res.installdir = extension.installdir;
                            res.iosdelegatename = extension.iosdelegatename;
                            res.iosplistinject = extension.iosplistinject;
                            res.iosProps = extension.iosProps;

                            res.iosSystemFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>();
                            foreach (GMExtensionFrameworkEntry_Model file in extension.iosSystemFrameworkEntries)
                            {
                                GMExtensionFrameworkEntry cfile = CheckAndFindReference(file.id, _project, false) as GMExtensionFrameworkEntry;
                                ParentLinks.Add(cfile, res);
                                res.iosSystemFrameworkEntries.Add(cfile);
                            }

                            res.iosThirdPartyFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>();
                            foreach (GMExtensionFrameworkEntry_Model file in extension.iosThirdPartyFrameworkEntries)
                            {
                                GMExtensionFrameworkEntry cfile = CheckAndFindReference(file.id, _project, false) as GMExtensionFrameworkEntry;
                                ParentLinks.Add(cfile, res);
                                res.iosThirdPartyFrameworkEntries.Add(cfile);
                            }

                            res.license = extension.license;
                            res.maccompilerflags = extension.maccompilerflags;
                            res.maclinkerflags = extension.maclinkerflags;
                            res.macsourcedir = extension.macsourcedir;
                            res.options = new ResourceList<GMExtensionOption>();
                            res.optionsFile = extension.optionsFile;
                            res.packageId = extension.packageID;
                            res.productId = extension.productID;
                            res.sourcedir = extension.sourcedir;
                            res.supportedTargets = extension.supportedTargets;
                            res.tvosclassname = extension.tvosclassname;
                            res.tvosdelegatename = extension.tvosdelegatename;
                            res.tvosmaccompilerflags = extension.tvosmaccompilerflags;
                            res.tvosmaclinkerflags = extension.tvosmaclinkerflags;
                            res.tvosplistinject = extension.tvosplistinject;
                            res.tvosProps = extension.tvosProps;

                            res.tvosSystemFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>();
                            foreach (GMExtensionFrameworkEntry_Model file in extension.tvosSystemFrameworkEntries)
                            {
                                GMExtensionFrameworkEntry cfile = CheckAndFindReference(file.id, _project, false) as GMExtensionFrameworkEntry;
                                ParentLinks.Add(cfile, res);
                                res.tvosSystemFrameworkEntries.Add(cfile);
                            }

                            res.tvosThirdPartyFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>();
                            foreach (GMExtensionFrameworkEntry_Model file in extension.tvosThirdPartyFrameworkEntries)
                            {
                                GMExtensionFrameworkEntry cfile = CheckAndFindReference(file.id, _project, false) as GMExtensionFrameworkEntry;
                                ParentLinks.Add(cfile, res);
                                res.tvosThirdPartyFrameworkEntries.Add(cfile);
                            }

                            return res;
                        }
                    case "GMExtensionConstant_Model":
                        {
                            GMExtensionConstant_Model constant = model as GMExtensionConstant_Model;

                            GMExtensionConstant res = new GMExtensionConstant();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = constant.constantName;
                            res.hidden = constant.hidden == true;
                            res.value = constant.value;

                            return res;
                        }
                    case "GMExtensionFile_Model":
                        {
                            GMExtensionFile_Model file = model as GMExtensionFile_Model;

                            GMExtensionFile res = new GMExtensionFile();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.constants = new ResourceList<GMExtensionConstant>();
                            foreach (GMExtensionConstant_Model constant in file.constants)
                            {
                                GMExtensionConstant cconstant = CheckAndFindReference(constant.id, _project, false) as GMExtensionConstant;
                                ParentLinks.Add(cconstant, res);
                                res.constants.Add(cconstant);
                            }

                            res.copyToTargets = file.copyToTargets;
                            res.filename = file.filename;
                            res.final = file.final;

                            res.functions = new ResourceList<GMExtensionFunction>();
                            foreach (GMExtensionFunction_Model function in file.functions)
                            {
                                GMExtensionFunction cfun = CheckAndFindReference(function.id, _project, false) as GMExtensionFunction;
                                ParentLinks.Add(cfun, res);
                                res.functions.Add(cfun);
                            }

                            res.init = file.init;
                            res.kind = file.kind;

                            res.order = new ResourceList<GMExtensionFunction>();
                            // For ids already converted in the functions loop, the lookup returns
                            // that instance from ResourceLinks; only an id not seen there would be
                            // converted here and added to the project.
                            foreach (Guid oid in file.order)
                            {
                                res.order.Add(CheckAndFindReference(oid, _project, true) as GMExtensionFunction);
                            }

                            res.origname = file.origname;

                            res.ProxyFiles = new ResourceList<GMProxyFile>();
                            foreach (GMProxyFile_Model proxy in file.ProxyFiles)
                            {
                                GMProxyFile cproxy = CheckAndFindReference(proxy.id, _project, false) as GMProxyFile;
                                ParentLinks.Add(cproxy, res);
                                res.ProxyFiles.Add(cproxy);
                            }

                            res.uncompress = file.uncompress == true;

                            return res;
                        }
                    case "GMExtensionFrameworkEntry_Model":
                        {
                            GMExtensionFrameworkEntry_Model entry = model as GMExtensionFrameworkEntry_Model;

                            GMExtensionFrameworkEntry res = new GMExtensionFrameworkEntry();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = entry.frameworkName;
                            res.weakReference = entry.weakReference == true;

                            return res;
                        }
                    case "GMExtensionFunction_Model":
                        {
                            GMExtensionFunction_Model function = model as GMExtensionFunction_Model;

                            GMExtensionFunction res = new GMExtensionFunction();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = function.name;
                            res.argCount = function.argCount;
                            res.args = function.args.ToResourceList();
                            res.externalName = function.externalName;
                            res.help = function.help;
                            res.hidden = function.hidden == true;
                            res.kind = function.kind;
                            res.returnType = function.returnType;

                            return res;
                        }
                    case "GMExtensionOption_Model":
                        {
                            GMExtensionOption_Model option = model as GMExtensionOption_Model;

                            GMExtensionOption res = new GMExtensionOption();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.defaultValue = option.default_value;
                            res.description = option.description;
                            res.displayName = option.displayName;
                            res.name = option.name;
                            res.value = option.value;

                            return res;
                        }
                    case "GMProxyFile_Model":
                        {
                            GMProxyFile_Model proxy = model as GMProxyFile_Model;

                            GMProxyFile res = new GMProxyFile();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = proxy.proxyName;
                            res.TargetMask = proxy.TargetMask;

                            return res;
                        }
                    case "GMFolder_Model":
                        {
                            GMFolder_Model folder = model as GMFolder_Model;

                            // These filter types yield no folder; ParentResource skips them in the
                            // same way and does not descend into their children.
                            if ("root" == folder.filterType || "GMNineSlice" == folder.filterType ||
                                "GMAudioEmitter" == folder.filterType || "GMParticleSystem" == folder.filterType || "GMAnimCurve" == folder.filterType || "GMIncludedFile" == folder.filterType)
                            {
                                return null;
                            }

                            // Folders get no name here; ParentResource names them from
                            // localisedFolderName or folderName.
                            GMFolder res = new GMFolder();
                            InProgress.Push(new Guid2Resource(id, res));

                            return res;
                        }
                    case "GMFont_Model":
                        {
                            GMFont_Model font = model as GMFont_Model;

                            GMFont res = new GMFont();
                            InProgress.Push(new Guid2Resource(id, res));
                            res.name = font.resourceName();
                            res.AntiAlias = (SolbeTec.Resources.eAntiAliasMode)font.AntiAlias;
                            res.ascenderOffset = font.ascenderOffset;
                            res.bold = font.bold;
                            res.canGenerateBitmap = font.canGenerateBitmap;
                            res.charset = Convert.ToInt32(font.charset);
                            res.first = Convert.ToInt32(font.first);
                            res.fontName = font.fontName;
                            res.glyphOperations = (SolbeTec.Resources.eGlyphOperations)font.glyphOperations;

                            // Glyphs keep their source keys; a null glyph table, kerning list or
                            // range list leaves the new collection empty rather than null.
                            res.glyphs = new ResourceDictionary<int, Glyph>();
                            if (font.glyphs != null)
                            {
                                foreach (KeyValuePair<int, GMGlyph_Model> _glyph in font.glyphs)
                                {
                                    Glyph newGlyph = new Glyph();
                                    newGlyph.character = Convert.ToInt32(_glyph.Value.character);
                                    newGlyph.h = Convert.ToInt32(_glyph.Value.h);
                                    newGlyph.offset = Convert.ToInt32(_glyph.Value.offset);
                                    newGlyph.shift = Convert.ToInt32(_glyph.Value.shift);
                                    newGlyph.w = Convert.ToInt32(_glyph.Value.w);
                                    newGlyph.x = Convert.ToInt32(_glyph.Value.x);
                                    newGlyph.y = Convert.ToInt32(_glyph.Value.y);

                                    res.glyphs.Add(_glyph.Key, newGlyph);
                                }
                            }

                            res.hinting = (eFontHinting)Convert.ToInt32(font.hinting);
                            res.includeTTF = font.includeTTF;
                            res.interpreter = (SolbeTec.Resources.eFontInterpreter)font.interpreter;
                            res.isImporting = font.isImporting;
                            res.italic = font.italic;

                            res.kerningPairs = new ResourceList<KerningPair>();
                            if (font.kerningPairs != null)
                            {
                                foreach (GMKerningPair_Model _pair in font.kerningPairs)
                                {
                                    KerningPair newKerningPair = new KerningPair();
                                    newKerningPair.amount = _pair.amount;
                                    newKerningPair.first = _pair.first;
                                    newKerningPair.second = _pair.second;

                                    res.kerningPairs.Add(newKerningPair);
                                }
                            }

                            res.last = Convert.ToInt32(font.last);
                            res.maintainGms1Font = font.maintainGms1Font;
                            res.pointRounding = (SolbeTec.Resources.eFixedPointRounding)font.pointRounding;

                            res.ranges = new ResourceList<FontRange>();
                            if (font.ranges != null)
                            {
                                foreach (ipoint _point in font.ranges)
                                {
                                    res.ranges.Add(new FontRange(_point.x, _point.y));
                                }
                            }

                            res.regenerateBitmap = font.regenerateBitmap;
                            res.sampleText = font.sampleText;
                            res.size = Convert.ToInt32(font.size);
                            res.styleName = font.styleName;
                            res.textureGroupId = CheckAndFindReference(font.textureGroupId, _project) as GMTextureGroup;
                            res.TTFName = font.TTFName;

                            // Copy font image
                            string newFontImagePath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), "fonts", res.name, res.name + ".png");
                            // The bitmap is copied through globalAction into the fonts folder of
                            // the new project, as a subfolder and file both named after the font:
                            // for fnt_main, fonts/fnt_main/fnt_main.png.
                            globalAction.CopyFile(ResourceManager.GetFontBitmapPath(font.id), newFontImagePath);

                            return res;
                        }
                    case "GMIncludedFile_Model":
                        {
                            GMIncludedFile_Model inc = model as GMIncludedFile_Model;

                            GMIncludedFile res = new GMIncludedFile();
                            InProgress.Push(new Guid2Resource(id, res));
                            // The data file is copied into its filePath folder under the new
                            // project's directory, keeping fileName, which is also the resource
                            // name.
                            res.name = inc.fileName;
                            res.CopyToMask = inc.CopyToMask;
                            res.filePath = inc.filePath;

                            string newDatafilePath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.filePath, res.name);
                            globalAction.CopyFile(ResourceManager.GetDatafilePath(inc.id), newDatafilePath);

                            return res;
                        }
                    case "GMImageLayer_Model":
                        {
                            GMImageLayer_Model layer = model as GMImageLayer_Model;

                            GMImageLayer res = new GMImageLayer();
                            InProgress.Push(new Guid2Resource(id, res));

                            // The visible layer name goes to displayName, while name holds the
                            // layer id as text.
                            res.displayName = layer.name;
                            res.name = layer.id.ToString();
                            res.blendMode = (SolbeTec.Resources.eLayerBlendType)layer.blendMode;
                            res.isLocked = layer.isLocked;
                            res.opacity = layer.opacity;
                            res.visible = layer.visible;
                            return res;
                        }

                    case "GMImageFolderLayer_Model":
                        {
                            GMImageFolderLayer_Model folderlayer = model as GMImageFolderLayer_Model;

                            GMImageFolderLayer res = new GMImageFolderLayer();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.displayName = folderlayer.name;
                            res.name = folderlayer.id.ToString();
                            res.blendMode = (SolbeTec.Resources.eLayerBlendType)folderlayer.blendMode;
                            res.isLocked = folderlayer.isLocked;
                            res.opacity = folderlayer.opacity;
                            res.visible = folderlayer.visible;

                            // Nested layers are converted unattached and added straight to layers,
                            // which this branch does not allocate; they get no ParentLinks entry
                            // here, but the sprite branch records every layer from
                            // GetFlatLayerList.
                            if (folderlayer.layers != null)
                            {
                                foreach (GMImageLayer_Model imglayer in folderlayer.layers)
                                {
                                    GMImageLayer clayer = CheckAndFindReference(imglayer.id, _project, false) as GMImageLayer;
                                    res.layers.Add(clayer);
                                }
                            }

                            return res;
                        }

                    case "GMObject_Model":
                        {
                            GMObject_Model obj = model as GMObject_Model;

                            GMObject res = new GMObject();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = obj.resourceName();

                            res.properties = new ResourceList<GMObjectProperty>();
                            if (obj.properties != null)
                            {
                                foreach (GMObjectProperty_Model model2 in obj.properties)
                                {
                                    GMObjectProperty p = new GMObjectProperty();
                                    p.varName = model2.varName;
                                    p.varType = (SolbeTec.Resources.eObjectPropertyType)model2.varType;
                                    p.listItems = model2.listItems.ToResourceList();
                                    p.multiselect = model2.multiselect == true;
                                    p.rangeMin = model2.rangeMin;
                                    p.rangeMax = model2.rangeMax;
                                    p.rangeEnabled = model2.rangeEnabled == true;
                                    p.value = model2.value;
                                    p.parent = res;

                                    // GUULE-12328
                                    // Copy the filters. Only single base type (8bits) must be supported detected. 
                                    // Bitmask checks must not be used to look for bases types.
                                    foreach (eResource resource in (eResource[])Enum.GetValues(typeof(eResource)))
                                    {
                                        // Every enum value sharing a bit with resourceFilter,
                                        // except Mixed, becomes a filter named "GM" plus that
                                        // value's name; a value named Sprite whose bit is set
                                        // would give "GMSprite".
                                        if ((resource & model2.resourceFilter) != 0 && resource != eResource.Mixed)
                                        {
                                            p.filters.Add("GM" + resource);
                                        }
                                    }

                                    res.properties.Add(p);


                                    // Properties are registered in ResourceLinks by their model id
                                    // at once, without InProgress or AddLink, so overridden
                                    // properties on objects and room instances can resolve them.
                                    ResourceLinks[model2.id] = p;
                                }
                            }

                            res.eventList = new ResourceList<GMEvent>();
                            foreach (GMEvent_Model evnt in obj.eventList)
                            {
                                // Events are converted unattached, with this object on top of
                                // InProgress, and ParentLinks makes this object their parent in
                                // FixParents.
                                GMEvent cevnt = CheckAndFindReference(evnt.id, _project, false) as GMEvent;
                                // The code file name defaults to the old file's name; a collision
                                // event aimed at an object is renamed from the event type, number
                                // and target object's name plus .gml.
                                string evntPath = ResourceManager.GetEventCodePath(obj.controller, evnt.view);
                                string srcName = RalvoVel.GetFileName(evntPath);

                                if ((int)eEventType.Collision == evnt.eventtype)
                                {
                                    ModelBase collisionObjectModel = IDE.ms_ModelManager.FindObject<ModelBase>(evnt.collisionObjectId);

                                    if (collisionObjectModel is GMObject_Model gmObject)
                                    {
                                        srcName = EventToString.GetEventName_Simple((int)evnt.eventtype, evnt.enumb, gmObject.name) + ".gml";
                                    }
                                }

                                string newEvntPath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.GetDirectory(), srcName);
                                // Every event's code, DnD or not, passes through
                                // ConvertDnDApplyTos, which swaps resource GUIDs for converted
                                // names before writing to the new path; the name handed to the
                                // parser is the event's short name.
                                ConvertDnDApplyTos(EventNames.GetShortName(cevnt.eventType, cevnt.eventNum, cevnt.collisionObjectId?.name, out _, out _), evntPath, newEvntPath);
                                ParentLinks.Add(cevnt, res);
                                res.eventList.Add(cevnt);
                            }

                            res.overriddenProperties = new ResourceList<GMOverriddenProperty>();
                            if (obj.overriddenProperties != null)
                            {
                                foreach (GMOverriddenProperty_Model prop in obj.overriddenProperties)
                                {
                                    GMOverriddenProperty p = new GMOverriddenProperty();
                                    p.objectId = CheckAndFindReference(prop.objectId, _project) as GMObject;
                                    // The property resolves only if the object declaring it has
                                    // already put it into ResourceLinks; otherwise the lookup
                                    // yields no GMObjectProperty and the override is dropped, with
                                    // a debugger break when the property model does exist.
                                    p.propertyId = CheckAndFindReference(prop.propertyId, _project, false) as GMObjectProperty;
                                    p.value = prop.value;
                                    p.parent = res;

                                    if (p.propertyId != null)
                                    {
                                        res.overriddenProperties.Add(p);
                                    }
                                    else
                                    {
                                        ModelBase failedToCreatePropertyModel = IDE.ms_ModelManager.FindObject<ModelBase>(prop.propertyId);

                                        if (failedToCreatePropertyModel != null)
                                        {
                                            YYDebug.BreakDebugger("ProjectConversion: Out of order creation of property id failed");
                                        }
                                    }
                                }
                            }

                            // Parent objects, sprites and masks are converted and added to the
                            // project if they are met here first.
                            res.parentObjectId = CheckAndFindReference(obj.parentObjectId, _project) as GMObject;
                            res.persistent = obj.persistent == true;
                            res.physicsAngularDamping = obj.physicsAngularDamping;
                            res.physicsDensity = obj.physicsDensity;
                            res.physicsFriction = obj.physicsFriction;
                            res.physicsGroup = Convert.ToInt32(obj.physicsGroup);
                            res.physicsKinematic = obj.physicsKinematic == true;
                            res.physicsLinearDamping = obj.physicsLinearDamping;
                            res.physicsObject = obj.physicsObject == true;
                            res.physicsRestitution = obj.physicsRestitution;
                            res.physicsSensor = obj.physicsSensor == true;
                            res.physicsShape = obj.physicsShape;

                            res.physicsShapePoints = new ResourceList<Point>();
                            if (obj.physicsShapePoints != null)
                            {
                                foreach (GMPoint_Model p in obj.physicsShapePoints)
                                {
                                    Point np = new Point(p.x, p.y);
                                    res.physicsShapePoints.Add(np);
                                }
                            }

                            res.physicsStartAwake = obj.physicsStartAwake == true;
                            res.solid = obj.solid == true;
                            res.spriteId = CheckAndFindReference(obj.spriteId, _project) as GMSprite;
                            res.spriteMaskId = CheckAndFindReference(obj.maskSpriteId, _project) as GMSprite;
                            res.visible = obj.visible == true;

                            return res;
                        }
                    case "GMNotes_Model":
                        {
                            GMNotes_Model note = model as GMNotes_Model;

                            GMNotes res = new GMNotes();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = note.resourceName();

                            // don't pass in path as it will be in the folder
                            string newNotesPath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.GetDirectory(), res.GetNotesPath());
                            globalAction.CopyFile(ResourceManager.GetNotesPath(note.id), newNotesPath);

                            return res;
                        }
                    case "GMPath_Model":
                        {
                            GMPath_Model path = model as GMPath_Model;

                            GMPath res = new GMPath();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = path.resourceName();
                            res.closed = path.closed == true;
                            res.kind = Convert.ToInt32(path.kind);

                            res.points = new ResourceList<PathPoint>();
                            // Each point keeps x, y and speed; kind and precision are stored as
                            // ints.
                            foreach (GMPathPoint_Model _point in path.points)
                            {
                                res.points.Add(new PathPoint(_point.x, _point.y, _point.speed));
                            }

                            res.precision = Convert.ToInt32(path.precision);

                            return res;
                        }
                    case "GMRAssetLayer_Model":
                        {
                            GMRAssetLayer_Model layer = model as GMRAssetLayer_Model;

                            GMRAssetLayer res = new GMRAssetLayer();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = layer.name;

                            res.assets = new ResourceList<GMRItem>();
                            foreach (GMRItem_Model item in layer.assets)
                            {
                                GMRItem cit = CheckAndFindReference(item.id, _project, false) as GMRItem;
                                // Items that do not resolve to a GMRItem are left out, which also
                                // keeps null keys out of ParentLinks.
                                if (cit != null)
                                {
                                    ParentLinks.Add(cit, res);
                                    res.assets.Add(cit);
                                }
                            }

                            res.depth = layer.depth;
                            res.gridX = layer.grid_x;
                            res.gridY = layer.grid_y;
                            res.hierarchyFrozen = layer.hierarchyFrozen == true;
                            res.inheritLayerDepth = layer.inheritLayerDepth == true;
                            res.inheritLayerSettings = layer.inheritLayerSettings == true;
                            res.layers = new ResourceList<GMRLayer>();

                            foreach (GMRLayer_Model lay in layer.layers)
                            {
                                GMRLayer clay = CheckAndFindReference(lay.id, _project, false) as GMRLayer;
                                ParentLinks.Add(clay, res);
                                res.layers.Add(clay);
                            }

                            res.userdefinedDepth = layer.userdefined_depth == true;
                            res.visible = layer.visible == true;

                            return res;
                        }
                    case "GMRBackgroundLayer_Model":
                        {
                            GMRBackgroundLayer_Model layer = model as GMRBackgroundLayer_Model;

                            GMRBackgroundLayer res = new GMRBackgroundLayer();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = layer.name;
                            res.animationFPS = layer.animationFPS;
                            res.animationSpeedType = (eAnimSpeedType)layer.animationSpeedType;
                            res.depth = layer.depth;
                            res.gridX = layer.grid_x;
                            res.gridY = layer.grid_y;
                            res.hierarchyFrozen = layer.hierarchyFrozen == true;
                            res.hspeed = layer.hspeed;
                            res.htiled = layer.htiled == true;
                            res.inheritLayerDepth = layer.inheritLayerDepth == true;
                            res.inheritLayerSettings = layer.inheritLayerSettings == true;
                            res.layers = new ResourceList<GMRLayer>();

                            foreach (GMRLayer_Model lay in layer.layers)
                            {
                                GMRLayer clay = CheckAndFindReference(lay.id, _project, false) as GMRLayer;
                                ParentLinks.Add(clay, res);
                                res.layers.Add(clay);
                            }

                            res.spriteId = CheckAndFindReference(layer.spriteId, _project) as GMSprite;
                            // A missing colour becomes 0.
                            res.colour = Convert.ToUInt32(layer.colour != null ? layer.colour.Value : 0);
                            res.stretch = layer.stretch == true;
                            res.userdefinedAnimFPS = layer.userdefined_animFPS == true;
                            res.userdefinedDepth = layer.userdefined_depth == true;
                            res.visible = layer.visible == true;
                            res.vspeed = layer.vspeed;
                            res.vtiled = layer.vtiled == true;
                            res.x = layer.x;
                            res.y = layer.y;

                            return res;
                        }
                    case "GMRGraphic_Model":
                        {
                            GMRGraphic_Model layer = model as GMRGraphic_Model;

                            GMRGraphic res = new GMRGraphic();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = layer.name;
                            res.colour = Convert.ToUInt32(layer.colour != null ? layer.colour.Value : 0);
                            res.frozen = layer.frozen == true;
                            res.h = layer.h;
                            res.ignore = layer.ignore == true;
                            res.inheritItemSettings = layer.inheritItemSettings == true;

                            // inheritedItemId is set only when a parent item exists; resolving it
                            // may convert that item and add it to the project.
                            if (layer.parentItem != null)
                            {
                                res.inheritedItemId = CheckAndFindReference(layer.parentItem.id, _project) as GMRItem;
                            }

                            res.spriteId = CheckAndFindReference(layer.spriteId, _project) as GMSprite;
                            res.u0 = layer.u0;
                            res.u1 = layer.u1;
                            res.v0 = layer.v0;
                            res.v1 = layer.v1;
                            res.w = layer.w;
                            res.x = layer.x;
                            res.y = layer.y;

                            return res;
                        }
                    case "GMRInstance_Model":
                        {
                            GMRInstance_Model layer = model as GMRInstance_Model;

                            GMRInstance res = new GMRInstance();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = layer.name;

                            res.colour = Convert.ToUInt32(layer.colour != null ? layer.colour.Value : 0);
                            // hasCreationCode depends only on a file name being present; the copy
                            // below checks that the file exists.
                            res.hasCreationCode = !string.IsNullOrEmpty(layer.creationCodeFile);
                            res.frozen = layer.frozen == true;
                            res.ignore = layer.ignore == true;
                            res.imageIndex = layer.imageIndex;
                            res.imageSpeed = layer.imageSpeed;
                            res.inheritCode = layer.inheritCode == true;
                            res.inheritItemSettings = layer.inheritItemSettings == true;
                            if (layer.parentItem != null)
                            {
                                res.inheritedItemId = CheckAndFindReference(layer.parentItem.id, _project) as GMRItem;
                            }
                            res.isDnd = layer.IsDnD;
                            res.objectId = CheckAndFindReference(layer.objId, _project) as GMObject;

                            res.properties = new ResourceList<GMOverriddenProperty>();
                            if (layer.properties != null)
                            {
                                foreach (GMOverriddenProperty_Model prop in layer.properties)
                                {
                                    GMOverriddenProperty p = new GMOverriddenProperty();
                                    p.objectId = CheckAndFindReference(prop.objectId, _project) as GMObject;
                                    p.propertyId = CheckAndFindReference(prop.propertyId, _project, false) as GMObjectProperty;
                                    p.value = prop.value;
                                    // Instance overrides are owned through ParentLinks, while
                                    // object overrides set parent directly; in both cases the
                                    // property id resolves only after its declaring object
                                    // registered its properties.
                                    ParentLinks.Add(p, res);
                                    res.properties.Add(p);
                                }
                            }
                            res.rotation = layer.rotation;
                            res.scaleX = layer.scaleX;
                            res.scaleY = layer.scaleY;
                            res.x = layer.x;
                            res.y = layer.y;

                            // Copies the creation code of an instance that does not inherit its code.
                            if (!layer.inheritCode && !string.IsNullOrEmpty(layer.creationCodeFile))
                            {
                                // The target is the rooms folder, then the owner room's name, then
                                // the old file's name; DnD instance code goes through
                                // ConvertDnDApplyTos so its GUIDs become names, other code is
                                // copied as is.
                                string newFilePath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), "rooms", layer.m_ownerRoom.name, RalvoVel.GetFileName(ResourceManager.GetInstanceCreationCodePath(layer.m_ownerRoom.id, layer.id)));
                                string oldFilePath = ResourceManager.GetInstanceCreationCodePath(layer.m_ownerRoom.id, layer.id);

                                if (FileAPI.FileSystem.FileExists(oldFilePath).wait() == FileError.OK)
                                {
                                    if (res.isDnd)
                                    {
                                        ConvertDnDApplyTos("InstanceCC", oldFilePath, newFilePath);
                                    }
                                    else
                                    {
                                        globalAction.CopyFile(oldFilePath, newFilePath);
                                    }
                                }
                            }

                            return res;
                        }
                    case "GMRInstanceLayer_Model":
                        {
                            GMRInstanceLayer_Model layer = model as GMRInstanceLayer_Model;

                            GMRInstanceLayer res = new GMRInstanceLayer();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = layer.name;
                            res.depth = layer.depth;
                            res.gridX = layer.grid_x;
                            res.gridY = layer.grid_y;
                            res.hierarchyFrozen = layer.hierarchyFrozen == true;
                            res.inheritLayerDepth = layer.inheritLayerDepth == true;
                            res.inheritLayerSettings = layer.inheritLayerSettings == true;
                            res.instances = new ResourceList<GMRInstance>();

                            foreach (GMRInstance_Model ins in layer.instances)
                            {
                                GMRInstance cins = CheckAndFindReference(ins.id, _project, false) as GMRInstance;
                                ParentLinks.Add(cins, res);
                                res.instances.Add(cins);
                            }

                            res.layers = new ResourceList<GMRLayer>();
                            foreach (GMRLayer_Model lay in layer.layers)
                            {
                                GMRLayer clay = CheckAndFindReference(lay.id, _project, false) as GMRLayer;
                                ParentLinks.Add(clay, res);
                                res.layers.Add(clay);
                            }

                            res.userdefinedDepth = layer.userdefined_depth == true;
                            res.visible = layer.visible == true;

                            return res;
                        }
                    case "GMRSequenceGraphic_Model":
                        {
                            GMRSequenceGraphic_Model layer = model as GMRSequenceGraphic_Model;

                            GMRSequenceGraphic res = new GMRSequenceGraphic();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = layer.name;
                            res.colour = layer.colour.Value;
                            res.frozen = layer.frozen == true;
                            res.headPosition = Convert.ToSingle(layer.headPosition);
                            res.ignore = layer.ignore == true;
                            res.inheritItemSettings = layer.inheritItemSettings == true;

                            if (layer.parentItem != null)
                            {
                                res.inheritedItemId = CheckAndFindReference(layer.parentItem.id, _project) as GMRItem;
                            }

                            res.rotation = layer.rotation;
                            res.scaleX = layer.scaleX;
                            res.scaleY = layer.scaleY;
                            res.sequenceId = CheckAndFindReference(layer.sequenceId, _project, false) as GMSequence;
                            res.x = layer.x;
                            res.y = layer.y;

                            // Attempt to translate from FPS to animationSpeed values properly.
                            float animationFPS = layer.animationFPS;
                            // Example: with userdefined_animFPS set and a sequence playing 60
                            // frames per second, a layer rate of 30 gives animationSpeed 0.5.
                            // Without the flag, or with a sequence speed of 0 or measured per game
                            // frame, animationSpeed keeps its constructed value.
                            if (layer.userdefined_animFPS)
                            {
                                GMSequence sequence = res.sequenceId;
                                if (sequence != null && sequence.playbackSpeed > 0f
                                    && sequence.playbackSpeedType == eAnimSpeedType.FramesPerSecond)
                                {
                                    // GMS1.4 FPS does not scale with the room speed, but animationSpeed does, so it must be calculated outside
                                    res.animationSpeed = animationFPS / sequence.playbackSpeed;
                                }
                            }

                            return res;
                        }
                    case "GMRoom_Model":
                        {
                            GMRoom_Model room = model as GMRoom_Model;

                            GMRoom res = new GMRoom();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = room.resourceName();

                            res.creationCodeFile = room.creationCodeFile;
                            res.inheritCode = room.inheritCode == true;
                            res.inheritCreationOrder = room.inheritCreationOrder == true;
                            res.inheritLayers = room.inheritLayers == true;
                            res.isDnd = room.IsDnD;
                            res.sequenceId = CheckAndFindReference(room.sequenceId, _project, false) as GMSequence;

                            res.layers = new ResourceList<GMRLayer>();
                            // Layers are converted before instanceCreationOrderIDs, so instances
                            // met inside them are already in ResourceLinks when the creation order
                            // is resolved and come back as the same objects.
                            foreach (GMRLayer_Model layer in room.layers)
                            {
                                GMRLayer cLayer = CheckAndFindReference(layer.id, _project, false) as GMRLayer;
                                ParentLinks.Add(cLayer, res);
                                res.layers.Add(cLayer);
                            }

                            res.instanceCreationOrder = new ResourceList<GMRInstance>();
                            foreach (Guid os in room.instanceCreationOrderIDs)
                            {
                                GMRInstance cos = CheckAndFindReference(os, _project) as GMRInstance;
                                res.instanceCreationOrder.Add(cos);
                            }

                            res.parentRoom = CheckAndFindReference(room.parentId, _project) as GMRoom;

                            res.physicsSettings = new GMRoomPhysicsSettings();
                            res.physicsSettings.inheritPhysicsSettings = room.inheritPhysicsSettings == true;
                            res.physicsSettings.PhysicsWorld = room.PhysicsWorld == true;
                            res.physicsSettings.PhysicsWorldGravityX = room.PhysicsWorldGravityX;
                            res.physicsSettings.PhysicsWorldGravityY = room.PhysicsWorldGravityY;
                            res.physicsSettings.PhysicsWorldPixToMetres = room.PhysicsWorldPixToMeters;

                            res.roomSettings = new GMRoomSettings();
                            res.roomSettings.Height = room.Height;
                            res.roomSettings.inheritRoomSettings = room.inheritRoomSettings == true;
                            res.roomSettings.persistent = room.persistent == true;
                            res.roomSettings.Width = room.Width;

                            res.views = new ResourceList<GMRView>();
                            foreach (GMRView_Model view in room.views)
                            {
                                GMRView addedView = new GMRView();
                                addedView.hborder = view.hborder;
                                addedView.hport = view.hport;
                                addedView.hspeed = view.hspeed;
                                addedView.hview = view.hview;
                                addedView.inherit = view.inherit == true;
                                addedView.objectId = CheckAndFindReference(view.objId, _project) as GMObject;
                                addedView.vborder = view.vborder;
                                addedView.visible = view.visible == true;
                                addedView.vspeed = view.vspeed;
                                addedView.wport = view.wport;
                                addedView.wview = view.wview;
                                addedView.xport = view.xport;
                                addedView.xview = view.xview;
                                addedView.yport = view.yport;
                                addedView.yview = view.yview;

                                res.views.Add(addedView);
                            }

                            res.viewSettings = new GMRoomViewSettings();
                            res.viewSettings.clearDisplayBuffer = room.clearDisplayBuffer == true;
                            res.viewSettings.clearViewBackground = room.clearViewBackground == true;
                            res.viewSettings.enableViews = room.enableViews == true;
                            res.viewSettings.inheritViewSettings = room.inheritViewSettings == true;

                            // Copies the room creation code when the room has one.
                            if (!string.IsNullOrWhiteSpace(res.creationCodeFile))
                            {
                                // The creation code file keeps its name inside the room's
                                // directory; DnD rooms go through ConvertDnDApplyTos, others are
                                // copied.
                                if (FileAPI.FileSystem.FileExists(ResourceManager.GetRoomCreationCodePath(room.id)).wait() == FileError.OK)
                                {
                                    string newFilePath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.GetDirectory(), res.creationCodeFile);
                                    string oldFilePath = ResourceManager.GetRoomCreationCodePath(room.id);
                                    if (res.isDnd)
                                    {
                                        ConvertDnDApplyTos("RoomCC", oldFilePath, newFilePath);
                                    }
                                    else
                                    {
                                        globalAction.CopyFile(oldFilePath, newFilePath);
                                    }
                                }
                            }

                            return res;
                        }
                    case "GMRPathLayer_Model":
                        {
                            GMRPathLayer_Model layer = model as GMRPathLayer_Model;

                            GMRPathLayer res = new GMRPathLayer();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = layer.name;
                            // A missing colour becomes white here, unlike the other layer kinds,
                            // which use 0.
                            res.colour = layer.colour != null ? layer.colour.Value : Colour.White.Value;
                            res.depth = layer.depth;
                            res.gridX = layer.grid_x;
                            res.gridY = layer.grid_y;
                            res.hierarchyFrozen = layer.hierarchyFrozen == true;
                            res.inheritLayerDepth = layer.inheritLayerDepth == true;
                            res.inheritLayerSettings = layer.inheritLayerSettings == true;
                            res.layers = new ResourceList<GMRLayer>();

                            foreach (GMRLayer_Model lay in layer.layers)
                            {
                                GMRLayer clay = CheckAndFindReference(lay.id, _project, false) as GMRLayer;
                                ParentLinks.Add(clay, res);
                                res.layers.Add(clay);
                            }

                            res.pathId = CheckAndFindReference(layer.pathId, _project) as GMPath;
                            res.userdefinedDepth = layer.userdefined_depth == true;
                            res.visible = layer.visible == true;

                            return res;
                        }
                    case "GMRSpriteGraphic_Model":
                        {
                            GMRSpriteGraphic_Model layer = model as GMRSpriteGraphic_Model;

                            GMRSpriteGraphic res = new GMRSpriteGraphic();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = layer.name;
                            res.colour = Convert.ToUInt32(layer.colour != null ? layer.colour.Value : 0);
                            res.frozen = layer.frozen == true;
                            res.ignore = layer.ignore == true;
                            res.inheritItemSettings = layer.inheritItemSettings == true;

                            if (layer.parentItem != null)
                            {
                                res.inheritedItemId = CheckAndFindReference(layer.parentItem.id, _project) as GMRItem;
                            }

                            res.rotation = layer.rotation;
                            res.scaleX = layer.scaleX;
                            res.scaleY = layer.scaleY;
                            res.spriteId = CheckAndFindReference(layer.spriteId, _project) as GMSprite;
                            res.x = layer.x;
                            res.y = layer.y;
                            res.headPosition = layer.headPosition;

                            // Attempt to translate from FPS to animationSpeed values properly.
                            bool userdefined_animFPS = layer.userdefined_animFPS;
                            float animationFPS = layer.animationFPS;
                            eAnimSpeedType animationSpeedType = (SolbeTec.Resources.eAnimSpeedType)layer.animationSpeedType;
                            if (userdefined_animFPS)
                            {
                                GMSprite sprite = res.spriteId;
                                if (sprite != null && sprite.sequence != null)
                                {
                                    GMMainOptions main = _project.adapter<GMProjectAdapter>().GetMainOptions();
                                    if (main != null)
                                    {
                                        float gameSpeed = main.option_game_speed;
                                        GMSequence sequence = sprite.sequence;

                                        // in GMS1, GMS2, if sequence.playBackSpeedType != eAnimSpeedType.FPS it means the animation is frame based.
                                        // Frame based animation must be scaled by the game speed.
                                        // So, we must do the same while converting the GMS1 project to GMS2 project.

                                        float seqFPS = sequence.playbackSpeedType == eAnimSpeedType.FramesPerGameFrame ? sequence.playbackSpeed * gameSpeed : sequence.playbackSpeed;
                                        // Example: at game speed 60, a sequence at 1 frame per
                                        // game frame gives seqFPS 60; a layer rate of 30 frames
                                        // per second gives spriteFPS 30 and animationSpeed 0.5,
                                        // and a layer rate of 0.5 per game frame gives the same.
                                        float spriteFPS = animationSpeedType == eAnimSpeedType.FramesPerGameFrame ? animationFPS * gameSpeed : animationFPS;

                                        // GMS1.4 FPS does not scale with the room speed, but animationSpeed does, so it must be calculated outside
                                        if (seqFPS > 0f)
                                        {
                                            res.animationSpeed = spriteFPS / seqFPS;
                                        }
                                    }
                                }
                            }

                            return res;
                        }
                    case "GMRTileLayer_Model":
                        {
                            GMRTileLayer_Model layer = model as GMRTileLayer_Model;

                            GMRTileLayer res = new GMRTileLayer();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = layer.name;
                            res.depth = layer.depth;
                            res.gridX = layer.grid_x;
                            res.gridY = layer.grid_y;
                            res.hierarchyFrozen = layer.hierarchyFrozen == true;
                            res.inheritLayerDepth = layer.inheritLayerDepth == true;
                            res.inheritLayerSettings = layer.inheritLayerSettings == true;
                            res.layers = new ResourceList<GMRLayer>();

                            foreach (GMRLayer_Model lay in layer.layers)
                            {
                                GMRLayer clay = CheckAndFindReference(lay.id, _project, false) as GMRLayer;
                                ParentLinks.Add(clay, res);
                                res.layers.Add(clay);
                            }

                            res.tiles = new TileMap(layer.tiles.Tiles);
                            res.tilesetId = CheckAndFindReference(layer.tilesetId, _project) as GMTileSet;
                            res.userdefinedDepth = layer.userdefined_depth == true;
                            res.visible = layer.visible == true;
                            res.x = layer.x;
                            res.y = layer.y;

                            return res;
                        }
                    case "GMRLayer_Model":
                        {
                            GMRLayer_Model layer = model as GMRLayer_Model;

                            GMRLayer res = new GMRLayer();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = layer.name;
                            res.depth = layer.depth;
                            res.gridX = layer.grid_x;
                            res.gridY = layer.grid_y;
                            res.hierarchyFrozen = layer.hierarchyFrozen == true;
                            res.inheritLayerDepth = layer.inheritLayerDepth == true;
                            res.inheritLayerSettings = layer.inheritLayerSettings == true;
                            res.inheritVisibility = layer.inheritVisibility == true;
                            res.inheritSubLayers = layer.inheritSubLayers == true;
                            res.layers = new ResourceList<GMRLayer>();

                            foreach (GMRLayer_Model lay in layer.layers)
                            {
                                GMRLayer clay = CheckAndFindReference(lay.id, _project, false) as GMRLayer;
                                ParentLinks.Add(clay, res);
                                res.layers.Add(clay);
                            }

                            res.userdefinedDepth = layer.userdefined_depth == true;
                            res.visible = layer.visible == true;

                            return res;
                        }
                    case "GMScript_Model":
                        {
                            GMScript_Model script = model as GMScript_Model;

                            GMScript res = new GMScript();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = script.resourceName();

                            res.isCompatibility = script.IsCompatibility == true;
                            res.isDnD = script.IsDnD == true;

                            string oldReal = ResourceManager.GetScriptPath(script.id);
                            string newReal = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.GetDirectory(), res.name + ".gml");

                            // DnD scripts are first rewritten into the new path by
                            // ConvertDnDApplyTos and then wrapped in place by ConvertScript
                            // reading and writing that same file; plain scripts are wrapped
                            // straight from the old path.
                            if (res.isDnD)
                            {
                                ConvertDnDApplyTos(res.name, oldReal, newReal);

                                ConvertScript(res.name, newReal, newReal);
                            }
                            else
                            {
                                ConvertScript(res.name, oldReal, newReal);
                            }

                            return res;
                        }
                    case "GMSequence_Model":
                        {
                            GMSequence_Model sequence = model as GMSequence_Model;

                            GMSequence res = new GMSequence();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = sequence.resourceName();

                            res.playback = (SolbeTec.Resources.eSequencePlayback)sequence.playback;
                            res.playbackSpeed = (float)sequence.playbackSpeed;
                            res.playbackSpeedType = (eAnimSpeedType)sequence.playbackSpeedType;
                            res.backdropHeight = sequence.backdropHeight;
                            res.backdropWidth = sequence.backdropWidth;
                            res.headPosition = sequence.headPosition;
                            res.length = sequence.length;
                            res.lockOrigin = sequence.lockOrigin == true;
                            res.showBackdrop = sequence.showBackdrop == true;
                            if (null != sequence.visibleRange)
                            {
                                res.visibleRange = new Point(sequence.visibleRange.x, sequence.visibleRange.y);
                            }
                            res.volume = sequence.volume;
                            res.xorigin = sequence.xorigin;
                            res.yorigin = sequence.yorigin;
                            // The new sequence starts with an empty event store; tracks are
                            // converted unattached and owned through ParentLinks.
                            res.events = new KeyframeStore<MessageEventKeyframe>();

                            res.tracks = new ResourceList<GMBaseTrack>();
                            if (sequence.tracks != null)
                            {
                                foreach (GMBaseTrack_Model track in sequence.tracks)
                                {
                                    GMBaseTrack ctrack = CheckAndFindReference(track.id, _project, false) as GMBaseTrack;
                                    ParentLinks.Add(ctrack, res);
                                    res.tracks.Add(ctrack);
                                }
                            }

                            return res;
                        }
                    case "GMShader_Model":
                        {
                            GMShader_Model shader = model as GMShader_Model;
                            GMShader res = new GMShader();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = shader.resourceName();
                            // Shader types map one to one; any other value falls back to GLSLES.
                            switch (shader.type)
                            {
                                case SolbeTec.MVCFormat.eShaderType.None:
                                    res.type = eShaderType.None;
                                    break;
                                case SolbeTec.MVCFormat.eShaderType.GLSL:
                                    res.type = eShaderType.GLSL;
                                    break;
                                case SolbeTec.MVCFormat.eShaderType.GLSLES:
                                    res.type = eShaderType.GLSLES;
                                    break;
                                case SolbeTec.MVCFormat.eShaderType.HLSL11:
                                    res.type = eShaderType.HLSL11;
                                    break;
                                case SolbeTec.MVCFormat.eShaderType.PSSL:
                                    res.type = eShaderType.PSSL;
                                    break;
                                default:
                                    res.type = eShaderType.GLSLES;
                                    break;
                            }

                            // Fragment and vertex sources are copied side by side into the
                            // shader's directory as name.fsh and name.vsh.
                            string newShaderPath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.GetDirectory(), res.name);

                            globalAction.CopyFile(ResourceManager.GetFragmentPath(shader.id), newShaderPath + ".fsh");
                            globalAction.CopyFile(ResourceManager.GetVertexPath(shader.id), newShaderPath + ".vsh");

                            return res;
                        }
                    case "GMSprite_Model":
                        {
                            GMSprite_Model sprite = model as GMSprite_Model;

                            GMSprite res = new GMSprite();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = sprite.resourceName();

                            res.bboxMode = (eBboxMode)Convert.ToInt32(sprite.bboxmode);
                            res.bbox_bottom = Convert.ToInt32(sprite.bbox_bottom);
                            res.bbox_left = Convert.ToInt32(sprite.bbox_left);
                            res.bbox_right = Convert.ToInt32(sprite.bbox_right);
                            res.bbox_top = Convert.ToInt32(sprite.bbox_top);

                            // Precise collision combined with separate masks becomes
                            // PrecisePerFrame; every other kind passes through the int cast.
                            res.collisionKind = (eSpriteColKind)(Convert.ToInt32(sprite.colkind));

                            if (res.collisionKind == eSpriteColKind.Precise && sprite.sepmasks)
                            {
                                res.collisionKind = eSpriteColKind.PrecisePerFrame;
                            }

                            res.collisionTolerance = Convert.ToUInt32(sprite.coltolerance);
                            res.edgeFiltering = sprite.edgeFiltering;
                            res.For3D = sprite.For3D;
                            res.DynamicTexturePage = sprite.DynamicTexturePage;

                            res.layers = new ResourceList<GMImageLayer>();
                            res.type = (SolbeTec.Resources.eGMSpriteType)sprite.type;

                            // Top-level layers get this sprite as parent directly; every layer the
                            // adapter's flat list returns, nested ones included, is also queued in
                            // ParentLinks so FixParents attaches it to the sprite.
                            foreach (GMImageLayer_Model model2 in sprite.layers)
                            {
                                GMImageLayer cmodel2 = CheckAndFindReference(model2.id, _project, false) as GMImageLayer;
                                cmodel2.parent = res;
                                res.layers.Add(cmodel2);
                            }

                            //GUULE 55: Also update resource when folders are involved
                            foreach (GMImageLayer layer in res.adapter<GMSpriteAdapter>().GetFlatLayerList(true))
                            {
                                ParentLinks.Add(layer, res);
                            }

                            // The sprite's sequence is converted unattached and owned through
                            // ParentLinks.
                            res.sequence = CheckAndFindReference(sprite.sequence.id, _project, false) as GMSequence;
                            ParentLinks.Add(res.sequence, res);

                            res.frameCountIsLength = sprite.frameCountIsLength;
                            res.frames = new ResourceList<GMSpriteFrame>();
                            if (sprite.frames != null)
                            {
                                switch (res.type)
                                {
                                    // Each frame's composite image is copied as the frame id plus
                                    // .png into the sprite's directory, and each layer image into
                                    // layers, then the frame id, keeping its old file name.
                                    case eGMSpriteType.Bitmap:
                                        {
                                            foreach (GMSpriteFrame_Model frame in sprite.frames)
                                            {
                                                GMSpriteFrame cframe = CheckAndFindReference(frame.id, _project, false) as GMSpriteFrame;

                                                // Copy composite sprite frame
                                                string newCompositeFramePath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.GetDirectory(), frame.compositeImage.FrameId.ToString() + ".png");
                                                globalAction.CopyFile(ResourceManager.GetImagePath(sprite.id, frame.compositeImage.LayerId, frame.compositeImage.FrameId), newCompositeFramePath);

                                                // Copy sprite frame layer images
                                                foreach (GMSpriteImage_Model frameImage in frame.images)
                                                {
                                                    string newFrameLayerImagePath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.GetDirectory(), "layers", frameImage.FrameId.ToString(), RalvoVel.GetFileName(ResourceManager.GetImagePath(sprite.id, frameImage.LayerId, frameImage.FrameId)));
                                                    globalAction.CopyFile(ResourceManager.GetImagePath(sprite.id, frameImage.LayerId, frameImage.FrameId), newFrameLayerImagePath);
                                                }

                                                ParentLinks.Add(cframe, res);
                                                res.frames.Add(cframe);
                                            }
                                            break;
                                        }
                                    // Vector sprites use only the first frame, whose composite
                                    // file is copied into sprites, then the sprite name, as the
                                    // frame id plus .swf.
                                    case eGMSpriteType.Vector:
                                        {
                                            GMSpriteFrame_Model frame = sprite.frames[0];
                                            GMSpriteFrame cframe = CheckAndFindReference(frame.id, _project, false) as GMSpriteFrame;
                                            cframe.parent = res;

                                            // Copy sprite frame composite image
                                            string newCompositeFramePath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), "sprites", res.name, frame.compositeImage.FrameId.ToString() + ".swf");
                                            globalAction.CopyFile(ResourceManager.GetImagePath(sprite.id, frame.compositeImage.LayerId, frame.compositeImage.FrameId), newCompositeFramePath);

                                            ParentLinks.Add(cframe, res);
                                            res.frames.Add(cframe);
                                            break;
                                        }
                                    // Spine sprites also use only the first frame: its composite
                                    // file becomes the .json, the first associated atlas path the
                                    // .atlas, and every associated texture is copied beside them
                                    // under its own file name.
                                    case eGMSpriteType.Spine:
                                        {
                                            GMSpriteFrame_Model frame = sprite.frames[0];
                                            GMSpriteFrame cframe = CheckAndFindReference(frame.id, _project, false) as GMSpriteFrame;
                                            cframe.parent = res;
                                            string newSpineSprityJson = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), "sprites", res.name, frame.compositeImage.FrameId.ToString() + ".json");
                                            string newSpineSprityAtlas = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), "sprites", res.name, frame.compositeImage.FrameId.ToString() + ".atlas");

                                            List<string> jsonImages = ResourceManager.GetAssociatedImagePath(SolbeTec.MVCFormat.eSpriteAssociatedFile.SpineTexture, sprite, frame.id);

                                            globalAction.CopyFile(ResourceManager.GetImagePath(sprite.id, frame.compositeImage.LayerId, frame.compositeImage.FrameId), newSpineSprityJson);
                                            globalAction.CopyFile(ResourceManager.GetAssociatedImagePath(SolbeTec.MVCFormat.eSpriteAssociatedFile.Atlas, sprite, frame.id)[0], newSpineSprityAtlas);

                                            // Copy sprite frame associated images
                                            foreach (string _assocImage in jsonImages)
                                            {
                                                globalAction.CopyFile(_assocImage, RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), "sprites", res.name, RalvoVel.GetFileName(_assocImage)));
                                            }

                                            ParentLinks.Add(cframe, res);
                                            res.frames.Add(cframe);
                                            break;
                                        }
                                }
                            }

                            res.gridX = Convert.ToInt32(sprite.gridX);
                            res.gridY = Convert.ToInt32(sprite.gridY);
                            res.height = Convert.ToInt32(sprite.height);
                            res.HTile = Convert.ToBoolean(sprite.HTile);
                            res.preMultiplyAlpha = Convert.ToBoolean(sprite.premultiplyAlpha);
                            // A null swatch list stays null.
                            res.swatchColours = sprite.swatchColours != null ? sprite.swatchColours.ToResourceList<uint>() : null;
                            res.swfPrecision = sprite.swfPrecision;
                            res.textureGroupId = CheckAndFindReference(sprite.textureGroupId, _project) as GMTextureGroup;
                            res.userSetLength = sprite.userSetLength == true;
                            res.VTile = Convert.ToBoolean(sprite.VTile);
                            res.width = Convert.ToInt32(sprite.width);

                            //Do Spine/SWF URL Link
                            if (eGMSpriteType.Spine == res.type || eGMSpriteType.Vector == res.type)
                            {
                                // Vector and Spine sprites wait in SWFAndSpineSprites until
                                // PostDeserialise, where AddedToProject runs before
                                // UpdateSpriteOrigin; other sprites update their origin now.
                                SWFAndSpineSprites.Add(res);
                            }
                            else
                            {
                                res.adapter<GMSpriteAdapter>().UpdateSpriteOrigin();
                            }

                            return res;
                        }
                    case "GMSpriteFrame_Model":
                        {
                            GMSpriteFrame_Model frame = model as GMSpriteFrame_Model;

                            GMSpriteFrame res = new GMSpriteFrame();
                            InProgress.Push(new Guid2Resource(id, res));

                            // The frame is named by its model id. Its composite bitmap points back
                            // at this frame with no layer, and each image's FrameId and LayerId
                            // are resolved to this frame and the converted layer.
                            res.name = frame.id.ToString();
                            res.compositeImage = CheckAndFindReference(frame.compositeImage.id, _project, false) as GMSpriteBitmap;

                            // This code aims to resolve the naming issue that arises when compositing. See GUULE-10954.
                            res.compositeImage.name = "imported";
                            res.compositeImage.FrameId = res;
                            res.compositeImage.LayerId = null;

                            ParentLinks.Add(res.compositeImage, res);

                            res.images = new ResourceList<GMSpriteImage>();
                            foreach (GMSpriteImage_Model imageModel in frame.images)
                            {
                                GMSpriteImage cimageModel = CheckAndFindReference(imageModel.id, _project, false) as GMSpriteImage;

                                cimageModel.FrameId = res;
                                cimageModel.LayerId = CheckAndFindReference(imageModel.LayerId, _project, false) as GMImageLayer;

                                ParentLinks.Add(cimageModel, res);
                                res.images.Add(cimageModel);
                            }

                            return res;
                        }
                    // Group tracks carry only base track data; their child tracks come through
                    // FillBaseTrack, as do the clip mask parts below.
                    case "GMGroupTrack_Model":
                        {
                            GMGroupTrack_Model group = model as GMGroupTrack_Model;
                            GMGroupTrack res = new GMGroupTrack();
                            InProgress.Push(new Guid2Resource(id, res));

                            FillBaseTrack(res, group, _project);

                            return res;
                        }
                    case "GMGraphicTrack_Model":
                        {
                            GMGraphicTrack_Model graphic = model as GMGraphicTrack_Model;
                            GMGraphicTrack res = new GMGraphicTrack();
                            InProgress.Push(new Guid2Resource(id, res));
                            FillBaseTrack(res, graphic, _project);

                            res.keyframes = new KeyframeStore<AssetSpriteKeyframe>();
                            // Keyframes are rebuilt channel by channel: each channel's GUID
                            // resolves to a sprite without adding it, and key, stretch and length
                            // are kept.
                            foreach (SolbeTec.MVC.Sequences.Keyframe<SolbeTec.MVC.Sequences.GuidKeyframe> otherKeyframe in graphic.keyframes.Keyframes)
                            {
                                var newValues = new ChannelValueCollection<IKeyframeData>(otherKeyframe.ChannelCount);
                                foreach (KeyValuePair<int, SolbeTec.MVC.Sequences.GuidKeyframe> valueAtCHannel in otherKeyframe.Channels)
                                {
                                    GMSprite sprite = CheckAndFindReference(valueAtCHannel.Value.Guid, _project, false) as GMSprite;
                                    newValues.Add(valueAtCHannel.Key, new AssetSpriteKeyframe(sprite));
                                }
                                res.keyframes.Add(otherKeyframe.Key, newValues, otherKeyframe.Stretch, otherKeyframe.Length);
                            }

                            return res;
                        }
                    case "GMAudioTrack_Model":
                        {
                            GMAudioTrack_Model audio = model as GMAudioTrack_Model;
                            GMAudioTrack res = new GMAudioTrack();
                            InProgress.Push(new Guid2Resource(id, res));
                            FillBaseTrack(res, audio, _project);

                            res.keyframes = new KeyframeStore<AudioKeyframe>();
                            foreach (SolbeTec.MVC.Sequences.Keyframe<SolbeTec.MVC.Sequences.AudioKeyframe> otherKeyframe in audio.keyframes.Keyframes)
                            {
                                var newValues = new ChannelValueCollection<IKeyframeData>(otherKeyframe.ChannelCount);
                                foreach (KeyValuePair<int, SolbeTec.MVC.Sequences.AudioKeyframe> valueAtCHannel in otherKeyframe.Channels)
                                {
                                    AudioKeyframe newKeyframe = new AudioKeyframe();
                                    // The sound id resolves to a ResourceBase with no type check,
                                    // and the mode is a plain cast.
                                    newKeyframe.Id = CheckAndFindReference(valueAtCHannel.Value.SoundId, _project, false);
                                    newKeyframe.Mode = (eSoundMode)valueAtCHannel.Value.Mode;

                                    newValues.Add(valueAtCHannel.Key, newKeyframe);
                                }
                                res.keyframes.Add(otherKeyframe.Key, newValues, otherKeyframe.Stretch, otherKeyframe.Length);
                            }

                            return res;
                        }
                    case "GMClipMask_Mask_Model":
                        {
                            GMClipMask_Mask_Model mask = model as GMClipMask_Mask_Model;
                            GMClipMask_Mask res = new GMClipMask_Mask();
                            InProgress.Push(new Guid2Resource(id, res));
                            FillBaseTrack(res, mask, _project);

                            return res;
                        }
                    case "GMClipMask_Subject_Model":
                        {
                            GMClipMask_Subject_Model subject = model as GMClipMask_Subject_Model;

                            GMClipMask_Subject res = new GMClipMask_Subject();
                            InProgress.Push(new Guid2Resource(id, res));
                            FillBaseTrack(res, subject, _project);

                            return res;
                        }
                    case "GMClipMaskTrack_Model":
                        {
                            GMClipMaskTrack_Model clipMask = model as GMClipMaskTrack_Model;
                            GMClipMaskTrack res = new GMClipMaskTrack();
                            InProgress.Push(new Guid2Resource(id, res));
                            FillBaseTrack(res, clipMask, _project);

                            return res;
                        }
                    case "GMColorTrack_Model":
                        {
                            GMColorTrack_Model color = model as GMColorTrack_Model;
                            GMColourTrack res = new GMColourTrack();
                            InProgress.Push(new Guid2Resource(id, res));

                            FillBaseTrack(res, color, _project);

                            res.keyframes = new KeyframeStore<ColourKeyframe>();
                            foreach (SolbeTec.MVC.Sequences.Keyframe<SolbeTec.MVC.Sequences.ColorKeyframe> otherKeyframe in color.keyframes.Keyframes)
                            {
                                var newValues = new ChannelValueCollection<IKeyframeData>(otherKeyframe.ChannelCount);
                                foreach (KeyValuePair<int, SolbeTec.MVC.Sequences.ColorKeyframe> valueAtCHannel in otherKeyframe.Channels)
                                {
                                    ColourKeyframe newKeyframe = new ColourKeyframe();
                                    newKeyframe.Colour = (UInt32)valueAtCHannel.Value.Color.Value;
                                    newValues.Add(valueAtCHannel.Key, newKeyframe);
                                }
                                res.keyframes.Add(otherKeyframe.Key, newValues, otherKeyframe.Stretch, otherKeyframe.Length);
                            }

                            return res;
                        }
                    case "GMRealTrack_Model":
                        {
                            GMRealTrack_Model real = model as GMRealTrack_Model;
                            GMRealTrack res = new GMRealTrack();
                            InProgress.Push(new Guid2Resource(id, res));
                            FillBaseTrack(res, real, _project);

                            res.keyframes = new KeyframeStore<RealKeyframe>();
                            foreach (SolbeTec.MVC.Sequences.Keyframe<SolbeTec.MVC.Sequences.RealKeyframe> otherKeyframe in real.keyframes.Keyframes)
                            {
                                var newValues = new ChannelValueCollection<IKeyframeData>(otherKeyframe.ChannelCount);
                                foreach (KeyValuePair<int, SolbeTec.MVC.Sequences.RealKeyframe> valueAtCHannel in otherKeyframe.Channels)
                                {
                                    float realValue = valueAtCHannel.Value.RealValue;
                                    // IsCurveEmbedded decides whether a newly converted curve is
                                    // added to the project. A resolved curve becomes a curve
                                    // keyframe tied to this track; otherwise the plain real value
                                    // is kept, which also covers an empty curve id.
                                    GMAnimCurve animCurve = CheckAndFindReference(valueAtCHannel.Value.AnimCurveId, _project, valueAtCHannel.Value.IsCurveEmbedded) as GMAnimCurve;
                                    RealKeyframe newKeyframe;
                                    if (animCurve != null)
                                    {
                                        newKeyframe = new RealKeyframe(animCurve, false, res);
                                    }
                                    else
                                    {
                                        newKeyframe = new RealKeyframe(realValue);
                                    }
                                    newValues.Add(valueAtCHannel.Key, newKeyframe);
                                }
                                res.keyframes.Add(otherKeyframe.Key, newValues, otherKeyframe.Stretch, otherKeyframe.Length);
                            }

                            return res;
                        }
                    case "GMSequenceTrack_Model":
                        {
                            GMSequenceTrack_Model sequence = model as GMSequenceTrack_Model;
                            GMSequenceTrack res = new GMSequenceTrack();
                            InProgress.Push(new Guid2Resource(id, res));
                            FillBaseTrack(res, sequence, _project);

                            res.keyframes = new KeyframeStore<AssetSequenceKeyframe>();
                            foreach (SolbeTec.MVC.Sequences.Keyframe<SolbeTec.MVC.Sequences.GuidKeyframe> otherKeyframe in sequence.keyframes.Keyframes)
                            {
                                var newValues = new ChannelValueCollection<IKeyframeData>(otherKeyframe.ChannelCount);
                                foreach (KeyValuePair<int, SolbeTec.MVC.Sequences.GuidKeyframe> valueAtCHannel in otherKeyframe.Channels)
                                {
                                    // Sequences referenced here use the default add flag, so a
                                    // newly converted one is added to the project, unlike the
                                    // other keyframe references.
                                    GMSequence seq = CheckAndFindReference(valueAtCHannel.Value.Guid, _project) as GMSequence;
                                    newValues.Add(valueAtCHannel.Key, new AssetSequenceKeyframe(seq));
                                }
                                res.keyframes.Add(otherKeyframe.Key, newValues, otherKeyframe.Stretch, otherKeyframe.Length);
                            }

                            return res;
                        }
                    case "GMSpriteFramesTrack_Model":
                        {
                            GMSpriteFramesTrack_Model frames = model as GMSpriteFramesTrack_Model;
                            GMSpriteFramesTrack res = new GMSpriteFramesTrack();
                            InProgress.Push(new Guid2Resource(id, res));
                            FillBaseTrack(res, frames, _project);

                            res.keyframes = new KeyframeStore<SpriteFrameKeyframe>();
                            foreach (SolbeTec.MVC.Sequences.Keyframe<SolbeTec.MVC.Sequences.SpriteFrameKeyframe> otherKeyframe in frames.keyframes.Keyframes)
                            {
                                var newValues = new ChannelValueCollection<IKeyframeData>(otherKeyframe.ChannelCount);
                                foreach (KeyValuePair<int, SolbeTec.MVC.Sequences.SpriteFrameKeyframe> valueAtCHannel in otherKeyframe.Channels)
                                {
                                    GMSpriteFrame frame = CheckAndFindReference(valueAtCHannel.Value.FrameId, _project, false) as GMSpriteFrame;
                                    newValues.Add(valueAtCHannel.Key, new SpriteFrameKeyframe(frame));
                                }
                                res.keyframes.Add(otherKeyframe.Key, newValues, otherKeyframe.Stretch, otherKeyframe.Length);
                            }

                            return res;
                        }
                    case "GMSpriteImage_Model":
                        {
                            // Image and bitmap shells carry no data of their own; the sprite frame
                            // branch fills their name, FrameId and LayerId.
                            GMSpriteImage res = new GMSpriteImage();
                            InProgress.Push(new Guid2Resource(id, res));

                            return res;
                        }
                    case "GMSpriteBitmap_Model":
                        {
                            GMSpriteBitmap res = new GMSpriteBitmap();
                            InProgress.Push(new Guid2Resource(id, res));

                            return res;
                        }
                    case "GMSound_Model":
                        {
                            GMSound_Model sound = model as GMSound_Model;

                            GMSound res = new GMSound();
                            InProgress.Push(new Guid2Resource(id, res));

                            res.name = sound.resourceName();

                            // The source audioGroupGuid lands in audioGroupId, the same rename
                            // PropertyRemaps applies to config deltas. The sound file is copied
                            // under the resource name into its directory.
                            res.audioGroupId = CheckAndFindReference(sound.audioGroupGuid, _project) as GMAudioGroup;
                            res.bitDepth = (SolbeTec.Resources.eGMSoundBitDepth)sound.bitDepth;
                            res.bitRate = sound.bitRate;
                            res.compression = (SolbeTec.Resources.eGMSoundCompression)sound.kind;
                            res.preload = sound.preload == true;
                            res.sampleRate = sound.sampleRate;
                            res.type = (SolbeTec.Resources.eGMSoundType)sound.type;
                            res.volume = (float)sound.volume;
                            res.project = _project;
                            res.adapter<GMSoundAdapter>().SetSoundPath("");

                            string newSoundFilePath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.GetDirectory(), res.name);
                            globalAction.CopyFile(ResourceManager.GetSoundPath(sound.id), newSoundFilePath);

                            return res;
                        }
                    case "GMTextureGroup_Model":
                        {
                            GMTextureGroup_Model group = model as GMTextureGroup_Model;

                            GMTextureGroup res = new GMTextureGroup();
                            InProgress.Push(new Guid2Resource(id, res));
                            res.name = group.groupName;

                            res.autocrop = group.autocrop == true;
                            res.border = group.border;
                            // scaled becomes isScaled, matching the remap used for this type's
                            // config deltas.
                            res.isScaled = group.scaled == true;
                            res.mipsToGenerate = group.mipsToGenerate;
                            res.targets = group.targets;

                            res.groupParent = CheckAndFindReference(group.groupParent, _project, false) as GMTextureGroup;

                            return res;
                        }
                    case "GMTimeline_Model":
                        {
                            GMTimeline_Model timeline = model as GMTimeline_Model;

                            GMTimeline res = new GMTimeline();
                            InProgress.Push(new Guid2Resource(id, res));
                            res.name = timeline.resourceName();
                            foreach (GMMoment_Model _moment in timeline.momentList)
                            {
                                GMMoment newMoment = new GMMoment();
                                newMoment.moment = _moment.moment;
                                newMoment.evnt = CheckAndFindReference(_moment.evnt.id, _project, false) as GMEvent;
                                // Moment events are converted unattached and their parent is
                                // cleared; the moment object, not the event, is linked to the
                                // timeline.
                                newMoment.evnt.parent = null;

                                // Copy moment scripts
                                string newScriptPath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.GetDirectory(), "moment_" + _moment.moment + ".gml");
                                // Each moment's code is written into the timeline's directory as
                                // moment_ plus the moment number plus .gml, so moment 5 gives
                                // moment_5.gml; DnD code goes through ConvertDnDApplyTos, other
                                // code is copied.
                                string oldScriptPath = ResourceManager.GetTimelineCodePath(timeline.id, _moment.evnt.id);

                                if (newMoment.evnt.isDnD)
                                {
                                    ConvertDnDApplyTos("moment", oldScriptPath, newScriptPath);
                                }
                                else
                                {
                                    globalAction.CopyFile(oldScriptPath, newScriptPath);
                                }

                                ParentLinks.Add(newMoment, res); // add parent so the ordering is correct

                                res.momentList.Add(newMoment);
                            }

                            return res;
                        }
                    case "GMTileAnimation_Model":
                        {
                            GMTileAnimation_Model anim = model as GMTileAnimation_Model;

                            GMTileAnimation res = new GMTileAnimation();
                            InProgress.Push(new Guid2Resource(id, res));
                            res.name = anim.name;
                            res.frames = anim.frames;

                            return res;
                        }
                    case "GMTileSet_Model":
                        {
                            GMTileSet_Model set = model as GMTileSet_Model;

                            GMTileSet res = new GMTileSet();
                            InProgress.Push(new Guid2Resource(id, res));
                            res.name = set.resourceName();

                            res.autoTileSets = new ResourceList<GMAutoTileSet>();
                            foreach (GMAutoTileSet_Model autoset in set.auto_tile_sets)
                            {
                                GMAutoTileSet cautoset = CheckAndFindReference(autoset.id, _project, false) as GMAutoTileSet;
                                ParentLinks.Add(cautoset, res);
                                res.autoTileSets.Add(cautoset);
                            }

                            res.macroPageTiles = new TileMap(set.macroPageTiles.Tiles);
                            res.out_tilehborder = Convert.ToInt32(set.out_tilehborder);
                            res.out_tilevborder = Convert.ToInt32(set.out_tilevborder);
                            res.out_columns = Convert.ToInt32(set.out_columns);
                            res.spriteId = CheckAndFindReference(set.spriteId, _project) as GMSprite;
                            res.spriteNoExport = set.sprite_no_export == true;
                            res.textureGroupId = CheckAndFindReference(set.textureGroupId, _project) as GMTextureGroup;
                            res.tileAnimation = new TileAnimation(set.tile_animation.GetFrameData());
                            res.tileAnimationFrames = new ResourceList<GMTileAnimation>();
                            foreach (GMTileAnimation_Model _tAnimFame in set.tile_animation_frames)
                            {
                                GMTileAnimation tanim = CheckAndFindReference(_tAnimFame.id, _project, false) as GMTileAnimation;
                                ParentLinks.Add(tanim, res);
                                res.tileAnimationFrames.Add(tanim);
                            }
                            res.tileAnimationSpeed = set.tile_animation_speed;
                            res.tileHeight = Convert.ToInt32(set.tileheight);
                            res.tilehsep = Convert.ToInt32(set.tilehsep);
                            res.tilevsep = Convert.ToInt32(set.tilevsep);
                            res.tileWidth = Convert.ToInt32(set.tilewidth);
                            res.tilexoff = Convert.ToInt32(set.tilexoff);
                            res.tileyoff = Convert.ToInt32(set.tileyoff);
                            res.tile_count = set.tile_count;

                            // Copy tile set image
                            string tilesetPath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(_project)), res.GetDirectory(), "output_tileset.png");
                            string oldTilesetPath = ResourceManager.GetTileMapPath(set.id);
                            // The output image is copied only if it exists at the old location.
                            if (FileSystem.FileExists(oldTilesetPath).wait() == FileError.OK)
                            {
                                globalAction.CopyFile(oldTilesetPath, tilesetPath);
                            }
                            return res;
                        }
                    default:
                        {
                            // Unknown model types become placeholders, so references to them still
                            // resolve. A placeholder with no definition gets a random GUID as its
                            // name. It is pushed on InProgress like every other branch.
                            DummyResource res = new DummyResource();
                            InProgress.Push(new Guid2Resource(id, res));

                            if (definitionModel != null)
                            {
                                res.name = definitionModel.resourceName();
                            }
                            else
                            {
                                res.name = Guid.NewGuid().ToString();
                            }

                            if (definitionModel != null)
                            {
                                // The source model name is added as a tag and logged, so a
                                // placeholder can be traced back to its type.
                                res.AddTag(definitionModel.modelName);
                            }

                            StudioConsole.WriteLine("Dummy Resource for " + res.name + " of type " + (definitionModel != null ? definitionModel.modelName : "Unknown"));

                            return res;
                        }
                }
            }
        }

        /// <summary>
        /// Rewrites one GML file for the new project: each resource GUID found in its _Others doc
        /// entries is replaced by the converted resource's name, the text is written to _destPath,
        /// and the DnD converter then reformats that file in place. Resources first met here are
        /// converted and added to the project through CheckAndFindReference.
        /// </summary>
        private static void ConvertDnDApplyTos(string _funcName, string _srcFile, string _destPath)
        {
            string srcFile = string.Empty;
            // ReadText is awaited with wait(), so this runs synchronously on the conversion task;
            // the error callback is empty, leaving srcFile empty when the read fails.
            FileSystem.ReadText(_srcFile, (_result, _userData) =>
            {
                srcFile = _result as string;
            }, (_result, _message, _userData) =>
            {
            }).wait();


            GMLInfo info = GMLParserFactory.New().Parse(srcFile, _srcFile, _funcName);

            var dictGuids = new Dictionary<string, string>();

            foreach (GMLLexer.YYDocEntry docEntry in info.m_docEntries)
            {
                if (docEntry.Type == GMLLexer.EDocTypes._Others)
                {
                    Guid guid = Guid.Empty;
                    // GGenerateUniqueString() auto-generates a Guid, so SolbeTec.GMLParserLibrary.GMLLexer.DOC_MATCH_GUID regex returns a non-empty string.
                    // Then Guid.Parse() cast the generated Guid into a Guid object. This object is not Empty, but refers to a non-existing resource.
                    // This is unwanted since these GUID's are shared among different instance of games and their instances.
                    if (docEntry.Value != "other" && docEntry.Value != "self")
                    {
                        // Only values other than the keywords "other" and "self" are tried as
                        // GUIDs; one that does not parse leaves guid empty and the entry is
                        // ignored.
                        try
                        {
                            guid = new Guid(docEntry.Value);
                        }
                        catch (Exception)
                        {
                            // Not breaking
                        }
                    }

                    // newName is null when the GUID resolves to nothing.
                    if (Guid.Empty != guid)
                    {
                        // Get new name
                        string newName = CheckAndFindReference(guid, mProject)?.name;

                        // Check that old guid name was not added more than once. There should not been any overwrites.
                        string oldName = null;
                        // Keys are the raw entry text, so two spellings of the same GUID, such as
                        // different letter case, are separate keys; for one key the first name
                        // recorded wins and a later different name is only logged.
                        if (dictGuids.TryGetValue(docEntry.Value, out oldName))
                        {
                            if (oldName != newName)
                            {
                                StudioConsole.WriteLine("DnDApplyTo: found a resource with two different names. GUID: " + docEntry.Value + ", Existing: " + oldName + ", Expected: " + newName);
                            }
                        }
                        else
                        {
                            // add new names by old guids
                            dictGuids.Add(docEntry.Value, newName);
                        }
                    }
                }
            }

            // Each GUID string is replaced throughout the whole text; a null name makes
            // string.Replace delete that GUID. Example: if a GUID resolved to obj_player, every
            // occurrence of it becomes obj_player.
            foreach (KeyValuePair<string, string> kp in dictGuids)
            {
                srcFile = srcFile.Replace(kp.Key, kp.Value);
            }

            // The directory is created first so the write succeeds inside a resource folder that
            // does not exist yet.
            FileSystem.CreateDirectory(Path.GetDirectoryName(_destPath)).wait();
            FileSystem.WriteText(_destPath, srcFile, FileAPI.eFileMode.Create).wait();

            // This is a hack to setup the script for the purpose of DnD without breaking the game.
            // DnD uses template to parse GML scripts that way, scripts aren't converted during the loading process of a GM1.4 project
            // Since pure GML scripts might not support this kind of conversion, we are relying on the DnD tools to do the cleaning for us.
            DnDManager.ConvertDocument(_destPath, eDnDConversionFlags.None, (string _text) =>
            {
                // Blank converter output leaves the file as written above.
                if (!string.IsNullOrWhiteSpace(_text))
                {
                    FileIO.WriteTextFile(_destPath, _text);
                }
            }, false, false, true);
        }

        /// <summary>
        /// Wraps a script into a function declaration and writes it to _destName. Leading plain ///
        /// lines stay above it, DnD action header lines are added when the parser reported
        /// DnD-style entries, the body follows indented by one tab with DnDParent markers after
        /// recorded creation-code lines, and a closing brace ends the file. _srcName and _destName
        /// may be the same path, since the whole file is read before writing.
        /// </summary>
        private static void ConvertScript(string _funcName, string _srcName, string _destName)
        {
            string srcFile = string.Empty;
            FileSystem.ReadText(_srcName, (_result, _userData) =>
            {
                srcFile = _result as string;
            }, (_result, _message, _userData) =>
            {
            }).wait();

            // Comments and doc's are parsed by default in Parse
            GMLInfo info = GMLParserFactory.New().Parse(srcFile, _srcName, _funcName);
            // Splitting on "\r\n" before the single characters keeps a Windows line break from
            // producing an extra empty line; the result has at least one element, so even an empty
            // script reaches the prolog.
            string[] scriptLines = srcFile.Split(new string[] { "\r\n", "\n\r", "\r", "\n" }, StringSplitOptions.None);

            // These are filled by P_CreateOldStyleParents before the copy loop: whether any
            // DnD-style entry was found, and which parser lines get a DnDParent marker.
            bool finishedScriptHeading = false;
            int blockCount = 0;
            List<int> eventParentLines = new List<int>();
            bool lastBlockWasEvent = false;
            int lastBlockLine = -1;

            // Has to run before the loop, which reads finishedScriptHeading and eventParentLines.
            P_CreateOldStyleParents();

            Random random = new Random();
            // random.Next is non-negative and below int.MaxValue, so genUID is exactly eight hex
            // digits, for 305419896 it is 12345678; the same value goes into the header's DnDHash
            // and every DnDParent marker.
            String genUID = String.Format("{0:X8}", random.Next());    // CASET-1015, we need to have the same uid of Parent

            eCopyState copyState = eCopyState.JSDocComments;
            StringBuilder scrRef = new StringBuilder();
            bool foundFunctionEnd = false;
            for (int lineNum = 0; lineNum < scriptLines.Length; ++lineNum)
            {
                string linetrim = scriptLines[lineNum].TrimStart();

                // Leading /// lines without @DnD are copied verbatim above the function; the first
                // other line switches state and is handled by the prolog and body steps in the
                // same iteration. A file made only of such lines never reaches the prolog and gets
                // no wrapper or closing brace.
                if (copyState == eCopyState.JSDocComments)
                {
                    if (linetrim.StartsWith("///") && !linetrim.Contains("@DnD"))
                    {
                        scrRef.AppendLine(scriptLines[lineNum]);
                        continue;
                    }
                    else
                    {
                        copyState = eCopyState.InsertFunctionProlog;
                    }
                }

                if (copyState == eCopyState.InsertFunctionProlog)
                {
                    // The argument count comes from the parser. Example: with 2 arguments and DnD
                    // entries present, the header lists arg "argument0" and arg_1 "argument1", and
                    // the declaration reads function name(argument0, argument1) {.
                    int num = info.GetOldNumArgumentsForScript();

                    if (finishedScriptHeading)
                    {
                        scrRef.AppendFormat("///@DnDAction : ZenlaRel.Common.Function");
                        scrRef.AppendLine();
                        scrRef.AppendFormat("///@DnDVersion : 1");
                        scrRef.AppendLine();
                        scrRef.AppendFormat("///@DnDHash : {0}", genUID);
                        scrRef.AppendLine();
                        scrRef.AppendFormat("///@DnDInput : {0}", num);
                        scrRef.AppendLine();
                        scrRef.AppendFormat("///@DnDArgument : \"funcName\" \"{0}\"", _funcName);
                        scrRef.AppendLine();
                        for (int argit = 0; argit < num; ++argit)
                        {
                            scrRef.AppendFormat("///@DnDArgument : \"arg{0}\" \"argument{1}\"", (argit == 0) ? "" : string.Format("_{0}", argit), argit);
                            scrRef.AppendLine();
                        }
                    }

                    scrRef.AppendFormat("function {0}(", _funcName);
                    foundFunctionEnd = true;
                    for (int argit = 0; argit < num; ++argit)
                    {
                        if (argit != 0)
                        {
                            scrRef.Append(", ");
                        }
                        scrRef.AppendFormat("argument{0}", argit);
                    }
                    scrRef.AppendLine(") {");
                    copyState = eCopyState.Body;
                }

                if (copyState == eCopyState.Body)
                {
                    // Non-empty lines not starting with # gain one tab; # lines and blank lines
                    // are copied unchanged.
                    if (!linetrim.StartsWith("#") && !string.IsNullOrEmpty(linetrim))
                    {
                        scrRef.Append("\t");
                    }
                    scrRef.AppendLine(scriptLines[lineNum]);

                    // A marker follows the line whose index plus one equals a recorded parser
                    // line. Any text before a /// on that line is repeated without its last
                    // character, then the DnDParent marker with genUID.
                    if (eventParentLines.Contains(lineNum + 1))
                    {
                        scrRef.Append("\t");
                        int cindex = scriptLines[lineNum].IndexOf("///");
                        if (cindex > 0)
                        {
                            scrRef.Append(scriptLines[lineNum].Substring(0, cindex - 1));
                        }
                        scrRef.AppendFormat("/// @DnDParent : {0}", genUID);
                        scrRef.AppendLine();
                    }
                }
            }
            // Make sure it is a single block back to back
            scrRef.AppendLine();

            int count = info.m_comments.Count;
            if (count > 0)
            {
                GMLLexer.RangeInfo range = info.m_comments[count - 1];
                if ((range.end_index > srcFile.Length)
                    && (srcFile[range.start_index] == '/')
                    && (srcFile[range.start_index + 1] == '*'))
                {
                    scrRef.AppendFormat("/* end {0} */", _funcName);
                }
            }

            // foundFunctionEnd is set whenever the prolog was written, so the brace matches the
            // declaration.
            if (foundFunctionEnd)
            {
                scrRef.AppendLine();
                scrRef.AppendLine("}");
            }

            FileSystem.CreateDirectory(Path.GetDirectoryName(_destName)).wait();
            FileSystem.WriteText(_destName, scrRef.ToString(), FileAPI.eFileMode.Create).wait();

            // Scans the parser's doc entries in order. A CreationCode entry records its start
            // line; a later BeginEndBlock, or the end of the scan, adds that line unless an Event
            // entry came since the previous BeginEndBlock. Any of the listed action-style entries
            // marks the script as having a DnD heading.
            void P_CreateOldStyleParents()
            {
                foreach (GMLLexer.YYDocEntry docEntry in info.m_docEntries)
                {
                    switch (docEntry.Type)
                    {
                        case GMLLexer.EDocTypes.BeginEndBlock:
                            {
                                ++blockCount;

                                if (lastBlockLine != -1 && !lastBlockWasEvent)
                                {
                                    eventParentLines.Add(lastBlockLine);
                                }

                                lastBlockWasEvent = false;

                                break;
                            }
                        case GMLLexer.EDocTypes.Event:
                            {
                                lastBlockWasEvent = true;

                                break;
                            }
                        case GMLLexer.EDocTypes.CreationCode:
                            {
                                lastBlockLine = docEntry.RI.start.m_line;
                                break;
                            }
                        case GMLLexer.EDocTypes.DnDAction:
                        case GMLLexer.EDocTypes.IncludedFile:
                        case GMLLexer.EDocTypes.MomentTimeline:
                        case GMLLexer.EDocTypes.Path:
                        case GMLLexer.EDocTypes.Room:
                        case GMLLexer.EDocTypes._Others:
                        case GMLLexer.EDocTypes.Object:
                        case GMLLexer.EDocTypes.ObjectProperties:
                        case GMLLexer.EDocTypes.ApplyTo:
                        case GMLLexer.EDocTypes.CreateParent:
                            {
                                finishedScriptHeading = true;
                                break;
                            }
                    }
                }

                if (lastBlockLine != -1 && !lastBlockWasEvent)
                {
                    eventParentLines.Add(lastBlockLine);
                }
            }
        }

        /// <summary>
        /// Creates the options resource matching modelName and copies values by reflection: each
        /// public instance property declared on the model's own type is written to the same-named
        /// property declared on the new type, with BuildVersion stored as its string and Colour as
        /// its Value. Inherited properties and unmatched names are not copied. It also copies the
        /// platform's options folder and, for main options, converts the audio and texture groups.
        /// </summary>
        private static ResourceBase ConvertOptions(GMOptionsBase_Model _model, GMResourceInfo_Model _info)
        {
            ResourceBase newOptions = null;

            switch (_model.modelName)
            {
                case "GMAmazonFireOptions":
                    newOptions = new GMAmazonFireOptions();
                    break;
                case "GMAndroidOptions":
                    newOptions = new GMAndroidOptions();
                    break;
                case "GMHtml5Options":
                    newOptions = new GMHtml5Options();
                    break;
                case "GMiOSOptions":
                    newOptions = new GMiOSOptions();
                    break;
                case "GMLinuxOptions":
                    newOptions = new GMLinuxOptions();
                    break;
                case "GMMacOptions":
                    newOptions = new GMMacOptions();
                    break;
                case "GMMainOptions":
                    newOptions = new GMMainOptions();
                    break;
                case "GMPS4Options":
                    newOptions = new GMPS4Options();
                    break;
                case "GMPS5Options":
                    newOptions = new GMPS5Options();
                    break;
                case "GMSwitchOptions":
                    newOptions = new GMSwitchOptions();
                    break;
                case "GMtvOSOptions":
                    newOptions = new GMtvOSOptions();
                    break;
                case "GMWindowsOptions":
                    newOptions = new GMWindowsOptions();
                    break;
                case "GMXboxSeriesXSOptions":
                    newOptions = new GMXboxSeriesXSOptions();
                    break;
                case "GMWasmOptions":
                    newOptions = new GMWasmOptions();
                    break;
                case "GMTormeViaOptions":
                    newOptions = new GMTormeViaOptions();
                    break;
                default:
                    YYDebug.BreakDebugger("Unknown options type: " + _model.modelName);
                    break;
            }
            // Pushed before the groups below are resolved; Update pops it with AddLink.
            InProgress.Push(new Guid2Resource(_model.id, newOptions));

            PropertyInfo[] modelProps = _model.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            PropertyInfo[] newProps = newOptions.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            foreach (PropertyInfo model in modelProps)
            {
                MethodInfo modelGet = model.GetMethod;
                foreach (PropertyInfo newOption in newProps)
                {
                    // The first same-named target property receives the value and the inner loop
                    // stops.
                    if (newOption.Name == model.Name)
                    {
                        MethodInfo newSet = newOption.SetMethod;
                        object modelValue = modelGet.Invoke(_model, null);
                        if (modelValue is BuildVersion)
                        {
                            newSet.Invoke(newOptions, new object[] { (modelValue as BuildVersion).ToString() });
                            break;
                        }
                        else if (modelValue is Colour)
                        {
                            newSet.Invoke(newOptions, new object[] { (modelValue as Colour).Value });
                            break;
                        }
                        else
                        {
                            newSet.Invoke(newOptions, new object[] { modelValue });
                            break;
                        }
                    }
                }
            }
            newOptions.name = _model.name;

            // The folder name is modelName with every "GM" and "Options" removed, in lower case:
            // GMAndroidOptions gives android and GMiOSOptions gives ios.
            string platform = _model.modelName.Replace("GM", "");
            platform = platform.Replace("Options", "");
            platform = platform.ToLower();
            // The options folder for that platform beside the source project file is copied to the
            // same place beside the new one, when it exists.
            string newPath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.GetProjectPath(mProject)), "options", platform);
            string oldPath = RalvoVel.Combine(RalvoVel.GetDirectoryName(ResourceManager.GetFullProjectPath(ResourceManager.ProjectController)), "options", platform);
            if (FileIO.CheckFolderExists(oldPath))
            {
                SourceControlAction action = new SourceControlAction("ProjectConversion::Copy " + _model.name + " Options");
                action.CopyDirectory(oldPath, newPath);
                action.End(true);
            }

            // copy audio

            GMMainOptions_Model main = _model as GMMainOptions_Model;
            if (main != null)
            {
                // Note: The adapter is wrapping that gmAudioGroups as an standalone element. By the way, the ownership of the bank (and the folder) is kept to the project.
                foreach (GMAudioGroup_Model model in main.audio_options.audioGroups)
                {
                    // Audio groups are converted without adding and offered to the project here; a
                    // group matched by name among the project's existing groups comes back as that
                    // object. Configs are applied only when AddResourceToProject accepts it.
                    ResourceBase gmAudioGroup = CheckAndFindReference(model.id, mProject, false);
                    if (mProject.AddResourceToProject(gmAudioGroup, null))
                    {
                        SetupResourceConfigs(gmAudioGroup, model.id, GetPropertyRemaps(gmAudioGroup.GetType()));
                    }
                }

                foreach (GMTextureGroup_Model model in main.graphics_options.textureGroups)
                {
                    // Texture groups use the default add flag, so a newly converted group is
                    // already added and configured inside CheckAndFindReference; the add here then
                    // decides whether configs are applied again.
                    ResourceBase gmTextureGroup = CheckAndFindReference(model.id, mProject);
                    if (mProject.AddResourceToProject(gmTextureGroup, null))
                    {
                        SetupResourceConfigs(gmTextureGroup, model.id, GetPropertyRemaps(gmTextureGroup.GetType()));
                    }
                }
            }

            return newOptions;
        }

        /// <summary>
        /// Places one converted resource under _parent and recurses into folders. The child
        /// resolves through CheckAndFindReference, so resources not met in the Resources state are
        /// converted and added here. Each placed resource gets the next ResourceOrderMap index in
        /// pre-order, so a folder is numbered before its children. Options and included files stay
        /// unplaced and return null.
        /// </summary>
        private static ResourceBase ParentResource(Guid _child, ResourceBase _parent, GMProject _project, string _withTag = null)
        {
            ModelBase child = ResourceManager.RetrieveResource(_child);
            GMFolder_Model childFolder = child as GMFolder_Model;

            if (child == null)
            {
                StudioConsole.WriteLine("ResourceConversion.ParentResource: child with id '" + _child.ToString() + "' on parent folder with name: '" + _parent.name + "' has no model");

                return null;
            }

            // the child is a folder. createFolder and parent all children to there.
            ResourceBase newChild = CheckAndFindReference(_child, _project);

            if (newChild != null)
            {
                // Ignore package conversion only containers
                if (typeof(GMOptionsBase).IsAssignableFrom(newChild.GetType()) || newChild.GetType() == typeof(GMIncludedFile))
                {
                    return null;
                }

                GMRoom_Controller roomController = child.controller as GMRoom_Controller;

                // The parent is set directly here; ParentLinks is not involved.
                newChild.parent = _parent;

                if (_withTag != null)
                {
                    newChild.AddTag(_withTag);
                }
                // Example: the first resource placed gets 0, the next 1, and so on across the
                // whole traversal.
                ResourceOrderMap[newChild] = ResourceOrderMap.Count();

                if (childFolder != null)
                {
                    string filteredName = null;

                    // A localised name is used when localisedFolderName is set and the language
                    // table has it; otherwise folderName with slashes turned to underscores, so
                    // "UI/Menus" becomes "UI_Menus".
                    if (string.IsNullOrEmpty(childFolder.localisedFolderName) == false && Language.HasString(childFolder.localisedFolderName))
                    {
                        filteredName = Language.GetString(childFolder.localisedFolderName);
                    }
                    else
                    {
                        filteredName = childFolder.folderName.Replace('/', '_');
                    }

                    newChild.name = filteredName;

                    foreach (Guid cid in childFolder.children)
                    {
                        ParentResource(cid, newChild, _project, _withTag);
                    }
                }

                // A room's companion folder, named from the room id plus "-room", is placed beside
                // the room under the same parent and renamed to the room's name.
                if (roomController != null)
                {
                    GMFolder_Controller roomFolder = ResourceManager.RetrieveResourceByName(roomController.id.ToString() + "-room") as GMFolder_Controller;

                    if (roomFolder != null)
                    {
                        ParentResource(roomFolder.id, _parent, _project, _withTag).name = roomController.name;
                    }
                }
            }
            else
            {
                // Folders of the excluded filter types convert to nothing and are skipped quietly;
                // any other unresolved child triggers YYDebug.BreakDebugger.
                if (childFolder != null)
                {
                    if ("GMNineSlice" == childFolder.filterType || "GMAudioEmitter" == childFolder.filterType ||
                                "GMParticleSystem" == childFolder.filterType || "GMAnimCurve" == childFolder.filterType || "GMIncludedFile" == childFolder.filterType)
                    {
                        return null;
                    }
                }

                YYDebug.BreakDebugger("Cannot find " + child.modelName);
            }

            return newChild;
        }

        /// <summary>
        /// Resolves a source id to its converted resource, converting on first use. An empty id
        /// gives null; a resource still on InProgress is returned unfinished, which ends cycles; a
        /// linked one comes from ResourceLinks; texture and audio groups are matched by groupName
        /// against the project's groups; otherwise ConvertResource builds it, it is optionally
        /// added with its configs, and AddLink records it. Pass false for children owned by another
        /// resource.
        /// </summary>
        private static ResourceBase CheckAndFindReference(Guid _id, GMProject _project, bool _addToProject = true)
        {
            if (Guid.Empty == _id)
            {
                return null;
            }

            // The stack is copied to a list and searched linearly on each call.
            Guid2Resource inProgress = InProgress.ToList().Find(tid => tid.guid == _id);

            if (inProgress != null)
            {
                return inProgress.res;
            }

            ResourceBase newRef = null;

            if (ResourceLinks.TryGetValue(_id, out newRef))
            {
                if (newRef != null)
                {
                    return newRef;
                }
            }

            ModelBase resourceModel = IDE.ms_ModelManager.FindObject<ModelBase>(_id);

            GMBaseGroup_Model group = resourceModel as GMBaseGroup_Model;

            // GMS1.4's default group IS the default group for GMS2
            // GMS1.4 doesn't encode the default group into the gmx, so "" name is significant
            if (group != null)
            {
                if (group is GMTextureGroup_Model)
                {
                    newRef = _project.TextureGroups.Find(x => x.name == group.groupName);
                }
                else
                if (group is GMAudioGroup_Model)
                {
                    newRef = _project.AudioGroups.Find(x => x.name == group.groupName);
                }
            }

            if (newRef != null)
            {
                return newRef;
            }

            // Generates all the lists for us first time round
            newRef = ConvertResource(_id, _project);

            // A group that does not convert falls back to the project's first group of that kind,
            // or null when there is none.
            if (newRef == null)
            {
                if (group != null)
                {
                    if (group is GMTextureGroup_Model)
                    {
                        return _project.TextureGroups.FirstOrDefault();
                    }
                    else
                    if (group is GMAudioGroup_Model)
                    {
                        return _project.AudioGroups.FirstOrDefault();
                    }
                }

                return null;
            }

            // Configs are applied only when the project accepts the resource; a refusal triggers
            // BreakDebugger and leaves the resource unconfigured but still linked.
            if (_addToProject)
            {
                if (_project.AddResourceToProject(newRef, null) == false)
                {
                    YYDebug.BreakDebugger("Already have this resource on the project?");
                }
                else
                {
                    SetupResourceConfigs(newRef, _id, GetPropertyRemaps(newRef.GetType()));
                }
            }

            // AddLink pops the entry ConvertResource pushed for this id.
            AddLink(newRef, _id);

            return newRef;
        }

        /// <summary>
        /// Fills a track with the correct data based on name and type etc
        /// </summary>
        /// <param name="_track"></param>
        /// <param name="_model"></param>
        /// <returns>Filled Track</returns>
        private static GMBaseTrack FillBaseTrack(GMBaseTrack _track, GMBaseTrack_Model _model, GMProject _project)
        {
            // Copies the fields shared by all track types; nested tracks and events are converted
            // unattached and owned through ParentLinks, and are replaced only when the model has
            // them. Modifiers are reset to an empty dictionary on every call, and traits and
            // interpolation are plain casts.
            _track.name = _model.name;
            _track.builtinName = _model.builtinName;
            _track.traits = (SolbeTec.Resources.eTrackTraits)_model.traits;

            _track.interpolation = (AnimCurveInterpolation)_model.interpolation;

            if (_model.tracks != null)
            {
                _track.tracks = new ResourceList<GMBaseTrack>();

                foreach (GMBaseTrack_Model i in _model.tracks)
                {
                    GMBaseTrack ci = CheckAndFindReference(i.id, _project, false) as GMBaseTrack;
                    ParentLinks.Add(ci, _track);
                    _track.tracks.Add(ci);
                }
            }

            if (_model.events != null)
            {
                _track.events = new ResourceList<GMEvent>();

                foreach (GMEvent_Model i in _model.events)
                {
                    GMEvent ci = CheckAndFindReference(i.id, _project, false) as GMEvent;
                    ParentLinks.Add(ci, _track);
                    _track.events.Add(ci);
                }
            }

            _track.modifiers = new ResourceDictionary<Type, IModifier>();

            return _track;
        }

        // The basis of the conversion
        private static void CreateConfigs(GMProject _project, GMProject_Model _oldProject)
        {
            // Recreates the source config tree. Each entry is a ;-separated path from the root
            // whose last two parts give the config and its parent; entries with fewer than two
            // parts, such as the root, are skipped, and a parent equal to the first entry becomes
            // "Default". Entries are handled in list order. Example: "Default", "Default;Release",
            // "Default;Release;Mobile" give Release under Default, then Mobile under Release.
            foreach (string configName in _oldProject.configs)
            {
                // RemoveEmptyEntries drops empty segments, so a doubled or trailing ; does not
                // yield an unnamed part.
                string[] names = configName.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (names.Length < 2)
                {
                    continue;
                }

                string name = names[names.Length - 1];
                string parent = names[names.Length - 2];

                if (parent == _oldProject.configs[0])
                {
                    parent = "Default";
                }

                while (!_project.HasConfig(parent))
                {
                    for (int i = names.Length - 3; i > 0; --i)
                    {
                        string path = names[i];

                        if (!_project.HasConfig(path))
                        {
                            continue;
                        }

                        while (path != parent)
                        {
                            path = names[i++];

                            _project.CreateConfig(path, names[i - 1]);
                        }

                        parent = path;
                    }
                }

                _project.CreateConfig(name, parent);
            }
        }

        /// <summary>
        /// Copies a model's per-config overrides onto the converted resource. For each delta except
        /// "inherited" it selects that config on mProject, maps each property name through _remaps
        /// and sets the public property of that name if the type has one; other names are skipped.
        /// GUID values become converted resources and may convert and add them. Example: a GMSound
        /// delta audioGroupGuid holding a group id is written to audioGroupId as the converted
        /// group.
        /// </summary>
        private static void SetupResourceConfigs(ResourceBase _res, Guid _id, Dictionary<string, string> _remaps)
        {
            ModelBase model = IDE.ms_ModelManager.FindObject<ModelBase>(_id);

            if (model == null)
            {
                return;
            }

            foreach (KeyValuePair<string, ConfigDelta> deltaPair in model.ConfigDeltas)
            {
                if ("inherited" == deltaPair.Key)
                {
                    continue;
                }

                // Each delta is written while its own config is selected; the method selects
                // "Default" again at the end, so later plain assignments are made with Default
                // selected.
                mProject.SetConfig(deltaPair.Key);

                foreach (KeyValuePair<string, object> deltaProp in deltaPair.Value.AsDictionary())
                {
                    // Fix the Singleton / Model based resource names
                    var propName = deltaProp.Key;
                    if (_remaps?.ContainsKey(deltaProp.Key) == true)
                    {
                        propName = _remaps[deltaProp.Key];
                    }
                    PropertyInfo prop = _res.GetType().GetProperty(propName);

                    if (null != prop)
                    {
                        if (deltaProp.Value is BuildVersion)
                        {
                            prop.SetValue(_res, (deltaProp.Value as BuildVersion).ToString());
                        }
                        else if (deltaProp.Value is Guid)
                        {
                            prop.SetValue(_res, CheckAndFindReference((Guid)deltaProp.Value, mProject));
                        }
                        else if (deltaProp.Value is Colour)
                        {
                            prop.SetValue(_res, (deltaProp.Value as Colour).Value);
                        }
                        else
                        {
                            prop.SetValue(_res, deltaProp.Value);
                        }
                    }
                }
            }

            mProject.SetConfig("Default");
        }

        /// <summary>
        /// States of ConvertScript's single pass over the script lines.
        /// </summary>
        private enum eCopyState
        {
            JSDocComments,
            InsertFunctionProlog,
            Body,
            InsertFunctionEpilog,
        }
    }
}
