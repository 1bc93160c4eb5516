using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec
{
	/// <summary>
	/// Opening, saving and closing the project through ProjectManager, and the project events
	/// the rest of the IDE and the plugins listen to; the progress bars and the build flag.
	/// </summary>
	public static partial class IDE
	{
		#region Project loading

		/// <summary>
		/// True from the moment a project has finished loading until it is closed.
		/// </summary>
		public static bool IsProjectLoadingComplete { get; private set; } = false;

		public static void OpenProject(string _path, bool _sendAnalytic = true, bool _wasConverted = false)
		{
			OpenProject(_path, _sendAnalytic ? ProjectOpenedAnalytic : null, _wasConverted);
		}

		/// <summary>
		/// Loads the project at _path and makes it current; _analytic names the analytics event
		/// sent once it has loaded (none when null).
		/// </summary>
		public static void OpenProject(string _path, string _analytic, bool _wasConverted = false)
		{
			Log.WriteLine(eLog.Developer, "Opening project {0}", _path);
			IsProjectLoadingComplete = false;
			SetProjectFile(_path);
			if (OnProjectLoadBegun.HasListeners)
				OnProjectLoadBegun.Throw();
			Command.execute("load_project_begin");

			ProjectManager.LoadProject(_path, new SolbeTec.Resources.YYPSerialiser.SerialiserSettings(true, true), false, (ProjectManager.ProjectLoadResult _result) =>
			{
				if (_result is ProjectManager.ProjectLoadSuccess)
				{
					LoadProjectComplete();
					if (!string.IsNullOrEmpty(_analytic))
						Analytics_Send(_analytic);
				}
				else
				{
					ProjectManager.ProjectLoadFailed failed = _result as ProjectManager.ProjectLoadFailed;
					Log.WriteLine(eLog.Critical, "Failed to load project {0}: {1}", _path, failed?.SerialiseException?.Message);
					LoadProjectFailure();
				}
			});
		}

		/// <summary>
		/// Makes a new, empty project at _destFilename current (the base an import fills), then
		/// calls _onBaseProjectReady.
		/// </summary>
		public static void BeginImportProject(string _destFilename, Action _onBaseProjectReady)
		{
			IsProjectLoadingComplete = false;
			GMProject project = ProjectManager.CreateNewProject(System.IO.Path.GetFileNameWithoutExtension(_destFilename), _destFilename, eDefaultScriptType.GML);
			ProjectInfo.AddProjectPath(project, _destFilename);
			// the importer's resources are made as MVC models, into the MVC project
			MVC.ResourceManager.SetProject(ModelManager.CreateObject<MVCFormat.GMProject_Model>("GMProject"), _destFilename);
			_onBaseProjectReady?.Invoke();
		}

		/// <summary>
		/// The current project has loaded: listeners of OnProjectLoaded and of the load_project_end and
		/// load_project commands are told.
		/// </summary>
		public static void LoadProjectComplete()
		{
			IsProjectLoadingComplete = true;
			RoomEffectsManager.LoadFilterEffects(MacroExpansion.Expand("${project_dir}"));
			OnProjectLoaded.Throw(new ProjectLoadedMessage(ProjectInfo.Current));
			Command.execute("load_project_end");
			Command.execute("load_project");
		}

		/// <summary>
		/// A project could not be loaded: nothing is open, and the start page comes back.
		/// </summary>
		public static void LoadProjectFailure()
		{
			IsProjectLoadingComplete = false;
			Command.execute("show_start_page");
		}

		#endregion

		#region Project closing

		/// <summary>
		/// Closes the current project (if any) and then runs _onClosed.
		/// </summary>
		public static void CloseProject(Action _onClosed = null, bool _askToSave = true)
		{
			if (ProjectInfo.Current != null)
				DoCloseProject(true);
			_onClosed?.Invoke();
		}

		public static void CloseProjectImmediate()
		{
			DoCloseProject(true);
		}

		private static void DoCloseProject(bool _throwEvents)
		{
			if (ProjectInfo.Current == null)
				return;
			// the project's windows keep their state for its layout, which is saved as the close begins, then close
			Command.execute("before_close_project_layout");
			if (_throwEvents && OnProjectCloseBegin.HasListeners)
				OnProjectCloseBegin.Throw();
			Command.execute("close_project_layout");
			ProjectManager.CloseProject();
			// the code publisher's and the code editor's record of the closed project's scripts go with it
			SolbeTec.Resources.CodePublisher.CloseProject();
			SolbeTec.TextEditor.TextEditorManager.CloseProject();
			IsProjectLoadingComplete = false;
			if (_throwEvents && OnProjectClosed.HasListeners)
				OnProjectClosed.Throw();
		}

		#endregion

		#region Project saving

		public static void Throw_OnProjectSaving()
		{
			if (OnProjectSaving.HasListeners)
				OnProjectSaving.Throw();
		}

		private static void OnSaved(Action<bool> _onComplete, bool _success, Exception _serialiseException)
		{
			if (OnProjectSaved.HasListeners)
				OnProjectSaved.Throw(_success, _serialiseException);
			_onComplete?.Invoke(_success);
		}

		/// <summary>
		/// Saves what has changed in the current project; _onComplete is told whether it worked
		/// (false when no project is open).
		/// </summary>
		public static void SaveProjectIncremental(Action<bool> _onComplete = null)
		{
			if (ProjectInfo.Current == null)
			{
				_onComplete?.Invoke(false);
				return;
			}
			ProjectManager.SaveProject(ProjectInfo.Current, (GMProject _project, bool _success, Exception _e) => OnSaved(_onComplete, _success, _e));
		}

		/// <summary>
		/// As SaveProjectIncremental, telling _onComplete the save exception too.
		/// </summary>
		public static void SaveProjectIncremental(Action<bool, Exception> _onComplete)
		{
			if (ProjectInfo.Current == null)
			{
				_onComplete?.Invoke(false, null);
				return;
			}
			ProjectManager.SaveProject(ProjectInfo.Current, (GMProject _project, bool _success, Exception _e) =>
			{
				OnSaved(null, _success, _e);
				_onComplete?.Invoke(_success, _e);
			});
		}

		/// <summary>
		/// Saves the current project, every file when _fullSave; to another project file (a Save As),
		/// the save_project command saves it whole there and the project moves with it.
		/// </summary>
		public static void SaveProject(string _projectFileName, bool _fullSave = false, Action<bool> _onComplete = null)
		{
			if (ProjectInfo.Current == null)
			{
				_onComplete?.Invoke(false);
				return;
			}
			string current = ProjectInfo.GetProjectPath(ProjectInfo.Current);
			if (!string.IsNullOrEmpty(_projectFileName) && !string.IsNullOrEmpty(current) && System.IO.Path.GetFullPath(_projectFileName) != System.IO.Path.GetFullPath(current))
			{
				if (_onComplete != null)
					OnProjectSaved.DoOnce((bool _success, Exception _e) => _onComplete(_success));
				Command.execute("save_project", _projectFileName, current, true);
				return;
			}
			ProjectManager.SaveCallback callback = (GMProject _project, bool _success, Exception _e) => OnSaved(_onComplete, _success, _e);
			if (_fullSave)
				ProjectManager.FullSaveProject(ProjectInfo.Current, callback, _projectFileName);
			else
				ProjectManager.SaveProject(ProjectInfo.Current, callback);
		}

		/// <summary>
		/// Saves only the given resources; _onComplete is told whether all of them saved (and the
		/// exception from serialising, null when there was none).
		/// </summary>
		public static void SaveSelectedResources(List<ResourceBase> _resources, Action<bool, Exception> _onComplete = null)
		{
			int pending = _resources?.Count ?? 0;
			bool allSaved = true;
			if (pending == 0)
			{
				_onComplete?.Invoke(true, null);
				return;
			}
			Exception serialiseException = null;
			Throw_OnProjectSaving();
			ProjectInfo.Current?.Throw_OnSaveBegin();
			void done(bool _ok)
			{
				allSaved &= _ok;
				if (--pending == 0)
					_onComplete?.Invoke(allSaved, serialiseException);
			}
			foreach (ResourceBase resource in _resources)
			{
				// its .yy, then its own Save, hidden from the file watcher as in the project save
				resource.project?.Watcher.IgnoreResource(resource);
				try
				{
					resource.project?.SaveResourceFile(resource, FileIO.PathCombine(FileIO.FolderName(ProjectInfo.GetProjectPath(resource.project)), resource.path));
					resource.Save(_r => done(true), null, _r => done(false));
				}
				catch (Exception e) { serialiseException = e; done(false); }
				resource.project?.Watcher.UnignoreResource(resource);
			}
		}

		/// <summary>
		/// Saves MVC resources. The MVC format is only read (to convert an older project), never
		/// written: each resource stays marked dirty and _onComplete is told it was not saved.
		/// </summary>
		public static void SaveSelectedResources(List<MVCFormat.GMResource_Controller> _resources, Action<bool, Exception> _onComplete = null)
		{
			foreach (MVCFormat.GMResource_Controller resource in _resources ?? new List<MVCFormat.GMResource_Controller>())
				resource?.SetDirty(true);
			_onComplete?.Invoke(false, new NotSupportedException("MVC resources are not written; the project is saved in the current format."));
		}

		#endregion

		#region Progress and build state

		public static void UpdateProgressBar(string _name, float _progress, bool _indeterminate = false, string[] _args = null)
		{
			WindowManager?.UpdateProgressBar(_name, _progress, _indeterminate, _args);
		}

		public static void CompleteProgressBar(string _name, bool _success = true)
		{
			WindowManager?.CompleteProgressBar(_name, _success);
		}

		/// <summary>
		/// How many builds are running; BeginBuildProcess and EndBuildProcess come in pairs.
		/// </summary>
		public static int BuildProcessCount { get; private set; }
		public static bool IsBuilding => BuildProcessCount > 0;

		public static void BeginBuildProcess()
		{
			BuildProcessCount++;
		}

		public static void EndBuildProcess()
		{
			if (BuildProcessCount > 0)
				BuildProcessCount--;
		}

		/// <summary>
		/// Told whether to go on with a pre-release runtime, and whether there is one.
		/// </summary>
		public delegate void UsePreReleaseBuildAskedDelegate(bool proceed, bool has_pre_release_build);
		public static UsePreReleaseBuildAskedDelegate OnUsePreReleaseBuildAsked;

		#endregion
	}
}
