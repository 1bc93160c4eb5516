/*
 * Defines the controller and view for a sequence resource. Both read every value from the
 * GMSequence_Model held in m_pObject and forward track and timing operations to it. The controller
 * adds setters that are silently skipped while the model is locked; the view only reads and
 * forwards queries. The track list is the one place with real translation: the model stores
 * GMBaseTrack_Model objects, and each wrapper converts them to controllers or views on read and,
 * in the controller, back to models on write.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	///   ModelBase code for GMSequence
	/// </summary>
	[Inspectable("GMSequence", null, 1066, IsLocalised=false)]
	public class GMSequence_Controller : GMResource_Controller
	{
		/// <summary>
		/// Null when m_pObject is not a GMSequence_Model, and the members below then throw.
		/// </summary>
		private GMSequence_Model objectModel
		{
			get
			{
				return m_pObject as GMSequence_Model;
			}
		}

		internal override Type ModelType
		{
			get
			{
				return typeof(GMSequence_Model);
			}
		}

		/// <summary>
		/// Gets the view instance for this controller.
		/// </summary>
		public GMSequence_View view
		{
			get
			{
				return m_pObject.view as GMSequence_View;
			}
		}

		/// <summary>
		///   The type of the parent Controller
		/// </summary>
		public Type parentType
		{
			get
			{
				return typeof(GMResource_Controller);
			}
		}

		/// <summary>
		///   The reference to the parent Controller
		/// </summary>
		public GMResource_Controller parent
		{
			get
			{
				return this;
			}
		}


		[Inspectable("blacklistProperties", "Inspector_Tooltip_blacklistProperties", 1095, IsLocalised=false)]
		public HashSet<string> blacklistProperties
		{
			get
			{
				return objectModel.blacklistProperties;
			}
		}


		[Inspectable("spriteId", "Inspector_Tooltip_spriteId", 1104, IsLocalised=false)]
		public Guid spriteId
		{
			get
			{
				return objectModel.spriteId;
			}
			set
			{
				// Every setter here follows this rule: while the model is locked, the assignment
				// is dropped without an error, so callers cannot tell whether it took effect.
				if (!objectModel.locked)
				{
					objectModel.spriteId = value;
				}
			}
		}
		[Inspectable("playback", "Inspector_Tooltip_playback", 1114, IsLocalised=false)]
		public eSequencePlayback playback
		{
			get
			{
				return objectModel.playback;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.playback = value;
				}
			}
		}
		[Inspectable("playbackSpeed", "Inspector_Tooltip_playbackSpeed", 1124, IsLocalised=false)]
		public float playbackSpeed
		{
			get
			{
				return objectModel.playbackSpeed;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.playbackSpeed = value;
				}
			}
		}
		[Inspectable("playbackSpeedType", "Inspector_Tooltip_playbackSpeedType", 1134, IsLocalised=false)]
		public eAnimSpeedType playbackSpeedType
		{
			get
			{
				return objectModel.playbackSpeedType;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.playbackSpeedType = value;
				}
			}
		}
		/// <summary>
		/// Only a getter is exposed, so this value cannot be changed through the controller.
		/// </summary>
		[Inspectable("actualSpeed", "Inspector_Tooltip_actualSpeed", 1144, IsLocalised=false)]
		public float actualSpeed
		{
			get
			{
				return objectModel.actualSpeed;
			}
		}
		[Inspectable("volume", "Inspector_Tooltip_volume", 1153, IsLocalised=false)]
		public float volume
		{
			get
			{
				return objectModel.volume;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.volume = value;
				}
			}
		}
		[Inspectable("headPosition", "Inspector_Tooltip_headPosition", 1163, IsLocalised=false)]
		public float headPosition
		{
			get
			{
				return objectModel.headPosition;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.headPosition = value;
				}
			}
		}
		[Inspectable("length", "Inspector_Tooltip_length", 1173, IsLocalised=false)]
		public float length
		{
			get
			{
				return objectModel.length;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.length = value;
				}
			}
		}
		[Inspectable("events", "Inspector_Tooltip_events", 1183, IsLocalised=false)]
		public KeyframeStore<MessageEventKeyframe> events
		{
			get
			{
				return objectModel.events;
			}
			// Replaces the whole keyframe store reference rather than merging keyframes into the
			// existing one.
			set
			{
				if (!objectModel.locked)
				{
					objectModel.events = value;
				}
			}
		}
		[Inspectable("tracks", "Inspector_Tooltip_tracks", 1193, IsLocalised=false)]
		public List<GMBaseTrack_Controller> tracks
		{
			get
			{
				
				// A null model list is passed through as null rather than an empty list, so
				// callers must check for null.
				if (objectModel.tracks == null)
				{
					return null;
				}
				// A new list is built on every read, so adding to or removing from it does not
				// reach the model; the setter or the track methods are needed for that.
				var list = new List<GMBaseTrack_Controller>();
				foreach (GMBaseTrack_Model m in objectModel.tracks)
				{
					// Null model entries are skipped, so when they exist a controller's position
					// here can differ from its model's position in the model list.
					if (m != null)
					{
						list.Add(m.controller);
					}
				}
				return list;
			}
			set
			{
				if (!objectModel.locked)
				{
					// Assigning null sets the model's list to null, not to an empty list.
					if (value == null)
					{
						objectModel.tracks = null;
						return;
					}

					var list = new List<GMBaseTrack_Model>();
					foreach (GMBaseTrack_Controller m in value)
					{
						// Each controller is resolved back to its model by looking up its id in
						// the owning ModelManager, so only the id of each passed controller
						// matters. A null controller in the list throws here.
						list.Add(m_pObject.ModelManager.FindObject<SolbeTec.MVCFormat.GMBaseTrack_Model>(m.id));
					}
					// The finished list is assigned in one step, so the model sees the complete
					// new order at once.
					objectModel.tracks = list;
				}
			}
		}
		[Inspectable("visibleRange", "Inspector_Tooltip_visibleRange", 1203, IsLocalised=false)]
		public point visibleRange
		{
			get
			{
				return objectModel.visibleRange;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.visibleRange = value;
				}
			}
		}
		[Inspectable("lockOrigin", "Inspector_Tooltip_lockOrigin", 1213, IsLocalised=false)]
		public bool lockOrigin
		{
			get
			{
				return objectModel.lockOrigin;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.lockOrigin = value;
				}
			}
		}
		[Inspectable("showBackdrop", "Inspector_Tooltip_showBackdrop", 1223, IsLocalised=false)]
		public bool showBackdrop
		{
			get
			{
				return objectModel.showBackdrop;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.showBackdrop = value;
				}
			}
		}
		[Inspectable("backdropWidth", "Inspector_Tooltip_backdropWidth", 1233, IsLocalised=false)]
		public int backdropWidth
		{
			get
			{
				return objectModel.backdropWidth;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.backdropWidth = value;
				}
			}
		}
		[Inspectable("backdropHeight", "Inspector_Tooltip_backdropHeight", 1243, IsLocalised=false)]
		public int backdropHeight
		{
			get
			{
				return objectModel.backdropHeight;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.backdropHeight = value;
				}
			}
		}
		[Inspectable("xorigin", "Inspector_Tooltip_xorigin", 1253, IsLocalised=false)]
		public int xorigin
		{
			get
			{
				return objectModel.xorigin;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.xorigin = value;
				}
			}
		}
		[Inspectable("yorigin", "Inspector_Tooltip_yorigin", 1263, IsLocalised=false)]
		public int yorigin
		{
			get
			{
				return objectModel.yorigin;
			}
			set
			{
				if (!objectModel.locked)
				{
					objectModel.yorigin = value;
				}
			}
		}
		[Inspectable("supportedResourceFilter", "Inspector_Tooltip_supportedResourceFilter", 1273, IsLocalised=false)]
		public eResource supportedResourceFilter
		{
			get
			{
				return objectModel.supportedResourceFilter;
			}
		}

		public GMSequence_Controller(GMSequence_Model _model)
		 : base(_model)
		{
		}

		/// <summary>
		/// The cast assumes base.Clone returns a GMSequence_Controller; any other result throws
		/// InvalidCastException.
		/// </summary>
		public new GMSequence_Controller Clone()
		{
			return (GMSequence_Controller)base.Clone();
		}

		/// <summary>
		/// These track and timing methods forward straight to the model and, unlike the property
		/// setters, do no lock check of their own.
		/// </summary>
		public bool canAddResource(ControllerBase _res)
		{
			return objectModel.canAddResource(_res);
		}

		public GMResourceTrack_Controller createResourceTrack(ControllerBase _res, float _key)
		{
			return objectModel.createResourceTrack(_res, _key);
		}

		public GMBaseTrack_Controller createTrack(Type _trackType)
		{
			return objectModel.createTrack(_trackType);
		}

		public bool removeTrack(GMBaseTrack_Controller _track)
		{
			return objectModel.removeTrack(_track);
		}

		/// <summary>
		/// The new modifier hides an inherited addTrack, so a call through a base-typed reference
		/// reaches the base version, not this forward.
		/// </summary>
		public new void addTrack(GMBaseTrack_Controller _track)
		{
			objectModel.addTrack(_track);
		}

		public void insertTrack(GMBaseTrack_Controller _track, int _index)
		{
			objectModel.insertTrack(_track, _index);
		}

		public int indexOf(GMBaseTrack_Controller _track)
		{
			return objectModel.indexOf(_track);
		}

		public bool containsSequence(Guid _sequenceId)
		{
			return objectModel.containsSequence(_sequenceId);
		}

		public new GMBaseTrack_Controller getRootTrackByName(string _trackName)
		{
			return objectModel.getRootTrackByName(_trackName);
		}

		public List<GMBaseTrack_Controller> getFlattenedTracks(List<GMBaseTrack_Controller> _children)
		{
			return objectModel.getFlattenedTracks(_children);
		}

		public float getSequenceDurationInMilliseconds()
		{
			return objectModel.getSequenceDurationInMilliseconds();
		}

		public float getKeyDurationInMilliseconds()
		{
			return objectModel.getKeyDurationInMilliseconds();
		}


	}

	/// <summary>
	///   ModelBase code for GMSequence
	/// </summary>
	public class GMSequence_View : GMResource_View
	{
		/// <summary>
		/// Same cast as in the controller; the view's properties only read through it.
		/// </summary>
		private GMSequence_Model objectModel
		{
			get
			{
				return m_pObject as GMSequence_Model;
			}
		}

		internal override Type ModelType
		{
			get
			{
				return typeof(GMSequence_Model);
			}
		}

		/// <summary>
		///   The type of the parent View
		/// </summary>
		public Type parentType
		{
			get
			{
				return typeof(GMResource_View);
			}
		}

		/// <summary>
		///   The reference to the parent View
		/// </summary>
		public GMResource_View parent
		{
			get
			{
				return this;
			}
		}

		public HashSet<string> blacklistProperties
		{
			get
			{
				return objectModel.blacklistProperties;
			}
		}

		public Guid spriteId
		{
			get
			{
				return objectModel.spriteId;
			}
		}

		public eSequencePlayback playback
		{
			get
			{
				return objectModel.playback;
			}
		}

		public float playbackSpeed
		{
			get
			{
				return objectModel.playbackSpeed;
			}
		}

		public eAnimSpeedType playbackSpeedType
		{
			get
			{
				return objectModel.playbackSpeedType;
			}
		}

		public float actualSpeed
		{
			get
			{
				return objectModel.actualSpeed;
			}
		}

		public float volume
		{
			get
			{
				return objectModel.volume;
			}
		}

		public float headPosition
		{
			get
			{
				return objectModel.headPosition;
			}
		}

		public float length
		{
			get
			{
				return objectModel.length;
			}
		}

		public KeyframeStore<MessageEventKeyframe> events
		{
			get
			{
				return objectModel.events;
			}
		}

		public List<GMBaseTrack_View> tracks
		{
			get
			{
				
				// Mirrors the controller's tracks getter but maps each model to its view: null
				// models are skipped and a null model list gives null.
				if (objectModel.tracks == null)
				{
					return null;
				}
				// A fresh list is allocated on every read, so changing it does not affect the
				// sequence.
				var list = new List<GMBaseTrack_View>();
				foreach (GMBaseTrack_Model m in objectModel.tracks)
				{
					if (m != null)
					{
						list.Add(m.view);
					}
				}
				return list;
			}
		}

		public point visibleRange
		{
			get
			{
				return objectModel.visibleRange;
			}
		}

		public bool lockOrigin
		{
			get
			{
				return objectModel.lockOrigin;
			}
		}

		public bool showBackdrop
		{
			get
			{
				return objectModel.showBackdrop;
			}
		}

		public int backdropWidth
		{
			get
			{
				return objectModel.backdropWidth;
			}
		}

		public int backdropHeight
		{
			get
			{
				return objectModel.backdropHeight;
			}
		}

		public int xorigin
		{
			get
			{
				return objectModel.xorigin;
			}
		}

		public int yorigin
		{
			get
			{
				return objectModel.yorigin;
			}
		}

		public eResource supportedResourceFilter
		{
			get
			{
				return objectModel.supportedResourceFilter;
			}
		}


		public GMSequence_View(GMSequence_Model _model)
		 : base(_model)
		{
		}

		public new GMSequence_View Clone()
		{
			return (GMSequence_View)base.Clone();
		}

		/// <summary>
		/// Although these methods are on the view, they return controllers, because they hand back
		/// whatever the model's methods return.
		/// </summary>
		public new GMBaseTrack_Controller getRootTrackByName(string _trackName)
		{
			return objectModel.getRootTrackByName(_trackName);
		}

		public List<GMBaseTrack_Controller> getFlattenedTracks(List<GMBaseTrack_Controller> _children)
		{
			return objectModel.getFlattenedTracks(_children);
		}

		/// <summary>
		/// Timing values come straight from the model; the view does no conversion of its own.
		/// </summary>
		public float getSequenceDurationInMilliseconds()
		{
			return objectModel.getSequenceDurationInMilliseconds();
		}

		public float getKeyDurationInMilliseconds()
		{
			return objectModel.getKeyDurationInMilliseconds();
		}


	}
}
