/*
 * Routes files dropped from the operating system into the IDE. HandleDroppedProjectFiles looks at
 * the extension of a single dropped file to open a project, import an archive, package or .yy
 * file, or fall through to HandleDroppedFiles; several files go straight to HandleDroppedFiles
 * once project loading is complete. HandleDroppedFiles expands folders, and if every file maps to
 * a resource type it builds folder-grouped to-do items, confirms sprite and SVG handling, then
 * creates each resource under one shared SourceControlAction. Otherwise it imports .yy files or
 * offers to copy everything into datafiles. A lock-guarded list of message dialogs is cancelled
 * when the project closes.
 */
using System.Diagnostics.CodeAnalysis;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static SolbeTec.GUI.Gadgets.ConfirmDialog;

namespace SolbeTec.Resources
{
	public static class OSDragAndDrop
	{
		/// <summary>
		/// One resource to create: the source file, the project folder it goes into, and the
		/// resource type picked by GetTypeFromFileName; GetFiles builds these and AddDroppedFile
		/// consumes them.
		/// </summary>
		[SuppressMessage("ReSharper", "NotAccessedField.Global")]
		public record DropFileToDoItem(string filepath, GMFolder gmFolder, Type resourceType);
		
		/// <summary>
		/// Guarded by its own lock: AddMessageDialog adds entries and removes them when the dialog
		/// is destroyed, and ProjectClosed cancels those still open.
		/// </summary>
		static List<GUI.Gadgets.MessageDialog> ActiveDialogs = new List<GUI.Gadgets.MessageDialog>();

		/// <summary>
		/// Registers ProjectClosed to run on every project close, not just the next one.
		/// </summary>
		internal static void Initialise()
		{
			IDE.OnProjectClosed.DoEveryTime(ProjectClosed);
		}
		
		/// <summary>
		/// Cancels every tracked dialog that is neither closing nor destroyed, so none stays open
		/// against a closed project.
		/// </summary>
		private static void ProjectClosed()
		{
			lock (ActiveDialogs)
			{
				foreach (var d in ActiveDialogs)
				{
					if (!d.Closing && !d.Destroyed)
					{
						d.Close(eWindowCloseReason.Cancel);
					}
				}
			}
		}
		
