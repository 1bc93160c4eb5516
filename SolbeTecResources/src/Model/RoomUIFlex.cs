/*
 * Describes the UI tree nodes that carry flex layout settings or hide and lock state, all as
 * serialisable data members. Each layout property is stored with a Yoga enum, a FlexValue or a
 * float. Each one is read through GetValue and written through SetValueAndThrowChange, so a new
 * property should follow the same pattern. Visibility and locking are decided by UILockVis, which
 * IUILayerLockVis nodes such as GMRUIFolder forward to. It climbs the ResourceBase parent chain,
 * passes over parents that cannot be hidden or locked, and combines a node's own flag with the
 * nearest such node above it.
 */
using System;
using System.Runtime.Serialization;
using static SolbeTec.Core.Utils.Yoga;

namespace SolbeTec.Resources
{
	/// <summary>The flex layout a UI container gives its children (the layout library's style of a container).</summary>
	public interface IFlexCommon
	{
		/// <summary>
		/// The container-side style, matched one for one by GMRFlexContainer's data members; a
		/// panel's own size and its place in its parent are in GMRFlexPanel instead.
		/// </summary>
		YGFlexDirection flexDirection { get; set; }
		YGWrap flexWrap { get; set; }
		YGDirection layoutDirection { get; set; }
		YGJustify justifyContent { get; set; }
		YGAlign alignItems { get; set; }
		/// <summary>
		/// As in CSS flexbox, this places the lines of a wrapping container, so it only has an
		/// effect when flexWrap lets items wrap.
		/// </summary>
		YGAlign alignContent { get; set; }
		FlexValue paddingTop { get; set; }
		FlexValue paddingRight { get; set; }
		FlexValue paddingBottom { get; set; }
		FlexValue paddingLeft { get; set; }
		/// <summary>
		/// Fixed spacing between rows and between columns of children, a plain float with no unit
		/// choice unlike padding; both start at zero in GMRFlexContainer.
		/// </summary>
		float gapRow { get; set; }
		float gapColumn { get; set; }
	}

	/// <summary>A node of the UI tree that can be hidden and locked in the editor (layers, folders, the UI root).</summary>
	public interface IUILayerLockVis
	{
		/// <summary>
		/// The node's own flags only; a node above can still hide or lock it, which IsVisible and
		/// the Get...State methods take into account.
		/// </summary>
		bool locked { get; set; }
		bool visible { get; set; }
		/// <summary>Visible only when it and every node above it is.</summary>
		bool IsVisible { get; }
		/// <summary>Its own visibility; _deactivated when a node above it hides it anyway.</summary>
		bool GetVisibleState(out bool _deactivated);
		/// <summary>Its own lock; _deactivated when a node above it locks it anyway.</summary>
		bool GetLockedState(out bool _deactivated);
	}

	/// <summary>The state a UI node inherits from the lockable/hideable nodes above it.</summary>
	internal static class UILockVis
	{
		/// <summary>
		/// Nearest ancestor that can be hidden or locked, starting at the parent rather than the
		/// node; parents of other types are skipped, so a grandparent is returned when only it
		/// implements IUILayerLockVis, and null means none up to the root.
		/// </summary>
		public static IUILayerLockVis Above(ResourceBase _res)
		{
			for (ResourceBase r = _res.parent; r != null; r = r.parent) if (r is IUILayerLockVis lv) return lv;
			return null;
		}

		/// <summary>
		/// Recursive through Above: the node's own flag and, if something is above, that node's
		/// IsVisible, which does the same in turn, so one hidden node anywhere above hides all
		/// below; the cast throws unless _res implements IUILayerLockVis.
		/// </summary>
		public static bool IsVisible(ResourceBase _res) => ((IUILayerLockVis)_res).visible && (Above(_res)?.IsVisible ?? true);
		/// <summary>
		/// Unlike IsVisible, this starts at the node itself and is true as soon as any lockable
		/// node on the way up is locked.
		/// </summary>
		public static bool IsLocked(ResourceBase _res)
		{
			for (ResourceBase r = _res; r != null; r = r.parent) if (r is IUILayerLockVis lv && lv.locked) return true;
			return false;
		}

		/// <summary>
		/// Returns the node's own flag so the editor can show what was set. E.g. a hidden folder A
		/// holding a visible folder B holding this visible node: B.IsVisible is false through A, so
		/// this returns true with _deactivated true.
		/// </summary>
		public static bool GetVisibleState(ResourceBase _res, out bool _deactivated)
		{
			_deactivated = !(Above(_res)?.IsVisible ?? true);
			return ((IUILayerLockVis)_res).visible;
		}

		/// <summary>
		/// The cast back to ResourceBase holds because Above only returns parents of that type;
		/// IsLocked then checks that node and everything above it, so _deactivated is true when any
		/// lockable ancestor is locked, whatever this node's own flag.
		/// </summary>
		public static bool GetLockedState(ResourceBase _res, out bool _deactivated)
		{
			var above = Above(_res);
			_deactivated = above != null && IsLocked((ResourceBase)above);
			return ((IUILayerLockVis)_res).locked;
		}
	}

