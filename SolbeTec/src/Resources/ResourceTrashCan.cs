/*
 * Keeps the contents of a deleted resource's files in memory so that restoring the resource can
 * write them back. ResourceDeleted takes a snapshot of each file and its associated files, tracks
 * it per model, subscribes the restore and destroy handlers, and deletes every captured path in
 * one source-control action. ResourceRestored writes the snapshot back and drops it. Destroy,
 * refresh and project close drop snapshots without writing anything.
 */
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets.Documents;

namespace SolbeTec.Resources;

/// <summary>
/// Handles saving deleted resources as a temporary undo resource
/// </summary>
public static class ResourceTrashCan
{
	/// <summary>
	/// Per model: file path mapped to captured content, either a string or a byte[].
	/// </summary>
	private static Dictionary<ResourceBase, Dictionary<string, object>> ms_trackedresources;
	private static bool ms_saverequested;

	static ResourceTrashCan()
	{
		ms_trackedresources = new Dictionary<ResourceBase, Dictionary<string, object>>();
		ms_saverequested = false;

		IDE.OnProjectClosed.DoEveryTime(ProjectClosed);
	}

	public static void ResourceDeleted(ResourceBase _model, List<string> _files)
	{
		Dictionary<string, object> deletedfiles = new Dictionary<string, object>();
		foreach (var file in _files)
		{
			DocumentRef? docref = DocumentRef.Get(file);
			// Content held by an open document is used instead of reading the file from disk.
			if (docref != null && (docref.DocumentContent != null))
			{
				deletedfiles[file] = docref.DocumentContent;

				// Two files can list the same associated file, so the entry is overwritten.
				foreach (var kp in DnDManager.GetSaveRequests(file))
				{
					deletedfiles[kp.Key] = kp.Value;
				}
			}
			else
			{
				// load the file
				FileSystem.ReadBinary(file, (_result, _userData) => deletedfiles.Add(file, (byte[])_result)).wait();

				var extraFiles = DnDManager.GetAssociatedFiles(file, null);
				foreach (var extrafile in extraFiles.Keys)
				{
					FileSystem.ReadBinary(extrafile, (_result, _userData) => deletedfiles[extrafile] = (byte[])_result).wait();
				}
			}
		}
		// Replaces any earlier snapshot for the same model.
		ms_trackedresources[_model] = deletedfiles;
		_model.OnRestored += ResourceRestored;
		_model.OnDestroyed += ResourceDestroyed;

		var saveaction = new SourceControlAction("ResourceTrashCan:ResourceDeleted");
		foreach (var kp in deletedfiles)
		{
			saveaction.DeleteFile(kp.Key);
		}
		saveaction.End(true);
	}

	public static void ResourceRestored(object _sender, object _data)
	{
		ResourceBase? model = _sender as ResourceBase;
		if (model != null)
		{
			// Unsubscribes, so one deletion leads to at most one restore.
			model.OnRestored -= ResourceRestored;

			Dictionary<string, object> savedfiles;
			if (ms_trackedresources.TryGetValue(model, out savedfiles))
			{
				var saveaction = new SourceControlAction("ResourceTrashCan:ResourceRestored");
				foreach (var kp in savedfiles)
				{
					// Entries that are neither string nor byte[] are not written back.
					if (kp.Value is string)
						saveaction.SaveTextFile(kp.Key, (string)kp.Value);
					else if (kp.Value is byte[])
						saveaction.SaveBinaryFile(kp.Key, (byte[])kp.Value);
				}
				saveaction.End(true);

				ms_trackedresources.Remove(model);
			}
		}
	}

	public static void ResourceDestroyed(object _sender)
	{
		ResourceBase? model = _sender as ResourceBase;
		if (model != null)
		{
			model.OnDestroyed -= ResourceDestroyed;
			ms_trackedresources.Remove(model);
		}
	}

	public static void ResourceRefreshed(object _sender)
	{
		ResourceBase? model = _sender as ResourceBase;
		if (model != null)
		{
			// Drops snapshots for the model itself and for resources whose Owner is the model.
			foreach (var trackedresource in ms_trackedresources.Keys.Where(x => (x == model) || (x.Owner == model)))
			{
				ms_trackedresources.Remove(trackedresource);
			}
		}
	}

	private static void ProjectClosed()
	{
		// Discards all snapshots; files deleted in the closed project can no longer be restored.
		ms_trackedresources = new Dictionary<ResourceBase, Dictionary<string, object>>();
	}
}