		/// <summary>
		/// A null list is ignored. A single file is routed by extension, and several files go to
		/// HandleDroppedFiles only after the project has finished loading. Dialog answers arrive
		/// later through callbacks, so the captured file list and target container are used at that
		/// later time.
		/// </summary>
		public static void HandleDroppedProjectFiles(IReadOnlyList<string> _files, [AllowNull] IResourceContainer _targetContainer)
		{
			if (_files == null)
			{
				return; //Nothing dragged
			}

			if (_files.Count == 1)
			{
				bool _fromIDE = ProjectInfo.Current != null;
				string file = _files[0];
				string ext = RalvoVel.GetExtension(file).ToLower();
				// GetExtension gives ".gmx" for "Game.project.gmx", so the longer suffix is
				// restored here to reach the archive case.
				if (ext == ".gmx" && file.EndsWith(".project.gmx", StringComparison.OrdinalIgnoreCase))
				{
					ext = ".project.gmx";
				}	

				switch (ext)
				{
					// A local package is imported at once when no project is open; with a project
					// open the user confirms first.
					case ".gmez":
						if (ProjectInfo.Current == null)
						{
							Plugins.Command.execute("import_local_package_file", file);
							return;
						}
						else
						{
							string message = "LocalPackage_DragDrop_Message";
							string title = "LocalPackage_DragDrop_Title";
							if (_fromIDE)
							{
								message += "_IDE";
							}
							ConfirmDialog.ShowDialog(
								"YesNoDialog",
								_result =>
								{
									switch (_result)
									{
										case ConfirmDialog.eResult.Yes:
											Plugins.Command.execute("import_local_package_file", file);
											break;
										case ConfirmDialog.eResult.No:
											if (!_fromIDE)
											{
												AddAsIncludedFiles(_files, null);
											}
											break;
										default:
											//no-op
											break;
									}
								},
								message,
								title);
						}
						break;

					// With no project open, the start page is closed and the project is opened
					// directly; otherwise the current project must be closed first.
					case ".yyp":
						if (ProjectInfo.Current == null)
						{
							Plugins.Command.execute("close_start_page");
							IDE.OpenProject(file);
						}
						else
						{
							string message = _fromIDE ? "YYP_DragDrop_Message_IDE" : "YYP_DragDrop_Message";
							ConfirmDialog.ShowDialog(
								"YesNoDialog",
								_result =>
								{
									switch (_result)
									{
										case ConfirmDialog.eResult.Yes:
											// The dialog answer comes later, so existence is
											// checked again at that point before closing the
											// current project.
											if (!FileIO.CheckFileExists(file))
											{
												MessageDialog.ShowWarning("FileError_NotFound", "ImportLoad_FileNotFound", new[] { file });
												break;
											}
											// OpenProject runs in the close callback, so the new
											// project opens only after the old one has closed.
											IDE.CloseProject(() => { IDE.OpenProject(file); });
											break;

										case ConfirmDialog.eResult.No:
											if (!_fromIDE)
											{
												HandleDroppedFiles(_files, _targetContainer);
											}
											break;

										default:
											//no-op
											break;
									}
								},
								message,
								"YYP_DragDrop_Title");
						}
						break;

					// Project archives and legacy .project.gmx files go through the import dialog,
					// with a confirmation when a project is already open.
					case ".yyz":
					case ".gmz":
					case ".project.gmx":
						if (ProjectInfo.Current == null)
						{
							Plugins.Command.execute("import_specific_project_dialog", file);
						}
						else
						{
							string message = _fromIDE ? "Archive_DragDrop_Message_IDE" : "Archive_DragDrop_Message";
							ConfirmDialog.ShowDialog(
								"YesNoDialog",
								_result =>
								{
									switch (_result)
									{
										case ConfirmDialog.eResult.Yes:
											Plugins.Command.execute("import_specific_project_dialog", file);
											break;

										case ConfirmDialog.eResult.No:
											if (!_fromIDE)
											{
												HandleDroppedFiles(_files, _targetContainer);
											}
											break;

										default:
											//no-op
											break;
									}
								},
								message,
								"Archive_DragDrop_Title");
						}
						break;
					
					case ".yymp":
					case ".yymps":
						HandleDroppedYYMPFile(ext, file, _files, _targetContainer);
						break;

					// A lone .yy file is imported into the target container only while a project
					// is open; otherwise the drop does nothing.
					case ".yy":
						if (ProjectInfo.Current != null)
						{
							ResourcesHelper.ImportFromYY(new List<string>{file}, _targetContainer);
						}
						break;

					// Any other single file is handled as an ordinary drop, but only once project
					// loading is complete.
					default:
						if (IDE.IsProjectLoadingComplete)
						{
							HandleDroppedFiles(_files, _targetContainer);
						}
						break;
				}
			}
			else if (IDE.IsProjectLoadingComplete)
			{
				HandleDroppedFiles(_files, _targetContainer);
			}
		}