	/// <summary>A UI container that lays its children out with the flex layout (UI layers and flex panels).</summary>
	[DataContract]
	public abstract class GMRFlexContainer : GMRUIContainer, IFlexCommon
	{
		/// <summary>
		/// A new container lays children out in a column without wrapping, takes its direction from
		/// its parent, packs children at the start and stretches them across.
		/// </summary>
		private YGFlexDirection m_flexDirection = YGFlexDirection.YGFlexDirectionColumn;
		[DataMember] public YGFlexDirection flexDirection { get { return GetValue(m_flexDirection); } set { SetValueAndThrowChange(value, ref m_flexDirection); } }
		private YGWrap m_flexWrap = YGWrap.YGWrapNoWrap;
		[DataMember] public YGWrap flexWrap { get { return GetValue(m_flexWrap); } set { SetValueAndThrowChange(value, ref m_flexWrap); } }
		private YGDirection m_layoutDirection = YGDirection.YGDirectionInherit;
		[DataMember] public YGDirection layoutDirection { get { return GetValue(m_layoutDirection); } set { SetValueAndThrowChange(value, ref m_layoutDirection); } }
		private YGJustify m_justifyContent = YGJustify.YGJustifyFlexStart;
		[DataMember] public YGJustify justifyContent { get { return GetValue(m_justifyContent); } set { SetValueAndThrowChange(value, ref m_justifyContent); } }
		private YGAlign m_alignItems = YGAlign.YGAlignStretch;
		[DataMember] public YGAlign alignItems { get { return GetValue(m_alignItems); } set { SetValueAndThrowChange(value, ref m_alignItems); } }
		private YGAlign m_alignContent = YGAlign.YGAlignFlexStart;
		[DataMember] public YGAlign alignContent { get { return GetValue(m_alignContent); } set { SetValueAndThrowChange(value, ref m_alignContent); } }
		private FlexValue m_paddingTop = new FlexValue();
		[DataMember] public FlexValue paddingTop { get { return GetValue(m_paddingTop); } set { SetValueAndThrowChange(value, ref m_paddingTop); } }
		private FlexValue m_paddingRight = new FlexValue();
		[DataMember] public FlexValue paddingRight { get { return GetValue(m_paddingRight); } set { SetValueAndThrowChange(value, ref m_paddingRight); } }
		private FlexValue m_paddingBottom = new FlexValue();
		[DataMember] public FlexValue paddingBottom { get { return GetValue(m_paddingBottom); } set { SetValueAndThrowChange(value, ref m_paddingBottom); } }
		private FlexValue m_paddingLeft = new FlexValue();
		[DataMember] public FlexValue paddingLeft { get { return GetValue(m_paddingLeft); } set { SetValueAndThrowChange(value, ref m_paddingLeft); } }
		private float m_gapRow;
		[DataMember] public float gapRow { get { return GetValue(m_gapRow); } set { SetValueAndThrowChange(value, ref m_gapRow); } }
		private float m_gapColumn;
		[DataMember] public float gapColumn { get { return GetValue(m_gapColumn); } set { SetValueAndThrowChange(value, ref m_gapColumn); } }
	}

	/// <summary>A folder of the UI tree: groups UI layers (and other folders), hiding or locking them together.</summary>
	[DataContract]
	public class GMRUIFolder : GMRUIContainer, IUILayerLockVis
	{
		/// <summary>
		/// A new folder starts shown and unlocked.
		/// </summary>
		private bool m_visible = true;
		[DataMember]
		public bool visible { get { return GetValue(m_visible); } set { SetValueAndThrowChange(value, ref m_visible); } }
		private bool m_locked;
		[DataMember]
		public bool locked { get { return GetValue(m_locked); } set { SetValueAndThrowChange(value, ref m_locked); } }

		/// <summary>
		/// These hand the folder to UILockVis, whose casts to IUILayerLockVis and ResourceBase
		/// always hold for a folder.
		/// </summary>
		public bool IsVisible => UILockVis.IsVisible(this);
		public bool GetVisibleState(out bool _deactivated) => UILockVis.GetVisibleState(this, out _deactivated);
		public bool GetLockedState(out bool _deactivated) => UILockVis.GetLockedState(this, out _deactivated);

		/// <summary>Folders hold layers and other folders.</summary>
		public override bool AcceptsChildType(Type _type) => typeof(GMRUILayer).IsAssignableFrom(_type) || typeof(GMRUIEffectLayer).IsAssignableFrom(_type) || typeof(GMRUIFolder).IsAssignableFrom(_type);
	}

