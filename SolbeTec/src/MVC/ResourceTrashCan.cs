using System;
using System.Collections.Generic;
using SolbeTec.FileAPI;
using SolbeTec.DnD;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Resources;

namespace SolbeTec.MVC
{
	/// <summary>
	/// Keeps the file contents of deleted resources in memory so a later restore can write them
	/// back; all tracking is cleared when the project closes.
	/// </summary>
	public static class ResourceTrashCan
	{
		/// <summary>
		/// Maps each model to its file path and contents; a string value is text and a byte[] value
		/// is binary.
		/// </summary>
		private static Dictionary<ModelBase, Dictionary<string, object>> ms_trackedresources;
		private static bool ms_saverequested;

		static ResourceTrashCan()
		{
			ms_trackedresources = new Dictionary<ModelBase, Dictionary<string, object>>();
			ms_saverequested = false;
			IDE.OnProjectClosed += ProjectClosed;
		}

		public static void ResourceDeleted(ModelBase _model, List<string> _files)
		{
			Dictionary<string, object> deletedfiles = new Dictionary<string, object>();

			//	Gather up the files to store away
			foreach (string file in _files)
			{
				// When a file is open as a document, its in-memory content is stored, so edits
				// that were never saved are kept as well.
				DocumentRef document = DocumentRef.Get(file);
				if ((document != null) && (document.DocumentContent != null))
				{
					deletedfiles[file] = document.DocumentContent;

					//	Check for Associated Files
					foreach (KeyValuePair<string, object> association in DnDManager.GetSaveRequests(file))
					{
						// The same path can appear twice, for example when two files list the
						// same associated file, so the entry is overwritten rather than added.
						deletedfiles[association.Key] = association.Value;
					}
				}
				else
				{
					// Files that are not open are read from disk; wait() blocks until the read
					// finishes, so the dictionary is complete before it is used.
					FileSystem.ReadBinary(file, (_result, _userData) => deletedfiles.Add(file, (byte[])_result), null).wait();

					//	Check for Associated Files
					var associations = DnDManager.GetAssociatedFiles(file, null);
					foreach (string extrafile in associations.Keys)
					{
						FileSystem.ReadBinary(extrafile, (_result, _userData) => deletedfiles[extrafile] = (byte[])_result, null).wait();
					}
				}
			}

			//	Store the files away ready for restore
			ms_trackedresources[_model] = deletedfiles;

			//	Track restore and destroy of the resource
			_model.OnRestore += ResourceRestored;
			_model.OnDestroy += ResourceDestroyed;

			//	Remove the files from source control
			SourceControlAction scDeleted = new SourceControlAction("ResourceTrashCan:ResourceDeleted", null);
			foreach (KeyValuePair<string, object> file in deletedfiles)
			{
				scDeleted.DeleteFile(file.Key);
			}
			scDeleted.End(true);

			// The save is deferred to the next process tick and repeated requests are merged into
			// one.
			RequestSaveProject();
		}

		private static void ResourceRestored(object _sender, object _data)
		{
			ModelBase model = _sender as ModelBase;
			if (model != null)
			{
				// The handler removes itself, so the model has to be deleted again before it is
				// tracked once more.
				model.OnRestore.RemoveThis();
				Dictionary<string, object> restoredfiles;
				if (ms_trackedresources.TryGetValue(model, out restoredfiles))
				{
					SourceControlAction scRestored = new SourceControlAction("ResourceTrashCan:ResourceRestored", null);
					foreach (KeyValuePair<string, object> file in restoredfiles)
					{
						// Values of any type other than string or byte[] are skipped.
						if (file.Value is string)
						{
							scRestored.SaveTextFile(file.Key, (string)file.Value);
						}
						else if (file.Value is byte[])
						{
							scRestored.SaveBinaryFile(file.Key, (byte[])file.Value);
						}
					}
					scRestored.End(true);

					ms_trackedresources.Remove(model);

					RequestSaveProject();
				}
			}
		}

		private static void ResourceDestroyed(object _sender)
		{
			ModelBase model = _sender as ModelBase;
			if (model != null)
			{
				model.OnDestroy.RemoveThis();
				ms_trackedresources.Remove(model);
			}
		}

		private static void ProjectClosed()
		{
			ms_trackedresources = new Dictionary<ModelBase, Dictionary<string, object>>();
			if (ms_saverequested)
			{
				// Unhooks a pending save so it never runs against a project that has been closed.
				WindowManager.OnProcess -= SaveProject;
				ms_saverequested = false;
			}
		}

		private static void RequestSaveProject()
		{
			if (!ms_saverequested)
			{
				WindowManager.OnProcess += SaveProject;
				ms_saverequested = true;
			}
		}

		private static void SaveProject(TimeSpan _delta)
		{
			// The flag is cleared before saving so that any change made afterwards can request
			// another save.
			ms_saverequested = false;
			WindowManager.OnProcess.RemoveThis();

			//	Save the current project to ensure we do not lose this information in a crash.
			IDE.SaveProjectIncremental();
		}
	}
}
