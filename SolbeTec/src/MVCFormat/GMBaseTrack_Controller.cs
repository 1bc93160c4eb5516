/*
 * Exposes a track model, held in m_pObject, to the inspector and to editing code as a controller
 * that has no fields of its own. Scalar properties read straight from the model, and their setters
 * write only while the model is not locked, otherwise dropping the value. List properties convert
 * in both directions: a read turns each model entry into its controller in a new list, and a write
 * looks each controller up by id through the model manager and replaces the model's list. The
 * methods under Functions pass their arguments unchanged to the model method of the same name and
 * return its result.
 */
using MVC = SolbeTec.MVC;
using SolbeTec.Inspector;
using System;
using System.Collections.Generic;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Each property's Inspectable attribute takes the property name as its first argument and a
	/// matching Inspector_Tooltip_ string as its second, with IsLocalised false throughout.
	/// </summary>
	[Inspectable("GMBaseTrack", null, 1888, IsLocalised = false)]
	public class GMBaseTrack_Controller : SolbeTec.MVC.ControllerBase
	{
		#region Types, Models and Views

		/// <summary>
		/// Every member below goes through this cast, and it uses 'as', so if the wrapped object is
		/// not a GMBaseTrack_Model or subclass, the first access throws NullReferenceException.
		/// </summary>
		private GMBaseTrack_Model objectModel
		{
			get { return m_pObject as GMBaseTrack_Model; }
		}

		/// <summary>
		/// Subclasses override this to name their own model type, as GMParameterTrack_Controller
		/// does with GMParameterTrack_Model.
		/// </summary>
		override internal System.Type ModelType
		{
			get { return typeof(GMBaseTrack_Model); }
		}

		/// <summary>
		/// Returns the model's view cast with 'as', so this is null when that view is not a
		/// GMBaseTrack_View.
		/// </summary>
		new public GMBaseTrack_View view
		{
			get { return (m_pObject.view) as GMBaseTrack_View; }
		}

		new public System.Type parentType
		{
			get { return typeof(MVC.ControllerBase); }
		}

		/// <summary>
		/// Hides the base member with 'new' and returns this same instance typed as ControllerBase;
		/// code holding a ControllerBase reference still reaches the base member instead.
		/// </summary>
		new public MVC.ControllerBase parent
		{
			get { return this; }
		}

		#endregion
		
		#region Inspector Properties

		[Inspectable("ownedResourceModels", "Inspector_Tooltip_ownedResourceModels", 1917, IsLocalised = false)]
		new public System.Collections.Generic.List<SolbeTec.MVC.IModelAccess> ownedResourceModels {
			get {
				// A null list on the model comes back as null, not as an empty list, so callers
				// must test for both.
				if(objectModel.ownedResourceModels==null)
				{
					return null;
				}
				// The result is a fresh list: adding to it or removing from it leaves the model
				// untouched, and only assigning through the setter changes the model.
				List<SolbeTec.MVC.IModelAccess> controller = new List<SolbeTec.MVC.IModelAccess>();
				foreach(SolbeTec.MVC.ModelBase model in objectModel.ownedResourceModels)
				{
					// Null model entries are skipped, so the result can be shorter than the model
					// list; for [A, null, B] the result is [A.controller, B.controller].
					if(model != null)
					{
						controller.Add(model.controller);
					}
				}
				return controller;
			}
			set { 
				// While the model is locked the assignment is silently ignored and no exception is
				// raised.
				if(objectModel.locked)
				{
					return;
				}
				if(value == null)
				{
					// Null sets the model's list to null rather than to an empty list.
					objectModel.ownedResourceModels = null;
				}
				else
				{
					List<SolbeTec.MVC.ModelBase> models = new System.Collections.Generic.List<SolbeTec.MVC.ModelBase>();
					// Each incoming controller is resolved back to its model by id through the
					// model manager, in the given order, and the new list replaces the model's
					// list as a whole rather than being merged into it.
					foreach(SolbeTec.MVC.IModelAccess controller in value)
					{
						models.Add(m_pObject.ModelManager.FindObject<MVC.ModelBase>(controller.id));
					}
					objectModel.ownedResourceModels = models;
				}
			}
		}
		[Inspectable("displayName", "Inspector_Tooltip_displayName", 1927, IsLocalised = false)]
		new public System.String displayName {
			get { return objectModel.displayName; }
			// Same write rule as the other scalar setters here: the model changes only when it is
			// not locked.
			set { if(objectModel.locked == false) { objectModel.displayName = value; } }
		}
		[Inspectable("name", "Inspector_Tooltip_name", 1937, IsLocalised = false)]
		new public System.String name {
			get { return objectModel.name; }
			set { if(objectModel.locked == false) { objectModel.name = value; } }
		}
		/// <summary>
		/// Read-only: there is no setter, so the inspector can show this value but cannot edit it.
		/// </summary>
		[Inspectable("nameHashCode", "Inspector_Tooltip_nameHashCode", 1947, IsLocalised = false)]
		new public System.Int32 nameHashCode {
			get { return objectModel.nameHashCode; }
		}
		[Inspectable("builtinName", "Inspector_Tooltip_builtinName", 1956, IsLocalised = false)]
		new public SolbeTec.MVC.Sequences.eBuiltinTrack builtinName {
			get { return objectModel.builtinName; }
			set { if(objectModel.locked == false) { objectModel.builtinName = value; } }
		}
		[Inspectable("traits", "Inspector_Tooltip_traits", 1966, IsLocalised = false)]
		new public SolbeTec.MVC.Sequences.eTrackTraits traits {
			get { return objectModel.traits; }
		}
		[Inspectable("interpolation", "Inspector_Tooltip_interpolation", 1975, IsLocalised = false)]
		new public SolbeTec.MVC.Sequences.eInterpolationMode interpolation {
			get { return objectModel.interpolation; }
			set { if(objectModel.locked == false) { objectModel.interpolation = value; } }
		}
		[Inspectable("tags", "Inspector_Tooltip_tags", 1985, IsLocalised = false)]
		new public System.Collections.Generic.List<SolbeTec.MVC.Sequences.ITag> tags {
			get {
				// Null stays null; otherwise the caller gets a shallow copy, so edits to the list
				// stay local while the ITag objects inside it are still the model's own.
				if(objectModel.tags==null)
				{
					return null;
				}
				return new System.Collections.Generic.List<ITag>(objectModel.tags);
			}
			set { 
				// The setter copies the incoming list too, so later changes to the caller's list
				// do not reach the model; a locked model ignores the write.
				if(objectModel.locked == false)
				{
					if(value == null)
					{
						objectModel.tags = null;
					}
					else
					{
						objectModel.tags = new System.Collections.Generic.List<ITag>(value);
					}
				}
			}
		}
		/// <summary>
		/// These three flags are read-only at this level; GMParameterTrack_Controller redeclares
		/// allowChildren and allowParameters with setters, but only for references typed as that
		/// class.
		/// </summary>
		[Inspectable("allowChildren", "Inspector_Tooltip_allowChildren", 1995, IsLocalised = false)]
		new public System.Boolean allowChildren {
			get { return objectModel.allowChildren; }
		}
		[Inspectable("allowParameters", "Inspector_Tooltip_allowParameters", 2004, IsLocalised = false)]
		new public System.Boolean allowParameters {
			get { return objectModel.allowParameters; }
		}
		[Inspectable("allowReorder", "Inspector_Tooltip_allowReorder", 2013, IsLocalised = false)]
		new public System.Boolean allowReorder {
			get { return objectModel.allowReorder; }
		}
		[Inspectable("parentTrack", "Inspector_Tooltip_parentTrack", 2022, IsLocalised = false)]
		public SolbeTec.MVCFormat.GMBaseTrack_Controller parentTrack {
			// The model's value is returned as it is, already typed as a controller, with no
			// lookup.
			get { return objectModel.parentTrack; }
		}
		[Inspectable("tracks", "Inspector_Tooltip_tracks", 2031, IsLocalised = false)]
		public System.Collections.Generic.List<SolbeTec.MVCFormat.GMBaseTrack_Controller> tracks {
			// Same conversion as ownedResourceModels, but typed: each non-null child track model
			// gives its controller, and null entries are dropped.
			get {
				if(objectModel.tracks==null)
				{
					return null;
				}
				List<SolbeTec.MVCFormat.GMBaseTrack_Controller> controller = new List<SolbeTec.MVCFormat.GMBaseTrack_Controller>();
				foreach(SolbeTec.MVCFormat.GMBaseTrack_Model model in objectModel.tracks)
				{
					if(model != null)
					{
						controller.Add(model.controller);
					}
				}
				return controller;
			}
			set { 
				if(objectModel.locked)
				{
					return;
				}
				if(value == null)
				{
					objectModel.tracks = null;
				}
				else
				{
					List<SolbeTec.MVCFormat.GMBaseTrack_Model> models = new System.Collections.Generic.List<SolbeTec.MVCFormat.GMBaseTrack_Model>();
					foreach(SolbeTec.MVCFormat.GMBaseTrack_Controller controller in value)
					{
						// Each controller's id is looked up as a GMBaseTrack_Model, and the
						// rebuilt list replaces the model's child list as a whole, keeping the
						// given order.
						models.Add(m_pObject.ModelManager.FindObject<SolbeTec.MVCFormat.GMBaseTrack_Model>(controller.id));
					}
					objectModel.tracks = models;
				}
			}
		}
		[Inspectable("events", "Inspector_Tooltip_events", 2041, IsLocalised = false)]
		public System.Collections.Generic.List<SolbeTec.MVCFormat.GMEvent_Controller> events {
			get {
				// Events follow the same pattern: null stays null, null entries are skipped, and
				// the result is a new list of event controllers.
				if(objectModel.events==null)
				{
					return null;
				}
				List<SolbeTec.MVCFormat.GMEvent_Controller> controller = new List<SolbeTec.MVCFormat.GMEvent_Controller>();
				foreach(SolbeTec.MVCFormat.GMEvent_Model model in objectModel.events)
				{
					if(model != null)
					{
						controller.Add(model.controller);
					}
				}
				return controller;
			}
			set { 
				if(objectModel.locked)
				{
					return;
				}
				if(value == null)
				{
					objectModel.events = null;
				}
				else
				{
					List<SolbeTec.MVCFormat.GMEvent_Model> models = new System.Collections.Generic.List<SolbeTec.MVCFormat.GMEvent_Model>();
					foreach(SolbeTec.MVCFormat.GMEvent_Controller controller in value)
					{
						// Event controllers are resolved to GMEvent_Model by id; a locked model
						// keeps its old list.
						models.Add(m_pObject.ModelManager.FindObject<SolbeTec.MVCFormat.GMEvent_Model>(controller.id));
					}
					objectModel.events = models;
				}
			}
		}
		/// <summary>
		/// The three canvas flags are read-only mirrors of the model.
		/// </summary>
		[Inspectable("hasCanvasElement", "Inspector_Tooltip_hasCanvasElement", 2051, IsLocalised = false)]
		new public System.Boolean hasCanvasElement {
			get { return objectModel.hasCanvasElement; }
		}
		[Inspectable("isCanvasElementPersistent", "Inspector_Tooltip_isCanvasElementPersistent", 2060, IsLocalised = false)]
		new public System.Boolean isCanvasElementPersistent {
			get { return objectModel.isCanvasElementPersistent; }
		}
		[Inspectable("isCanvasElementActive", "Inspector_Tooltip_isCanvasElementActive", 2069, IsLocalised = false)]
		new public System.Boolean isCanvasElementActive {
			get { return objectModel.isCanvasElementActive; }
		}
		#endregion

		#region Defines

		#endregion
		#region Constructor

		/// <summary>
		/// All state lives in the model passed to the base constructor; this class declares no
		/// fields.
		/// </summary>
		public GMBaseTrack_Controller(GMBaseTrack_Model _model) : base(_model)
		{
		}

		#endregion

		#region Property Wrappers

        #endregion

		#region Functions
      
	    /// <summary>
	    /// Narrows the result of base Clone with an explicit cast, which throws
	    /// InvalidCastException if the base returns an object of another type.
	    /// </summary>
	    public GMBaseTrack_Controller Clone()
	    {
		    return (GMBaseTrack_Controller) base.Clone(); 
	    }

        /// <summary>
        /// From here down, each method passes its arguments unchanged to the model method of the
        /// same name. Unlike the property setters, none of them checks locked here, so any such
        /// rule is up to the model.
        /// </summary>
        public void addOwnedResource(System.Guid _id)
		{
			objectModel.addOwnedResource(_id);			
		}

        public void removeOwnedResource(System.Guid _id)
		{
			objectModel.removeOwnedResource(_id);			
		}

        public void addOwnedResources(System.Collections.Generic.IEnumerable<System.Guid> _ids)
		{
			objectModel.addOwnedResources(_ids);			
		}

        public void removeOwnedResources(System.Collections.Generic.IEnumerable<System.Guid> _ids)
		{
			objectModel.removeOwnedResources(_ids);			
		}

        public System.Boolean isChildOf(SolbeTec.MVCFormat.GMBaseTrack_Controller _track)
		{
			return objectModel.isChildOf(_track);			
		}

        public System.Boolean compareName(System.String _name, System.Int32 _hashcode)
		{
			return objectModel.compareName(_name, _hashcode);			
		}

        public System.Boolean removeTrack(SolbeTec.MVCFormat.GMBaseTrack_Controller _track)
		{
			return objectModel.removeTrack(_track);			
		}

        public System.Int32 removeFromParent()
		{
			return objectModel.removeFromParent();			
		}

		public void ChildTrackChanged(System.Object sender, System.String property)
		{
			objectModel.ChildTrackChanged(sender, property);			
		}

        public void addTrack(SolbeTec.MVCFormat.GMBaseTrack_Controller _track)
		{
			objectModel.addTrack(_track);			
		}

        public void addTracks(System.Collections.Generic.IEnumerable<SolbeTec.MVCFormat.GMBaseTrack_Controller> _tracks)
		{
			objectModel.addTracks(_tracks);			
		}

        public void insertTrack(SolbeTec.MVCFormat.GMBaseTrack_Controller _track, System.Int32 _index)
		{
			objectModel.insertTrack(_track, _index);			
		}

        public System.Int32 indexOf(SolbeTec.MVCFormat.GMBaseTrack_Controller _track)
		{
			return objectModel.indexOf(_track);			
		}

        public System.Int32 indexInParent()
		{
			return objectModel.indexInParent();			
		}

        public SolbeTec.MVCFormat.GMBaseTrack_Controller getTrackByName(System.String _trackName)
		{
			return objectModel.getTrackByName(_trackName);			
		}

        public SolbeTec.MVCFormat.GMSequence_Controller getParentSequence()
		{
			return objectModel.getParentSequence();			
		}

        /// <summary>
        /// The virtual forwarders (canvas item, dope-sheet key, keyframe support and store, and the
        /// two object-returning value lookups) can be overridden by subclass controllers; the
        /// non-virtual ones always go straight to the model.
        /// </summary>
        public virtual SolbeTec.GUI.Gadgets.Sequences.CanvasItem getCanvasItem(SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas canvas, SolbeTec.MVC.Sequences.IKeyframe keyframe)
		{
			return objectModel.getCanvasItem(canvas, keyframe);			
		}

        public virtual SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey getDopeSheetKey(SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheet dopesheet, SolbeTec.MVC.Sequences.IKeyframe keyframe)
		{
			return objectModel.getDopeSheetKey(dopesheet, keyframe);			
		}

        public System.Boolean containsSequence(System.Guid _sequenceId)
		{
			return objectModel.containsSequence(_sequenceId);			
		}

        public SolbeTec.MVCFormat.GMEvent_Controller FindEvent(System.Int32 _eventNum, System.Int32 _subEventNum, SolbeTec.MVCFormat.GMObject_View _collisionObject)
		{
			return objectModel.FindEvent(_eventNum, _subEventNum, _collisionObject);			
		}

        public SolbeTec.MVCFormat.GMEvent_Controller AddNewEvent(System.Int32 _eventNum, System.Int32 _subEventNum, SolbeTec.MVCFormat.GMObject_View _collisionObject, System.Object _undoContext)
		{
			return objectModel.AddNewEvent(_eventNum, _subEventNum, _collisionObject, _undoContext);			
		}

        public System.String GetEventPath(SolbeTec.MVCFormat.GMEvent_Controller _event)
		{
			return objectModel.GetEventPath(_event);			
		}

        public virtual System.Boolean supportsKeyframe(System.Type _keyframeType)
		{
			return objectModel.supportsKeyframe(_keyframeType);			
		}

        /// <summary>
        /// getKeyframeStore, createEmptyKeyframeStore and setKeyframeStore are separate calls, and
        /// this class keeps no copy of the store between them.
        /// </summary>
        public virtual SolbeTec.MVC.Sequences.IKeyframeStore getKeyframeStore()
		{
			return objectModel.getKeyframeStore();			
		}

        public virtual SolbeTec.MVC.Sequences.IKeyframeStore createEmptyKeyframeStore()
		{
			return objectModel.createEmptyKeyframeStore();			
		}

        public virtual void setKeyframeStore(SolbeTec.MVC.Sequences.IKeyframeStore _store)
		{
			objectModel.setKeyframeStore(_store);			
		}

        public System.Collections.Generic.IList<SolbeTec.MVC.Sequences.IKeyframe> getKeyframes()
		{
			return objectModel.getKeyframes();			
		}

        public System.Collections.Generic.IList<SolbeTec.MVC.Sequences.IKeyframe> evalGetKeyframes()
		{
			return objectModel.evalGetKeyframes();			
		}

        /// <summary>
        /// The three setKeyframe overloads take a raw value for one channel, an IKeyframeData for
        /// one channel, or a ChannelValueCollection covering several channels. C# chooses the
        /// overload from the static type, so an IKeyframeData held in an object variable goes to
        /// this first overload.
        /// </summary>
        public void setKeyframe(System.Single _key, System.Int32 _channel, System.Object _value, System.Boolean _stretch, System.Single _length, System.Boolean _disabled)
		{
			objectModel.setKeyframe(_key, _channel, _value, _stretch, _length, _disabled);			
		}

        public void setKeyframe(System.Single _key, System.Int32 _channel, SolbeTec.MVC.Sequences.IKeyframeData _keyframe, System.Boolean _stretch, System.Single _length, System.Boolean _disabled)
		{
			objectModel.setKeyframe(_key, _channel, _keyframe, _stretch, _length, _disabled);			
		}

        public void setKeyframe(System.Single _key, SolbeTec.MVC.Sequences.ChannelValueCollection<SolbeTec.MVC.Sequences.IKeyframeData> _channels, System.Boolean _stretch, System.Single _length, System.Boolean _disabled)
		{
			objectModel.setKeyframe(_key, _channels, _stretch, _length, _disabled);			
		}

        /// <summary>
        /// addKeyframe mirrors the setKeyframe overloads and follows the same overload rule, but
        /// returns the IKeyframe that the model gives back.
        /// </summary>
        public SolbeTec.MVC.Sequences.IKeyframe addKeyframe(System.Single _key, System.Int32 _channel, System.Object _value, System.Boolean _stretch, System.Single _length, System.Boolean _disabled)
		{
			return objectModel.addKeyframe(_key, _channel, _value, _stretch, _length, _disabled);			
		}

        public SolbeTec.MVC.Sequences.IKeyframe addKeyframe(System.Single _key, System.Int32 _channel, SolbeTec.MVC.Sequences.IKeyframeData _keyframe, System.Boolean _stretch, System.Single _length, System.Boolean _disabled)
		{
			return objectModel.addKeyframe(_key, _channel, _keyframe, _stretch, _length, _disabled);			
		}

        public SolbeTec.MVC.Sequences.IKeyframe addKeyframe(System.Single _key, SolbeTec.MVC.Sequences.ChannelValueCollection<SolbeTec.MVC.Sequences.IKeyframeData> _channels, System.Boolean _stretch, System.Single _length, System.Boolean _disabled)
		{
			return objectModel.addKeyframe(_key, _channels, _stretch, _length, _disabled);			
		}

        /// <summary>
        /// Takes the id of the keyframe to replace, plus the same key, channels, stretch, length
        /// and disabled arguments as the collection overload of addKeyframe.
        /// </summary>
        public SolbeTec.MVC.Sequences.IKeyframe replaceKeyframe(System.Guid _idToReplace, System.Single _key, SolbeTec.MVC.Sequences.ChannelValueCollection<SolbeTec.MVC.Sequences.IKeyframeData> _channels, System.Boolean _stretch, System.Single _length, System.Boolean _disabled)
		{
			return objectModel.replaceKeyframe(_idToReplace, _key, _channels, _stretch, _length, _disabled);			
		}

        public System.Boolean removeKeyframe(System.Single _key)
		{
			return objectModel.removeKeyframe(_key);			
		}

        public SolbeTec.MVC.Sequences.IKeyframe getThisOrPreviousKeyframe(System.Single _key)
		{
			return objectModel.getThisOrPreviousKeyframe(_key);			
		}

        public SolbeTec.MVC.Sequences.TrackRemap.DestMap getParameterRemap(System.String _parameterName, System.Int32 _channel)
		{
			return objectModel.getParameterRemap(_parameterName, _channel);			
		}

        public SolbeTec.MVCFormat.GMParameterTrack_Controller getParameterByName(System.String _parameterName)
		{
			return objectModel.getParameterByName(_parameterName);			
		}

        public SolbeTec.MVCFormat.GMBaseTrack_Controller createParameterTrack(System.Type _type)
		{
			return objectModel.createParameterTrack(_type);			
		}

        public SolbeTec.MVCFormat.GMBaseTrack_Controller addParameterTrack(System.Type _type)
		{
			return objectModel.addParameterTrack(_type);			
		}

        /// <summary>
        /// Argument order differs between the parameter calls: setParameter takes key before
        /// channel, while getParameter and getParameterWithoutBaseValue take channel before key. An
        /// int passed for key is accepted as a float, so swapped integer arguments still compile.
        /// </summary>
        public void setParameter(System.String _parameter, System.Single _key, System.Int32 _channel, System.Object _value)
		{
			objectModel.setParameter(_parameter, _key, _channel, _value);			
		}

        public T getParameter<T>(System.String _parameter, System.Int32 _channel, System.Single _key, System.Single _length, T _default)
		{
			return objectModel.getParameter<T>(_parameter, _channel, _key, _length, _default);			
		}

        public T getParameterWithoutBaseValue<T>(System.String _parameter, System.Int32 _channel, System.Single _key, System.Single _length, T _default)
		{
			return objectModel.getParameterWithoutBaseValue<T>(_parameter, _channel, _key, _length, _default);			
		}

        public System.Boolean hasTag(System.Int32 _id)
		{
			return objectModel.hasTag(_id);			
		}

        public SolbeTec.MVC.Sequences.ITag getTag(System.Int32 _id)
		{
			return objectModel.getTag(_id);			
		}

        public System.Boolean addTag(SolbeTec.MVC.Sequences.ITag _tag)
		{
			return objectModel.addTag(_tag);			
		}

        public void setTag(SolbeTec.MVC.Sequences.ITag _tag)
		{
			objectModel.setTag(_tag);			
		}

        public System.Boolean removeTag(System.Int32 _id)
		{
			return objectModel.removeTag(_id);			
		}

        /// <summary>
        /// getValue and getValueWithoutBaseValue return object and take an object default, while
        /// evalValue&lt;T&gt; returns T and takes a T default.
        /// </summary>
        public virtual System.Object getValue(System.Int32 _channel, System.Single _key, System.Single _length, System.Object _default)
		{
			return objectModel.getValue(_channel, _key, _length, _default);			
		}

        public virtual System.Object getValueWithoutBaseValue(System.Int32 _channel, System.Single _key, System.Single _length, System.Object _default)
		{
			return objectModel.getValueWithoutBaseValue(_channel, _key, _length, _default);			
		}

        public T evalValue<T>(System.Int32 _channel, System.Single _key, System.Single _length, T _default)
		{
			return objectModel.evalValue<T>(_channel, _key, _length, _default);			
		}

        /// <summary>
        /// evalValueWithoutBaseValue&lt;T&gt; returns T but takes its default as object, so any
        /// type is accepted for that argument.
        /// </summary>
        public T evalValueWithoutBaseValue<T>(System.Int32 _channel, System.Single _key, System.Single _length, System.Object _default)
		{
			return objectModel.evalValueWithoutBaseValue<T>(_channel, _key, _length, _default);			
		}


		#endregion
	}
}
