/*
 * Coordinates the lifetime of the open project: creating, loading, saving, closing, opening a copy
 * of a package, and reacting to files that change on disk while a project is open. Initialise
 * registers preference and licence handlers that push file-watcher and object-editor settings into
 * ProjectInfo, the current project's watcher and GMObject. Load and save run through background
 * operations and marshal their callbacks back to the main thread before touching the GUI.
 * Resources raised by a project's OnPendingRefresh event are queued in unprocessedResources and
 * held back by a shared timer. ProcessResources then sorts them into modified and deleted lists,
 * which drive a confirmation dialog or an automatic reload. After a load, CheckForResourceFailures
 * merges duplicate groups and reports any problems in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Linq;
using System.Collections.Immutable;
using System.Threading.Tasks;
using System.Threading;
using Core.CoreOS.FileAPI;
using FileSystemAPI = SolbeTec.FileAPI.FileSystem;
using WindowManagerGui = SolbeTec.GUI.WindowManager;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Core.Utils.SourceControl;
using Newtonsoft.Json;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Static class, so every field below is state shared by all callers, including the timer
    /// callback, which System.Timers.Timer raises on a thread-pool thread rather than the GUI
    /// thread.
    /// </summary>
    public static class ProjectManager
    {
        /// <summary>
        /// Only registers three handlers and does no work itself; the settings take effect when
        /// preferences finish loading, when a preference changes, or when the licence changes.
        /// </summary>
        public static void Initialise()
        {
            // The watcher flag and the notification delay are read once, after the preferences
            // have loaded, so the first values come from the stored settings and not from the
            // field defaults.
            Core.Utils.Preferences.PreferencesManager.OnLoaded.DoOnce(() =>
            {
                ProjectInfo.EnableFileWatcher = Core.Utils.Preferences.PreferencesManager.Get<bool>("machine.General Settings.File Watcher.Enabled", false);
                NotificationDelayMs = Core.Utils.Preferences.PreferencesManager.GetSetting<int>("machine.General Settings.File Watcher.Delay");
            });

            // _settings holds the keys that changed, and each block below re-reads only its own
            // setting when its key is among them.
            Core.Utils.Preferences.PreferencesManager.OnChange.DoEveryTime((_settings) =>
            {
                if (_settings.Any(_s => _s == "machine.General Settings.File Watcher.Enabled"))
                {
                    bool enabled = Core.Utils.Preferences.PreferencesManager.Get<bool>("machine.General Settings.File Watcher.Enabled", false);
                    ProjectInfo.EnableFileWatcher = enabled;
                    // With no open project the flag is still stored on ProjectInfo, and
                    // CreateNewProject copies it onto the next project's watcher.
                    if (Current != null)
                    {
                        Current.Watcher.Enabled = enabled;
                    }
                }

                // The tolerance is pushed only to an open project; CreateNewProject and
                // LoadProject read it themselves when a project appears.
                if (_settings.Any(_s => _s == "machine.General Settings.File Watcher.Tolerance") && ProjectInfo.Current != null)
                {
                    ProjectInfo.Current.Watcher.IgnoreToleranceMs = Core.Utils.Preferences.PreferencesManager.GetSetting<int>("machine.General Settings.File Watcher.Tolerance");
                }

                // The new delay applies the next time CheckForPendingModifications creates or
                // resets the timer; a countdown already running keeps its old interval until then.
                if (_settings.Any(_s => _s == "machine.General Settings.File Watcher.Delay"))
                {
                    NotificationDelayMs = Core.Utils.Preferences.PreferencesManager.GetSetting<int>("machine.General Settings.File Watcher.Delay");
                }

                // A prefix match, so a change to any Object Editor key reloads both the help flag
                // and the default comment together.
                if (_settings.Any(_s => _s.StartsWith("machine.Object Editor")))
                {
                    GMObject.ShowDefaultComment = Core.Utils.Preferences.PreferencesManager.Get<bool>("machine.Object Editor.showdefaulthelp", false);
                    GMObject.DefaultComment = Core.Utils.Preferences.PreferencesManager.Get<string>("machine.Object Editor.defaultcomment", false);
                }
            });

            // On a licence change the project's option resources are rebuilt from the option files
            // on disk, and then the IDE adds any options the new licence supplies.
            IDE.OnLicenseChanged.DoEveryTime(() =>
            {
                GMProject project = ProjectManager.Current;
                if (project == null)
                    return;

                // Relative paths are collected before anything is removed, because the rebuild
                // below reads every options file again from the project directory.
                List<string> filenames = GMProject.GetVerifiedOptionsRelPaths(ProjectManager.CurrentProjectDir);
                // ToList takes a snapshot, because RemoveResource changes the Options collection
                // that would otherwise still be enumerated.
                foreach (GMOptionsBase option in project.Options.ToList())
                {
                    project.RemoveResource(option);
                    project.RemoveResourceFromStorage(option);
                }

                foreach (string optionsRelPath in filenames)
                {
                    // A file that fails to load yields null and is logged as critical; the other
                    // option files are still added.
                    GMOptionsBase opts = GMOptionsBase.CreateFromFile(ProjectManager.CurrentProjectDir, optionsRelPath);

                    if (opts != null)
                        project.AddResourceToStorage(opts, true);
                    else
                        Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, "Failed to load options file '{0}'.", optionsRelPath);
                }

                //AddOptionsToProject inserts new options from the IDE - in the current context this only
                //occurs following a license change and so new options will be added to the project instead of the loaded.
                ProjectManager.AddOptionsToProject(project);
            });
        }

        /// <summary>
        /// Holds at most one load-failure or read-only dialog; its OnDestroyed handler sets the
        /// field back to null so the next check opens a new dialog.
        /// </summary>
        private static GUI.Gadgets.ConfirmDialog LoadFailureDialog = null;
        /// <summary>
        /// Shared by OnProjectDeleted and ProcessResources; both close any dialog already here
        /// before they show their own.
        /// </summary>
        private static GUI.Gadgets.ConfirmDialog ModificationsDialog = null;
        /// <summary>
        /// Filled by ProcessResources from the queue and emptied after the dialog is answered; it
        /// is locked because the timer thread and the GUI thread both touch it.
        /// </summary>
        private static List<ResourceBase> modifiedResources = new List<ResourceBase>();
        /// <summary>
        /// Resources whose files are gone from disk, kept apart from modifiedResources because the
        /// dialog offers delete instead of reload for them.
        /// </summary>
        private static List<ResourceBase> deletedResources = new List<ResourceBase>();
        /// <summary>
        /// The debounce timer; null whenever no processing is pending, so that the next queued
        /// change creates a new one.
        /// </summary>
        private static System.Timers.Timer changeTimer = null;

        /// <summary>
        /// Milliseconds of quiet required before queued changes are processed; 1000 holds until the
        /// preferences load.
        /// </summary>
        public static int NotificationDelayMs = 1000;

        #region Project Errors

        /// <summary>
        /// Callers of LoadProject receive one of the two subclasses below and branch on its type.
        /// </summary>
        public abstract class ProjectLoadResult { protected ProjectLoadResult() {} }

        public class ProjectLoadSuccess : ProjectLoadResult
        {
            public readonly GMProject Project;
            /// <summary>
            /// Copied from the loader's success result, so the caller can tell that the project's
            /// format version changed during the load.
            /// </summary>
            public readonly bool WasVersionChanged;

            public ProjectLoadSuccess(GMProject project, bool wasVersionChanged)
            {
                Project = project;
                WasVersionChanged = wasVersionChanged;
            }
        }

        public class ProjectLoadFailed : ProjectLoadResult
        {
            /// <summary>
            /// AttemptedPath is the path passed to LoadProject, and SerialiseException is the
            /// exception from the load failure.
            /// </summary>
            public readonly string AttemptedPath;
            public readonly Exception SerialiseException;

            public ProjectLoadFailed(string attemptedPath, Exception serialiseException)
            {
                this.AttemptedPath = attemptedPath;
                this.SerialiseException = serialiseException;
            }
        }

        #endregion

        #region Project
        /// <summary>
        /// Null whenever no project is open, which the methods below test before they use it.
        /// </summary>
        public static GMProject Current => ProjectInfo.Current;

        /// <summary>Runs the outside project tool with _args (e.g. PROJECT SAVE SOURCE=... DESTINATION=...).</summary>
        public static void CallProjectTool(string _args, Action<bool> _onCompletion, bool _forceOutput = false) => ProjectTool.Run(_args, _onCompletion, _forceOutput);

        /// <summary>
        /// An empty string when no project is open; otherwise the folder that holds the current
        /// project's .yyp file.
        /// </summary>
        public static string CurrentProjectDir
        {
            get
            {
                if (Current != null)
                {
                    return Core.Utils.RalvoVel.GetDirectoryName(Current.pathToYYP);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// True only when a project is open and marked dirty; with no project there is nothing to
        /// save.
        /// </summary>
        public static bool NeedsSave()
        {
            GMProject project = ProjectManager.Current;
            if (null != project)
            {
                if (project.isDirty)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resources reported through OnPendingRefresh that ProcessResources has not yet sorted;
        /// locked because events and the timer callback may run on different threads.
        /// </summary>
        private static List<ResourceBase> unprocessedResources = new List<ResourceBase>();
        /// <summary>
        /// The modification states are ordered by weight: resource changes only, a change to the
        /// project file itself that needs a full reload, and the project file deleted from disk.
        /// </summary>
        private enum eModificationState
        {
            Modification_None,
            Modification_Resources,
            Modification_Project,
            /// <summary>
            /// While in this state, OnPendingRefresh drops incoming events and the project-deleted
            /// dialog owns ModificationsDialog.
            /// </summary>
            Modification_Project_Deleted,
        };

        /// <summary>
        /// Persists across ProcessResources runs, so each run can compare the new state with the
        /// previous one and decide whether the dialog must be rebuilt or only its list refreshed.
        /// </summary>
        private static eModificationState mModificationState = eModificationState.Modification_None;

        /// <summary>
        /// Returns false when the target is not a ResourceBase. Within one project it rewrites the
        /// sibling order and reparents the resource if needed; across projects it detaches the
        /// resource and adds it to the target project.
        /// </summary>
        public static bool MoveResource(ResourceBase _res, IResourceContainer _parent, int _insertIndex = -1)
        {
            ResourceBase targetParent = _parent as ResourceBase;
            ResourceBase source = _res;
            IResourceContainer sourceParent = source.parent as IResourceContainer;

            if (targetParent == null)
            {
                return false;
            }

            if (targetParent.project == source.project)
            {
                // Siblings are taken without groups and ordered by sortOrder, and the moved
                // resource is removed so that it can be reinserted at its new place.
                List<ResourceBase> resources = _parent.GetResources(ContainerSorting.None, false).Where(g => g != null && !(g is GMBaseGroup)).OrderBy(h => h.sortOrder).ToList(); //not good to user parent!!
                resources.Remove(_res);

                // Appends when no index is given, when there are no siblings, or when the index
                // lies past the last sortOrder; for example, with siblings at 0, 1 and 2, an index
                // of 5 puts the resource last.
                if (_insertIndex < 0 || resources.Count == 0 || _insertIndex > resources.Last().sortOrder)
                {
                    resources.Add(_res);
                }
                else
                {
                    // Inserts before the first sibling whose sortOrder is at least the index.
                    // Since indexes past the last sortOrder were handled above, a match is always
                    // found; with sortOrders 0, 2 and 3 and an index of 2, the resource goes in at
                    // position 1.
                    for (int i = 0; i < resources.Count(); i++)
                    {
                        if (_insertIndex <= resources[i].sortOrder)
                        {
                            resources.Insert(i, _res);
                            break;
                        }
                    }
                }

                // Renumbering from zero makes every sortOrder equal its list position, removing
                // gaps such as the 0, 2, 3 left after the resource was taken out.
                for (int i = 0; i < resources.Count; i++)
                {
                    resources[i].sortOrder = i;
                }

                // A single sortOrder change is raised for the moved resource, although every
                // sibling may have been renumbered.
                targetParent.project.Throw_Change("sortOrder", _res);

                //Move the Parent if they are not in the same folder
                if (targetParent != _res.parent)
                {
                    _res.UndoSuppressed = true;
                    if (null != sourceParent)
                    {
                        sourceParent.RemoveResource(_res);
                    }

                    if (_parent != null)
                    {
                        _parent.AddResource(_res);
                    }

                    // The parent link is set explicitly after AddResource, so source.parent names
                    // the new folder whatever AddResource does with it.
                    source.parent = targetParent;
                    _res.UndoSuppressed = false;
                }

                return true;
            }
            else
            {
                // A cross-project move detaches the resource first; when the target is itself a
                // project, that project adds it, and otherwise the target's owning project adds it
                // under _parent.
                _res.RemoveResourceFromProject();
                return targetParent is GMProject ? ((GMProject)targetParent).AddResourceToProject(_res, _parent) : targetParent.project.AddResourceToProject(_res, _parent);
            }
        }

        /// <summary>
        /// Used after CreateNewProject and after a licence change to insert the options the IDE
        /// supplies for the current licence.
        /// </summary>
        public static void AddOptionsToProject(GMProject _project)
        {
            _project.adapter<GMProjectAdapter>().VerifyLicensedOptions();
        }

        /// <summary>
        /// The project is registered and made current first, then receives default texture and
        /// audio groups and options, starts watching its folder, subscribes to its events, gets
        /// default folders and ends with one room.
        /// </summary>
        public static GMProject CreateNewProject(string _name, string _path, eDefaultScriptType _defaultScriptType)
        {
            GMProject project = new GMProject();
            // The empty project goes through the same post-deserialise step as one read from disk,
            // passing itself as the owner.
            project.PostDeserialise(project);

            ProjectInfo.AddProject(project);
            ProjectInfo.SetProjectAsCurrent(project);
            project.Watcher.Enabled = ProjectInfo.EnableFileWatcher;

            project.defaultScriptType = _defaultScriptType;

            project.name = _name;
            // A project is its own project, which MoveResource relies on when it compares the
            // project of the target with that of the source.
            project.project = project;

            GMTextureGroup textureGroup = new GMTextureGroup();
            textureGroup.name = GMTextureGroup.DefaultGroupName;
            // Each default group is named with the shared default group name that other code can
            // look up.
            project.AddResourceToProject(textureGroup, project);

            GMAudioGroup audioGroup = new GMAudioGroup();
            audioGroup.name = GMAudioGroup.DefaultGroupName;
            project.AddResourceToProject(audioGroup, project);

            AddOptionsToProject(project);

            // Watches the folder containing _path, so files added, changed or removed there reach
            // OnPendingRefresh.
            project.Watcher.StartWatching(project, FileIO.FolderName(_path));
            project.Watcher.IgnoreToleranceMs = Core.Utils.Preferences.PreferencesManager.GetSetting<int>("machine.General Settings.File Watcher.Tolerance");

            // Both handlers are removed again in Project_OnDeleted, so a deleted project no longer
            // feeds the shared queue.
            project.OnPendingRefresh += OnPendingRefresh;
            project.OnDeleted += Project_OnDeleted;

            Dictionary<Type, IResourceContainer> typeFolders = AddDefaultFoldersToProject(project);
            IResourceContainer roomFolder = null;
            // typeFolders is null when the default-folders preference is off, and the first room
            // is then created with a null folder.
            if (typeFolders != null)
            {
                typeFolders.TryGetValue(typeof(GMRoom), out roomFolder);
            }

            IDEAssetData assetData = IDEAssetData.GetData<GMRoom>();
            // The room is named from the English singular name with "1" appended; a singular name
            // of "Room" would give "Room1".
            var newResName = Core.Utils.Language.GetExactString("English", assetData.singularName) + "1";
            ResourcesHelper.CreateNewResource(typeof(GMRoom), newResName, roomFolder, true);

            return project;
        }

        /// <summary>
        /// Returns null when the preference is off; otherwise it maps each primary resource type,
        /// taken in sortOrder, to its default folder, reusing a folder that already exists.
        /// </summary>
        public static Dictionary<Type, IResourceContainer> AddDefaultFoldersToProject(GMProject _project)
        {
            bool createDefaultFolders = Core.Utils.Preferences.PreferencesManager.GetSetting<bool>("cloud.AssetBrowser.createDefaultFolders");
            Dictionary<Type, IResourceContainer> typeFolders = null;
            if (createDefaultFolders)
            {
                typeFolders = new Dictionary<Type, IResourceContainer>();
                List<IDEAssetData> resourceTypes = ResourcesHelper.GetPrimaryResourceTypes().OrderBy(_rt => _rt.sortOrder).ToList();
                foreach (IDEAssetData assetData in resourceTypes)
                {
                    string folderName = Core.Utils.Language.GetString(assetData.localisedName);
                    // An existing folder is matched by path; a localised name of "Sprites" looks
                    // for "folders/Sprites.yy", and a new folder is created only when none
                    // matches.
                    GMFolder folder = _project.Folders.Find(x => x.path == "folders/" + folderName + ".yy");
                    if (null == folder)
                    {
                        folder = new GMFolder();
                        folder.name = folderName;
                        _project.AddResourceToProject(folder, _project);
                    }
                    typeFolders[assetData.type] = folder;
                }
            }

            return typeFolders;
        }

        /// <summary>
        /// Ignores senders that are not projects; for a project it removes both handlers that
        /// CreateNewProject added.
        /// </summary>
        private static void Project_OnDeleted(object _sender)
        {
            GMProject project = _sender as GMProject;
            if (project == null)
                return;

            project.OnPendingRefresh -= OnPendingRefresh;
            project.OnDeleted -= Project_OnDeleted;
        }

        public delegate void LoadCallback(ProjectLoadResult projectLoadResult);

        /// <summary>
        /// A save callback receives the saved project, a success flag and, on failure, the
        /// serialiser's exception.
        /// </summary>
        public delegate void SaveCallback(GMProject _project, bool _wasSuccessful, Exception _serialiseException);        

        /// <summary>
        /// A full save passes isFullSave as true together with saveFrom; SaveProject passes false
        /// and an empty string.
        /// </summary>
        public static void FullSaveProject(GMProject _project, SaveCallback _callback, string saveFrom)
        {
            InternalSaveProject(_project, _callback, true, saveFrom);
        }
            
        public static void SaveProject(GMProject _project, SaveCallback _callback)
        {
            InternalSaveProject(_project, _callback, false, string.Empty);
        }

        /// <summary>
        /// Suspends monitoring of the project directory, announces the save, and starts it. Each
        /// completion path, success or failure, calls the caller's callback on the main thread and
        /// then resumes monitoring, so the directory stays suspended until the save finishes.
        /// </summary>
        private static void InternalSaveProject(GMProject _project, SaveCallback _callback, bool _isFullSave, string saveFrom)
        {
            // Progress may be reported off the GUI thread, so each update is run now when already
            // on the main thread and deferred otherwise.
            Action<float> onUpdate = (float _progress) =>
            {
                SolbeTec.GUI.WindowManager.DoNowIfOnMainThreadOrDefer(() =>
                {
                    IDE.WindowManager.UpdateProgressBar("Save", _progress);
                });
            };
            DateTime started = DateTime.Now;


            // The running IDE version is recorded in the project metadata unless its string equals
            // the value excluded here.
            if (IDE.IDEVersion.ToString() != "99.99.99.99")
            {
                _project.MetaData["IDEVersion"] = IDE.IDEVersion.ToString();
            }

            if (_project != null)
            {
                // Monitoring stops before the first write, so the files the save writes are not
                // picked up by the directory monitor while it runs.
                FileSystemAPI.SuspendMonitoredDirectory(FileSystemAPI.PlatformSafePath(Core.Utils.MacroExpansion.Expand("${project_dir}")), true);
                IDE.Throw_OnProjectSaving();

                if (_isFullSave)
                {
                    // The full-save branch differs from the other only in passing true for
                    // isFullSave and the saveFrom string.
                    _project.SaveProject(new ResourceBase.SaveParameters
                    (
                        (ResourceBase _sender) =>
                        {
                            TimeSpan duration = DateTime.Now - started;
                            SolbeTec.GUI.WindowManager.DoNowIfOnMainThreadOrDefer(() =>
                            {
                                // The callback runs before monitoring resumes, so any files it
                                // writes are still unmonitored.
                                _callback?.Invoke(_sender as GMProject, true, null);
                                FileSystemAPI.ResumeMonitoredDirectory(FileSystemAPI.PlatformSafePath(Core.Utils.MacroExpansion.Expand("${project_dir}")));
                            });
                        },
                        new ResourceBase.OnProgressBarUpdate(onUpdate),
                        (ResourceBase _sender, Exception _serialiseException) =>
                        {
                            SolbeTec.GUI.WindowManager.DoNowIfOnMainThreadOrDefer(() =>
                            {
                                _callback?.Invoke(_sender as GMProject, false, _serialiseException);
                                FileSystemAPI.ResumeMonitoredDirectory(FileSystemAPI.PlatformSafePath(Core.Utils.MacroExpansion.Expand("${project_dir}")));
                            });
                        },
                        true,           //isFullSave
                        saveFrom));
                }
                else
                {
                    _project.SaveProject(new ResourceBase.SaveParameters(
                        (ResourceBase _sender) =>
                        {
                            TimeSpan duration = DateTime.Now - started;
                            SolbeTec.GUI.WindowManager.DoNowIfOnMainThreadOrDefer(() =>
                            {
                                _callback?.Invoke(_sender as GMProject, true, null);
                                FileSystemAPI.ResumeMonitoredDirectory(FileSystemAPI.PlatformSafePath(Core.Utils.MacroExpansion.Expand("${project_dir}")));
                            });
                        },
                        new ResourceBase.OnProgressBarUpdate(onUpdate),
                        (ResourceBase _sender, Exception _serialiseException) =>
                        {
                            SolbeTec.GUI.WindowManager.DoNowIfOnMainThreadOrDefer(() =>
                            {
                                _callback?.Invoke(_sender as GMProject, false, _serialiseException);
                                FileSystemAPI.ResumeMonitoredDirectory(FileSystemAPI.PlatformSafePath(Core.Utils.MacroExpansion.Expand("${project_dir}")));
                            });
                        }));
                }
            }
        }

        /// <summary>
        /// Loads on a background task and reports through _callback on the main thread. Broken
        /// references are collected instead of failing the load, and the user is asked about them
        /// before the project is activated.
        /// </summary>
        public static void LoadProject(string _path, YYPSerialiser.SerialiserSettings serialiserSettings, bool readOnlyFileSystem, LoadCallback _callback, bool _isActive = true)
        {
            DateTime started = DateTime.Now;

            // The leniency preference is copied to ProjectInfo before the load starts, so the
            // serialiser sees the current value.
            ProjectInfo.SerialiserDeveloperLeniencyMode = Core.Utils.Preferences.PreferencesManager.GetSetting<bool>("cloud.General Settings.Debug.DeveloperLeniencyMode");

            WindowManagerGui.DoLaterOnMainThread(() =>
            {
                IDE.WindowManager.UpdateProgressBar("Load", 0.1f);
            });

            List<YYPSerialiser.LookupFailDecisionMessage> resourcesNulledOut = new List<YYPSerialiser.LookupFailDecisionMessage>();
            // Returning false makes the serialiser null out a reference it cannot resolve; every
            // such case is recorded so the user can review them after the load.
            serialiserSettings.ChooseExceptionOverNull = (message) =>
            {
                resourcesNulledOut.Add(message);
                return false;
            };

            // All three callbacks post their work through DoLaterOnMainThread, because they may
            // run on the loading task's thread.
            ProjectInfo.LoadProjectOnTask(_path, false, serialiserSettings, readOnlyFileSystem,
                (ResourceBaseLoadSuccess loadSuccess) =>
                {
                    WindowManagerGui.DoLaterOnMainThread(() =>
                    {
                        GMProject proj = loadSuccess.Resource as GMProject;

                        // When references were nulled out, the missing-links dialog decides:
                        // "close" closes the project, "load" finishes loading as normal, and any
                        // other reason throws.
                        if (resourcesNulledOut.Any())
                        {
                            Command.execute("show_missing_links_dialog", resourcesNulledOut,
                                (Action<string>)((string reason) =>
                                {
                                    if (reason == "close")
                                    {
                                        Command.execute("close_project_ss");
                                    }
                                    else if (reason == "load")
                                    {
                                        FinishLoading();
                                    }
                                    else
                                    {
                                        throw new Exception("Unexpected case");
                                    }
                                }));
                            return;
                        }

                        FinishLoading();

                        // A local function, so the normal path and the "load" answer from the
                        // missing-links dialog run the same steps with the same captured
                        // variables.
                        void FinishLoading()
                        {
                            // With _isActive false the project is loaded but not made active, and
                            // the read-only warning is not raised for it.
                            if (_isActive)
                            {
                                ProjectInfo.SetProjectActive(proj, readOnlyFileSystem);
                            }

                            DateTime finished = DateTime.Now;
                            TimeSpan duration = finished - started;
                            Console.WriteLine("Started: " + started.ToString());
                            Console.WriteLine("Finished: " + finished.ToString());
                            Console.WriteLine("Diff: " + duration.ToString());

                            // The debug preference sets read-only first; the prefab check can then
                            // only add read-only, because |= never clears it.
                            proj.isReadOnly = Core.Utils.Preferences.PreferencesManager.GetSetting<bool>("cloud.General Settings.Debug.ForcedProjectReadOnly");
                            proj.isReadOnly |= proj.IsPrefabProject() && !IDE.IsFeatureEnabled("prefab-builder");
                            proj.Watcher.IgnoreToleranceMs = Core.Utils.Preferences.PreferencesManager.GetSetting<int>("machine.General Settings.File Watcher.Tolerance");
                            // Runs after isReadOnly is decided, since CheckForResourceFailures
                            // shows a read-only dialog instead of the failure list for a read-only
                            // active project.
                            CheckForResourceFailures(proj, _isActive);

                            proj.ProjectUndo.IsActive = true;
                            GMObject.ShowDefaultComment = Core.Utils.Preferences.PreferencesManager.Get<bool>("machine.Object Editor.showdefaulthelp", false);
                            GMObject.DefaultComment = Core.Utils.Preferences.PreferencesManager.Get<string>("machine.Object Editor.defaultcomment", false);

                            // The caller is told about the success before the project subscribes
                            // to OnPendingRefresh, so change events raised before that point are
                            // not queued.
                            _callback?.Invoke(new ProjectLoadSuccess(proj, loadSuccess.WasVersionChanged));

                            proj.OnPendingRefresh += OnPendingRefresh;
                        }
                    });
                },
                (float progress) =>
                {
                    WindowManagerGui.DoLaterOnMainThread(() =>
                    {
                        IDE.WindowManager.UpdateProgressBar("Load", progress);
                    });
                },
                (ResourceBaseLoadFailed loadFailure) =>
                {
                    WindowManagerGui.DoLaterOnMainThread(() =>
                    {
                        // The failure result carries the requested path and the serialiser's
                        // exception for the caller to report.
                        _callback?.Invoke(new ProjectLoadFailed(_path, loadFailure.SerialiseException));
                    });
                });
        }

        /// <summary>
        /// Reads and parses the whole file as a JSON object; returns true only when the
        /// "$GMProject" key is present and its value is blank, and false when the key is missing.
        /// </summary>
        private static bool NeedsForceVers0 (string _path)
        {
            string json = FileIO.ReadTextFile(_path);
            Dictionary<string, object> testfile = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

            object objValue;
            if ((testfile.TryGetValue("$GMProject", out objValue) && string.IsNullOrWhiteSpace(objValue.ToString())))
            {
                return true;
            }
            else
            {
                return false;
            };
        }

        /// <summary>
        /// Does nothing when no project is open. Otherwise it unregisters the project directory,
        /// stops the watcher, closes the project in ProjectInfo, deletes it and clears Current, in
        /// that order.
        /// </summary>
        public static void CloseProject()
        {
            if (ProjectInfo.Current != null)
            {
                FileSystemAPI.UnregisterMonitoredDirectory(Core.Utils.RalvoVel.GetDirectoryName(ProjectInfo.Current.pathToYYP));
                ProjectInfo.Current.Watcher.StopWatching();
                ProjectInfo.CloseProject(ProjectInfo.Current);
                ProjectInfo.Current.Delete();
                ProjectInfo.Current = null;
            }
        }

        #endregion

        #region Operations

        /// <summary>
        /// Copies the package's folder to the destination folder, renames and tidies the copied
        /// files, then opens the copy. Once it has loaded it is renamed, given default folders and
        /// stripped of package metadata; _onComplete receives the project, or null on a missing
        /// source or a failed copy.
        /// </summary>
        public static void OpenNewProjectFromPackage(string _packageProjectFilepath, string _destProjectFilepath, Action<GMProject> _onComplete, string _sendProjectOpenAnalytic = "open_project")
        {
            string sourceFolder = Core.Utils.RalvoVel.GetDirectoryName(_packageProjectFilepath);
            string destFolder = Core.Utils.RalvoVel.GetDirectoryName(_destProjectFilepath);
            string expandedDestFolder = destFolder;

            // A missing source file is logged and reported as null before any copying starts.
            if (!FileIO.CheckFileExists(_packageProjectFilepath))
            {
                Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, "Error: source project not found: {0}", _packageProjectFilepath);
                _onComplete?.Invoke(null);
                return;
            }

            FileSystemAPI.CopyDirectory(
                sourceFolder,
                destFolder,
                new FileOpCompleteCallback(
                (object _res, object _ud) =>
                {
                    //Workaround to Handle Renaming and Making Changes to Tutorial Resources and Tutorial Content Folder
                    // 1. Move Resource Order File
                    string fileNameToReplace = Core.Utils.RalvoVel.GetFileNameWithoutExtension(_packageProjectFilepath);

                    // Names come from the file names without extension; a destination of
                    // ".../MyGame/MyGame.yyp" gives "MyGame", which replaces the package's name on
                    // the copied files.
                    string newProjectName = Core.Utils.RalvoVel.GetFileNameWithoutExtension(_destProjectFilepath);

                    string source1 = Core.Utils.RalvoVel.Combine(destFolder, fileNameToReplace + ".resource_order");
                    string dest1 = Core.Utils.RalvoVel.Combine(destFolder, newProjectName + ".resource_order");
                    // expandedDestFolder holds the same value as destFolder, so destYYP is the
                    // same path the copied .yyp is moved to in step 4.
                    string destYYP = Core.Utils.RalvoVel.Combine(expandedDestFolder, newProjectName + ".yyp");
                    if (FileIO.CheckFileExists(source1))
                    {
                        FileIO.MoveFile(source1, dest1);
                    }

                    // 2. Move TutorialResources/TutorialContent folder to datafiles and rename them accordingly
                    source1 = Core.Utils.RalvoVel.Combine(destFolder, "TutorialResources");
                    dest1 = Core.Utils.RalvoVel.Combine(destFolder, "datafiles","TutorialResources");

                    // TutorialContent is moved only when a TutorialResources folder exists, and
                    // both end up under datafiles.
                    if (FileIO.CheckFolderExists(source1))
                    {
                        FileIO.MoveFolder(source1, dest1);

                        source1 = Core.Utils.RalvoVel.Combine(destFolder, "TutorialContent");
                        dest1 = Core.Utils.RalvoVel.Combine(destFolder, "datafiles", "TutorialContent");

                        FileIO.MoveFolder(source1, dest1);
                    }

                    // 3. Delete Tutorial Version File
                    FileIO.DeleteFile(Core.Utils.RalvoVel.Combine(destFolder, "TutorialVersion.json"));
                    FileIO.DeleteFile(Core.Utils.RalvoVel.Combine(destFolder, "metadata.json"));
                    FileIO.DeleteFile(Core.Utils.RalvoVel.Combine(destFolder, "yymanifest.xml"));
                    
                    // 4. Move existing .yyp of project to the new project name
                    source1 = Core.Utils.RalvoVel.Combine(destFolder, fileNameToReplace + ".yyp");
                    dest1 = Core.Utils.RalvoVel.Combine(destFolder, newProjectName + ".yyp");

                    // The copy is opened only when the .yyp rename succeeds; if it fails, nothing
                    // is opened and _onComplete is not called.
                    bool moveResult = FileIO.MoveFile(source1, dest1);
                    if (moveResult)
                    {
                        // Registered before OpenProject so it catches this load; a project loaded
                        // under another file name is ignored, and only a match gets the clean-up
                        // below.
                        IDE.OnProjectLoaded.DoOnce((projectLoadedMessage) =>
                        {
                            var project = Current;
                            if (project == null || Core.Utils.RalvoVel.GetFileNameWithoutExtension(project.pathToYYP) != newProjectName)
                                return;
                            project.name = newProjectName;

                            // Add the default folders and move all project top-level resources to them
                            AddDefaultFoldersToProject(project);

                            ResourceDictionary<string, string> metaData = project.MetaData;
                            metaData.Remove("PackageType");
                            metaData.Remove("PackageName");
                            metaData.Remove("PackageID");
                            metaData.Remove("PackageVersion");
                            metaData.Remove("PackagePublisher");
                            // The edited dictionary is assigned back through the MetaData property
                            // after the package keys are removed.
                            project.MetaData = metaData;

                            _onComplete?.Invoke(project);
                        });
                        // The final argument is passed as false, so the open is not the same call
                        // as the plain single-argument OpenProject used elsewhere.
                        IDE.OpenProject(destYYP, _sendProjectOpenAnalytic, false);
                    }
                }),
                new FileOpErrorCallback(
                    (FileError _res, string _message, object _userData) =>
                    {
                        Core.Utils.Log.WriteLine(Core.Utils.eLog.Critical, "Error: directory copy failed:{0}", _message);
                        _onComplete?.Invoke(null);
                    }
                )
            );
        }
        #endregion

        /// <summary>
        /// Queues the reporting resource and restarts the debounce, unless the project-deleted
        /// dialog is active, in which case the event is dropped.
        /// </summary>
        private static void OnPendingRefresh(object _sender)
        {
            if (mModificationState == eModificationState.Modification_Project_Deleted)
            {
                return; // The review box is deleting this resource so ignore
            }
            lock (unprocessedResources)
            {
                ResourceBase res = _sender as ResourceBase;

                // The sender is queued as given; ProcessResources later checks whether the queued
                // item is the project itself or an ordinary resource.
                unprocessedResources.Add(res);
            }

            CheckForPendingModifications();

            return;
        }

        /// <summary>
        /// Discards all pending and sorted changes and replaces any modification dialog with the
        /// project-deleted dialog; whatever the user answers, the project is closed and the start
        /// page shown.
        /// </summary>
        private static void OnProjectDeleted()
        {
            lock (unprocessedResources)
            {
                unprocessedResources.Clear();
            }
            lock (modifiedResources)
            {
                modifiedResources.Clear();
            }
            lock (deletedResources)
            {
                deletedResources.Clear();
            }
            ModificationsDialog?.Close();
            ModificationsDialog = GUI.Gadgets.ConfirmDialog.ShowDialog("ErrorDialog");
            ModificationsDialog.StyleName = "projectmodified_confirm";
            ModificationsDialog.SetLocalisedText("Project_Deleted_Title", "Project_Deleted_Message");
            // The dialog text takes the expanded full project filename as its argument.
            ModificationsDialog.SetLocalisationArguments(Core.Utils.MacroExpansion.Expand("${project_full_filename}"));

            // Closing the project by any route closes this dialog and resets the state, so events
            // are no longer dropped.
            Action onProjectClose = () =>
            {
                ModificationsDialog?.Close();
                mModificationState = eModificationState.Modification_None;
            };
            IDE.OnProjectClosed.DoEveryTime(onProjectClose);

            // Any result, not only Yes, closes the project, because the file it was loaded from no
            // longer exists.
            ModificationsDialog.OnDialogResult.DoEveryTime((_result) =>
            {
                IDE.CloseProject(() =>
                {
                    Command.execute("show_start_page");
                }, false);
                ModificationsDialog = null;
                mModificationState = eModificationState.Modification_None;
            });
        }


        /// <summary>
        /// Debounces change events. The first call starts a timer; each later call while it is
        /// pending sets Interval again, which restarts the countdown of a running
        /// System.Timers.Timer. With a delay of 1000 and events at 0, 400 and 900 ms, processing
        /// happens at about 1900 ms.
        /// </summary>
        public static void CheckForPendingModifications()
        {
            if (changeTimer == null)
            {
                // Elapsed stops and disposes the timer and clears the field, so each timer fires
                // once and the next event starts a new countdown.
                changeTimer = new System.Timers.Timer(NotificationDelayMs);
                changeTimer.Elapsed += (_timer, _e) =>
                {
                    System.Timers.Timer t = _timer as System.Timers.Timer;
                    t.Stop();
                    t.Dispose();
                    changeTimer = null;

                    //We don't want to process the resources / raise a dialog until we are sure they are no longer modified
                    //Esp when in version control but processing any earlier than now will lock out file modifications on disk
                    //as resources are checked for consistency
                    ProcessResources();
                };
                changeTimer.Start();
            }
            else
            {
                changeTimer.Interval = NotificationDelayMs;
            }
        }

        /// <summary>
        /// Runs on the timer thread. It sorts the queue into deleted and modified resources, works
        /// out the new modification state, and then either reloads automatically, refreshes the
        /// open dialog's list, or replaces the dialog, with all GUI work deferred to the next
        /// post-layout pass.
        /// </summary>
        private static void ProcessResources()
        {
            // The state before this run is captured, so the dialog is rebuilt only when the state
            // changes or no dialog is open.
            eModificationState prevModificationState = mModificationState;
            // Shared reset for a closed project: closes the dialog, empties both lists and returns
            // to no modification; it is also registered on project close while a dialog is shown.
            Action onProjectClose = () =>
            {
                ModificationsDialog?.Close();

                lock (modifiedResources)
                {
                    modifiedResources.Clear();
                }
                lock (deletedResources)
                {
                    deletedResources.Clear();
                }
                mModificationState = eModificationState.Modification_None;
            };

            // With no open project there is nothing to reload, so everything is reset and the
            // queue is left for the next run.
            if (Current == null)
            {
                onProjectClose();
                return;
            }

            // Rebuilds the dialog's list of names after the next layout; it reads the given list
            // under that list's own lock, and does nothing visible when no dialog or list box is
            // found.
            Action<List<ResourceBase>> refreshModificationsList = (_ids) =>
            {
                WindowManagerGui.OnPostLayout.DoOnce(() =>
                {
                    GUI.Gadgets.ListBox reload_files_list = ModificationsDialog?.FindGadget<GUI.Gadgets.ListBox>("reload_files");
                    reload_files_list?.RemoveAllListItems();
                    lock (_ids)
                    {
                        foreach (ResourceBase resource in _ids)
                        {
                            var label = new GUI.Gadgets.Label(resource.name);
                            reload_files_list?.AddListItem(label);
                        }
                    }

                    ModificationsDialog?.UpdateLayout();
                });
            };

            lock (unprocessedResources)
            {
                if (Current == null)
                    return;

                // A queued project file raises the state to Project, or to Project_Deleted only
                // when the project is flagged as gone and its .yyp really no longer exists.
                if (unprocessedResources.Contains(Current))
                {
                    mModificationState =
                        Current.hasDisappearedFromDisk && !FileIO.CheckFileExists(Current.pathToYYP) ? eModificationState.Modification_Project_Deleted : eModificationState.Modification_Project;
                }

                // A deleted project file overrides everything else; the queue is left as is, and
                // OnProjectDeleted later clears it.
                if (eModificationState.Modification_Project_Deleted == mModificationState)
                {
                    WindowManagerGui.OnPostLayout.DoOnce(() =>
                    {
                        OnProjectDeleted();
                    });
                    return;
                }

                // A resource counts as deleted only when it is flagged as gone, one of its
                // modified files is its reference path or hosted file (compared ignoring case),
                // and the hosted file is missing under the project folder; anything else counts as
                // modified, and duplicates are skipped.
                foreach (ResourceBase resource in unprocessedResources)
                {
                    // We need to delete the resource like this else it may get deleted when in use(e.g. on resource modified perform) which will crash/throw GM exceptions
                    // Same with this method, it is definitely known that the resource (or it's file on disk) have been deleted
                    if (resource.hasDisappearedFromDisk && (resource.modifiedFiles.Contains(FileIO.ResourceReferencePath(resource.GetDirectory()), StringComparer.OrdinalIgnoreCase) || resource.modifiedFiles.Contains(resource.GetHostedFilePath(), StringComparer.OrdinalIgnoreCase)) && !FileIO.CheckFileExists(FileIO.PathCombine(FileIO.FolderName(Current.pathToYYP), resource.GetHostedFilePath())))
                    {
                        lock (deletedResources)
                        {
                            if (!deletedResources.Contains(resource))
                                deletedResources.Add(resource);
                        }
                    }
                    else
                    {
                        lock (modifiedResources)
                        {
                            if (!modifiedResources.Contains(resource))
                                modifiedResources.Add(resource);
                        }
                    }
                }

                // The queue is emptied only after every entry has been moved into one of the two
                // lists.
                unprocessedResources.Clear();
            }

            // While source control reports a conflict nothing is shown; the sorted lists keep
            // their entries and are handled with later changes.
            if (SourceControl.IsConflicted("."))
            {
                return;
            }

            //When the project file is changing it is likely that under source control its an SCC operation that is currently changing ALL files at the same time, so rather than bombard the user with a "project resource changed" event, let them just choose from a potential cacphony
            //but only if there's other resource changes happening.  No point raising a list full of just one item.
            if (modifiedResources.Any() && deletedResources.Any() || modifiedResources.Contains(Current))
            {
                mModificationState = eModificationState.Modification_Project;
            }

            // Resources is chosen only when no stronger state was set, so it never lowers Project.
            if (modifiedResources.Any() || deletedResources.Any())
            {
                if (mModificationState == eModificationState.Modification_None)
                    mModificationState = eModificationState.Modification_Resources;
            }

            // With automatic reloading on, the dialog is skipped and the changes are handled as if
            // Yes had been pressed, reloading the whole project when the state is Project.
            if (Core.Utils.Preferences.PreferencesManager.Get<bool>("cloud.General Settings.ReloadChangedFiles", false))
            {
                WindowManagerGui.OnPostLayout.DoOnce(() =>
                {
                    ProcessModifiedDialogResult(GUI.Gadgets.ConfirmDialog.eResult.Yes, mModificationState == eModificationState.Modification_Project);
                    lock (deletedResources)
                    {
                        deletedResources.Clear();
                    }
                    lock (modifiedResources)
                    {
                        modifiedResources.Clear();
                    }
                    mModificationState = eModificationState.Modification_None;
                });
                return;
            }

            //Modification State is the same, so don't try to change the dialog
            if (prevModificationState == mModificationState && ModificationsDialog != null)
            {
                if (eModificationState.Modification_Project == mModificationState)
                {
                    //It may be that the user has decided to close the project and the resource modification list
                    //is cleared before we safely acheive here - cannot return as that'd confuse Undo calls for resource modification
                    //in the IDE (i.e. we'd never get recentrefresh).
                    List<ResourceBase> modifiedAndDeleted = null;
                    lock (modifiedResources)
                    {
                        lock (deletedResources)
                        {
                            modifiedAndDeleted = modifiedResources.Union(deletedResources).ToList();
                        }
                    }
                    refreshModificationsList(modifiedAndDeleted);
                }
                else
                if (modifiedResources.Any())
                {
                    refreshModificationsList(modifiedResources);
                }
                else
                if (deletedResources.Any())
                {
                    refreshModificationsList(deletedResources);
                }
                return;
            }

            //Modification State has change or hasn't been started (modifications on a resource we already know about)
            WindowManagerGui.OnPostLayout.DoOnce(() =>
            {
                ModificationsDialog?.Close();
            });

            //Modification State is now clear, don't show a dialog (leave the dialog shut) and clear lists
            if (mModificationState == eModificationState.Modification_None)
            {
                return;
            }

            WindowManagerGui.OnPostLayout.DoOnce(() =>
            {
                // The dialog text and Yes label follow the state: reload of the project, reload of
                // changed resources, or deletion of removed resources; No is always labelled as
                // saving.
                ModificationsDialog = GUI.Gadgets.ConfirmDialog.ShowDialog("FileModificationsDetected");
                ModificationsDialog.StyleName = "loadmodifications_dialog";
                ModificationsDialog.SetLocalisationArguments(Core.Utils.MacroExpansion.Expand("${project_dir}"));

                // Registered for as long as the dialog lives; OnDestroyed removes the handler
                // again and clears the field, so a closed project resets the lists and state.
                IDE.OnProjectClosed.DoEveryTime(onProjectClose);
                ModificationsDialog.OnDestroyed.DoEveryTime((_g) =>
                {
                    IDE.OnProjectClosed.Remove(onProjectClose);
                    ModificationsDialog = null;
                });

                if (eModificationState.Modification_Project == mModificationState)
                {
                    List<ResourceBase> modifiedAndDeleted = null;
                    lock (modifiedResources)
                    {
                        lock (deletedResources)
                        {
                            modifiedAndDeleted = modifiedResources.Union(deletedResources).ToList();
                        }
                    }
                    refreshModificationsList(modifiedAndDeleted);
                    ModificationsDialog.Button_Yes.LocalisedLabel = "ProjectReconnected_Reload";
                    ModificationsDialog.SetLocalisedText("Project_ProjFileChanged_Title", "Project_ProjFileChanged_Message");
                }
                else
                if (modifiedResources.Any())
                {
                    lock (modifiedResources)
                    {
                        refreshModificationsList(modifiedResources);
                    }
                    ModificationsDialog.Button_Yes.LocalisedLabel = "ProjectReconnected_Reload";
                    ModificationsDialog.SetLocalisedText("Project_Changes_Title", "Project_Changes_Message");
                }
                else
                if (deletedResources.Any())
                {
                    lock (deletedResources)
                    {
                        refreshModificationsList(deletedResources);
                    }
                    ModificationsDialog.SetLocalisedText("Project_Deletions_Title", "Project_Deletions_Message");
                    ModificationsDialog.Button_Yes.LocalisedLabel = "ProjectReconnected_Delete";
                }

                ModificationsDialog.Button_No.LocalisedLabel = "ProjectReconnected_Save";
                // The answer is dispatched on the state and the lists at the time the user
                // answers, then both lists and the state are reset for the next batch.
                ModificationsDialog.OnDialogResult.DoOnce((_result) =>
                {
                    if (eModificationState.Modification_Project == mModificationState)
                    {
                        ProcessModifiedDialogResult(_result, true);
                    }
                    else
                    if (modifiedResources.Any())
                    {
                        ProcessModifiedDialogResult(_result, false);
                    }
                    else
                    if (deletedResources.Any())
                    {
                        ProcessDeletionDialogResult(_result);
                    }

                    lock (deletedResources)
                    {
                        deletedResources.Clear();
                    }
                    lock (modifiedResources)
                    {
                        modifiedResources.Clear();
                    }
                    mModificationState = eModificationState.Modification_None;
                });
                IDE.WindowManager.SetFocus(ModificationsDialog);
            });
        }

        /// <summary>
        /// Yes with a project reload closes and reopens the same file. Yes without it refreshes
        /// each modified resource, checks for failures, removes the deleted ones and clears undo
        /// history. Any other answer discards the modified list and saves the in-memory project
        /// over the disk copy.
        /// </summary>
        private static void ProcessModifiedDialogResult(GUI.Gadgets.ConfirmDialog.eResult _result, bool _reloadproject)
        {
            if (_result == GUI.Gadgets.ConfirmDialog.eResult.Yes)
            {
                if (_reloadproject)
                {
                    // The path is expanded before the close, while the project being closed is
                    // still the current one.
                    string projectPath = Core.Utils.MacroExpansion.Expand("${project_full_filename}");
                    IDE.CloseProject(() =>
                    {
                        IDE.OpenProject(projectPath);
                    }, false);
                }
                else
                {
                    lock (modifiedResources)
                    {
                        foreach (ResourceBase resource in modifiedResources)
                        {
                            resource.Refresh();
                        }

                        // Refreshed resources may fail to load, so the same failure check as after
                        // a load runs on them.
                        CheckForResourceFailures(Current);

                        modifiedResources.Clear();
                    }

                    lock (deletedResources)
                    {
                        foreach (ResourceBase resource in deletedResources)
                        {
                            // Each deleted resource is removed from storage and from the project
                            // before Delete runs on it.
                            Current.RemoveResourceFromStorage(resource);
                            Current.RemoveResource(resource);
                            resource.Delete(); //It's been removed already, this Delete will also attempt removal and throw more.
                        }

                        deletedResources.Clear();
                    }

                    Core.Utils.UndoManager.ClearAll(); //Undo no longer makes sense, perform save to close the gap
                }
            }
            else
            {
                lock (modifiedResources)
                {
                    modifiedResources.Clear();
                }
                // Saving writes the in-memory state over the changed files, keeping the IDE's
                // version.
                IDE.SaveProject(Core.Utils.MacroExpansion.Expand("${project_full_filename}"), true);
            }
        }

        /// <summary>
        /// Yes clears undo history and removes every deleted resource from the project; No empties
        /// the list and saves the project over the disk copy; any other answer leaves the list for
        /// the caller, which clears it.
        /// </summary>
        private static void ProcessDeletionDialogResult(GUI.Gadgets.ConfirmDialog.eResult _result)
        {
            if (_result == GUI.Gadgets.ConfirmDialog.eResult.Yes)
            {
                Core.Utils.UndoManager.ClearAll(); //Undo no longer makes sense, perform save to close the gap
                lock (deletedResources)
                {
                    foreach (ResourceBase resource in deletedResources)
                    {
                        Current.RemoveResourceFromStorage(resource);
                        Current.RemoveResource(resource);
                        resource.Delete(); //It's been removed already, this Delete will also attempt removal and throw more.
                    }
                    deletedResources.Clear();
                }
            }
            else
            if (_result == GUI.Gadgets.ConfirmDialog.eResult.No)
            {
                lock (deletedResources)
                {
                    deletedResources.Clear();
                }
                IDE.SaveProject(Core.Utils.MacroExpansion.Expand("${project_full_filename}"), true);
            }
        }

        /// <summary>
        /// Runs in the background: checks every included file in parallel, collects the missing
        /// ones, and hands them to the project, after the load completes if one is in progress.
        /// </summary>
        private static void VerifyIncludedFiles(GMProject _project)
        {
            Task.Run(() =>
            {
                List<GMIncludedFile> missingIncludedFiles = new List<GMIncludedFile>();
                int includedFileCount = _project.IncludedFiles.Count;
                int iIncludedFile = includedFileCount;
                // Each check waits for its file-exists result inside the parallel body, so
                // missingIncludedFiles is complete once ForEach returns.
                Parallel.ForEach(_project.IncludedFiles, (includedFile, state) =>
                {
                    // Check if included file exists on the target path
                    string fileToCheck = Core.Utils.RalvoVel.GetDirectoryName(_project.pathToYYP) + "\\" + includedFile.filePath + "\\" + includedFile.name;

                    FileSystemAPI.FileExists(FileSystemAPI.PlatformSafePath(fileToCheck), new FileOpCompleteCallback(
                    (object result, object userData) =>
                    {
                        // Only a FileNotFound result counts as missing; the error callback does
                        // nothing, so a check that reports an error is not recorded.
                        if (result is FileError && (FileError)result == FileError.FileNotFound)
                        {
                            lock (missingIncludedFiles)
                            {
                                missingIncludedFiles.Add(includedFile);
                            }
                            // Progress moves only when a file is found missing. With four files,
                            // the first miss gives p = 4/4 and a bar of 0.0, and the second gives
                            // 3/4 and a bar of 0.25.
                            int iIF = iIncludedFile--;
                            float p = (float)iIF / (float)includedFileCount;
                            WindowManagerGui.OnPostLayout.DoOnce(() =>
                            {
                                IDE.UpdateProgressBar("IncludedFiles", 1.0f - p);
                            });
                        }
                        }),

                    new FileOpErrorCallback(
                        (FileError result, string message, object userData) =>
                        {
                        })

                        ).wait();
                        
                });
                // When no file is missing, the project is left unchanged and the progress bar is
                // not completed.
                if (missingIncludedFiles.Count > 0)
                {
                    if (ProjectInfo.IsLoading)
                    {
                        IDE.OnProjectLoaded.DoOnce((projectLoadedMessage) =>
                        {
                            _project.UpdateIncludedFilesFromMissingIncludedFilesList(missingIncludedFiles);
                            WindowManagerGui.OnPostLayout.DoOnce(() =>
                            {
                                IDE.CompleteProgressBar("IncludedFiles");
                            });
                        });
                    }
                    else
                    {
                        _project.UpdateIncludedFilesFromMissingIncludedFilesList(missingIncludedFiles);
                        WindowManagerGui.OnPostLayout.DoOnce(() =>
                        {
                            IDE.CompleteProgressBar("IncludedFiles");
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Starts included-file verification, merges texture and audio groups whose names differ
        /// only in case, and removes the duplicates. It then shows a read-only warning or a list of
        /// load problems when there is anything to report, waiting for the load to finish if one is
        /// in progress.
        /// </summary>
        private static void CheckForResourceFailures(GMProject _project, bool _isActive = true)
        {
            VerifyIncludedFiles(_project);

            var ClashingTextureGroups = new List<KeyValuePair<string, string>>();
            var ClashingAudioGroups = new List<KeyValuePair<string, string>>();

            //Only remove each duplicate effectively once
            List<GMBaseGroup> SeenGroups = new List<GMBaseGroup>();
            List<GMBaseGroup> groupsToRemove = new List<GMBaseGroup>();

            //Remove a resource for each reference it has to the other texture group
            //we keep the group user has used here so the resources still work
            foreach (var group in _project.TextureGroups)
            {
                var ReplacementGroups = _project.TextureGroups.Where(_res => !SeenGroups.Contains(_res) && _res != group && group.name.Equals(_res.name, StringComparison.OrdinalIgnoreCase));
                foreach (var replacement in ReplacementGroups)
                {
                    if (replacement != null && !groupsToRemove.Contains(replacement))
                    {
                        ClashingTextureGroups.Add(new KeyValuePair<string, string>(group.name, replacement.name));
                        // ToList takes a snapshot, because repointing a sprite, tile set or font
                        // at the kept group can change the replacement's references.
                        foreach (var existing in replacement.references.ToList())
                        {
                            GMSprite spr = existing as GMSprite;
                            GMTileSet tls = existing as GMTileSet;
                            GMFont fnt = existing as GMFont;
                            if (null != spr)
                            {
                                // Sprites, tile sets and fonts are repointed at the group that is
                                // kept, so they stay valid when the duplicate is removed.
                                spr.textureGroupId = group;
                            }
                            if (null != tls)
                            {
                                tls.textureGroupId = group;
                            }
                            if (null != fnt)
                            {
                                fnt.textureGroupId = group;
                            }
                        }
                        groupsToRemove.Add(replacement);
                    }
                }
                SeenGroups.Add(group);
            }

            foreach (var group in _project.AudioGroups)
            {
                var ReplacementGroups = _project.AudioGroups.Where(_res => !SeenGroups.Contains(_res) && _res != group && group.name.Equals(_res.name, StringComparison.OrdinalIgnoreCase));
                foreach (var replacement in ReplacementGroups)
                {
                    if (replacement != null && !groupsToRemove.Contains(replacement))
                    {
                        ClashingAudioGroups.Add(new KeyValuePair<string, string>(group.name, replacement.name));
                        foreach (var existing in replacement.references.ToList())
                        {
                            GMSound snd = existing as GMSound;
                            if (null != snd)
                            {
                                snd.audioGroupId = group;
                            }
                        }
                        groupsToRemove.Add(replacement);
                    }
                }
                SeenGroups.Add(group);
            }

            // Duplicates are removed only after both loops, so the group collections are not
            // changed while they are being enumerated.
            foreach (var group in groupsToRemove)
            {
                group.RemoveResourceFromProject();
            }

            ImmutableList<ResourceBase> missingProjectResources = _project.GetResourcesMissingFromProjectOfficialList();

            // A dialog is needed when any errored, missing, lost or unlisted resource, or any
            // clashing group, exists, or when the project is read-only and active.
            if (0 < _project.ErroredResources.Count() || 0 < _project.MissingResources.Count() || 0 < _project.LostResources.Count() || 0 < ClashingTextureGroups.Count() || 0 < ClashingAudioGroups.Count() || 0 < missingProjectResources.Count() || (_project.isReadOnly && _isActive) == true)
            {
                Action showProjectErrors = ()  =>
                {
                    // A read-only project gets only the read-only warning and returns early, so
                    // the failure lists are neither shown nor cleared and FixMissingResources is
                    // not called.
                    if (_project.isReadOnly)
                    {
                        if (LoadFailureDialog != null)
                            LoadFailureDialog.Close();
                        LoadFailureDialog = GUI.Gadgets.ConfirmDialog.ShowDialog("ProjectLoad_ReadOnly_Layout");
                        LoadFailureDialog.SetLocalisedText("Dialog_Warning", "ProjectLoad_ReadOnly_Message");
                        var readOnlyDialog = LoadFailureDialog;
                        LoadFailureDialog.OnDestroyed.DoOnce((_g) =>
                        {
                            // The field is cleared only if it still refers to this dialog, so a
                            // later dialog stored there is not lost.
                            if (LoadFailureDialog == readOnlyDialog)
                                LoadFailureDialog = null;
                        });
                        return;
                    }
                    else
                    {
                        // An existing failure dialog is reused and focused instead of opening a
                        // second one; its list is rebuilt from scratch below.
                        if (LoadFailureDialog == null)
                        {
                            LoadFailureDialog = GUI.Gadgets.ConfirmDialog.ShowDialog("LoadFailureDialog");
                            LoadFailureDialog.StyleName = "loadfailures_dialog";
                            LoadFailureDialog.SetLocalisedText("Dialog_Warning", "Error_ResourceLoadFailures_Message");
                            LoadFailureDialog.OnDestroyed.DoOnce((_g) =>
                            {
                                LoadFailureDialog = null;
                            });
                        }
                        else
                        {
                            IDE.WindowManager.SetFocus(LoadFailureDialog);
                        }

                        if (LoadFailureDialog != null)
                        {
                            var load_failures_list = LoadFailureDialog.FindGadget<GUI.Gadgets.ListBox>("load_failures");
                            load_failures_list.RemoveAllListItems();

                            foreach (var group in ClashingTextureGroups)
                            {
                                var label = new GUI.Gadgets.Label(Core.Utils.Language.GetString("CoreResources_ClashingTextureGroup", group.Key, group.Value));
                                load_failures_list.AddListItem(label);
                            }

                            foreach (var group in ClashingAudioGroups)
                            {
                                var label = new GUI.Gadgets.Label(Core.Utils.Language.GetString("CoreResources_ClashingAudioGroup", group.Key, group.Value));
                                load_failures_list.AddListItem(label);
                            }

                            foreach (string resource in _project.ErroredResources)
                            {
                                var label = new GUI.Gadgets.Label(Core.Utils.Language.GetString("Error_ResourceFailedToLoad", resource));
                                load_failures_list.AddListItem(label);
                            }
                            foreach (string resource in _project.MissingResources)
                            {
                                var label = new GUI.Gadgets.Label(Core.Utils.Language.GetString("Error_ResourceMissing", resource));
                                load_failures_list.AddListItem(label);
                            }
                            foreach (ResourceBase resource in missingProjectResources)
                            {
                                var label = new GUI.Gadgets.Label(Core.Utils.Language.GetString("Error_ResourceFound", resource.name));
                                load_failures_list.AddListItem(label);
                            }
                            foreach (string resource in _project.LostResources)
                            {
                                var label = new GUI.Gadgets.Label(Core.Utils.Language.GetString("CoreResources_LostResource", resource));
                                load_failures_list.AddListItem(label);
                            }
                            // The project's failure lists are cleared once they are shown, so the
                            // next check reports only new failures.
                            _project.ErroredResources.Clear();
                            _project.MissingResources.Clear();
                            _project.LostResources.Clear();
                        }
                    }
                    // Missing resources are fixed after they have been listed, so the dialog still
                    // names them.
                    _project.FixMissingResources();
                };
                // During a load the dialog waits for the project-loaded event, so it appears after
                // the load finishes.
                if (ProjectInfo.IsLoading)
                {
                    IDE.OnProjectLoaded.DoOnce((projectLoadedMessage) =>
                    {
                        showProjectErrors();
                    });
                }
                else
                {
                    showProjectErrors();
                }
            }
        }
    }
}