		/// <summary>
		/// Three outcomes: if every expanded file maps to a resource type, resources are created;
		/// else if any .yy files are found they are imported; else the files are offered as
		/// included files.
		/// </summary>
		public static void HandleDroppedFiles(IReadOnlyList<string> _files, [AllowNull] IResourceContainer _targetContainer)
		{
			if (ContainsResourcesOnly(_files))
			{
				// The parent of the first dropped item is the root that GetFiles strips from
				// paths. Dropping folder C:\Art\Hero gives root C:\Art, so C:\Art\Hero\run.png
				// lands in a "Hero" subfolder; dropping C:\Art\a.png alone puts it directly in the
				// target.
				var rootFolder = _files.Count > 0 ? RalvoVel.GetDirectoryName(_files[0]) : string.Empty;
				var filesToDo = GetFiles(rootFolder, _files, _targetContainer);
				// GetFiles returns null when a path was too long (a warning is already queued) and
				// an empty list when nothing usable remained, such as an empty folder.
				if (filesToDo == null || !filesToDo.Any())
					return;

				if (ContainsSprites(filesToDo))
				{
					// Ask if the user wants to use vectorcache for the sprites....
					ShowDialog(
						"OKCancelDialog",
						result =>
						{
							if (result == ConfirmDialog.eResult.OK)
								ddp();
						},
						"SpriteEditor_ImportImages",
						"SpriteEditor_ImportImagesTitle",
						"cloud.Sprite Editor.Confirm Dialogs.Confirm Import Dialog"
					);

					// Runs only after the sprite import is confirmed, and asks a second question
					// only when the SVG rules in ContainsSvgs match.
					void ddp()
					{
						if (ContainsSvgs(filesToDo))
						{
							// Ask if the user wants to use vector sprites or vectorcache for the svgs...
							ShowDialog(
								"YesNoDialog",
								result =>
								{
									var importSvgsAsVectors = result == eResult.Yes;
									ddr(importSvgsAsVectors);
								},
								"SpriteEditor_ImportVectorSprite",
								"SpriteEditor_ImportVectorSpriteTitle",
								"cloud.Sprite Editor.Confirm Dialogs.LoadVectorSpriteAsVectors"
							);
						}
						else
						{
							ddr(importSvgsAsVectors: false);
						}
					}

					// All files share one SourceControlAction, and End is called only after every
					// file has queued its copies, so the per-file completion handlers fire
					// together.
					void ddr(bool importSvgsAsVectors)
					{
						var copyAction = new SourceControlAction(nameof(HandleDroppedFiles));
						foreach (var file in filesToDo)
						{
							AddDroppedFile(file, rootFolder, copyAction, importSvgsAsVectors);
						}
						copyAction.End(false);
					}
				}
				else
				{
					// With no sprites nothing needs confirming, so files are created at once with
					// SVG-as-vector import off.
					var importSvgsAsVectors = false;
					var copyAction = new SourceControlAction(nameof(HandleDroppedFiles));
					foreach (var file in filesToDo)
					{
						AddDroppedFile(file, rootFolder, copyAction, importSvgsAsVectors);
					}
					copyAction.End(false);
				}
			}
			else if (ContainsYYResources(_files, out var yyFiles))
			{
				if (yyFiles.Any())
				{
					// .yy files are imported without the drop target, unlike the single-file .yy
					// case.
					ResourcesHelper.ImportFromYY(yyFiles);
				}
			}
			else
			{
				// After the copy into datafiles, the included files editor is opened on the next
				// layout pass; it is not opened if the user declines.
				AddAsIncludedFiles(_files, () => {
					WindowManager.OnPostLayout.DoOnce(() => {
						Plugins.Command.execute("open_included_files_editor");
					});
				});
			}
		}

		private static bool ContainsSprites(List<DropFileToDoItem> filesToDo)
		{
			return filesToDo.Any(f => f.resourceType == typeof(GMSprite));
		}
		
		/// <summary>
		/// An SVG counts only when it would become a sprite, its extension is exactly lowercase
		/// ".svg", and the "svg" feature is enabled.
		/// </summary>
		private static bool ContainsSvgs(List<DropFileToDoItem> filesToDo)
		{
			return filesToDo.Any(f =>
			{
				var ext = RalvoVel.GetExtension(f.filepath);
				return f.resourceType == typeof(GMSprite) && ext == ".svg" && IDE.IsFeatureEnabled("svg", false);
			});
		}

