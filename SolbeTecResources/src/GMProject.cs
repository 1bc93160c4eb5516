/*
 * Holds a project as the root resource container. Resources live in several places: typed storage,
 * a weighted order list, side collections (folders, audio and texture groups, included files,
 * options), a case-sensitive name lookup, a per-type index and a tree of room order nodes. Loading
 * and saving both step through the ProjectLoadSaveState machine. On load, a background task reads
 * files into a bag while the calling thread deserialises and stores them; queued cross-references
 * are then patched before PostDeserialise tidies options and room order. Saving writes the project
 * JSON, then dirty resources in parallel and extensions last. Import moves resources in from
 * another project, and configurations form a tree searched recursively by name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources {
	[DataContract]
	public partial class GMProject : ResourceBase, IResourceContainer {
		/// <summary>
		/// Pairs a stored resource with the order value written to the project file. Before each
		/// project write, order is refreshed from the resource's sortOrder.
		/// </summary>
		public class ResourceWeight {
			[DataMember]
			[JsonConverter(typeof(ResourceLinkConverter))]
			public ResourceBase id;
			[DataMember]
			public int order;
			public ResourceWeight(ResourceBase _resource, int _weight) {
				id = _resource;
				order = _weight;
			}
		}

		/// <summary>
		/// One file read by the background load task: its text, its project-relative path and the
		/// sort order taken from ResourcePathsToLoad. The reader hands it to the deserialising loop
		/// through a ConcurrentBag.
		/// </summary>
		private class SResLoad {
			public string json;
			public string resPath;
			public int sortOrder;
			public SResLoad(string _json, string _resPath, int _sortOrder) {
				json = _json;
				resPath = _resPath;
				sortOrder = _sortOrder;
			}
		}

    #region Private Vars
		/// <summary>
		/// Folder name under the project directory for included files' data. GetResource answers a
		/// lookup of this name with the project itself, and a save with a source folder copies this
		/// folder across when there are included files.
		/// </summary>
		public const string DataFilesDir = "datafiles";
		public const string DefaultConfigName = "Default";

		/// <summary>
		/// Weighted list of stored resources that are not folders, groups, included files or
		/// options. Load rebuilds it from files after clearing it in the Begin state.
		/// AddResourceToStorage appends in file order or inserts at a random index.
		/// </summary>
		[DataMember]
		[UndoDisable]
		public ResourceList<ResourceWeight> resources = new ResourceList<ResourceWeight>();
		[DataMember]
		public ResourceList<GMFolder> Folders { get; private set; } = new ResourceList<GMFolder>();
    /// <summary>
    /// Root of the configuration tree. Every config lookup, rename and delete walks down from here.
    /// </summary>
    private GMProjectConfig mConfigs = new GMProjectConfig();
    private bool mIsEcma;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkListConverter<GMOptionsBase>))]
		public ResourceList<GMOptionsBase> Options = new ResourceList<GMOptionsBase>();
    /// <summary>
    /// Backing value shared by defaultScriptType and isDnDProject.
    /// </summary>
    private eDefaultScriptType mDefaultScriptType;
    /// <summary>
    /// Root level of the room order. Group nodes hold further nodes in their children lists.
    /// </summary>
    private ResourceList<GMRoomOrderNode> mRoomOrderNodes = new ResourceList<GMRoomOrderNode>();
    /// <summary>
    /// Once true, AddIdReferenceLink drops new entries. LoadUpdate sets it after the Patchup state;
    /// it is reset at load start and by PreparePatchup.
    /// </summary>
    private bool m_bPatchingDone = false;
		[DataMember]
		public ResourceList<GMAudioGroup> AudioGroups { get; private set; } = new ResourceList<GMAudioGroup>();
		[DataMember]
		public ResourceList<GMTextureGroup> TextureGroups { get; private set; } = new ResourceList<GMTextureGroup>();
		[DataMember]
		public ResourceList<GMIncludedFile> IncludedFiles { get; private set; } = new ResourceList<GMIncludedFile>();
    private ResourceDictionary<string, string> mMetaData = new ResourceDictionary<string, string>();

    /// <summary>
    /// Holds every stored resource except folders, audio groups, texture groups and included files.
    /// Options are kept both here and in Options, so removal must clear both.
    /// </summary>
    private readonly List<ResourceBase> storage = new List<ResourceBase>();
    public UndoStack ProjectUndo = new UndoStack();
    /// <summary>
    /// Project-relative file paths to load, each with its sort order. AddOptions appends option
    /// files. LoadUpdate counts completions against this list's Count, and the End state clears it.
    /// </summary>
    internal List<KeyValuePair<string, int>> ResourcePathsToLoad = new List<KeyValuePair<string, int>>();
    /// <summary>
    /// Source project directory for a save that copies files. When non-empty, the save copies the
    /// data files folder, .bat and .sh scripts and each saved resource's files from it. The End
    /// state resets it to empty.
    /// </summary>
    private string mSaveFrom = string.Empty;
    #endregion

    #region Events
    public delegate void ResourceCallback( ResourceBase _res );
    /// <summary>
    /// One delegate type for the per-resource save, so the same body runs inside Parallel.ForEach
    /// and in the sequential extension loop.
    /// </summary>
    private delegate void SaveResourceDelegate( ResourceBase _id );
    public event System.Action OnConfigsChanged;
    public event ActiveConfigCallback OnActiveConfigChanged;
    public event GMProject.ResourceCallback OnResourceAdded;
    public event GMProject.ResourceCallback OnResourceRemoved;
    public event System.Action OnSaveBegin;

    /// <summary>Tells the save-begin listeners, as Save does, when only some resources are saved.</summary>
    public void Throw_OnSaveBegin() { if ( OnSaveBegin != null ) OnSaveBegin(); }

    #endregion

    #region Project Watcher
    /********************************************************************/
    /// <summary>
    /// FilWatcher for this project.
    /// </summary>
    public readonly ProjectFileWatcher Watcher = new ProjectFileWatcher();
    #endregion

    #region Project Specific Resources
    /// <summary>
    /// When true, Save reports success without writing anything, and Rename neither moves the
    /// project file nor marks references dirty.
    /// </summary>
    public bool isReadOnly { get; set; }

		/// <summary>
		/// Json.NET calls this by naming convention; returning false means isDnDProject is never
		/// written into the project file.
		/// </summary>
		public bool ShouldSerializeisDnDProject() {
			return false;
		}

		[DataMember]
    public bool isDnDProject {
      // Derived flag: true exactly when defaultScriptType is GMLVisual. The setter picks GMLVisual
      // or GML and writes the backing field directly, so it raises no change.
      get { return defaultScriptType == eDefaultScriptType.GMLVisual; }
      private set { mDefaultScriptType = value ? eDefaultScriptType.GMLVisual : eDefaultScriptType.GML; }
    }

		[DataMember]
		public eDefaultScriptType defaultScriptType
		{
			get { return this.GetValue<eDefaultScriptType>(mDefaultScriptType); }
			set { this.SetValueAndThrowChange<eDefaultScriptType>(value, ref mDefaultScriptType); }
		}
		[DataMember]
		public bool isEcma
		{
			get { return this.GetValue<bool>(mIsEcma); }
			set { this.SetValueAndThrowChange<bool>(value, ref mIsEcma); }
		}

		[DataMember]
    public GMProjectConfig configs {
      get { return this.GetValue<GMProjectConfig>(mConfigs); }
      set { this.SetValueAndThrowChange< GMProjectConfig >( value, ref mConfigs ); }
    }

		/// <summary>
		/// Flattened on every read into a new list, so editing the returned list does not change
		/// the room order.
		/// </summary>
		public List<GMRoom> RoomOrder {
			get { return GetFlatRoomOrderList(); }
		}

    public GMRoom FirstRoom {
      get { return GetFirstRoom(); }
    }
    /// Hierarchical representation of room order including folders
		[DataMember]
    public ResourceList<GMRoomOrderNode> RoomOrderNodes { get { return mRoomOrderNodes; } private set { mRoomOrderNodes = value; } }

    /// <summary>
    /// Project Meta Data - contains arbitrary key/values
    /// </summary>
		[DataMember]
    public ResourceDictionary<string, string> MetaData {
      get { return mMetaData; }
      // Replacing the whole dictionary marks the project dirty; changing entries in place does not
      // go through this setter.
      set { mMetaData = value; isDirty = true; }
    }

    /// <summary>
    /// Returns _defaultValue when the key is absent. For example, with no "theme" key,
    /// MetaDataValue("theme", "dark") gives "dark", while a stored "light" is returned as is.
    /// </summary>
    public string MetaDataValue( string _key, string _defaultValue = null ) {
      string val = _defaultValue;
      if ( !MetaData.TryGetValue( _key, out val ) )
        return _defaultValue;
      return val;
    }
    #endregion

    #region Project content management
    /********************************************************************/
    /// <summary>
    /// Holds all resource objects by type.
    /// </summary>
    private Dictionary<Type, List<ResourceBase>> m_resourcesByType =
      new Dictionary<Type, List<ResourceBase>>();

		/// <summary>
		/// Keyed by each resource's exact runtime type, so subclasses of T are not included.
		/// Returns the live list, or null rather than an empty list when no resource of that type
		/// was ever stored.
		/// </summary>
		public List<ResourceBase> GetResourcesByType<T>() {
			List<ResourceBase> ret = null;

			m_resourcesByType.TryGetValue(typeof(T), out ret);

			return ret;
		}

		/// <summary>
		/// Same lookup with the type given at run time; null when the type was never stored.
		/// </summary>
		public List<ResourceBase> GetResourcesByType(Type _resType) {
			List<ResourceBase> ret = null;

			this.m_resourcesByType.TryGetValue(_resType, out ret);

			return ret;
		}

		/// <summary>
		/// Creates the list the first time a type is seen. Duplicates are not checked, so adding
		/// the same resource twice lists it twice.
		/// </summary>
		private void AddResourceByType(ResourceBase _resource) {
			Type type = _resource.GetType();

			if (!m_resourcesByType.TryGetValue(type, out List<ResourceBase> loc)) {
				loc = new List<ResourceBase>();

				m_resourcesByType[type] = loc;
			}

			loc.Add(_resource);
		}

		/// <summary>
		/// Emptied lists stay in the dictionary, so GetKnownResourceTypes still reports a type
		/// whose resources were all removed.
		/// </summary>
		private void RemoveResourceByType(ResourceBase _resource) {
			if (m_resourcesByType.TryGetValue(_resource.GetType(), out List<ResourceBase> loc)) {
				loc.Remove(_resource);
			}
		}

		public List<Type> GetKnownResourceTypes() {
			return m_resourcesByType.Keys.ToList();
		}

    #region Name lookup
    /********************************************************************/
    /// <summary>
    /// A lookup for resources keyed on name.
    /// </summary>
    private Dictionary<string, ResourceBase> m_resourceNameLookup =
      new Dictionary<string, ResourceBase>();
		/// <summary>
		/// Hands out the live dictionary, so changes made through it bypass the name bookkeeping
		/// methods below.
		/// </summary>
		public Dictionary<string, ResourceBase> GetNamedResources() {
			return m_resourceNameLookup;
		}

    /// <summary>
    /// Find resource by name
    /// </summary>
    /// <param name="_resName">target name</param>
    /// <returns></returns>
    public ResourceBase FindResourceByName( string _resName, Type _resType = null ) {
      // First tries an exact, case-sensitive key lookup. Only when that fails and a type is given
      // does it scan resources of that exact type case-insensitively. A null name gives null.
      ResourceBase res = null;

      if ( _resName != null ) {
        m_resourceNameLookup.TryGetValue( _resName, out res );
      }

      if (res == null && _resName != null && _resType != null) {
        res = GetResourcesByType(_resType)?.Find(_res => _resName.Equals(_res.name, StringComparison.OrdinalIgnoreCase));
      }
      return res;
    }

    /// <summary>
    /// _name with the first numeric suffix ("_1", "_2", ...) no resource of the project has yet.
    /// </summary>
    public string GetDistinctRenamedResourceName( string _name ) {
      // Tries i = 1, 2, ... until the candidate is not found in the exact name lookup; the loop
      // only ends by returning.
      for ( int i = 1; ; ++i ) {
        string candidate = GetCandidateRenamedName( _name, i );
        if ( FindResourceByName( candidate ) == null ) return candidate;
      }
    }

    /// <summary>The project's particle emitters.</summary>
    public List<ResourceBase> LibraryEmitters => GetResourcesByType<GMPSEmitter>();

    /// <summary>The folder the project file is in.</summary>
    public string pathToResourceFolder => FileIO.FolderName( ProjectInfo.GetProjectPath( this ) );

    /// <summary>The template type a template made from this project records ("game", ...).</summary>
    public string templateType { get; set; }

    /// <summary>
    /// Only unique-name resources take part. The old entry is removed first; if the new name is
    /// already mapped, Add throws and is logged, leaving the old name gone and the new name still
    /// pointing at the other resource.
    /// </summary>
    internal void UpdateResourceNameLookup( ResourceBase _resource, string _oldname, string _newname ) {
      if ( _resource.NameMustBeUnique() ) {
        if ( !string.IsNullOrWhiteSpace( _oldname ) ) m_resourceNameLookup.Remove( _oldname );
				try { m_resourceNameLookup.Add(_newname, _resource); } catch (Exception _e) { MessageIO.ShowDebugInfo("UpdateResourceName duplicate name exception..." + _e.Message); }
      }
    }
    /// <summary>
    /// Returns false only on a duplicate name where neither the new nor the existing resource is a
    /// GMBaseGroup. Room items overwrite silently. A new group keeps the existing entry and reports
    /// true; an existing group is replaced by the new resource.
    /// </summary>
    internal bool AddResourceNameLookup( ResourceBase _resource, bool _isRoomItem = false ) {
      // $GMArt30 names are not automatically guaranteed to be unique - such as names of audio or polys that are instances.
      if ( _resource.NameMustBeUnique() && !string.IsNullOrEmpty( _resource.name ) ) {
        if ( _isRoomItem ) {
          m_resourceNameLookup[ _resource.name ] = _resource;
        } else {
          try {
            m_resourceNameLookup.Add( _resource.name, _resource );
          } catch ( Exception e ) {
            MessageIO.ShowDebugInfo( "AddResourceName duplicate name " + _resource.name + " ... " + e.Message );
            // A group colliding with another name is accepted but left out of the lookup.
            if ( _resource as GMBaseGroup != null ) return true;
            ResourceBase resource = null;
            if ( m_resourceNameLookup.TryGetValue( _resource.name, out resource ) && resource as GMBaseGroup != null ) {
              m_resourceNameLookup[ _resource.name ] = _resource;
              return true;
            }
            return false;
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Removes by the resource's current name, so it must run before a rename changes that name.
    /// </summary>
    internal void RemoveResourceNameLookup( ResourceBase _resource ) {
      if ( _resource.NameMustBeUnique() && !string.IsNullOrEmpty( _resource.name ) )
        m_resourceNameLookup.Remove( _resource.name );
    }
    #endregion

    #endregion

    /// <summary>
    /// True when the project's own file name appears in modifiedFiles, compared case-insensitively.
    /// </summary>
    protected override bool isInterestedInModifications() {
			return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
		}
		protected override bool isInterestedInDeletions() {
			return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
		}

    #region Declarations
    /// <summary>
    /// Both LoadUpdate and SaveUpdate loop until Stopped. Stopped also means idle: isSaving and
    /// Save's busy check both test for it.
    /// </summary>
    private enum ProjectLoadSaveState {
      Begin,
      Resources,
      Patchup,
      End,
      Stopped,
    }

    private ProjectLoadSaveState mLoadSaveState = ProjectLoadSaveState.Stopped;

    /// <summary>
    /// Static and read by AddOptions during every load, so it must be set before any project is
    /// loaded.
    /// </summary>
    public static ILicenseModulesSource LicenseModules { get; set; }

    #region Init / CleanUp
    /********************************************************************/
    /// <summary>
    /// GMProject constructor.
    /// Initializes json version.
    /// </summary>
    public GMProject() {
      // Serialisation version 1.6; Upgrade sets the same value after converting older JSON.
      version = new SerialiseVersion( 1, 6 );
    }

    /// <summary>
    /// Runs after all files are read. Order matters: base, then folders, groups, included files and
    /// stored resources are post-deserialised before options are pruned, room order is repaired and
    /// room nodes are resolved. Projects older than 1.3 get their sort orders rebuilt last, A to Z
    /// with folders first.
    /// </summary>
    public override void PostDeserialise( GMProject _project ) {
      base.PostDeserialise( _project );
      ProjectUndo.Owner = this;

      // Load folders
      foreach ( var folder in Folders ) {
        folder.PostDeserialise( _project );
      }

      // Load audioGroups
      foreach ( var audGroup in AudioGroups ) {
        audGroup.PostDeserialise( _project );
      }

      // Load textureGroups
      foreach ( var texGroup in TextureGroups ) {
        texGroup.PostDeserialise( _project );
      }

      // Load included files
      foreach ( var file in IncludedFiles ) {
        file.PostDeserialise( _project );
        file.parent = this;
      }

      // Load resources into project
      for ( int i = 0; i < storage.Count; i++ ) {
        storage[ i ].PostDeserialise( _project );
      }

      // listify all, we're going to modify ref lists during enumeration
			var optionsToRemove = references.Where(c => c is GMOptionsBase).Select(c => c as GMOptionsBase).ToList();

      // Remove any old project references to options.
      foreach( var opt in optionsToRemove ) RemoveReference( opt );

      // Remove missing or deprecated options, and a repeat of one (the .yyp's link and the options load both list it)
      for ( int i = 0; i < Options.Count; i++ ) {
        // IndexOf finds the first equal entry, so a repeat shows an index below i. For [A, B, A],
        // at i = 2 IndexOf(A) is 0, the second A is removed from Options only, and i-- makes the
        // loop revisit the shifted slot.
        if ( Options[ i ] != null && Options.IndexOf( Options[ i ] ) < i ) {
          Options.RemoveAt( i-- );
        } else if ( Options[ i ] == null || Options[ i ].IsDeprecated ) {
          // Null or deprecated options are dropped from storage too; i-- again keeps the loop from
          // skipping the next entry.
          storage.Remove( Options[ i ] );
          Options.RemoveAt( i );
          i--;
        }
      }

      // Make sure we have a room order node for every room
      RepairRoomOrderNodes();

			// Find matching resources in the room order
			foreach ( GMRoomOrderNode roomOrder in RoomOrderNodes ) {
				roomOrder.PostDeserialise( null );
			}

			// Matches the Upgrade step that writes every weighted entry with order 0 for these
			// versions; the rebuild here gives each container 0, 1, 2, ... in sort order.
			if ( loadedVersion is not null && loadedVersion < "1.3" ) {
				BuildResourceOrder( this, ContainerSorting.AtoZFoldersFirst );
			}
    }

    /// <summary>
    /// Points each collection's Owner back at the project; the collections are null-checked because
    /// deserialisation may leave them unset.
    /// </summary>
    protected override void SetIChangeableOwners() {
      ProjectUndo.Owner = this;

      if ( RoomOrderNodes != null ) RoomOrderNodes.Owner = this;
      if ( AudioGroups != null ) AudioGroups.Owner = this;
      if ( TextureGroups != null ) TextureGroups.Owner = this;
      if ( IncludedFiles != null ) IncludedFiles.Owner = this;
      if ( Options != null ) Options.Owner = this;
      if ( Folders != null ) Folders.Owner = this;
    }

    /// <summary>
    /// Undo commands are only recorded while the project is active.
    /// </summary>
    public override void StoreUndoCommand( IUndoCommand _undo ) {
      // Null commands are ignored, and commands are dropped unless the project is Active, so steps
      // taken while loading never enter the undo stack.
      if ( _undo == null ) return;

      if ( ResourceState.Active == State ) {
        ProjectUndo.StoreUndoCommand( _undo );
      }
    }
    #endregion

    #region Room Internals
    /********************************************************************/
    /// <summary>
    /// Ensures that each room has a RoomOrder Node - some projects, especially old ones
    /// may not have <c>references</c> and <c>RoomOrderNodes</c> lists that have matching entries.
    /// </summary>
    private void RepairRoomOrderNodes() {
      // Drops non-group nodes that lost their room; only the root level is examined here.
      var _i = RoomOrderNodes.Where( _id => _id.roomId == null && !_id.IsGroupNode ).ToList();
      if ( _i.Count != 0 ) {
        foreach ( var i in _i ) RoomOrderNodes.Remove( i );
      }

			var refs = GetResourcesByType<GMRoom>();

			if ( refs != null ) {
        // We need to compare flattened lists of room refs
        var currentRooms = GetFlatRoomOrderList();

        // The repair runs only when the counts differ. Missing rooms get new nodes appended at the
        // end of the root level, and the project is marked dirty.
        if ( refs.Count != currentRooms.Count ) {
          // Each GMRoom has to be present
          var mRefs = currentRooms.Select( _id => _id );
          foreach ( var noderef in refs.Except( mRefs ) ) {
            RoomOrderNodes.Add( new GMRoomOrderNode( noderef as GMRoom ) );
          }

          SetDirty();
        }
      }
    }

    /// <summary>
    /// Adds a named group to the room order, at the root or inside another group.
    /// </summary>
    public GMRoomOrderNode AddRoomOrderGroup( string _name, GMRoomOrderNode _parent = null, int _insertIndex = -1 ) {
      // Returns null when _parent is not a group or the name is empty. An index past the end is
      // clamped: with 3 siblings, index 10 inserts at 3, the end. A negative index appends.
      if ( _parent != null && !_parent.IsGroupNode ) return null;
      if ( string.IsNullOrEmpty( _name ) ) return null;

      GMRoomOrderNode group = new GMRoomOrderNode( _name );
      ResourceList<GMRoomOrderNode> siblings = _parent == null ? mRoomOrderNodes : _parent.children;
      if ( _insertIndex < 0 ) {
        siblings.Add( group );
      } else {
        _insertIndex = System.Math.Min( _insertIndex, siblings.Count );
        siblings.Insert( _insertIndex, group );
      }
      group.parent = _parent;
      Throw_Change( "RoomOrder", null, true );
      return group;
    }

    /// <summary>
    /// Removes a group from the room order; its children move to the root.
    /// </summary>
    public bool RemoveRoomOrderGroup( GMRoomOrderNode _groupNode ) {
      // The children are appended to the end of the root list, not where the group was, even when
      // the group was nested. Returns false when the group is not in its parent's list.
      if ( _groupNode == null || !_groupNode.IsGroupNode ) return false;

      ResourceList<GMRoomOrderNode> siblings = _groupNode.parent?.children ?? mRoomOrderNodes;
      if ( !siblings.Remove( _groupNode ) ) return false;

      foreach ( var child in _groupNode.children ) {
        child.parent = null;
        mRoomOrderNodes.Add( child );
      }
      _groupNode.children.Clear();
      Throw_Change( "RoomOrder", null, true );
      return true;
    }

    /// <summary>
    /// Moves the children of a group directly after it, in the group's own list.
    /// </summary>
    public bool UngroupRoomOrderGroup( GMRoomOrderNode _group ) {
      // Children are inserted at groupIndex + 1 in reverse so they keep their order. A group at 2
      // with children [a, b] gives [..., group, a, b]; the group itself stays, now empty.
      if ( !_group.IsGroupNode ) return false;

      ResourceList<GMRoomOrderNode> siblings = _group.parent == null ? mRoomOrderNodes : _group.parent.children;
      if ( siblings == null ) return false;

      int groupIndex = siblings.IndexOf( _group );
      if ( groupIndex == -1 ) return false;

      for ( int i = _group.children.Count - 1; i >= 0; i-- ) {
        GMRoomOrderNode child = _group.children[ i ];
        siblings.Insert( groupIndex + 1, child );
        child.parent = _group.parent;
      }
      _group.children.Clear();
      Throw_Change( "RoomOrder", null, true );
      return true;
    }

    /// <summary>
    /// Moves a room order node to a new parent and position. Returns the new index or -1.
    /// </summary>
    public int MoveRoomOrder( GMRoomOrderNode _node, GMRoomOrderNode _newParent = null, int _insertIndex = -1 ) {
      // Rejects a non-group parent or moving a node into itself. The node is taken out of its old
      // list before the target index is worked out.
      if ( _newParent != null && !_newParent.IsGroupNode ) return -1;
      if ( (object)_newParent == (object)_node ) return -1;

      ResourceList<GMRoomOrderNode> oldList = _node.parent == null ? mRoomOrderNodes : _node.parent.children;
      if ( oldList == null ) return -1;

      int oldIndex = oldList.IndexOf( _node );
      if ( oldIndex < 0 ) return -1;
      oldList.RemoveAt( oldIndex );

      ResourceList<GMRoomOrderNode> newList = _newParent?.children ?? mRoomOrderNodes;
      // Moving down within the same list shifts the target by the removed entry
      if ( (object)newList == (object)oldList && _insertIndex > 0 && _insertIndex > oldIndex ) _insertIndex--;

      // Worked case: in [a, b, c, d], moving a from 0 to index 3 removes it first, leaving [b, c,
      // d]; the index drops to 2 and the result is [b, c, a, d], which puts a before d as asked.
      if ( _insertIndex < 0 ) {
        newList.Add( _node );
      } else {
        _insertIndex = System.Math.Min( _insertIndex, newList.Count );
        newList.Insert( _insertIndex, _node );
      }
      _node.parent = _newParent;
      Throw_Change( "RoomOrder", null, true );

      // Reports where the node landed: the clamped index, or the last slot when it was appended.
      return _insertIndex >= 0 ? _insertIndex : newList.Count - 1;
    }

    /// <summary>
    /// False when the node is not a group, the name is empty or unchanged; otherwise renames it and
    /// raises a RoomOrder change.
    /// </summary>
    public bool RenameRoomOrderGroup( GMRoomOrderNode _groupNode, string _newName ) {
      if ( !_groupNode.IsGroupNode || string.IsNullOrEmpty( _newName ) || _newName == _groupNode.groupName ) return false;

      _groupNode.groupName = _newName;
      Throw_Change( "RoomOrder", null, true );
      return true;
    }

    /// <summary>
    /// Searches from the root level down.
    /// </summary>
    private bool RemoveFromRoomOrder( GMRoom _room ) {
      if ( _room == null ) return false;
      return RemoveFromRoomOrder( _room, mRoomOrderNodes );
    }

    /// <summary>
    /// Depth-first search that removes only the first node referencing the room, at any depth, and
    /// reports whether one was found.
    /// </summary>
    private bool RemoveFromRoomOrder( GMRoom _room, IList<GMRoomOrderNode> _nodes ) {
      for ( int i = 0; i < _nodes.Count; i++ ) {
        GMRoomOrderNode node = _nodes[ i ];
        if ( node.roomId == _room ) {
          _nodes.RemoveAt( i );
          return true;
        }
        if ( node.children != null && RemoveFromRoomOrder( _room, node.children ) ) return true;
      }
      return false;
    }

    /// <summary>
    /// Each root node adds its room ids in turn through CollectRoomIds, so the result follows root
    /// order.
    /// </summary>
    private List<GMRoom> GetFlatRoomOrderList() {
      List<GMRoom> rooms = new List<GMRoom>();
      foreach ( var node in mRoomOrderNodes ) {
        node.CollectRoomIds( rooms );
      }
      return rooms;
    }

    /// <summary>
    /// A non-group root node returns its room straight away. A group returns its first collected
    /// room, and empty groups are skipped. Gives null when no node yields a room.
    /// </summary>
    private GMRoom GetFirstRoom() {
      foreach ( var node in mRoomOrderNodes ) {
        if ( !node.IsGroupNode ) return node.roomId;

        List<GMRoom> groupRooms = new List<GMRoom>();
        node.CollectRoomIds( groupRooms );
        if ( groupRooms.Any() ) return groupRooms.First();
      }
      return null;
    }
    #endregion

		/// <summary>
		/// Numbers each container's resources 0, 1, 2, ... in the given sort and recurses into
		/// folders, so numbering restarts at 0 inside each folder.
		/// </summary>
		public void BuildResourceOrder(IResourceContainer _container, ContainerSortDelegate _sort) {
			IEnumerable<ResourceBase> resList = _container.GetResources(_sort, false);
			int currentSort = 0;
			foreach (ResourceBase resource in resList) {
				resource.sortOrder = currentSort++;

				if (resource as GMFolder != null) BuildResourceOrder(resource as GMFolder, _sort);
			}
		}


    #region IResource
    /********************************************************************/
    /// <summary>
    /// Returns directory of resource, relative to project.
    /// </summary>
    public override string GetPath(string _name = null) {
      // For example, name "Game" gives "Game.yyp"; with no name at all the result is ".yyp".
      return ( _name ?? name ?? string.Empty ) + ".yyp";
    }

    /// <summary>
    /// The project file sits at the project root, so Rename combines the project folder with an
    /// empty directory.
    /// </summary>
    public override string GetDirectory(string _name = null) {
      return string.Empty;
    }

    /// <summary>
    /// This hosted path is the key PatchupReferences uses, and isInterestedInModifications compares
    /// it. Without a path the parent's answer is used, and with neither the result is empty.
    /// </summary>
    public override string GetHostedFilePath() {
      if ( !string.IsNullOrWhiteSpace( path ) ) return FileIO.GetFileName( path );
      if ( parent != null ) return parent.GetHostedFilePath();
      return string.Empty;
    }

    /// <summary>
    /// Converts project json from older versions to the current layout.
    /// </summary>
    public override string Upgrade( string _object ) {
      // Applies each step whose version is newer than loadedVersion, oldest first. Before 1.1
      // stored configs are dropped. Before 1.3 each resource entry is wrapped as {"id": entry,
      // "order": 0}. Before 1.4 each RoomOrder entry becomes a node {"roomId": entry} under
      // RoomOrderNodes.
      JObject json = JObject.Parse( _object );

      if ( loadedVersion < "1.1" ) {
        json.Remove( "configs" );
      }

      if ( loadedVersion < "1.3" ) {
        // Resources became weighted entries
        JArray oldResources = json[ "resources" ] as JArray;
        JArray newResources = new JArray();
        int order = 0;
        foreach ( JObject entry in oldResources ) {
          JObject weight = new JObject();
          weight[ "id" ] = entry;
          weight[ "order" ] = JToken.FromObject( order );
          newResources.Add( weight );
        }
        json[ "resources" ] = newResources;
      }

      if ( loadedVersion < "1.4" ) {
        // The flat room order became a list of nodes
        JArray oldRoomOrder = json[ "RoomOrder" ] as JArray;
        JArray roomOrderNodes = new JArray();
        foreach ( JObject room in oldRoomOrder ) {
          JObject node = new JObject();
          node[ "roomId" ] = room;
          roomOrderNodes.Add( node );
        }
        json[ "RoomOrderNodes" ] = roomOrderNodes;
      }

      // After conversion the version becomes 1.6, and resourceVersion is written as a string into
      // the JSON.
      version = new SerialiseVersion( 1, 6 );
      json[ "resourceVersion" ] = resourceVersion.ToString();
      return JsonConvert.SerializeObject( json, JSONSerialiseInfo.DefaultSettings );
    }

    /// <summary>
    /// Renames the project, moving its project file when it exists on disk.
    /// </summary>
    protected override bool Rename( string _newName ) {
      // Returns true without touching disk when the name is unchanged, unset, or the project is
      // neither active nor loading. A validator rejection returns false. Otherwise the .yyp is
      // moved, replacing any file already at the new name, and the recorded project path is
      // renamed. References are marked dirty and a save is requested unless the project is
      // read-only.
      bool renamed = true;
      if ( _newName == name ) return true;

      if ( string.IsNullOrEmpty( name ) ) return renamed;
      if ( !IsActive && State != ResourceState.Loading ) return renamed;

      // Paths come from project while active and from this instance while loading.
      GMProject pathOwner = IsActive ? project : this;
      ValidateResourceName validator = ( SerialiseInfo.GetMetaData( GetType().Name ) as ResourceMetaData )?.nameValidator;

      if ( validator != null && !validator( this, _newName, true ) ) {
        renamed = false;
      } else if ( name != null && !string.IsNullOrEmpty( path ) && !isReadOnly ) {
        string projectDir = FileIO.FolderName( ProjectInfo.GetProjectPath( pathOwner ) );
        string oldFile = FileIO.PathCombine( projectDir, GetDirectory( name ), GetPath( name ) );
        string newFile = FileIO.PathCombine( projectDir, GetDirectory( _newName ), GetPath( _newName ) );
        if ( FileIO.CheckFileExists( oldFile ) ) {
          if ( FileIO.CheckFileExists( newFile ) ) FileIO.DeleteFile( newFile );
          if ( !FileIO.CheckFolderExists( FileIO.FolderName( newFile ) ) ) FileIO.CreateFolder( FileIO.FolderName( newFile ) );
          FileIO.MoveFile( oldFile, newFile );
        }
      }

      if ( renamed ) {
        ProjectInfo.RenameProjectPath( this, _newName );
        if ( !isReadOnly ) {
          foreach ( ResourceBase reference in references ) reference.SetDirty();
          FileIO.RequestProjectSave();
        }
      }

      return renamed;
    }
    #endregion

    /// <summary>
    /// Matches the exact runtime type only, so a subclass of T is not returned; null when none is
    /// present.
    /// </summary>
    public T GetOptions<T>() where T : GMOptionsBase {
      foreach ( var opt in Options ) {
        if ( typeof( T ) == opt.GetType() ) {
          return opt as T;
        }
      }
      return null;
    }

    /// <summary>
    /// Returns all resources owned by Project. Loops recursively 
    /// through containers and returns all sub resources
    /// </summary>
    public IEnumerable<ResourceBase> GetProjectResources(ContainerSortDelegate _sort, bool _recursive) {
      // Weighted resources come first, then included files. A recursive call adds container
      // contents, folders, texture groups and audio groups. The project is appended last, and
      // _sort gets the whole list. Options are never included.
      List<ResourceBase> ret = new List<ResourceBase>();

      foreach ( var r in resources ) ret.Add( r.id );
			foreach ( var f in IncludedFiles ) ret.Add( f as ResourceBase );

      if ( _recursive ) {
        foreach ( var r in resources ) {
					ResourceBase res = r.id;
          if (res is IResourceContainer) {
            ret.AddRange( ( res as IResourceContainer ).GetResources( ContainerSorting.None, _recursive ) );
          }
        }

        foreach ( var f in Folders ) ret.Add( f as ResourceBase );
        foreach ( var t in TextureGroups ) ret.Add( t );
        foreach ( var ag in AudioGroups ) ret.Add( ag );
      }

			// Make sure to add the project directly - this covers dummy projects for export


			ret.Add(this as ResourceBase);

			return _sort(ret);
		}

    /// <summary>
    /// Returns a new list built at call time: the project first, then folders, texture groups,
    /// audio groups, included files, options and weighted resources. PatchReferences uses it as its
    /// default set.
    /// </summary>
    private IEnumerable<ResourceBase> ResourcesToPatch() {
      List<ResourceBase> tmp = new List<ResourceBase>() {
        this
      };

      foreach ( var f in Folders ) tmp.Add( f );
      foreach ( var t in TextureGroups ) tmp.Add( t );
      foreach ( var ag in AudioGroups ) tmp.Add( ag );
      foreach ( var inc in IncludedFiles ) tmp.Add( inc );
      tmp.AddRange( Options );
      foreach ( var r in resources ) tmp.Add( r.id );

      return tmp;
    }

    /// <summary>
    /// Only storage is searched, so a file handled by a folder, group or included file is not found
    /// here.
    /// </summary>
    public bool ContainsFile( string _platformSafeFile ) {
      foreach ( var toLoad in storage ) {
        if ( toLoad.HandlesFile( _platformSafeFile ) ) return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the first stored resource whose HandlesFile accepts the path, or null.
    /// </summary>
    public ResourceBase GetContainingResource( string _platformSafeFile ) {
      foreach ( var toLoad in storage ) {
        if ( toLoad.HandlesFile( _platformSafeFile ) ) return toLoad;
      }

      return null;
    }

    /// <summary>
    /// Checks whether the resource is held in the collection matching its type.
    /// </summary>
    public bool StorageContains( ResourceBase _res ) {
      // Groups and included files are matched by exact type and options by subclass, each in its
      // own collection. Everything else, folders included, is checked against storage, which holds
      // no folders.
      if ( _res.GetType() == typeof( GMAudioGroup ) ) return AudioGroups?.Find( x => x == _res ) != null;
      if ( _res.GetType() == typeof( GMTextureGroup ) ) return TextureGroups?.Find( x => x == _res ) != null;
      if ( _res.GetType() == typeof( GMIncludedFile ) ) return IncludedFiles?.Find( x => x == _res ) != null;
      if ( _res.GetType().IsSubclassOf( typeof( GMOptionsBase ) ) ) return Options?.Find( x => x == _res ) != null;
      if ( storage == null ) return false;
      return storage.Contains( _res );
    }

    #region Folder Management
    /// <summary>
    /// Adds resource to the appropriate managed collections but doesn't
    /// add it to the project references. Used to adopt resources directly 
    /// </summary>
    public bool AddResourceToStorage( ResourceBase _resource, bool _isRandom = true ) {
      // Routes by type. Folders are refused when one with the same path exists, and audio and
      // texture groups when one with the same name exists; included files are never refused.
      // Options go into storage and Options; all others go into storage, the weighted list and the
      // type index.
      if ( _resource as GMFolder != null ) {
        var folder = _resource as GMFolder;
        // A new folder with _isRandom gets the next sort order after its siblings.
        if ( _isRandom ) folder.sortOrder = NextOrderIndex( _resource );
        if ( Folders.Find( x => x.path == _resource.path ) == null ) {
          Folders.Add( folder );
        } else {
          return false;
        }
      } else if ( _resource as GMAudioGroup != null ) {
        if ( AudioGroups.Find( x => x.name == _resource.name ) == null ) {
          AudioGroups.Add( _resource as GMAudioGroup );
        } else {
          return false;
        }
      } else if ( _resource as GMTextureGroup != null ) {
        if ( TextureGroups.Find( x => x.name == _resource.name ) == null ) {
          TextureGroups.Add( _resource as GMTextureGroup );
        } else {
          return false;
        }
      } else if ( _resource as GMIncludedFile != null ) {
        IncludedFiles.Add( _resource as GMIncludedFile );
      } else if ( _resource.GetType().IsSubclassOf( typeof( GMOptionsBase ) ) ||
        ( _resource as DummyResource != null && ( _resource as DummyResource ).originalType.EndsWith( "Options" ) ) ) {
        storage.Add( _resource );
        Options.Add( _resource as GMOptionsBase );
      } else {
        storage.Add( _resource );
        // With _isRandom false (as during load) the entry gets order 0 and sortOrder -1;
        // LoadUpdate then sets sortOrder from the path list.
        _resource.sortOrder = -1;
        if ( !_isRandom ) {
          var resWeight = new ResourceWeight( _resource, 0 );
          resources.Add( resWeight );
        } else {
          // Otherwise sortOrder is one past the highest among siblings, e.g. 5 when the largest is
          // 4. The entry is inserted at a random index from 0 to Count - 1, or at 0 when the list
          // is empty.
          int currentSortOrder = NextOrderIndex( _resource );
          int randIndex = mRand.Next( resources.Count );
          var resWeight = new ResourceWeight( _resource, currentSortOrder );
          resources.Insert( randIndex, resWeight );
          _resource.sortOrder = currentSortOrder;
        }

        // All other resource types
        AddResourceByType( _resource );
      }

      // Ensure we don't pick this up as a change - it has just been read from json
      _resource.UndoSuppressed = true;

      // The project is assigned before the name check so that listeners and AddedToProject see the
      // resource already owned.
      _resource.project = this;

      SetDirty();

      // Patchups may result in bad name references that break on add
      if ( !AddResourceNameLookup( _resource ) ) { //  handle it
        _resource.UndoSuppressed = false;
        return false;
      }

      if ( OnResourceAdded != null ) OnResourceAdded( _resource );

      // We need to hold off assigning owners to sub resources like animated textures
      // until after the project is loaded or we get nasty recursion
      if ( ProjectInfo.Loading == null ) {

        // Every room needs to be in the RoomOrder
        if ( _resource as GMRoom != null ) {
          GMRoomOrderNode newNode = new GMRoomOrderNode( _resource as GMRoom );
          mRoomOrderNodes.Add( newNode );
          Throw_Change( "RoomOrder", null, true );
        }

        if ( _isRandom ) _resource.AddedToProject( this );
      }

      Watcher?.AddResource( _resource );

      _resource.UndoSuppressed = false;

      return true;
    }

    /// <summary>
    /// Removes resource from storage and managed collections without adjusting references
    /// or notifications
    /// </summary>
    public bool RemoveResourceFromStorage( ResourceBase _res ) {
      // Touches neither the weighted list nor the name lookup. ImportResources calls this before
      // RemoveResource, because RemoveResource drops the weighted entry only once the resource is
      // out of storage.
      if ( _res == null ) return false;

      bool ret = false;
      if ( _res.GetType() == typeof( GMFolder ) ) {
        ret = Folders.Remove( _res as GMFolder );
      } else if ( _res.GetType() == typeof( GMAudioGroup ) ) {
        ret = AudioGroups.Remove( _res as GMAudioGroup );
      } else if ( _res.GetType() == typeof( GMIncludedFile ) ) {
        ret = IncludedFiles.Remove( _res as GMIncludedFile );
      } else if ( _res.GetType() == typeof( GMTextureGroup ) ) {
        ret = TextureGroups.Remove( _res as GMTextureGroup );
      } else if ( _res.GetType().IsSubclassOf( typeof( GMOptionsBase ) ) ) {
        // Options must be removed from both collections
        ret = storage.Remove( _res );
        if ( ret ) Options.Remove( _res as GMOptionsBase );
      } else if ( ret = storage.Remove( _res ) ) RemoveResourceByType( _res );

      if ( ret ) {
        // The event, watcher removal, dirty flag and room order removal all run only when a
        // collection really held the resource.
        if ( OnResourceRemoved != null ) OnResourceRemoved( _res );
        Watcher.DeleteResource(_res);

        SetDirty();

        if ( _res as GMRoom != null && RemoveFromRoomOrder( _res as GMRoom ) ) {
          Throw_Change( "RoomOrder", null, true );
        }
      }

      return ret;
    }

    /// <summary>
    /// Paths whose files did not exist at load time. This list and ErroredResources are cleared at
    /// the start of each load.
    /// </summary>
    public List<string> MissingResources = new List<string>();
    /// <summary>
    /// Paths that could not be read or parsed during load.
    /// </summary>
    public List<string> ErroredResources = new List<string>();
    public List<string> LostResources = new List<string>();

    /// <summary>
    /// Rejects the project itself, a resource already parented here, and blank names. While loading
    /// or converting it only reparents, with no validation and no AddReference. Otherwise folders
    /// need a valid folder name and unique-name resources a name not taken by the same type. Then
    /// the resource leaves its old parent before AddReference.
    /// </summary>
    public bool AddResource( ResourceBase _res ) {
      if ( _res == this ) return false;  // can't add project to project
      if ( _res.parent == this ) return false; // don't try to re-add, we'll get i.e. duplicate options
      if ( string.IsNullOrWhiteSpace( _res.name ) ) return false; // I don't believe we can have anonymous resource adds

      if ( ProjectInfo.Loading != null || ProjectInfo.Converting ) {
        if ( _res.parent == this ) return true;
        if ( _res.parent != null ) _res.parent.RemoveReference( _res );
        _res.parent = this;
        SetDirty();
        return true;
      }

      bool isValid = true;

      if ( _res as GMFolder != null ) {
        isValid = CoreValidation.CheckValidFolderName( this, _res.name );
      } else if ( _res.NameMustBeUnique() ) {
        var resTest = FindResourceByName( _res.name, _res.GetType() );
        isValid = ( resTest == null );
      }

      if ( !isValid ) return false;

      if ( _res.parent != null ) _res.parent.RemoveReference( _res );

      if ( AddReference( _res ) ) {
        _res.parent = this;
        SetDirty();
        return true;
      } else {
        return false;
      }
    }

    /// <summary>
    /// Always returns true for non-null input. The weighted entry is removed only when the resource
    /// is no longer in storage, so sub resources keep their collections.
    /// </summary>
    public bool RemoveResource( ResourceBase _res ) {
      if ( _res == null ) return false;
      RemoveReference( _res );

      // Only remove from resources list if it's not in storage
      // i.e. if it's a sub resource we don't remove from collections
      if ( !storage.Contains( _res ) ) {
        int idx = resources.FindIndex( _resWeight => _resWeight.id == _res );
        if ( idx != -1 ) resources.RemoveAt( idx );
      }
      _res.parent = null;
      SetDirty();
      return true;
    }

    public void Throw_ResourceRemoved( ResourceBase _res ) {
      if ( OnResourceRemoved != null ) OnResourceRemoved( _res );
    }

    public bool GetResource( string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res ) {
      // Same lookup with the project itself allowed as a match.
      return GetResource( _resourceName, _resourcePath, _recursive, out _res, true );
    }

    public bool GetResource( string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res, bool _includeProject ) {
      // && binds tighter than ||, so the project's own name matches only with _includeProject set
      // and a blank or equal path. The names "texturegroups", "audiogroups" and the data files
      // folder return the project for any path.
      if ( "folders" == _resourceName && _resourcePath == "folders" ||
        "texturegroups" == _resourceName ||
        "audiogroups" == _resourceName ||
        DataFilesDir == _resourceName || _resourceName == name && _includeProject != false && ( string.IsNullOrWhiteSpace( _resourcePath ) || _resourcePath == path ) ) {
        _res = this;
        return true;
      }

      List<ResourceBase> sel = new List<ResourceBase>();

      #region Folders
      // A folder must match by name and have a hosted path starting with _resourcePath.
      IEnumerable<ResourceBase> resolve = Folders.Where( c => c?.name == _resourceName ).Where( c => {
        if ( string.IsNullOrWhiteSpace( _resourcePath ) ) return true;
        return c.GetHostedFilePath().StartsWith( _resourcePath );
      } );
      if ( resolve.Any() ) {
        // Once any folder has that name, the answer is decided here: it must have a hosted path
        // equal to _resourcePath plus ".yy" (e.g. "folders/A" needs "folders/A.yy"), or the call
        // returns false without searching other collections.
        var exact = resolve.Where( c => c?.GetHostedFilePath() == _resourcePath + ".yy" );
        if ( exact.Any() ) {
          _res = exact.First();
          return true;
        } else {
          _res = null;
          return false;
        }
      }
      #endregion
      #region TextureGroups
      // Groups, included files and options need an exact hosted path, or any path when
      // _resourcePath is blank; the first match wins.
      resolve = TextureGroups.Where( c => c?.name == _resourceName ).Where( c => {
        if ( string.IsNullOrWhiteSpace( _resourcePath ) ) return true;
        return c?.GetHostedFilePath() == _resourcePath;
      } );
      if ( resolve.Any() ) {
        _res = resolve.First();
        return true;
      }
      #endregion
      #region AudioGroups
      resolve = AudioGroups.Where( c => c?.name == _resourceName ).Where( c => {
        if ( string.IsNullOrWhiteSpace( _resourcePath ) ) return true;
        return c?.GetHostedFilePath() == _resourcePath;
      } );
      if ( resolve.Any() ) {
        _res = resolve.First();
        return true;
      }
      #endregion
      #region IncludedFiles
      resolve = IncludedFiles.Where( c => c?.name == _resourceName ).Where( c => {
        if ( string.IsNullOrWhiteSpace( _resourcePath ) ) return true;
        return c?.GetHostedFilePath() == _resourcePath;
      } );
      if ( resolve.Any() ) {
        _res = resolve.First();
        return true;
      }
      #endregion
      #region Options
      resolve = Options.Where( c => c?.name == _resourceName ).Where( c => {
        if ( string.IsNullOrWhiteSpace( _resourcePath ) ) return true;
        return c?.GetHostedFilePath() == _resourcePath;
      } );
      if ( resolve.Any() ) {
        _res = resolve.First();
        return true;
      }
      #endregion
      #region resources
      // Weighted resources are searched last, with the same name and path rule.
      resolve = resources.Where( c => {
        if ( c.id?.name == _resourceName ) {
          if ( string.IsNullOrWhiteSpace( _resourcePath ) ) return true;
          return ( c.id?.GetHostedFilePath() == _resourcePath );
        } else {
          return false;
        }
      } ).Select( c => c.id );

      if ( !resolve.Any() ) {
        // Should we recurse
        if ( _recursive ) {
          // With recursion, other projects among the references are asked in turn, stopping at the
          // first one that finds it.
          resolve = references.Where( c => c.GetType() == typeof( GMProject ) && c != this );
          ResourceBase testRef = null;
          foreach ( GMProject p in resolve ) {
            if ( p.GetResource( _resourceName, _resourcePath, _recursive, out testRef ) ) break;
          }

          if ( testRef != null ) {
            _res = testRef;
            return true;
          }

          foreach ( ResourceBase selected in sel ) {
            IResourceContainer rcontainer = selected as IResourceContainer;
            if ( rcontainer != null && rcontainer.GetResource( _resourceName, _resourcePath, _recursive, out testRef ) ) break;
          }

          if ( testRef != null ) {
            _res = testRef;
            return true;
          }
        }

        _res = null;
        return false;
      }
      #endregion

      _res = resolve.First();
      return true;
    }
    #endregion

    #region Value Linking
    /// <summary>
    /// Realises instances of <paramref name="_res"/> as values of properties and fields that declare their type.
    /// </summary>
    /// <param name="_res">Resource to be patched</param>
    /// <param name="_resources">List of resource locators</param>
    private void PatchInnerRefs( ResourceBase _res, Dictionary<string, List<ResourceLocator>> _resources ) {
      // For each name in the table, the target is resolved through this resource as a container
      // with its hosted path, or is the resource itself when the name equals its own. Each locator
      // is then tried as a property, then a field, then a list slot. Returns early with only a log
      // when more than one name is queued but the resource is no container.
      IResourceContainer container = _res as IResourceContainer;
      if ( container == null && 1 < _resources.Count ) {
        MessageIO.ShowDebugInfo( "Subresources found but no container? " + _res.name );
        return;
      }

      foreach ( KeyValuePair<string, List<ResourceLocator>> res in _resources ) {
        if ( res.Key != _res.name ) {
          ResourceBase newRes = null;

          if ( container.GetResource( res.Key, _res.GetHostedFilePath(), true, out newRes ) ) {
            for ( int i = 0; i < res.Value.Count; ++i ) {
              var prop = res.Value[ i ].GetProperty();
              if ( prop != null ) {
                // IsSubclassOf ignores interfaces, so a property typed as an interface the
                // resource implements is not filled.
                if ( newRes.GetType() == prop.Item2?.PropertyType || newRes.GetType().IsSubclassOf( prop.Item2?.PropertyType ) ) { prop.Item2.SetValue( prop.Item1, newRes ); continue; }
              }

              var field = res.Value[ i ].GetField();
              if ( field != null ) {
                if ( newRes.GetType() == field.Item2?.FieldType || newRes.GetType().IsSubclassOf( field.Item2?.FieldType ) ) { field.Item2.SetValue( field.Item1, newRes ); continue; }
              }

              var index = res.Value[ i ].GetListIndex();
              if ( index != null ) {
                // The slot's element type is taken from the list's first generic argument, and a
                // resource of another type leaves the slot as it is.
                if ( newRes.GetType() != index.Item1?.GetType().GenericTypeArguments[0] && !newRes.GetType().IsSubclassOf( index.Item1?.GetType().GenericTypeArguments[0] ) ) continue;
                index.Item1[ index.Item2 ] = newRes;
                continue;
              }
            }
          } else {
            // An unresolved name is logged, and its locators stay unset.
            MessageIO.ShowDebugInfo( "Subresource not found " + res.Key + " on " + _res.name );
          }
        } else {
          for ( int i = 0; i < res.Value.Count; ++i ) {
            var prop = res.Value[ i ].GetProperty();
            if ( prop != null ) {
              if ( _res.GetType() == prop.Item2?.PropertyType || _res.GetType().IsSubclassOf( prop.Item2?.PropertyType ) ) { prop.Item2.SetValue( prop.Item1, _res ); continue; }
            }

            var field = res.Value[ i ].GetField();
            if ( field != null ) {
              if ( _res.GetType() == field.Item2?.FieldType || _res.GetType().IsSubclassOf( field.Item2?.FieldType ) ) { field.Item2.SetValue( field.Item1, _res ); continue; }
            }

            var index = res.Value[ i ].GetListIndex();
            if ( index != null ) {
              if ( _res.GetType() != index.Item1?.GetType().GenericTypeArguments[0] && !_res.GetType().IsSubclassOf( index.Item1?.GetType().GenericTypeArguments[0] ) ) continue;
              index.Item1[ index.Item2 ] = _res;
              continue;
            }
          }
        }
      }
    }

		/// <summary>
		/// Pending links keyed first by the hosted file path used to resolve them, then by target
		/// name, holding the places to write the found resource. Entries are removed as they are
		/// patched.
		/// </summary>
		public Dictionary<string, Dictionary<string, List<ResourceLocator>>> PatchupReferences = new Dictionary<string, Dictionary<string, List<ResourceLocator>>>();
		/// <summary>
		/// Old to new keys for PatchupReferences, applied at the start of PatchReferences and then
		/// cleared.
		/// </summary>
		private Dictionary<string, string> PatchupRedirects = new Dictionary<string, string>();

    public void PreparePatchup() {
      m_bPatchingDone = false;
    }

    /// <summary>
    /// Called after loading or importing a project, resolves any outstanding cross reference that might have occurred
    /// </summary>
    /// <param name="_toPatch"></param>
    public void PatchReferences(IEnumerable<ResourceBase> _toPatch = null) {
      // Returns at once when nothing is queued, leaving redirects in place. Redirects are applied
      // to the loading project's table first, then the project's own entry is patched, then each
      // resource's entry by hosted path. Keys with no matching resource stay queued.
      if ( PatchupReferences.Count == 0 ) return;

      IEnumerable<ResourceBase> toPatch = _toPatch ?? ResourcesToPatch();

      Dictionary<string, List<ResourceLocator>> pendingRefs;

      // Handle any file redirect
      foreach ( KeyValuePair<string, string> redirects in PatchupRedirects ) {
        if ( ProjectInfo.Loading.PatchupReferences.TryGetValue( redirects.Key, out pendingRefs ) ) {
          ProjectInfo.Loading.PatchupReferences.Add( redirects.Value, pendingRefs );
          ProjectInfo.Loading.PatchupReferences.Remove( redirects.Key );
        }
      }

      #region Handle Project-Level redirects - i.e. renamed parents etc
      if ( PatchupReferences.TryGetValue( path, out pendingRefs ) ) {
        PatchInnerRefs( this, pendingRefs );
        PatchupReferences.Remove( path );
      }
      #endregion

      foreach ( ResourceBase r in toPatch ) {
        if ( r == null ) continue;
        // The project's own entry was handled above; skipping resources that share its path avoids
        // patching that entry twice.
        if ( r.GetHostedFilePath() == path ) continue;

        if ( PatchupReferences.TryGetValue( r.GetHostedFilePath(), out pendingRefs ) ) {
          PatchInnerRefs( r, pendingRefs );
          PatchupReferences.Remove( r.GetHostedFilePath() );
        }
      }
      PatchupRedirects.Clear();
    }

    /// <summary>
    /// Finds a resource in the project. Assumes the external resource is a GMProject.
    /// </summary>
    /// <param name="_name"></param>
    /// <param name="_path"></param>
    /// <returns></returns>
    public ResourceBase FindResource( string _name, string _path ) {
      // Tries the direct link resolution first, then a full recursive scan needing both an equal
      // name and an equal hosted path; null when neither finds it.
      ResourceBase foundRes = ResolveResourceLink( new ResourceLinkTarget { name = _name, path = _path } );
      if ( foundRes != null ) return foundRes;

      foundRes = GetProjectResources( ( IEnumerable<ResourceBase> _in ) => { return _in.Where( r => r?.name == _name && r?.GetHostedFilePath() == _path ); }, true ).FirstOrDefault();
      if ( foundRes != null ) return foundRes;

      return null;
    }

    /// <summary>
    /// Example: a locator for target "a" found through file "x.yy" is stored at
    /// PatchupReferences["x.yy"]["a"]. Each call appends to that list, and the lock keeps
    /// concurrent calls from corrupting the nested dictionaries.
    /// </summary>
    internal void AddIdReferenceLink( ResourceLocator _source, string _name, string _path ) {
      if ( m_bPatchingDone ) return;

      lock ( PatchupReferences ) {
        Dictionary<string, List<ResourceLocator>> fileProps = null;
        if ( !PatchupReferences.TryGetValue( _path, out fileProps ) ) fileProps = new Dictionary<string, List<ResourceLocator>>();

        List<ResourceLocator> entries = null;
        if ( !fileProps.TryGetValue( _name, out entries ) ) entries = new List<ResourceLocator>();

        entries.Add( _source );

        fileProps[ _name ] = entries;
        PatchupReferences[ _path ] = fileProps;
      }
    }

    internal void AddIdReferenceRedirect( string _oldKey, string _newKey ) {
      PatchupRedirects[ _oldKey ] = _newKey;
    }
    #endregion

    #region Loading and Saving
    /// <summary>
    /// Determines if a save or load is in progress.
    /// </summary>
    public bool isSaving {
      // True during loads as well as saves, since both use the same state field.
      get { return ( mLoadSaveState != ProjectLoadSaveState.Stopped ); }
    }

    /// <summary>
    /// Project load function, must be called from RunLoadSave.
    /// </summary>
    /// <param name="_onSuccess">Callback for when the load is successful.</param>
    /// <param name="_onUpdate">Callback for load progress updates.</param>
    /// <param name="_onFailed">Callback for load failures.</param>
    private void LoadUpdate( OnLoadSaveSuccess _onSuccess, OnLoadSaveUpdate _onUpdate, OnLoadSaveFailed _onFailed ) {

      // Runs on the caller's thread until the state is Stopped. The Resources state starts one
      // reader task and drains its bag, moving on only when every listed path has a completion
      // entry. Patchup then resolves references and post-deserialises, and End fixes stray parents
      // and reports success.
      float lastProgress = 0;

      string directory = ProjectInfo.GetProjectPath( this );
      if ( string.IsNullOrWhiteSpace( directory ) ) directory = path;
      directory = FileIO.FolderName( directory );

      MissingResources.Clear();
      ErroredResources.Clear();

      Watcher?.AddResource( this );

      List<KeyValuePair<bool, string>> filesComplete = new List<KeyValuePair<bool, string>>();
      bool readingResources = false;
      m_bPatchingDone = false;

      ConcurrentBag<SResLoad> readBag = new ConcurrentBag<SResLoad>();
      bool bReadComplete = false;

			// Folders are sorted by path and deduplicated before loading, keeping the first folder
			// for each path.
			var theFolders = Folders.ToList();
			theFolders.Sort((a, b) => a.path.CompareTo(b.path));
			Folders = new ResourceList<GMFolder>(theFolders.DistinctBy(f => f.path).ToList());

			try {
        while ( ProjectLoadSaveState.Stopped != mLoadSaveState ) {
          switch ( mLoadSaveState ) {
            case ProjectLoadSaveState.Begin:
              // The weighted list is emptied because every stored resource is re-added from its
              // file.
              resources.Clear();
              mLoadSaveState = ProjectLoadSaveState.Resources;
              break;

            case ProjectLoadSaveState.Resources:
              if ( !readingResources ) {
                // The reader adds option files to the path list, then reads each file. Missing and
                // unreadable files still add a failed completion, so the completion count can
                // reach the total.
                Task reads = new Task( () => {
                  // Options are flagged as non existent if the project predates them, so add any matching options to load path
                  AddOptions( directory );

                  foreach ( KeyValuePair<string, int> loadInfo in ResourcePathsToLoad ) {
                    string loadPath = loadInfo.Key;
                    string resJson="";
                    try {
                      string resPath = FileIO.PathCombine( directory, loadPath );
                      if ( !FileIO.CheckFileExists( resPath ) ) {
                        lock ( MissingResources ) MissingResources.Add( loadPath );
                        lock ( filesComplete ) filesComplete.Add( new KeyValuePair<bool, string>( false, loadPath ) );
                        continue;
                      }

                      resJson = FileIO.ReadTextFile( resPath );

                      if ( resJson == null ) {
                        MessageIO.ShowDebugInfo( "Could not load file: " + loadPath );
                        lock ( ErroredResources ) ErroredResources.Add( loadPath );
                        lock ( filesComplete ) filesComplete.Add( new KeyValuePair<bool, string>( false, loadPath ) );
                        continue;
                      }

                      lock ( readBag ) readBag.Add( new SResLoad( resJson, loadPath, loadInfo.Value ) );
                    } catch ( Exception _e ) {
                      Debugger.Break();
                      MessageIO.ShowDebugInfo( string.Format( "Exception reading file: {0} :{1}", loadPath, _e.Message ) );
                      lock ( ErroredResources ) ErroredResources.Add( loadPath );
                      lock ( filesComplete ) filesComplete.Add( new KeyValuePair<bool, string>( false, loadPath ) );
                    }
                  }

                  // Set under the same lock the drain uses, so the drain loop sees it only after
                  // the final Add.
                  lock ( readBag ) bReadComplete = true;
                } );
                reads.Start();

                readingResources = true;
              }

              // Keeps draining until the reader has finished and the bag is empty.
              while ( !bReadComplete || !readBag.IsEmpty ) {
                SResLoad read = null;
                lock ( readBag ) readBag.TryTake( out read );
                if ( read != null ) {
                  string js = read.json;
                  string resPath = read.resPath;
                  int sortOrder = read.sortOrder;
                  try {
                    // Deserialised on this thread; the resource's Load then adds it to storage
                    // without random placement and restores its sort order from the path list.
                    ResourceBase resBase = JsonConvert.DeserializeObject<ResourceBase>( js, JSONSerialiseInfo.DefaultSettings );
                    resBase.Load(resPath, ( ResourceBase _success ) => {
                      lock (resources) {
                        if (!AddResourceToStorage(resBase, false)) {
                          Debugger.Break();
                          MessageIO.ShowDebugInfo("Project already has this resource: " + resBase.name);
                        }
                        resBase.sortOrder = sortOrder;
                      }
                      lock ( filesComplete ) filesComplete.Add( new KeyValuePair<bool, string>( true, resPath ) );
                    }, ( ResourceBase _update, float _progress ) => {
                      return;
                    }, ( ResourceBase _failed ) => {
                      lock ( filesComplete ) filesComplete.Add( new KeyValuePair<bool, string>( false, resPath ) );
                    } );
                  } catch ( Exception _exc ) {
                    Debugger.Break();
                    MessageIO.ShowDebugInfo( "Exception loading json: " + js + _exc.Message );
                    lock ( ErroredResources ) ErroredResources.Add( resPath );
                    lock ( filesComplete ) filesComplete.Add( new KeyValuePair<bool, string>( false, resPath ) );
                  }

                  // Loading takes the first 85% of progress: 17 of 20 files gives 0.85 × 17/20 =
                  // 0.7225. Patchup reports 0.9 and End reports 1.0, and only increases are
                  // reported.
                  float progress = ( (float)filesComplete.Count / (float)ResourcePathsToLoad.Count ) * 0.85f;
                  if ( lastProgress < progress ) {
                    lastProgress = progress;
                    if ( _onUpdate != null ) _onUpdate( this, progress );
                  }
                }
              }

              lock ( filesComplete ) {
                // Until every path has an entry, the state stays Resources and the outer loop
                // drains again; the reader is not restarted because readingResources is already
                // true.
                if ( filesComplete.Count == ResourcePathsToLoad.Count ) {
                  mLoadSaveState = ProjectLoadSaveState.Patchup;
                }
              }
              break;

            case ProjectLoadSaveState.Patchup:
							// PatchReferences removes what it resolves, so an import load
							// snapshots the table first and puts it back afterwards;
							// ImportResources later copies the source project's table.
							Dictionary<string, Dictionary<string, List<ResourceLocator>>> importRefs = null;
							if (ProjectInfo.ImportLoad) {
								importRefs = new Dictionary<string, Dictionary<string, List<ResourceLocator>>>(PatchupReferences);
							}
							PatchReferences();
              m_bPatchingDone = true;
              if ( _onUpdate != null ) _onUpdate( this, 0.9f );

              // Cleared before PostDeserialise, so only repairs made there (such as a room order
              // fix) leave the project dirty.
              isDirty = false;
              PostDeserialise( this );
            
							if (ProjectInfo.ImportLoad) {
								PatchupReferences = importRefs;
							}
              
              mLoadSaveState = ProjectLoadSaveState.End;
              break;

            case ProjectLoadSaveState.End:
              // The path list is cleared once used, so a later load starts from paths added
              // afresh.
              ResourcePathsToLoad.Clear();

              // Robustness to older projects - we have a bug somewhere that's setting some stray resources to null parent
              foreach ( var p in GetProjectResources( ContainerSorting.None, false ) ) {
                if ( p.parent == null && p != this ) {
                  p.parent = this;
                  MessageIO.ShowDebugInfo( "No parent for " + p.name );
                }
              }

              if ( _onUpdate != null ) _onUpdate( this, 1.0f );
              if ( _onSuccess != null ) _onSuccess( this );
              mLoadSaveState = ProjectLoadSaveState.Stopped;
              break;
          }

        }
      } catch ( Exception _e ) {
        Debugger.Break();
        MessageIO.ShowDebugInfo( "Project Load Exception, " + _e.Message + _e.StackTrace + _e.InnerException?.StackTrace );
        if ( _onUpdate != null ) _onUpdate( this, 1.0f );
        if ( _onFailed != null ) _onFailed( this );
        mLoadSaveState = ProjectLoadSaveState.Stopped;
        mCancelTask?.Cancel();
      }
    }

    /// <summary>
    /// Picks option files from licensed modules: a module "Windows" selects a type named
    /// GMWindowsOptions, compared case-insensitively. When no desktop platform is licensed, the
    /// running OS is added. GMMainOptions is always included. Only option files that exist on disk
    /// are queued, each with sort order 0.
    /// </summary>
    private void AddOptions( string projectPath ) {
      // Determine the OS to know what options to load
      string plat = RuntimeInformation.IsOSPlatform( OSPlatform.Linux ) ? "Linux"
        : RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) ? "Windows"
        : RuntimeInformation.IsOSPlatform( OSPlatform.OSX ) ? "Mac"
        : "Unknown";

      // Take the OS from the licence if there; otherwise from the OS.
      List<string> licensed = LicenseModules.Modules.ToList();
      if ( !licensed.Contains( "Windows" ) && !licensed.Contains( "Mac" ) && !licensed.Contains( "Linux" ) ) licensed.Add( plat );

      SerialiseInfo.MetaData();
      List<Type> Options = ( from metaData in SerialiseInfo.MetaData()
                             where licensed.Find( _x => metaData.type.Name.ToLower() == ( "GM" + _x + "Options" ).ToLower() ) != null
                             select metaData.type ).ToList();
      if ( !Options.Contains( typeof(GMMainOptions) ) ) Options.Add( typeof(GMMainOptions) );

      var newOptionsPaths = new OptionsListPathFinder().FindOptionsPathsFor( Options );
      foreach ( var optionsPath in newOptionsPaths ) {
        if ( FileIO.CheckFileExists( FileIO.PathCombine( projectPath, optionsPath ) ) )
          ResourcePathsToLoad.Add( new KeyValuePair<string, int>( optionsPath, 0 ) );
      }
    }

    /// <summary>
    /// Runs the whole load synchronously. The success wrapper starts watching the project folder
    /// and processes pending watcher resources before calling _onSuccess, which it invokes without
    /// a null check.
    /// </summary>
    public override void Load( string _path, OnLoadSaveSuccess _onSuccess, OnLoadSaveUpdate _onUpdate, OnLoadSaveFailed _onFailed ) {
      mLoadSaveState = ProjectLoadSaveState.Begin;
      LoadUpdate(
        // Start watching the project path
        ( ResourceBase _project ) => {
          Watcher.StartWatching( this, FileIO.FolderName( _path ) );
          Watcher.ProcessPendingResources();
          _onSuccess( _project );
        }, _onUpdate, _onFailed );
    }

    /// <summary>
    /// Project save function, must be called from RunLoadSave.
    /// </summary>
    /// <param name="_onSuccess">Callback for when the save was successful.</param>
    /// <param name="_onUpdate">Callback for save progress updates.</param>
    /// <param name="_onFailed">Callback for save failures.</param>
    private void SaveUpdate( OnLoadSaveSuccess _onSuccess, OnLoadSaveUpdate _onUpdate, OnLoadSaveFailed _onFailed ) {
			#region setup
			// Begin writes the project file when dirty or forced and copies data files and scripts
			// from mSaveFrom. Resources builds the save list once, saves it in parallel and
			// extensions afterwards, then waits until every file has a completion. Patchup passes
			// straight to End, which resets state, unignores watched resources and reports
			// success.
			float lastProgress = 0;

      JsonSerializer serialiser = JSONSerialiseInfo.DefaultSerialiser;

      string projectPath = ProjectInfo.GetProjectPath( this );
      if ( string.IsNullOrWhiteSpace( projectPath ) ) projectPath = path;
      string projectDir = FileIO.FolderName( projectPath );

      List<ResourceBase> toSave = null;
      List<ResourceBase> extensions = null;
      // Snapshots of the weighted list and folders, so order values are written from stable lists.
      List<ResourceWeight> localResources = resources.ToList();
      List<GMFolder> localFolders = Folders.ToList();

      List<KeyValuePair<bool, string>> filesComplete = new List<KeyValuePair<bool, string>>();
			#endregion

			#region Save routine
			try {
        while ( mLoadSaveState != ProjectLoadSaveState.Stopped ) {
          switch ( mLoadSaveState ) {
            #region Begin
            case ProjectLoadSaveState.Begin:
              //  Save main project
              if ( isDirty || mForceSave ) {
                // cleared before the project is written, so a change made while the save runs marks it again
                isDirty = false;
                // Order values are refreshed from sortOrder before serialising, so the file
                // records the current order.
                foreach ( ResourceWeight resWeight in localResources )
                  resWeight.order = resWeight.id.sortOrder;

                foreach ( GMFolder fold in localFolders )
                  fold.order = fold.sortOrder;

                // Invariant culture keeps numbers in the JSON independent of the machine's locale.
                StringWriter writer = new StringWriter( new StringBuilder( 256 ), System.Globalization.CultureInfo.InvariantCulture );
                string json = "";
                using ( ResourceWriter jsonWriter = new ResourceWriter( this, writer ) ) {
                  jsonWriter.Formatting = Formatting.Indented;
                  serialiser.Serialize( jsonWriter, this );
                }
                json = writer.ToString();

                FileIO.CreateFolder( projectDir );

                FileIO.WriteTextFile( FileIO.PathCombine( projectDir, path ), json );
              }
              
              // Find and copy generated game scripts,
              // if they exist.
              if (!string.IsNullOrWhiteSpace(mSaveFrom)) {
                // The data files folder is copied only when the project has included files.
                if (0 < IncludedFiles.Count) {
                  string landingStage = FileIO.PathCombine(projectDir, DataFilesDir);

                  FileIO.CopyFolder(FileIO.PathCombine(mSaveFrom, DataFilesDir), landingStage);
                }
                // Now copy compilation scripts
                try {
                  // Only top-level files are scanned, and the .bat and .sh check ignores case.
                  foreach (string file in System.IO.Directory.GetFiles(mSaveFrom)) {
                    if (file.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".sh", StringComparison.OrdinalIgnoreCase)) {
                      string newFile = FileIO.PathCombine(projectDir, FileIO.GetFileName(file));
                      FileIO.CopyFile(file, newFile);
                    }
                  }
                } catch (Exception e) {
                  MessageIO.ShowDebugInfo("Exception copying compile scripts: " + e.Message);
                }
              }

              mLoadSaveState = ProjectLoadSaveState.Resources;
              break;
            #endregion

            #region Resources
            case ProjectLoadSaveState.Resources:
              // Built on the first pass through Resources only; later passes just check progress.
              if ( toSave == null ) {
                toSave = new List<ResourceBase>();
                extensions = new List<ResourceBase>();

                // Add options change to pending save
                foreach (var i_option in Options)
                    if (i_option?.isDirty == true || mForceSave)
                        toSave.Add((ResourceBase)i_option);

                foreach ( ResourceWeight resWeight in localResources )
                  if ( resWeight?.id?.isDirty == true || mForceSave ) {
										// Extensions are held back for the sequential pass after
										// the parallel one.
										if (typeof(GMExtension) == resWeight.id.GetType()) {
											extensions.Add(resWeight.id);
										} else {
											toSave.Add(resWeight.id);
										}
								}

								// Ignored so the watcher does not report the files being written
								// as outside changes.
								foreach ( ResourceBase iwe in toSave ) {
                  Watcher.IgnoreResource( iwe );
                }

                foreach ( ResourceBase iwe in extensions ) {
                  Watcher.IgnoreResource( iwe );
                }

				    #region Save Resources
                // Copies source files when saving from another folder, writes the .yy, then calls
                // the resource's own Save. A thrown exception unignores the resource and counts as
                // a failed completion.
                SaveResourceDelegate saveResource = ( ResourceBase resource ) => {
                  string resPath = FileIO.PathCombine( projectDir, resource.path );

                  if ( !string.IsNullOrWhiteSpace( mSaveFrom ) ) {
                    CopyResourceFiles( resource, mSaveFrom, projectDir );
                  }

                  string json = "";
                  try {
                    json = SaveResourceFile( resource, resPath );

                    // Resources must implement Save()
                    resource.Save(( ResourceBase _success ) => {
                      lock ( filesComplete ) filesComplete.Add( new KeyValuePair<bool, string>( true, resPath ) );
                    }, ( ResourceBase _update, float _progress ) => {
                      return;
                    }, ( ResourceBase _failed ) => {
                      lock ( filesComplete ) filesComplete.Add( new KeyValuePair<bool, string>( false, resPath ) );
                    } );
                  } catch ( Exception e ) {
                    Debugger.Break();
                    Watcher.UnignoreResource( resource );
                    MessageIO.ShowDebugInfo( "Exception saving resource: " + json + e.Message );
                    lock ( filesComplete ) filesComplete.Add( new KeyValuePair<bool, string>( false, resPath ) );
                  }

                  lock ( filesComplete ) {
                    // Save progress runs 0 to 1 unscaled: 3 of 12 completions gives 0.25.
                    float progress = (float)filesComplete.Count / (float)(toSave.Count + extensions.Count);
                    if ( lastProgress < progress ) {
                      lastProgress = progress;
                      _onUpdate?.Invoke( this, progress );
                    }
                  }
                };

					      // Parallel.ForEach returns only after every item has run; filesComplete
					      // is locked because the callbacks add to it from several threads.
					      Parallel.ForEach(toSave, (res, state) => { saveResource(res); });

                // Save extensions at the end, after global defines have been resolved in yyp.
                foreach ( ResourceBase res in extensions ) {
                  saveResource( res );
                }
					#endregion
              }

					#region Check progress
					    lock (filesComplete) {
                // Check progress
                float progress = (float)filesComplete.Count / (float)( toSave.Count + extensions.Count );
                if (lastProgress < progress) {
                  lastProgress = progress;
                  if (_onUpdate != null) _onUpdate(this, progress);
                }

                // If we've finished, move to patchup
                if (filesComplete.Count == toSave.Count + extensions.Count) {
                  bool failed = false;
                  foreach (KeyValuePair<bool, string> result in filesComplete) {
                    failed |= !result.Key;
                  }

                  if (failed) {
                    mLoadSaveState = ProjectLoadSaveState.End;
                    if (_onFailed != null) _onFailed(this);
                    mCancelTask.Cancel();
                  } else {
                    mLoadSaveState = ProjectLoadSaveState.Patchup;
                  }
                }
              }
					#endregion
              break;
            #endregion

					#region Patchup
				    // Saving has nothing to patch, so this state only moves to End.
				    case ProjectLoadSaveState.Patchup:
              mLoadSaveState = ProjectLoadSaveState.End;
              break;
				#endregion

				#region End
				    case ProjectLoadSaveState.End:
					    mLoadSaveState = ProjectLoadSaveState.Stopped;
					    mSaveFrom = string.Empty;
					    needsRefresh = false;
					    this.adapter<ResourceAdapter>()?.Save();

					    if (_onSuccess != null) _onSuccess(this);

              // Stop ignoring updates to resources
              Watcher.UnignoreResource( this );
              foreach ( ResourceBase iwe in toSave ) {
                Watcher.UnignoreResource( iwe );
              }

              foreach ( ResourceBase iwe in extensions ) {
                Watcher.UnignoreResource( iwe );
              }
              break;
            #endregion
				  }
			  }
			}
			#endregion
			#region Catch
			catch ( Exception _e ) {
        Debugger.Break();
        MessageIO.ShowDebugInfo( "Project Save Exception, " + _e.Message );
        if ( _onFailed != null ) _onFailed( this );
        needsRefresh = false; // project is probably broken
				mCancelTask.Cancel();
        mLoadSaveState = ProjectLoadSaveState.Stopped;
      }
			#endregion
		}

		/// <summary>
		/// mForceSave makes the project file, every option and every resource be written whether
		/// dirty or not. Both wrappers reset the flag, including when Save refuses because a load
		/// or save is running; the wrappers call the callbacks without null checks.
		/// </summary>
		public void FullSave(OnLoadSaveSuccess _onSuccess, OnLoadSaveUpdate _onUpdate, OnLoadSaveFailed _onFailed) {
      mForceSave = true;
      Save(( ResourceBase _sender ) => { mForceSave = false; _onSuccess( _sender ); }, _onUpdate, ( ResourceBase _sender ) => { mForceSave = false; _onFailed( _sender ); } );
    }

    /// <summary>Save or FullSave, reporting through the parameters' callbacks.</summary>
    public void SaveProject(SaveParameters _params) {
      // SaveFrom is set only when given. Failures reach the caller as a generic "Project save
      // failed" exception, and progress is passed on without the sender.
      if (_params.SaveFrom != null) SetSaveFrom(_params.SaveFrom);
      OnLoadSaveSuccess onSuccess = ( ResourceBase _sender ) => _params.OnSuccess?.Invoke( _sender );
      OnLoadSaveUpdate onUpdate = ( ResourceBase _sender, float _progress ) => _params.OnUpdate?.Invoke( _progress );
      OnLoadSaveFailed onFailed = ( ResourceBase _sender ) => _params.OnFailed?.Invoke( _sender, new Exception( "Project save failed" ) );
      if (_params.IsFullSave) FullSave(onSuccess, onUpdate, onFailed);
      else Save(onSuccess, onUpdate, onFailed);
    }

    /// <summary>Writes one resource's .yy at _resPath, as the project save writes each resource it saves (before the
    /// resource's own Save); returns the written JSON.</summary>
    public string SaveResourceFile( ResourceBase _resource, string _resPath ) {
      // Rooms of exact type GMRoom use RoomResourceWriter and every other resource the plain
      // ResourceWriter. The folder is created before writing, and the JSON is returned so a
      // failing save can log it.
      StringWriter writer = new StringWriter( new StringBuilder( 256 ), System.Globalization.CultureInfo.InvariantCulture );
      ResourceWriter jsonWriter;
      // If resource is a Room use RoomWriter to adjust JSON properties
      if (_resource.GetType() == typeof(GMRoom)) {
        jsonWriter = new RoomResourceWriter(_resource, writer);
      } else {
        jsonWriter = new ResourceWriter(_resource, writer);
      }
      jsonWriter.Formatting = Formatting.Indented;
      JSONSerialiseInfo.DefaultSerialiser.Serialize( jsonWriter, _resource );

      string json = writer.ToString();
      writer.Close();
      writer.Dispose();

      FileIO.CreateFolder( FileIO.FolderName( _resPath ) );
      FileIO.WriteTextFile( _resPath, json );
      return json;
    }

    public void SetSaveFrom(string _saveFrom) {
      // Read by the next save and cleared when that save reaches End.
      mSaveFrom = _saveFrom;
    }

    /// <summary>
    /// Created fresh by each Save; its token is passed to the save task.
    /// </summary>
    private CancellationTokenSource mCancelTask;
    private Task mLoadSaveTask;
    private bool mForceSave = false;

    /// <summary>
    /// Fails at once while a load or save is running. A read-only project reports success without
    /// raising OnSaveBegin. Otherwise SaveUpdate runs on a new task and this returns before the
    /// save finishes.
    /// </summary>
    public override void Save( OnLoadSaveSuccess _onSuccess, OnLoadSaveUpdate _onUpdate, OnLoadSaveFailed _onFailed ) {
      if ( ProjectLoadSaveState.Stopped != mLoadSaveState ) {
        if ( _onFailed != null ) _onFailed( this );
        return;
      }

      // Read-only projects are never written
      if ( isReadOnly ) {
        if ( _onSuccess != null ) _onSuccess( this );
        return;
      }

      // Fire save begin for things like disk space estimate
      if ( OnSaveBegin != null ) OnSaveBegin();

      mLoadSaveState = ProjectLoadSaveState.Begin;

      mCancelTask = new CancellationTokenSource();
      CancellationToken t = mCancelTask.Token;

      mLoadSaveTask = new Task(() => {
        // Ignoring the project keeps its own .yyp write from coming back as a watcher change.
        Watcher.IgnoreResource(this);
        SaveUpdate(_onSuccess, _onUpdate, _onFailed);
      }, t);
      mLoadSaveTask.Start();
    }

    /// <summary>
    /// The project never enters the name lookup.
    /// </summary>
    public override bool NameMustBeUnique() { return false; }

    public override void Delete() {
      // Handlers are dropped after the base delete so no listener keeps the deleted project alive.
      base.Delete();
      OnActiveConfigChanged = null;
      OnConfigsChanged = null;
      OnResourceAdded = null;
      OnResourceRemoved = null;
      OnSaveBegin = null;
    }

    /// <summary>
    /// A path whose first segment is "folders" is matched against folder paths exactly. Then a
    /// non-recursive GetResource runs, which may return the project, and finally a name equal to
    /// the project's. Null when nothing matches.
    /// </summary>
    public ResourceBase ResolveResourceLink( ResourceLinkTarget _target ) {
      // Project owns folders - try and locate folders first
      string[] folderPart = _target.path.Split('/');
      ResourceBase toRet = null;
      ResourceBase currentProject = this;

      if ( folderPart.Length != 0 && "folders" == folderPart[ 0 ] ) {
        toRet = Folders.Find(x => x.path == _target.path);

      }

      if ( toRet != null ) return toRet;

      ( currentProject as IResourceContainer )?.GetResource( _target.name, _target.path, false, out toRet );
      if ( toRet != null ) return toRet;

      if ( _target.name == currentProject.name ) return currentProject;

      // Apparently not - fall back to full search
      return null;
    }
    #endregion
    #endregion

    #region Projects

    #region Exports
    /// <summary>
    /// Builds a new project holding only the chosen weighted resources, folders and included files.
    /// Name, configs, script type and the ECMA flag are taken over; metadata and both group lists
    /// are rebuilt from this project's. Options start empty, and the room order keeps every group
    /// but only the chosen rooms.
    /// </summary>
    public GMProject MakeExportProject( HashSet<ResourceBase> _resources ) {
      GMProject p = new GMProject() {
        resources = resources.Where( _res => _resources.Contains( _res.id ) ).ToResourceList(),
        Folders = Folders.Where( _folder => _resources.Contains( _folder ) ).ToResourceList(),
        IncludedFiles = IncludedFiles.Where( _incFile => _resources.Contains( _incFile ) ).ToResourceList(),
        mName = name,
        configs = configs,
        MetaData = new ResourceDictionary<string, string>( MetaData ),
        AudioGroups = new ResourceList<GMAudioGroup>( AudioGroups ),
        TextureGroups = new ResourceList<GMTextureGroup>( TextureGroups ),
        Options = new ResourceList<GMOptionsBase>(),
        defaultScriptType = defaultScriptType,
        isEcma = isEcma
      };

      // Build room order for export
      HashSet<GMRoom> exportRooms = new HashSet<GMRoom>( _resources.Where( _res => _res as GMRoom != null ).Select( _res => _res as GMRoom ) );
      ResourceList<GMRoomOrderNode> exportRoomOrderNodes = new ResourceList<GMRoomOrderNode>();
      if ( exportRooms.Count > 0 ) {
        foreach ( var node in mRoomOrderNodes ) {
          BuildExportRoomOrder( node, exportRoomOrderNodes, exportRooms );
        }
      }
      p.RoomOrderNodes = exportRoomOrderNodes;

      return p;
    }

    /// <summary>
    /// A node with no children list is treated as a room and added itself, not a copy, when its
    /// room is exported. A group is recreated by name and kept even when none of its rooms are
    /// chosen: G [r1, r2] exporting {r2} gives G [r2].
    /// </summary>
    private void BuildExportRoomOrder( GMRoomOrderNode _node, IList<GMRoomOrderNode> _parentList, HashSet<GMRoom> _exportRooms ) {
      if ( _node.children == null ) {
        if ( _exportRooms.Contains( _node.roomId ) ) {
          var notNode = _node;
          _parentList.Add( notNode );
        }
        return;
      }
      var newNode = new GMRoomOrderNode( _node.groupName );
      _parentList.Add( newNode );
      foreach ( var child in _node.children ) {
        BuildExportRoomOrder( child, newNode.children, _exportRooms );
      }
    }

    #region Save As
    /// <summary>
    /// Synchronous project file write used by SaveAs. Exceptions are only logged, so callers cannot
    /// tell whether it failed.
    /// </summary>
    private void SaveProjectFile( string _destPath ) {
      try {
        foreach ( ResourceWeight resWeight in resources )
          resWeight.order = resWeight.id.sortOrder;

        foreach ( GMFolder fold in Folders )
          fold.order = fold.sortOrder;

        JsonSerializer serialiser = JsonSerializer.CreateDefault( JSONSerialiseInfo.DefaultSettings );
        StringWriter writer = new StringWriter( new StringBuilder( 256 ), System.Globalization.CultureInfo.InvariantCulture );
        string json = "";
        using ( ResourceWriter jsonWriter = new ResourceWriter( this, writer ) ) {
          jsonWriter.Formatting = Formatting.Indented;
          serialiser.Serialize( jsonWriter, this );
        }
        json = writer.ToString();

        FileIO.WriteTextFile( FileIO.PathCombine( _destPath, path ), json );
      } catch ( Exception e ) {
        MessageIO.ShowDebugInfo( "SaveProjectFile Exception:" + e.Message );
      }
    }

    /// <summary>
    /// Included files copy one file, and a missing source still returns true. Extensions copy their
    /// whole folder. Other resources copy their folder from the _origName directory to the current
    /// one. When renamed, the stale &lt;origName&gt;.yy is deleted at the destination: "spr"
    /// imported as "spr_1" leaves spr_1's folder without spr.yy.
    /// </summary>
    public static bool CopyResourceFiles( ResourceBase _resource, string _srcProjectDir, string _destProjectDir, string _origName = null ) {
      bool ret = true;

      if ( _resource as GMIncludedFile != null ) {
        var incFile = _resource as GMIncludedFile;
        string filePath = FileIO.PathCombine( incFile.filePath, incFile.name );
        string srcPath = FileIO.PathCombine( _srcProjectDir, filePath );
        string destPath = FileIO.PathCombine( _destProjectDir, filePath );
        string destFolder = FileIO.PathCombine( _destProjectDir, incFile.filePath );
        if ( FileIO.CheckFileExists( srcPath ) ) {
          if ( !FileIO.CheckFolderExists( destFolder ) ) {
            FileIO.CreateFolder( destFolder );
          }
          ret = FileIO.CopyFile( srcPath, destPath );
        }
      } else if ( _resource as GMExtension != null ) {
        // Extensions copy a complete folder
        string srcDir = _resource != null ? _resource.GetDirectory( _origName ) : null;
        string destDir = _resource != null ? _resource.GetDirectory() : null;
        if ( !string.IsNullOrEmpty( srcDir ) ) {
          string sourcePath = FileIO.PathCombine( _srcProjectDir, srcDir );
          string destPath = FileIO.PathCombine( _destProjectDir, destDir );
          ret = FileIO.CopyFolder( sourcePath, destPath );
        }
      } else {
        // All other resources are just copied as a .yy
        string srcDir = _resource != null ? _resource.GetDirectory( _origName ) : null;
        string destDir = _resource != null ? _resource.GetDirectory() : null;
        if ( !string.IsNullOrEmpty( srcDir ) ) {
          string sourcePath = FileIO.PathCombine( _srcProjectDir, srcDir );
          string destPath = FileIO.PathCombine( _destProjectDir, destDir );
          ret = FileIO.CopyFolder( sourcePath, destPath );

          // A changed source name means we need to clean up, since
          // we don't want the original .yy hanging around
          if ( !string.IsNullOrEmpty( _origName ) && _origName != _resource.name ) {
            FileIO.DeleteFile( FileIO.PathCombine( destPath, _origName + ".yy" ) );
          }
        }
      }
      return ret;
    }

    /// <summary>
    /// Copies files for weighted resources, options and included files from the source folder, then
    /// writes the project file. _sourceProj only supplies the source path.
    /// </summary>
    public void SaveAs( string _destPath, GMProject _sourceProj = null ) {
      string sourcePath = ProjectInfo.GetProjectPath( _sourceProj ?? this );
      sourcePath = FileIO.FolderName( sourcePath );
      string destPath = FileIO.PlatformSafePath( _destPath );

      foreach ( ResourceWeight res in resources ) {
        CopyResourceFiles( res.id, sourcePath, destPath );
      }
      foreach ( GMOptionsBase opt in Options ) {
        CopyResourceFiles( opt, sourcePath, destPath );
      }
      foreach ( GMIncludedFile included in IncludedFiles ) {
        CopyResourceFiles( included, sourcePath, destPath );
      }

      SaveProjectFile( _destPath );
    }
    #endregion

    #region Imports
    /// <summary>
    /// Records a failed copy with the same arguments CopyResourceFiles takes, so the caller can
    /// retry it.
    /// </summary>
    public class CopyInfo {
      public ResourceBase Resource;
      public string SrcProjectDir;
      public string DestProjectDir;
      public string OrigName;

      public CopyInfo( ResourceBase _res, string _srcProjDir, string _destProjDir, string _origName ) {
        Resource = _res;
        SrcProjectDir = _srcProjDir;
        DestProjectDir = _destProjDir;
        OrigName = _origName;
      }
    }

    /// <summary>
    /// Imports resources from another project.
    /// </summary>
    /// <param name="_resList">List of resources to import.</param>
    /// <param name="_sourceProject">Source project where we're importing from.</param>
    /// <param name="_target">Target folder to import into</param>
    /// <param name="_failedCopies">Output parameter to tell the caller which copies failed</param>
    /// <param name="_patchRefs">Optional test to indicate we need to patchup references</param>
    /// <returns>A read only collection of resources that were actually imported.</returns>
    public List<ResourceBase> ImportResources( List<ResourceBase> _resList, GMProject _sourceProject, IResourceContainer _target = null, List<CopyInfo> _failedCopies = null, bool _patchRefs = false ) {
      // Marks ProjectInfo as importing with the source version. For each non-folder resource it
      // renames on collision, rebuilds its folder chain, detaches it from the source, adds it here
      // and copies its files. With _patchRefs, the source's pending links are pruned and patched.
      // Every imported resource then gets PostImport, and the pending table is cleared.
      ProjectInfo.ImportProjectVersion = _sourceProject.loadedVersion;
      ProjectInfo.Importing = true;
      // Built now, so it lists the resources this project held before the import.
      IEnumerable<ResourceBase> toPatch = _patchRefs ? ResourcesToPatch() : null;

      // Folders are skipped; the ones needed are recreated from each resource's parent chain.
      List<ResourceBase> resFiltered = _resList.Where( _res => _res != null && !( _res as GMFolder != null ) ).ToList();
      string sourcePath = FileIO.FolderName( ProjectInfo.GetProjectPath( _sourceProject ) );
      string destPath = FileIO.FolderName( ProjectInfo.GetProjectPath( this ) );

      List<ResourceBase> importResults = new List<ResourceBase>();
      foreach ( ResourceBase res in resFiltered ) {
        // Postfix sprite name if there's a collision
        int nameTest = 1;
        string origName = res.name;
        string tryName = origName;

        // Audio groups and many other types of resource are not guaranteed to need unique names
        if ( res.NameMustBeUnique() ) {
          // Collisions add a numeric suffix: with "spr" and "spr_1" taken, the import becomes
          // "spr_2". Only the exact-name lookup is consulted.
          while ( m_resourceNameLookup.ContainsKey( tryName ) ) {
            tryName = origName + "_" + nameTest++;
          }
        }

        if ( tryName != res.name ) {
          res.name = tryName;
        }

        IResourceContainer parent = this;

        if ( _target == null ) {
          // Build target folders, if resource is in a folder - $GMArt30 ID01
          GMFolder projFolder = res.parent as GMFolder;

          if ( projFolder != null ) {
            string projFolderPath = projFolder.GetPath();
            if ( projFolderPath.EndsWith( ".yy" ) )
              projFolderPath = projFolderPath.Remove( projFolderPath.Length - 3 );

            // For a folder path "folders/A/B", the loop builds "folders", "folders/A" and
            // "folders/A/B". The "folders" segment is skipped, the others are looked up as
            // "<path>.yy", and each becomes the parent of the next; missing ones are created and
            // added.
            string[] pathParts = projFolderPath.Split( '/' );
            string targetFolder = string.Empty;

            for ( int i = 0; i < pathParts.Length; ++i ) {
              string s = pathParts[ i ];
              targetFolder += s;

              if ( "folders" != s ) {
                GMFolder findFolder = FindFolder( targetFolder + ".yy" );
                if ( findFolder == null ) {
                  MessageIO.ShowDebugInfo( "Creating folder: " + targetFolder );
                  findFolder = new GMFolder();
                  findFolder.name = s;

                  bool folderAdded = false;
                  if ( parent.AddResource( findFolder ) ) {
                    folderAdded = AddResourceToStorage( findFolder );
                  }

                  if ( !folderAdded ) {
                    MessageIO.ShowDebugInfo( "Failed to add folder: " + targetFolder );
                  }
                }

                parent = findFolder;
              }

              targetFolder += "/";
            }
          }
        }
        else {
          parent = _target;
        }

        bool result = false;

        MessageIO.ShowDebugInfo( "Adding resource: " + res.name + " to " + ( parent as ResourceBase )?.name );

        // Remove from source collections
        var fromProject = res.project;
        var fromParent = res.parent as IResourceContainer;

        if ( fromProject != null ) {
          fromProject.RemoveResourceFromStorage( res );
          fromProject.RemoveResource( res );

          // Remove from folders etc
          if ( fromParent != null ) {
            fromParent.RemoveResource( res );
          }

          // ResourceList respects ownership and watchers when moving within project
          // this causes a fail if we don't do it here for Import, where Owner is already correct.
          res.project = null;
        }

        // Check we don't have it in my storage, if we do that's a fail
        if ( !StorageContains( res ) ) {
          // AddResource refuses a resource already parented to this container, so that case is
          // accepted by the second test.
          if ( parent.AddResource( res ) || res.parent == parent ) {
            // Ensure we management of subresources - for animation sprites etc
            // This causes a patchup fail if we do resource owner changes before patching
            if ( res as IResourceContainer != null && ( res as IResourceContainer ).ContainsSubResources() ) {
              var subRes = ( res as IResourceContainer ).GetResources( ContainerSorting.None, true );
              foreach ( var s in subRes ) {
                s.project = this;	// Needed to maintain references to child resources
              }
            }

            // Ignored while its files are copied so the watcher does not report them as outside
            // changes.
            Watcher.IgnoreResource( res );
            if ( !CopyResourceFiles( res, sourcePath, destPath, origName ) ) {
              MessageIO.ShowDebugInfo( "WARNING:failed to copy resource files for:" + origName );
              _failedCopies?.Add( new CopyInfo( res, sourcePath, destPath, origName ) );
            }
            Watcher.UnignoreResource( res );

            // Added with random placement and a name check; only a successful add counts the
            // resource as imported.
            result = AddResourceToStorage( res );
          }
        }

        if ( result ) importResults.Add( res );
        else MessageIO.ShowDebugInfo( "Failed to add: " + res.name );
      }

      // Before we patch up the resources, the source references need updating, since imported
      // resoures might have needed renaming or creating from scratch
			if (_patchRefs) {
				// Only the outer table is copied; the inner dictionaries and locator lists still
				// belong to the source project, so the pruning below changes them as well.
				PatchupReferences = new Dictionary<string, Dictionary<string, List<ResourceLocator>>>(_sourceProject.PatchupReferences);
				foreach ( KeyValuePair<string, Dictionary<string, List<ResourceLocator>>> file in PatchupReferences ) {
					foreach ( KeyValuePair<string, List<ResourceLocator>> nameRef in file.Value ) {
						List<ResourceLocator> refList = nameRef.Value;
						// Locators for "parent" are dropped, and so are those anchored on
						// resources no longer owned here; i is stepped back after each removal so
						// the shifted entry is checked.
						for ( int i = 0; i < refList.Count; ++i ) {
							ResourceLocator rl = refList[ i ];
							string propName = rl.GetPropertyName();	// evil string compare
							ResourceBase rlRes = rl.GetAnchor();
							bool bRemove = false;
							if ( propName == "parent" ) {
								bRemove = true; // we don't need parent locator property
							}
							else if ( rlRes?.project != this ) {
								bRemove = true; // the resource no longer exists because it was copied.
							}
							if ( bRemove ) {
								refList.RemoveAt( i );
								--i;
							}
						}
					}
				}

				// Now do all the pending source patches
				PatchReferences( toPatch );
        // Nuke anything that's causing issues on the source

        foreach ( ResourceBase importResult in importResults ) {
          // Clears properties that still point into the source project, for each imported resource
          // and its sub resources.
          RemoveBadRefProps( importResult, _sourceProject );
          // If the result is a container, we need to check all the sub resources
          if ( importResult as IResourceContainer != null && ( importResult as IResourceContainer ).ContainsSubResources() ) {
            var subRes = ( importResult as IResourceContainer ).GetResources( ContainerSorting.None, true );
            foreach ( var i in subRes ) {
              RemoveBadRefProps( i, _sourceProject );
            }

          }
        }
      }

      // Now post patch
      foreach ( ResourceBase importResult in importResults ) {
        importResult.PostImport( this );
      }

      // Clean
      PatchupReferences.Clear();
      // Import mode ends here, though ImportProjectVersion keeps the source version.
      ProjectInfo.Importing = false;

      return importResults;
    }

    private void RemoveBadRefProps( ResourceBase _res, GMProject _sourceProject ) {
      // Each entry of m_refPatchList whose resource still belongs to the source project has its
      // named property set to null through reflection. Those entries are then removed from the
      // list. Reflection errors are written to the console and skipped.
      List<ResourceBase.SIdRefProp> idRefs = _res?.m_refPatchList;
      List<PropertyInfo> badRefs = null;
      if ( idRefs?.Any() == true ) {
        foreach ( ResourceBase.SIdRefProp refProp in idRefs ) {
          if ( refProp?.resource?.project == _sourceProject ) {
            try {
              PropertyInfo propInfo = _res.GetType().GetProperty( refProp.propertyName );
              if ( null != propInfo ) {
                if ( null == badRefs ) {
                  badRefs = new List<PropertyInfo>();
                }
                badRefs.Add( propInfo );
              }
            } catch ( Exception e ) { Console.WriteLine( "ImportResources:CollectBadRefs exception: {0}", e.Message ); }
          }
        }
        if ( null != badRefs ) {
          foreach ( PropertyInfo refProp in badRefs ) {
            try { refProp.SetValue( _res, null ); } catch ( Exception e ) { Console.WriteLine( "ImportResources: exception nulling bad ref: {0}", e.Message); }
          }
        }

        // Sanitisation - we're going to import this project back into it's original owner, we can't
        // have references pointing to the original project, since that would create a duplicate resource
        // name error, so remove anything that has project as it's original parent
        for ( int i = 0; i < idRefs.Count; i++ ) {
          if ( idRefs[ i ]?.resource?.project == _sourceProject ) {
            idRefs.RemoveAt( i );
            i--;
          }
        }
      }
    }

    /// <summary>
    /// First folder whose path equals the argument, ignoring case; null when none does.
    /// </summary>
    private GMFolder FindFolder( string _folderPath ) {
      foreach ( var folder in Folders ) {
        if ( folder.GetPath().Equals( _folderPath, StringComparison.OrdinalIgnoreCase ) ) return folder;
      }
      return null;
    }

    #endregion
    #endregion
    #endregion

    #region configuration
    /// <summary>
    /// Returns false for a name not in the tree. Selecting the active config again does nothing but
    /// returns true. A change records an undo command before the value changes, then raises the
    /// property change and OnActiveConfigChanged.
    /// </summary>
    public bool SetConfig( string _config ) {
      if ( !HasConfig( configs, _config ) ) return false;
      if ( _config != config ) {
        var undo = PropertyUndoCommand<string>.Create( config, _config, this, "config" );
        StoreUndoCommand( undo );
        config = _config;
        Throw_Change( "config", null, true );
        OnActiveConfigChanged?.Invoke( config );
      }
      return true;
    }

    public bool HasConfig( string _config ) {
      return HasConfig( configs, _config );
    }

    /// <summary>
    /// The root cannot be deleted. Names of the config and its whole subtree are collected before
    /// it is detached. If the active config was among them the root becomes active. Every resource
    /// with config values is told each deleted name, and a save is requested if any changed.
    /// </summary>
    public bool DeleteConfig( string _config ) {
      if ( _config == configs.name || !HasConfig( configs, _config ) ) return false;
      
      string parentName = ConfigParent( configs, _config );
      GMProjectConfig parent = GetConfig( configs, parentName );
      GMProjectConfig toDelete = GetConfig( configs, _config );
      var allOldConfigs = GetConfigNames( _config );

      parent.children.Remove( toDelete );

      // With Default → A → A1 and A1 active, deleting A removes both, so GetConfig finds nothing
      // and Default is selected.
      if ( GetConfig( configs, config ) == null )
        SetConfig( configs.name );

      bool needsWrite = false;

      foreach ( ResourceBase res in GetProjectResources( ContainerSorting.None, false ).Concat( Options ).Concat( AudioGroups.Select( _audioGroup => _audioGroup ) ).Concat( TextureGroups.Select( _texGroup => _texGroup ) ) ) {
        if ( true == res?.HasConfigValues ) {

          foreach ( string oldConfig in allOldConfigs ) {
            needsWrite |= res.ConfigDeleted( oldConfig );
          }
        }
      }

      if ( needsWrite ) FileIO.RequestProjectSave();

      if ( OnConfigsChanged != null )
        OnConfigsChanged();

      SetDirty();
      return true;
    }

    /// <summary>
    /// The root cannot be renamed, and the new name must be non-empty and unused anywhere in the
    /// tree. The active config follows the rename directly, without an undo command.
    /// </summary>
    public bool RenameConfig( string _configName, string _newName ) {
      if ( _configName == configs.name )
        return false;

      GMProjectConfig toRename = GetConfig( configs, _configName );
      if ( toRename == null )
        return false;

      if ( string.IsNullOrEmpty( _newName ) ) return false;

      List<string> allConfigs = new List<string>();
      GetConfigNames( configs, allConfigs );
      if ( allConfigs.Contains( _newName ) ) return false;

      toRename.name = _newName;

      if ( _configName == config ) config = _newName;

      bool needsWrite = false;

      foreach ( ResourceBase res in GetProjectResources( ContainerSorting.None, false ).Concat( Options ).Concat( AudioGroups.Select( _audioGroup => _audioGroup ) ).Concat( TextureGroups.Select( _texGroup => _texGroup ) ) ) {
        if ( true == res?.HasConfigValues ) {
          needsWrite |= res.ConfigRenamed( _configName, _newName );
        }
      }

      if ( needsWrite ) FileIO.RequestProjectSave();

      if ( OnConfigsChanged != null )
        OnConfigsChanged();

      SetDirty();
      return true;
    }

    /// <summary>
    /// All names in pre-order, root first.
    /// </summary>
    public List<string> GetAvailableConfigs() {
      List<string> ret = new List<string>();
      GetConfigNames( configs, ret );
      return ret;
    }

    /// <summary>
    /// An unknown root gives an empty list; otherwise the root's name and its descendants in
    /// pre-order.
    /// </summary>
    public List<string> GetConfigNames( string _rootConfig ) {
      List<string> ret = new List<string>();
      GMProjectConfig root = GetConfig( configs, _rootConfig );
      GetConfigNames( root, ret );
      return ret;
    }

    private void GetConfigNames( GMProjectConfig _config, List<string> _names ) {
      if ( _config == null ) return;
      _names.Add( _config.name );
      foreach ( var child in _config.children ) {
        GetConfigNames( child, _names );
      }
    }

    /// <summary>
    /// Depth-first search; true on the first matching name.
    /// </summary>
    private bool HasConfig( GMProjectConfig _stack, string _config ) {
      if ( _stack.name == _config )
        return true;

      foreach ( var child in _stack.children ) {
        if ( HasConfig( child, _config ) )
          return true;
      }

      return false;
    }

    /// <summary>
    /// The root's name is returned both for the root itself and for names not in the tree.
    /// </summary>
    public string GetConfigParent( string _config ) {
      var td = ConfigParent( configs, _config );
      if ( string.IsNullOrEmpty(td))
        return configs.name;

      return td;
    }

    /// <summary>
    /// Walks up to the root: for Default → A → A1, "A1" gives [A, Default], the root gives [], and
    /// an unknown name gives [Default].
    /// </summary>
    public List<string> GetConfigParents( string _config ) {
      var ret = new List<string>();
      string start = _config;

      while ( !string.IsNullOrEmpty( start ) && start != configs.name ) {
        start = GetConfigParent( start );
        ret.Add( start );
      }

      return ret;
    }

    /// <summary>
    /// Direct children are checked before any subtree is searched, so the nearest match under each
    /// node wins. The result is empty when nothing matches.
    /// </summary>
    private string ConfigParent( GMProjectConfig _stack, string _config ) {
      string ret = string.Empty;
      foreach ( var child in _stack.children ) {
        if ( child.name == _config )
          return _stack.name;
      }

      foreach ( var child in _stack.children ) {
        ret = ConfigParent( child, _config );
        if ( !string.IsNullOrEmpty( ret ) ) {
          return ret;
        }
      }

      return ret;
    }

    #region adding a new config

    /// <summary>
    /// Names are checked for uniqueness only among the new config's siblings, so the same name may
    /// exist elsewhere in the tree. An unknown parent returns false.
    /// </summary>
    public bool CreateConfig( string _config, string _parent ) {
      GMProjectConfig parentConf = GetConfig( configs, _parent );
      if ( parentConf == null )
        return false;

      foreach ( var child in parentConf.children ) {
        if ( child.name == _config ) {
          return false; //  gotta be unique
        }
      }

      GMProjectConfig newConfig = new GMProjectConfig();
      newConfig.name = _config;

      parentConf.children.Add( newConfig );

      if ( OnConfigsChanged != null )
        OnConfigsChanged();
      SetDirty();

      return true;
    }

    /// <summary>
    /// Pre-order search returning the first config with the name, or null.
    /// </summary>
    private GMProjectConfig GetConfig( GMProjectConfig _stack, string _toFind ) {
      GMProjectConfig ret = null;

      if ( _stack.name == _toFind ) {
        return _stack;
      }

      foreach ( var child in _stack.children ) {
        ret = GetConfig( child, _toFind );
        if ( ret != null ) return ret;
      }

      return ret;
    }
    #endregion

    #endregion

    #region IResourceContainer
    public bool ContainsChildren() {
			// NextOrderIndex relies on this to number resources placed directly under the project.
			return true;
		}

		public bool ContainsSubResources() {
			return false;
		}

		/// <summary>
		/// Starts from the project's references. Recursion iterates a snapshot because resList
		/// grows as each container's contents are appended. The sort runs once on the whole list.
		/// </summary>
		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive) {
			List<ResourceBase> resList = new List<ResourceBase>( references );

			if (_recursive) {
				foreach (ResourceBase references in resList.ToList()) {
					IResourceContainer container = references as IResourceContainer;
					if (container != null) {
						resList.AddRange(container.GetResources( ContainerSorting.None, _recursive ));
					}
				}
			}

			return _sort( resList );
		}
    #endregion

    #region Resource Management

    /// <summary>
    /// Returns the next free sort order among the siblings of <paramref name="_res"/>.
    /// </summary>
    /// <param name="_res"></param>
    /// <returns></returns>
    private int NextOrderIndex( ResourceBase _res ) {
			// One past the highest sortOrder among the parent's direct children: [0, 3, 1] gives
			// 4. A resource with no container parent, or a parent without children, gets 0.
			int currentSort = -1;
			IResourceContainer parent = _res.parent as IResourceContainer;
			if (parent != null && parent.ContainsChildren()) {
				foreach (ResourceBase refs in parent.GetResources( ContainerSorting.None, false )) {
					currentSort = System.Math.Max(currentSort, refs.sortOrder);
				}
			}
			return currentSort + 1;
		}

		/// <summary>
		/// Shared by every project; picks the insert position for new resources in
		/// AddResourceToStorage.
		/// </summary>
		private static Random mRand = new Random();
	#endregion

	}
}
