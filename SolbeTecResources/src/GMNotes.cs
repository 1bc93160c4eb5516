/*
 * Stores a note's text in a .txt file beside its .yy, both under notes/<name>/. NotesPath builds
 * the absolute path for the inspector's document preview. Rename and PostDuplicate move the .txt
 * to follow the resource's name. Upgrade moves files saved before version 1.1, which sat directly
 * in notes/, into per-note folders and registers an id redirect for them. New notes start at
 * version 1.1.
 */
using SolbeTec.Inspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	[DataContract]
	[InspectableLayout(FillLayout = true)]
	public class GMNotes : ResourceBase
	{
		/// <summary>
		/// Gets the directory for this GMNote.
		/// </summary>
		/// <param name="_name">Allow the controlled to check a custom name.</param>
		public override string GetDirectory(string _name = null) => FileIO.PathCombine("notes", _name ?? name ?? string.Empty);

		/// <summary>
		/// Returns a bare file name, for example "readme.txt" for a note named readme.
		/// </summary>
		public string GetNotesPath(string _name = null) { return (_name ?? name ) + ".txt"; }

		[Inspectable("Inspector_Notes", null, 27,
			CustomLayout = "Inspector_DocPreview",
			AllowCoalesce = false)]
		public string NotesPath
		{
			get
			{
				// The absolute path is the folder that holds the project file, joined with
				// notes/<name>/<name>.txt.
				string path = FileIO.FolderName(ProjectInfo.GetProjectPath(project));
				return FileIO.PathCombine(path, GetDirectory(), GetNotesPath());
			}
		}

		/// <summary>
		/// The note opens as rendered markdown when its project loads (a note named readme always does).
		/// </summary>
		[DataMember]
		[Inspectable("Inspector_Notes_OpenOnLoad", null, 26)]
		public bool shouldOpenOnLoad
		{
			get { return GetValue(mShouldOpenOnLoad); }
			set { SetValueAndThrowChangeIn(value, ref mShouldOpenOnLoad, this, "shouldOpenOnLoad", true); }
		}
		private bool mShouldOpenOnLoad;

		/// <summary>
		/// Set once the note has been opened on a project load, so later loads leave it shut.
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		public bool openedOnFirstLoad
		{
			get { return GetValue(mOpenedOnFirstLoad); }
			set { SetValueAndThrowChangeIn(value, ref mOpenedOnFirstLoad, this, "openedOnFirstLoad", true); }
		}
		private bool mOpenedOnFirstLoad;

		/// <summary>
		/// The list holds the .yy path and the relative path of the .txt.
		/// </summary>
		public override List<string> GetAllFilePaths() { return new() { path, FileIO.PathCombine(GetDirectory(), GetNotesPath()) }; }

		protected override bool Rename(string _newName)
		{
			// A read-only project's active note reports success without moving any file.
			if (IsActive && project?.isReadOnly == true) { return true; }

			string oldname = name;
			if (base.Rename(_newName))
			{
				string oldNotesPath = GetNotesPath(oldname);
				string newNotesPath = GetNotesPath(_newName);

				if (!RenameResourceFile(_newName, oldNotesPath, newNotesPath)) { return false; }
				return true;
			}

			return false;
		}

		public override void PostDuplicate(ResourceBase _from)
		{
			string projectpath = FileIO.FolderName(ProjectInfo.GetProjectPath(project));
			// Both paths use this note's directory. Only the file name differs: it comes from the
			// source note's name for the old path and from this note's name for the new one. Any
			// file already at the new path is deleted, and then the old file is moved rather than
			// copied, so the old name's .txt is gone afterwards.
			string oldPath = FileIO.PathCombine(projectpath, GetDirectory(), GetNotesPath(_from.name));
			string newPath = FileIO.PathCombine(projectpath, GetDirectory(), GetNotesPath());
			FileIO.DeleteFile(newPath);

			if (FileIO.CheckFileExists(oldPath)) { FileIO.MoveFile(oldPath, newPath); }
		}

		public override bool ReferencedByName() { return false; }

		public override string Upgrade(string _object)
		{
			JObject jObject = JObject.Parse(_object);

			// Migration runs only for files whose loaded version is below 1.1.
			if (loadedVersion < "1.1")
			{
				// During an upgrade the project path comes from the project being loaded. The
				// note's name is read from the raw JSON, and it is null if the field is absent.
				string projectpath = FileIO.FolderName(ProjectInfo.GetProjectPath(ProjectInfo.Loading));
				
				string jsonName = jObject["name"]?.ToString();
				
				// Move old paths - XXX.yy
				string oldYYPath = FileIO.PathCombine(projectpath, @"notes", GetPath(jsonName));
				// For a note n1, the .yy goes from the flat notes folder into notes/n1. The target
				// folder is created first if it does not exist.
				string newYYPath = FileIO.PathCombine(projectpath, GetDirectory(jsonName), GetPath(jsonName));
				if (FileIO.CheckFileExists(oldYYPath))
				{
					if (!FileIO.CheckFolderExists(FileIO.PathCombine(projectpath, GetDirectory(jsonName)))) 
					{ 
						FileIO.CreateFolder(FileIO.PathCombine(projectpath, GetDirectory(jsonName))); 
					}

					// The old file is deleted only after a successful copy, so a failed copy
					// leaves it where it was.
					if (FileIO.CopyFile(oldYYPath, newYYPath)) { FileIO.DeleteFile(oldYYPath); }
				}

				// Move Note Files XXX.txt
				string oldNotesPath = FileIO.PathCombine(projectpath, @"notes", GetNotesPath(jsonName));
				string newNotesPath = FileIO.PathCombine(projectpath, GetDirectory(jsonName), GetNotesPath(jsonName));
				if (FileIO.CheckFileExists(oldNotesPath))
				{
					if (!FileIO.CheckFolderExists(FileIO.PathCombine(projectpath, GetDirectory(jsonName)))) 
					{ 
						FileIO.CreateFolder(FileIO.PathCombine(projectpath, GetDirectory(jsonName))); 
					}

					if (FileIO.CopyFile(oldNotesPath, newNotesPath)) { FileIO.DeleteFile(oldNotesPath); }
				}

				// Redirect to notes.yy - notes/XXX/XXX.yy
				string noteType = "notes/" + jsonName + ".yy";
				string redirect = "notes/" + jsonName + "/" + jsonName + ".yy";
				// Registers a redirect so that references to notes/n1.yy resolve to
				// notes/n1/n1.yy.
				ProjectInfo.AddIdReferenceRedirect(noteType, redirect);
			}

			// The version is raised to 1.1 and written into the JSON whether or not any migration
			// ran.
			version = new SerialiseVersion(1, 1);
            jObject["resourceVersion"] = resourceVersion.ToString();
			return JsonConvert.SerializeObject(jObject, JSONSerialiseInfo.DefaultSettings);
		}

		public GMNotes() { version = new SerialiseVersion(1, 1); }
    }
}
