/*
 * Models the saved project data for objects, their events and variables, room layers and the items
 * on them, asset groups, animation curves and extension files. Each saved member pairs a private
 * backing field with a [DataMember] property. The property reads through GetValue and writes
 * through one of three setters: SetValueAndThrowChange for values, SetValueAndAlwaysThrowChange
 * for lists, and UpdateResourceReference for links to other resources, which are also serialised
 * by ResourceLinkConverter. After loading, each owner's PostDeserialise gives its child resources
 * their parent and project, and SetIChangeableOwners makes the owner the Owner of each child list.
 * Container types implement IResourceContainer, so their children can be listed, found by name,
 * added and removed. Extension option values per config are kept outside the extension, in
 * ExternalConfigValues and in GMExtensionConfigSet, keyed by option guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>
	/// An object: its sprite, parent object, physics settings, the events it answers and the
	/// variables it defines or overrides from its parent.
	/// </summary>
	[DataContract]
	public partial class GMObject : ResourceBase, IResourceContainer
	{
		/// <summary>
		/// Set through UpdateResourceReference rather than the plain setter, like every member here
		/// that links to another resource; GMRInstance.SpriteResource reaches it through an
		/// instance's object.
		/// </summary>
		private GMSprite m_spriteId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMSprite spriteId { get { return GetValue(m_spriteId); } set { UpdateResourceReference(value, ref m_spriteId); } }
		private bool m_solid;
		[DataMember]
		public bool solid { get { return GetValue(m_solid); } set { SetValueAndThrowChange(value, ref m_solid); } }
		private bool m_visible = true;
		[DataMember]
		public bool visible { get { return GetValue(m_visible); } set { SetValueAndThrowChange(value, ref m_visible); } }
		private bool m_managed = true;
		[DataMember]
		public bool managed { get { return GetValue(m_managed); } set { SetValueAndThrowChange(value, ref m_managed); } }
		private GMSprite m_spriteMaskId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMSprite spriteMaskId { get { return GetValue(m_spriteMaskId); } set { UpdateResourceReference(value, ref m_spriteMaskId); } }
		private bool m_persistent;
		[DataMember]
		public bool persistent { get { return GetValue(m_persistent); } set { SetValueAndThrowChange(value, ref m_persistent); } }
		/// <summary>
		/// FindInheritedEvent walks the chain of objects through this link, and it stops at the
		/// first object it meets twice.
		/// </summary>
		private GMObject m_parentObjectId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMObject parentObjectId { get { return GetValue(m_parentObjectId); } set { UpdateResourceReference(value, ref m_parentObjectId); } }
		private bool m_physicsObject;
		[DataMember]
		public bool physicsObject { get { return GetValue(m_physicsObject); } set { SetValueAndThrowChange(value, ref m_physicsObject); } }
		private bool m_physicsSensor;
		[DataMember]
		public bool physicsSensor { get { return GetValue(m_physicsSensor); } set { SetValueAndThrowChange(value, ref m_physicsSensor); } }
		private int m_physicsShape = 1;
		[DataMember]
		public int physicsShape { get { return GetValue(m_physicsShape); } set { SetValueAndThrowChange(value, ref m_physicsShape); } }
		private int m_physicsGroup = 1;
		[DataMember]
		public int physicsGroup { get { return GetValue(m_physicsGroup); } set { SetValueAndThrowChange(value, ref m_physicsGroup); } }
		private float m_physicsDensity = 0.5f;
		[DataMember]
		public float physicsDensity { get { return GetValue(m_physicsDensity); } set { SetValueAndThrowChange(value, ref m_physicsDensity); } }
		private float m_physicsRestitution = 0.1f;
		[DataMember]
		public float physicsRestitution { get { return GetValue(m_physicsRestitution); } set { SetValueAndThrowChange(value, ref m_physicsRestitution); } }
		private float m_physicsLinearDamping = 0.1f;
		[DataMember]
		public float physicsLinearDamping { get { return GetValue(m_physicsLinearDamping); } set { SetValueAndThrowChange(value, ref m_physicsLinearDamping); } }
		private float m_physicsAngularDamping = 0.1f;
		[DataMember]
		public float physicsAngularDamping { get { return GetValue(m_physicsAngularDamping); } set { SetValueAndThrowChange(value, ref m_physicsAngularDamping); } }
		private float m_physicsFriction = 0.2f;
		[DataMember]
		public float physicsFriction { get { return GetValue(m_physicsFriction); } set { SetValueAndThrowChange(value, ref m_physicsFriction); } }
		private bool m_physicsStartAwake = true;
		[DataMember]
		public bool physicsStartAwake { get { return GetValue(m_physicsStartAwake); } set { SetValueAndThrowChange(value, ref m_physicsStartAwake); } }
		private bool m_physicsKinematic;
		[DataMember]
		public bool physicsKinematic { get { return GetValue(m_physicsKinematic); } set { SetValueAndThrowChange(value, ref m_physicsKinematic); } }
		/// <summary>
		/// Owned by this object through SetIChangeableOwners, together with the three lists below.
		/// </summary>
		private ResourceList<Point> m_physicsShapePoints = new ResourceList<Point>();
		[DataMember]
		public ResourceList<Point> physicsShapePoints { get { return GetValue(m_physicsShapePoints); } set { SetValueAndAlwaysThrowChange(value, ref m_physicsShapePoints); } }
		/// <summary>
		/// May hold null entries, and every loop over it here skips them. AddNewEvent refuses a
		/// second event with the same type, number and collision object, but AddResource only
		/// checks for the same instance.
		/// </summary>
		private ResourceList<GMEvent> m_eventList = new ResourceList<GMEvent>();
		[DataMember]
		public ResourceList<GMEvent> eventList { get { return GetValue(m_eventList); } set { SetValueAndAlwaysThrowChange(value, ref m_eventList); } }
		/// <summary>
		/// Variables this object defines. GetResource searches these before the events, so a
		/// property and an event sharing a name resolve to the property.
		/// </summary>
		private ResourceList<GMObjectProperty> m_properties = new ResourceList<GMObjectProperty>();
		[DataMember]
		public ResourceList<GMObjectProperty> properties { get { return GetValue(m_properties); } set { SetValueAndAlwaysThrowChange(value, ref m_properties); } }
		/// <summary>
		/// Values this object gives to inherited variables. PostDeserialise re-parents them, but
		/// unlike properties they are not listed by GetResources and not accepted by AddResource.
		/// </summary>
		private ResourceList<GMOverriddenProperty> m_overriddenProperties = new ResourceList<GMOverriddenProperty>();
		[DataMember]
		public ResourceList<GMOverriddenProperty> overriddenProperties { get { return GetValue(m_overriddenProperties); } set { SetValueAndAlwaysThrowChange(value, ref m_overriddenProperties); } }

		public GMObject() { version = new SerialiseVersion(1, 0); }

		/// <summary>Whether new events start with DefaultComment as their code.</summary>
		public static bool ShowDefaultComment = false;
		/// <summary>
		/// Static, so one value holds for every object in the process.
		/// </summary>
		public static string DefaultComment = string.Empty;

		/// <summary>
		/// Removes those of the events that belong to the object. The removal is handed to
		/// _confirmDelete, which runs it when (and as) it sees fit, e.g. after asking the user and
		/// inside an undoable action; with none it runs at once.
		/// </summary>
		public void DeleteEvents(List<GMEvent> _events, Action<Action> _confirmDelete = null)
		{
			// Intersect keeps only events that were both requested and are present in this object,
			// and drops repeats. For example, asking for [e1, e1, x], where x belongs to another
			// object, leaves [e1]. The snapshot is taken now, so a deferred delete works on this
			// list.
			List<GMEvent> toDelete = _events.Intersect(eventList).ToList();
			// When none of the events belong to this object, _confirmDelete is never called, so no
			// prompt or undo step is made.
			if (!toDelete.Any()) return;
			Action delete = () =>
			{
				// Works on the live list at the moment the action runs, which may be later than
				// the call.
				ResourceList<GMEvent> events = eventList;
				foreach (var ev in toDelete)
				{
					// Remove returns false for an event already taken out in the meantime, so
					// Delete runs only once for each event actually removed.
					if (events.Remove(ev)) ev.Delete();
				}
				// Assigns the same list back through the setter, whose
				// SetValueAndAlwaysThrowChange then runs once after all the removals, so watchers
				// of eventList hear of them together.
				eventList = events;
			};
			// With a callback, the removal may run later or never, and the method returns first
			// either way. Callers cannot assume the events are gone on return.
			if (_confirmDelete != null) _confirmDelete(delete); else delete();
		}

		/// <summary>
		/// _name lets a caller get the directory for a name other than the current one; e.g.
		/// GetDirectory("obj_new") gives objects/obj_new whatever the object is called now. With no
		/// name at all, "objects" is combined with an empty string.
		/// </summary>
		public override string GetDirectory(string _name = null) => FileIO.PathCombine("objects", _name ?? name ?? string.Empty);

		public override List<string> GetAllFilePaths()
		{
			// The object's own file comes first. It is followed by one code file per non-null
			// event, under the object's directory; e.g. obj_a with Create 0 and Step 0 adds
			// objects/obj_a/Create_0.gml and objects/obj_a/Step_0.gml.
			var files = new List<string>() { path };
			foreach (var ev in eventList) if (ev != null) files.Add(FileIO.PathCombine(GetDirectory(), ev.GetCodePath()));
			return files;
		}

		/// <summary>
		/// Each child list gets this object as its Owner; a list that is null is skipped.
		/// </summary>
		protected override void SetIChangeableOwners()
		{
			if (eventList != null) eventList.Owner = this;
			if (properties != null) properties.Owner = this;
			if (overriddenProperties != null) overriddenProperties.Owner = this;
			if (physicsShapePoints != null) physicsShapePoints.Owner = this;
		}

		public override void PostDeserialise(GMProject _project)
		{
			// The base runs first. Each child then gets this object as parent before its own
			// PostDeserialise runs, so the parent is already in place when the child finishes
			// loading. Null entries are skipped.
			base.PostDeserialise(_project);
			foreach (var ev in eventList) { if (ev == null) continue; ev.parent = this; ev.PostDeserialise(_project); }
			foreach (var p in properties) { if (p == null) continue; p.parent = this; p.PostDeserialise(_project); }
			foreach (var p in overriddenProperties) { if (p == null) continue; p.parent = this; p.PostDeserialise(_project); }
		}

		/// <summary>Renames the event code files along with the object's directory.</summary>
		protected override bool Rename(string _newName) => base.Rename(_newName);

		/// <summary>The event of this object with the given type and number (and collision object).</summary>
		public GMEvent FindEvent(int _eventType, int _eventNum, GMObject _collisionObject = null)
		{
			// For a collision event the collision object must match by reference, and a null
			// argument matches only an event with no collision object. For any other type
			// _collisionObject is ignored, so FindEvent(0, 0, someObject) still finds Create 0.
			// The first match in list order wins.
			return eventList.FirstOrDefault(e => e != null && e.eventType == _eventType && e.eventNum == _eventNum
				&& (_eventType != GMEvent.EV_COLLISION || e.collisionObjectId == _collisionObject));
		}

		/// <summary>The event as defined by this object or the nearest parent that defines it.</summary>
		public GMEvent FindInheritedEvent(GMEvent _event, out GMObject _owner)
		{
			// seen ends the walk at the first repeat: with parents A -> B -> A, it checks A, then
			// B, then stops instead of looping. A match in this object beats one in any parent,
			// and _owner tells the caller which object in the chain holds the event.
			var seen = new HashSet<GMObject>();
			for (GMObject o = this; o != null && seen.Add(o); o = o.parentObjectId)
			{
				var found = o.FindEvent(_event.eventType, _event.eventNum, _event.collisionObjectId);
				if (found != null) { _owner = o; return found; }
			}
			_owner = null;
			return null;
		}

		/// <summary>Adds a new event to the object (its code file holding _code when given); null when it already has it.</summary>
		public GMEvent AddNewEvent(int _eventType, int _eventNum, GMObject _collisionObject, object _undoContext = null, string _code = null)
		{
			// A duplicate key returns null before anything is touched: no event is added and no
			// file is written.
			if (FindEvent(_eventType, _eventNum, _collisionObject) != null) return null;
			// The event takes its DnD flag from ProjectInfo.isDnD and copies this object's project
			// and State. It is parented before it is added, so it is complete when the list
			// reports the addition.
			var ev = new GMEvent { eventType = _eventType, eventNum = _eventNum, collisionObjectId = _collisionObject, isDnD = ProjectInfo.isDnD };
			ev.parent = this;
			ev.project = project;
			ev.State = State;
			eventList.Add(ev);
			// the list's own change names no property: its watchers (the event list) hear of it by name
			Throw_Change(nameof(eventList));
			// The code file is written only when code is given and the object is in a project,
			// because the path is built from the project's path. Otherwise the event is added with
			// no file. An empty string still writes an empty file.
			if (_code != null && project != null)
			{
				// e.g. a project file in folder P, object obj_a and a Step 0 event give
				// P/objects/obj_a/Step_0.gml. The folder is created first, since the object's
				// directory may not exist yet.
				string file = FileIO.PathCombine(FileIO.FolderName(ProjectInfo.GetProjectPath(project)), GetDirectory(), ev.GetCodePath());
				FileIO.CreateFolder(FileIO.FolderName(file));
				FileIO.WriteTextFile(file, _code);
			}
			return ev;
		}

		/// <summary>Events of other objects that collide with this one.</summary>
		public IEnumerable<GMEvent> GetReferencingCollisionEvents(bool _includeSelf = true)
		{
			// Without a project there are no objects to search, so the result is empty. OfType
			// drops anything returned that is not an object.
			var objects = project?.GetResourcesByType<GMObject>() ?? new List<ResourceBase>();
			// Includes this object's collision events with itself unless _includeSelf is false.
			// ToList makes a snapshot, so callers may change event lists while iterating the
			// result.
			return objects.OfType<GMObject>().Where(o => _includeSelf || o != this)
				.SelectMany(o => o.eventList).Where(e => e != null && e.eventType == GMEvent.EV_COLLISION && e.collisionObjectId == this).ToList();
		}

		#region IResourceContainer
		/// <summary>
		/// Reports sub-resources only, never children.
		/// </summary>
		public bool ContainsChildren() => false;
		public bool ContainsSubResources() => true;
		/// <summary>
		/// Events come before properties in the list handed to _sort. Overridden properties and
		/// physics points are not included.
		/// </summary>
		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
			=> _sort(eventList.Cast<ResourceBase>().Concat(properties).ToList());
		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			// Searches properties first, then events, by exact name. An event whose name is unset
			// reads as empty, so searching for an empty name can return an event.
			_res = properties.FirstOrDefault(p => p?.name == _resourceName) as ResourceBase ?? eventList.FirstOrDefault(e => e?.name == _resourceName);
			return _res != null;
		}
		public bool AddResource(ResourceBase _res)
		{
			// Only events and properties are accepted, each instance once, and the new child is
			// parented here. Anything else, or a child already held, gives false.
			if (_res is GMEvent ev && !eventList.Contains(ev)) { eventList.Add(ev); ev.parent = this; return true; }
			if (_res is GMObjectProperty p && !properties.Contains(p)) { properties.Add(p); p.parent = this; return true; }
			return false;
		}
		public bool RemoveResource(ResourceBase _res)
		{
			// Removes the child without clearing its parent.
			if (_res is GMEvent ev) return eventList.Remove(ev);
			if (_res is GMObjectProperty p) return properties.Remove(p);
			return false;
		}
		#endregion
	}

	/// <summary>
	/// One event of an object (or of a timeline moment or sequence track); its code is kept in a
	/// file of its own beside the owner's .yy, named after its type and number.
	/// </summary>
	[DataContract]
	public partial class GMEvent : ResourceBase
	{
		private bool m_isDnD;
		[DataMember]
		public bool isDnD { get { return GetValue(m_isDnD); } set { SetValueAndThrowChange(value, ref m_isDnD); } }
		private int m_eventNum;
		[DataMember]
		public int eventNum { get { return GetValue(m_eventNum); } set { SetValueAndThrowChange(value, ref m_eventNum); } }
		private int m_eventType;
		[DataMember]
		public int eventType { get { return GetValue(m_eventType); } set { SetValueAndThrowChange(value, ref m_eventType); } }
		/// <summary>
		/// Read only for EV_COLLISION events: FindEvent and GetCodePath ignore it for every other
		/// type.
		/// </summary>
		private GMObject m_collisionObjectId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMObject collisionObjectId { get { return GetValue(m_collisionObjectId); } set { UpdateResourceReference(value, ref m_collisionObjectId); } }

		/// <summary>
		/// EV_CREATE is index 0 in GetCodePath's name table ("Create"). EV_COLLISION, 4, turns on
		/// collision-object matching and naming.
		/// </summary>
		public const int EV_CREATE = 0;
		public const int EV_COLLISION = 4;

		/// <summary>
		/// Never null: an unset name reads as an empty string.
		/// </summary>
		public override string name { get { return base.name ?? string.Empty; } set { base.name = value; } }
		/// <summary>
		/// Events are saved without a parent link, and their names need not be unique.
		/// </summary>
		public override bool ShouldSerializeparent() => false;
		public override bool NameMustBeUnique() => false;
		/// <summary>
		/// An event has no directory of its own; its code file lives in the owner's directory.
		/// </summary>
		public override bool HasOwnDirectory() => false;
		/// <summary>
		/// With no parent the directory is empty.
		/// </summary>
		public override string GetDirectory(string _name = null) => parent?.GetDirectory() ?? string.Empty;

		/// <summary>The code file name, e.g. "Step_0.gml", "Collision_obj_wall.gml" or a moment's "moment_3.gml".</summary>
		public string GetCodePath(string _name = null)
		{
			// A moment's event is named by its number alone, whatever its type.
			if (parent is GMMoment) return "moment_" + eventNum + ".gml";
			// Indexed by eventType, so the order must stay in step with the type numbers; for
			// example, entry 4 must remain Collision to match EV_COLLISION.
			string[] names = { "Create", "Destroy", "Alarm", "Step", "Collision", "Keyboard", "Mouse", "Other", "Draw", "KeyPress", "KeyRelease", "Trigger", "CleanUp", "Gesture", "PreCreate" };
			// Types outside the table get a generic name: eventType 20 with eventNum 1 gives
			// Event20_1.gml, and eventType -1 gives Event-1_1.gml.
			string type = eventType >= 0 && eventType < names.Length ? names[eventType] : "Event" + eventType;
			// For collisions, an explicit _name wins, then the collision object's name, then the
			// number; a collision with no object and eventNum 0 gives Collision_0.gml. Other types
			// use the number, so Alarm with eventNum 3 gives Alarm_3.gml.
			string num = eventType == EV_COLLISION ? (_name ?? collisionObjectId?.name ?? eventNum.ToString()) : eventNum.ToString();
			return type + "_" + num + ".gml";
		}

		/// <summary>
		/// Joins the folder of the project file, the owner's directory and the code file name. With
		/// no project path, the folder part is taken from an empty string.
		/// </summary>
		public string GetFullCodePath(string _name = null)
			=> FileIO.PathCombine(FileIO.FolderName(ProjectInfo.GetProjectPath(project) ?? string.Empty), GetDirectory(), GetCodePath(_name));
	}

	/// <summary>A variable an object defines for its instances.</summary>
	[DataContract]
	public partial class GMObjectProperty : ResourceBase
	{
		/// <summary>The variable's name, which is the property's name.</summary>
		public string varName { get { return name; } set { name = value; } }
		/// <summary>
		/// varFriendlyName and varDescription have no DataMember, so they are outside the data
		/// contract, and their setters raise no change.
		/// </summary>
		public string varFriendlyName { get; set; }
		public string varDescription { get; set; }

		private eObjectPropertyType m_varType;
		[DataMember]
		public eObjectPropertyType varType { get { return GetValue(m_varType); } set { SetValueAndThrowChange(value, ref m_varType); } }
		/// <summary>
		/// Held as text whatever varType is; a new property starts at "0".
		/// </summary>
		private string m_value = "0";
		[DataMember]
		public string value { get { return GetValue(m_value); } set { SetValueAndThrowChange(value, ref m_value); } }
		private bool m_rangeEnabled;
		[DataMember]
		public bool rangeEnabled { get { return GetValue(m_rangeEnabled); } set { SetValueAndThrowChange(value, ref m_rangeEnabled); } }
		/// <summary>
		/// A new property's range is 0 to 10, and it is off until rangeEnabled is set.
		/// </summary>
		private float m_rangeMin;
		[DataMember]
		public float rangeMin { get { return GetValue(m_rangeMin); } set { SetValueAndThrowChange(value, ref m_rangeMin); } }
		private float m_rangeMax = 10f;
		[DataMember]
		public float rangeMax { get { return GetValue(m_rangeMax); } set { SetValueAndThrowChange(value, ref m_rangeMax); } }
		/// <summary>
		/// The choices for a list-typed variable; multiselect says whether more than one may be
		/// picked.
		/// </summary>
		private ResourceList<string> m_listItems = new ResourceList<string>();
		[DataMember]
		public ResourceList<string> listItems { get { return GetValue(m_listItems); } set { SetValueAndAlwaysThrowChange(value, ref m_listItems); } }
		private bool m_multiselect;
		[DataMember]
		public bool multiselect { get { return GetValue(m_multiselect); } set { SetValueAndThrowChange(value, ref m_multiselect); } }
		private ResourceList<string> m_filters = new ResourceList<string>();
		[DataMember]
		public ResourceList<string> filters { get { return GetValue(m_filters); } set { SetValueAndAlwaysThrowChange(value, ref m_filters); } }
		private ResourceBase m_resource;
		/// <summary>The asset an asset-typed variable holds.</summary>
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public ResourceBase resource { get { return GetValue(m_resource); } set { UpdateResourceReference(value, ref m_resource); } }

		/// <summary>
		/// Saved without a parent link; several may share a name.
		/// </summary>
		public override bool ShouldSerializeparent() => false;
		public override bool NameMustBeUnique() => false;
	}

	/// <summary>A variable of a parent object (or of an instance's object) given another value.</summary>
	[DataContract]
	public partial class GMOverriddenProperty : ResourceBase
	{
		/// <summary>The name of the variable given another value.</summary>
		public string varName => propertyId?.name;

		/// <summary>
		/// The overridden variable. varName reads its name, so an override with no property has a
		/// null varName.
		/// </summary>
		private GMObjectProperty m_propertyId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMObjectProperty propertyId { get { return GetValue(m_propertyId); } set { UpdateResourceReference(value, ref m_propertyId); } }
		/// <summary>
		/// The object whose variable is overridden. This can differ from the override's parent, for
		/// example a room instance that overrides its object's variable.
		/// </summary>
		private GMObject m_objectId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMObject objectId { get { return GetValue(m_objectId); } set { UpdateResourceReference(value, ref m_objectId); } }
		/// <summary>
		/// Leaves the value and both links null.
		/// </summary>
		public GMOverriddenProperty() { }

		/// <summary>An override of _property for _object, held by _owner (an object or a room instance), starting at the property's own value.</summary>
		public GMOverriddenProperty(GMObjectProperty _property, GMObject _object, ResourceBase _owner)
		{
			// Writes the fields directly, bypassing the setters, so building an override raises no
			// change and does not go through UpdateResourceReference. The value is copied from the
			// property, or null without one; resource is not copied.
			m_propertyId = _property;
			m_objectId = _object;
			m_value = _property?.value;
			parent = _owner;
		}

		/// <summary>
		/// Null until it is set, or copied from a property by the constructor.
		/// </summary>
		private string m_value;
		[DataMember]
		public string value { get { return GetValue(m_value); } set { SetValueAndThrowChange(value, ref m_value); } }
		private ResourceBase m_resource;
		/// <summary>The asset an asset-typed variable holds.</summary>
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public ResourceBase resource { get { return GetValue(m_resource); } set { UpdateResourceReference(value, ref m_resource); } }

		public override bool ShouldSerializeparent() => false;
		public override bool NameMustBeUnique() => false;
	}

	/// <summary>
	/// Something placed on a room layer; it may follow the matching item of the parent room.
	/// </summary>
	[DataContract]
	public partial class GMRItem : ResourceBase
	{
		/// <summary>The start of the names made up for new items of this kind; a random hex suffix follows.</summary>
		public virtual string itemBaseName => "graphic_";
		private bool m_frozen;
		[DataMember]
		public bool frozen { get { return GetValue(m_frozen); } set { SetValueAndThrowChange(value, ref m_frozen); } }
		private bool m_ignore;
		[DataMember]
		public bool ignore { get { return GetValue(m_ignore); } set { SetValueAndThrowChange(value, ref m_ignore); } }
		/// <summary>
		/// The matching item in the parent room; inheritedItem reads this same link.
		/// </summary>
		private GMRItem m_inheritedItemId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMRItem inheritedItemId { get { return GetValue(m_inheritedItemId); } set { UpdateResourceReference(value, ref m_inheritedItemId); } }
		private bool m_inheritItemSettings;
		[DataMember]
		public bool inheritItemSettings
		{
			get { return GetValue(m_inheritItemSettings); }
			// Turning the flag on runs UpdateInheritance first so the link is made, and then
			// stores the flag. Turning it off through this setter only stores false and copies no
			// values; BreakInheritance does the copying.
			set { if (value) UpdateInheritance(); SetValueAndThrowChange(value, ref m_inheritItemSettings); }
		}

		public GMRItem inheritedItem => inheritedItemId;
		public GMRLayer OwnerLayer => parent as GMRLayer;
		public ResourceBase OwnerResource => OwnerRoom;
		/// <summary>
		/// Walks up the parent chain to the first room, or gives null when the item is not in a
		/// room.
		/// </summary>
		public GMRoom OwnerRoom { get { for (ResourceBase r = parent; r != null; r = r.parent) if (r is GMRoom room) return room; return null; } }

		/// <summary>Keeps the values taken from the parent item as its own and stops following it.</summary>
		public void BreakInheritance()
		{
			// An item that is not inheriting is left alone and raises no change.
			if (!inheritItemSettings) return;
			// Read while the flag is still on, so the getters give the inherited values.
			var props = GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && p.IsDefined(typeof(CanInheritAttribute), true)).ToList();
			// Only read-write properties marked CanInherit are taken, including markings inherited
			// from overridden members. Every value is read before any is written, so no write can
			// alter a later read.
			var values = props.Select(p => p.GetValue(this)).ToList();
			// Clears the backing field directly, not through the setter, so UpdateInheritance does
			// not run and no change fires yet. The writes below then store each value as the
			// item's own.
			m_inheritItemSettings = false;
			for (int i = 0; i < props.Count; ++i) props[i].SetValue(this, values[i]);
			// A single change for the flag, raised after all the values are in place.
			Throw_Change(nameof(inheritItemSettings));
		}

		/// <summary>Links the item to the one it follows in the parent room; the item kinds do the matching.</summary>
		public virtual void UpdateInheritance() { }

		/// <summary>Stops following the parent room's item, keeping what it showed.</summary>
		public void RemoveInheritance()
		{
			// Values are kept before the link is cleared, so nothing shown is lost. If the flag
			// was already off, only the link is cleared.
			BreakInheritance();
			inheritedItemId = null;
		}

		/// <summary>The asset the item shows.</summary>
		public virtual ResourceBase GetReferencedResource() => null;

		/// <summary>An item whose asset is gone is removed from its layer.</summary>
		protected void DeleteOnNullId(ResourceBase _id)
		{
			// Acts only when the id is null, the item is active, and no load or conversion is in
			// progress, so items survive links that are null during those phases. Removal goes
			// through the parent layer's container interface; an item whose parent is not such a
			// layer stays.
			if (_id == null && State == ResourceState.Active && ProjectInfo.Loading == null && !ProjectInfo.Converting) (OwnerLayer as IResourceContainer)?.RemoveResource(this);
		}
	}

	/// <summary>An instance of an object placed in a room.</summary>
	[DataContract]
	public partial class GMRInstance : GMRItem
	{
		/// <summary>
		/// Overrides of the object's variables for this instance alone; PostDeserialise re-parents
		/// them to the instance.
		/// </summary>
		private ResourceList<GMOverriddenProperty> m_properties = new ResourceList<GMOverriddenProperty>();
		[DataMember]
		public ResourceList<GMOverriddenProperty> properties { get { return GetValue(m_properties); } set { SetValueAndAlwaysThrowChange(value, ref m_properties); } }
		private bool m_isDnd;
		[DataMember]
		public bool isDnd { get { return GetValue(m_isDnd); } set { SetValueAndThrowChange(value, ref m_isDnd); } }
		/// <summary>
		/// ObjectResource and GetReferencedResource both return this link, and SpriteResource
		/// follows it to the object's sprite.
		/// </summary>
		private GMObject m_objectId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMObject objectId { get { return GetValue(m_objectId); } set { UpdateResourceReference(value, ref m_objectId); } }
		private bool m_inheritCode;
		[DataMember]
		public bool inheritCode { get { return GetValue(m_inheritCode); } set { SetValueAndThrowChange(value, ref m_inheritCode); } }
		private bool m_hasCreationCode;
		[DataMember]
		public bool hasCreationCode { get { return GetValue(m_hasCreationCode); } set { SetValueAndThrowChange(value, ref m_hasCreationCode); } }
		private uint m_colour = 0xFFFFFFFF;
		[DataMember]
		public uint colour { get { return GetValue(m_colour); } set { SetValueAndThrowChange(value, ref m_colour); } }
		private float m_rotation;
		[DataMember]
		public float rotation { get { return GetValue(m_rotation); } set { SetValueAndThrowChange(value, ref m_rotation); } }
		private float m_scaleX = 1f;
		[DataMember]
		public float scaleX { get { return GetValue(m_scaleX); } set { SetValueAndThrowChange(value, ref m_scaleX); } }
		private float m_scaleY = 1f;
		[DataMember]
		public float scaleY { get { return GetValue(m_scaleY); } set { SetValueAndThrowChange(value, ref m_scaleY); } }
		private float m_imageIndex;
		[DataMember]
		public float imageIndex { get { return GetValue(m_imageIndex); } set { SetValueAndThrowChange(value, ref m_imageIndex); } }
		private float m_imageSpeed = 1f;
		[DataMember]
		public float imageSpeed { get { return GetValue(m_imageSpeed); } set { SetValueAndThrowChange(value, ref m_imageSpeed); } }

		private bool m_flipX;
		[DataMember]
		public bool flipX { get { return GetValue(m_flipX); } set { SetValueAndThrowChange(value, ref m_flipX); } }
		private bool m_flipY;
		[DataMember]
		public bool flipY { get { return GetValue(m_flipY); } set { SetValueAndThrowChange(value, ref m_flipY); } }

		public GMObject ObjectResource => objectId;
		/// <summary>The creation code file's full path, under _projectDir (the project's folder when null).</summary>
		public string GetFullCreationCodePath(string _projectDir = null, string _name = null)
			=> FileIO.PathCombine(_projectDir ?? FileIO.FolderName(ProjectInfo.GetProjectPath(project) ?? string.Empty), OwnerRoom?.GetDirectory() ?? string.Empty, GetCodePath(_name));
		/// <summary>
		/// Null when the instance has no object or the object has no sprite.
		/// </summary>
		public GMSprite SpriteResource => objectId?.spriteId;
		/// <summary>
		/// Null when the followed item is not an instance.
		/// </summary>
		public GMRInstance inheritedInstance => inheritedItem as GMRInstance;
		public override ResourceBase GetReferencedResource() => objectId;

		/// <summary>The creation code file, e.g. "InstanceCreationCode_inst_1.gml".</summary>
		public string GetCodePath(string _name = null) => "InstanceCreationCode_" + (_name ?? name) + ".gml";

		/// <summary>
		/// Only the overrides list is given an owner here.
		/// </summary>
		protected override void SetIChangeableOwners() { if (properties != null) properties.Owner = this; }

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
			// Null overrides are skipped; the rest get the instance as parent before finishing
			// their own load.
			foreach (var p in properties) { if (p == null) continue; p.parent = this; p.PostDeserialise(_project); }
		}
	}

	/// <summary>A sprite placed on an asset layer.</summary>
	[DataContract]
	public partial class GMRSpriteGraphic : GMRItem
	{
		/// <summary>
		/// The item's shown asset, returned by GetReferencedResource.
		/// </summary>
		private GMSprite m_spriteId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMSprite spriteId { get { return GetValue(m_spriteId); } set { UpdateResourceReference(value, ref m_spriteId); } }
		private bool m_flipX;
		[DataMember]
		public bool flipX { get { return GetValue(m_flipX); } set { SetValueAndThrowChange(value, ref m_flipX); } }
		private bool m_flipY;
		[DataMember]
		public bool flipY { get { return GetValue(m_flipY); } set { SetValueAndThrowChange(value, ref m_flipY); } }
		private float m_headPosition;
		[DataMember]
		public float headPosition { get { return GetValue(m_headPosition); } set { SetValueAndThrowChange(value, ref m_headPosition); } }
		private float m_rotation;
		[DataMember]
		public float rotation { get { return GetValue(m_rotation); } set { SetValueAndThrowChange(value, ref m_rotation); } }
		private float m_scaleX = 1f;
		[DataMember]
		public float scaleX { get { return GetValue(m_scaleX); } set { SetValueAndThrowChange(value, ref m_scaleX); } }
		private float m_scaleY = 1f;
		[DataMember]
		public float scaleY { get { return GetValue(m_scaleY); } set { SetValueAndThrowChange(value, ref m_scaleY); } }
		private float m_animationSpeed = 1f;
		[DataMember]
		public float animationSpeed { get { return GetValue(m_animationSpeed); } set { SetValueAndThrowChange(value, ref m_animationSpeed); } }
		private uint m_colour = 0xFFFFFFFF;
		[DataMember]
		public uint colour { get { return GetValue(m_colour); } set { SetValueAndThrowChange(value, ref m_colour); } }

		/// <summary>
		/// The sprite, or null when the link is empty.
		/// </summary>
		public override ResourceBase GetReferencedResource() => spriteId;
	}

	/// <summary>A sequence placed on an asset layer.</summary>
	[DataContract]
	public partial class GMRSequenceGraphic : GMRItem
	{
		private GMSequence m_sequenceId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMSequence sequenceId { get { return GetValue(m_sequenceId); } set { UpdateResourceReference(value, ref m_sequenceId); } }
		private float m_headPosition;
		[DataMember]
		public float headPosition { get { return GetValue(m_headPosition); } set { SetValueAndThrowChange(value, ref m_headPosition); } }
		private float m_rotation;
		[DataMember]
		public float rotation { get { return GetValue(m_rotation); } set { SetValueAndThrowChange(value, ref m_rotation); } }
		private float m_scaleX = 1f;
		[DataMember]
		public float scaleX { get { return GetValue(m_scaleX); } set { SetValueAndThrowChange(value, ref m_scaleX); } }
		private float m_scaleY = 1f;
		[DataMember]
		public float scaleY { get { return GetValue(m_scaleY); } set { SetValueAndThrowChange(value, ref m_scaleY); } }
		private float m_animationSpeed = 1f;
		[DataMember]
		public float animationSpeed { get { return GetValue(m_animationSpeed); } set { SetValueAndThrowChange(value, ref m_animationSpeed); } }
		private uint m_colour = 0xFFFFFFFF;
		[DataMember]
		public uint colour { get { return GetValue(m_colour); } set { SetValueAndThrowChange(value, ref m_colour); } }

		/// <summary>
		/// The sequence, or null when the link is empty.
		/// </summary>
		public override ResourceBase GetReferencedResource() => sequenceId;
	}

	/// <summary>A room layer of object instances.</summary>
	[DataContract]
	public partial class GMRInstanceLayer : GMRLayer
	{
		/// <summary>Whether resources of the type dropped on an instance layer are placed there (objects, as instances).</summary>
		public static bool LayerAcceptsType(Type _type) => _type != null && typeof(GMObject).IsAssignableFrom(_type);

		/// <summary>
		/// Only this list takes GMRInstance items through AddResource; other kinds are passed to
		/// the base layer.
		/// </summary>
		private ResourceList<GMRInstance> m_instances = new ResourceList<GMRInstance>();
		[DataMember]
		public ResourceList<GMRInstance> instances { get { return GetValue(m_instances); } set { SetValueAndAlwaysThrowChange(value, ref m_instances); } }

		/// <summary>
		/// base runs first, so the base layer's own lists still get their owner.
		/// </summary>
		protected override void SetIChangeableOwners() { base.SetIChangeableOwners(); if (instances != null) instances.Owner = this; }

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
			// Null instances are skipped; each of the others gets this layer as parent before its
			// own PostDeserialise.
			foreach (var i in instances) { if (i == null) continue; i.parent = this; i.PostDeserialise(_project); }
		}

		/// <summary>
		/// Instances come first, then whatever the base layer lists, fetched unsorted, and _sort is
		/// applied once to the combined list.
		/// </summary>
		public override IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
			=> _sort(instances.Cast<ResourceBase>().Concat(base.GetResources(ContainerSorting.None, _recursive)).ToList());

		public override bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			// The base layer is searched first, so its resource wins over an instance with the
			// same name; otherwise the first instance with that exact name is returned.
			if (base.GetResource(_resourceName, _resourcePath, _recursive, out _res)) return true;
			_res = instances.FirstOrDefault(i => i?.name == _resourceName);
			return _res != null;
		}

		public override bool AddResource(ResourceBase _res)
		{
			if (_res is GMRInstance item)
			{
				// An instance already on this layer is refused. A new one is parented here, but it
				// is not taken off any layer it was on before.
				if (instances.Contains(item)) return false;
				instances.Add(item);
				item.parent = this;
				return true;
			}
			return base.AddResource(_res);
		}

		/// <summary>
		/// Instances are removed from this list; anything else goes to the base layer.
		/// </summary>
		public override bool RemoveResource(ResourceBase _res) => _res is GMRInstance item ? instances.Remove(item) : base.RemoveResource(_res);
	}

	/// <summary>A room layer of tiles from a tile set.</summary>
	[DataContract]
	public partial class GMRTileLayer : GMRLayer
	{
		private GMTileSet m_tilesetId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMTileSet tilesetId { get { return GetValue(m_tilesetId); } set { UpdateResourceReference(value, ref m_tilesetId); } }
		private int m_x;
		[DataMember]
		public int x { get { return GetValue(m_x); } set { SetValueAndThrowChange(value, ref m_x); } }
		private int m_y;
		[DataMember]
		public int y { get { return GetValue(m_y); } set { SetValueAndThrowChange(value, ref m_y); } }
		/// <summary>
		/// Starts as an empty 0 by 0 map. The whole map is replaced through SetValueAndThrowChange
		/// rather than the list setter, and SetIChangeableOwners makes the layer its Owner.
		/// </summary>
		private TileMap m_tiles = new TileMap(0, 0);
		[DataMember]
		public TileMap tiles { get { return GetValue(m_tiles); } set { SetValueAndThrowChange(value, ref m_tiles); } }

		protected override void SetIChangeableOwners() { base.SetIChangeableOwners(); if (tiles != null) tiles.Owner = this; }

		/// <summary>The tile size of the tile set when the layer was last laid out, to notice a change of it.</summary>
		public int prevTileWidth { get; set; }
		/// <summary>
		/// Neither prevTileWidth nor prevTileHeight has a DataMember, so they are outside the data
		/// contract and a loaded layer starts them at 0.
		/// </summary>
		public int prevTileHeight { get; set; }
	}

	/// <summary>A room layer of sprites and sequences.</summary>
	[DataContract]
	public partial class GMRAssetLayer : GMRLayer
	{
		/// <summary>
		/// Holds any GMRItem. AddResource places every item kind here, instances included, since
		/// GMRInstance is a GMRItem.
		/// </summary>
		private ResourceList<GMRItem> m_assets = new ResourceList<GMRItem>();
		[DataMember]
		public ResourceList<GMRItem> assets { get { return GetValue(m_assets); } set { SetValueAndAlwaysThrowChange(value, ref m_assets); } }

		protected override void SetIChangeableOwners() { base.SetIChangeableOwners(); if (assets != null) assets.Owner = this; }

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
			foreach (var a in assets) { if (a == null) continue; a.parent = this; a.PostDeserialise(_project); }
		}

		/// <summary>
		/// Assets come first, then the base layer's resources fetched unsorted; the combined list
		/// is sorted once.
		/// </summary>
		public override IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
			=> _sort(assets.Cast<ResourceBase>().Concat(base.GetResources(ContainerSorting.None, _recursive)).ToList());

		public override bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			// A base-layer resource with the same name takes precedence over an asset.
			if (base.GetResource(_resourceName, _resourcePath, _recursive, out _res)) return true;
			_res = assets.FirstOrDefault(i => i?.name == _resourceName);
			return _res != null;
		}

		public override bool AddResource(ResourceBase _res)
		{
			if (_res is GMRItem item)
			{
				// An item already held is refused. A new one is parented here, but it is not taken
				// off any layer it was on before.
				if (assets.Contains(item)) return false;
				assets.Add(item);
				item.parent = this;
				return true;
			}
			return base.AddResource(_res);
		}

		/// <summary>
		/// Items are removed from assets; anything else is passed to the base layer.
		/// </summary>
		public override bool RemoveResource(ResourceBase _res) => _res is GMRItem item ? assets.Remove(item) : base.RemoveResource(_res);

		/// <summary>Whether a dropped asset of _type goes on an asset layer (sprites, sequences, particle systems, fonts: the room's item makers give them graphics and texts; not objects).</summary>
		public static bool LayerAcceptsType(Type _type) => _type != null && new[] { typeof(GMSprite), typeof(GMSequence), typeof(GMParticleSystem), typeof(GMFont) }.Any(_t => _t.IsAssignableFrom(_type));
	}

	/// <summary>A room layer showing a path.</summary>
	[DataContract]
	public partial class GMRPathLayer : GMRLayer
	{
		/// <summary>
		/// The path shown by the layer.
		/// </summary>
		private GMPath m_pathId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMPath pathId { get { return GetValue(m_pathId); } set { UpdateResourceReference(value, ref m_pathId); } }
		private uint m_colour = 0xFFFF0000;
		[DataMember]
		public uint colour { get { return GetValue(m_colour); } set { SetValueAndThrowChange(value, ref m_colour); } }
	}

	/// <summary>A group of assets built together (texture pages, audio groups).</summary>
	[DataContract]
	public partial class GMBaseGroup : ResourceBase
	{
		/// <summary>
		/// Unlike the other types here, both members go through GetConfigValue and
		/// SetConfigValueAndThrowChange. targets starts at All and customOptions at an empty
		/// string.
		/// </summary>
		private eTargetPlatforms m_targets = eTargetPlatforms.All;
		[DataMember]
		public eTargetPlatforms targets { get { return GetConfigValue(m_targets); } set { SetConfigValueAndThrowChange(value, ref m_targets); } }
		private string m_customOptions = "";
		[DataMember]
		public string customOptions { get { return GetConfigValue(m_customOptions); } set { SetConfigValueAndThrowChange(value, ref m_customOptions); } }

		/// <summary>
		/// Groups are saved without a parent link and have no directory of their own.
		/// </summary>
		public override bool ShouldSerializeparent() => false;
		public override bool HasOwnDirectory() => false;
	}

	/// <summary>An audio group: sounds loaded and unloaded together.</summary>
	[DataContract]
	public partial class GMAudioGroup : GMBaseGroup
	{
		/// <summary>
		/// A static, writable field, so every caller shares the same value.
		/// </summary>
		public static string DefaultGroupName = "audiogroup_default";

		/// <summary>
		/// The path is just the name, or _name when given, with nothing added.
		/// </summary>
		public override string GetPath(string _name = null) => _name ?? name;
		/// <summary>
		/// Every audio group reports the same directory, whatever _name is.
		/// </summary>
		public override string GetDirectory(string _name = null) => "audiogroups";
	}

	/// <summary>An animation curve: channels of points over 0..1.</summary>
	[InspectableClass]
	[DataContract]
	public partial class GMAnimCurve : ResourceBase, IResourceContainer
	{
		/// <summary>
		/// The interpolation each channel reports through GMAnimCurveChannel.function.
		/// </summary>
		private eAnimCurveType m_function = eAnimCurveType.CentripetalCatmullRom;
		[DataMember]
		public eAnimCurveType function { get { return GetValue(m_function); } set { SetValueAndThrowChange(value, ref m_function); } }
		/// <summary>
		/// Edited in the inspector through a custom layout, with values from different curves never
		/// merged.
		/// </summary>
		private ResourceList<GMAnimCurveChannel> m_channels = new ResourceList<GMAnimCurveChannel>();
		[DataMember]
		[Inspectable(CustomLayout = "dalf_inspector_animcurve", AllowCoalesce = false)]
		public ResourceList<GMAnimCurveChannel> channels { get { return GetValue(m_channels); } set { SetValueAndAlwaysThrowChange(value, ref m_channels); } }

		public override string GetDirectory(string _name = null) => FileIO.PathCombine("animcurves", _name ?? name ?? string.Empty);

		/// <summary>
		/// Out-of-range indices, negatives included, give null instead of throwing.
		/// </summary>
		public GMAnimCurveChannel GetChannel(int _index) => _index >= 0 && _index < channels.Count ? channels[_index] : null;

		/// <summary>The colours new channels take in turn (packed as the channels store them).</summary>
		private static readonly uint[] DEFAULT_CHANNEL_COLOURS = { 0xFFC0690C, 0xFF2C26CE, 0xFF0CC03F, 0xFF0FF0ED, 0xFF0C98F1, 0xFFE90CF1, 0xFFE93CAE };
		/// <summary>
		/// Returns the static array itself rather than a copy, so a write into it changes the
		/// colours for every curve.
		/// </summary>
		public uint[] DefaultChannelColours => DEFAULT_CHANNEL_COLOURS;

		/// <summary>A curve kept inside a keyframe rather than as an asset of the project.</summary>
		public bool IsEmbedded => !(parent is GMFolder) && !(parent is GMProject) && parent != null;

		public void AddChannel(GMAnimCurveChannel _channel, int _index = -1)
		{
			// A negative or too-large index appends; an index from 0 to Count inserts there. With
			// 3 channels, index -1 or 5 appends at position 3, and index 1 puts the new channel
			// second. Unlike AddResource, this does not check for a channel already held.
			if (_index < 0 || _index > channels.Count) channels.Add(_channel);
			else channels.Insert(_index, _channel);
			// The parent is set whichever branch ran.
			_channel.parent = this;
		}

		public void DeleteChannel(GMAnimCurveChannel _channel)
		{
			// The parent is cleared only when the channel was in this curve, so a channel
			// belonging to another curve keeps its parent.
			if (channels.Remove(_channel)) _channel.parent = null;
		}

		protected override void SetIChangeableOwners() { if (channels != null) channels.Owner = this; }

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
			// Null channels are skipped; each of the others is parented here before its own
			// PostDeserialise.
			foreach (var c in channels) { if (c == null) continue; c.parent = this; c.PostDeserialise(_project); }
		}

		public bool ContainsChildren() => false;
		public bool ContainsSubResources() => true;
		/// <summary>
		/// Channels are the only sub-resources listed.
		/// </summary>
		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive) => _sort(channels.Cast<ResourceBase>().ToList());
		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			// Channel names need not be unique, so only the first channel with a given name can be
			// reached this way.
			_res = channels.FirstOrDefault(c => c?.name == _resourceName);
			return _res != null;
		}
		/// <summary>
		/// Refuses anything that is not a channel, and any channel already held; an accepted
		/// channel goes to the end.
		/// </summary>
		public bool AddResource(ResourceBase _res) { if (_res is GMAnimCurveChannel c && !channels.Contains(c)) { channels.Add(c); c.parent = this; return true; } return false; }
		/// <summary>
		/// False for a non-channel or for a channel not held; the parent is not cleared.
		/// </summary>
		public bool RemoveResource(ResourceBase _res) => _res is GMAnimCurveChannel c && channels.Remove(c);
	}

	/// <summary>One channel of an animation curve.</summary>
	[DataContract]
	public partial class GMAnimCurveChannel : ResourceBase
	{
		private uint m_colour = 0xFFFFFFFF;
		[DataMember]
		public uint colour { get { return GetValue(m_colour); } set { SetValueAndThrowChange(value, ref m_colour); } }
		private bool m_visible = true;
		[DataMember]
		public bool visible { get { return GetValue(m_visible); } set { SetValueAndThrowChange(value, ref m_visible); } }
		/// <summary>
		/// Owned by the channel through SetIChangeableOwners.
		/// </summary>
		private ResourceList<CurvePoint> m_points = new ResourceList<CurvePoint>();
		[DataMember]
		public ResourceList<CurvePoint> points { get { return GetValue(m_points); } set { SetValueAndAlwaysThrowChange(value, ref m_points); } }

		public override bool NameMustBeUnique() => false;
		protected override void SetIChangeableOwners() { if (points != null) points.Owner = this; }

		/// <summary>
		/// Bounds-checked: index -1 or Count gives null.
		/// </summary>
		public CurvePoint GetPoint(int _index) => _index >= 0 && _index < points.Count ? points[_index] : null;

		/// <summary>The interpolation of the curve the channel belongs to.</summary>
		public eAnimCurveType function => (parent as GMAnimCurve)?.function ?? eAnimCurveType.CentripetalCatmullRom;
	}

	/// <summary>A file of an extension (library, script or JavaScript file) and what it exports.</summary>
	[DataContract]
	public partial class GMExtensionFile : ResourceBase, IResourceContainer
	{
		/// <summary>A source file of the extension on disk that the editor lists and opens by its path (not a resource of the project).</summary>
		public class GMExtensionFile_FilesystemLink : ResourceBase
		{
			/// <summary>
			/// Set by whoever makes the link; nothing here checks it.
			/// </summary>
			public string Path { get; set; }
		}

		private string m_filename;
		[DataMember]
		public string filename { get { return GetValue(m_filename); } set { SetValueAndThrowChange(value, ref m_filename); } }
		private string m_origname;
		[DataMember]
		public string origname { get { return GetValue(m_origname); } set { SetValueAndThrowChange(value, ref m_origname); } }
		private string m_init;
		[DataMember]
		public string init { get { return GetValue(m_init); } set { SetValueAndThrowChange(value, ref m_init); } }
		private string m_final;
		[DataMember]
		public string final { get { return GetValue(m_final); } set { SetValueAndThrowChange(value, ref m_final); } }
		private int m_kind;
		[DataMember]
		public int kind { get { return GetValue(m_kind); } set { SetValueAndThrowChange(value, ref m_kind); } }
		private bool m_uncompress;
		[DataMember]
		public bool uncompress { get { return GetValue(m_uncompress); } set { SetValueAndThrowChange(value, ref m_uncompress); } }
		/// <summary>
		/// functions, constants and ProxyFiles are the sub-resources. GetResources lists them in
		/// that order, and GetResource searches them in that order.
		/// </summary>
		private ResourceList<GMExtensionFunction> m_functions = new ResourceList<GMExtensionFunction>();
		[DataMember]
		public ResourceList<GMExtensionFunction> functions { get { return GetValue(m_functions); } set { SetValueAndAlwaysThrowChange(value, ref m_functions); } }
		private ResourceList<GMExtensionConstant> m_constants = new ResourceList<GMExtensionConstant>();
		[DataMember]
		public ResourceList<GMExtensionConstant> constants { get { return GetValue(m_constants); } set { SetValueAndAlwaysThrowChange(value, ref m_constants); } }
		private ResourceList<GMProxyFile> m_ProxyFiles = new ResourceList<GMProxyFile>();
		[DataMember]
		public ResourceList<GMProxyFile> ProxyFiles { get { return GetValue(m_ProxyFiles); } set { SetValueAndAlwaysThrowChange(value, ref m_ProxyFiles); } }
		private long m_copyToTargets = -1;
		[DataMember]
		public long copyToTargets { get { return GetValue(m_copyToTargets); } set { SetValueAndThrowChange(value, ref m_copyToTargets); } }
		private bool m_usesRunnerInterface;
		[DataMember]
		public bool usesRunnerInterface { get { return GetValue(m_usesRunnerInterface); } set { SetValueAndThrowChange(value, ref m_usesRunnerInterface); } }
		/// <summary>
		/// Serialised by ResourceLinkListConverter as links to functions. It is neither listed by
		/// GetResources nor owned in SetIChangeableOwners, so PostDeserialise does not re-parent
		/// its entries.
		/// </summary>
		private ResourceList<GMExtensionFunction> m_order = new ResourceList<GMExtensionFunction>();
		[DataMember]
		[JsonConverter(typeof(ResourceLinkListConverter<GMExtensionFunction>))]
		public ResourceList<GMExtensionFunction> order { get { return GetValue(m_order); } set { SetValueAndAlwaysThrowChange(value, ref m_order); } }

		/// <summary>
		/// Several extension files may share a name.
		/// </summary>
		public override bool NameMustBeUnique() => false;

		/// <summary>
		/// order is not given an owner here.
		/// </summary>
		protected override void SetIChangeableOwners()
		{
			if (functions != null) functions.Owner = this;
			if (constants != null) constants.Owner = this;
			if (ProxyFiles != null) ProxyFiles.Owner = this;
		}

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
			// Goes through GetResources without sorting, so functions, constants and proxy files
			// are re-parented and loaded in stored order. Null entries are skipped.
			foreach (ResourceBase r in GetResources(ContainerSorting.None, false)) { if (r == null) continue; r.parent = this; r.PostDeserialise(_project); }
		}

		public bool ContainsChildren() => false;
		public bool ContainsSubResources() => true;
		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
			=> _sort(functions.Cast<ResourceBase>().Concat(constants).Concat(ProxyFiles).ToList());
		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			// The first exact-name match across functions, then constants, then proxy files; a
			// function and a constant sharing a name resolve to the function.
			_res = GetResources(ContainerSorting.None, false).FirstOrDefault(r => r?.name == _resourceName);
			return _res != null;
		}
		public bool AddResource(ResourceBase _res)
		{
			// Each kind goes to its own list. A child already held, or a resource of any other
			// kind, falls to default and is refused without its parent being changed.
			switch (_res)
			{
				case GMExtensionFunction f when !functions.Contains(f): functions.Add(f); break;
				case GMExtensionConstant c when !constants.Contains(c): constants.Add(c); break;
				case GMProxyFile p when !ProxyFiles.Contains(p): ProxyFiles.Add(p); break;
				default: return false;
			}
			// The parent is set only after a successful add.
			_res.parent = this;
			return true;
		}
		/// <summary>
		/// The list is chosen by the child's type; any other type gives false. Parents are left as
		/// they were.
		/// </summary>
		public bool RemoveResource(ResourceBase _res)
			=> _res is GMExtensionFunction f ? functions.Remove(f) : _res is GMExtensionConstant c ? constants.Remove(c) : _res is GMProxyFile p && ProxyFiles.Remove(p);
	}

	/// <summary>A function an extension file exports.</summary>
	[DataContract]
	public partial class GMExtensionFunction : ResourceBase
	{
		private string m_externalName;
		[DataMember]
		public string externalName { get { return GetValue(m_externalName); } set { SetValueAndThrowChange(value, ref m_externalName); } }
		private int m_kind;
		[DataMember]
		public int kind { get { return GetValue(m_kind); } set { SetValueAndThrowChange(value, ref m_kind); } }
		private string m_help;
		[DataMember]
		public string help { get { return GetValue(m_help); } set { SetValueAndThrowChange(value, ref m_help); } }
		private bool m_hidden;
		[DataMember]
		public bool hidden { get { return GetValue(m_hidden); } set { SetValueAndThrowChange(value, ref m_hidden); } }
		private int m_returnType;
		[DataMember]
		public int returnType { get { return GetValue(m_returnType); } set { SetValueAndThrowChange(value, ref m_returnType); } }
		private int m_argCount;
		[DataMember]
		public int argCount { get { return GetValue(m_argCount); } set { SetValueAndThrowChange(value, ref m_argCount); } }
		private ResourceList<int> m_args = new ResourceList<int>();
		[DataMember]
		public ResourceList<int> args { get { return GetValue(m_args); } set { SetValueAndAlwaysThrowChange(value, ref m_args); } }
		private string m_documentation;
		[DataMember]
		public string documentation { get { return GetValue(m_documentation); } set { SetValueAndThrowChange(value, ref m_documentation); } }

		/// <summary>
		/// Saved without a parent link; several functions may share a name.
		/// </summary>
		public override bool ShouldSerializeparent() => false;
		public override bool NameMustBeUnique() => false;
	}

	/// <summary>A constant an extension file exports.</summary>
	[DataContract]
	public partial class GMExtensionConstant : ResourceBase
	{
		/// <summary>
		/// Held as text.
		/// </summary>
		private string m_value;
		[DataMember]
		public string value { get { return GetValue(m_value); } set { SetValueAndThrowChange(value, ref m_value); } }
		private bool m_hidden;
		[DataMember]
		public bool hidden { get { return GetValue(m_hidden); } set { SetValueAndThrowChange(value, ref m_hidden); } }

		/// <summary>
		/// Saved without a parent link; several constants may share a name.
		/// </summary>
		public override bool ShouldSerializeparent() => false;
		public override bool NameMustBeUnique() => false;
	}

	/// <summary>A stand-in file an extension file is replaced by on some targets.</summary>
	[DataContract]
	public partial class GMProxyFile : ResourceBase
	{
		/// <summary>
		/// Held as a long.
		/// </summary>
		private long m_TargetMask;
		[DataMember]
		public long TargetMask { get { return GetValue(m_TargetMask); } set { SetValueAndThrowChange(value, ref m_TargetMask); } }

		/// <summary>
		/// Saved without a parent link; several proxy files may share a name.
		/// </summary>
		public override bool ShouldSerializeparent() => false;
		public override bool NameMustBeUnique() => false;
	}

	/// <summary>A framework an iOS/tvOS extension links.</summary>
	[DataContract]
	public partial class GMExtensionFrameworkEntry : ResourceBase
	{
		private bool m_weakReference;
		[DataMember]
		public bool weakReference { get { return GetValue(m_weakReference); } set { SetValueAndThrowChange(value, ref m_weakReference); } }
		private int m_embed;
		[DataMember]
		public int embed { get { return GetValue(m_embed); } set { SetValueAndThrowChange(value, ref m_embed); } }

		/// <summary>
		/// Saved without a parent link; several entries may share a name.
		/// </summary>
		public override bool ShouldSerializeparent() => false;
		public override bool NameMustBeUnique() => false;
	}

	/// <summary>
	/// An option an extension offers the user; its value per config is kept outside the extension
	/// (options/extensions/&lt;name&gt;.json) in ExternalConfigValues.
	/// </summary>
	[DataContract]
	public partial class GMExtensionOption : ResourceBase
	{
		private GMExtension m_extensionId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMExtension extensionId { get { return GetValue(m_extensionId); } set { UpdateResourceReference(value, ref m_extensionId); } }
		/// <summary>
		/// Each new option gets a fresh guid, which a loaded value replaces through the setter.
		/// GMExtensionConfigSet keys this option's values by it.
		/// </summary>
		private string m_guid = Guid.NewGuid().ToString();
		[DataMember]
		public string guid { get { return GetValue(m_guid); } set { SetValueAndThrowChange(value, ref m_guid); } }
		private string m_displayName;
		[DataMember]
		public string displayName { get { return GetValue(m_displayName); } set { SetValueAndThrowChange(value, ref m_displayName); } }
		private ResourceList<string> m_listItems = new ResourceList<string>();
		[DataMember]
		public ResourceList<string> listItems { get { return GetValue(m_listItems); } set { SetValueAndAlwaysThrowChange(value, ref m_listItems); } }
		private string m_description;
		[DataMember]
		public string description { get { return GetValue(m_description); } set { SetValueAndThrowChange(value, ref m_description); } }
		/// <summary>
		/// value reads this when the current config has no entry. Setting value equal to it removes
		/// the config's entry instead of storing one.
		/// </summary>
		private string m_defaultValue;
		[DataMember]
		public string defaultValue { get { return GetValue(m_defaultValue); } set { SetValueAndThrowChange(value, ref m_defaultValue); } }
		private bool m_exportToINI;
		[DataMember]
		public bool exportToINI { get { return GetValue(m_exportToINI); } set { SetValueAndThrowChange(value, ref m_exportToINI); } }
		private bool m_hidden;
		[DataMember]
		public bool hidden { get { return GetValue(m_hidden); } set { SetValueAndThrowChange(value, ref m_hidden); } }
		private eExtensionOptionType m_optType;
		[DataMember]
		public eExtensionOptionType optType { get { return GetValue(m_optType); } set { SetValueAndThrowChange(value, ref m_optType); } }
		private string m_optName;
		[DataMember]
		public string optName { get { return GetValue(m_optName); } set { SetValueAndThrowChange(value, ref m_optName); } }
		private string m_helpText;
		[DataMember]
		public string helpText { get { return GetValue(m_helpText); } set { SetValueAndThrowChange(value, ref m_helpText); } }

		/// <summary>The value per config: config name to property name to value.</summary>
		public Dictionary<string, Dictionary<string, string>> ExternalConfigValues { get; set; }

		/// <summary>
		/// The option's value in its config (that of the project when not set): the value the config
		/// gives it in ExternalConfigValues, else the default. Setting the default removes the
		/// config's value.
		/// </summary>
		[InspectableIgnore]
		public string value
		{
			get
			{
				// The outer key is config, or an empty string when config is null; the inner key
				// is the literal "value". With {"Default": {"value": "5"}} and config "Default",
				// this reads "5". Under another config, or with a null inner map, it falls back to
				// defaultValue.
				string v = null;
				if (ExternalConfigValues != null && ExternalConfigValues.TryGetValue(config ?? string.Empty, out var props))
					props?.TryGetValue(nameof(value), out v);
				return v ?? defaultValue;
			}
			set
			{
				// Setting the value already read changes nothing and raises no change; for
				// example, setting the default when no entry exists.
				if (value == this.value) return;
				string key = config ?? string.Empty;
				// Going back to the default removes the stored entry, and then the config's map
				// once it is empty. With default "0": setting "5" stores {key: {value: "5"}}, then
				// setting "0" removes "value" and then the key, leaving an empty outer dictionary.
				if (value == defaultValue)
				{
					if (ExternalConfigValues != null && ExternalConfigValues.TryGetValue(key, out var props))
					{
						props?.Remove(nameof(value));
						if (props == null || props.Count == 0) ExternalConfigValues.Remove(key);
					}
				}
				else
				{
					// The outer dictionary, and a config map that is missing or null, are created
					// on demand before the value is stored under "value".
					ExternalConfigValues ??= new Dictionary<string, Dictionary<string, string>>();
					if (!ExternalConfigValues.TryGetValue(key, out var props) || props == null)
						ExternalConfigValues[key] = props = new Dictionary<string, string>();
					props[nameof(value)] = value;
				}
				// One change, named value, is raised after either branch.
				Throw_Change(nameof(value));
			}
		}

		/// <summary>
		/// Saved without a parent link; several options may share a name.
		/// </summary>
		public override bool ShouldSerializeparent() => false;
		public override bool NameMustBeUnique() => false;
	}

	/// <summary>
	/// The values the user gave an extension's options, per option (by guid) and config; saved
	/// beside the project rather than in the extension.
	/// </summary>
	[DataContract]
	public partial class GMExtensionConfigSet
	{
		/// <summary>
		/// Not a ResourceBase: plain auto-properties with no change reporting, ownership or parent.
		/// </summary>
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMExtension extensionId { get; set; }

		/// <summary>
		/// Option guid, then config name, then property name, then value. Each per-guid entry has
		/// the same shape as GMExtensionOption.ExternalConfigValues.
		/// </summary>
		[DataMember]
		public Dictionary<string, Dictionary<string, Dictionary<string, string>>> configurables { get; set; } = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

		public bool TryGetExternalConfig(string _guid, out Dictionary<string, Dictionary<string, string>> _config)
		{
			_config = null;
			// Gives false, with _config null, for a null guid, a null dictionary or an unknown
			// guid.
			return _guid != null && configurables != null && configurables.TryGetValue(_guid, out _config);
		}

		public void SetExternalConfig(string _guid, Dictionary<string, Dictionary<string, string>> _config)
		{
			// A null guid does nothing.
			if (_guid == null) return;
			configurables ??= new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
			// A null _config removes the guid's entry; an empty one is stored as is. The
			// dictionary passed in is stored itself rather than a copy, so later edits to it show
			// here.
			if (_config == null) configurables.Remove(_guid);
			else configurables[_guid] = _config;
		}

		public void RemoveExternalConfig(string _guid)
		{
			// Ignores a null guid and a null dictionary; an unknown guid leaves everything
			// unchanged.
			if (_guid != null) configurables?.Remove(_guid);
		}
	}
}
