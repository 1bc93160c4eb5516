using System;
using System.Collections.Generic;
using System.IO;
using SolbeTec.Core.Utils;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC
{
	/// <summary>
	/// The MVC project: its resources (ids to GMResourceInfo entries), lookups by id, name and
	/// type, and the paths of the files a resource keeps beside its .yy file (project folder +
	/// the resource's folder + file).
	/// </summary>
	public static partial class ResourceManager
	{
		private static GMProject_Model ms_projectModel;
		private static string ms_projectPath;
		private static readonly List<GMRItem_Model> ms_roomItems = new List<GMRItem_Model>();
		private static readonly List<GMAudioGroup_Model> ms_audioGroups = new List<GMAudioGroup_Model>();

		/// <summary>
		/// Told about each resource added to the project.
		/// </summary>
		public static event NewResourceDelegate OnAdd;

		public static GMProject_Model ProjectModel { get { return ms_projectModel; } }
		public static GMProject_Controller ProjectController { get { return ms_projectModel?.controller; } }

		/// <summary>
		/// Makes _project (whose .yyp file is _projectPath) the current MVC project; null closes it.
		/// </summary>
		public static void SetProject(GMProject_Model _project, string _projectPath)
		{
			ms_projectModel = _project;
			ms_projectPath = _projectPath;
			ms_roomItems.Clear();
			ms_audioGroups.Clear();
		}

		public static bool IsProjectLoaded()
		{
			return ms_projectModel != null;
		}

		public static string GetFullProjectPath(GMProject_Controller _project)
		{
			return ms_projectPath;
		}

		/// <summary>
		/// The modules the current user's validated licence grants, whose platform options a
		/// converted configuration takes over. None without a signed-in user or a validated licence.
		/// </summary>
		public static List<string> GetLicensedModuleOptions()
		{
			return IDE.UserManager.GetCurrentUser()?.License?.GetLicensedModules() ?? new List<string>();
		}

		#region Lookups
		public static GMResourceInfo_Model GetResourceInfo(Guid _id)
		{
			GMResourceInfo_Model info = null;
			ms_projectModel?.resources?.TryGetValue(_id, out info);
			return info;
		}

		/// <summary>
		/// The model of a project resource, or any model the model manager knows by that id.
		/// </summary>
		public static ModelBase RetrieveResource(Guid _id)
		{
			return GetResourceInfo(_id)?.resource ?? IDE.ms_ModelManager.FindObject<ModelBase>(_id);
		}

		public static T RetrieveResourceController<T>(Guid _id) where T : class
		{
			return RetrieveResource(_id)?.controller as T;
		}

		public static T RetrieveResourceView<T>(Guid _id) where T : class
		{
			return RetrieveResource(_id)?.view as T;
		}

		public static GMResource_Controller RetrieveResourceByName(string _name)
		{
			if (ms_projectModel?.resources == null || _name == null) { return null; }
			foreach (GMResourceInfo_Model info in ms_projectModel.resources.Values)
			{
				GMResource_Model res = info?.resource as GMResource_Model;
				if (res != null && res.name == _name) { return res.controller; }
			}
			return null;
		}

		/// <summary>
		/// Controllers of every project resource of type T, in id order.
		/// </summary>
		public static List<T> RetrieveResourceListByType<T>(string _viewName = null) where T : class
		{
			List<T> list = new List<T>();
			if (ms_projectModel?.resources == null) { return list; }
			foreach (GMResourceInfo_Model info in ms_projectModel.resources.Values)
			{
				T controller = info?.resource?.controller as T;
				if (controller != null) { list.Add(controller); }
			}
			return list;
		}

		/// <summary>
		/// The top folder of the resource view _viewName ("Default" is the main tree).
		/// </summary>
		public static GMFolder_Controller GetRootFolderByViewName(string _viewName)
		{
			foreach (GMFolder_Controller folder in RetrieveResourceListByType<GMFolder_Controller>())
			{
				GMFolder_Model model = folder.BaseModel as GMFolder_Model;
				if (model != null && model.isDefaultView && (_viewName == null || _viewName == "Default" || model.localisedFolderName == _viewName)) { return folder; }
			}
			return null;
		}
		#endregion Lookups

		#region Adding and deleting
		/// <summary>
		/// Adds _resource to the project under its type's folder name; _notify tells OnAdd.
		/// </summary>
		public static void AddResource(ModelBase _resource, bool _notify)
		{
			if (ms_projectModel == null || _resource == null) { return; }
			SortedDictionary<Guid, GMResourceInfo_Model> resources = ms_projectModel.resources ?? new SortedDictionary<Guid, GMResourceInfo_Model>();
			if (!resources.ContainsKey(_resource.id))
			{
				GMResourceInfo_Model info = new GMResourceInfo_Model();
				info.resource = _resource;
				info.resourceType = _resource.modelName;
				GMResource_Model res = _resource as GMResource_Model;
				if (res != null)
				{
					// The type's folder: "GMScript" gives "scripts", "GMNotes" gives "notes".
					string folder = (_resource.modelName ?? "").StartsWith("GM") ? _resource.modelName.Substring(2).ToLowerInvariant() : (_resource.modelName ?? "").ToLowerInvariant();
					if (!folder.EndsWith("s")) { folder += "s"; }
					info.resourcePath = Path.Combine(folder, res.name, res.name + ".yy");
				}
				resources[_resource.id] = info;
				ms_projectModel.resources = resources;
			}
			if (_notify) { OnAdd?.Invoke(_resource.controller as ControllerBase); }
		}

		/// <summary>
		/// A resource brought in by an import, at _treePath in the resource tree.
		/// </summary>
		public static void ResourceImported(IModelAccess _resource, string _treePath, int _index)
		{
			ModelBase model = (_resource as ControllerBase)?.BaseModel ?? _resource as ModelBase;
			if (model == null && _resource != null) { model = RetrieveResource(_resource.id); }
			AddResource(model, true);
		}

		/// <summary>
		/// Removes the resource from the project; _deleteModel also deletes its model.
		/// </summary>
		public static void DeleteResource(Guid _id, bool _deleteModel, bool _deleteFiles, bool _undoable)
		{
			GMResourceInfo_Model info = GetResourceInfo(_id);
			if (info == null) { return; }
			SortedDictionary<Guid, GMResourceInfo_Model> resources = ms_projectModel.resources;
			resources.Remove(_id);
			ms_projectModel.resources = resources;
			if (_deleteFiles)
			{
				string dir = GetResourceDirectory(_id);
				if (dir != null && Directory.Exists(dir)) { Directory.Delete(dir, true); }
			}
			if (_deleteModel) { info.resource?.Delete(); }
		}

		public static void RegisterRoomItem(GMRItem_Model _item)
		{
			if (!ms_roomItems.Contains(_item)) { ms_roomItems.Add(_item); }
		}

		/// <summary>
		/// True when no registered room item other than _ignore carries _name.
		/// </summary>
		public static bool IsRoomItemNameUnique(string _name, GMRItem_Model _ignore)
		{
			foreach (GMRItem_Model item in ms_roomItems)
			{
				if (item != _ignore && !item.deleted && item.name == _name) { return false; }
			}
			return true;
		}

		public static void AudioGroupAdd(GMAudioGroup_Model _group)
		{
			if (!ms_audioGroups.Contains(_group)) { ms_audioGroups.Add(_group); }
		}
		#endregion Adding and deleting

		#region Paths
		/// <summary>
		/// The folder holding the project's .yyp file.
		/// </summary>
		public static string GetProjectDirectory()
		{
			return ms_projectPath != null ? Path.GetDirectoryName(ms_projectPath) : null;
		}

		/// <summary>
		/// The folder of a resource: the folder of its .yy file inside the project folder.
		/// </summary>
		public static string GetResourceDirectory(Guid _id)
		{
			GMResourceInfo_Model info = GetResourceInfo(_id);
			string projectDir = GetProjectDirectory();
			if (info == null || projectDir == null || string.IsNullOrEmpty(info.resourcePath)) { return null; }
			return Path.Combine(projectDir, Path.GetDirectoryName(info.resourcePath));
		}

		public static string GetDestDirectory(GMResource_Model _resource)
		{
			return _resource != null ? GetResourceDirectory(_resource.id) : null;
		}

		/// <summary>
		/// A file in the resource's folder. A config other than "default" keeps its copy in
		/// a sub folder of that name; _create makes the folder.
		/// </summary>
		private static string ResourceFile(Guid _id, string _file, string _config = null, bool _create = false)
		{
			string dir = GetResourceDirectory(_id);
			if (dir == null) { return null; }
			if (!string.IsNullOrEmpty(_config) && _config != "default") { dir = Path.Combine(dir, _config); }
			if (_create) { Directory.CreateDirectory(dir); }
			return Path.Combine(dir, _file);
		}

		private static string ResourceName(Guid _id)
		{
			return (RetrieveResource(_id) as GMResource_Model)?.name ?? _id.ToString();
		}

		public static string GetScriptPath(Guid _id, string _config = null, bool _create = true)
		{
			return ResourceFile(_id, ResourceName(_id) + ".gml", _config, _create);
		}

		public static string GetMacrosPath(Guid _id, string _config = null, bool _create = true)
		{
			return GetScriptPath(_id, _config, _create);
		}

		public static string GetConfigSavePath(Guid _id, string _path, bool _create, string _config)
		{
			if (string.IsNullOrEmpty(_config) || _config == "default") { return _path; }
			return Path.Combine(Path.GetDirectoryName(_path), _config, Path.GetFileName(_path));
		}

		private static readonly string[] ms_eventNames = { "Create", "Destroy", "Alarm", "Step", "Collision", "Keyboard", "Mouse", "Other", "Draw", "KeyPress", "KeyRelease", "Trigger", "CleanUp", "Gesture", "PreCreate" };

		/// <summary>
		/// The code file of an object's event, e.g. "Step_0.gml" or "Collision_&lt;object id&gt;.gml".
		/// </summary>
		public static string GetObjectCodePath(Guid _objectId, GMEvent_View _event, string _config = null, bool _create = true)
		{
			if (_event == null) { return null; }
			int type = _event.eventtype;
			string typeName = type >= 0 && type < ms_eventNames.Length ? ms_eventNames[type] : "Event" + type;
			string num = type == 4 && _event.collisionObjectView != null ? _event.collisionObjectView.id.ToString() : _event.enumb.ToString();
			return ResourceFile(_objectId, typeName + "_" + num + ".gml", _config, _create);
		}

		public static string GetEventCodePath(GMObject_Controller _object, GMEvent_View _event)
		{
			return _object != null ? GetObjectCodePath(_object.id, _event) : null;
		}

		public static string GetTimelineCodePath(Guid _timelineId, int _moment, string _config = null)
		{
			return ResourceFile(_timelineId, "moment_" + _moment + ".gml", _config);
		}

		public static string GetRoomCreationCodePath(Guid _roomId, string _config = null)
		{
			return ResourceFile(_roomId, "RoomCreationCode.gml", _config);
		}

		public static string GetInstanceCreationCodePath(Guid _roomId, IModelAccess _instance, string _config = null)
		{
			return _instance != null ? ResourceFile(_roomId, "InstanceCreationCode_" + _instance.id + ".gml", _config) : null;
		}

		public static string GetInstanceCreationCodePath(Guid _roomId, Guid _instanceId)
		{
			return ResourceFile(_roomId, "InstanceCreationCode_" + _instanceId + ".gml");
		}

		public static string GetNotesPath(Guid _id)
		{
			return ResourceFile(_id, ResourceName(_id) + ".txt");
		}

		public static string GetExtensionPath(Guid _id, string _config = null, bool _create = true)
		{
			return GetResourceDirectory(_id);
		}

		public static string GetDatafilePath(Guid _id)
		{
			string dir = GetProjectDirectory();
			return dir != null ? Path.Combine(dir, "datafiles") : null;
		}

		public static string GetSoundPath(Guid _id)
		{
			GMResource_Model res = RetrieveResource(_id) as GMResource_Model;
			string dir = GetResourceDirectory(_id);
			if (res == null || dir == null) { return null; }
			string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, res.name + ".*") : new string[0];
			foreach (string file in files)
			{
				if (!file.EndsWith(".yy", StringComparison.OrdinalIgnoreCase)) { return file; }
			}
			return null;
		}

		public static string GetFontBitmapPath(Guid _id, string _config = null, bool _create = true)
		{
			return ResourceFile(_id, ResourceName(_id) + ".png", _config, _create);
		}

		public static string GetGMS1FontBackupFilename(string _fontImageFile)
		{
			return Path.Combine(Path.GetDirectoryName(_fontImageFile), Path.GetFileNameWithoutExtension(_fontImageFile) + "_gms1" + Path.GetExtension(_fontImageFile));
		}

		public static string GetVertexPath(Guid _id)
		{
			return ResourceFile(_id, ResourceName(_id) + ".vsh");
		}

		public static string GetFragmentPath(Guid _id)
		{
			return ResourceFile(_id, ResourceName(_id) + ".fsh");
		}

		public static string GetTileMapPath(Guid _id)
		{
			return ResourceFile(_id, "output_tileset.png");
		}

		/// <summary>
		/// The image of one frame (or one layer of a frame) of a sprite.
		/// </summary>
		public static string GetImagePath(Guid _spriteId, Guid _layerId, Guid _frameId)
		{
			if (_layerId == Guid.Empty) { return ResourceFile(_spriteId, _frameId + ".png"); }
			return ResourceFile(_spriteId, Path.Combine("layers", _frameId.ToString(), _layerId + ".png"));
		}

		/// <summary>
		/// The files a frame keeps beside its image (spine atlas, json, textures), by kind.
		/// </summary>
		public static List<string> GetAssociatedImagePath(eSpriteAssociatedFile _file, GMSprite_Model _sprite, Guid _frameId)
		{
			List<string> paths = new List<string>();
			string dir = _sprite != null ? GetResourceDirectory(_sprite.id) : null;
			if (dir == null || !Directory.Exists(dir)) { return paths; }
			string pattern = _frameId + "*" + (_file == eSpriteAssociatedFile.Atlas ? ".atlas" : _file == eSpriteAssociatedFile.SpineTexture ? ".png" : "");
			foreach (string file in Directory.GetFiles(dir, pattern))
			{
				if (_file == eSpriteAssociatedFile.SpineTexture && Path.GetFileName(file) == _frameId + ".png") { continue; }
				paths.Add(file);
			}
			return paths;
		}
		#endregion Paths

		/// <summary>
		/// The game speed of the main options (frames per second), 60 without a project.
		/// </summary>
		public static float GetGameFramesPerSecond()
		{
			List<GMMainOptions_Controller> options = RetrieveResourceListByType<GMMainOptions_Controller>();
			GMMainOptions_Model main = options.Count > 0 ? options[0].BaseModel as GMMainOptions_Model : null;
			return main != null ? main.option_game_speed : 60.0f;
		}
	}
}