		/// <summary>
		/// Expands folders into files, groups them by folder relative to rootFolder, creates or
		/// reuses the matching project folder for each group, then checks path lengths and resource
		/// types.
		/// </summary>
		private static List<DropFileToDoItem> GetFiles(string rootFolder, IReadOnlyList<string> _files, [AllowNull] IResourceContainer _targetContainer)
		{
			List<string> localFiles = new List<string>();
			foreach (string fileToDo in _files)
			{
				// A result of 0 is treated as an existing file; any other path is expanded as a
				// folder, which yields nothing if it is not a directory either.
				if (0 == FileSystem.FileExists(fileToDo, null, null).wait())
				{
					localFiles.Add(fileToDo);
					continue;
				}
				localFiles.AddRange(GetFilesFromFolder(fileToDo));
			}

			//We need to re-organise the drag-n-drop to suit file structure
			//and only create containers as-required
			Dictionary<string, List<string>> foldersToPaths = new Dictionary<string, List<string>>();
			foreach (var file in localFiles)
			{
				string directory = RalvoVel.GetDirectoryName(file);
				// If you drag a folder then the actual folder isn't included in the paths of the resources, like it would be when you import a .gmx.
				// But if you drag multiple separate resources then the path is included. Removing the root folder makes the paths match for both.
				if (directory != string.Empty)
				{
					directory = directory.Replace(rootFolder, "");
					directory = directory.TrimStart('/', '\\');
				}

				// Files are grouped by relative directory so each project folder chain is resolved
				// once per group.
				if (!foldersToPaths.TryGetValue(directory, out var files))
				{
					files = new List<string>();
				}
				files.Add(file);
				foldersToPaths[directory] = files;
			}

			var returnThis = new List<DropFileToDoItem>();
			foreach (var kvp in foldersToPaths)
			{
				string path = kvp.Key;
				
				// The drop target is used first, then the default asset container, then the
				// project root.
				var resourcesFolder = _targetContainer ?? ResourcesHelper.DefaultAssetContainer() ?? ProjectInfo.Current;
				var gmFolder = AddChildFolder(resourcesFolder, path);
				foreach (var file in kvp.Value)
				{
					// Check that filepath doesn't make for too long a resource path
					bool TooLongPath = false;
					// Two lengths are checked against 240: the source path, and the path a sound
					// of this name would take under the project's Sounds/<name>/<name>. The second
					// check applies to every file, whatever its type.
					if (file.Length > 240)
					{
						TooLongPath = true;
					}
					try
					{
						var soundpath = RalvoVel.Combine(MacroExpansion.Expand("${project_dir}"), "Sounds", RalvoVel.GetFileNameWithoutExtension(file), RalvoVel.GetFileNameWithoutExtension(file));
						if (soundpath.Length > 240)
						{
							TooLongPath = true;
						}
					}
					catch (Exception e)
					{
						Log.WriteLine(eLog.Critical, $"HandleDroppedFiles: {e.Message}");
						// A failure while building the sound path is logged and treated as too
						// long.
						TooLongPath = true;
					}
					if (TooLongPath)
					{
						WindowManager.OnPostLayout.DoOnce(() =>
						{
							GUI.Gadgets.MessageDialog.ShowWarning("INVALID_FILEPATH_TITLE", "INVALID_FILEPATH_PATHTOOLONG", new[] { file });
						});
						// Returning null drops every item gathered so far, so one over-long path
						// cancels the whole drop after the warning appears.
						return null;
					}

					Type resType = GetTypeFromFileName(file);
					// Files with no type and .gmez files are skipped here, although
					// ContainsResourcesOnly accepts .gmez.
					if (resType == null || resType == typeof(GMExtension))
					{
						continue;
					}

					returnThis.Add(new DropFileToDoItem(file, gmFolder, resType));
				}
			}

			return returnThis;
		}

		/// <summary>
		/// Nothing happens unless the user answers Yes. Files are copied into the "datafiles"
		/// folder next to the project's .yyp, and folders are copied whole under their own last
		/// name. _onComplete runs only after the copies are ended. A project must be open when the
		/// answer arrives.
		/// </summary>
		public static void AddAsIncludedFiles(IReadOnlyList<string> _files, System.Action _onComplete)
		{
			ConfirmDialog.ShowDialog("YesNoDialog",
				_result =>
				{
					if (_result != eResult.Yes)
					{
						return;
					}
					string includeDir = RalvoVel.Combine(RalvoVel.GetDirectoryName(ProjectInfo.Current.pathToYYP),
						"datafiles");
					SourceControlAction _copyAction = new SourceControlAction("AddAsIncludedFiles");
					foreach (string _filename in _files)
					{
						if (0 == FileSystem.FileExists(_filename, null, null).wait())
						{
							_copyAction.CopyFile(_filename, RalvoVel.Combine(includeDir, RalvoVel.GetFileName(_filename)));
						}
						else
						{
							_copyAction.CopyDirectory(_filename, RalvoVel.Combine(includeDir, RalvoVel.GetLastDirectoryName(_filename)));
						}
					}
					_copyAction.End(true);
					_onComplete?.Invoke();
				},
				"ImportAsIncludedFiles", "ImportAsIncludedFilesTitle");
		}

