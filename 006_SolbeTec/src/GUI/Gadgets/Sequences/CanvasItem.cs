/*
 * Represents one editable element of a sequence canvas, bound to a track, a keyframe and a
 * sequence, and turns the track's values at the play head, plus unsaved user deltas, into
 * matrices, bounds, colours and drawing. Edits made through the protected transform properties or
 * the inspector wrapper classes are kept as deltas or written to parameter tracks, and deltas are
 * committed later through the record hooks or the SaveDelta and ApplyDeltasToPath routines. The
 * canvas drives each frame as UpdateHead, then PostUpdateHead, then the render passes, while the
 * parent item's matrices and Final values are read when a child builds its own. Inspector
 * extension classes add flip and align actions that change several items inside one undoable
 * action.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.GUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using SolbeTec.Resources.YYAL.Data;
using SolbeTec.Resources.Render;
using SolbeTec.Inspector;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Graphics;
using SolbeTec.Resources.Undo;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	public abstract class CanvasItem : GUIStyle, ICanvasElement
	{
		#region StyleConstants
		/// <summary>
		/// Shared by every item: the selected outline has an edge image for resize handles, while
		/// the other five styles give only a style name.
		/// </summary>
		protected static readonly PolygonStyle SelectedStyle = new PolygonStyle("canvas_item_bounds_selected", "Alice/SelectedEdge.png");
		protected static readonly PolygonStyle HighlightedStyle = new PolygonStyle("canvas_item_bounds_highlight", null);
		protected static readonly PolygonStyle BoldHighlightedStyle = new PolygonStyle("canvas_item_bounds_bold_highlight", null);
		protected static readonly PolygonStyle AABBSelectedStyle = new PolygonStyle("canvas_item_aabb_selected", null);
		protected static readonly PolygonStyle AABBMultiSelectedStyle = new PolygonStyle("canvas_item_aabb_multiselected", null);
		protected static readonly PolygonStyle AABBHighlightStyle = new PolygonStyle("canvas_item_aabb_highlight", null);
		#endregion

		#region Shared Data
		/// <summary>
		/// Cache of polygons keyed by a float; every matrix rebuild clears it, so entries never
		/// outlive the matrices they were made from.
		/// </summary>
		internal IDictionary<float, polygon> m_polygonCache;

		/// <summary>
		/// Readonly: the canvas passed to the constructor, which also holds the record-event
		/// subscriptions until Destroy removes them.
		/// </summary>
		[InspectableIgnore] public readonly SequenceCanvas Canvas;
		[InspectableIgnore] public IKeyframe Keyframe;

		/// <summary>
		/// Static scratch result used by BuildMatrices on every instance, so one item's build must
		/// finish before another item's build starts.
		/// </summary>
		private static TrackEvalResult _eval;
		/// <summary>
		/// Loaded lazily on the first ghosted render and then shared by every item.
		/// </summary>
		private static Shader TintShader;

		/// <summary>
		/// Nested elements drawn, hit-tested and traversed under this item; null is treated as
		/// having no children.
		/// </summary>
		[InspectableIgnore]
		public IList<ICanvasElement> ChildElements
		{
			get;
			set;
		}

		/// <summary>
		/// Null means the item scales with the canvas; otherwise highlight frames and hit tests use
		/// this fixed pixel size around the bounds centre.
		/// </summary>
		public bool HasFixedScreenSize => FixedScreenSize != null;
		public ipoint FixedScreenSize { get; protected set; }

		/// <summary>
		/// Sequence time last passed to UpdateHead; track lookups and keyframe writes use it
		/// instead of the canvas head.
		/// </summary>
		public float Head { get; protected set; }

		[InspectableIgnore]
		public bool ForceEnableGizmo
		{
			get;
			set;
		}

		/// <summary>
		/// Changed only through Select and Deselect, which ask for an editor redraw only when the
		/// state actually flips.
		/// </summary>
		public bool IsSelected { get; private set; }
		public bool Destroyed { get; private set; }
		public bool Visible { get; set; }
        
		/// <summary>
		/// Counter rather than a flag: each true assignment adds one and each false removes one, so
		/// the item stays highlighted until every source that set it has cleared it. Example: two
		/// hovers set true and one sets false, leaving 1, still highlighted.
		/// </summary>
		private int m_isHighlighted;
        
		public bool IsHighlighted
		{
			get
			{
				return m_isHighlighted > 0;
			}

			set
			{
				m_isHighlighted += value ? 1 : -1;
				Canvas.RequireRenderEditor = true;
			}
		}

		/// <summary>
		/// Outline drawing uses this, so ForceHighlighted shows the bold style even when no hover
		/// is active.
		/// </summary>
		public bool DrawHighlighted => IsHighlighted || ForceHighlighted;

		[InspectableIgnore]
		public Matrix4 LocalMatrix { get; protected set; }

		/// <summary>
		/// Client-to-child matrix with the top-level canvas view matrix appended for root items;
		/// used for margin polygons in the view test.
		/// </summary>
		protected Matrix4 ScreenToChildMatrix { get; set; }
		/// <summary>
		/// Inverse of the parent's client-to-child matrix, or identity at root; maps global points
		/// into the parent's space.
		/// </summary>
		protected Matrix4 ClientToLocalMatrix { get; set; }
		
		/// <summary>
		/// Item-local to global (client) space, built as the local matrix followed by each parent's
		/// chain; used for bounds, oriented boxes and hit tests.
		/// </summary>
		[InspectableIgnore]
		public Matrix4 ClientToChildMatrix { get; protected set; }
		
		/// <summary>
		/// Set after each build and cleared by UpdateHead, so several RebuildMatrices(false) calls
		/// during one head update build only once.
		/// </summary>
		private bool m_hasRebuiltMatrices;
		/// <summary>
		/// True between UpdateHead and PostUpdateHead; while set, RequestRebuildMatrices does
		/// nothing and the oriented box is refreshed in PostUpdateHead instead.
		/// </summary>
		private bool m_updatingHead;

		/// <summary>
		/// View-test cache: the last overlap result and the rects with the ClipScale they were
		/// built for; UpdateBounds clears the rects so they are rebuilt.
		/// </summary>
		private bool m_hasCheckedInView;
		private bool m_isInView;
		private float m_itemScreenRectScale;
		private float m_itemScreenRectChildScale;
		private rect m_itemScreenRect;
		private rect m_itemScreenRectChildren;

		/// <summary>
		/// Transform permissions; when both scale flags are off the outline skips its corner and
		/// edge handle icons.
		/// </summary>
		[InspectableIgnore]
		public bool AllowRotate { get; protected set; } = true; 
		[InspectableIgnore]
		public bool AllowTranslateX { get; protected set; } = true;
		[InspectableIgnore]
		public bool AllowTranslateY { get; protected set; } = true;
		[InspectableIgnore]
		public bool AllowScaleX { get; protected set; } = true;
		[InspectableIgnore]
		public bool AllowScaleY { get; protected set; } = true;
		[InspectableIgnore]
		public bool AllowTranslate => AllowTranslateX || AllowTranslateY;
		[InspectableIgnore]
		public bool AllowScale => AllowScaleX || AllowScaleY;

		/// <summary>
		/// Combined values: rotations add and scales multiply, so a parent rotated 30 with a child
		/// rotated 15 gives 45, and scales 2 and -0.5 give -1.
		/// </summary>
		[InspectableIgnore]
		public float FinalRotation => ParentVars.Rotation + LocalVars.Rotation;

		[InspectableIgnore]
		public float FinalScaleX => ParentVars.ScaleX * LocalVars.ScaleX;
		[InspectableIgnore]
		public float FinalScaleY => ParentVars.ScaleY * LocalVars.ScaleY;

		[InspectableIgnore]
		public Colour FinalBlendAdd => ParentVars.BlendAdd + LocalVars.BlendAdd;
		[InspectableIgnore]
		public Colour FinalBlendMultiply => ParentVars.BlendMultiply * LocalVars.BlendMultiply;

		/// <summary>
		/// Built in BuildMatrices from the final multiply and add colours; texture and shape
		/// drawing read it and its colour.
		/// </summary>
		[InspectableIgnore]
		public ColorTransform FinalBlendTransform { get; protected set; }
		[InspectableIgnore]
		public Colour FinalBlendColor { get; protected set; }

		/// <summary>
		/// True only between the pre-record and post-record canvas events.
		/// </summary>
		protected bool m_ignoreUpdate;

		protected bool EnableGizmoRendering;

		/// <summary>
		/// Forces highlight drawing with the bold outline, regardless of the hover counter.
		/// </summary>
		protected bool ForceHighlighted;
		
		bool m_isInspectorHighlighted;
		/// <summary>
		/// Assigning the same value again does nothing; a change asks the canvas for an editor
		/// redraw.
		/// </summary>
		public bool IsInspectorHighlighted
		{
			get
			{
				return m_isInspectorHighlighted;
			}
			set
			{
				if(value != m_isInspectorHighlighted)
				{
					m_isInspectorHighlighted = value;
					Canvas.RequireRenderEditor = true;
				}
			}
		}

		/// <summary>
		/// When set and the item is selected, a tinted copy is drawn under this matrix before the
		/// normal pass.
		/// </summary>
		[InspectableIgnore]
		public Matrix4? GhostedMatrix;
		public point GhostScale;

		/// <summary>
		/// ParentVars holds the parent's final values copied in BuildMatrices, Deltas the unsaved
		/// user changes, and LocalVars the evaluated track values plus deltas.
		/// </summary>
		public InheritedVars ParentVars;
		public DeltaVars Deltas;
		public Vars LocalVars;

		/// <summary>
		/// Set when a delta changes and cleared when the delta is saved with auto keyframing or
		/// committed; any set flag makes Dirty true and lets the record event snapshot the item.
		/// </summary>
		public bool DirtyPosition;
		public bool DirtyScale;
		public bool DirtyRotation;
		public bool DirtyOrigin;

		/// <summary>
		/// Raised when the user edits the item and when its child hierarchy changes.
		/// </summary>
		[InspectableIgnore]
		public WeakEventStruct<CanvasItemUpdated> OnItemUpdated = new WeakEventStruct<CanvasItemUpdated>();

		[InspectableIgnore]
		public sbyte RotationDirectionFix
		{
			// super edge case, it's an artifact of previous behaviour
			// we should map the polygon space to the screen coordinates w/ edge cases
			// to encapsulate that, for now we have this.
			get
			{
				// Example: parent scales 1 and -2 give a product below zero, so -1; scales -1 and
				// -1 give 1, as two flips cancel.
				return (sbyte)(ParentVars.ScaleX * ParentVars.ScaleY < 0 ? -1 : 1);
			}
		}


		/// <summary>
		/// ParamOrigin is SourceOrigin plus the evaluated and delta origin from the last build;
		/// OriginX and OriginY expose it for bounds, parenting and alignment.
		/// </summary>
		[InspectableIgnore]
		public float ParamOriginX { get; protected set; }
		[InspectableIgnore]
		public float ParamOriginY { get; protected set; }
		[InspectableIgnore]
		public float SourceOriginX { get; set; }
		[InspectableIgnore]
		public float SourceOriginY { get; set; }
		[InspectableIgnore]
		public float OriginX => ParamOriginX;
		[InspectableIgnore]
		public float OriginY => ParamOriginY;

		/// <summary>
		/// Union of the item's own area and its children's bounds, in global space; starts as an
		/// empty rect until UpdateBounds runs.
		/// </summary>
		private rect m_globalBounds = new rect();
		[InspectableIgnore]
		public rect GlobalBounds
		{
			get => m_globalBounds;
			// When the canvas toolbox is attached to this item, storing new bounds also updates
			// the toolbox so it follows the item.
			private set
			{
				m_globalBounds = value;
				var toolboxAttachedTo = Canvas.ActiveToolbox?.AttachedTo;
				if (toolboxAttachedTo != this)
				{
					return;
				}

				Canvas.ActiveToolbox.Update();
			}
		}

		/// <summary>
		/// The item's own area only, without children: the oriented box area when present,
		/// otherwise a zero-size rect at the origin mapped to global space.
		/// </summary>
		public rect SelfGlobalBounds
		{
			get
			{
				rect bounds;

				if(this is STraitBoundingBox b && b.OrientedBoundingBox != null)
				{
					bounds = b.OrientedBoundingBox.Area();
				}
				else
				{
					float x = OriginX, y = OriginY;
					TransformGlobalToChild(ref x, ref y);
				
					bounds = new rect(x, y, 0, 0, true);
				}

				return bounds;
			}
		}
		
		/// <summary>
		/// Virtual so derived items can add other unsaved state to the four transform flags.
		/// </summary>
		public virtual bool Dirty => DirtyPosition || DirtyScale || DirtyRotation || DirtyOrigin;
		[InspectableIgnore]
		public bool Deactivated { get; set; }

		public bool Locked { get; set; }

		public virtual IInspectable InspectableObject => null;

		#endregion
		
		#region Track/Keyframe data
		/// <summary>
		/// May be null for items built with the canvas-only constructor; members that read it guard
		/// with null checks.
		/// </summary>
		[InspectableIgnore]
		public readonly GMBaseTrack Track;
		protected readonly GMSequence m_sequence;

		protected CPosItemInspectable m_inspectableItem;

		/// <summary>
		/// Static, shared across instances: track name to inspector property name, built by
		/// reflection on first use.
		/// </summary>
		private static Dictionary<string, string> ms_tracknamePropertyMap;
		/// <summary>
		/// Track name to a bitmask of channels holding a non-zero unsaved delta; bit 0 for channel
		/// 0, bit 1 for channel 1.
		/// </summary>
		private Dictionary<string, int> m_modifiedTracks;
		/// <summary>
		/// Unsaved deltas keyed by parameter name plus channel number, such as "scale1", added to
		/// head values read through the F and C getters.
		/// </summary>
		private Dictionary<string, object> m_deltaChanges;

		/// <summary>
		/// Renaming is ignored when the item is locked, the name is null or empty, there is no
		/// track, or the track's adapter disallows renames.
		/// </summary>
		protected string TrackName
		{
			get => Track?.name ?? string.Empty;
			set
			{
				if(Locked)
					return;

				if(!string.IsNullOrEmpty(value) && Track != null && Track.adapter<GMTrackAdapter>().allowRename)
					Track.name = value;
			}
		}

		/// <summary>
		/// Each transform property writes through ApplyParameterValue, which keeps the track base
		/// separate from the user delta and marks the matching dirty flag.
		/// </summary>
		protected float PositionX
		{
			get => LocalVars.X;
			set { ApplyParameterValue(value, ref LocalVars.X, ref Deltas.X, ref DirtyPosition, "position"); }
		}

		protected float PositionY
		{
			get => LocalVars.Y;
			set { ApplyParameterValue(value, ref LocalVars.Y, ref Deltas.Y, ref DirtyPosition, "position"); }
		}

		protected float ScaleX
		{
			get => LocalVars.ScaleX;
			set { ApplyParameterValue(value, ref LocalVars.ScaleX, ref Deltas.ScaleX, ref DirtyScale, "scale"); }
		}

		protected float ScaleY
		{
			get => LocalVars.ScaleY;
			set { ApplyParameterValue(value, ref LocalVars.ScaleY, ref Deltas.ScaleY, ref DirtyScale, "scale"); }
		}

		protected float TrackOriginX
		{
			get => LocalVars.OriginX;
			set { ApplyParameterValue(value, ref LocalVars.OriginX, ref Deltas.OriginX, ref DirtyOrigin, "origin"); }
		}

		protected float TrackOriginY
		{
			get => LocalVars.OriginY;
			set { ApplyParameterValue(value, ref LocalVars.OriginY, ref Deltas.OriginY, ref DirtyOrigin, "origin"); }
		}

		protected float Rotation
		{
			get => LocalVars.Rotation;
			set { ApplyParameterValue(value, ref LocalVars.Rotation, ref Deltas.Rotation, ref DirtyRotation, "rotation"); }
		}

		protected Colour ColourMultiply
		{
			get => LocalVars.BlendMultiply;
			set
			{
				// Without auto recording the colour is held as a delta: base is the current value
				// minus the old delta, and the new delta is the new value minus that base, on the
				// packed uint.
				if(!Canvas.AutoRecord)
				{
					// Minus 'Value' because absolute back to delta
					uint c = LocalVars.BlendMultiply.Value - Deltas.ColourMultiply;
					Deltas.ColourMultiply = value.Value - c;
				}

				ApplyHeadParameterValue(value, "blend_multiply");
			}
		}

		/// <summary>
		/// Sets a local transform value and derives its delta so that base plus delta equals the
		/// new value. Example: local 10 with delta 4 gives base 6; setting 15 stores local 15 and
		/// delta 9. Does nothing for a missing or destroyed canvas or a locked item.
		/// </summary>
		protected void ApplyParameterValue(float _value, ref float _localVal, ref float _deltaVal, ref bool _dirtyField, string _paramTrackName)
		{
			if(Canvas == null || Canvas.Destroyed)
			{
				return;
			}

			if(Locked)
			{
				return;
			}

			float baseValue = _localVal - _deltaVal;
			_localVal = _value;

			// Track Select
			if(!Canvas.AutoRecord)
			{
				// The named parameter track is looked up, created with the value's type if absent,
				// and then announced so the timeline selects it.
				var trackAdapter = Track?.adapter<GMTrackAdapter>();
				var paramTrack = trackAdapter?.getParameterByName(_paramTrackName);

				if(paramTrack == null)
				{
					paramTrack = trackAdapter?.addParameterTrack(_value.GetType(), _paramTrackName) as GMParameterTrack;
					// Fallback to User Name if we have a track (will just return _paramTrackName
					// as we haven't implemented this yet)
					if(paramTrack != null)
					{
						paramTrack.name = _paramTrackName;
					}
				}

				if(paramTrack != null)
				{
					Canvas.OnCanvasSelectTrack.Throw(paramTrack);
				}
			}

			// Order matters: the delta is stored before SaveDeltas so the saving routines see the
			// new value.
			_dirtyField = true;
			_deltaVal = _value - baseValue;

			// With auto recording the save writes keyframes at the head; otherwise it only reports
			// deltas or does nothing when no matching track exists.
			SaveDeltas(Canvas.AutoRecord);
			Canvas.OnRefreshTracks.Throw();

			// Don't Re-eval if autokey && didn't add a keyframe to the current track selection
			if(!Canvas.AutoRecord)
			{
				// Without auto recording the item is re-evaluated at the head so the delta shows
				// immediately.
				Canvas.DeferDisplaySequence(Canvas.Sequence.headPosition, false);
			}
		}

		/// <summary>
		/// Generic parameter setter. Without auto recording it ensures a parameter track, selects
		/// it, turns the value into a delta against the track's head value and reports it; with
		/// auto recording it writes the value as a keyframe at this item's head.
		/// </summary>
		protected void ApplyHeadParameterValue(object _value, string _parameter, int _channel = 0, object _default = null)
		{
			if(Locked)
			{
				return;
			}

			// Track Select
			if(!Canvas.AutoRecord)
			{
				var trackAdapter = Track?.adapter<GMTrackAdapter>();
				if(trackAdapter != null)
				{
					// A value that is null skips track creation; a type no loaded extension
					// supports stops the call before any delta is sent.
					GMBaseTrack track = trackAdapter.getParameterRemap(_parameter, _channel)?.track;
					if(track == null && _value != null)
					{
						track = trackAdapter.addParameterTrack(_value.GetType(), _parameter);
						// Fallback to User Name if we have a track (will just return _paramTrackName
						// as we haven't implemented this yet)
						if(track == null)
						{
							YYDebug.BreakDebugger($"setParameter: Sequence parameter track type {_value.GetType()?.ToString()} is not supported by any loaded extension.");
							return;
						}
						track.name = _parameter;
					}
				}
				
				GMParameterTrack paramTrack = trackAdapter?.getParameterByName(_parameter);
				
				if(paramTrack != null)
				{
					Canvas.OnCanvasSelectTrack.Throw(paramTrack);
				}
				
				// Only float-like and colour values become deltas; other types still create and
				// select a track but send no delta.
				bool updateDeltas = true;
				
				// Audio effect parameters use their current value minus the head value, with the
				// parameter's default used when the track has none.
				if(_value is AudioEffectParameter param)
				{
					float lastBaseValue = GetHeadParameterValue<float>(_parameter, _channel, (float)param.DefaultValue);
					_value = (float)(param.CurrentValue - lastBaseValue);
				}
				else if(_value is float)
				{
					float defaultFloat = _default is float ? (float)_default : 0.0f;
					float lastBaseValue = GetHeadParameterValue(_parameter, _channel, defaultFloat);
					_value = ((float)_value) - lastBaseValue;
				}
				else if(_value is Colour)
				{
					// Colour deltas are taken on the packed uint values, with white as the default
					// base.
					Colour defaultColour = _default is Colour ? (Colour)_default : Colour.White;
					Colour lastBaseValue = GetHeadParameterValue(_parameter, _channel, defaultColour);
					_value = ((Colour)_value).Value - lastBaseValue.Value;
				}
				else
				{
					updateDeltas = false;
				}
				
				// The deltas-changed event carries the delta; the redraw at the head follows so
				// the new delta is visible.
				if(updateDeltas)
				{
					Canvas.OnCanvasItemDeltasChanged.Throw(this, _parameter, _channel, _value);
					Canvas.DeferDisplaySequence(Canvas.Sequence.headPosition, false);
				}
			}
			else
			{
				GMTrackAdapter trackAdapter = Track?.adapter<GMTrackAdapter>();
				if(trackAdapter == null)
				{
					return;
				}
				
				// Writes the absolute value straight to the track at this item's head, which is
				// why no delta is computed in this branch.
				trackAdapter.setParameter(_parameter, this.Head, _channel, _value, true);
			}
		}
		
		/// <summary>
		/// Head value of a float parameter with any stored unsaved delta added; returns the default
		/// untouched when there is no track.
		/// </summary>
		protected float GetHeadParameterValueF(string _parameter, int _channel, float _default)
		{
			if (Track != null)
			{
				float val = Track.adapter<GMTrackAdapter>().getParameter(_parameter, _channel, Head, Canvas.Sequence.length, _default);
				ApplyParameterDeltaChangeF(_parameter, _channel, ref val);
				return val;
			}
			
			return _default;
		}

		protected Colour GetHeadParameterValueC(string _parameter, int _channel, Colour _default)
		{
			if (Track != null)
			{
				Colour val = Track.adapter<GMTrackAdapter>().getParameter(_parameter, _channel, Head, Canvas.Sequence.length, _default);
				ApplyParameterDeltaChangeC(_parameter, _channel, ref val);
				return val;
			}
			
			return _default;
		}
		
		/// <summary>
		/// Unlike the F and C variants, no stored delta is added here, so callers get the plain
		/// track value.
		/// </summary>
		protected T GetHeadParameterValue<T>(string _parameter, int _channel, T _default)
		{
			if (Track != null)
			{
				return Track.adapter<GMTrackAdapter>().getParameter<T>(_parameter, _channel, Head, Canvas.Sequence.length, _default);
			}

			// Without a track this returns _default, like the F and C variants.
			return _default;
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Clears both variable sets before anything reads them, then subscribes to the canvas
		/// record events; Destroy removes the same three handlers.
		/// </summary>
		protected CanvasItem(SequenceCanvas _canvas, GMBaseTrack _track, IKeyframe _keyframe, GMSequence _sequence)
		{
			 ParentVars.Clear();
			 LocalVars.Clear();
			
			Keyframe = _keyframe;

			Canvas = _canvas;
			Track = _track;
			m_sequence = _sequence;

			// The three handlers wrap a record pass: pre sets m_ignoreUpdate, record snapshots
			// dirty items, post clears the flag.
			Canvas.OnPreRecordSequenceState.DoEveryTime(PreRecord);
			Canvas.OnRecordSequenceState.DoEveryTime(RecordWrapper);
			Canvas.OnPostRecordSequenceState.DoEveryTime(PostRecord);

			StyleName = "canvas_item";
		}

		/// <summary>
		/// Builds an item with no track, keyframe or sequence.
		/// </summary>
		protected CanvasItem(SequenceCanvas _canvas) : this(_canvas, null, null, null)
		{
		}
		#endregion

		/// <summary>
		/// Destroy and user edits call this so a toolbox left attached to this item is closed.
		/// </summary>
		private void CloseToolboxIfAttached()
		{
			// if we are attached to a canvas item, close the canvas toolbox. If these two canvas items are the same it still leaks.
			// undo/redo deletion of an attached item.
			var toolboxAttachedTo = Canvas.ActiveToolbox?.AttachedTo;
			if(toolboxAttachedTo != this)
			{
				return;
			}

			Canvas.CloseToolbox();
		}

		#region Selection Methods
		
		public void Select()
		{
			if(IsSelected)
				return;

			IsSelected = true;
			Canvas.RequireRenderEditor = true;
		}

		public void Deselect()
		{
			if(!IsSelected)
				return;

			IsSelected = false;
			Canvas.RequireRenderEditor = true;
		}

		/// <summary>
		/// Opens the track inspector only when the item is already selected and has a track.
		/// </summary>
		public virtual void OnDoubleClick()
		{
			if(IsSelected && Track != null)
			{
				InspectorManager.OpenInspector(Track, true);
			}
		}
		#endregion

		#region Pickwhip Handling
		/// <summary>
		/// Only canvas-target pickwhip contexts can be dropped here.
		/// </summary>
		public virtual bool IsPickwhipTarget(PickWhipContext _context)
		{
			return _context is CanvasTargetEventContext;
		}

		/// <summary>
		/// Fills the context with this item's track, its name and the item itself; other context
		/// types are ignored.
		/// </summary>
		public virtual void PickWhipDropped(PickWhipContext _context)
		{
			CanvasTargetEventContext ctx = _context as CanvasTargetEventContext;
			if(ctx != null)
			{
				ctx.TargetId = Track;
				ctx.TargetName = Track.name;
				ctx.CanvasItem = this;
			}
		}
		#endregion

		#region Update Methods

		//--Base Item Updates--
		public virtual void UpdateHead(float _headPosition, IKeyframe _keyframe)
		{
			// Starts a head update: marks matrices stale and blocks RequestRebuildMatrices until
			// PostUpdateHead rebuilds once.
			m_hasRebuiltMatrices = false;
			m_updatingHead = true;
			
			Keyframe = _keyframe;
			Head = _headPosition;
		}

		/// <summary>
		/// Must follow UpdateHead; builds matrices if still needed, reopens rebuild requests and
		/// refreshes the oriented box from the new client matrix.
		/// </summary>
		public void PostUpdateHead()
		{
			RebuildMatrices(false);
			m_updatingHead = false;

			if(this is STraitBoundingBox b)
			{
				b.OrientedBoundingBox = STraitBoundingBoxMethods.GetPolygon(b, ClientToChildMatrix);
			}
		}

		/// <summary>
		/// Child list changes only recompute bounds; matrices are left as they are.
		/// </summary>
		public virtual void ChildHierarchyUpdated()
		{
			UpdateBoundsBasedOnChildren();
			OnItemUpdated.Throw(this);
		}

		/// <summary>
		/// Forces a full matrix rebuild, then recomputes bounds from the new matrices.
		/// </summary>
		public virtual void RefreshSpatial()
		{
			RebuildMatrices(true);
			UpdateBoundsBasedOnChildren();
		}

		/// <summary>
		/// Children's GlobalBounds are read as they stand, so children should be updated before
		/// their parent for correct unions.
		/// </summary>
		public virtual void UpdateBoundsBasedOnChildren()
		{
			IEnumerable<CanvasItem> children = FindImmediateChildren(this);
			UpdateBounds(children);
		}

		/// <summary>
		/// Own area (oriented box area, or a point at the origin) is unioned with every child's
		/// global bounds; with no children the result is the own area.
		/// </summary>
		protected void UpdateBounds(IEnumerable<CanvasItem> children)
		{
			rect layersBounds;

			if(this is STraitBoundingBox b && b.OrientedBoundingBox != null)
			{
				layersBounds = b.OrientedBoundingBox.Area();
			}
			else
			{
				float x = OriginX, y = OriginY;
				TransformGlobalToChild(ref x, ref y);

				layersBounds = new rect(x, y, 0, 0, true);
			}
			
			// Assigning through the property also updates an attached toolbox.
			GlobalBounds = children.Aggregate(layersBounds, (current, child) => rect.Union(current, child.GlobalBounds));
			// Bounds changed, so the cached screen rects and view result are dropped and rebuilt
			// on the next view test.
			m_itemScreenRect = null;
			m_itemScreenRectChildren = null;
			m_hasCheckedInView = false;
		}

		/// <summary>
		/// Closes any toolbox attached to this item, then raises OnItemUpdated.
		/// </summary>
		public virtual void UserUpdated()
		{
			CloseToolboxIfAttached();
			OnItemUpdated.Throw(this);
		}

		/// <summary>
		/// Ignored during a head update, since PostUpdateHead rebuilds anyway.
		/// </summary>
		public void RequestRebuildMatrices()
		{
			if(!m_updatingHead)
			{
				RebuildMatrices(true);
			}
		}

		/// <summary>
		/// Without force, a second call after a build is skipped until UpdateHead marks the item
		/// stale again.
		/// </summary>
		public void RebuildMatrices(bool _force)
		{
			if(!_force && m_hasRebuiltMatrices)
			{
				return; // Don't evaluate multiple times if we're enclosed multiple times
			}

			// Rebuilt matrices invalidate cached polygons.
			BuildMatrices();
			m_polygonCache?.Clear();
			
			// During a head update the oriented box waits for PostUpdateHead.
			if (!m_updatingHead)
			{
				if(this is STraitBoundingBox b)
				{
					b.OrientedBoundingBox = STraitBoundingBoxMethods.GetPolygon(b, ClientToChildMatrix);
				}
			}
			m_hasRebuiltMatrices = true;
			Canvas.RequireRenderItems = true;
		}

		/// <summary>
		/// Hooks around track evaluation in BuildMatrices; QueryUnhandledParameter receives each
		/// track the evaluator does not handle itself.
		/// </summary>
		protected virtual void BeforeEvaluateTrack()
		{
		}

		protected virtual void PostEvaluateTrack()
		{
		}

		protected virtual void QueryUnhandledParameter(eBuiltinTrack _int, GMBaseTrack _parameter, float _head, float _length)
		{
		}

		/// <summary>
		/// Evaluates the client-to-child matrix at any head by recursing up the parents, without
		/// using stored matrices and without adding deltas. Parent origins become translations, and
		/// a non-shape track's own origin is added back after its local matrix.
		/// </summary>
		public Matrix4 EvaluateGlobalToChild(float _head)
		{
			CanvasItem parent = GetParentItem(this);
			// Recursion ends at the root, where identity is used.
			Matrix4 child = parent?.EvaluateGlobalToChild(_head) ?? Matrix4.Identity;

			if(parent != null)
			{
				if(parent.OriginX != 0 || parent.OriginY != 0)
				{
					child = Matrix4.CreateTranslation(-parent.OriginX, -parent.OriginY, 0) * child;
				}
			}

			// Reads the track's child list directly, so the item must have a track.
			if(Track.tracks != null)
			{
				TrackEvalResult result = default;
				result.Reset();
				
				EvaluateTrack(this, _head, null, ref result);

				// Row-vector order: the item's local matrix comes first and the parent chain after
				// it.
				child = Matrix4.BuildMatrix(Matrix4.Identity, result.xorig, result.yorig, result.xscale, result.yscale, result.rotation, result.x, result.y) * child;
				if((result.xorig != 0 || result.yorig != 0) && (Track.traits & eTrackTraits.Shape) == 0)
				{
					child = Matrix4.CreateTranslation(result.xorig, result.yorig, 0) * child;
				}
			}

			return child;
		}

		/// <summary>
		/// Inverse of the parent's evaluated matrix, or identity at the root.
		/// </summary>
		public Matrix4 EvaluateGlobalToLocal(float _head)
		{
			CanvasItem parent = GetParentItem(this);
			return parent == null ? Matrix4.Identity : parent.EvaluateGlobalToChild(_head).Inverted();
		}

		/// <summary>
		/// Zeroes origin first so an item with no track gives no origin offset; other result fields
		/// keep whatever the caller's reset left.
		/// </summary>
		private static void EvaluateTrack(CanvasItem _item, float _head, Action<GMBaseTrack> _queryUnhandled, ref TrackEvalResult _result)
		{
			_result.xorig = 0;
			_result.yorig = 0;
			
			if(_item.Track != null)
			{
				SequenceHelper.EvaluateTrack(_item.Track, _head, _item.Canvas.Sequence.length, _queryUnhandled, ref _result);
			}
		}

		/// <summary>
		/// Adds unsaved deltas to the evaluated values; positions use the offset getters and
		/// colours add on the packed uint.
		/// </summary>
		protected virtual void ApplyDeltas(CanvasItem _item, ref TrackEvalResult _result)
		{
			_result.rotation += _item.Deltas.Rotation;
			_result.xscale += _item.Deltas.ScaleX;
			_result.yscale += _item.Deltas.ScaleY;
			_result.x += _item.Deltas.GetXOffset();
			_result.y += _item.Deltas.GetYOffset();
			_result.xorig += _item.Deltas.OriginX;
			_result.yorig += _item.Deltas.OriginY;
			_result.colorAdd.Value += _item.Deltas.ColourAdd;
			_result.colorMultiply.Value += _item.Deltas.ColourMultiply;
		}
		
		/// <summary>
		/// Builds every matrix and combined value for the current head: evaluate track, add deltas,
		/// store local values, build the local matrix, then chain the parent's matrices. The
		/// parent's matrices and Final values must already be current, since they are read here and
		/// not rebuilt.
		/// </summary>
		protected virtual void BuildMatrices()
		{
			// Reset, because the static scratch still holds the previous item's result.
			_eval.Reset();
			BeforeEvaluateTrack();
			EvaluateTrack(this, Head, (t) => { QueryUnhandledParameter(t.builtinName, t, Head, Canvas.Sequence.length); }, ref _eval);
			ApplyDeltas(this, ref _eval);
			PostEvaluateTrack();

			// LocalVars gets the track values with deltas applied, so the transform getters show
			// what is drawn.
			LocalVars.FromEval(ref _eval);

			// Example: source origin 16 and an evaluated origin 4 give ParamOriginX 20.
			ParamOriginX = SourceOriginX + _eval.xorig;
			ParamOriginY = SourceOriginY + _eval.yorig;
			
			// The local matrix pivots on the origin, then scales, rotates and translates.
			LocalMatrix = Matrix4.BuildMatrix(Matrix4.Identity, ParamOriginX, ParamOriginY, _eval.xscale, _eval.yscale, _eval.rotation, _eval.x, _eval.y);

			ClientToChildMatrix = LocalMatrix;

			// Parent found through the track tree, or through the enclosing item of a nested
			// canvas.
			CanvasItem parent = GetParentItem(this);
			if (parent != null)
			{
				ParentVars.Rotation = parent.FinalRotation;

				ParentVars.ScaleX = parent.FinalScaleX;
				ParentVars.ScaleY = parent.FinalScaleY;

				ParentVars.BlendAdd = parent.FinalBlendAdd;
				ParentVars.BlendMultiply = parent.FinalBlendMultiply;

				// Used to turn global points into parent space.
				ClientToLocalMatrix = parent.ClientToChildMatrix.Inverted();

				if (parent.OriginX != 0 || parent.OriginY != 0)
				{
					// Shape parents chain directly; other parents with a non-zero origin add a
					// translation by that origin, both to the local matrix and before the parent's
					// matrix.
					if ((parent.Track.traits & eTrackTraits.Shape) > 0)
					{
						ClientToChildMatrix *= parent.ClientToChildMatrix;
					}
					else
					{
						Matrix4 tr = Matrix4.CreateTranslation(parent.OriginX, parent.OriginY, 0);
						LocalMatrix *= tr;
						ClientToChildMatrix *= tr * parent.ClientToChildMatrix;
					}
				}
				else
				{
					ClientToChildMatrix *= parent.ClientToChildMatrix;
				}
			}
			else
			{
				ParentVars.Clear();
				ClientToLocalMatrix = Matrix4.Identity;
			}

			// Only root items of a non-nested canvas get the canvas root colour and view matrix;
			// others use the client matrix as their screen matrix.
			if (parent == null && Canvas.ParentItemIfNested == null)
			{
				ApplyCanvasTransformations();
			}
			else
			{
				ScreenToChildMatrix = ClientToChildMatrix;
			}

			// Built after ParentVars are final, so the root colour applied in
			// ApplyCanvasTransformations is included.
			FinalBlendTransform = new ColorTransform(FinalBlendMultiply, FinalBlendAdd);
			FinalBlendColor = FinalBlendTransform.ToColour();
		}

		/// <summary>
		/// Multiplies the root colour into the parent multiply colour and appends the top-level
		/// canvas matrix, when there is one, after the client matrix.
		/// </summary>
		protected void ApplyCanvasTransformations()
		{
			SequenceCanvas topLevel = Canvas.GetTopLevelCanvas();
			ParentVars.BlendMultiply *= topLevel.RootColor;

			Matrix4? canvasMatrix = topLevel.GetMatrix();
			if (canvasMatrix != null)
			{
				ScreenToChildMatrix = ClientToChildMatrix * canvasMatrix.Value;
			}
			else
			{
				ScreenToChildMatrix = ClientToChildMatrix;
			}
		}
		#endregion

		#region Delta Control Methods
		// Ctrl+backspace will call this so you can reset any tracks in the selection
		public virtual void ResetDeltas()
		{
			// Clears every delta and dirty flag, then reports a null delta for each transform
			// channel so listeners drop their stored changes.
			Deltas.Reset();

			DirtyPosition = DirtyOrigin = DirtyRotation = DirtyScale = false;

			Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 0, null);
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 1, null);

			Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 0, null);
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 1, null);

			Canvas.OnCanvasItemDeltasChanged.Throw(this, "rotation", 0, null);

			Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 0, null);
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 1, null);
		}

		/// <summary>
		/// Saves only the groups whose dirty flag is set, in the order scale, position, rotation,
		/// origin.
		/// </summary>
		protected virtual void SaveDeltas(bool _autoCreateKeyframe)
		{
			if(DirtyScale)
				SaveDeltaScale(_autoCreateKeyframe);

			if(DirtyPosition)
				SaveDeltaPosition(_autoCreateKeyframe);

			if(DirtyRotation)
				SaveDeltaRotation(_autoCreateKeyframe);

			if(DirtyOrigin)
				SaveDeltaOrigin(_autoCreateKeyframe);
		}

		/// <summary>
		/// Position deltas use the offset getters rather than the raw X and Y.
		/// </summary>
		public void SaveDeltaPosition(bool _autoCreateKeyframe)
		{
			float x = Deltas.GetXOffset();
			float y = Deltas.GetYOffset();
			ApplyDeltaPosition(x, y, _autoCreateKeyframe);
		}

		/// <summary>
		/// With no position track and no auto keyframing nothing happens. With auto keyframing, or
		/// a creation track or creation keys, the delta is folded into a keyframe at the head;
		/// otherwise the delta is only reported. Example: track x 20 at the head plus delta 5
		/// writes 25.
		/// </summary>
		private void ApplyDeltaPosition(float _deltaX, float _deltaY, bool _autoCreateKeyframe)
		{
			GMTrackAdapter trackAdapter = Track?.adapter<GMTrackAdapter>();
			GMParameterTrack paramTrack = trackAdapter?.getParameterByName("position");
			if(paramTrack == null && !_autoCreateKeyframe)
			{
				return;
			}

			// Create a position track if one does not exist and if not preceded by
			// another creation track (base pose)
			if(_autoCreateKeyframe || paramTrack.isCreationTrack || paramTrack.adapter<GMTrackAdapter>().hasCreationKeys())
			{
				// Deltas are cleared and reported as null before the track values are read and
				// rewritten.
				Deltas.ResetXY();
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 0, null);
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 1, null);
				
				// Values are read without the base value so only the keyed part has the delta
				// added.
				float x = trackAdapter?.getParameterWithoutBaseValue("position", 0, this.Head, m_sequence.length, 0.0f) ?? 0.0f;
				float y = trackAdapter?.getParameterWithoutBaseValue("position", 1, this.Head, m_sequence.length, 0.0f) ?? 0.0f;

				trackAdapter?.setParameter("position", Head, 0, x + _deltaX, _autoCreateKeyframe);
				trackAdapter?.setParameter("position", Head, 1, y + _deltaY, _autoCreateKeyframe);
			}
			else
			{
				// No keyframe is written here; listeners keep the delta.
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 0, _deltaX);
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 1, _deltaY);
			}
			
			// Only a keyframed save clears the dirty flag; a reported delta stays dirty for the
			// next record.
			if(_autoCreateKeyframe) 
			{
				DirtyPosition = false;
			}
		}
		
		/// <summary>
		/// Same three-way choice as position, on channels 0 and 1 of "scale". A missing value
		/// counts as 1, so with a scale delta of 0.5 the write is 1.5.
		/// </summary>
		public void SaveDeltaScale(bool _autoCreateKeyframe)
		{
			float x = Deltas.ScaleX;
			float y = Deltas.ScaleY;

			GMTrackAdapter trackAdapter = Track?.adapter<GMTrackAdapter>();
			GMParameterTrack paramTrack = trackAdapter?.getParameterByName("scale");
			if(paramTrack == null && !_autoCreateKeyframe)
			{
				return;
			}

			// Create a scale track if one does not exist and if not preceded by
			// another creation track (base pose)
			if(_autoCreateKeyframe || paramTrack.isCreationTrack || paramTrack.adapter<GMTrackAdapter>().hasCreationKeys())
			{
				Deltas.ResetScale();
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 0, null);
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 1, null);

				// Scale deltas are added to the track value, not multiplied.
				float dx = trackAdapter?.getParameterWithoutBaseValue("scale", 0, this.Head, m_sequence.length, 1.0f) ?? 1.0f;
				float dy = trackAdapter?.getParameterWithoutBaseValue("scale", 1, this.Head, m_sequence.length, 1.0f) ?? 1.0f;

				trackAdapter?.setParameter("scale", Head, 0, dx + x, _autoCreateKeyframe);
				trackAdapter?.setParameter("scale", Head, 1, dy + y, _autoCreateKeyframe);
			}
			else
			{
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 0, x);
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 1, y);
			}
			
			if(_autoCreateKeyframe) 
			{
				DirtyScale = false;
			}
		}

		/// <summary>
		/// Same pattern for the single "rotation" channel, with 0 as the default track value.
		/// </summary>
		public void SaveDeltaRotation(bool _autoCreateKeyframe)
		{
			float r = Deltas.Rotation;
			
			GMTrackAdapter trackAdapter = Track?.adapter<GMTrackAdapter>();
			GMParameterTrack paramTrack = trackAdapter?.getParameterByName("rotation");
			if(paramTrack == null && !_autoCreateKeyframe)
			{
				return;
			}

			// Create a rotation track if one does not exist and if not preceded by
			// another creation track (base pose)
			if(_autoCreateKeyframe || paramTrack.isCreationTrack ||
			   paramTrack.adapter<GMTrackAdapter>().hasCreationKeys())
			{
				Deltas.ResetRotation();
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "rotation", 0, null);
				
				float rot = trackAdapter?.getParameterWithoutBaseValue("rotation", 0, this.Head, m_sequence.length, 0.0f) ?? 0.0f;
				
				trackAdapter?.setParameter("rotation", Head, 0,  rot + r, _autoCreateKeyframe);
			}
			else
			{
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "rotation", 0, r);
			}
			
			if(_autoCreateKeyframe) 
			{
				DirtyRotation = false;
			}
		}
		
		/// <summary>
		/// Same pattern for both "origin" channels, with 0 as the default.
		/// </summary>
		public void SaveDeltaOrigin(bool _autoCreateKeyframe)
		{
			float x = Deltas.OriginX;
			float y = Deltas.OriginY;

			GMTrackAdapter trackAdapter = Track?.adapter<GMTrackAdapter>();
			GMParameterTrack paramTrack = trackAdapter?.getParameterByName("origin");
			if(paramTrack == null && !_autoCreateKeyframe)
			{
				return;
			}

			// Create an origin track if one does not exist and if not preceded by
			// another creation track (base pose)
			if(_autoCreateKeyframe || paramTrack.isCreationTrack || paramTrack.adapter<GMTrackAdapter>().hasCreationKeys())
			{
				Deltas.ResetOrigin();
				
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 0, null);
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 1, null);
				
				float offx = trackAdapter?.getParameterWithoutBaseValue("origin", 0, this.Head, m_sequence.length, 0.0f) ?? 0.0f;
				float offy = trackAdapter?.getParameterWithoutBaseValue("origin", 1, this.Head, m_sequence.length, 0.0f) ?? 0.0f;

				trackAdapter?.setParameter("origin", Head, 0,  offx + x, _autoCreateKeyframe);
				trackAdapter?.setParameter("origin", Head, 1,  offy + y, _autoCreateKeyframe);
			}
			else
			{
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 0, x);
				Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 1, y);
			}
			
			if(_autoCreateKeyframe) 
			{
				DirtyOrigin = false;
			}
		}
			
		/// <summary>
		/// Applies a delta reported from outside into Deltas and the dirty flags, then updates the
		/// inspector's modified marks. Non-float values count as 0 for transform channels; blend
		/// colours take a uint, any other type giving 0. Returns the float used.
		/// </summary>
		public virtual float UpdateDeltas(string _paramName, int _channel, object _value, bool _autoRecord)
		{
			float val = 0;
			if(_value is float asFloat)
			{
				val = asFloat;
			}
			
			switch(_paramName)
			{
				case "position":
					UpdateDeltaPosition(_channel, val);
					break;

				case "scale":
					UpdateDeltaScale(_channel, val);
					break;

				case "rotation":
					UpdateDeltaRotation(_channel, val);
					break;

				case "origin":
					UpdateDeltaOrigin(_channel, val);
					break;

				// Blend deltas are stored without setting a dirty flag.
				case "blend_add":
					Deltas.ColourAdd = (uint)(_value is uint ? (uint)_value : 0);
					break;

				case "blend_multiply":
					Deltas.ColourMultiply = (uint)(_value is uint ? (uint)_value : 0);
					break;
			}
			
			// Runs for every parameter name, including ones the switch ignores, such as audio
			// effect parameters.
			UpdateInspectorModifiedProps(_paramName, _channel, _value, _autoRecord);
			return val;
		}
		
		private void UpdateDeltaPosition(int _channel, float _value)
		{
			// Dirty only when the channel's stored delta differs; a channel other than 0 or 1 sets
			// the flag false and stores nothing.
			DirtyPosition = (_channel == 0 && Deltas.X != _value) || (_channel == 1 && Deltas.Y != _value);

			if (_channel == 0)
			{
				Deltas.X = _value;
			}
			else if (_channel == 1)
			{
				Deltas.Y = _value;
			}
		}

		private void UpdateDeltaScale(int _channel, float _value)
		{
			DirtyScale = (_channel == 0 && Deltas.ScaleX != _value) || (_channel == 1 && Deltas.ScaleY != _value);

			if (_channel == 0)
			{
				Deltas.ScaleX = _value;
			}
			else if (_channel == 1)
			{
				Deltas.ScaleY = _value;
			}
		}

		/// <summary>
		/// Rotation has one channel, so the channel argument is not used.
		/// </summary>
		private void UpdateDeltaRotation(int _channel, float _value)
		{
			DirtyRotation = Deltas.Rotation != _value;
			Deltas.Rotation = _value;
		}

		private void UpdateDeltaOrigin(int _channel, float _value)
		{
			DirtyOrigin = (_channel == 0 && Deltas.OriginX != _value) || (_channel == 1 && Deltas.OriginY != _value);

			if (_channel == 0)
			{
				Deltas.OriginX = _value;
			}
			else if (_channel == 1)
			{
				Deltas.OriginY = _value;
			}
		}
		#endregion

		#region Inspector Modified State
		/// <summary>
		/// Tracks which parameter channels hold a non-zero unsaved delta and marks the matching
		/// inspector properties. Auto recording clears every mark and both maps, since deltas
		/// become keyframes.
		/// </summary>
		public void UpdateInspectorModifiedProps(string _paramName, int _channel, object _delta, bool _autoRecord)
		{
			if(_autoRecord)
			{
				if(m_modifiedTracks != null)
				{
					foreach(string trackName in m_modifiedTracks.Keys)
					{
						UpdateInspectorModifiedState(trackName, false);
					}

					m_modifiedTracks = null;
					m_deltaChanges = null;
				}

				return;
			}

			if(ms_tracknamePropertyMap == null)
			{
				BuildTrackPropertyLookup();
			}

			// Null counts as zero; a primitive is zero when it converts to 0f; any other non-null
			// value, or a failed conversion, counts as non-zero.
			bool isZero = _delta == null;
			if(_delta != null && _delta.GetType().IsPrimitive)
			{
				try
				{
					isZero = Convert.ToSingle(_delta) == 0f;
				}
				catch(Exception)
				{
				}
			}

			// Example key: parameter "position" with channel 1 gives "position1".
			string key = _paramName + _channel.ToString();
			if(m_deltaChanges == null)
			{
				m_deltaChanges = new Dictionary<string, object>();
			}

			if(isZero)
			{
				m_deltaChanges.Remove(key);
			}
			else
			{
				m_deltaChanges[key] = _delta;
			}

			if(m_modifiedTracks == null)
			{
				m_modifiedTracks = new Dictionary<string, int>();
			}

			// Example: position deltas on both channels give mask 3; clearing channel 1 leaves 1;
			// clearing channel 0 leaves 0, which removes the entry and unmarks the property.
			int channelMask = 0;
			m_modifiedTracks?.TryGetValue(_paramName, out channelMask);
			int previousMask = channelMask;

			if(isZero)
			{
				channelMask &= ~(1 << _channel);
			}
			else
			{
				channelMask |= 1 << _channel;
			}

			// The inspector is touched only when the mask actually changes.
			if(channelMask != previousMask)
			{
				if(channelMask == 0)
				{
					m_modifiedTracks?.Remove(_paramName);
				}
				else
				{
					m_modifiedTracks[_paramName] = channelMask;
				}

				UpdateInspectorModifiedState(_paramName, channelMask != 0);
			}
		}

		/// <summary>
		/// Audio effect parameters mark a whole inspector category; other names go through the
		/// property map and are skipped when not found.
		/// </summary>
		private void UpdateInspectorModifiedState(string _paramName, bool modified)
		{
			if(_paramName.StartsWith("audioEffect_"))
			{
				InspectorManager.SetModifiedCategoryState(InspectableObject, _paramName, modified);
				return;
			}

			if(ms_tracknamePropertyMap.TryGetValue(_paramName, out string propertyName))
			{
				InspectorManager.SetModifiedPropertyState(InspectableObject, propertyName, modified);
			}
		}

		/// <summary>
		/// Adds the stored delta for this parameter and channel, only when it is a float.
		/// </summary>
		protected void ApplyParameterDeltaChangeF(string _parameter, int _channel, ref float _value)
		{
			if(m_deltaChanges != null)
			{
				string key = _parameter + _channel.ToString();
				if(m_deltaChanges.TryGetValue(key, out object delta) && delta is float)
				{
					_value += (float)delta;
				}
			}
		}

		/// <summary>
		/// Adds the stored colour delta on the packed value, only when it is a uint.
		/// </summary>
		protected void ApplyParameterDeltaChangeC(string _parameter, int _channel, ref Colour _value)
		{
			if(m_deltaChanges != null)
			{
				string key = _parameter + _channel.ToString();
				if(m_deltaChanges.TryGetValue(key, out object delta) && delta is uint)
				{
					_value.Value += (uint)delta;
				}
			}
		}

		/// <summary>
		/// Scans the calling assembly's classes that implement ICanvasItemInspectable for public
		/// instance properties they declare with InspectorModifiesTrack.
		/// </summary>
		private void BuildTrackPropertyLookup()
		{
			ms_tracknamePropertyMap = new Dictionary<string, string>();

			List<TypeInfo> inspectableTypes = Assembly.GetCallingAssembly().DefinedTypes
				.Where(t => t != null && t.IsClass && typeof(ICanvasItemInspectable).IsAssignableFrom(t))
				.Select(t => t.GetTypeInfo())
				.ToList();

			foreach(TypeInfo type in inspectableTypes)
			{
				foreach(PropertyInfo property in type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public))
				{
					InspectorModifiesTrackAttribute attribute = property.GetCustomAttribute<InspectorModifiesTrackAttribute>();
					if(attribute != null)
					{
						// TryAdd keeps the first property met for a track name, so "position",
						// used on both PositionX and PositionY, maps to a single property.
						ms_tracknamePropertyMap.TryAdd(attribute.TrackName, property.Name);
					}
				}
			}
		}
		#endregion

		#region Undo Methods

		/// <summary>
		/// Sets m_ignoreUpdate for the duration of a record pass.
		/// </summary>
		private void PreRecord()
		{
			m_ignoreUpdate = true;
		}

		/// <summary>
		/// Called for every item on each record; clean items are skipped so only dirty ones
		/// snapshot state.
		/// </summary>
		private void RecordWrapper(bool _autoCreateKeyframe)
		{
			// If we're not dirty, no need to snapshot the sequence
			if(!Dirty)
			{
				return;
			}

			// The derived item writes its own state before the dirty flags are cleared.
			RecordSequenceState(_autoCreateKeyframe);

			// Reset our deltas as they get saved
			if(_autoCreateKeyframe) 
			{
				// With auto keyframing the deltas became keyframes, so nothing is left dirty;
				// otherwise the flags stay set.
				DirtyPosition = false;
				DirtyScale = false;
				DirtyRotation = false;
				DirtyOrigin = false;
			}
		}
		
		protected abstract void RecordSequenceState(bool _autoCreateKeyframe);

		/// <summary>
		/// Ends the record pass started by PreRecord.
		/// </summary>
		private void PostRecord()
		{
			m_ignoreUpdate = false;
		}
		#endregion

		#region Delta-to-keyframe routines
		// Commits the deltas to the keyframes and zeroes
		public void ApplyDeltasToPath()
		{
			// Deltas are captured before ResetDeltas clears them, so the captured values are what
			// gets applied.
			float x = Deltas.GetXOffset();
			float y = Deltas.GetYOffset();
			float sx = Deltas.ScaleX;
			float sy = Deltas.ScaleY;
			float rot = Deltas.Rotation;
			float ox = Deltas.OriginX;
			float oy = Deltas.OriginY;

			// All seven deltas zero means nothing to commit.
			if(x == 0 && y == 0 && sx == 0 && sy == 0 && rot == 0 && ox == 0 && oy == 0)
			{
				return;
			}

			// Listeners are told the deltas are gone before the keyframes change.
			ResetDeltas();

			ResourceList<GMBaseTrack> childTracks = Track?.tracks;
			GMTrackAdapter trackAdapter = Track?.adapter<GMTrackAdapter>();

			if(childTracks != null)
			{
				// Each delta is applied to that parameter's keyframes across the sequence length;
				// without child tracks the deltas are still cleared but nothing is written.
				trackAdapter?.applyDeltaToKeyframes("scale", 0, sx, false, m_sequence.length, false);
				trackAdapter?.applyDeltaToKeyframes("scale", 1, sy, false, m_sequence.length, false);
				trackAdapter?.applyDeltaToKeyframes("position", 0, x, false, m_sequence.length, false);
				trackAdapter?.applyDeltaToKeyframes("position", 1, y, false, m_sequence.length, false);
				trackAdapter?.applyDeltaToKeyframes("rotation", 0, rot, false, m_sequence.length, false);
				trackAdapter?.applyDeltaToKeyframes("origin", 0, ox, false, m_sequence.length, false);
				trackAdapter?.applyDeltaToKeyframes("origin", 1, oy, false, m_sequence.length, false);
			}

			DirtyPosition = false;
			DirtyScale = false;
			DirtyRotation = false;
			DirtyOrigin = false;
		}

		/// <summary>
		/// Adds a move to the position deltas and saves them at once, keyframing only when auto
		/// recording is on; a zero move does nothing.
		/// </summary>
		public void MoveItem(float _xDelta, float _yDelta)
		{
			if(_xDelta == 0 && _yDelta == 0)
				return;

			Deltas.X += _xDelta;
			Deltas.Y += _yDelta;
			ApplyDeltaPosition(Deltas.GetXOffset(), Deltas.GetYOffset(), Canvas.AutoRecord);
		}

		#endregion

		#region Helper Methods

        /// <summary>
        /// Derived items give the resource they stand for.
        /// </summary>
        public abstract ResourceBase GetResourceId();

		/// <summary>
		/// Hook for derived items to walk their own structure; returning true ends TraverseItems
		/// before the children are visited.
		/// </summary>
		protected virtual bool TraverseItem(Func<CanvasItem, bool> _preitem, Func<CanvasItem, bool> _postitem)
		{
			return false;
		}

		/// <summary>
		/// Depth-first walk over child elements calling _preitem before and _postitem after each
		/// CanvasItem's subtree. Any callback returning true stops the whole walk and returns true;
		/// this item itself is not passed to the callbacks.
		/// </summary>
		public bool TraverseItems(Func<CanvasItem, bool> _preitem, Func<CanvasItem, bool> _postitem, bool _allowNesting = true)
		{
			if(_allowNesting && TraverseItem(_preitem, _postitem))
			{
				return true;
			}

			// Declared first so the lambda can call itself.
			Func<ICanvasElement, bool> traverse = null;
			traverse = (_p) =>
			{
				if(_p.ChildElements == null)
				{
					return false;
				}

				// The list is copied so callbacks may change ChildElements while it is walked.
				foreach(ICanvasElement _c in _p.ChildElements.ToList())
				{
					// Only items whose exact type is CanvasSequence are not descended into; types
					// derived from it still are.
					CanvasItem item = _c as CanvasItem;
					if(item != null)
					{
						if(_preitem != null && _preitem(item))
						{
							return true;
						}

						//Skip traversal of nested sequences always
						if(item.GetType() != typeof(CanvasSequence) && item.TraverseItems(_preitem, _postitem))
						{
							return true;
						}

						if(_postitem != null && _postitem(item))
						{
							return true;
						}
					}
					else
					{
						//Skip traversal of nested sequences always
						if(_c.GetType() != typeof(CanvasSequence))
						{
							// Non-item elements are descended into without callbacks of their own.
							traverse(_c);
						}
					} 
				}

				return false;
			};

			return traverse(this);
		}

		/// <summary>
		/// Lazy: yields only direct CanvasItem children, and nothing when the child list is null.
		/// </summary>
		public static IEnumerable<CanvasItem> FindImmediateChildren(ICanvasElement _parent)
		{
			if(_parent.ChildElements == null)
				yield break;

			foreach(ICanvasElement _child in _parent.ChildElements)
			{
				CanvasItem c = _child as CanvasItem;
				if(c != null)
				{
					yield return c;
				}
			}
		}
		#endregion
		
		#region Rendering
		/// <summary>
		/// Only bounding-box items draw a thumbnail. An item larger than the area is scaled to fit
		/// and centred; example: 200 by 100 into 50 by 50 gives scale min(0.25, 0.5) = 0.25, size
		/// 50 by 25 and a y offset of 12.5. A smaller item is drawn at full size at the area's
		/// corner.
		/// </summary>
		public virtual void RenderThumbnail(TimeSpan _deltatime, rect _contentarea, float dpiPixelToScreenConversion)
		{
			if(this is STraitBoundingBox b)
			{
				float x = _contentarea.x, y = _contentarea.y;
				float x2 = b.BoundingBoxWidth, y2 = b.BoundingBoxHeight;

				if(x2 > _contentarea.w || y2 > _contentarea.h)
				{
					float w2 = _contentarea.w / x2, h2 = _contentarea.h / y2;
					float s = Math.Min(w2, h2);
					x2 *= s;
					y2 *= s;

					x += (_contentarea.w - x2) * 0.5f;
					y += (_contentarea.h - y2) * 0.5f;
				}

				RenderItem(_deltatime, m_layout, new rect(x, y, x2, y2, true));
			}
		}
		
		/// <summary>
		/// Ghost first, then the local matrix is pushed so the item and its children draw in this
		/// item's space, then popped.
		/// </summary>
		public virtual void RenderElement(TimeSpan _deltatime, GUILayout _canvasLayout)
		{ 
			if (ShouldRenderGhosted())
			{
				RenderGhostedElement(_deltatime, _canvasLayout);
			}
			
			Scene.PushMatrix(LocalMatrix);
			
			if (!this.Deactivated)
			{
				// The cached view result is reused only when the canvas does not require items to
				// re-render.
				this.m_hasCheckedInView = !Canvas.RequireRenderItems;
				if (IsInViewExact(_canvasLayout))
				{
					STraitBoundingBox b = this as STraitBoundingBox;

					// Non-bounding-box items get a zero-size content area.
					rect contentarea = new rect(0, 0, b?.BoundingBoxWidth ?? 0, b?.BoundingBoxHeight ?? 0, false);
					RenderItem(_deltatime, _canvasLayout, contentarea);
				}
			}

			// Children render even when this item is deactivated or out of view.
			ICanvasElementHelper.RenderChildElements(this, _deltatime, _canvasLayout);
			Scene.PopMatrix();
		}

		/// <summary>
		/// Draws children and item under the ghost matrix with the tint shader as the global
		/// texture shader, restoring the previous shader afterwards; clone translation picks the
		/// clone tint.
		/// </summary>
		public void RenderGhostedElement(TimeSpan _deltatime, GUILayout _canvasLayout)
		{
			if (GhostedMatrix != null)
			{
				if(TintShader == null)
				{
					TintShader = ShaderManager.Get("tint");
				}

				TintShader.SetColour("Tint", Canvas.IsCloneTranslation ? Canvas.DeltaGhostTintClone : Canvas.DeltaGhostTint);

				Shader prevShader = ShaderManager.SetGlobalTextureShader(TintShader);
				Scene.PushMatrix(GhostedMatrix.Value);

				ICanvasElementHelper.RenderGhostedChildElements(this, _deltatime, _canvasLayout);

				if (!Deactivated)
				{
					STraitBoundingBox b = this as STraitBoundingBox;

					rect contentarea = new rect(0, 0, b?.BoundingBoxWidth ?? 0, b?.BoundingBoxHeight ?? 0, false);
					RenderGhostedItem(_deltatime, _canvasLayout, contentarea);
				}

				Scene.PopMatrix();
				ShaderManager.SetGlobalTextureShader(prevShader);
			}
			else
			{
				YYDebug.Assert(false, "CanvasItem has no GhostedMatrix but is in RenderGhostedElement");
			}
		}

		/// <summary>
		/// Locked or hidden items draw no gizmos, not even for their children. Children come first;
		/// local gizmos need EnableGizmoRendering and being in view, while global gizmos draw
		/// whenever the item is active.
		/// </summary>
		public void RenderGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, float dpiPixelToScreenConversion)
		{
			if (Locked || !Visible)
			{
				return;
			}

			ICanvasElementHelper.RenderGizmosChildElements(this, _deltatime, _canvasLayout, dpiPixelToScreenConversion);

			if(!Deactivated)
			{
				// A copy of the bounds is passed so gizmo code cannot alter GlobalBounds.
				rect trueBBox = new rect(GlobalBounds);

				if (EnableGizmoRendering && IsInViewExact(_canvasLayout))
				{
					RenderLocalGizmos(_deltatime, _canvasLayout, trueBBox, dpiPixelToScreenConversion);
				}

				RenderGlobalGizmos(_deltatime, _canvasLayout, trueBBox, dpiPixelToScreenConversion);
			}
		}
		
		/// <summary>
		/// Children's overlays come first, so this item's outline draws above them.
		/// </summary>
		public void RenderOverlays(TimeSpan _deltatime, GUILayout _canvasLayout)
		{			
			ICanvasElementHelper.RenderOverlaysChildElements(this, _deltatime, _canvasLayout);
			
			if (!Deactivated)
			{
				RenderItemOverlays(_deltatime, _canvasLayout);
			}
		}
		
		/// <summary>
		/// Ghosting needs a selected item with a ghost matrix while the line gizmo is enabled or a
		/// clone translation is in progress.
		/// </summary>
		protected virtual bool ShouldRenderGhosted()
		{
			return IsSelected && GhostedMatrix != null && (Canvas.IsGizmoEnabled(eBuiltinCanvasGizmo.kBuiltinCanvasGizmoLine) || Canvas.IsCloneTranslation);
		}

		/// <summary>
		/// Tests the item's area against the canvas screen rect. The area is cached per ClipScale,
		/// and the result is reused when the canvas allows caching and a check has run. A null
		/// screen rect counts as in view.
		/// </summary>
		private bool IsInViewExact(GUILayout _canvasLayout)
		{
			if (Canvas.CacheInView && m_hasCheckedInView)
			{
				return m_isInView;
			}

			// This doesnt exactly line up with IsInView as it doesn't use a floating point margin nor
			// take into account rotation of the bbox. That said should be good enough for just 
			// perf purposes lessening the amount of items to render
			if ((m_itemScreenRect == null || m_itemScreenRectScale != _canvasLayout.ClipScale))
			{
				m_itemScreenRectScale = _canvasLayout.ClipScale;
				
				// The pixel margin is divided by ClipScale to get canvas units; example: 8 pixels
				// at ClipScale 2 gives 4. No margin setting gives 0.
				float margin = (Canvas.ItemConvexHullMargin?.ToPixels(Canvas) / _canvasLayout.ClipScale) ?? 0f;
				
				if(this is STraitBoundingBox b)
				{
					// Bounding-box items use the oriented box area, grown by the margin through
					// the screen matrix when non-zero; others use the global bounds extruded.
					m_itemScreenRect = margin == 0 
						? b.OrientedBoundingBox.Area()
						: STraitBoundingBoxMethods.GetPolygon(b, ScreenToChildMatrix, margin, null, false).Area();
				}
				else
				{
					m_itemScreenRect = GlobalBounds.Extrude(margin);
				}
			}

			rect screenrect = Canvas.GetScreenRect();
			m_isInView = (screenrect == null || screenrect.Overlaps(m_itemScreenRect));

			m_hasCheckedInView = true;

			return m_isInView;
		}

		/// <summary>
		/// Like IsInViewExact but always uses the global bounds, which include children, and keeps
		/// no view-result cache.
		/// </summary>
		protected bool IsInViewWithChildren(GUILayout _canvasLayout)
		{
			if (m_itemScreenRectChildren == null || m_itemScreenRectChildScale != _canvasLayout.ClipScale )
			{
				// This doesn't exactly line up with IsInView() as it doesn't use a floating point margin nor
				// take into account rotation of the bbox. That said should be good enough for just perf purposes.
				float margin = (Canvas.ItemConvexHullMargin?.ToPixels(Canvas) / _canvasLayout.ClipScale) ?? 0f;
				m_itemScreenRectChildren = GlobalBounds.Extrude(margin);
				m_itemScreenRectChildScale = _canvasLayout.ClipScale;
			}

			rect screenrect = Canvas.GetScreenRect();
			return (screenrect == null || screenrect.Overlaps(m_itemScreenRectChildren));
		}

		/// <summary>
		/// Derived items draw here in local space; the base draws nothing.
		/// </summary>
		protected virtual void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
		{
		}

		/// <summary>
		/// By default the ghost is the normal drawing under the tint shader.
		/// </summary>
		protected virtual void RenderGhostedItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
		{
			RenderItem(_deltatime, _canvasLayout, _contentarea);
		}

		/// <summary>
		/// Outlines are drawn only for selected, highlighted or inspector-highlighted items that
		/// are in view with their children.
		/// </summary>
		protected virtual void RenderItemOverlays(TimeSpan _deltatime, GUILayout _canvasLayout)
		{
			// Render bounding box overlay (can be overridden)
			if (IsSelected || DrawHighlighted || IsInspectorHighlighted)
			{
				if (IsInViewWithChildren(_canvasLayout))
					RenderBoundingBoxIndicator(_canvasLayout);
			}
		}

		protected virtual void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea,
			float dpiPixelToScreenConversion)
		{
		}

		protected virtual void RenderGlobalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea, 
			float dpiPixelToScreenConversion)
		{
		}

		/// <summary>
		/// Single selection: the oriented outline for bounding-box items without a fixed screen
		/// size, plus the axis-aligned box when there is no outline, the item has children, or it
		/// forces one. Multi-selection: only the box with the highlight margin. Hover: same rules
		/// with hover styles, skipped while playing. Inspector highlight adds one more box.
		/// </summary>
		private void RenderBoundingBoxIndicator(GUILayout _canvasLayout)
		{
			rect bbox;
			float margin;
			float dpiPixelToScreenConversion = Canvas.DPIPixelToScreenConversion;
			STraitBoundingBox b;

			if (IsSelected)
			{
				if (Canvas.SelectionCount == 1)
				{
					margin = (Canvas.ItemConvexHullMargin?.ToPixels(Canvas) / _canvasLayout.ClipScale) ?? 0f;
					bbox = margin != 0 ? GlobalBounds.Extrude(margin) : GlobalBounds;

					b = this as STraitBoundingBox;
					
					// Fixed-size items show no resize outline, only the box drawn at the fixed
					// pixel size.
					bool showresize = b != null && !HasFixedScreenSize;
					if (showresize)
					{
						polygon selectedpoly = margin != 0 ? STraitBoundingBoxMethods.GetPolygon(b, ClientToChildMatrix, margin) : b.OrientedBoundingBox;
						RenderPolygon(selectedpoly, SelectedStyle, _canvasLayout, dpiPixelToScreenConversion);
					}
					
					// The box also shows for parents, since the union with children differs from
					// the item's own outline.
					if (!showresize || ((ChildElements?.Count > 0) || (this is STraitForceDisplayAABB)))
					{
						RenderBoundingBox(bbox, AABBSelectedStyle.Frame, _canvasLayout);
					}
				}
				else
				{
					// Multi-selection uses the highlight margin and the multi-select style.
					margin = (Canvas.ItemConvexHullHighlightMargin?.ToPixels(Canvas) / _canvasLayout.ClipScale) ?? 0f;
					bbox = margin != 0f ? GlobalBounds.Extrude(margin) : GlobalBounds;
					RenderBoundingBox(bbox, AABBMultiSelectedStyle.Frame, _canvasLayout);
				}
			}
			else if (DrawHighlighted)
			{
				// Ignore Hover tinting while playback, this will happen when scrubbing 
				// looking at SHS and the selection of the sequence head can impediment it
				if(!Canvas.IsSequencePlaying)
				{
					// Hover outlines are not drawn during playback.
					margin = (Canvas.ItemConvexHullHighlightMargin?.ToPixels(Canvas) / _canvasLayout.ClipScale) ?? 0f;
					bbox = margin != 0 ? GlobalBounds.Extrude(margin) : GlobalBounds;

					b = this as STraitBoundingBox;
					
					bool showresize = b != null && !HasFixedScreenSize;
					if (showresize)
					{
						polygon hoverpoly = margin != 0 ? STraitBoundingBoxMethods.GetPolygon(b, ClientToChildMatrix, margin) : b.OrientedBoundingBox;
						PolygonStyle style = ForceHighlighted ? BoldHighlightedStyle : HighlightedStyle;
						RenderPolygon(hoverpoly, style, _canvasLayout, dpiPixelToScreenConversion);
					}

					if (!showresize || (ChildElements?.Count > 0 || (this is STraitForceDisplayAABB)))
					{
						RenderBoundingBox(bbox, AABBHighlightStyle.Frame, _canvasLayout);
					}
				}
			}

			// Drawn in addition to any selection or hover outline, in the canvas inspector colour.
			if(IsInspectorHighlighted && !Canvas.IsSequencePlaying)
			{
				// Render bounding box overlay (can be overridden)
				Colour col = SequenceCanvas.InspectorSelectColour;
				RenderBoundingBox(GlobalBounds, AABBHighlightStyle.Frame, _canvasLayout, col);
			}
		}

		/// <summary>
		/// Draws an oriented outline either as a stretched frame image or as corner images joined
		/// by edge lines. Corner indices are reordered so flips and right-angle turns still give a
		/// consistent corner order.
		/// </summary>
		protected void RenderPolygon(polygon _polygon, PolygonStyle _style, GUILayout _canvasLayout, float dpiPixelToScreenConversion)
		{
			// Index order examples: ScaleX negative gives 1,0,3,2; ScaleY negative swaps 0 with 3
			// and 1 with 2, giving 3,2,1,0; both negative give 2,3,0,1.
			polygon poly = _polygon;

			// Convex idx order
			int[] ind = FinalScaleX >= 0 ? new[] { 0, 1, 2, 3 } : new[] { 1, 0, 3, 2 };
			if (FinalScaleY < 0)
			{
				int temp = ind[0];
				ind[0] = ind[3];
				ind[3] = temp;
				temp = ind[1];
				ind[1] = ind[2];
				ind[2] = temp;
			}

			// This element's perceived rotation in the editor
			// this isn't sufficient alone... something like 91 (or 89) flips to closest unketed face, then has keystoning
			int perceivedRot = (int)Math.Round((FinalRotation + 360) % 360);

			// The right-angle reorder and frame path apply only without skew and when neither
			// parent scale is negative.
			if(!ClientToChildMatrix.Skewed() && ParentVars.ScaleX >= 0 && ParentVars.ScaleY >= 0)
			{
				if(FinalRotation != 0.0)
				{
					switch(perceivedRot)
					{
						case 90:
						{ 
							int temp = ind[0];
							ind[0] = ind[1];
							ind[1] = temp;
							temp = ind[2];
							ind[2] = ind[3];
							ind[3] = temp;
							break;
						}
						case 180:
						{ 
							int temp = ind[0];
							ind[0] = ind[2];
							ind[2] = temp;
							temp = ind[1];
							ind[1] = ind[3];
							ind[3] = temp;
							break;
						}
						case 270:
						{       
							int temp = ind[0];
							ind[0] = ind[3];
							ind[3] = temp;
							temp = ind[1];
							ind[1] = ind[2];
							ind[2] = temp;
							break;
						}
					}
					
					// Example: rotation -90 gives (270) % 360 = 270, which reorders indices and
					// leaves 0 here, so the frame draws unrotated; 45 stays 45 and the frame is
					// drawn rotated.
					perceivedRot %= 90;
				}

				// Asset starts counter clockwise, if unrotating will show us counter clockwise, otherwise if rotating it'll match too
				if(_style.Frame?.Frame.Valid ?? false)
				{
					// For other angles the polygon is rotated back to axis-aligned and the frame
					// is rotated around its centre afterwards.
					if(perceivedRot != 0)
					{
						polygon unrot = new polygon(poly);
						unrot.Rotate(-(FinalRotation));
						poly = unrot;
					}

					// Draws anyway and asks for a redraw on the next process tick, once the
					// texture has loaded.
					if(!_style.Frame.Frame.FrameTexture.IsLoaded)
					{
						// Re-render once texture is loaded.
						WindowManager.OnProcess.DoOnce(
							(td) =>
							{
								Canvas.RequireRenderEditor = true;
							}
						);
					}

					// Half the frame border in canvas units, so the frame is centred on the
					// outline. Example: frame 16 at ClipScale 2 gives 4; corner x 10 gives (10 -
					// 4) * 2 = 12 pixels, end x 60 gives 112, width 112 - 12 + 16 = 116.
					float halghostw = (_style.Frame.Frame.Sizes[0].w / _canvasLayout.ClipScale) * .5f;
					float halghostH = (_style.Frame.Frame.Sizes[0].h / _canvasLayout.ClipScale) * .5f;
					point converted = new point(poly.vertices[ind[0]].x - halghostw, poly.vertices[ind[0]].y - halghostH) * _canvasLayout.ClipScale;
					point convertedEnd = new point(poly.vertices[ind[2]].x - halghostw, poly.vertices[ind[2]].y - halghostH) * _canvasLayout.ClipScale;

					float areaw = convertedEnd.x - converted.x + _style.Frame.Frame.Sizes[0].w;
					float areah = convertedEnd.y - converted.y + _style.Frame.Frame.Sizes[0].h;

					// Draws an edge icon at the middle of each side, inset by half the frame
					// border; nothing when neither scale axis is allowed.
					Action perpRender = () =>
					{
						if (!(AllowScaleX || AllowScaleY))
						{
							return;
						}

						float frameoffw = (converted.x + areaw * 0.5f) - (_style.EdgeIcon.width * 0.5f);
						float frameoffh = (converted.y + areah * 0.5f) - (_style.EdgeIcon.height * 0.5f);
						float frameborderw = _style.Frame.Frame.Sizes[0].w * 0.5f; // actual frame items, not the clipped set
						float frameborderh = _style.Frame.Frame.Sizes[0].h * 0.5f;

						// if we're rendering, we're scalable
						Scene.DrawTexturedQuad(_style.EdgeIcon, new point((frameborderw + converted.x) - (_style.EdgeIcon.width * 0.5f), frameoffh), _style.Line.ContentColour);
						Scene.DrawTexturedQuad(_style.EdgeIcon, new point(frameoffw, (frameborderh + converted.y) - (_style.EdgeIcon.height * 0.5f)), _style.Line.ContentColour);
						Scene.DrawTexturedQuad(_style.EdgeIcon, new point((converted.x + areaw - (_style.EdgeIcon.width * 0.5f)) - frameborderw, frameoffh), _style.Line.ContentColour);
						Scene.DrawTexturedQuad(_style.EdgeIcon, new point(frameoffw, (converted.y + areah - (_style.EdgeIcon.height * 0.5f)) - frameborderh), _style.Line.ContentColour);
					};

					// Rotation is applied around the frame centre in screen pixels, with the
					// rotation negated.
					if(perceivedRot != 0)
					{
						point center = new point(converted.x + areaw * 0.5f, converted.y + areah * 0.5f);
						Scene.PushMatrix(Matrix4.CreateTranslation(-center.x, -center.y, 0) * Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-(FinalRotation))) * Matrix4.CreateTranslation(center.x, center.y, 0));

						_style.Frame.Frame.RenderFrame(converted.x, converted.y, areaw, areah, _style.Frame.ContentColour, dpiPixelToScreenConversion);
						// requirement for hilighted items with cross directions
						if (_style.EdgeIcon != null)
						{
							perpRender();
						}

						Scene.PopMatrix();
					}
					else
					{
						_style.Frame.Frame.RenderFrame(converted.x, converted.y, areaw, areah, _style.Frame.ContentColour, dpiPixelToScreenConversion);
						// requirement for hilighted items with cross directions
						if (_style.EdgeIcon != null)
						{
							perpRender();
						}
					}

					return;
				}
			}

			// Fallback for skewed, parent-flipped or frame-less styles: needs both corner and line
			// images.
			if((_style.Corner?.Frame.Valid ?? false) && (_style.Line?.Frame.Valid ?? false))
			{
				// Render bounding box
				float halfghostw = (_style.Corner.FrameTexture.width / _canvasLayout.ClipScale) * 0.5f;
				float halfghosth = (_style.Corner.FrameTexture.height / _canvasLayout.ClipScale) * 0.5f;
				// Corners are placed centred on each vertex, so positions subtract half the corner
				// size in canvas units before scaling to pixels.
				float tw = _style.Corner.FrameTexture.width, th = _style.Corner.FrameTexture.height;
				point tl = new point(poly.vertices[ind[0]].x - halfghostw, poly.vertices[ind[0]].y - halfghosth) * _canvasLayout.ClipScale;
				point tr = new point(poly.vertices[ind[1]].x - halfghostw, poly.vertices[ind[1]].y - halfghosth) * _canvasLayout.ClipScale;
				point br = new point(poly.vertices[ind[2]].x - halfghostw, poly.vertices[ind[2]].y - halfghosth) * _canvasLayout.ClipScale;
				point bl = new point(poly.vertices[ind[3]].x - halfghostw, poly.vertices[ind[3]].y - halfghosth) * _canvasLayout.ClipScale;
				point ptl = poly.vertices[ind[0]] * _canvasLayout.ClipScale;
				point ptr = poly.vertices[ind[1]] * _canvasLayout.ClipScale;
				point pbr = poly.vertices[ind[2]] * _canvasLayout.ClipScale;
				point pbl = poly.vertices[ind[3]] * _canvasLayout.ClipScale;

				if (!_style.Line.Frame.FrameTexture.IsLoaded || !_style.Corner.Frame.FrameTexture.IsLoaded)
				{
					// Re-render once texture is loaded.
					WindowManager.OnProcess.DoOnce(
						(td) =>
						{
							Canvas.RequireRenderEditor = true;
						}
					);
				}

				// Corner images are drawn only when scaling is allowed, rotated with the item when
				// the angle is not a multiple of 90, with the sign corrected for a flipped parent.
				Action<point> renderAndTransformCorner = (_p) => 
				{
					if (!AllowScale)
						return;

					if(perceivedRot != 0)
					{
						Scene.PushMatrix(Matrix4.CreateTranslation(-_p.x - tw * 0.5f, -_p.y - th * 0.5f, 0) *
						Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-(FinalRotation * RotationDirectionFix)))
						* Matrix4.CreateTranslation(_p.x + tw * 0.5f, _p.y + th * 0.5f, 0));
					}

					_style.Corner.Frame.RenderFrame(_p.x, _p.y, tw, th, _style.Corner.ContentColour, dpiPixelToScreenConversion);
						
					if (perceivedRot != 0f)
					{
						Scene.PopMatrix(); 
					}
				};

				renderAndTransformCorner(tl);
				renderAndTransformCorner(tr);
				renderAndTransformCorner(br);
				renderAndTransformCorner(bl);
				float lineh = _style.Line.FrameTexture.height;

				// Each edge is drawn as a horizontal line rotated to the edge's direction around
				// its start point, trimmed by half a corner at each end.
				Action<point, point> renderAndTransformEdge = (_p, _p2) =>
				{
					float dir = (float) _p.Direction(_p2);
					float length = (float)_p.Distance(_p2);
					// Directions that round to 0 are drawn without a rotation matrix.
					if (((int)(dir + 0.5f)) != 0)
					{
						Scene.PushMatrix(Matrix4.CreateTranslation(-_p.x, -_p.y, 0) * Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-dir)) * Matrix4.CreateTranslation(_p.x, _p.y, 0));
					}

					// Centres the line's thickness on the edge.
					float yoff = (_p.y + (lineh * -0.5f));
					_style.Line.Frame.RenderFrame(_p.x + tw * 0.5f, yoff, length - tw, lineh, _style.Line.ContentColour, dpiPixelToScreenConversion);

					if(AllowScaleX || AllowScaleY)
					{
						if(_style.EdgeIcon != null)
						{
							Scene.DrawTexturedQuad(_style.EdgeIcon, new point(_p.x + (length * 0.5f) - (_style.EdgeIcon.width * 0.5f), yoff + (_style.EdgeIconMargin?.ToPixels(Canvas) ?? 0) - (_style.EdgeIcon.height * 0.5f)), _style.Line.ContentColour);
						}
					}

					if(((int)(dir + 0.5f)) != 0)
					{
						Scene.PopMatrix();
					}    
				};

				renderAndTransformEdge(ptl, ptr);
				renderAndTransformEdge(ptr, pbr);
				renderAndTransformEdge(pbr, pbl);
				renderAndTransformEdge(pbl, ptl);
			}
		}

		/// <summary>
		/// Draws a frame around an axis-aligned box, in the frame's colour unless a colour is
		/// given; a fixed-size item gets a fixed pixel frame centred on the box.
		/// </summary>
		protected virtual void RenderBoundingBox(rect _bbox, GUIStyle _frame, GUILayout _canvasLayout, Colour _col = null)
		{
			if(!_frame.Frame.FrameTexture.IsLoaded)
			{
				// Re-render once texture is loaded.
				WindowManager.OnProcess.DoOnce(
					(td) =>
					{
						Canvas.RequireRenderEditor = true;
					}
				);
			}

			Colour col = _col ?? _frame.ContentColour;

			// Same half-border centring as the frame outline, so the box edges fall in the middle
			// of the frame lines.
			if(!HasFixedScreenSize)
			{
				float halghostw = (_frame.Frame.Sizes[0].w / _canvasLayout.ClipScale) * 0.5f;
				float halghostH = (_frame.Frame.Sizes[0].h / _canvasLayout.ClipScale) * 0.5f;

				point converted = new point(_bbox.x - halghostw, _bbox.y - halghostH) * _canvasLayout.ClipScale;
				point areaconverted = new point(_bbox.right - halghostw, _bbox.bottom - halghostH) * _canvasLayout.ClipScale;

				float areaw = (areaconverted.x - converted.x) + _frame.Frame.Sizes[0].w;
				float areah = (areaconverted.y - converted.y) + _frame.Frame.Sizes[0].h;

				_frame.Frame.RenderFrame(converted.x, converted.y, areaw, areah, col, Canvas.DPIPixelToScreenConversion);
			}
			else
			{

				// Example: centre (10, 20) at ClipScale 2 with size 32 by 16 gives a frame from
				// (4, 32), 32 by 16 pixels.
				point center = _bbox.Centre();
				float fw = FixedScreenSize.x;
				float fh = FixedScreenSize.y;
				rect bbox = new rect(center.x * _canvasLayout.ClipScale, center.y * _canvasLayout.ClipScale, fw, fh, true);
				bbox.x -= bbox.w * 0.5f;
				bbox.y -= bbox.h * 0.5f;
				_frame.Frame.RenderFrame(bbox.x, bbox.y, bbox.w, bbox.h, col, Canvas.DPIPixelToScreenConversion);
			}
		}

		/// <summary>
		/// Draws the texture over the content area as two triangles with UVs from 0 to 1, tinted by
		/// the final blend colour; skipped for a null texture or zero alpha.
		/// </summary>
		protected void RenderTexture(rect _contentarea, TextureRef _texture)
		{
			float xloc = _contentarea.x;
			float yloc = _contentarea.y;

			if(_texture != null && FinalBlendColor.alphaf > 0)
			{
				float xloc2 = xloc + _contentarea.w;
				float yloc2 = yloc + _contentarea.h;
				PrimitiveBuilder<VertexFormatXYCUV> prim = Canvas.GetBuilder(_texture);

				prim.AddXYCUV(xloc, yloc, FinalBlendColor, 0, 0);
				prim.AddXYCUV(xloc2, yloc, FinalBlendColor, 1, 0);
				prim.AddXYCUV(xloc2, yloc2, FinalBlendColor, 1, 1);
				prim.AddXYCUV(xloc2, yloc2, FinalBlendColor, 1, 1);
				prim.AddXYCUV(xloc, yloc2, FinalBlendColor, 0, 1);
				prim.AddXYCUV(xloc, yloc, FinalBlendColor, 0, 0);
				prim.End(false);
			}
		}

		/// <summary>
		/// Draws a shape translated to the content area corner with the final blend transform; the
		/// canvas vector mode chooses solid, wireframe or both, solid by default.
		/// </summary>
		protected void RenderVectorShape(rect _contentarea, GMShape _shape)
		{
			float xloc = _contentarea.x;
			float yloc = _contentarea.y;

			// The translation sits in the fourth row, matching the row-vector order used by
			// Transform.
			Matrix4 vectorMatrix = new Matrix4(1, 0, 0, 0,
				0, 1, 0, 0,
				0, 0, 1, 0,
				xloc, yloc, 0, 1);
			
			bool   solid 		= true;
			bool   wireframe 	= false;

			if (Canvas != null)
			{
				switch(Canvas.VectorSpriteRenderMode)
				{
					case SequenceCanvas.eVectorSpriteRenderMode.Solid:
						solid = true;
						wireframe = false;
						break;
					case SequenceCanvas.eVectorSpriteRenderMode.Wireframe:
						solid = false;
						wireframe = true;
						break;
					case SequenceCanvas.eVectorSpriteRenderMode.SolidAndWireframe:
						solid = true;
						wireframe = true;
						break;
					default:
						solid = true;
						wireframe = false;
						break;
				}
			}
			
			ShapeRenderer.DrawShape(_shape, vectorMatrix, FinalBlendTransform, solid, wireframe);
		}
		#endregion
		#region Artifact Chains (Inspectable Controllers)

		/// <summary>
		/// Collects the resources to snapshot for undo: all child tracks, the track and its parent
		/// track, with duplicates removed; empty when there is no track.
		/// </summary>
		public virtual IEnumerable<ResourceBase> GetUndoControllers()
		{
			IList<ResourceBase> outResults = new List<ResourceBase>(8);
			
			if(Track == null)
			{
				return outResults;
			}

			Track.adapter<GMTrackAdapter>();

			SequenceHelper.GetAllChildTracksRecursive(Track, outResults);
			outResults.Add(Track);
			outResults.AddXNull(Track.parent as GMBaseTrack);

			return outResults.Distinct();
		}
		#endregion

		#region Movement
		/// <summary>
		/// Finds the parent item: first the item for the parent track in the same canvas, then, for
		/// a nested canvas, the item for the enclosing item's track in the outer canvas. Null at
		/// the root.
		/// </summary>
		public static CanvasItem GetParentItem(CanvasItem _item)
		{
			GMBaseTrack parenttrack = _item.Track;
			SequenceCanvas parentcanvas = _item.Canvas;

			parenttrack = parenttrack?.parent as GMBaseTrack;
			if(parenttrack != null)
			{
				return parentcanvas.FindCanvasItem(parenttrack);
			}

			// Climbs one level into the enclosing canvas when the track has no parent track.
			if (parentcanvas.ParentItemIfNested != null)
			{
				parenttrack = parentcanvas.ParentItemIfNested.Track;
				if(parenttrack != null)
				{
					parentcanvas = parentcanvas.ParentItemIfNested.Canvas;

					if (parentcanvas == null)
					{
						YYDebug.BreakDebugger("[ Sequences ] Bubble up to parent sequence failed, canvas is null");
						Log.WriteLine(eLog.Developer, "[ Sequences ] Bubble up to parent sequence failed, canvas is null");
						return null;
					}

					return parentcanvas.FindCanvasItem(parenttrack);
				}
			}

			return null;
		}

		/// <summary>
		/// Angles of the item's x and y axes in global space, from mapping the origin and the
		/// points (100, 0) and (0, 100) through the client matrix.
		/// </summary>
		public void GetAxes(out float xdir, out float ydir)
		{
			// Transform local space axes to global space and find the angle.
			float x = 0, y = 0;
			TransformGlobalToChild(ref x, ref y);
			point p = new point(x, y);
			x = 100; y = 0;
			TransformGlobalToChild(ref x, ref y);
			point r = new point(x, y);

			xdir = (float)p.Direction(r);

			x = 0; y = 100;
			TransformGlobalToChild(ref x, ref y);
			r = new point(x, y);

			ydir = (float)p.Direction(r);
		}

		/// <summary>
		/// Translation is zeroed, so this maps directions and sizes rather than positions into
		/// parent space.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void TransformGlobalToLocal(ref float x, ref float y)
		{
			Matrix4 mat = ClientToLocalMatrix;
			mat.M41 = 0;
			mat.M42 = 0;
			Transform(mat, ref x, ref y);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void TransformGlobalToChild(ref float x, ref float y)
		{
			Transform(ClientToChildMatrix, ref x, ref y);
		}

		/// <summary>
		/// Treats the point as a row vector in the fourth row and multiplies it by the matrix, so
		/// the result lands in M41 and M42.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static void Transform(Matrix4 _matrix, ref float x, ref float y)
		{
			Matrix4 point = new Matrix4(
				1, 0, 0, 0,
				0, 1, 0, 0,
				0, 0, 1, 0,
				x, y, 0, 1);

			point *= _matrix;

			x = point.M41;
			y = point.M42;
		}
		#endregion

		#region Hit Testing
		/// <summary>
		/// Fixed-size items hit within half the pixel size converted to canvas units around the
		/// bounds centre; example: 32 pixels at ClipScale 2 gives 8 units each side. Items without
		/// children use the oriented box when present; parents use the global bounds.
		/// </summary>
		public virtual bool PointWithinThis(float _x, float _y)
		{
			if(HasFixedScreenSize)
			{
				point c = GlobalBounds.Centre();
				float proportionToWorld = 0.5f / ((Canvas as GUIStyle).Layout.ClipScale);
				float sx = FixedScreenSize.x * proportionToWorld, sy = FixedScreenSize.y * proportionToWorld;
				float dx = Math.Abs(_x - c.x), dy = Math.Abs(_y - c.y);

				return (dx <= sx) && (dy <= sy);
			}
			if((ChildElements?.Count ?? 0) == 0)
			{
				return this is STraitBoundingBox b ? b.OrientedBoundingBox.Hits(_x, _y) : GlobalBounds.Contains(_x, _y);
			}

			return GlobalBounds.Contains(_x, _y);
		}

		/// <summary>
		/// Same choice as PointWithinThis, without the fixed-size case.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool RectOverlapsThis(rect _r)
		{
			if((ChildElements?.Count ?? 0) == 0)
			{
				return this is STraitBoundingBox b ? b.OrientedBoundingBox.Hits(_r) : GlobalBounds.Overlaps(_r);
			}

			return GlobalBounds.Overlaps(_r);
		}
		#endregion

		#region Destructor
		/// <summary>
		/// Marks the item destroyed, removes the three record handlers added by the constructor and
		/// closes any toolbox attached to it.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();
			Destroyed = true;

			Canvas.OnPreRecordSequenceState.Remove(PreRecord);
			Canvas.OnRecordSequenceState.Remove(RecordWrapper);
			Canvas.OnPostRecordSequenceState.Remove(PostRecord);

			CloseToolboxIfAttached();
		}
		#endregion

		#region Hash/Equals
		/// <summary>
		/// Items on the same canvas, track and sequence give the same hash.
		/// </summary>
		public override int GetHashCode()
		{
			return (Canvas?.GetHashCode() ?? 0) ^ (Track?.GetHashCode() ?? 0) ^ (m_sequence?.GetHashCode() ?? 0);
		}
		#endregion
		
		/// <summary>
		/// Adds both the align and the flip panels to the transform category for full items.
		/// </summary>
		public class CanvasItemInspectorExt : CanvasBaseItemInspectorExt
		{
			public override Type SupportedType => typeof(CItemInspectable);

			public override IEnumerable<InspectableAttribute> ExtraAttributes => new[]
			{
				new InspectableAttribute(nameof(Language.Inspector_AlignIcons), order: 276)
				{
					CustomLayout = nameof(Inspector.Inspector_AlignIconPanel),
					Category      = nameof(Language.Inspector_Category_Transform),
					Order         = 5,
					AutoExpand    = true,
				},
				new InspectableAttribute(nameof(Language.Inspector_FlipIcons), order: 277)
				{
					CustomLayout = nameof(Inspector.Inspector_FlipIconPanel),
					Category      = nameof(Language.Inspector_Category_Transform),
					Separator     = true,
					Order         = 100,
				},
			};
		}

		/// <summary>
		/// Inspector extension for items with rotation: type icon, name, resource and an align
		/// panel, plus the flip and align actions.
		/// </summary>
		public class CanvasBaseItemInspectorExt : BaseInspectorAssetExt
		{
			public override Type SupportedType => typeof(CBaseItemInspectable);

			public override string TypeIcon(object _item) => (_item as CBaseItemInspectable)?.TypeIcon;

			public override string TypeName(object _item) => Language.GetString((_item as CBaseItemInspectable)?.GetTypeName(false));

			public override ResourceBase EditorResource(object _target) => (_target as CBaseItemInspectable)?.TrackResource;

			public override IEnumerable<InspectableAttribute> ExtraAttributes => new[]
			{
				new InspectableAttribute(nameof(Language.Inspector_AlignIcons), order: 319)
				{
					CustomLayout = nameof(Inspector.Inspector_AlignIconPanel),
					Category      = nameof(Language.Inspector_Category_Transform),
					Order         = 5,
					AutoExpand    = true,
				},
			};

			/// <summary>
			/// Negates the X or Y scale of every full item in one undoable action; other targets
			/// are ignored, and nothing happens when none remain.
			/// </summary>
			public override void FlipItems(List<object> _targetItems, eAlignAxis _axis)
			{
				List<CItemInspectable> citems = _targetItems.Select(_item => _item as CItemInspectable).Where(_item => _item != null).ToList();

				if (!citems.Any())
				{
					return;
				}

				List<object> objs = new List<object>();

				foreach(CItemInspectable item in citems)
				{
					objs.AddRange(item.UndoObjects);
				}

				// Snapshots every item's undo objects before the change runs.
				UndoManager.DoUndoableAction($"Flip canvas item(s): {_axis}", objs,
					() =>
					{
						if (_axis == eAlignAxis.kAlignAxisX)
						{
							foreach (CItemInspectable item in citems)
							{
								item.ScaleX = -item.ScaleX;
							}
						}
						else
						{
							foreach (CItemInspectable item in citems)
							{
								item.ScaleY = -item.ScaleY;
							}
						}
					}
					, null);
			}

			/// <summary>
			/// Aligns items to the sequence backdrop, not to the selection: min, middle or max
			/// edge, or spread evenly. Every change happens inside one undoable action.
			/// </summary>
			public override void AlignItems(List<object> _targetItems, eAlignAxis _axis, eAlignOp _alignOp)
			{
				List<CBaseItemInspectable> citems = _targetItems.Select(_item => _item as CBaseItemInspectable).Where(_item => _item != null).ToList();

				if (!citems.Any())
				{
					return;
				}

				List<object> objs = new List<object>();

				foreach(CBaseItemInspectable item in citems)
				{
					objs.AddRange(item.UndoObjects);
				}

				UndoManager.DoUndoableAction($"Align canvas item(s) {_axis}:{_alignOp}", objs,
					() =>
					{
						SequenceCanvas canvas = citems[0].CanvasItem.Canvas;
						float w = canvas.Sequence.backdropWidth;
						float h = canvas.Sequence.backdropHeight;

						// Backdrop rect centred on the canvas origin.
						rect bbox = new rect(-w * 0.5f, -h * 0.5f, w, h, true);

						if(_alignOp == eAlignOp.kAlignOpDistribute)
						{
							if(_axis == eAlignAxis.kAlignAxisX)
							{
								// Example: backdrop width 1000 with 4 items gives slots of 250,
								// centres -375, -125, 125 and 375, given in list order.
								float ww = bbox.w / citems.Count;
								for(int i = 0; i < citems.Count; ++i)
								{
									float ss = bbox.x + ww * 0.5f + i * ww;
									AlignItem(citems[i].CanvasItem, ss, _axis);
								}
							}
							else
							{
								float hh = bbox.h / citems.Count;
								for(int i = 0; i < citems.Count; ++i)
								{
									float ss = bbox.top + hh * 0.5f + i * hh;
									AlignItem(citems[i].CanvasItem, ss, _axis);
								}
							}
						}
						else
						{
							if(_axis == eAlignAxis.kAlignAxisX)
							{
								// An unlisted operation leaves the value 0, the backdrop centre.
								float val = 0;
								switch(_alignOp)
								{
									case eAlignOp.kAlignOpMin:
										val = bbox.left;
										break;

									case eAlignOp.kAlignOpMid:
										val = bbox.Centre().x;
										break;

									case eAlignOp.kAlignOpMax:
										val = bbox.right;
										break;
								}

								foreach(CBaseItemInspectable item in citems)
								{
									AlignItem(item.CanvasItem, val, _axis);
								}
							}
							else
							{
								float val = 0;
								switch(_alignOp)
								{
									case eAlignOp.kAlignOpMin:
										val = bbox.top;
										break;

									case eAlignOp.kAlignOpMid:
										val = bbox.Centre().y;
										break;

									case eAlignOp.kAlignOpMax:
										val = bbox.bottom;
										break;
								}

								foreach(CBaseItemInspectable item in citems)
								{
									AlignItem(item.CanvasItem, val, _axis);
								}
							}
						}
					}
					, null);
			}

			/// <summary>
			/// Moves the item so its bounding box centre, or its origin without a box, lands on the
			/// value on one axis. Child items are solved in global space and converted back to
			/// parent space, which writes both position components.
			/// </summary>
			private void AlignItem(CanvasItem canvasItem, float _alignValue, eAlignAxis _axis)
			{
				CanvasItem parent = GetParentItem(canvasItem);

				// Rotation and scale only, to turn local offsets into global directions.
				Matrix4 noTranslate = canvasItem.ClientToChildMatrix.ClearTranslation();

				float xalign = 0f;
				float yalign = 0f;
				// Offset from the origin to the box centre; example: box width 100 with origin 20
				// gives 30 before the transform.
				if (canvasItem is STraitBoundingBox b)
				{
					float boundingWidth = b.BoundingBoxWidth;
					float boundingHeight = b.BoundingBoxHeight;

					xalign = (boundingWidth / 2) - canvasItem.OriginX;
					yalign = (boundingHeight / 2) - canvasItem.OriginY;
					Transform(noTranslate, ref xalign, ref yalign);
				}

				if(parent != null)
				{
					// Parent space including the parent origin translation.
					Matrix4 gtolMat = canvasItem.ClientToLocalMatrix;
					if(parent.OriginX != 0 || parent.OriginY != 0)
					{
						Matrix4 t = Matrix4.CreateTranslation(-parent.OriginX, -parent.OriginY, 0);
						gtolMat *= t;
					}

					float ox = -canvasItem.OriginX;
					float oy = -canvasItem.OriginY;
					Transform(noTranslate, ref ox, ref oy);

					//Inverse includes origin
					Vector3 hatePeopleNotClosures = canvasItem.ClientToChildMatrix.ExtractTranslation();

					// The unchanged axis keeps the origin's current global position; the aligned
					// axis gets the value minus the centre offset.
					float xpos, ypos;
					if(_axis == eAlignAxis.kAlignAxisY)
					{
						xpos = hatePeopleNotClosures.X - ox;
						ypos = _alignValue - yalign;
					}
					else
					{
						xpos = _alignValue - xalign;
						ypos = hatePeopleNotClosures.Y - oy;
					}

					// Each position setter goes through ApplyParameterValue, creating deltas or
					// keyframes as any edit would.
					Transform(gtolMat, ref xpos, ref ypos);
					canvasItem.PositionX = xpos;
					canvasItem.PositionY = ypos;
				}
				else
				{
					// Root items are already in global space and change only the aligned axis.
					if(_axis == eAlignAxis.kAlignAxisY)
					{
						canvasItem.PositionY = _alignValue - yalign;
					}
					else
					{
						canvasItem.PositionX = _alignValue - xalign;
					}
				}

			}
		}
		
		/// <summary>
		/// Inspector-facing wrapper exposing the name and position of an item, forwarding each
		/// property to the item's protected members.
		/// </summary>
		protected class CPosItemInspectable : ICanvasItemInspectable
		{
			protected CanvasItem m_item;

			public CanvasItem CanvasItem
			{
				get { return this.m_item; }
			}

			// Start order of the inspector gui panel, remaining properties will be setup relative
			protected const int StartOrder = 0;

			public CPosItemInspectable(CanvasItem _item)
			{
				m_item = _item;
			}

			/// <summary>
			/// Requires a track; an item without one throws here.
			/// </summary>
			public ResourceBase TrackResource => m_item.Track.getDefaultResource(); 
			
			public ResourceBase Resource => m_item?.Track;

			/// <summary>
			/// Invalid once the item or its canvas is destroyed, or the track is missing or not
			/// loaded.
			/// </summary>
			public bool IsValid
			{
				get
				{
					if(m_item.Destroyed || m_item.Canvas == null || m_item.Canvas.Destroyed)
						return false;

					if(m_item.Track == null || m_item.Track.State != ResourceState.Loaded)
						return false;

					return true;
				}
			}

			public virtual string GetTypeName(bool _plural)
			{
				return _plural ? nameof(Language.SeqTrack_Plural) : nameof(Language.SeqTrack_Singular);
			}

			public string Name => m_item.TrackName;

			public string TypeIcon
			{
				get
				{
					ResourceBase trackResource = this.TrackResource;
					return trackResource != null ? IDEAssetData.GetData(trackResource.GetType().Name)?.fontIcon : null;
				}
			}

			public virtual string IconPath => this.TrackResource?.adapter<IDEResourceAdapter>()?.iconFile;

			[Inspectable(CustomLayout = nameof(Language.Inspector_AssetInfoPanel), Sticky = true, Order = StartOrder, AllowCoalesce = false)]
			public string TrackName
			{
				get => m_item.TrackName;
				set { m_item.TrackName = value; }
			}

			/// <summary>
			/// InspectorModifiesTrack links the property to the track name used for modified marks.
			/// </summary>
			[Inspectable(nameof(Language.CanvasItem_Position), order: 557, 
				FieldName = nameof(Language.CanvasItem_X), Category = nameof(Language.Inspector_Category_Transform), AutoExpand = true, Separator = true, Order = 10)]
			[InspectorModifiesTrack("position")]
			public float PositionX
			{
				get => m_item.PositionX;
				set { m_item.PositionX = value; }
			}

			[Inspectable(nameof(Language.CanvasItem_Position), order: 564,
				FieldName = nameof(Language.CanvasItem_Y), Category = nameof(Language.Inspector_Category_Transform), Order = 20)]
			[InspectorModifiesTrack("position")]
			public float PositionY
			{
				get => m_item.PositionY;
				set { m_item.PositionY = value; }
			}

			/// <summary>
			/// Same controllers as the item's undo list, used by flip and align.
			/// </summary>
			public IEnumerable<object> UndoObjects => m_item.GetUndoControllers();
		}

		/// <summary>
		/// Adds rotation, so align applies but flip does not.
		/// </summary>
		protected class CBaseItemInspectable : CPosItemInspectable
		{
			public CBaseItemInspectable(CanvasItem _item) : base(_item)
			{
			}

			[Inspectable(nameof(Language.Track_Rotation), order: 579,
				Category = nameof(Language.Inspector_Category_Transform), CustomLayout = nameof(Inspector.Inspector_RotationGadget), Order = 70)]
			[InspectorModifiesTrack("rotation")]
			public float Rotation
			{
				get => m_item.Rotation;
				set { m_item.Rotation = value; }
			}
		}

		/// <summary>
		/// Adds scale and origin; only this level supports flipping.
		/// </summary>
		protected class CItemInspectable : CBaseItemInspectable
		{
			public CItemInspectable(CanvasItem _item) : base(_item)
			{
			}

			[Inspectable(nameof(Language.CanvasItem_Scale), order: 592,
				FieldName = nameof(Language.CanvasItem_X), Category = nameof(Language.Inspector_Category_Transform), Order = 30)]
			[InspectorModifiesTrack("scale")]
			public float ScaleX
			{
				get => m_item.ScaleX;
				set { m_item.ScaleX = value; }
			}

			[Inspectable(nameof(Language.CanvasItem_Scale), order: 599,
				FieldName = nameof(Language.CanvasItem_Y), Category = nameof(Language.Inspector_Category_Transform), Order = 40)]
			[InspectorModifiesTrack("scale")]
			public float ScaleY
			{
				get => m_item.ScaleY;
				set { m_item.ScaleY = value; }
			}

			[Inspectable(nameof(Language.CanvasItem_Origin), order: 606,
				FieldName = nameof(Language.CanvasItem_X), Category = nameof(Language.Inspector_Category_Transform), Order = 50)]
			[InspectorModifiesTrack("origin")]
			public float OriginX
			{
				get => m_item.TrackOriginX;
				set { m_item.TrackOriginX = value; }
			}

			[Inspectable(nameof(Language.CanvasItem_Origin), order: 613,
				FieldName = nameof(Language.CanvasItem_Y), Category = nameof(Language.Inspector_Category_Transform), Order = 60)]
			[InspectorModifiesTrack("origin")]
			public float OriginY
			{
				get => m_item.TrackOriginY;
				set { m_item.TrackOriginY = value; }
			}
		}
	}
}
