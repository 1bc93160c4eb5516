/*
 * Abstract base for items drawn on a sequence canvas, each bound to a track, a keyframe and a
 * sequence. It evaluates its track at the current head and adds any pending user deltas to the
 * result. From these it builds its local, parent-composed and screen matrices and its blend
 * colours. Edits arrive through the nested inspectable wrappers or the protected transform
 * properties and are stored as deltas. The deltas are either written into parameter tracks through
 * the track adapter or broadcast to canvas listeners, depending on the canvas auto-record mode.
 * The constructor subscribes to the canvas record events and Destroy removes them; UpdateHead must
 * be followed by PostUpdateHead for the new head to reach the matrices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Resources.YYAL.Data;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using SolbeTec.Sequences.Render;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.GUI.Gadgets.Sequences;

public abstract class CanvasItem : GUIStyle, ICanvasElement
{
	/// <summary>
	/// Inspector extension for items that also expose scale, so the flip panel is offered alongside
	/// the align panel.
	/// </summary>
	public class CanvasItemInspectorExt : CanvasBaseItemInspectorExt
	{
		public override System.Type SupportedType => typeof(CItemInspectable);

		public override IEnumerable<InspectableAttribute> ExtraAttributes
		{
			get
			{
				// Replaces the base list instead of appending to it, so the align panel is
				// repeated here and the flip panel is added after it with a separator and a high
				// order.
				return new InspectableAttribute[2]
				{
					new InspectableAttribute("Inspector_AlignIcons", (string)null, 275)
					{
						CustomLayout = "Inspector_AlignIconPanel",
						Category = "Inspector_Category_Transform",
						Order = 5,
						AutoExpand = true
					},
					new InspectableAttribute("Inspector_FlipIcons", (string)null, 276)
					{
						CustomLayout = "Inspector_FlipIconPanel",
						Category = "Inspector_Category_Transform",
						Separator = true,
						Order = 100
					}
				};
			}
		}
	}

	/// <summary>
	/// Inspector extension for items with position and rotation. It resolves icon, name and editor
	/// resource from the inspectable and implements the align and flip actions as single undoable
	/// steps.
	/// </summary>
	public class CanvasBaseItemInspectorExt : BaseInspectorAssetExt
	{
		public override System.Type SupportedType => typeof(CBaseItemInspectable);

		public override string TypeIcon(object _item)
		{
			return (_item as CBaseItemInspectable)?.TypeIcon;
		}

		public override string TypeName(object _item)
		{
			// GetTypeName(false) yields the singular localisation key, which is then resolved to
			// display text.
			return Language.GetString((_item as CBaseItemInspectable)?.GetTypeName(false));
		}

		public override ResourceBase EditorResource(object _target)
		{
			return (_target as CBaseItemInspectable)?.TrackResource;
		}

		public override IEnumerable<InspectableAttribute> ExtraAttributes
		{
			get
			{
				return new InspectableAttribute[1]
				{
					new InspectableAttribute("Inspector_AlignIcons", (string)null, 318)
					{
						CustomLayout = "Inspector_AlignIconPanel",
						Category = "Inspector_Category_Transform",
						Order = 5,
						AutoExpand = true
					}
				};
			}
		}

		/// <summary>
		/// Keeps only inspectables that expose scale, then negates ScaleX for a horizontal flip or
		/// ScaleY for any other axis. For example ScaleX 1.5 becomes -1.5, and a second flip
		/// restores it.
		/// </summary>
		public override void FlipItems(List<object> _targetItems, eAlignAxis _axis)
		{
			List<CItemInspectable> citems = _targetItems.Select((object _item) => _item as CItemInspectable).Where((CItemInspectable _item) => _item != null).ToList();
			// A selection with no scalable items creates no undo entry at all.
			if (!citems.Any())
			{
				return;
			}
			// The undo set is gathered before the action runs so the snapshot covers every track
			// the item reports, including child tracks and the parent track.
			List<object> undoList = new List<object>();
			foreach (CItemInspectable item in citems)
			{
				undoList.AddRange(item.UndoObjects);
			}
			UndoManager.DoUndoableAction($"Flip canvas item(s): {_axis}", undoList, delegate
			{
				if (_axis == eAlignAxis.Horizontal)
				{
					foreach (CItemInspectable ciitem in citems)
					{
						ciitem.ScaleX = 0f - ciitem.ScaleX;
					}
				}
				else
				{
					foreach (CItemInspectable ciitem in citems)
					{
						ciitem.ScaleY = 0f - ciitem.ScaleY;
					}
				}
			});
		}

		/// <summary>
		/// Aligns or distributes items against the sequence backdrop, modelled as a rect centred on
		/// the canvas origin. With a 1920x1080 backdrop, Min, Centre and Max on the horizontal axis
		/// give -960, 0 and 960.
		/// </summary>
		public override void AlignItems(List<object> _targetItems, eAlignAxis _axis, eAlignOp _alignOp)
		{
			List<CBaseItemInspectable> citems = _targetItems.Select((object _item) => _item as CBaseItemInspectable).Where((CBaseItemInspectable _item) => _item != null).ToList();
			if (!citems.Any())
			{
				return;
			}
			List<object> undoList = new List<object>();
			foreach (CBaseItemInspectable ciitem in citems)
			{
				undoList.AddRange(ciitem.UndoObjects);
			}
			UndoManager.DoUndoableAction($"Align canvas item(s) {_axis}:{_alignOp}", undoList, delegate
			{
				// The backdrop size is read from the canvas of the first item only.
				SequenceCanvas canvas = citems[0].CanvasItem.Canvas;
				float w = canvas.Sequence.backdropWidth;
				float h = canvas.Sequence.backdropHeight;
				rect a = new rect((0f - w) * 0.5f, (0f - h) * 0.5f, w, h, includeZeroDimensions: true);
				if (_alignOp == eAlignOp.Distribute)
				{
					if (_axis == eAlignAxis.Horizontal)
					{
						// Distribute splits the backdrop into Count equal slots and puts item i at
						// its slot centre, in list order, not on-screen order. For 3 items and
						// width 1920: dx=640, so x = -960+320+i*640 gives -640, 0, 640.
						float dx = a.w / (float)citems.Count;
						for (int i = 0; i < citems.Count; i++)
						{
							float x = a.x + dx * 0.5f + (float)i * dx;
							AlignItem(citems[i].CanvasItem, x, _axis);
						}
					}
					else
					{
						float dy = a.h / (float)citems.Count;
						for (int j = 0; j < citems.Count; j++)
						{
							float y = a.top + dy * 0.5f + (float)j * dy;
							AlignItem(citems[j].CanvasItem, y, _axis);
						}
					}
					return;
				}
				if (_axis == eAlignAxis.Horizontal)
				{
					// An operation other than Min, Centre or Max leaves 0, which is the backdrop
					// centre.
					float alignX = 0f;
					switch (_alignOp)
					{
					case eAlignOp.Min:
						alignX = a.left;
						break;
					case eAlignOp.Centre:
						alignX = a.Centre().x;
						break;
					case eAlignOp.Max:
						alignX = a.right;
						break;
					}
					foreach (CBaseItemInspectable ciitem in citems)
					{
						AlignItem(ciitem.CanvasItem, alignX, _axis);
					}
				}
				else
				{
					float alignY = 0f;
					switch (_alignOp)
					{
					case eAlignOp.Min:
						alignY = a.top;
						break;
					case eAlignOp.Centre:
						alignY = a.Centre().y;
						break;
					case eAlignOp.Max:
						alignY = a.bottom;
						break;
					}
					foreach (CBaseItemInspectable ciitem in citems)
					{
						AlignItem(ciitem.CanvasItem, alignY, _axis);
					}
				}
			});
		}

		/// <summary>
		/// Moves an item so its bounding-box centre, or its origin when it has no bounding box,
		/// lands on _alignValue along one axis. It leaves the other axis where it is and converts
		/// into parent space when the item has a parent.
		/// </summary>
		private void AlignItem(CanvasItem canvasItem, float _alignValue, eAlignAxis _axis)
		{
			CanvasItem itemParent = GetParentItem(canvasItem);
			// Translation is cleared because only rotation and scale should act on the
			// origin-to-centre offset, which is a direction, not a point.
			Matrix4 xformFromLocalToItemParent = canvasItem.ClientToChildMatrix.ClearTranslation();
			float itemOffsetFromOriginCentreSpaceX = 0f;
			float itemOffsetFromOriginCentreSpaceY = 0f;
			if (canvasItem is STraitBoundingBox hasBB)
			{
				float width = hasBB.BoundingBoxWidth;
				float height = hasBB.BoundingBoxHeight;
				// Offset from the origin to the box centre, in unrotated item units. A 100x50 box
				// with origin (0,0) and no rotation gives (50,25), so aligning X to 0 sets
				// PositionX to -50 and the box spans -50..50.
				itemOffsetFromOriginCentreSpaceX = width / 2f - canvasItem.OriginX;
				itemOffsetFromOriginCentreSpaceY = height / 2f - canvasItem.OriginY;
				Transform(xformFromLocalToItemParent, ref itemOffsetFromOriginCentreSpaceX, ref itemOffsetFromOriginCentreSpaceY);
			}
			// With a parent, the target is built in global space and mapped back into the parent's
			// local space, because Position is stored relative to the parent.
			if (itemParent != null)
			{
				Matrix4 xformItemToLocal = canvasItem.ClientToLocalMatrix;
				if (itemParent.OriginX != 0f || itemParent.OriginY != 0f)
				{
					// Subtracts the parent origin, undoing the origin offset that BuildMatrices
					// adds for a parent with a non-zero origin.
					Matrix4 parentOriginMat = Matrix4.CreateTranslation(0f - itemParent.OriginX, 0f - itemParent.OriginY, 0f);
					xformItemToLocal *= parentOriginMat;
				}
				float itemOffsetFromLocalCentreX = 0f - canvasItem.OriginX;
				float itemOffsetFromLocalCentreY = 0f - canvasItem.OriginY;
				Transform(xformFromLocalToItemParent, ref itemOffsetFromLocalCentreX, ref itemOffsetFromLocalCentreY);
				// The matrix translation minus the transformed (-origin) offset recovers the
				// item's current global anchor, so the axis not being aligned keeps its value
				// through the round trip.
				Vector3 itemCurrentLocalTranslation = canvasItem.ClientToChildMatrix.ExtractTranslation();
				float xformValueX;
				float xformValueY;
				if (_axis == eAlignAxis.Vertical)
				{
					xformValueX = itemCurrentLocalTranslation.X - itemOffsetFromLocalCentreX;
					xformValueY = _alignValue - itemOffsetFromOriginCentreSpaceY;
				}
				else
				{
					xformValueX = _alignValue - itemOffsetFromOriginCentreSpaceX;
					xformValueY = itemCurrentLocalTranslation.Y - itemOffsetFromLocalCentreY;
				}
				// Both coordinates are written back because a rotated parent mixes axes when
				// mapping global to local.
				Transform(xformItemToLocal, ref xformValueX, ref xformValueY);
				// PositionX and PositionY go through ApplyParameterValue, so they record deltas
				// and are ignored while the item is locked.
				canvasItem.PositionX = xformValueX;
				canvasItem.PositionY = xformValueY;
			}
			else if (_axis == eAlignAxis.Vertical)
			{
				// Without a parent, global and local coincide, so only the aligned axis is
				// written.
				canvasItem.PositionY = _alignValue - itemOffsetFromOriginCentreSpaceY;
			}
			else
			{
				canvasItem.PositionX = _alignValue - itemOffsetFromOriginCentreSpaceX;
			}
		}
	}

	/// <summary>
	/// Inspector-facing wrapper that forwards name and position to the protected CanvasItem
	/// members, so every inspector edit goes through the same delta path as canvas edits.
	/// </summary>
	protected class CPosItemInspectable : ICanvasItemInspectable, IInspectable
	{
		protected CanvasItem m_item;

		protected const int StartOrder = 0;

		public CanvasItem CanvasItem => m_item;

		public CPosItemInspectable(CanvasItem _item)
		{
			m_item = _item;
		}

		/// <summary>
		/// Resolves the track adapter's default resource, which supplies the type icon and the
		/// editor resource.
		/// </summary>
		public ResourceBase TrackResource => m_item.Track.adapter<GMTrackAdapter>().getDefaultResource();

		public ResourceBase Resource => m_item?.Track;

		/// <summary>
		/// False once the item or its canvas is destroyed, or when the track is gone or no longer
		/// in the Active state.
		/// </summary>
		public bool IsValid
		{
			get
			{
				if (m_item.Destroyed || m_item.Canvas == null || m_item.Canvas.Destroyed)
				{
					return false;
				}
				if (m_item.Track == null || m_item.Track.State != ResourceState.Active)
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Writes go through CanvasItem.TrackName, which ignores the value when the item is locked,
		/// the name is empty or the adapter forbids renaming.
		/// </summary>
		[Inspectable(CustomLayout = "Inspector_AssetInfoPanel", Sticky = true, Order = 0, AllowCoalesce = false)]
		public string TrackName
		{
			get
			{
				return m_item.TrackName;
			}
			set
			{
				m_item.TrackName = value;
			}
		}

		/// <summary>
		/// The InspectorModifiesTrack name is read by BuildTrackPropertyLookup. It lets a pending
		/// delta on the "position" track mark this property as modified in the inspector.
		/// </summary>
		[InspectorModifiesTrack("position")]
		[Inspectable("CanvasItem_Position", null, 557, FieldName = "CanvasItem_X", Category = "Inspector_Category_Transform", AutoExpand = true, Separator = true, Order = 10)]
		public float PositionX
		{
			get
			{
				return m_item.PositionX;
			}
			set
			{
				m_item.PositionX = value;
			}
		}

		[Inspectable("CanvasItem_Position", null, 564, FieldName = "CanvasItem_Y", Category = "Inspector_Category_Transform", Order = 20)]
		[InspectorModifiesTrack("position")]
		public float PositionY
		{
			get
			{
				return m_item.PositionY;
			}
			set
			{
				m_item.PositionY = value;
			}
		}

		public virtual string GetTypeName(bool _plural)
		{
			if (!_plural)
			{
				return "SeqTrack_Singular";
			}
			return "SeqTrack_Plural";
		}

		public string Name => m_item.TrackName;

		/// <summary>
		/// Looks up the font icon keyed by the runtime type name of the track's default resource;
		/// gives null when there is no resource.
		/// </summary>
		public string TypeIcon
		{
			get
			{
				ResourceBase trackResource = TrackResource;
				if (trackResource != null)
				{
					return IDEAssetData.GetData(trackResource.GetType().Name)?.fontIcon;
				}
				return null;
			}
		}

		public virtual string IconPath => TrackResource?.adapter<IDEResourceAdapter>()?.iconFile;

		/// <summary>
		/// Supplies the item's child tracks, own track and parent track for undo snapshots.
		/// </summary>
		public IEnumerable<object> UndoObjects => m_item.GetUndoControllers();
	}

	/// <summary>
	/// Adds rotation on top of position; this is the level the align actions accept.
	/// </summary>
	protected class CBaseItemInspectable : CPosItemInspectable
	{
		public CBaseItemInspectable(CanvasItem _item)
			: base(_item)
		{
		}

		[Inspectable("Track_Rotation", null, 579, CustomLayout = "Inspector_RotationGadget", Category = "Inspector_Category_Transform", Order = 70)]
		[InspectorModifiesTrack("rotation")]
		public float Rotation
		{
			get
			{
				return m_item.Rotation;
			}
			set
			{
				m_item.Rotation = value;
			}
		}
	}

	/// <summary>
	/// Adds scale and origin, which the flip action requires. OriginX/OriginY here edit the track's
	/// origin parameter (LocalVars), not the final OriginX of CanvasItem, which also includes
	/// SourceOrigin.
	/// </summary>
	protected class CItemInspectable : CBaseItemInspectable
	{
		public CItemInspectable(CanvasItem _item)
			: base(_item)
		{
		}

		[InspectorModifiesTrack("scale")]
		[Inspectable("CanvasItem_Scale", null, 592, FieldName = "CanvasItem_X", Category = "Inspector_Category_Transform", Order = 30)]
		public float ScaleX
		{
			get
			{
				return m_item.ScaleX;
			}
			set
			{
				m_item.ScaleX = value;
			}
		}

		[InspectorModifiesTrack("scale")]
		[Inspectable("CanvasItem_Scale", null, 599, FieldName = "CanvasItem_Y", Category = "Inspector_Category_Transform", Order = 40)]
		public float ScaleY
		{
			get
			{
				return m_item.ScaleY;
			}
			set
			{
				m_item.ScaleY = value;
			}
		}

		[InspectorModifiesTrack("origin")]
		[Inspectable("CanvasItem_Origin", null, 606, FieldName = "CanvasItem_X", Category = "Inspector_Category_Transform", Order = 50)]
		public float OriginX
		{
			get
			{
				return m_item.TrackOriginX;
			}
			set
			{
				m_item.TrackOriginX = value;
			}
		}

		[Inspectable("CanvasItem_Origin", null, 613, FieldName = "CanvasItem_Y", Category = "Inspector_Category_Transform", Order = 60)]
		[InspectorModifiesTrack("origin")]
		public float OriginY
		{
			get
			{
				return m_item.TrackOriginY;
			}
			set
			{
				m_item.TrackOriginY = value;
			}
		}
	}

	/// <summary>
	/// Cleared on every matrix rebuild so no entry outlives the matrices in use when it was stored.
	/// </summary>
	internal IDictionary<float, polygon> m_polygonCache;

	[InspectableIgnore]
	public readonly SequenceCanvas Canvas;

	[InspectableIgnore]
	public IList<ICanvasElement> ChildElements { get; set; }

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

	/// <summary>
	/// True when either axis may be translated; AllowScale below follows the same rule.
	/// </summary>
	[InspectableIgnore]
	public bool AllowTranslate
	{
		get
		{
			if (!AllowTranslateX)
			{
				return AllowTranslateY;
			}
			return true;
		}
	}

	[InspectableIgnore]
	public bool AllowScale
	{
		get
		{
			if (!AllowScaleX)
			{
				return AllowScaleY;
			}
			return true;
		}
	}

	/// <summary>
	/// When set, selection frames and hit tests use FixedScreenSize pixels centred on the bounds,
	/// independent of zoom.
	/// </summary>
	public bool HasFixedScreenSize => FixedScreenSize != null;

	public ipoint FixedScreenSize { get; protected set; }

	[InspectableIgnore]
	public IKeyframe Keyframe;

	/// <summary>
	/// Timeline position used to evaluate the track; set by UpdateHead.
	/// </summary>
	public float Head { get; protected set; }

	[InspectableIgnore]
	public bool ForceEnableGizmo { get; set; }

	public bool IsSelected { get; private set; }

	public bool Destroyed { get; private set; }

	public bool Visible { get; set; }

	/// <summary>
	/// A counter, not a flag: each true increments it and each false decrements it, and the item is
	/// highlighted while the count is positive. Two sources setting true and one setting false
	/// leave it highlighted. Callers must pair their calls, since an extra false drives the count
	/// negative.
	/// </summary>
	public bool IsHighlighted
	{
		get
		{
			return m_isHighlighted > 0;
		}
		set
		{
			m_isHighlighted += (value ? 1 : (-1));
			Canvas.RequireRenderEditor = true;
		}
	}

	public bool DrawHighlighted => IsHighlighted || ForceHighlighted;

	/// <summary>
	/// Requests a redraw only when the value actually changes.
	/// </summary>
	public bool IsInspectorHighlighted
	{
		get
		{
			return m_isInspectorHighlighted;
		}
		set
		{
			if (value != m_isInspectorHighlighted)
			{
				m_isInspectorHighlighted = value;
				Canvas.RequireRenderEditor = true;
			}
		}
	}

	/// <summary>
	/// Item transform built from the evaluated track, plus the parent-origin shift when that
	/// applies; pushed around rendering in RenderElement.
	/// </summary>
	[InspectableIgnore]
	public Matrix4 LocalMatrix { get; protected set; }

	/// <summary>
	/// Client-to-child transform followed by the top-level canvas matrix for root items; equal to
	/// ClientToChildMatrix otherwise.
	/// </summary>
	protected Matrix4 ScreenToChildMatrix { get; set; }

	/// <summary>
	/// Inverse of the parent's ClientToChildMatrix, mapping global coordinates into the parent's
	/// space; identity with no parent.
	/// </summary>
	protected Matrix4 ClientToLocalMatrix { get; set; }

	/// <summary>
	/// Full item-to-canvas transform composed through all parents. Matrices act on row vectors (see
	/// Transform), so A*B applies A first.
	/// </summary>
	[InspectableIgnore]
	public Matrix4 ClientToChildMatrix { get; protected set; }

	/// <summary>
	/// When set on a selected item, a tinted copy is drawn with this matrix under the real item.
	/// </summary>
	[InspectableIgnore]
	public Matrix4? GhostedMatrix;

	public point GhostScale;

	/// <summary>
	/// Scratch result shared by every instance. BuildMatrices resets it and copies out what it
	/// needs before returning, so nothing may re-enter BuildMatrices in between.
	/// </summary>
	private static SolbeTec.Sequences.TrackEvalResult _eval;

	/// <summary>
	/// Fetched lazily on the first ghost render and then reused.
	/// </summary>
	private static Shader TintShader;

	private int m_isHighlighted;

	/// <summary>
	/// Cleared by UpdateHead so the non-forced rebuild in PostUpdateHead runs exactly once per head
	/// change.
	/// </summary>
	private bool m_hasRebuiltMatrices;

	/// <summary>
	/// True between UpdateHead and PostUpdateHead; rebuild requests are ignored and the bounding
	/// polygon update is deferred while it is set.
	/// </summary>
	private bool m_updatingHead;

	/// <summary>
	/// Visibility cache used by IsInViewExact; reset by UpdateBounds and by RenderElement when
	/// items need re-rendering.
	/// </summary>
	private bool m_hasCheckedInView;

	private bool m_isInView;

	/// <summary>
	/// Zoom level at which m_itemScreenRect was computed; a change of ClipScale forces a recompute
	/// because margins are converted by it.
	/// </summary>
	private float m_itemScreenRectScale;

	private float m_itemScreenRectChildScale;

	private rect m_itemScreenRect;

	private rect m_itemScreenRectChildren;

	/// <summary>
	/// Rotation adds along the parent chain and scale multiplies: a parent at 30 degrees and scale
	/// 2 with a local 15 degrees and scale 0.5 gives 45 degrees and scale 1.
	/// </summary>
	[InspectableIgnore]
	public float FinalRotation => ParentVars.Rotation + LocalVars.Rotation;

	[InspectableIgnore]
	public float FinalScaleX => ParentVars.ScaleX * LocalVars.ScaleX;

	[InspectableIgnore]
	public float FinalScaleY => ParentVars.ScaleY * LocalVars.ScaleY;

	/// <summary>
	/// Additive blend colours add and multiplicative ones multiply, matching how rotation and scale
	/// combine.
	/// </summary>
	[InspectableIgnore]
	public Colour FinalBlendAdd => ParentVars.BlendAdd + LocalVars.BlendAdd;

	[InspectableIgnore]
	public Colour FinalBlendMultiply => ParentVars.BlendMultiply * LocalVars.BlendMultiply;

	[InspectableIgnore]
	public ColorTransform FinalBlendTransform { get; protected set; }

	[InspectableIgnore]
	public Colour FinalBlendColor { get; protected set; }

	/// <summary>
	/// -1 when exactly one parent scale axis is negative, since a mirrored parent reverses the
	/// visual rotation direction. ScaleX -1 with ScaleY 1 gives -1; both negative gives a positive
	/// product and 1.
	/// </summary>
	[InspectableIgnore]
	public sbyte RotationDirectionFix => (sbyte)((ParentVars.ScaleX * ParentVars.ScaleY < 0f) ? (-1) : 1);

	/// <summary>
	/// Copied from the parent's Final values in BuildMatrices and cleared when there is no parent.
	/// </summary>
	[InspectableIgnore]
	public InheritedVars ParentVars;

	/// <summary>
	/// User edits not yet written into keyframes; ApplyDeltas adds them on top of the evaluated
	/// track values.
	/// </summary>
	public DeltaVars Deltas;

	/// <summary>
	/// Evaluated track values with the deltas included, filled by BuildMatrices.
	/// </summary>
	public Vars LocalVars;

	/// <summary>
	/// Set when the matching deltas change and cleared once they are written into the track with
	/// auto-record; RecordWrapper only records items with a flag set.
	/// </summary>
	public bool DirtyPosition;

	public bool DirtyScale;

	public bool DirtyRotation;

	public bool DirtyOrigin;

	/// <summary>
	/// SourceOrigin plus the evaluated origin (which already includes the origin delta); this is
	/// what OriginX and OriginY report.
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

	private rect m_globalBounds = new rect();

	[InspectableIgnore]
	public rect GlobalBounds
	{
		get
		{
			return m_globalBounds;
		}
		// Refreshes the toolbox when it is attached to this item, so it follows the new bounds.
		private set
		{
			m_globalBounds = value;
			if (Canvas.ActiveToolbox?.AttachedTo == this)
			{
				Canvas.ActiveToolbox.Update();
			}
		}
	}

	/// <summary>
	/// The oriented box area when the item has one; otherwise a zero-size rect at the origin point
	/// mapped into global space.
	/// </summary>
	public rect SelfGlobalBounds
	{
		get
		{
			if (this is STraitBoundingBox hasBB && hasBB.OrientedBoundingBox != null)
			{
				return hasBB.OrientedBoundingBox.Area();
			}
			float originX = OriginX;
			float originY = OriginY;
			TransformGlobalToChild(ref originX, ref originY);
			return new rect(originX, originY, 0f, 0f, includeZeroDimensions: true);
		}
	}

	public virtual bool Dirty => DirtyPosition || DirtyScale || DirtyRotation || DirtyOrigin;

	[InspectableIgnore]
	public WeakEventStruct<CanvasItemUpdated> OnItemUpdated = new WeakEventStruct<CanvasItemUpdated>();

	[InspectableIgnore]
	public readonly SolbeTec.Resources.GMBaseTrack Track;

	[InspectableIgnore]
	public bool Deactivated { get; set; }

	public bool Locked { get; set; }

	protected readonly SolbeTec.Resources.GMSequence m_sequence;

	/// <summary>
	/// True only while the canvas is recording sequence state, between PreRecord and PostRecord.
	/// </summary>
	protected bool m_ignoreUpdate;

	/// <summary>
	/// Gates RenderLocalGizmos; global gizmos are drawn without it.
	/// </summary>
	protected bool EnableGizmoRendering;

	/// <summary>
	/// Counts as highlighted for drawing and selects the bold highlight style.
	/// </summary>
	protected bool ForceHighlighted;

	private bool m_isInspectorHighlighted;

	protected CPosItemInspectable m_inspectableItem;

	/// <summary>
	/// Static map from track name to inspector property name, built once by reflection on first
	/// use.
	/// </summary>
	private static Dictionary<string, string> ms_tracknamePropertyMap;

	/// <summary>
	/// Per parameter name, a bitmask of channels that currently carry a non-default delta.
	/// </summary>
	private Dictionary<string, int> m_modifiedTracks;

	/// <summary>
	/// Pending delta per parameter and channel, keyed by name plus channel number (e.g. "scale1"),
	/// added on top of head values by the F and C readers.
	/// </summary>
	private Dictionary<string, object> m_deltaChanges;

	public virtual IInspectable InspectableObject => null;

	protected string TrackName
	{
		get
		{
			// An item without a track reports an empty name rather than null.
			return Track?.name ?? string.Empty;
		}
		set
		{
			// Silently ignores the assignment when locked, when given an empty name, when
			// trackless or when the adapter forbids renaming.
			if (!Locked && !string.IsNullOrEmpty(value) && Track != null && Track.adapter<GMTrackAdapter>().allowRename)
			{
				Track.name = value;
			}
		}
	}

	/// <summary>
	/// Reads return the evaluated local value including the delta. Writes go through
	/// ApplyParameterValue, which turns the new value into a delta against the track value.
	/// </summary>
	protected float PositionX
	{
		get
		{
			return LocalVars.X;
		}
		set
		{
			ApplyParameterValue(value, ref LocalVars.X, ref Deltas.X, ref DirtyPosition, "position");
		}
	}

	protected float PositionY
	{
		get
		{
			return LocalVars.Y;
		}
		set
		{
			ApplyParameterValue(value, ref LocalVars.Y, ref Deltas.Y, ref DirtyPosition, "position");
		}
	}

	protected float ScaleX
	{
		get
		{
			return LocalVars.ScaleX;
		}
		set
		{
			ApplyParameterValue(value, ref LocalVars.ScaleX, ref Deltas.ScaleX, ref DirtyScale, "scale");
		}
	}

	protected float ScaleY
	{
		get
		{
			return LocalVars.ScaleY;
		}
		set
		{
			ApplyParameterValue(value, ref LocalVars.ScaleY, ref Deltas.ScaleY, ref DirtyScale, "scale");
		}
	}

	protected float TrackOriginX
	{
		get
		{
			return LocalVars.OriginX;
		}
		set
		{
			ApplyParameterValue(value, ref LocalVars.OriginX, ref Deltas.OriginX, ref DirtyOrigin, "origin");
		}
	}

	protected float TrackOriginY
	{
		get
		{
			return LocalVars.OriginY;
		}
		set
		{
			ApplyParameterValue(value, ref LocalVars.OriginY, ref Deltas.OriginY, ref DirtyOrigin, "origin");
		}
	}

	protected float Rotation
	{
		get
		{
			return LocalVars.Rotation;
		}
		set
		{
			ApplyParameterValue(value, ref LocalVars.Rotation, ref Deltas.Rotation, ref DirtyRotation, "rotation");
		}
	}

	/// <summary>
	/// Reads return the evaluated multiply colour including its delta.
	/// </summary>
	protected Colour ColourMultiply
	{
		get
		{
			return LocalVars.BlendMultiply;
		}
		set
		{
			// Without auto-record, the delta is rebased so the track value stays untouched: old =
			// current - delta, new delta = value - old, in wrapping uint arithmetic. From track
			// 0xFFFFFFFF, setting 0x80FFFFFF gives delta 0x81000000, and 0xFFFFFFFF + 0x81000000
			// wraps back to 0x80FFFFFF.
			if (!Canvas.AutoRecord)
			{
				uint oldValue = LocalVars.BlendMultiply.Value - Deltas.ColourMultiply;
				Deltas.ColourMultiply = value.Value - oldValue;
			}
			// Always also routed through ApplyHeadParameterValue, which broadcasts a delta or
			// writes the value into the track directly under auto-record.
			ApplyHeadParameterValue(value, "blend_multiply");
		}
	}

	/// <summary>
	/// Clears inherited and local values before anything can read them, then subscribes to the
	/// canvas record events for the item's lifetime; Destroy removes the same handlers.
	/// </summary>
	protected CanvasItem(SequenceCanvas _canvas, SolbeTec.Resources.GMBaseTrack _track, IKeyframe _keyframe, SolbeTec.Resources.GMSequence _sequence)
	{
		ParentVars.Clear();
		LocalVars.Clear();
		Keyframe = _keyframe;
		Canvas = _canvas;
		Track = _track;
		m_sequence = _sequence;
		Canvas.OnPreRecordSequenceState.DoEveryTime(PreRecord);
		Canvas.OnRecordSequenceState.DoEveryTime(RecordWrapper);
		Canvas.OnPostRecordSequenceState.DoEveryTime(PostRecord);
		StyleName = "canvas_item";
	}

	/// <summary>
	/// Creates a trackless item; many paths check for a null Track and return defaults in that
	/// case.
	/// </summary>
	protected CanvasItem(SequenceCanvas _canvas)
		: this(_canvas, null, null, null)
	{
	}

	public abstract ResourceBase GetResourceId();

	private void CloseToolboxIfAttached()
	{
		if (Canvas.ActiveToolbox?.AttachedTo != this)
		{
			return;
		}
		Canvas.CloseToolbox();
	}

	/// <summary>
	/// Select and Deselect request a redraw only on an actual state change.
	/// </summary>
	public void Select()
	{
		if (!IsSelected)
		{
			IsSelected = true;
			Canvas.RequireRenderEditor = true;
		}
	}

	public void Deselect()
	{
		if (IsSelected)
		{
			IsSelected = false;
			Canvas.RequireRenderEditor = true;
		}
	}

	/// <summary>
	/// Opens the inspector only for a selected item that has a track.
	/// </summary>
	public virtual void OnDoubleClick()
	{
		if (IsSelected && Track != null)
		{
			InspectorManager.OpenInspector(Track);
		}
	}

	public virtual bool IsPickwhipTarget(PickWhipContext _context)
	{
		return _context is CanvasTargetEventContext;
	}

	/// <summary>
	/// Fills the drop context with this item and its track; it reads Track.name, so it expects an
	/// item with a track.
	/// </summary>
	public virtual void PickWhipDropped(PickWhipContext _context)
	{
		if (_context is CanvasTargetEventContext ctx)
		{
			ctx.TargetId = Track;
			ctx.TargetName = Track.name;
			ctx.CanvasItem = this;
		}
	}

	/// <summary>
	/// First half of a two-step head update. It stores the new head and keyframe without
	/// rebuilding, so every item can take the new head before PostUpdateHead rebuilds matrices.
	/// </summary>
	public virtual void UpdateHead(float _headPosition, IKeyframe _keyframe)
	{
		m_hasRebuiltMatrices = false;
		m_updatingHead = true;
		Keyframe = _keyframe;
		Head = _headPosition;
	}

	/// <summary>
	/// Rebuilds only if nothing has done so since UpdateHead. BuildMatrices reads the parent's
	/// matrices and Final values as they stand, so a parent must be post-updated before its
	/// children for them to see the new head.
	/// </summary>
	public void PostUpdateHead()
	{
		RebuildMatrices(false);
		m_updatingHead = false;
		// RebuildMatrices skips the polygon while m_updatingHead is set, so it is rebuilt here
		// after the flag is cleared.
		if (this is STraitBoundingBox hasBB)
		{
			hasBB.OrientedBoundingBox = hasBB.GetPolygon(ClientToChildMatrix);
		}
	}

	public virtual void ChildHierarchyUpdated()
	{
		UpdateBoundsBasedOnChildren();
		OnItemUpdated.Throw(this);
	}

	/// <summary>
	/// Forces a rebuild even if one already happened for this head, then recomputes bounds.
	/// </summary>
	public virtual void RefreshSpatial()
	{
		RebuildMatrices(true);
		UpdateBoundsBasedOnChildren();
	}

	public virtual void UpdateBoundsBasedOnChildren()
	{
		IEnumerable<CanvasItem> children = FindImmediateChildren(this);
		UpdateBounds(children);
	}

	/// <summary>
	/// Unions the item's own bounds with each immediate child's GlobalBounds, without recursing, so
	/// children must be current first. Own (0,0,10,10) with a child at (20,0,5,5) gives
	/// (0,0,25,10).
	/// </summary>
	protected void UpdateBounds(IEnumerable<CanvasItem> children)
	{
		rect bounds;
		if (this is STraitBoundingBox hasBB && hasBB.OrientedBoundingBox != null)
		{
			bounds = hasBB.OrientedBoundingBox.Area();
		}
		else
		{
			float originX = OriginX;
			float originY = OriginY;
			TransformGlobalToChild(ref originX, ref originY);
			bounds = new rect(originX, originY, 0f, 0f, includeZeroDimensions: true);
		}
		GlobalBounds = children.Aggregate(bounds, (rect current, CanvasItem child) => rect.Union(current, child.GlobalBounds));
		// New bounds invalidate both screen-rect caches and the visibility cache.
		m_itemScreenRect = null;
		m_itemScreenRectChildren = null;
		m_hasCheckedInView = false;
	}

	/// <summary>
	/// Closes a toolbox attached to this item before notifying listeners of the edit.
	/// </summary>
	public virtual void UserUpdated()
	{
		CloseToolboxIfAttached();
		OnItemUpdated.Throw(this);
	}

	/// <summary>
	/// Evaluates the track at Head into the shared scratch result, adds the deltas, stores
	/// LocalVars and the origin, builds the local matrix and then composes it with the parent's.
	/// Root items then receive the canvas view transform, and the final blend colours are computed
	/// last.
	/// </summary>
	protected virtual void BuildMatrices()
	{
		_eval.Reset();
		BeforeEvaluateTrack();
		// Parameters the evaluator does not handle are passed to QueryUnhandledParameter with
		// their builtin id.
		EvaluateTrack(this, Head, delegate(SolbeTec.Resources.GMBaseTrack t)
		{
			QueryUnhandledParameter(t.builtinName, t, Head, Canvas.Sequence.length);
		}, ref _eval);
		ApplyDeltas(this, ref _eval);
		PostEvaluateTrack();
		LocalVars.FromEval(ref _eval);
		ParamOriginX = SourceOriginX + _eval.xorig;
		ParamOriginY = SourceOriginY + _eval.yorig;
		LocalMatrix = Matrix4.BuildMatrix(Matrix4.Identity, ParamOriginX, ParamOriginY, _eval.xscale, _eval.yscale, _eval.rotation, _eval.x, _eval.y);
		ClientToChildMatrix = LocalMatrix;
		CanvasItem itemParent = GetParentItem(this);
		if (itemParent != null)
		{
			ParentVars.Rotation = itemParent.FinalRotation;
			ParentVars.ScaleX = itemParent.FinalScaleX;
			ParentVars.ScaleY = itemParent.FinalScaleY;
			ParentVars.BlendAdd = itemParent.FinalBlendAdd;
			ParentVars.BlendMultiply = itemParent.FinalBlendMultiply;
			ClientToLocalMatrix = itemParent.ClientToChildMatrix.Inverted();
			// A parent with a non-zero origin shifts its children by that origin, unless its track
			// carries ChildrenShouldIgnoreOrigin. In that case, or when the origin is zero, the
			// parent's matrix is applied directly.
			if (itemParent.OriginX != 0f || itemParent.OriginY != 0f)
			{
				if ((itemParent.Track.traits & eTrackTraits.ChildrenShouldIgnoreOrigin) != 0)
				{
					ClientToChildMatrix *= itemParent.ClientToChildMatrix;
				}
				else
				{
					// Parent origin (32,16) moves a child at position (0,0) by +(32,16) in the
					// parent's frame before the parent's own transform applies. LocalMatrix gets
					// the same shift because rendering pushes it inside the parent's matrix.
					Matrix4 parentOriginMat = Matrix4.CreateTranslation(itemParent.OriginX, itemParent.OriginY, 0f);
					LocalMatrix *= parentOriginMat;
					ClientToChildMatrix *= parentOriginMat * itemParent.ClientToChildMatrix;
				}
			}
			else
			{
				ClientToChildMatrix *= itemParent.ClientToChildMatrix;
			}
		}
		else
		{
			ParentVars.Clear();
			ClientToLocalMatrix = Matrix4.Identity;
		}
		// Only root items on a non-nested canvas receive the canvas view matrix and root colour;
		// all others inherit them through their parent chain.
		if (itemParent == null && Canvas.ParentItemIfNested == null)
		{
			ApplyCanvasTransformations();
		}
		else
		{
			ScreenToChildMatrix = ClientToChildMatrix;
		}
		FinalBlendTransform = new ColorTransform(FinalBlendMultiply, FinalBlendAdd);
		FinalBlendColor = FinalBlendTransform.ToColour();
	}

	protected void ApplyCanvasTransformations()
	{
		SequenceCanvas topLevelCanvas = Canvas.GetTopLevelCanvas();
		// Tinting ParentVars reaches the item's Final multiply, and its children copy that Final
		// value, so the root colour spreads down the hierarchy.
		ParentVars.BlendMultiply *= topLevelCanvas.RootColor;
		Matrix4? matrix = topLevelCanvas.GetMatrix();
		if (matrix.HasValue)
		{
			ScreenToChildMatrix = ClientToChildMatrix * matrix.Value;
		}
		else
		{
			ScreenToChildMatrix = ClientToChildMatrix;
		}
	}

	protected virtual void BeforeEvaluateTrack()
	{
	}

	protected virtual void PostEvaluateTrack()
	{
	}

	protected virtual void QueryUnhandledParameter(eBuiltinTrack _int, SolbeTec.Resources.GMBaseTrack _parameter, float _head, float _length)
	{
	}

	/// <summary>
	/// Recomputes the global-to-child matrix at an arbitrary head, recursing through parents and
	/// leaving cached state untouched. Unlike BuildMatrices it ignores deltas and SourceOrigin, and
	/// the parent-origin test uses the parent's cached origin from its last rebuild.
	/// </summary>
	public Matrix4 EvaluateGlobalToChild(float _head)
	{
		CanvasItem itemParent = GetParentItem(this);
		Matrix4 mat = itemParent?.EvaluateGlobalToChild(_head) ?? Matrix4.Identity;
		if (itemParent != null && (itemParent.OriginX != 0f || itemParent.OriginY != 0f))
		{
			mat = Matrix4.CreateTranslation(0f - itemParent.OriginX, 0f - itemParent.OriginY, 0f) * mat;
		}
		// A track without a sub-track list contributes nothing at this level, leaving only the
		// parent transform.
		if (Track.tracks != null)
		{
			SolbeTec.Sequences.TrackEvalResult localEval = default(SolbeTec.Sequences.TrackEvalResult);
			localEval.Reset();
			EvaluateTrack(this, _head, null, ref localEval);
			mat = Matrix4.BuildMatrix(Matrix4.Identity, localEval.xorig, localEval.yorig, localEval.xscale, localEval.yscale, localEval.rotation, localEval.x, localEval.y) * mat;
			if ((localEval.xorig != 0f || localEval.yorig != 0f) && (Track.traits & eTrackTraits.ChildrenShouldIgnoreOrigin) == 0)
			{
				mat = Matrix4.CreateTranslation(localEval.xorig, localEval.yorig, 0f) * mat;
			}
		}
		return mat;
	}

	/// <summary>
	/// Identity for root items; otherwise the inverse of the parent's matrix evaluated at _head.
	/// </summary>
	public Matrix4 EvaluateGlobalToLocal(float _head)
	{
		CanvasItem itemParent = GetParentItem(this);
		if (itemParent == null)
		{
			return Matrix4.Identity;
		}
		return itemParent.EvaluateGlobalToChild(_head).Inverted();
	}

	/// <summary>
	/// Zeroes the origin before evaluating; for a trackless item every other field keeps whatever
	/// the caller's Reset left.
	/// </summary>
	private static void EvaluateTrack(CanvasItem _item, float _head, Action<SolbeTec.Resources.GMBaseTrack> _queryUnhandled, ref SolbeTec.Sequences.TrackEvalResult _result)
	{
		_result.xorig = 0f;
		_result.yorig = 0f;
		if (_item.Track != null)
		{
			SequenceHelper.EvaluateTrack(_item.Track, _head, _item.Canvas.Sequence.length, _queryUnhandled, ref _result);
		}
	}

	protected virtual void ApplyDeltas(CanvasItem _item, ref SolbeTec.Sequences.TrackEvalResult _result)
	{
		_result.rotation += _item.Deltas.Rotation;
		_result.xscale += _item.Deltas.ScaleX;
		_result.yscale += _item.Deltas.ScaleY;
		// Position uses the offset accessors rather than the raw X and Y deltas; colour deltas add
		// as wrapping uint values.
		_result.x += _item.Deltas.GetXOffset();
		_result.y += _item.Deltas.GetYOffset();
		_result.xorig += _item.Deltas.OriginX;
		_result.yorig += _item.Deltas.OriginY;
		_result.colorAdd.Value += _item.Deltas.ColourAdd;
		_result.colorMultiply.Value += _item.Deltas.ColourMultiply;
	}

	/// <summary>
	/// Core of the transform setters: stores the new local value and records the difference from
	/// the track value as the delta. Track X 100 with delta 0, set to 130: old = 100, delta 30.
	/// Setting 150 next gives old = 130-30 = 100, delta 50. Nothing happens when locked or when the
	/// canvas is gone.
	/// </summary>
	protected void ApplyParameterValue(float _value, ref float _localVal, ref float _deltaVal, ref bool _dirtyField, string _paramTrackName)
	{
		if (Canvas == null || Canvas.Destroyed || Locked)
		{
			return;
		}
		float oldVal = _localVal - _deltaVal;
		_localVal = _value;
		// Without auto-record, the parameter track is looked up or created and then selected so
		// the UI shows what is being edited.
		if (!Canvas.AutoRecord)
		{
			SolbeTec.Resources.GMParameterTrack track = Track?.adapter<GMTrackAdapter>()?.getParameterByName(_paramTrackName);
			if (track == null)
			{
				track = Track?.adapter<GMTrackAdapter>()?.addParameterTrack(_value.GetType(), _paramTrackName) as SolbeTec.Resources.GMParameterTrack;
				if (track != null)
				{
					track.name = _paramTrackName;
				}
			}
			if (track != null)
			{
				Canvas.OnCanvasSelectTrack.Throw(track);
			}
		}
		_dirtyField = true;
		_deltaVal = _value - oldVal;
		// Under auto-record this writes the dirty deltas into the track at Head; otherwise it
		// mostly broadcasts them, except for creation tracks.
		SaveDeltas(Canvas.AutoRecord);
		Canvas.OnRefreshTracks.Throw();
		if (!Canvas.AutoRecord)
		{
			// The redisplay is deferred so several edits in one frame cause a single refresh.
			Canvas.DeferDisplaySequence(Canvas.Sequence.headPosition);
		}
	}

	/// <summary>
	/// Edit path for generic head parameters such as colours and audio effect values. Without
	/// auto-record it ensures the parameter track exists, converts the new value into a delta
	/// against the raw track value and broadcasts it. With auto-record it sets the value directly
	/// at Head.
	/// </summary>
	protected void ApplyHeadParameterValue(object _value, string _parameter, int _channel = 0, object _default = null)
	{
		if (Locked)
		{
			return;
		}
		if (!Canvas.AutoRecord)
		{
			GMTrackAdapter adapter = Track?.adapter<GMTrackAdapter>();
			if (adapter != null)
			{
				SolbeTec.Resources.GMBaseTrack track = adapter.getParameterRemap(_parameter, _channel)?.track;
				if (track == null && _value != null)
				{
					track = adapter.addParameterTrack(_value.GetType(), _parameter);
					if (track == null)
					{
						// Stops before broadcasting anything when no extension supports the
						// value's type.
						YYDebug.BreakDebugger("setParameter: Sequence parameter track type " + _value.GetType()?.ToString() + " is not supported by any loaded extension.");
						return;
					}
					track.name = _parameter;
				}
			}
			SolbeTec.Resources.GMParameterTrack presetTrack = adapter?.getParameterByName(_parameter);
			if (presetTrack != null)
			{
				Canvas.OnCanvasSelectTrack.Throw(presetTrack);
			}
			bool success = true;
			if (_value is AudioEffectParameter)
			{
				AudioEffectParameter _effParam = (AudioEffectParameter)_value;
				// The generic reader is used, so the delta is relative to the raw track value
				// without pending deltas. Track 0.5 with a new value 0.8 broadcasts 0.3.
				float val = GetHeadParameterValue(_parameter, _channel, (float)_effParam.DefaultValue);
				_value = (float)(_effParam.CurrentValue - val);
			}
			else if (_value is float)
			{
				float defaultVal = ((!(_default is float)) ? 0f : ((float)_default));
				float val = GetHeadParameterValue(_parameter, _channel, defaultVal);
				_value = (float)_value - val;
			}
			else if (_value is SolbeTec.Core.Utils.Colour)
			{
				// Colours default to white when no usable default is given; the delta is the
				// wrapping uint difference of packed values.
				Colour _defaultCol = ((!(_default is SolbeTec.Core.Utils.Colour)) ? Colour.White : ((SolbeTec.Core.Utils.Colour)_default));
				Colour _col = GetHeadParameterValue(_parameter, _channel, _defaultCol);
				_value = ((SolbeTec.Core.Utils.Colour)_value).Value - _col.Value;
			}
			else
			{
				// Any other value type is neither broadcast nor redisplayed.
				success = false;
			}
			if (success)
			{
				Canvas.OnCanvasItemDeltasChanged.Throw(this, _parameter, _channel, _value);
				Canvas.DeferDisplaySequence(Canvas.Sequence.headPosition);
			}
		}
		else
		{
			GMTrackAdapter adapter = Track?.adapter<GMTrackAdapter>();
			if (adapter != null)
			{
				adapter.setParameter(_parameter, Head, _channel, _value, true);
			}
		}
	}

	/// <summary>
	/// Track value at Head plus any pending delta for that parameter and channel: a track value of
	/// 0.5 with a stored delta of 0.3 reads 0.8. The default is returned unchanged for trackless
	/// items.
	/// </summary>
	protected float GetHeadParameterValueF(string _parameter, int _channel, float _default = 0f)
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
	/// Unlike the F and C variants, this reader does not add pending deltas.
	/// </summary>
	protected T GetHeadParameterValue<T>(string _parameter, int _channel, T _default)
	{
		if (Track != null)
		{
			return Track.adapter<GMTrackAdapter>().getParameter(_parameter, _channel, Head, Canvas.Sequence.length, _default);
		}
		return _default;
	}

	/// <summary>
	/// Ignored during a head update because PostUpdateHead rebuilds anyway.
	/// </summary>
	public void RequestRebuildMatrices()
	{
		if (!m_updatingHead)
		{
			RebuildMatrices(true);
		}
	}

	/// <summary>
	/// Without _force, repeated calls after a rebuild are free. Each real rebuild clears the
	/// polygon cache, refreshes the oriented box outside head updates and flags the canvas to
	/// re-render items.
	/// </summary>
	public void RebuildMatrices(bool _force = false)
	{
		if (!_force && m_hasRebuiltMatrices)
		{
			return;
		}
		BuildMatrices();
		m_polygonCache?.Clear();
		if (!m_updatingHead && this is STraitBoundingBox hasBB)
		{
			hasBB.OrientedBoundingBox = hasBB.GetPolygon(ClientToChildMatrix);
		}
		m_hasRebuiltMatrices = true;
		Canvas.RequireRenderItems = true;
	}

	/// <summary>
	/// Bakes the seven transform deltas into the keyframes of each channel and clears them. It
	/// returns early when all are zero. Colour deltas are not included.
	/// </summary>
	public void ApplyDeltasToPath()
	{
		float deltaX = Deltas.GetXOffset();
		float deltaY = Deltas.GetYOffset();
		float scaleX = Deltas.ScaleX;
		float scaleY = Deltas.ScaleY;
		float rot = Deltas.Rotation;
		float xorig = Deltas.OriginX;
		float yorig = Deltas.OriginY;
		if (deltaX == 0f && deltaY == 0f && scaleX == 0f && scaleY == 0f && rot == 0f && xorig == 0f && yorig == 0f)
		{
			return;
		}
		// Reset broadcasts cleared deltas before the keyframes change. When the track has no
		// sub-track list the deltas are still reset and nothing is written.
		ResetDeltas();
		SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMBaseTrack> trackList = Track?.tracks;
		GMTrackAdapter trackAdapter = Track?.adapter<GMTrackAdapter>();
		if (trackList != null)
		{
			trackAdapter?.applyDeltaToKeyframes("scale", 0, scaleX, false, m_sequence.length);
			trackAdapter?.applyDeltaToKeyframes("scale", 1, scaleY, false, m_sequence.length);
			trackAdapter?.applyDeltaToKeyframes("position", 0, deltaX, false, m_sequence.length);
			trackAdapter?.applyDeltaToKeyframes("position", 1, deltaY, false, m_sequence.length);
			trackAdapter?.applyDeltaToKeyframes("rotation", 0, rot, false, m_sequence.length);
			trackAdapter?.applyDeltaToKeyframes("origin", 0, xorig, false, m_sequence.length);
			trackAdapter?.applyDeltaToKeyframes("origin", 1, yorig, false, m_sequence.length);
		}
		DirtyPosition = false;
		DirtyScale = false;
		DirtyRotation = false;
		DirtyOrigin = false;
	}

	/// <summary>
	/// Only dirty groups are saved, in the order scale, position, rotation, origin.
	/// </summary>
	protected virtual void SaveDeltas(bool _autoCreateKeyframe)
	{
		if (DirtyScale)
		{
			SaveDeltaScale(_autoCreateKeyframe);
		}
		if (DirtyPosition)
		{
			SaveDeltaPosition(_autoCreateKeyframe);
		}
		if (DirtyRotation)
		{
			SaveDeltaRotation(_autoCreateKeyframe);
		}
		if (DirtyOrigin)
		{
			SaveDeltaOrigin(_autoCreateKeyframe);
		}
	}

	/// <summary>
	/// Without auto-record and with no position track, the deltas stay pending and nothing is sent.
	/// </summary>
	private void ApplyDeltaPosition(float _deltaX, float _deltaY, bool _autoCreateKeyframe)
	{
		SolbeTec.Resources.GMTrackAdapter ta = Track?.adapter<GMTrackAdapter>();
		SolbeTec.Resources.GMParameterTrack posParam = ta?.getParameterByName("position");
		if (posParam == null && !_autoCreateKeyframe)
		{
			return;
		}
		// The short-circuit on _autoCreateKeyframe keeps a null posParam from being dereferenced.
		// Creation tracks and tracks with creation keys are written directly rather than kept as
		// deltas.
		if (_autoCreateKeyframe || posParam.isCreationTrack || posParam.adapter<GMTrackAdapter>().hasCreationKeys())
		{
			Deltas.ResetXY();
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 0, null);
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 1, null);
			float valX = ta?.getParameterWithoutBaseValue<float>("position", 0, Head, m_sequence.length) ?? 0f;
			float valY = ta?.getParameterWithoutBaseValue<float>("position", 1, Head, m_sequence.length) ?? 0f;
			// The delta is added to the keyed value at Head, excluding the base value: 40 keyed
			// plus a 25 delta writes 65.
			ta?.setParameter("position", Head, 0, valX + _deltaX, _autoCreateKeyframe);
			ta?.setParameter("position", Head, 1, valY + _deltaY, _autoCreateKeyframe);
		}
		else
		{
			// Otherwise listeners receive the pending deltas; the item stays dirty because nothing
			// was written.
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 0, _deltaX);
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 1, _deltaY);
		}
		if (_autoCreateKeyframe)
		{
			DirtyPosition = false;
		}
	}

	public void SaveDeltaPosition(bool _autoCreateKeyframe)
	{
		float deltaX = Deltas.GetXOffset();
		float deltaY = Deltas.GetYOffset();
		ApplyDeltaPosition(deltaX, deltaY, _autoCreateKeyframe);
	}

	public void SaveDeltaScale(bool _autoCreateKeyframe)
	{
		float deltaX = Deltas.ScaleX;
		float deltaY = Deltas.ScaleY;
		SolbeTec.Resources.GMTrackAdapter ta = Track?.adapter<GMTrackAdapter>();
		SolbeTec.Resources.GMParameterTrack scaleParam = ta?.getParameterByName("scale");
		if (scaleParam == null && !_autoCreateKeyframe)
		{
			return;
		}
		if (_autoCreateKeyframe || scaleParam.isCreationTrack || scaleParam.adapter<GMTrackAdapter>().hasCreationKeys())
		{
			Deltas.ResetScale();
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 0, null);
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 1, null);
			// Scale defaults to 1 when unkeyed, and deltas add rather than multiply: no keys plus
			// a delta of 0.5 writes 1.5.
			float valX = ta?.getParameterWithoutBaseValue<float>("scale", 0, Head, m_sequence.length, 1f) ?? 1f;
			float valY = ta?.getParameterWithoutBaseValue<float>("scale", 1, Head, m_sequence.length, 1f) ?? 1f;
			ta?.setParameter("scale", Head, 0, valX + deltaX, _autoCreateKeyframe);
			ta?.setParameter("scale", Head, 1, valY + deltaY, _autoCreateKeyframe);
		}
		else
		{
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 0, deltaX);
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 1, deltaY);
		}
		if (_autoCreateKeyframe)
		{
			DirtyScale = false;
		}
	}

	public void SaveDeltaRotation(bool _autoCreateKeyframe)
	{
		float deltaRot = Deltas.Rotation;
		SolbeTec.Resources.GMTrackAdapter ta = Track?.adapter<GMTrackAdapter>();
		SolbeTec.Resources.GMParameterTrack rotParam = ta?.getParameterByName("rotation");
		if (rotParam == null && !_autoCreateKeyframe)
		{
			return;
		}
		if (_autoCreateKeyframe || rotParam.isCreationTrack || rotParam.adapter<GMTrackAdapter>().hasCreationKeys())
		{
			Deltas.ResetRotation();
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "rotation", 0, null);
			// Rotation has a single channel, so only channel 0 is cleared and written.
			float valRot = ta?.getParameterWithoutBaseValue<float>("rotation", 0, Head, m_sequence.length) ?? 0f;
			ta?.setParameter("rotation", Head, 0, valRot + deltaRot, _autoCreateKeyframe);
		}
		else
		{
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "rotation", 0, deltaRot);
		}
		if (_autoCreateKeyframe)
		{
			DirtyRotation = false;
		}
	}

	public void SaveDeltaOrigin(bool _autoCreateKeyframe)
	{
		float deltaX = Deltas.OriginX;
		float deltaY = Deltas.OriginY;
		SolbeTec.Resources.GMTrackAdapter ta = Track?.adapter<GMTrackAdapter>();
		SolbeTec.Resources.GMParameterTrack originParam = ta?.getParameterByName("origin");
		if (originParam == null && !_autoCreateKeyframe)
		{
			return;
		}
		if (_autoCreateKeyframe || originParam.isCreationTrack || originParam.adapter<GMTrackAdapter>().hasCreationKeys())
		{
			Deltas.ResetOrigin();
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 0, null);
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 1, null);
			float valX = ta?.getParameterWithoutBaseValue<float>("origin", 0, Head, m_sequence.length) ?? 0f;
			float valY = ta?.getParameterWithoutBaseValue<float>("origin", 1, Head, m_sequence.length) ?? 0f;
			ta?.setParameter("origin", Head, 0, valX + deltaX, _autoCreateKeyframe);
			ta?.setParameter("origin", Head, 1, valY + deltaY, _autoCreateKeyframe);
		}
		else
		{
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 0, deltaX);
			Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 1, deltaY);
		}
		if (_autoCreateKeyframe)
		{
			DirtyOrigin = false;
		}
	}

	/// <summary>
	/// Applies a delta arriving from outside for one parameter channel and returns its float value.
	/// Non-float values count as 0 for transforms, non-uint values as 0 for colours, so null clears
	/// the delta. Unknown parameter names only update the inspector state.
	/// </summary>
	public virtual float UpdateDeltas(string _paramName, int _channel, object _value, bool _autoRecord)
	{
		float val = 0f;
		if (_value is float)
		{
			val = (float)_value;
		}
		switch (_paramName)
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
		case "blend_add":
			Deltas.ColourAdd = ((_value is uint) ? ((uint)_value) : 0u);
			break;
		case "blend_multiply":
			Deltas.ColourMultiply = ((_value is uint) ? ((uint)_value) : 0u);
			break;
		}
		UpdateInspectorModifiedProps(_paramName, _channel, _value, _autoRecord);
		return val;
	}

	private void UpdateDeltaPosition(int _channel, float _value)
	{
		// The assignment replaces any earlier flag, so an unchanged update on one channel clears a
		// flag set by the other. Channels other than 0 and 1 store nothing and clear the flag.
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

	private void UpdateDeltaRotation(int _channel, float _value)
	{
		// Rotation ignores the channel argument.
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

	/// <summary>
	/// Zeros every delta and clears every flag, then broadcasts null for the seven transform
	/// channels; colour channels are not broadcast.
	/// </summary>
	public virtual void ResetDeltas()
	{
		Deltas.Reset();
		DirtyPosition = (DirtyOrigin = (DirtyRotation = (DirtyScale = false)));
		Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 0, null);
		Canvas.OnCanvasItemDeltasChanged.Throw(this, "position", 1, null);
		Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 0, null);
		Canvas.OnCanvasItemDeltasChanged.Throw(this, "scale", 1, null);
		Canvas.OnCanvasItemDeltasChanged.Throw(this, "rotation", 0, null);
		Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 0, null);
		Canvas.OnCanvasItemDeltasChanged.Throw(this, "origin", 1, null);
	}

	private void PreRecord()
	{
		m_ignoreUpdate = true;
	}

	protected abstract void RecordSequenceState(bool _autoCreateKeyframe);

	/// <summary>
	/// Only dirty items record; under auto-record the deltas are now in keyframes, so all four
	/// flags are cleared.
	/// </summary>
	private void RecordWrapper(bool _autoCreateKeyframe)
	{
		if (Dirty)
		{
			RecordSequenceState(_autoCreateKeyframe);
			if (_autoCreateKeyframe)
			{
				DirtyPosition = (DirtyScale = (DirtyRotation = (DirtyOrigin = false)));
			}
		}
	}

	private void PostRecord()
	{
		m_ignoreUpdate = false;
	}

	/// <summary>
	/// Accumulates a drag into the position deltas and passes the total offset on at once. Zero
	/// moves are ignored, and DirtyPosition is not set here.
	/// </summary>
	public void MoveItem(float _xDelta, float _yDelta)
	{
		if (_xDelta != 0f || _yDelta != 0f)
		{
			Deltas.X += _xDelta;
			Deltas.Y += _yDelta;
			ApplyDeltaPosition(Deltas.GetXOffset(), Deltas.GetYOffset(), Canvas.AutoRecord);
		}
	}

	/// <summary>
	/// Hook for nested content; returning true stops the whole traversal.
	/// </summary>
	protected virtual bool TraverseItem(Func<CanvasItem, bool> _preitem, Func<CanvasItem, bool> _postitem)
	{
		return false;
	}

	/// <summary>
	/// Depth-first walk that calls _preitem before and _postitem after each descendant item and
	/// returns true as soon as any callback does. ChildElements is copied with ToList so callbacks
	/// may change it.
	/// </summary>
	public bool TraverseItems(Func<CanvasItem, bool> _preitem, Func<CanvasItem, bool> _postitem = null, bool _allowNesting = true)
	{
		if (_allowNesting && TraverseItem(_preitem, _postitem))
		{
			return true;
		}
		Func<ICanvasElement, bool> traverse = null;
		traverse = (ICanvasElement _p) => (_p.ChildElements != null && _p.ChildElements.ToList().Any(delegate(ICanvasElement _child)
		{
			// A true found inside a non-item subtree also stops the walk.
			if (!(_child is CanvasItem childItem))
			{
				// The CanvasSequence checks compare exact types, so subclasses of CanvasSequence
				// are still descended.
				return _child.GetType() != typeof(CanvasSequence) && traverse(_child);
			}
			if (_preitem != null && _preitem(childItem))
			{
				return true;
			}
			// The recursive call keeps the default _allowNesting, so each child's own TraverseItem
			// hook also runs.
			if (childItem.GetType() != typeof(CanvasSequence) && childItem.TraverseItems(_preitem, _postitem))
			{
				return true;
			}
			return _postitem != null && _postitem(childItem);
		}));
		return traverse(this);
	}

	/// <summary>
	/// Lazily yields only direct children that are CanvasItems, skipping other element kinds.
	/// </summary>
	public static IEnumerable<CanvasItem> FindImmediateChildren(ICanvasElement _parent)
	{
		if (_parent.ChildElements == null)
		{
			yield break;
		}
		foreach (ICanvasElement child in _parent.ChildElements)
		{
			if (child is CanvasItem childCanvasItem)
			{
				yield return childCanvasItem;
			}
		}
	}

	/// <summary>
	/// Draws items with a bounding box into a thumbnail area, shrinking oversized ones to fit while
	/// keeping the aspect ratio, and centring them. A 200x100 box in a 50x50 area gives ratio 0.25,
	/// size 50x25, moved down 12.5. Smaller boxes are drawn at natural size at the area's corner.
	/// </summary>
	public virtual void RenderThumbnail(TimeSpan _deltatime, rect _contentarea)
	{
		if (!(this is STraitBoundingBox hasBB))
		{
			return;
		}
		float xx = _contentarea.x;
		float yy = _contentarea.y;
		float w = hasBB.BoundingBoxWidth;
		float h = hasBB.BoundingBoxHeight;
		if (w > _contentarea.w || h > _contentarea.h)
		{
			float ratiow = _contentarea.w / w;
			float ratioh = _contentarea.h / h;
			float ratio = Math.Min(ratiow, ratioh);
			w *= ratio;
			h *= ratio;
			xx += (_contentarea.w - w) * 0.5f;
			yy += (_contentarea.h - h) * 0.5f;
		}
		RenderItem(_deltatime, m_layout, new rect(xx, yy, w, h, includeZeroDimensions: true));
	}

	/// <summary>
	/// The ghost goes first so it sits beneath the item. Children are rendered even when this item
	/// is deactivated or off-screen, since their bounds can lie elsewhere.
	/// </summary>
	public virtual void RenderElement(TimeSpan _deltatime, GUILayout _canvasLayout)
	{
		if (ShouldRenderGhosted())
		{
			RenderGhostedElement(_deltatime, _canvasLayout);
		}
		Scene.PushMatrix(LocalMatrix);
		if (!Deactivated)
		{
			// Visibility is recomputed whenever the canvas has flagged items for re-rendering.
			m_hasCheckedInView = !Canvas.RequireRenderItems;
			if (IsInViewExact(_canvasLayout))
			{
				STraitBoundingBox hasBB = this as STraitBoundingBox;
				float w = hasBB?.BoundingBoxWidth ?? 0f;
				float h = hasBB?.BoundingBoxHeight ?? 0f;
				RenderItem(_deltatime, _canvasLayout, new rect(0f, 0f, w, h));
			}
		}
		ICanvasElementHelper.RenderChildElements(this, _deltatime, _canvasLayout);
		Scene.PopMatrix();
	}

	/// <summary>
	/// Swaps in the tint shader as the global texture shader and restores the previous one
	/// afterwards. Ghost children are drawn before the item itself, the reverse of RenderElement.
	/// </summary>
	public void RenderGhostedElement(TimeSpan _deltatime, GUILayout _canvasLayout)
	{
		if (!GhostedMatrix.HasValue)
		{
			YYDebug.Assert(_condition: false, "CanvasItem has no GhostedMatrix but is in RenderGhostedElement");
			return;
		}
		if (TintShader == null)
		{
			TintShader = ShaderManager.Get("tint");
		}
		TintShader.SetColour("Tint", Canvas.IsCloneTranslation ? Canvas.DeltaGhostTintClone : Canvas.DeltaGhostTint);
		Shader prevShader = ShaderManager.SetGlobalTextureShader(TintShader);
		Scene.PushMatrix(GhostedMatrix.Value);
		ICanvasElementHelper.RenderGhostedChildElements(this, _deltatime, _canvasLayout);
		if (!Deactivated)
		{
			STraitBoundingBox hasBB = this as STraitBoundingBox;
			float w = hasBB?.BoundingBoxWidth ?? 0f;
			float h = hasBB?.BoundingBoxHeight ?? 0f;
			RenderGhostedItem(_deltatime, _canvasLayout, new rect(0f, 0f, w, h));
		}
		Scene.PopMatrix();
		ShaderManager.SetGlobalTextureShader(prevShader);
	}

	public void RenderGizmos(TimeSpan _deltatime, GUILayout _canvasLayout)
	{
		// Locked or hidden items suppress gizmos for their whole subtree, children included.
		if (Locked || !Visible)
		{
			return;
		}
		ICanvasElementHelper.RenderGizmosChildElements(this, _deltatime, _canvasLayout);
		if (!Deactivated)
		{
			// Gizmo renderers receive a copy of GlobalBounds, not the stored rect.
			rect rect = new rect(GlobalBounds);
			if (EnableGizmoRendering && IsInViewExact(_canvasLayout))
			{
				RenderLocalGizmos(_deltatime, _canvasLayout, rect);
			}
			RenderGlobalGizmos(_deltatime, _canvasLayout, rect);
		}
	}

	public void RenderOverlays(TimeSpan _deltatime, GUILayout _canvasLayout)
	{
		// Children draw their overlays first, so this item's selection frame ends up on top.
		ICanvasElementHelper.RenderOverlaysChildElements(this, _deltatime, _canvasLayout);
		if (!Deactivated)
		{
			RenderItemOverlays(_deltatime, _canvasLayout);
		}
	}

	/// <summary>
	/// Ghosts only selected items that have a ghost matrix, and only with delta ghosting enabled or
	/// during a clone translation.
	/// </summary>
	protected virtual bool ShouldRenderGhosted()
	{
		if (IsSelected && GhostedMatrix.HasValue)
		{
			if (!Canvas.IsGizmoEnabled(eBuiltinCanvasGizmo.DeltaGhosting))
			{
				return Canvas.IsCloneTranslation;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Uses the cached answer when the canvas allows it and a check has already been made. The
	/// screen rect is recomputed when missing or when the zoom changed. A null canvas screen rect
	/// counts as visible.
	/// </summary>
	private bool IsInViewExact(GUILayout _canvasLayout)
	{
		if (Canvas.CacheInView && m_hasCheckedInView)
		{
			return m_isInView;
		}
		if (m_itemScreenRect == null || m_itemScreenRectScale != _canvasLayout.ClipScale)
		{
			m_itemScreenRectScale = _canvasLayout.ClipScale;
			// The margin is given in pixels and converted to canvas units: 8 px at ClipScale 2 is
			// 4 units.
			float margin = (Canvas.ItemConvexHullMargin?.value ?? 0f) / _canvasLayout.ClipScale;
			if (this is STraitBoundingBox bboxTrait)
			{
				m_itemScreenRect = ((margin == 0f) ? bboxTrait.OrientedBoundingBox.Area() : bboxTrait.GetPolygon(ScreenToChildMatrix, margin, null, false).Area());
			}
			else
			{
				m_itemScreenRect = GlobalBounds.Extrude(margin);
			}
		}
		rect r = Canvas.GetScreenRect();
		m_isInView = r == null || r.Overlaps(m_itemScreenRect);
		m_hasCheckedInView = true;
		return m_isInView;
	}

	/// <summary>
	/// Uses GlobalBounds, which already includes children; the rect is cached per zoom level but
	/// the overlap test runs every call.
	/// </summary>
	protected bool IsInViewWithChildren(GUILayout _canvasLayout)
	{
		if (m_itemScreenRectChildren == null || m_itemScreenRectChildScale != _canvasLayout.ClipScale)
		{
			float margin = (Canvas.ItemConvexHullMargin?.value ?? 0f) / _canvasLayout.ClipScale;
			m_itemScreenRectChildren = GlobalBounds.Extrude(margin);
			m_itemScreenRectChildScale = _canvasLayout.ClipScale;
		}
		rect r = Canvas.GetScreenRect();
		return r == null || r.Overlaps(m_itemScreenRectChildren);
	}

	protected virtual void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
	{
	}

	protected virtual void RenderGhostedItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
	{
		RenderItem(_deltatime, _canvasLayout, _contentarea);
	}

	protected virtual void RenderItemOverlays(TimeSpan _deltatime, GUILayout _canvasLayout)
	{
		if ((IsSelected || DrawHighlighted || IsInspectorHighlighted) && IsInViewWithChildren(_canvasLayout))
		{
			RenderBoundingBoxIndicator(_canvasLayout);
		}
	}

	protected virtual void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
	{
	}

	protected virtual void RenderGlobalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
	{
	}

	/// <summary>
	/// A single selection gets the tight polygon plus an AABB when there is no tight shape, when
	/// there are children or with STraitForceDisplayAABB. A multi-selection gets only an AABB, and
	/// hovering draws the same shapes in highlight styles unless playing. An inspector highlight
	/// adds its own coloured AABB independently.
	/// </summary>
	private void RenderBoundingBoxIndicator(GUILayout _canvasLayout)
	{
		if (IsSelected)
		{
			if (Canvas.SelectionCount == 1)
			{
				float margin = (Canvas.ItemConvexHullMargin?.value ?? 0f) / _canvasLayout.ClipScale;
				rect bbox = ((margin != 0f) ? GlobalBounds.Extrude(margin) : GlobalBounds);
				STraitBoundingBox bboxTrait = this as STraitBoundingBox;
				bool drawTightBB = bboxTrait != null && !HasFixedScreenSize;
				if (drawTightBB)
				{
					polygon poly = ((margin != 0f) ? bboxTrait.GetPolygon(ClientToChildMatrix, margin) : bboxTrait.OrientedBoundingBox);
					RenderPolygon(poly, SelectedStyle, _canvasLayout);
				}
				if (!drawTightBB || ((ChildElements?.Count > 0) ? true : false) || this is STraitForceDisplayAABB)
				{
					RenderBoundingBox(bbox, AABBSelectedStyle.Frame, _canvasLayout);
				}
			}
			else
			{
				float margin = (Canvas.ItemConvexHullHighlightMargin?.value ?? 0f) / _canvasLayout.ClipScale;
				rect bbox = ((margin != 0f) ? GlobalBounds.Extrude(margin) : GlobalBounds);
				RenderBoundingBox(bbox, AABBMultiSelectedStyle.Frame, _canvasLayout);
			}
		}
		else if (DrawHighlighted && !Canvas.IsSequencePlaying)
		{
			float margin = (Canvas.ItemConvexHullHighlightMargin?.value ?? 0f) / _canvasLayout.ClipScale;
			rect bbox = ((margin != 0f) ? GlobalBounds.Extrude(margin) : GlobalBounds);
			STraitBoundingBox bboxTrait = this as STraitBoundingBox;
			bool drawTightBB = bboxTrait != null && !HasFixedScreenSize;
			if (drawTightBB)
			{
				polygon poly = ((margin != 0f) ? bboxTrait.GetPolygon(ClientToChildMatrix, margin) : bboxTrait.OrientedBoundingBox);
				PolygonStyle style = (ForceHighlighted ? BoldHighlightedStyle : HighlightedStyle);
				RenderPolygon(poly, style, _canvasLayout);
			}
			if (!drawTightBB || ((ChildElements?.Count > 0) ? true : false) || this is STraitForceDisplayAABB)
			{
				RenderBoundingBox(bbox, AABBHighlightStyle.Frame, _canvasLayout);
			}
		}
		if (IsInspectorHighlighted && !Canvas.IsSequencePlaying)
		{
			Colour col = SequenceCanvas.InspectorSelectColour;
			RenderBoundingBox(GlobalBounds, AABBHighlightStyle.Frame, _canvasLayout, col);
		}
	}

	protected void RenderPolygon(polygon _polygon, PolygonStyle _style, GUILayout _canvasLayout)
	{
		polygon _geometry = _polygon;
		// Remaps polygon vertices, which the names below treat as top-left, top-right,
		// bottom-right, bottom-left. Mirroring X swaps left and right; mirroring Y then swaps top
		// and bottom. Both negative: {1,0,3,2} becomes {2,3,0,1}.
		int[] vertexOrder = ((FinalScaleX < 0f) ? new int[4] { 1, 0, 3, 2 } : new int[4] { 0, 1, 2, 3 });
		if (FinalScaleY < 0f)
		{
			int tmp = vertexOrder[0];
			vertexOrder[0] = vertexOrder[3];
			vertexOrder[3] = tmp;
			int tmp2 = vertexOrder[1];
			vertexOrder[1] = vertexOrder[2];
			vertexOrder[2] = tmp2;
		}
		// Rotation normalised and rounded: -90 gives 270 and 450 gives 90. Values below -360 stay
		// negative because C#'s % keeps the dividend's sign.
		int perceivedRot = (int)Math.Round((FinalRotation + 360f) % 360f);
		// The nine-slice frame path is used only for unskewed matrices under unmirrored parents;
		// the other cases fall through to corner and line drawing.
		if (!ClientToChildMatrix.Skewed() && !(ParentVars.ScaleX < 0f) && !(ParentVars.ScaleY < 0f))
		{
			if (FinalRotation != 0f)
			{
				// Exact right angles are absorbed into the vertex order. After the modulo they
				// leave 0, so the frame is drawn axis-aligned; a rotation that rounds to a
				// multiple of 90 is drawn axis-aligned too.
				switch (perceivedRot)
				{
				case 90:
				{
					int tmp2 = vertexOrder[0];
					vertexOrder[0] = vertexOrder[1];
					vertexOrder[1] = tmp2;
					tmp2 = vertexOrder[2];
					vertexOrder[2] = vertexOrder[3];
					vertexOrder[3] = tmp2;
					break;
				}
				case 180:
				{
					int tmp2 = vertexOrder[0];
					vertexOrder[0] = vertexOrder[2];
					vertexOrder[2] = tmp2;
					tmp2 = vertexOrder[1];
					vertexOrder[1] = vertexOrder[3];
					vertexOrder[3] = tmp2;
					break;
				}
				case 270:
				{
					int tmp2 = vertexOrder[0];
					vertexOrder[0] = vertexOrder[3];
					vertexOrder[3] = tmp2;
					tmp2 = vertexOrder[1];
					vertexOrder[1] = vertexOrder[2];
					vertexOrder[2] = tmp2;
					break;
				}
				}
				perceivedRot %= 90;
			}
			if (_style.Frame?.Frame.Valid == true)
			{
				// For other angles the polygon is unrotated and the frame is drawn rotated about
				// its centre instead, e.g. 120 degrees leaves 30.
				if (perceivedRot != 0)
				{
					polygon rotatedPolygon = new polygon(_geometry);
					rotatedPolygon.Rotate(0f - FinalRotation);
					_geometry = rotatedPolygon;
				}
				if (!_style.Frame.Frame.FrameTexture.IsLoaded)
				{
					// An unloaded texture schedules a single redraw on the next process tick; if
					// it is still unloaded then, the next render schedules another.
					WindowManager.OnProcess.DoOnce(delegate
					{
						Canvas.RequireRenderEditor = true;
					});
				}
				// Converts to pixels and offsets by half the frame size so the frame straddles the
				// edges. Frame width 16 at ClipScale 2 gives 4 canvas units, i.e. 8 px each side,
				// and areaw adds 16 px.
				float halfTopWidth = _style.Frame.Frame.Sizes[0].w / _canvasLayout.ClipScale * 0.5f;
				float halfTopHeight = _style.Frame.Frame.Sizes[0].h / _canvasLayout.ClipScale * 0.5f;
				point topleft = new point(_geometry.vertices[vertexOrder[0]].x - halfTopWidth, _geometry.vertices[vertexOrder[0]].y - halfTopHeight) * _canvasLayout.ClipScale;
				point bottomright = new point(_geometry.vertices[vertexOrder[2]].x - halfTopWidth, _geometry.vertices[vertexOrder[2]].y - halfTopHeight) * _canvasLayout.ClipScale;
				float areaw = bottomright.x - topleft.x + _style.Frame.Frame.Sizes[0].w;
				float areah = bottomright.y - topleft.y + _style.Frame.Frame.Sizes[0].h;
				// Draws the edge icon at the midpoint of each of the four sides, inset by half the
				// frame size, only when scaling is allowed.
				Action renderAxisInd = delegate
				{
					if (AllowScaleX || AllowScaleY)
					{
						float areaBottom = topleft.x + areaw * 0.5f - (float)_style.EdgeIcon.width * 0.5f;
						float areaRight = topleft.y + areah * 0.5f - (float)_style.EdgeIcon.height * 0.5f;
						float halfWidth = _style.Frame.Frame.Sizes[0].w * 0.5f;
						float halfHeight = _style.Frame.Frame.Sizes[0].h * 0.5f;
						Scene.DrawTexturedQuad(_style.EdgeIcon, new point(halfWidth + topleft.x - (float)_style.EdgeIcon.width * 0.5f, areaRight), _style.Line.ContentColour, _useBlendMatrix: false);
						Scene.DrawTexturedQuad(_style.EdgeIcon, new point(areaBottom, halfHeight + topleft.y - (float)_style.EdgeIcon.height * 0.5f), _style.Line.ContentColour, _useBlendMatrix: false);
						Scene.DrawTexturedQuad(_style.EdgeIcon, new point(topleft.x + areaw - (float)_style.EdgeIcon.width * 0.5f - halfWidth, areaRight), _style.Line.ContentColour, _useBlendMatrix: false);
						Scene.DrawTexturedQuad(_style.EdgeIcon, new point(areaBottom, topleft.y + areah - (float)_style.EdgeIcon.height * 0.5f - halfHeight), _style.Line.ContentColour, _useBlendMatrix: false);
					}
				};
				if (perceivedRot == 0)
				{
					_style.Frame.Frame.RenderFrame(topleft.x, topleft.y, areaw, areah, _style.Frame.ContentColour);
					if (_style.EdgeIcon != null)
					{
						renderAxisInd();
					}
				}
				else
				{
					point c = new point(topleft.x + areaw * 0.5f, topleft.y + areah * 0.5f);
					Scene.PushMatrix(Matrix4.CreateTranslation(0f - c.x, 0f - c.y, 0f) * Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(0f - FinalRotation)) * Matrix4.CreateTranslation(c.x, c.y, 0f));
					_style.Frame.Frame.RenderFrame(topleft.x, topleft.y, areaw, areah, _style.Frame.ContentColour);
					if (_style.EdgeIcon != null)
					{
						renderAxisInd();
					}
					Scene.PopMatrix();
				}
				return;
			}
		}
		// Fallback for skewed or mirrored cases and for styles without a frame; it needs both
		// corner and line styles, and draws nothing without them.
		if (!(_style.Corner?.Frame.Valid == true) || !(_style.Line?.Frame.Valid == true))
		{
			return;
		}
		float halfWidthSafety = _style.Corner.FrameTexture.width / _canvasLayout.ClipScale * 0.5f;
		float halfHeightSafety = _style.Corner.FrameTexture.height / _canvasLayout.ClipScale * 0.5f;
		float cornerw = _style.Corner.FrameTexture.width;
		float cornerh = _style.Corner.FrameTexture.height;
		point topleft2 = new point(_geometry.vertices[vertexOrder[0]].x - halfWidthSafety, _geometry.vertices[vertexOrder[0]].y - halfHeightSafety) * _canvasLayout.ClipScale;
		point topright = new point(_geometry.vertices[vertexOrder[1]].x - halfWidthSafety, _geometry.vertices[vertexOrder[1]].y - halfHeightSafety) * _canvasLayout.ClipScale;
		point bottomright2 = new point(_geometry.vertices[vertexOrder[2]].x - halfWidthSafety, _geometry.vertices[vertexOrder[2]].y - halfHeightSafety) * _canvasLayout.ClipScale;
		point bottomleft = new point(_geometry.vertices[vertexOrder[3]].x - halfWidthSafety, _geometry.vertices[vertexOrder[3]].y - halfHeightSafety) * _canvasLayout.ClipScale;
		point polyTopLeft = _geometry.vertices[vertexOrder[0]] * _canvasLayout.ClipScale;
		point polyTopRight = _geometry.vertices[vertexOrder[1]] * _canvasLayout.ClipScale;
		point polyBottomRight = _geometry.vertices[vertexOrder[2]] * _canvasLayout.ClipScale;
		point polyBottomLeft = _geometry.vertices[vertexOrder[3]] * _canvasLayout.ClipScale;
		if (!_style.Line.Frame.FrameTexture.IsLoaded || !_style.Corner.Frame.FrameTexture.IsLoaded)
		{
			WindowManager.OnProcess.DoOnce(delegate
			{
				Canvas.RequireRenderEditor = true;
			});
		}
		// Corner handles are drawn only when scaling is allowed and are rotated about their
		// centre. RotationDirectionFix reverses the angle under mirrored parents.
		Action<point> drawCornerHandle = delegate(point _p)
		{
			if (AllowScale)
			{
				if (perceivedRot != 0)
				{
					Scene.PushMatrix(Matrix4.CreateTranslation((0f - _p.x) - cornerw * 0.5f, (0f - _p.y) - cornerh * 0.5f, 0f) * Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-FinalRotation * (float)(int)RotationDirectionFix)) * Matrix4.CreateTranslation(_p.x + cornerw * 0.5f, _p.y + cornerh * 0.5f, 0f));
				}
				_style.Corner.Frame.RenderFrame(_p.x, _p.y, cornerw, cornerh, _style.Corner.ContentColour);
				if (perceivedRot != 0)
				{
					Scene.PopMatrix();
				}
			}
		};
		drawCornerHandle(topleft2);
		drawCornerHandle(topright);
		drawCornerHandle(bottomright2);
		drawCornerHandle(bottomleft);
		float h = _style.Line.FrameTexture.height;
		// Each edge is laid out along +x from _p and rotated by -dir around _p so it follows the
		// edge. It is shortened by a corner width and starts half a corner in, so it meets the
		// handles.
		Action<point, point> drawLine = delegate(point _p, point _p2)
		{
			float dir = (float)_p.Direction(_p2);
			float distance = (float)_p.Distance(_p2);
			if ((int)(dir + 0.5f) != 0)
			{
				Scene.PushMatrix(Matrix4.CreateTranslation(0f - _p.x, 0f - _p.y, 0f) * Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(0f - dir)) * Matrix4.CreateTranslation(_p.x, _p.y, 0f));
			}
			float yoffset = _p.y + h * -0.5f;
			_style.Line.Frame.RenderFrame(_p.x + cornerw * 0.5f, yoffset, distance - cornerw, h, _style.Line.ContentColour);
			if (AllowScaleX || AllowScaleY)
			{
				if (_style.EdgeIcon != null)
				{
					Scene.DrawTexturedQuad(_style.EdgeIcon, new point(_p.x + distance * 0.5f - (float)_style.EdgeIcon.width * 0.5f, yoffset + (_style.EdgeIconMargin?.value ?? 0f) - (float)_style.EdgeIcon.height * 0.5f), _style.Line.ContentColour, _useBlendMatrix: false);
				}
			}
			if ((int)(dir + 0.5f) != 0)
			{
				Scene.PopMatrix();
			}
		};
		drawLine(polyTopLeft, polyTopRight);
		drawLine(polyTopRight, polyBottomRight);
		drawLine(polyBottomRight, polyBottomLeft);
		drawLine(polyBottomLeft, polyTopLeft);
	}

	/// <summary>
	/// Normal items get a frame straddling the bbox edges, scaled like RenderPolygon. Fixed-size
	/// items get a fixed-pixel frame centred on the bbox: 32x32 at centre (10,5) with ClipScale 2
	/// gives (4,-6,32,32).
	/// </summary>
	protected virtual void RenderBoundingBox(rect _bbox, GUIStyle _frame, GUILayout _canvasLayout, Colour _col = null)
	{
		if (!_frame.Frame.FrameTexture.IsLoaded)
		{
			WindowManager.OnProcess.DoOnce(delegate
			{
				Canvas.RequireRenderEditor = true;
			});
		}
		Colour colour = _col ?? _frame.ContentColour;
		if (!HasFixedScreenSize)
		{
			float halfWidth = _frame.Frame.Sizes[0].w / _canvasLayout.ClipScale * 0.5f;
			float halfHeight = _frame.Frame.Sizes[0].h / _canvasLayout.ClipScale * 0.5f;
			point topleft = new point(_bbox.x - halfWidth, _bbox.y - halfHeight) * _canvasLayout.ClipScale;
			point bottomright = new point(_bbox.right - halfWidth, _bbox.bottom - halfHeight) * _canvasLayout.ClipScale;
			float areaw = bottomright.x - topleft.x + _frame.Frame.Sizes[0].w;
			float areah = bottomright.y - topleft.y + _frame.Frame.Sizes[0].h;
			_frame.Frame.RenderFrame(topleft.x, topleft.y, areaw, areah, colour);
		}
		else
		{
			point c = _bbox.Centre();
			float w = FixedScreenSize.x;
			float h = FixedScreenSize.y;
			rect r = new rect(c.x * _canvasLayout.ClipScale, c.y * _canvasLayout.ClipScale, w, h, includeZeroDimensions: true);
			r.x -= r.w * 0.5f;
			r.y -= r.h * 0.5f;
			_frame.Frame.RenderFrame(r.x, r.y, r.w, r.h, colour);
		}
	}

	/// <summary>
	/// Emits two triangles covering the full texture into the canvas batch for that texture. It is
	/// skipped for a null texture or a fully transparent blend colour, and the batch is left open
	/// for further quads.
	/// </summary>
	protected void RenderTexture(rect _contentarea, TextureRef _texture)
	{
		float left = _contentarea.x;
		float top = _contentarea.y;
		if (_texture != null && FinalBlendColor.alphaf > 0f)
		{
			float right = left + _contentarea.w;
			float bottom = top + _contentarea.h;
			PrimitiveBuilder<VertexFormatXYCUV> builder = Canvas.GetBuilder(_texture);
			builder.AddXYCUV(left, top, FinalBlendColor, 0f, 0f);
			builder.AddXYCUV(right, top, FinalBlendColor, 1f, 0f);
			builder.AddXYCUV(right, bottom, FinalBlendColor, 1f, 1f);
			builder.AddXYCUV(right, bottom, FinalBlendColor, 1f, 1f);
			builder.AddXYCUV(left, bottom, FinalBlendColor, 0f, 1f);
			builder.AddXYCUV(left, top, FinalBlendColor, 0f, 0f);
			builder.End(_close: false);
		}
	}

	protected void RenderVectorShape(rect _contentarea, GMShape _shape)
	{
		float x = _contentarea.x;
		float y = _contentarea.y;
		// Identity matrix, so the product equals the shape's view matrix for the content area.
		Matrix4 _eyeMatrix = new Matrix4(1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f);
		Matrix4 mat = Matrix4.Mult(_shape.adapter<GMShapeAdapter>().GetViewMatrix(x, y, _contentarea.w, _contentarea.h), _eyeMatrix);
		bool _solid = true;
		bool _wire = false;
		// Solid is the default, including when there is no canvas or the mode is unrecognised.
		if (Canvas != null)
		{
			switch (Canvas.VectorSpriteRenderMode)
			{
			case SequenceCanvas.eVectorSpriteRenderMode.Solid:
				_solid = true;
				_wire = false;
				break;
			case SequenceCanvas.eVectorSpriteRenderMode.Wireframe:
				_solid = false;
				_wire = true;
				break;
			case SequenceCanvas.eVectorSpriteRenderMode.SolidAndWireframe:
				_solid = true;
				_wire = true;
				break;
			}
		}
		ShapeRenderer.DrawShape(_shape, mat, FinalBlendTransform, _solid, _wire);
	}

	/// <summary>
	/// Every track an edit can touch: child tracks recursively, the item's own track and its parent
	/// track, without duplicates. Trackless items give an empty list.
	/// </summary>
	public virtual IEnumerable<ResourceBase> GetUndoControllers()
	{
		IList<ResourceBase> _res = new List<ResourceBase>();
		if (Track == null)
		{
			return _res;
		}
		Track.adapter<GMTrackAdapter>();
		SequenceHelper.GetAllChildTracksRecursive(Track, _res);
		_res.Add(Track);
		_res.AddXNull((ResourceBase)(((object)Track.parent) as SolbeTec.Resources.GMBaseTrack));
		return _res.Distinct();
	}

	/// <summary>
	/// The parent is the canvas item of the parent track. A track with no parent track on a nested
	/// canvas instead bubbles up to the item that hosts the nested canvas, looked up in the outer
	/// canvas. Returns null when no matching item exists.
	/// </summary>
	public static CanvasItem GetParentItem(CanvasItem _item)
	{
		SolbeTec.Resources.GMBaseTrack parentTrack = _item.Track;
		SequenceCanvas itemCanvas = _item.Canvas;
		parentTrack = parentTrack?.parent as SolbeTec.Resources.GMBaseTrack;
		if (parentTrack != null)
		{
			return itemCanvas.FindCanvasItem(parentTrack);
		}
		if (itemCanvas.ParentItemIfNested != null)
		{
			parentTrack = itemCanvas.ParentItemIfNested.Track;
			if (parentTrack != null)
			{
				itemCanvas = itemCanvas.ParentItemIfNested.Canvas;
				if (itemCanvas == null)
				{
					YYDebug.BreakDebugger("[ Sequences ] Bubble up to parent sequence failed, canvas is null");
					Log.WriteLine(eLog.Critical, "[ Sequences ] Bubble up to parent sequence failed, canvas is null");
					return null;
				}
				return itemCanvas.FindCanvasItem(parentTrack);
			}
		}
		return null;
	}

	/// <summary>
	/// Gives the global directions of the local X and Y axes by mapping (0,0), (100,0) and (0,100);
	/// the translation cancels out in the differences.
	/// </summary>
	public void GetAxes(out float xdir, out float ydir)
	{
		float x = 0f;
		float y = 0f;
		TransformGlobalToChild(ref x, ref y);
		point origin = new point(x, y);
		x = 100f;
		y = 0f;
		TransformGlobalToChild(ref x, ref y);
		point axis = new point(x, y);
		xdir = (float)origin.Direction(axis);
		x = 0f;
		y = 100f;
		TransformGlobalToChild(ref x, ref y);
		axis = new point(x, y);
		ydir = (float)origin.Direction(axis);
	}

	/// <summary>
	/// Zeroes the translation so only rotation and scale apply; this maps offsets, not positions.
	/// Under an unrotated parent at (500,0), the vector (10,0) stays (10,0).
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public void TransformGlobalToLocal(ref float x, ref float y)
	{
		Matrix4 mat = ClientToLocalMatrix;
		mat.M41 = 0f;
		mat.M42 = 0f;
		Transform(mat, ref x, ref y);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public void TransformGlobalToChild(ref float x, ref float y)
	{
		Transform(ClientToChildMatrix, ref x, ref y);
	}

	/// <summary>
	/// Treats (x,y,0,1) as a row vector times _matrix by placing it in the translation row; z is
	/// ignored and no perspective divide is done.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void Transform(Matrix4 _matrix, ref float x, ref float y)
	{
		Matrix4 point = new Matrix4(1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, x, y, 0f, 1f);
		point *= _matrix;
		x = point.M41;
		y = point.M42;
	}

	/// <summary>
	/// Fixed-size items hit within FixedScreenSize pixels of the bounds centre: 32x32 at ClipScale
	/// 2 is ±8 units. Leaf items with a box use the oriented polygon; others use GlobalBounds,
	/// which include children.
	/// </summary>
	public virtual bool PointWithinThis(float _x, float _y)
	{
		if (HasFixedScreenSize)
		{
			point c = GlobalBounds.Centre();
			float i = 0.5f / Canvas.Layout.ClipScale;
			float w = (float)FixedScreenSize.x * i;
			float h = (float)FixedScreenSize.y * i;
			float dx = Math.Abs(_x - c.x);
			float dy = Math.Abs(_y - c.y);
			return dx <= w && dy <= h;
		}
		if ((ChildElements?.Count ?? 0) == 0 && this is STraitBoundingBox hasBB)
		{
			return hasBB.OrientedBoundingBox.Hits(_x, _y);
		}
		return GlobalBounds.Contains(_x, _y);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool RectOverlapsThis(rect _r)
	{
		if ((ChildElements?.Count ?? 0) == 0 && this is STraitBoundingBox hasBB)
		{
			return hasBB.OrientedBoundingBox.Hits(_r);
		}
		return GlobalBounds.Overlaps(_r);
	}

	/// <summary>
	/// Marking Destroyed makes IsValid false for the inspector; the record handlers subscribed in
	/// the constructor are removed so the canvas stops calling this item.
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

	/// <summary>
	/// Combines the canvas, track and sequence hashes; items sharing all three, such as trackless
	/// items on one canvas, get equal hashes.
	/// </summary>
	public override int GetHashCode()
	{
		return (Canvas?.GetHashCode() ?? 0) ^ (Track?.GetHashCode() ?? 0) ^ (m_sequence?.GetHashCode() ?? 0);
	}

	/// <summary>
	/// Keeps the inspector's modified markers in step with pending deltas. Auto-record clears every
	/// marker and both tables, since deltas go into keyframes there. Otherwise the value and the
	/// channel bitmask for the parameter are updated, and the inspector is notified only when the
	/// mask changes.
	/// </summary>
	public void UpdateInspectorModifiedProps(string _paramName, int _channel, object _delta, bool _autoRecord)
	{
		if (_autoRecord)
		{
			if (m_modifiedTracks != null)
			{
				foreach (string key2 in m_modifiedTracks.Keys)
				{
					UpdateInspectorModifiedState(key2, modified: false);
				}
				m_modifiedTracks = null;
				m_deltaChanges = null;
			}
			return;
		}
		if (ms_tracknamePropertyMap == null)
		{
			BuildTrackPropertyLookup();
		}
		// Null, or a primitive that converts to 0, counts as no change; a failed conversion leaves
		// a non-null value counted as a change.
		bool isDefaultValue = _delta == null;
		if (_delta != null && _delta.GetType().IsPrimitive)
		{
			try
			{
				isDefaultValue = Convert.ToSingle(_delta) == 0f;
			}
			catch (System.Exception)
			{
			}
		}
		string key = _paramName + _channel;
		if (m_deltaChanges == null)
		{
			m_deltaChanges = new Dictionary<string, object>();
		}
		if (isDefaultValue)
		{
			m_deltaChanges.Remove(key);
		}
		else
		{
			m_deltaChanges[key] = _delta;
		}
		if (m_modifiedTracks == null)
		{
			m_modifiedTracks = new Dictionary<string, int>();
		}
		int chanMask = 0;
		m_modifiedTracks.TryGetValue(_paramName, out chanMask);
		int orig = chanMask;
		if (isDefaultValue)
		{
			// One bit per channel: an X delta of 5 gives 0b01, a Y delta of 3 gives 0b11, and X
			// back to 0 gives 0b10, which is still modified.
			chanMask &= ~(1 << _channel);
		}
		else
		{
			chanMask |= 1 << _channel;
		}
		// The delta value was stored above even when the mask is unchanged.
		if (chanMask == orig)
		{
			return;
		}
		if (chanMask == 0)
		{
			m_modifiedTracks.Remove(_paramName);
		}
		else
		{
			m_modifiedTracks[_paramName] = chanMask;
		}
		UpdateInspectorModifiedState(_paramName, chanMask != 0);
	}

	private void UpdateInspectorModifiedState(string _paramName, bool modified)
	{
		// Audio effect parameters mark a whole category; other names need a mapped property and
		// are otherwise ignored.
		if (_paramName.StartsWith("audioEffect_"))
		{
			InspectorManager.SetModifiedCategoryState(InspectableObject, _paramName, modified);
		}
		else if (ms_tracknamePropertyMap.TryGetValue(_paramName, out string propName))
		{
			InspectorManager.SetModifiedPropertyState(InspectableObject, propName, modified);
		}
	}

	protected void ApplyParameterDeltaChangeF(string _parameter, int _channel, ref float _value)
	{
		if (m_deltaChanges != null)
		{
			string key = _parameter + _channel;
			// The stored delta must be a float to apply; other types are skipped.
			if (m_deltaChanges.TryGetValue(key, out var ret) && ret is float)
			{
				_value += (float)ret;
			}
		}
	}

	protected void ApplyParameterDeltaChangeC(string _parameter, int _channel, ref Colour _value)
	{
		if (m_deltaChanges != null)
		{
			string key = _parameter + _channel;
			// Colour deltas must be uint and add with wrap-around to the packed value.
			if (m_deltaChanges.TryGetValue(key, out var ret) && ret is uint)
			{
				_value.Value += (uint)ret;
			}
		}
	}

	/// <summary>
	/// Scans classes implementing ICanvasItemInspectable for public instance properties declared on
	/// that class, mapping each InspectorModifiesTrack name to a property name. TryAdd keeps the
	/// first found per name, so of PositionX and PositionY only one represents "position".
	/// </summary>
	private void BuildTrackPropertyLookup()
	{
		ms_tracknamePropertyMap = new Dictionary<string, string>();
		foreach (TypeInfo ti in (from t in Assembly.GetCallingAssembly().DefinedTypes
			where t != null && t.IsClass && typeof(ICanvasItemInspectable).IsAssignableFrom(t)
			select t).ToList())
		{
			PropertyInfo[] properties = ti.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
			foreach (PropertyInfo pi in properties)
			{
				InspectorModifiesTrackAttribute attr = pi.GetCustomAttribute<InspectorModifiesTrackAttribute>();
				if (attr != null)
				{
					ms_tracknamePropertyMap.TryAdd(attr.TrackName, pi.Name);
				}
			}
		}
	}

	/// <summary>
	/// Shared style definitions looked up by style name; the tight styles feed RenderPolygon and
	/// the AABB ones feed RenderBoundingBox through their Frame.
	/// </summary>
	protected static readonly PolygonStyle SelectedStyle = new PolygonStyle("canvas_item_bounds_selected", "Alice/SelectedEdge.png");

	protected static readonly PolygonStyle HighlightedStyle = new PolygonStyle("canvas_item_bounds_highlight", null);

	protected static readonly PolygonStyle BoldHighlightedStyle = new PolygonStyle("canvas_item_bounds_bold_highlight", null);

	protected static readonly PolygonStyle AABBSelectedStyle = new PolygonStyle("canvas_item_aabb_selected", null);

	protected static readonly PolygonStyle AABBMultiSelectedStyle = new PolygonStyle("canvas_item_aabb_multiselected", null);

	protected static readonly PolygonStyle AABBHighlightStyle = new PolygonStyle("canvas_item_aabb_highlight", null);
}