	/// <summary>
	/// A box of a UI layer's flex layout: its size and limits, its place in its parent (position, margins, grow and
	/// shrink) and, as a container, how it lays out the items and panels inside it.
	/// </summary>
	[DataContract]
	public class GMRFlexPanel : GMRFlexContainer
	{
		/// <summary>
		/// Auto width and height let the layout size the panel from its content and its parent; the
		/// 0 is only carried along with the Auto unit.
		/// </summary>
		private FlexValue m_width = new FlexValue(0f, eYGUnit.Auto);
		[DataMember] public FlexValue width { get { return GetValue(m_width); } set { SetValueAndThrowChange(value, ref m_width); } }
		private FlexValue m_height = new FlexValue(0f, eYGUnit.Auto);
		[DataMember] public FlexValue height { get { return GetValue(m_height); } set { SetValueAndThrowChange(value, ref m_height); } }
		private FlexValue m_minWidth = new FlexValue();
		[DataMember] public FlexValue minWidth { get { return GetValue(m_minWidth); } set { SetValueAndThrowChange(value, ref m_minWidth); } }
		private FlexValue m_minHeight = new FlexValue();
		[DataMember] public FlexValue minHeight { get { return GetValue(m_minHeight); } set { SetValueAndThrowChange(value, ref m_minHeight); } }
		private FlexValue m_maxWidth = new FlexValue();
		[DataMember] public FlexValue maxWidth { get { return GetValue(m_maxWidth); } set { SetValueAndThrowChange(value, ref m_maxWidth); } }
		private FlexValue m_maxHeight = new FlexValue();
		[DataMember] public FlexValue maxHeight { get { return GetValue(m_maxHeight); } set { SetValueAndThrowChange(value, ref m_maxHeight); } }

		/// <summary>
		/// A relative panel stays in the flow and the position offsets shift it from its laid-out
		/// place; an absolute panel leaves the flow and is placed by the offsets against its
		/// parent.
		/// </summary>
		private YGPositionType m_positionType = YGPositionType.YGPositionTypeRelative;
		[DataMember] public YGPositionType positionType { get { return GetValue(m_positionType); } set { SetValueAndThrowChange(value, ref m_positionType); } }
		private FlexValue m_positionTop = new FlexValue();
		[DataMember] public FlexValue positionTop { get { return GetValue(m_positionTop); } set { SetValueAndThrowChange(value, ref m_positionTop); } }
		private FlexValue m_positionRight = new FlexValue();
		[DataMember] public FlexValue positionRight { get { return GetValue(m_positionRight); } set { SetValueAndThrowChange(value, ref m_positionRight); } }
		private FlexValue m_positionBottom = new FlexValue();
		[DataMember] public FlexValue positionBottom { get { return GetValue(m_positionBottom); } set { SetValueAndThrowChange(value, ref m_positionBottom); } }
		private FlexValue m_positionLeft = new FlexValue();
		[DataMember] public FlexValue positionLeft { get { return GetValue(m_positionLeft); } set { SetValueAndThrowChange(value, ref m_positionLeft); } }

		private FlexValue m_marginTop = new FlexValue();
		[DataMember] public FlexValue marginTop { get { return GetValue(m_marginTop); } set { SetValueAndThrowChange(value, ref m_marginTop); } }
		private FlexValue m_marginRight = new FlexValue();
		[DataMember] public FlexValue marginRight { get { return GetValue(m_marginRight); } set { SetValueAndThrowChange(value, ref m_marginRight); } }
		private FlexValue m_marginBottom = new FlexValue();
		[DataMember] public FlexValue marginBottom { get { return GetValue(m_marginBottom); } set { SetValueAndThrowChange(value, ref m_marginBottom); } }
		private FlexValue m_marginLeft = new FlexValue();
		[DataMember] public FlexValue marginLeft { get { return GetValue(m_marginLeft); } set { SetValueAndThrowChange(value, ref m_marginLeft); } }

		/// <summary>
		/// A new panel does not grow into free space (flexGrow 0) but may shrink when space runs
		/// short (flexShrink 1).
		/// </summary>
		private float m_flexGrow;
		[DataMember] public float flexGrow { get { return GetValue(m_flexGrow); } set { SetValueAndThrowChange(value, ref m_flexGrow); } }
		private float m_flexShrink = 1f;
		[DataMember] public float flexShrink { get { return GetValue(m_flexShrink); } set { SetValueAndThrowChange(value, ref m_flexShrink); } }
		/// <summary>
		/// Auto defers to the parent container's alignItems for this panel's cross-axis placement.
		/// </summary>
		private YGAlign m_alignSelf = YGAlign.YGAlignAuto;
		[DataMember] public YGAlign alignSelf { get { return GetValue(m_alignSelf); } set { SetValueAndThrowChange(value, ref m_alignSelf); } }
		private bool m_clipContent;
		/// <summary>Children are drawn only inside the panel's box.</summary>
		[DataMember] public bool clipContent { get { return GetValue(m_clipContent); } set { SetValueAndThrowChange(value, ref m_clipContent); } }
	}
}
