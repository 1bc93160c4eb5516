/*
 * Gives every project resource its shared behaviour: identity and naming, its place in the parent
 * tree, its files on disk, per-config values, change notification, undo routing, load and save
 * hooks, and a lazily made editor adapter. Setting name runs Rename, which validates the new name
 * and moves the resource's directory and .yy before the field changes; parent changes keep each
 * parent's references list in step. Setters go through SetValueAndThrowChange or
 * SetConfigValueAndThrowChange, and Throw_Change then carries the change to local watchers, then
 * to the owner, to a parent in the same file, or to the project's watchers. After loading,
 * PostDeserialise must run to bind the project and make the resource active, since config
 * overrides and the parent-change dirty mark need an active resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Base of every resource of a project: its name, its place in the tree (parent and the
	/// resources that refer to it), its .yy file, change notification, undo and per-config values.
	/// </summary>
	[DataContract]
	public class ResourceBase : IChangeable, IJSONSerialise
	{
		/// <summary>
		/// The base Load and Save report 1.0 and then success straight away; they never call the
		/// failure callback.
		/// </summary>
		public delegate void OnLoadSaveSuccess(ResourceBase _resource);
		public delegate void OnLoadSaveUpdate(ResourceBase _resource, float _progress);
		public delegate void OnLoadSaveFailed(ResourceBase _resource);
		public delegate void OnProgressBarUpdate(float _progress);

		/// <summary>
		/// What a project save reports to: success, progress, and failure with its exception; and
		/// whether every resource is written (a full save) and what started it.
		/// </summary>
		public class SaveParameters
		{
			public OnLoadSaveSuccess OnSuccess { get; }
			public OnProgressBarUpdate OnUpdate { get; }
			public Action<ResourceBase, Exception> OnFailed { get; }
			public bool IsFullSave { get; }
			public string SaveFrom { get; }

			/// <summary>
			/// Only the three callbacks are required. Without the optional arguments, the save is
			/// not a full save and has no origin.
			/// </summary>
			public SaveParameters(OnLoadSaveSuccess _onSuccess, OnProgressBarUpdate _onUpdate, Action<ResourceBase, Exception> _onFailed, bool _isFullSave = false, string _saveFrom = null)
			{
				OnSuccess = _onSuccess;
				OnUpdate = _onUpdate;
				OnFailed = _onFailed;
				IsFullSave = _isFullSave;
				SaveFrom = _saveFrom;
			}
		}

		/// <summary>
		/// A reference that was patched in after loading: the resource and the property it went into.
		/// </summary>
		public class SIdRefProp
		{
			public ResourceBase resource;
			public string propertyName;
			public SIdRefProp(ResourceBase _resource, string _propertyName)
			{
				resource = _resource;
				propertyName = _propertyName;
			}
		}

		#region Fields
		/// <summary>
		/// This field is written directly, not through name, while loading, duplicating or in a
		/// subclass constructor. That skips Rename, the name lookup update and change events.
		/// </summary>
		protected string mName;
		private ResourceBase mParent;
		private GMProject mProject;
		/// <summary>
		/// Reported through resourceVersion and written with every resource;
		/// ResourceVersionsAsJsonFileImage collects it per type from a fresh instance.
		/// </summary>
		protected SerialiseVersion version = new SerialiseVersion(1, 0);
		/// <summary>
		/// Maps a property name to its callbacks. StartWatchingForChange and StopWatchingForChange
		/// fill it under a lock on the dictionary itself, and Throw_Change reports to it before
		/// anything else.
		/// </summary>
		private readonly Dictionary<string, List<ChangedEventCallback>> m_watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();
		private readonly object m_adapterLock = new object();
		/// <summary>
		/// Made at most once, by adapter&lt;T&gt;, under m_adapterLock.
		/// </summary>
		private object m_adapter;
		/// <summary>
		/// RemoveBadReferences prunes entries whose resource is missing or destroyed.
		/// </summary>
		public List<SIdRefProp> m_refPatchList = new List<SIdRefProp>();
		/// <summary>
		/// A non-empty list makes isInterestedInModifications and isInterestedInDeletions true.
		/// </summary>
		public List<string> modifiedFiles = new List<string>();
		/// <summary>
		/// The code file of a script, event, instance or room once its script language was
		/// switched (its extension then differs from the default one).
		/// </summary>
		public string scriptSource;
		#endregion

		#region Events
		public DeleteEventCallback OnDeleted;
		public DeleteEventCallback OnDestroyed;
		public RestoreEventCallback OnRestored;
		public Action<ResourceBase> OnRefreshed;
		public Action<ResourceBase> OnPendingRefresh;
		#endregion

		// The adapter is made with the resource (it may give a new resource its defaults, e.g. a
		// track's name), not on first use after the resource was named or loaded; the parts a new
		// resource starts with report to it as a loaded one's do.
		public ResourceBase() { SetIChangeableOwners(); adapter<object>(); }

		#region Serialised identity
		/// <summary>
		/// The type name is written as it stands, so renaming a subclass changes the resourceType
		/// its files carry.
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		public virtual string resourceType { get { return GetType().Name; } }

		[DataMember]
		[InspectableIgnore]
		public string resourceVersion { get { return version.ToString(); } }

		/// <summary>
		/// Not a DataMember, so it is never written back to the file.
		/// </summary>
		[InspectableIgnore]
		public SerialiseVersion loadedVersion { get; set; }

		[DataMember]
		[Inspectable("Inspector_Name", null, 0, Category = "Inspector_Category_Properties")]
		public virtual string name
		{
			get { return mName; }
			set
			{
				// Strings compare by ordinal, so setting the same text is a no-op with no rename,
				// event or dirty mark.
				if (mName == value) return;
				// While loading, the name is only read in.
				if (State == ResourceState.Deserialising || ProjectInfo.Loading != null && project == ProjectInfo.Loading)
				{
					// Reached while deserialising, or while this resource's own project is the one
					// loading (&& binds tighter than ||). The raw write skips validation, file
					// moves and events.
					mName = value;
					return;
				}
				string oldName = mName;
				// Rename must run while mName still holds the old name, because it finds the old
				// directory and .yy from it. When Rename refuses, the name stays unchanged.
				if (!Rename(value)) return;
				SetValueAndThrowChange(value, ref mName);
				// A first naming, where the old name is null, skips the lookup update and the
				// adapter's Renamed call, since both work from the old name.
				if (oldName != null)
				{
					project?.UpdateResourceNameLookup(this, oldName, value);
					adapter<ResourceAdapter>()?.Renamed(oldName);
				}
			}
		}

		/// <summary>
		/// The resource this one sits under: a folder or the project for assets, the owning asset for
		/// the parts held in its file. Saved as a link (name and path).
		/// </summary>
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		[InspectableIgnore]
		public ResourceBase parent
		{
			get { return mParent; }
			set
			{
				// The comparison is by reference, so setting the same parent neither touches the
				// references lists nor marks the resource dirty.
				if (ReferenceEquals(mParent, value)) return;
				ResourceBase old = mParent;
				mParent = value;
				UpdateParent(old);
			}
		}

		/// <summary>Only a resource with a file of its own writes its parent; the parts kept in another file do not.</summary>
		public virtual bool ShouldSerializeparent() => mParent == null || mParent is GMFolder || mParent is GMProject;

		[DataMember]
		[InspectableIgnore]
		public List<string> tags { get; set; }

		/// <summary>
		/// This uses the Json.NET ShouldSerialize convention: a null or empty tag list is left out
		/// of the file.
		/// </summary>
		public bool ShouldSerializetags() => tags != null && tags.Count != 0;

		/// <summary>
		/// Values a config overrides: config name to property name to the value in JSON.
		/// </summary>
		[DataMember]
		[InspectableIgnore]
		public Dictionary<string, Dictionary<string, string>> ConfigValues { get; set; }

		/// <summary>
		/// In the same way, no ConfigValues entry is written once every override is gone.
		/// </summary>
		public bool ShouldSerializeConfigValues() => HasConfigValues;
		public bool HasConfigValues => ConfigValues != null && ConfigValues.Count != 0;
		#endregion

		#region State
		[InspectableIgnore] public ResourceState State { get; set; } = ResourceState.Created;
		/// <summary>
		/// Undoing and Redoing count as active, so config-aware setters and renames behave as they
		/// do in normal editing while an undo or redo replays them.
		/// </summary>
		[InspectableIgnore] public bool IsActive => State == ResourceState.Active || State == ResourceState.Undoing || State == ResourceState.Redoing;
		[InspectableIgnore] public bool isDirty { get; set; }
		/// <summary>Whether the resource has changes not yet saved (the same flag as isDirty).</summary>
		[InspectableIgnore] public bool isModified => isDirty;
		[InspectableIgnore] public bool needsRefresh { get; set; }
		[InspectableIgnore] public bool hasDisappearedFromDisk { get; set; }
		[InspectableIgnore] public int sortOrder { get; set; }
		[InspectableIgnore] public bool EventsSuppressed { get; set; }
		[InspectableIgnore] public bool UndoSuppressed { get; set; }
		[InspectableIgnore] public IChangeable Owner { get; set; }

		/// <summary>The resources that sit under this one.</summary>
		[InspectableIgnore] public List<ResourceBase> references { get; } = new List<ResourceBase>();

		/// <summary>The config whose values are shown and edited; that of the project when not set.</summary>
		[InspectableIgnore]
		public string config
		{
			// mConfig wins. Otherwise a project falls back to the name of its root config, and any
			// other resource to its project's config, which resolves the same way. With no project
			// and nothing set the result is null, and GetConfigValue then returns the field
			// values.
			get { return mConfig ?? (this is GMProject gp ? gp.configs?.name : project?.config); }
			set { mConfig = value; }
		}
		private string mConfig;

		[InspectableIgnore]
		public GMProject project
		{
			get
			{
				// A project is its own project and never stores itself in mProject.
				if (this is GMProject p) return p;
				if (mProject != null) return mProject;
				// Otherwise the first ancestor that is a project, or that knows one, answers. A
				// part deep inside a file therefore finds its project through its asset, and a
				// resource outside any tree gets null.
				for (ResourceBase r = mParent; r != null; r = r.mParent)
				{
					if (r is GMProject rp) return rp;
					if (r.mProject != null) return r.mProject;
				}
				return null;
			}
			set { mProject = value; }
		}

		public void SetDirty()
		{
			isDirty = true;
		}

		/// <summary>
		/// Made on first use of id and kept, so every call returns the same instance.
		/// </summary>
		private IdReference m_id;
		/// <summary>A reference to this resource, equal for every reference to the same resource.</summary>
		[InspectableIgnore] public IdReference id => m_id ??= new IdReference(this);

		/// <summary>The .yyp of the project the resource belongs to.</summary>
		[InspectableIgnore] public string pathToYYP => ProjectInfo.GetProjectPath(project);

		/// <summary>
		/// Looked up by type name on every access. A subclass without metadata of its own therefore
		/// has no icon and is not primary.
		/// </summary>
		private ResourceMetaData MetaData => SerialiseInfo.GetMetaData(GetType().Name) as ResourceMetaData;

		/// <summary>Whether the resource is an asset of its own in the asset tree.</summary>
		[InspectableIgnore] public bool IsPrimary => MetaData?.isPrimary == true;

		public string GetResourceIcon() => MetaData?.icon;

		private ResourceSCMState m_scmState = ResourceSCMState.none;
		/// <summary>The resource's state in source control, as the source control plugin last saw it.</summary>
		[InspectableIgnore]
		public ResourceSCMState SCMState
		{
			get { return m_scmState; }
			// The change is thrown without marking the resource dirty; SCMState is not a
			// DataMember, so it is not part of what is saved.
			set { if (m_scmState == value) return; m_scmState = value; Throw_Change(nameof(SCMState), this, false); }
		}

		/// <summary>A copy under the same name, with PostDuplicate left to the caller.</summary>
		public ResourceBase DuplicateSimple() => Duplicate(true, name);

		/// <summary>A resource that only stands for one in another project; none in a project loaded from disk.</summary>
		public virtual bool IsGhost() => false;

		public bool IsInPrefabProject() => false;

		/// <summary>For a ghost, the prefab package file it was read from; null otherwise.</summary>
		public ResourceGhostInfo ResourceGhostInfo { get; set; }

		/// <summary>
		/// Makes a ghost a resource of the project itself: it no longer links back to the package
		/// it came from, and is written with the project.
		/// </summary>
		public void ConvertGhostToFullResource()
		{
			// A resource that is not a ghost is left untouched. A converted one is marked dirty so
			// the next save writes it.
			if (ResourceGhostInfo == null) return;
			ResourceGhostInfo = null;
			SetDirty();
		}

		/// <summary>
		/// A copy of the resource (Duplicate, under a unique name) put into its project beside it,
		/// in the same folder. False, with no copy, when the resource has no project or the
		/// project refuses the copy.
		/// </summary>
		public bool DuplicateResource(out ResourceBase _newResource)
		{
			_newResource = null;
			if (project == null) return false;
			// The copy goes into the same folder when the parent holds resources, and straight
			// into the project otherwise; GMProject serves as an IResourceContainer here.
			IResourceContainer container = (parent as IResourceContainer) ?? project;
			ResourceBase copy = Duplicate(true);
			if (copy == null) return false;
			// Duplicate already hung the copy under this resource's parent, which added it to that
			// parent's references. Clearing parent takes it out again so AddResourceToProject can
			// place it, and a refused copy is left in no list.
			copy.parent = null;
			if (!project.AddResourceToProject(copy, container)) return false;
			// PostDuplicate is deferred until now so it sees the copy already in the project.
			copy.PostDuplicate(this);
			_newResource = copy;
			return true;
		}

		/// <summary>Runs an action with the project's file watcher off, e.g. while writing the resource's own files.</summary>
		public void WhileNotWatchingFilesDo(Action _action)
		{
			var watcher = project?.Watcher;
			// The previous state is put back rather than simply true, so nested calls work: an
			// inner call restores false and only the outermost call switches the watcher on again.
			// The state is restored even when the action throws.
			bool enabled = watcher?.Enabled ?? false;
			if (watcher != null) watcher.Enabled = false;
			try { _action(); }
			finally { if (watcher != null) watcher.Enabled = enabled; }
		}
		#endregion

		#region Paths
		/// <summary>The file name of the resource's .yy, e.g. "Foo.yy".</summary>
		public virtual string GetPath(string _name = null) => (_name ?? name ?? string.Empty) + ".yy";

		/// <summary>The folder the resource's files live in, relative to the project.</summary>
		public virtual string GetDirectory(string _name = null) => string.Empty;

		/// <summary>
		/// Rename and Delete move or remove a directory only when this is true and GetDirectory
		/// gives a non-empty path. The base GetDirectory is empty, so neither acts on disk until a
		/// subclass names a folder.
		/// </summary>
		public virtual bool HasOwnDirectory() => true;

		/// <summary>The .yy file relative to the project, e.g. "scripts/Foo/Foo.yy".</summary>
		[InspectableIgnore]
		public string path => FileIO.ResourceReferencePath(FileIO.PathCombine(GetDirectory(), GetPath()));

		/// <summary>
		/// The file that holds this resource: its own .yy for assets, folders and options, that of
		/// the owning asset for the parts kept inside another file (layers, events, tracks, ...).
		/// </summary>
		public virtual string GetHostedFilePath()
		{
			// Options and folders always own their .yy. Anything else under an asset climbs until
			// it reaches a resource whose parent is a folder or the project; for example, an event
			// under an object in a folder resolves to the object's path.
			if (mParent == null || mParent is GMProject || mParent is GMFolder || this is GMFolder || this is GMOptionsBase) return path;
			return mParent.GetHostedFilePath();
		}

		/// <summary>Every file of the resource, relative to the project.</summary>
		public virtual List<string> GetAllFilePaths() => new List<string>() { path };

		public bool HandlesFile(string _platformSafeFile)
		{
			// Each file is made absolute against the project's folder and platform-safe, then
			// compared case-insensitively, so the caller must pass an absolute, platform-safe
			// path. With no project, an empty project path is used.
			string dir = FileIO.FolderName(ProjectInfo.GetProjectPath(project) ?? string.Empty);
			return GetAllFilePaths().Any(f => string.Equals(FileIO.PlatformSafePath(FileIO.PathCombine(dir, f)), _platformSafeFile, StringComparison.OrdinalIgnoreCase));
		}

		public static string FindPathFor(IResourcePathSource _source) => FileIO.ResourceReferencePath(FileIO.PathCombine(_source.GetDirectory(), _source.GetPath()));

		/// <summary>
		/// Moves one of the resource's files to the name it takes after a rename, in its new
		/// directory. True when nothing had to move.
		/// </summary>
		public bool RenameResourceFile(string _newName, string _oldFile, string _newFile)
		{
			// A resource that isn't live and also has no project, or that has no project at all,
			// has nothing to move, so it reports success.
			if (!IsActive || project == null) return true;
			string projectDir = FileIO.FolderName(ProjectInfo.GetProjectPath(project));
			// Both ends are taken in the directory for _newName, so the folder must already be at
			// its new place, as Rename leaves it.
			string from = FileIO.PathCombine(projectDir, GetDirectory(_newName), _oldFile);
			string to = FileIO.PathCombine(projectDir, GetDirectory(_newName), _newFile);
			// A missing source file or identical paths count as done; otherwise the result is what
			// MoveFile returns.
			if (from == to || !FileIO.CheckFileExists(from)) return true;
			return FileIO.MoveFile(from, to);
		}
		#endregion

		#region Name
		public virtual bool NameMustBeUnique() => true;
		public virtual bool ReferencedByName() => true;

		/// <summary>
		/// Checks a new name and moves the files of a live resource to it (directory and .yy); a part
		/// of a project that is not itself one of its assets (a room's instance) is checked too.
		/// </summary>
		protected virtual bool Rename(string _newName)
		{
			// A blank name is refused, and the name setter keeps the old one.
			if (string.IsNullOrWhiteSpace(_newName)) return false;
			// This reads as (!IsActive && project == null) || mName == null: a detached resource
			// or a first naming is accepted without validation or file moves.
			if (!IsActive && project == null || mName == null) return true;
			// In a read-only project the name is accepted, but no files move and nothing is marked
			// dirty.
			if (project?.isReadOnly == true) return true;

			ValidateResourceName validator = (SerialiseInfo.GetMetaData(GetType().Name) as ResourceMetaData)?.nameValidator;
			// The type's validator from its metadata may refuse the name; a type without one
			// accepts any non-blank name at this step.
			if (validator != null && !validator(this, _newName, true)) return false;
			if (NameMustBeUnique() && project != null)
			{
				var other = project.FindResourceByName(_newName);
				// When names must be unique, another resource already holding the name causes a
				// refusal; finding itself is allowed.
				if (other != null && other != this) return false;
			}

			string projectDir = FileIO.FolderName(ProjectInfo.GetProjectPath(project));
			if (HasOwnDirectory() && !string.IsNullOrEmpty(GetDirectory(mName)))
			{
				string oldDir = FileIO.PathCombine(projectDir, GetDirectory(mName));
				string newDir = FileIO.PathCombine(projectDir, GetDirectory(_newName));
				// The folder is moved only when no folder already exists under the new name, so an
				// existing one is never overwritten. The old .yy is then looked for inside the new
				// directory.
				if (FileIO.CheckFolderExists(oldDir) && !FileIO.CheckFolderExists(newDir)) FileIO.MoveFolder(oldDir, newDir);
				string oldYY = FileIO.PathCombine(newDir, GetPath(mName));
				string newYY = FileIO.PathCombine(newDir, GetPath(_newName));
				if (FileIO.CheckFileExists(oldYY)) FileIO.MoveFile(oldYY, newYY);
			}
			// Resources under this one are marked dirty as well, so they are written again at the
			// project save requested next.
			foreach (var r in references) r.SetDirty();
			SetDirty();
			FileIO.RequestProjectSave();
			return true;
		}

		public void SetName(string _name) { name = _name; }
		#endregion

		#region Tree
		/// <summary>Moves the resource from the references of its old parent to those of the new one.</summary>
		protected virtual void UpdateParent(ResourceBase _oldParent)
		{
			// The old parent forgets the resource and the new one gains it; the Contains check
			// keeps the list free of duplicates.
			_oldParent?.references.Remove(this);
			if (mParent != null && !mParent.references.Contains(this)) mParent.references.Add(this);
			// During loading, or before the resource is active, the move is silent: there is no
			// dirty mark and no change event.
			if (State == ResourceState.Active && ProjectInfo.Loading == null)
			{
				SetDirty();
				Throw_Change(nameof(parent));
			}
		}

		public virtual bool AddReference(ResourceBase _res)
		{
			// Null and repeats are refused, so the list holds each resource once.
			if (_res == null || references.Contains(_res)) return false;
			references.Add(_res);
			return true;
		}

		public virtual bool RemoveReference(ResourceBase _res)
		{
			return _res != null && references.Remove(_res);
		}

		/// <summary>
		/// Points each of this resource's resource properties that holds _old at _new (a package
		/// import's replaced resource hands its referrers on this way).
		/// </summary>
		public void ChangeReferences(ResourceBase _old, ResourceBase _new)
		{
			if (_old == null || _new == null)
				return;
			// Only public, non-indexed, readable and writable properties typed as a resource that
			// can also hold _new are changed. They are set through their setters, so those
			// setters' undo records and change events apply. parent qualifies too, so a resource
			// sitting under _old moves under _new.
			foreach (var prop in GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
			{
				if (prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0 && typeof(ResourceBase).IsAssignableFrom(prop.PropertyType)
					&& prop.PropertyType.IsInstanceOfType(_new) && ReferenceEquals(prop.GetValue(this), _old))
				{
					prop.SetValue(this, _new);
				}
			}
		}

		public virtual void AddedToProject(GMProject _project) => adapter<ResourceAdapter>()?.AddedToProject(_project);
		#endregion

		#region Lifetime
		/// <summary>
		/// After the project and every resource are read and links patched: take the project, make
		/// the resource live and set the owners of its changeable parts.
		/// </summary>
		public virtual void PostDeserialise(GMProject _project)
		{
			// A project doesn't store itself. Other resources keep the project so the getter
			// needn't walk the tree.
			if (_project != null && !(this is GMProject)) mProject = _project;
			// references is not saved, so the tree is rebuilt here on load; the Contains check
			// prevents a second entry when the parent setter already added it.
			if (mParent != null && !mParent.references.Contains(this)) mParent.references.Add(this);
			State = ResourceState.Active;
			// the editor side's own post-load (e.g. a sprite's missing sequence made), before the owners are set
			adapter<ResourceAdapter>()?.PostDeserialise(_project);
			SetIChangeableOwners();
		}

		/// <summary>
		/// An imported resource is finished exactly as a loaded one.
		/// </summary>
		public virtual void PostImport(GMProject _project) { PostDeserialise(_project); }

		protected virtual void SetIChangeableOwners() { }

		public virtual void Finalise() { }

		public virtual void Restore()
		{
			State = ResourceState.Active;
			// The second argument is always null from here.
			OnRestored?.Invoke(this, null);
		}

		/// <summary>
		/// Deletes the resource: tells the watchers, takes it out of its project and parent and, for
		/// a live asset with a directory of its own, removes its files.
		/// </summary>
		public virtual void Delete()
		{
			// Watchers and the adapter hear of the deletion while the resource is still in its
			// project and tree.
			adapter<ResourceAdapter>()?.PreDelete();
			OnDeleted?.Invoke(this);
			adapter<ResourceAdapter>()?.Deleted();
			// Both values are computed before the removal and the state change: IsActive turns
			// false once the state is Destroyed, and the project path is taken while the resource
			// is still in its project.
			bool removeFiles = IsActive && HasOwnDirectory() && !string.IsNullOrEmpty(GetDirectory()) && !(this is GMProject);
			string projectPath = ProjectInfo.GetProjectPath(project);
			RemoveResourceFromProject();
			if (removeFiles && !string.IsNullOrEmpty(projectPath))
			{
				string dir = FileIO.PathCombine(FileIO.FolderName(projectPath), GetDirectory());
				if (FileIO.CheckFolderExists(dir)) FileIO.DeleteFolder(dir);
			}
			// Destroyed is set last, so OnDestroyed sees a resource already out of the project and
			// off disk.
			State = ResourceState.Destroyed;
			OnDestroyed?.Invoke(this);
		}

		/// <summary>Takes the resource out of its project's storage and name lookup and out of its parent.</summary>
		public void RemoveResourceFromProject()
		{
			GMProject p = project;
			ResourceBase par = mParent;
			// The project never removes itself. When the parent is the project, the container call
			// that follows has already done the project's RemoveResource, so it isn't repeated.
			if (p != null && p != this) { p.RemoveResourceFromStorage(this); p.RemoveResourceNameLookup(this); }
			(par as IResourceContainer)?.RemoveResource(this);
			// The project drops the resource's entry from its list once it is out of storage.
			if (p != null && p != this && par != p) p.RemoveResource(this);
			// Last, the parent's references list drops the resource; mParent itself is left as it
			// was.
			par?.RemoveReference(this);
		}

		/// <summary>
		/// A copy made through the resource's own JSON, under a unique name and the same parent;
		/// links to other resources are carried over. PostDuplicate runs unless deferred.
		/// </summary>
		public virtual ResourceBase Duplicate(bool _deferPostDuplicate = false) => Duplicate(_deferPostDuplicate, null);

		public ResourceBase Duplicate(bool _deferPostDuplicate, string _name)
		{
			// The copy is made by a JSON round trip with the default settings, so only serialised
			// members carry over.
			string json = JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
			var copy = JsonConvert.DeserializeObject(json, GetType(), JSONSerialiseInfo.DefaultSettings) as ResourceBase;
			if (copy == null) return null;
			// Links are then set back to the very instances this resource holds, rather than
			// whatever the round trip produced for them.
			CopyLinks(this, copy);
			copy.mProject = project;
			// Written to the field, so no Rename runs. Without a given name, the first free one is
			// taken; for example, spr_a_1 when spr_a exists.
			copy.mName = _name ?? MakeUniqueResourceName(name, GetType());
			// Cleared first so the parent setter doesn't see an equal value and skip, and so
			// UpdateParent adds the copy to the parent's references.
			copy.mParent = null;
			copy.parent = mParent;
			// The copy takes this resource's state, so a copy of a live resource is live straight
			// away.
			copy.State = State;
			copy.SetIChangeableOwners();
			if (!_deferPostDuplicate) copy.PostDuplicate(this);
			return copy;
		}

		private static void CopyLinks(object _from, object _to)
		{
			// Each level of the hierarchy is read DeclaredOnly, which reaches the private members
			// of base types. parent is left out because Duplicate sets it through its setter.
			const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
			for (Type t = _from.GetType(); t != null && t != typeof(object); t = t.BaseType)
			{
				foreach (var p in t.GetProperties(flags | System.Reflection.BindingFlags.DeclaredOnly))
					if (p.CanRead && p.CanWrite && p.Name != nameof(parent) && p.GetCustomAttributes(typeof(JsonConverterAttribute), true).OfType<JsonConverterAttribute>().Any(a => a.ConverterType == typeof(ResourceLinkConverter)))
						p.SetValue(_to, p.GetValue(_from));
				// Fields need only the converter attribute; properties must also be readable and
				// writable.
				foreach (var f in t.GetFields(flags | System.Reflection.BindingFlags.DeclaredOnly))
					if (f.GetCustomAttributes(typeof(JsonConverterAttribute), true).OfType<JsonConverterAttribute>().Any(a => a.ConverterType == typeof(ResourceLinkConverter)))
						f.SetValue(_to, f.GetValue(_from));
			}
		}

		public virtual void PostDuplicate(ResourceBase _from) { }

		public string MakeUniqueResourceName(string _name, Type _type = null)
		{
			GMProject p = project;
			// With no name the type name is the base, for example GMFolder.
			string baseName = _name ?? _type.Name;
			// Without a project nothing is checked, and the base comes back unchanged.
			if (p == null || p.FindResourceByName(baseName) == null) return baseName;
			// Counts up with no bound until a free name appears: base, then base_1, base_2 and so
			// on.
			for (int i = 1; ; ++i)
			{
				string candidate = GetCandidateRenamedName(baseName, i);
				if (p.FindResourceByName(candidate) == null) return candidate;
			}
		}

		public static string GetCandidateRenamedName(string _name, int _index) => _name + "_" + _index;

		internal virtual bool ConfigRenamed(string _oldName, string _newName)
		{
			// Overrides held under the old name move to the new one, replacing any already there.
			// The resource is marked dirty only when it held some.
			if (ConfigValues == null || !ConfigValues.TryGetValue(_oldName, out var values)) return false;
			ConfigValues.Remove(_oldName);
			ConfigValues[_newName] = values;
			SetDirty();
			return true;
		}

		internal virtual bool ConfigDeleted(string _configName)
		{
			if (ConfigValues == null || !ConfigValues.Remove(_configName)) return false;
			SetDirty();
			return true;
		}
		#endregion

		#region Load / Save
		/// <summary>Called once the resource is read; resources with more files load them here.</summary>
		public virtual void Load(string _path, OnLoadSaveSuccess _onSuccess, OnLoadSaveUpdate _onUpdate, OnLoadSaveFailed _onFailed)
		{
			_onUpdate?.Invoke(this, 1.0f);
			_onSuccess?.Invoke(this);
		}

		/// <summary>Called after the .yy is written; resources with more files write them here.</summary>
		public virtual void Save(OnLoadSaveSuccess _onSuccess, OnLoadSaveUpdate _onUpdate, OnLoadSaveFailed _onFailed)
		{
			// the editor side writes them (told whether the resource was modified)
			adapter<ResourceAdapter>()?.Save();
			isDirty = false;
			_onUpdate?.Invoke(this, 1.0f);
			_onSuccess?.Invoke(this);
		}

		/// <summary>Saves with no callbacks.</summary>
		public void Save() => Save(null, null, null);

		/// <summary>Adds a tag the resource does not carry yet.</summary>
		public void AddTag(string _tag)
		{
			// Empty tags and repeats are ignored; a new tag marks the resource dirty through
			// Throw_Change.
			if (string.IsNullOrEmpty(_tag)) return;
			if (tags == null) tags = new List<string>();
			if (tags.Contains(_tag)) return;
			tags.Add(_tag);
			Throw_Change(nameof(tags));
		}

		/// <summary>
		/// The other resources this one links to (a sprite's texture group, an object's sprite and
		/// parent object, the objects a room places...), found through the links of its saved members
		/// and of the parts it holds; the folder it sits in is not one.
		/// </summary>
		public IEnumerable<ResourceBase> GetDependentResources()
		{
			var found = new List<ResourceBase>();
			// The walk starts from this resource with a set of visited objects, so mutual links
			// and owned cycles end. The resource itself is removed in case a link led back to it.
			CollectLinks(this, found, new HashSet<object>());
			found.Remove(this);
			return found;
		}

		private static void CollectLinks(object _obj, List<ResourceBase> _found, HashSet<object> _seen)
		{
			// Nulls and objects already visited stop the walk.
			if (_obj == null || !_seen.Add(_obj)) return;
			foreach (var prop in _obj.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
			{
				// The folder a resource sits in is its place in the tree, not something it uses.
				if (prop.Name == nameof(parent) || prop.GetIndexParameters().Length > 0 || !Attribute.IsDefined(prop, typeof(DataMemberAttribute))) continue;
				object value;
				// A getter that throws is skipped rather than ending the walk.
				try { value = prop.GetValue(_obj); } catch (Exception) { continue; }
				bool isLink = (Attribute.GetCustomAttribute(prop, typeof(JsonConverterAttribute)) as JsonConverterAttribute)?.ConverterType == typeof(ResourceLinkConverter);
				if (value is ResourceBase res)
				{
					// A value not marked as a link is an owned part and is searched in turn. A
					// link is recorded once and not entered, so the walk doesn't stray into the
					// other resource's own links.
					if (!isLink) CollectLinks(res, _found, _seen);
					else if (!_found.Contains(res)) _found.Add(res);
				}
				else if (value is System.Collections.IEnumerable list && !(value is string))
				{
					// Collection items are treated as owned parts and searched, but are never
					// recorded themselves.
					foreach (object item in list)
						if (item is ResourceBase part) CollectLinks(part, _found, _seen);
				}
			}
		}

		/// <summary>
		/// Every resource type with the version it is saved at, as a JSON object of type name to
		/// version, in UTF-8 (the file the outside project tool is given).
		/// </summary>
		public static byte[] ResourceVersionsAsJsonFileImage()
		{
			var versions = new SortedDictionary<string, string>();
			foreach (SerialiseMetaData md in SerialiseInfo.MetaData())
			{
				// Only concrete resource types are instantiated; one whose constructor throws is
				// left out of the map.
				if (md?.type == null || md.type.IsAbstract || !typeof(ResourceBase).IsAssignableFrom(md.type)) continue;
				try
				{
					if (ResourceActivator.CreateInstance(md.type) is ResourceBase res)
						versions[md.type.Name] = res.resourceVersion;
				}
				catch (Exception) { }
			}
			// Keys come out sorted, so the same set of versions always gives the same file.
			return System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(versions, Formatting.Indented));
		}

		public static T Deserialise<T>(string _path) where T : ResourceBase
		{
			try
			{
				string json = FileIO.ReadTextFile(_path);
				// The result is null when the file can't be read or parsed; the reason goes only
				// to the debug output.
				if (json == null) return null;
				return JsonConvert.DeserializeObject<T>(json, JSONSerialiseInfo.DefaultSettings);
			}
			catch (Exception e)
			{
				MessageIO.ShowDebugInfo("Could not read " + _path + ": " + e.Message);
				return null;
			}
		}

		public static Dictionary<string, object> DeserialiseToDictionary(string _path)
		{
			try
			{
				string json = FileIO.ReadTextFile(_path);
				// Plain settings are used, so nested objects come back as Json.NET JObject and
				// JArray values rather than resources.
				return json == null ? null : JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
			}
			catch (Exception e)
			{
				MessageIO.ShowDebugInfo("Could not read " + _path + ": " + e.Message);
				return null;
			}
		}

		public virtual string Serialise() => JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
		public virtual object Deserialise(string _object) => JsonConvert.DeserializeObject<ResourceBase>(_object, JSONSerialiseInfo.DefaultSettings);

		public virtual bool Populate(string _object)
		{
			try
			{
				// Members are written into this instance in place. On a parse error, members read
				// before the error keep their new values, and false is returned after the error is
				// shown.
				JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
				return true;
			}
			catch (Exception e)
			{
				MessageIO.ShowError(e.Message);
				return false;
			}
		}

		/// <summary>Brings the JSON of an older version of the resource up to the current one.</summary>
		public virtual string Upgrade(string _object) => _object;

		/// <summary>
		/// This is a plain string compare, so any difference in whitespace or member order fails.
		/// </summary>
		public virtual bool Verify(string _object) => _object == Serialise();
		#endregion

		#region Values
		public static readonly string Wildcard = Changeable.Wildcard;

		/// <summary>
		/// These overloads hand the value straight back; the property name is ignored.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T GetValue<T>(T _value) => _value;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T GetValue<T>(ref T _value) => _value;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T GetValue<T>(T _value, string _property) => _value;

		public static bool SetValueAndThrowChangeIn<T>(T _value, ref T _toSet, IChangeable _object, [CallerMemberName] string _property = null, bool _setDirty = true)
			=> Changeable.SetValueAndThrowChangeIn(_value, ref _toSet, _object, _property, _setDirty);

		public static bool SetValueAndAlwaysThrowChangeIn<T>(T _value, ref T _toSet, IChangeable _object, [CallerMemberName] string _property = null, bool _setDirty = true)
			=> Changeable.SetValueAndAlwaysThrowChangeIn(_value, ref _toSet, _object, _property, _setDirty);

		/// <summary>
		/// Sets a property that holds another resource. It is a link: the resource linked to keeps
		/// its own owner (an owned value's changes go up to its owner, so owning a link would loop
		/// when the two link each other, as a frame and its composite image do).
		/// </summary>
		public bool UpdateResourceReference<T>(T _value, ref T _toSet, [CallerMemberName] string _property = null) where T : ResourceBase
		{
			// While a project loads or converts, or while events are off, the link is set with no
			// undo record, event or dirty mark, and false is returned.
			if (ProjectInfo.Loading != null || ProjectInfo.Converting || EventsSuppressed)
			{
				_toSet = _value;
				return false;
			}
			// The same instance means there is nothing to do.
			if (ReferenceEquals(_toSet, _value)) return false;
			// The undo command is made before the field changes, so it holds the old resource.
			StoreUndoCommand(PropertyUndoCommand<T>.Create(_toSet, _value, this, _property));
			_toSet = _value;
			Throw_Change(_property, this, true);
			return true;
		}

		/// <summary>Sets a per-config property that holds another resource.</summary>
		public bool UpdateConfigResourceReference<T>(T _value, ref T _toSet, [CallerMemberName] string _property = null) where T : ResourceBase
			=> SetConfigValueAndThrowChange(_value, ref _toSet, true, _property);

		/// <summary>Moves a change watcher from the resource referred to before to the one referred to now.</summary>
		public void SetReferencedResourceListener<T>(T _old, T _new, ChangedEventCallback _callback, string _property = null) where T : ResourceBase
		{
			// Only watchers for the given property move, and nothing happens when the reference
			// didn't change.
			if (ReferenceEquals(_old, _new)) return;
			_old?.StopWatchingForChange(_callback, _property);
			_new?.StartWatchingForChange(_callback, _property);
		}

		/// <summary>Drops patched references whose resource is gone.</summary>
		public void RemoveBadReferences()
		{
			m_refPatchList.RemoveAll(r => r == null || r.resource == null || r.resource.State == ResourceState.Destroyed);
		}

		public bool SetValueAndThrowChange<T>(T _value, ref T _toSet, [CallerMemberName] string _property = null)
			=> Changeable.SetValueAndThrowChangeIn(_value, ref _toSet, this, _property, true);

		public bool SetValueAndThrowChangeNoDirty<T>(T _value, ref T _toSet, [CallerMemberName] string _property = null)
			=> Changeable.SetValueAndThrowChangeIn(_value, ref _toSet, this, _property, false);

		public bool SetValueAndAlwaysThrowChange<T>(T _value, ref T _toSet, [CallerMemberName] string _property = null)
			=> Changeable.SetValueAndAlwaysThrowChangeIn(_value, ref _toSet, this, _property);

		/// <summary>
		/// The value of a property in the active config: the nearest config up the parent chain that
		/// overrides it, else the value of the default config.
		/// </summary>
		public T GetConfigValue<T>(T _value, [CallerMemberName] string _property = null)
		{
			// With no overrides, or without a property name, the field value is returned at once.
			if (ConfigValues == null || ConfigValues.Count == 0 || _property == null) return _value;
			GMProject p = project;
			string cfg = config;
			// For example, with configs Default, then Release, then ReleaseX, and ReleaseX active,
			// an override found only in Release is returned. With none anywhere, the field value
			// comes back.
			while (cfg != null)
			{
				if (ConfigValues.TryGetValue(cfg, out var values) && values.TryGetValue(_property, out string json))
				{
					// An override that fails to parse falls back to the field value.
					try
					{
						if (typeof(ResourceBase).IsAssignableFrom(typeof(T)))
						{
							// A resource is stored as its name and hosted file path, and the
							// result is whatever the project finds for them; a null link gives
							// null.
							var link = JsonConvert.DeserializeObject<ResourceLinkTarget>(json);
							return link == null ? default : (T)(object)p?.FindResource(link.name, link.path);
						}
						return JsonConvert.DeserializeObject<T>(json, JSONSerialiseInfo.DefaultSettings);
					}
					catch (Exception) { return _value; }
				}
				// The walk stops at the root config, or after the first look when there is no
				// project. Otherwise it climbs to the parent config and ends when GetConfigParent
				// gives null.
				if (p == null || cfg == p.configs?.name) break;
				cfg = p.GetConfigParent(cfg);
			}
			return _value;
		}

		/// <summary>
		/// Sets a property in the active config: the value itself in the default config, an
		/// override in any other.
		/// </summary>
		public bool SetConfigValueAndThrowChange<T>(T _value, ref T _toSet, [CallerMemberName] string _configPropertyName = null)
			=> SetConfigValueAndThrowChange(_value, ref _toSet, true, _configPropertyName);

		public bool SetConfigValueAndThrowChange<T>(T _value, ref T _toSet, bool _setDirty, [CallerMemberName] string _configPropertyName = null)
		{
			string _property = _configPropertyName;
			GMProject p = project;
			string cfg = config;
			// The field itself changes, with the usual compare, event and dirty mark, when the
			// resource isn't active, has no project or config, or the active config is the root or
			// the one named DefaultConfigName.
			if (!IsActive || p == null || cfg == null || cfg == p.configs?.name || cfg == GMProject.DefaultConfigName)
				return Changeable.SetValueAndThrowChangeIn(_value, ref _toSet, this, _property, _setDirty);

			// Otherwise the field is left alone, and the value is stored as JSON under the config
			// and then the property name; for example, scale 2 in Release becomes
			// ConfigValues["Release"]["option_tormevia_scale"] = "2". No compare is made and no
			// undo is recorded, so the change is always thrown and true is returned.
			ConfigValues ??= new Dictionary<string, Dictionary<string, string>>();
			if (!ConfigValues.TryGetValue(cfg, out var values)) ConfigValues[cfg] = values = new Dictionary<string, string>();
			// A resource is stored as a link made of its name and the file that hosts it, the form
			// GetConfigValue reads back.
			values[_property] = _value is ResourceBase rb
				? JsonConvert.SerializeObject(new ResourceLinkTarget { name = rb.name, path = rb.GetHostedFilePath() })
				: JsonConvert.SerializeObject(_value, JSONSerialiseInfo.DefaultSettings);
			Throw_Change(_property, this, _setDirty);
			return true;
		}
		#endregion

		#region IChangeable
		/// <summary>
		/// The undo hooks only forward to the owner; in this base, Undo and Redo return the
		/// resource unchanged.
		/// </summary>
		public virtual void PreUndo() { Owner?.PreUndo(); }
		public virtual object Undo() { return this; }
		public virtual void PostUndo() { Owner?.PostUndo(); }
		public virtual void PreRedo() { Owner?.PreRedo(); }
		public virtual object Redo() { return this; }
		public virtual void PostRedo() { Owner?.PostRedo(); }

		/// <summary>Records on the owner's stack, or the project's.</summary>
		public virtual void StoreUndoCommand(IUndoCommand _undo)
		{
			// The command is dropped when it is null or while undo is suppressed. A project that
			// reaches this base stores nothing, since it never sends to itself.
			if (_undo == null || UndoSuppressed) return;
			if (Owner != null) { Owner.StoreUndoCommand(_undo); return; }
			GMProject p = project;
			if (p != null && p != this) p.StoreUndoCommand(_undo);
		}

		public virtual void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
		{
			if (_object == null) _object = this;
			// The dirty mark is set even while events are suppressed, so a silent change is still
			// saved.
			if (_setDirty) isDirty = true;
			if (EventsSuppressed) return;
			Changeable.ThrowChangeIn(m_watchedProperties, _property, _object);
			// The change climbs one path only: an owner takes it; otherwise a parent in the same
			// file takes it, when the change marks dirty; otherwise the project's watchers do. For
			// example, an event with no owner under an object reaches the object, whose file
			// differs from its folder's, so the object passes it to the project's watchers.
			if (Owner != null) Owner.Throw_Change(_property, _object, _setDirty);
			else if (mParent != null && _setDirty && GetHostedFilePath() == mParent.GetHostedFilePath() && !(mParent is GMProject)) mParent.Throw_Change(_property, _object, _setDirty);
			// the project's watchers hear of every change in its resources
			else if (project != null && project != this) Changeable.ThrowChangeIn(project.m_watchedProperties, _property, _object);
		}

		public void StartWatchingForChange(ChangedEventCallback _callback, string _property = null)
		{
			lock (m_watchedProperties) Changeable.StartWatchingForChangeIn(m_watchedProperties, _callback, _property);
		}

		public void StopWatchingForChange(ChangedEventCallback _callback, string _property = null)
		{
			lock (m_watchedProperties) Changeable.StopWatchingForChangeIn(m_watchedProperties, _callback, _property);
		}
		#endregion

		#region Watching the disk
		/// <summary>Whether a change to one of its files on disk concerns this resource.</summary>
		protected virtual bool isInterestedInModifications() => modifiedFiles.Count != 0;
		/// <summary>
		/// Both base checks are true exactly when modifiedFiles holds something.
		/// </summary>
		protected virtual bool isInterestedInDeletions() => modifiedFiles.Count != 0;

		public bool IsInterestedInModifications() => isInterestedInModifications();
		public bool IsInterestedInDeletions() => isInterestedInDeletions();

		public void Refresh()
		{
			// The flag is cleared before the adapter reloads, so a PendingRefresh raised during
			// the reload stays set.
			needsRefresh = false;
			adapter<ResourceAdapter>()?.Refresh();
			OnRefreshed?.Invoke(this);
		}

		public void PendingRefresh()
		{
			// The resource's own handler wins, and only without one does the project's handler
			// hear of it.
			needsRefresh = true;
			// a resource's change goes to its project's listeners (the reload review listens on the project)
			(OnPendingRefresh ?? project?.OnPendingRefresh)?.Invoke(this);
		}
		#endregion

		#region Adapters
		/// <summary>
		/// The editor-side adapter of the resource, made once from the adapter type its metadata
		/// names; null when there is none or it is not a T.
		/// </summary>
		public T adapter<T>() where T : class
		{
			// This is a double check: the lock is taken only while no adapter exists, and the
			// second check stops two threads from each making one.
			if (m_adapter == null)
			{
				lock (m_adapterLock)
				{
					if (m_adapter == null)
					{
						Type adapterType = null;
						// The nearest type up the hierarchy whose metadata names an adapter type
						// decides, so a subclass without one gets its base's adapter. When no type
						// names one, m_adapter stays null and every call repeats the search under
						// the lock.
						for (Type t = GetType(); t != null && adapterType == null; t = t.BaseType)
							adapterType = (SerialiseInfo.GetMetaData(t.Name) as ResourceMetaData)?.adapterType;
						if (adapterType != null) m_adapter = ResourceActivator.CreateInstance(adapterType, new object[] { this });
					}
				}
			}
			// The adapter is kept whatever T was asked for; asking for a type it isn't gives null.
			return m_adapter as T;
		}
		#endregion

		/// <summary>
		/// A nameless resource shows its full type name.
		/// </summary>
		public override string ToString() => name ?? base.ToString();
	}
}