		/// <summary>
		/// Derives a valid, unique resource name from the file, creates the resource in its folder,
		/// selects it, then hands it to the per-type import that fills it from the file.
		/// </summary>
		private static void AddDroppedFile(DropFileToDoItem fileToDo, string _rootpath, SourceControlAction _copyAction, bool importSvgsAsVectors)
		{
			var res = fileToDo.resourceType;
			var filepath = fileToDo.filepath;
			var folder = fileToDo.gmFolder;
			// The ".dnd" extension is removed from the path, keeping its directory, so the resource
			// name below comes from the part before ".dnd".
			if (filepath.EndsWith(".dnd"))
			{
				filepath = RalvoVel.Combine(RalvoVel.GetDirectoryName(filepath), RalvoVel.GetFileNameWithoutExtension(filepath));
			}

			bool bOpenResource = PreferencesManager.Get<bool>("cloud.General Settings.AlwaysOpenDroppedResources");
			string resourceName = RalvoVel.GetFileNameWithoutExtension(filepath); // resource name needs to match file name

			// Remove reserved elements from resource names
			resourceName = CoreValidation.MakeValidVariableName(resourceName);

			// Using VectorCache will import a single sprite with the '_strip' set so strip that off
			if (res.Name == "GMSprite" && resourceName.LastIndexOf("_strip") >= 0 && Regex.Match(resourceName, "_strip[0-9]+$").Success)
			{
				resourceName = resourceName.Substring(0, resourceName.LastIndexOf("_strip"));
			}
			
			// A name clash within the same resource type is resolved by MakeUniqueResourceName
			// instead of reusing the existing resource.
			ResourceBase existingRes = ProjectInfo.Current.FindResourceByName(resourceName, res);
			if (existingRes != null)
				resourceName = ProjectInfo.Current.MakeUniqueResourceName(resourceName, res);

			var newResource = ResourcesHelper.CreateNewResource(res, resourceName, folder, false);
			if (newResource != null)
			{
				// Select the 'output' 
				Plugins.Command.execute("select_resource_node", newResource, false);
				// The switch uses the type name, and each case checks the created object's class
				// again before importing into it.
				switch (res.Name)
				{
					case "GMSprite":
						if (newResource is GMSprite tsprite)
						{
							AddDroppedGMSprite(tsprite, filepath, bOpenResource, importSvgsAsVectors);
						}
						break;

					case "GMSound":
						if (newResource is GMSound tsound)
						{
							AddDroppedGMSound(tsound, filepath, bOpenResource, _copyAction);
						}
						break;

					case "GMScript":
						{
							var tscript = newResource as GMScript;
							if (tscript != null)
							{
								AddDroppedGMScript(tscript, filepath, bOpenResource, _copyAction);
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// If the image import fails, the empty sprite is removed from the project. The editor
		/// opens only when the import succeeded and the preference is on.
		/// </summary>
		private static void AddDroppedGMSprite(GMSprite newSpriteResource, string _filename, bool bOpenResource, bool importSvgsAsVectors)
		{
			var didimport = newSpriteResource.adapter<GMSpriteAdapter>().ImportImageFiles(new List<string> { _filename }, null, importSvgsAsVectors);

			if (!didimport)
			{
				newSpriteResource.RemoveResourceFromProject();
			}
			if (didimport && bOpenResource)
			{
				ResourcesHelper.OpenResourceEditor(newSpriteResource);
			}
		}
		
		private static void AddDroppedGMSound(GMSound newSoundResource, string _filename, bool bOpenResource, SourceControlAction _copyAction)
		{
			// The project watcher ignores this resource from here until the shared copy action
			// completes or fails; both handlers undo it.
			ProjectInfo.Current?.Watcher.IgnoreResource(newSoundResource);
			newSoundResource.soundFile = Path.GetFileName(_filename);

			string resourcePath = newSoundResource.GetFullSoundPath();
			_copyAction.CopyFile(_filename, resourcePath);
			// These handlers are attached to the action shared by the whole drop, so they run when
			// HandleDroppedFiles ends it after all files are queued.
			_copyAction.OnCompleted.DoOnce((description, userdata) =>
			{
				// The sound path is set from the source extension only after the copy succeeds; on
				// error it is left unset, but the editor is still opened if requested.
				newSoundResource.SetSoundPath(Path.GetExtension(_filename));
				if(bOpenResource)
				{
					ResourcesHelper.OpenResourceEditor(newSoundResource);
				}
				ProjectInfo.Current?.Watcher.UnignoreResource(newSoundResource);
			});
			_copyAction.OnError.DoOnce((description, userdata) =>
			{
				Log.WriteLine(eLog.Critical, "Failed to copy audio file {0} to {1} ", _filename, resourcePath);
				if (bOpenResource)
				{
					ResourcesHelper.OpenResourceEditor(newSoundResource);
				}
				ProjectInfo.Current?.Watcher.UnignoreResource(newSoundResource);
			});
		}

		/// <summary>
		/// Copies the script file and any DnD files found alongside it to the resource's script
		/// location. isDnD is set true when at least one such file exists.
		/// </summary>
		private static void AddDroppedGMScript(GMScript newScriptResource, string _filename, bool bOpenResource, SourceControlAction _copyAction)
		{
			ProjectInfo.Current?.Watcher.IgnoreResource(newScriptResource);
			string scriptPath = newScriptResource.GetFullScriptPath();
			_copyAction.CopyFile(_filename, scriptPath);
			IDictionary<string, string> _associatedFiles = DnDManager.GetAssociatedFiles(_filename, scriptPath);
			newScriptResource.isDnD = _associatedFiles.Any();
			foreach (KeyValuePair<string, string> associated in _associatedFiles)
			{
				_copyAction.CopyFile(associated.Key, associated.Value);
			}
			_copyAction.OnCompleted.DoOnce((description, userdata) =>
			{
				if(bOpenResource)
				{
					ResourcesHelper.OpenResourceEditor(newScriptResource);
				}
				ProjectInfo.Current?.Watcher.UnignoreResource(newScriptResource);
			});
			_copyAction.OnError.DoOnce((description, userdata) =>
			{
				if(bOpenResource)
				{
					ResourcesHelper.OpenResourceEditor(newScriptResource);
				}
				ProjectInfo.Current?.Watcher.UnignoreResource(newScriptResource);
			});
		}

		/// <summary>
		/// Walks the path one segment at a time, reusing a child folder with the same name or
		/// creating it. For example, "Hero/Anim" under the project creates or reuses Hero, then
		/// Anim inside it, and returns Anim.
		/// </summary>
		private static GMFolder AddChildFolder(IResourceContainer _targetFolder, string _resourcePath)
		{
			if (string.IsNullOrWhiteSpace(_resourcePath))
			{
				// An empty path returns the target itself, which is null when the target is not a
				// GMFolder, such as the project root.
				return _targetFolder as GMFolder;
			}

			if (_targetFolder == null)
			{
				_targetFolder = ProjectInfo.Current;
			}

			if (_targetFolder == null)
			{
				return null;
			}

			string[] folders = _resourcePath.Replace('\\', '/').Split('/');
			for (int i = 0; i < folders.Length; i++) 
			{
				string part = folders[i];
				if (null == _targetFolder.GetResources(ContainerSorting.FoldersOnly, false).FirstOrDefault(_f => _f.name == part) as GMFolder)
				{
					// If creation does not yield a GMFolder, the current level is kept and later
					// segments are placed there.
					if (ResourcesHelper.CreateNewResource(typeof(GMFolder), part, _targetFolder, true) is GMFolder newFolder)
					{
						_targetFolder = newFolder;
					}
				}
				else
				{
					_targetFolder = _targetFolder.GetResources(ContainerSorting.FoldersOnly, false).FirstOrDefault(_f => _f.name == part) as GMFolder;
				}

			}

			return _targetFolder as GMFolder;
		}

		/// <summary>
		/// An archive containing prefab.json is treated as a prefab, with its own wording and no
		/// "_IDE" variant. Yes imports it as a package, No falls back to a normal drop only without
		/// an open project and only for non-prefabs, and Cancel does nothing.
		/// </summary>
		private static void HandleDroppedYYMPFile(string _ext, string file, IReadOnlyList<string> _files, [AllowNull] IResourceContainer _targetContainer)
		{
			bool _fromIDE = ProjectInfo.Current != null;
			bool isPrefab = false;
			string message = "Package_DragDrop_Message";
			string title = "Package_DragDrop_Title";
			if (ZipUtil.IsZipFile(file) && ZipUtil.GetZipArchiveFilelist(file).Contains("prefab.json"))
			{
				message = "Prefab_DragDrop_Message";
				title = "Prefab_DragDrop_Title";
				isPrefab = true;
			}
			if (_fromIDE && !isPrefab)
			{
				message += "_IDE";
			}
			var dialog = ConfirmDialog.ShowDialog(
				"YesNoCancelDialog", 
				_result =>
				{
					switch (_result)
					{
						case ConfirmDialog.eResult.Yes:
							Plugins.Command.execute("import_local_package_file", file);
							break;

						case ConfirmDialog.eResult.No:
							if (!_fromIDE && !isPrefab)
							{
								HandleDroppedFiles(_files, _targetContainer);
							}
							break;
					}
				},
				message,
				title);
			// package auto import when no project is open
			if (ProjectInfo.Current == null && !isPrefab)
				dialog.Button_Yes?.ClickButton();
		}

		/// <summary>
		/// Expands folders like GetFiles and collects files whose extension is exactly ".yy",
		/// comparing case-sensitively. Returns true when at least one was found.
		/// </summary>
		public static bool ContainsYYResources(IReadOnlyList<string> _files, out List<string> _yyfiles)
		{
			List<string> localFiles = new List<string>();
			foreach (string fileToDo in _files)
			{
				if (0 == FileSystem.FileExists(fileToDo, null, null).wait())
				{
					localFiles.Add(fileToDo);
					continue;
				}
				localFiles.AddRange(GetFilesFromFolder(fileToDo));
			}
			var returnThis = new List<string>();
			foreach (string file in localFiles)
			{
				if (".yy" == RalvoVel.GetExtension(file))
				{
					returnThis.Add(file);
				}
			}
			_yyfiles = returnThis;
			return _yyfiles.Any();
		}

		/// <summary>
		/// Returns false at the first expanded file with no resource type. A list that expands to
		/// no files, such as one empty folder, returns true.
		/// </summary>
		public static bool ContainsResourcesOnly(IReadOnlyList<string> _files)
		{
			List<string> localFiles = new List<string>();
			foreach (string fileToDo in _files)
			{
				if (0 == FileSystem.FileExists(fileToDo, null, null).wait())
				{
					localFiles.Add(fileToDo);
					continue;
				}
				localFiles.AddRange(GetFilesFromFolder(fileToDo));
			}
			foreach (var file in localFiles)
			{
				if (null == GetTypeFromFileName(file))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns every file under the folder, recursing through any directory entries. Each
		/// asynchronous call is waited on, so the list is complete on return. A path that is not a
		/// directory gives an empty list.
		/// </summary>
		public static List<string> GetFilesFromFolder(string _folder)
		{
			List<string> files = new List<string>();
			if (0 == FileSystem.DirectoryExists(_folder, null, null).wait())
			{
				FileSystem.GetFiles(_folder, SearchOption.AllDirectories, (_result, _data) =>
				{
					string[] subFolderPaths = _result as string[];
					for (int i = 0; i < subFolderPaths.Length; i++)
					{
						var subFile = subFolderPaths[i];
						FileSystem.GetFileAttributes(subFile, (_res, _ud) =>
						{
							FileAttributes attributes = (FileAttributes)_res;
							if (FileAttributes.Directory == (attributes & FileAttributes.Directory))
							{
								files.AddRange(GetFilesFromFolder(subFile));
							}
							else
							{
								files.Add(subFile);
							}
						},
						null, 0).wait();
					}
				},
				null).wait();
			}
			return files;
		}

		/// <summary>
		/// The extension is lowercased before matching. A .json counts as a sprite only when a
		/// same-named .atlas sits beside it, for example hero.json with hero.atlas. The script
		/// extension is .js or .gml depending on the open project's isEcma, so reaching that test
		/// needs a project. .gmez maps to GMExtension, and anything else gives null.
		/// </summary>
		public static Type GetTypeFromFileName(string _fileName)
		{
			string extension = RalvoVel.GetExtension(_fileName).ToLower();

			if (TelvoTia.IsSupportedExtension(extension) || extension == ".swf")
			{
				return typeof(GMSprite);
			}
			else if (extension == ".json" && FileSystem.FileExists(Path.Combine(Path.GetDirectoryName(_fileName) ?? "", Path.GetFileNameWithoutExtension(_fileName) + ".atlas"), null, null).wait() == 0)
			{
				return typeof(GMSprite);
			}
			else if (extension == ".mp3" || extension == ".ogg" || extension == ".wav" || extension == ".wma")
			{
				return typeof(GMSound);
			}
			else if (extension == (ProjectInfo.Current.isEcma ? ".js" : ".gml") || extension == ".dnd")
			{
				return typeof(GMScript);
			}
			else if (extension == ".gmez")
			{
				return typeof(GMExtension);
			}

			return null;
		}

		/// <summary>
		/// Tracks a dialog so that ProjectClosed can cancel it; the entry removes itself once the
		/// dialog is destroyed.
		/// </summary>
		private static void AddMessageDialog(GUI.Gadgets.MessageDialog _dialog)
		{
			lock (ActiveDialogs)
			{
				ActiveDialogs.Add(_dialog);
			}
			_dialog.OnDestroyed.DoOnce(_g =>
			{
				lock (ActiveDialogs)
				{
					ActiveDialogs.Remove(_dialog);
				}
			});
		}
	}
}
