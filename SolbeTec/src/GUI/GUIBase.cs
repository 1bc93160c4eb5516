/*
 * Implements the base gadget of a GUI tree: each gadget keeps a parent link and three child lists,
 * and layout, drawing, hit-testing, search and binding all recurse through them. UpdateLayout
 * computes the relative and absolute rectangles top-down, and Draw, hit-testing and bounds
 * collection read those results later, so layout must be up to date before a frame is drawn or
 * input is routed. Render walks the tree through a RenderEvent callback, and can draw a subtree
 * into a cached texture that is reused until RequireRender, which propagates upward, asks for a
 * redraw. Input arrives as method calls that search the tree from the topmost child down and raise
 * weak events, many of them allocated lazily in indexed slots. The last part binds a gadget either
 * to an inspectable with several target objects and undo support, or to one model object's
 * property found by reflection, and keeps gadget and data in step in both directions.
 */
namespace SolbeTec.GUI
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;
    using global::Core.CoreOS.Graphics;
    using global::Core.CoreOS.Input;
    using global::Core.CoreOS.System;
    using GUI.Gadgets;
    using GUI.Layout;
    using GUI.Styles;
    using Graphics;
    using Inspector;
    using KeyboardShortcuts;
    using Plugins;
    using Resources;
    using Core.Utils;

    public partial class GUIBase : GUIStyle, ILayoutOwner, IShortcutContext
    {
        /// <summary>
        /// Clipped children: laid out inside this gadget's clip area, scaled by the layout's
        /// ClipScale and moved by the negative scroll offsets, drawn inside the clip rect before
        /// ChildWindows, and hit-tested only while the mouse is over this gadget. They share that
        /// coordinate space with ChildWindows.
        /// </summary>
        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        public List<GUIBase> ChildGadgets;
        /// <summary>
        /// Clipped child windows, in the same space as ChildGadgets but drawn after them and
        /// hit-tested before them. List order is stacking order: the last entry is drawn last and
        /// checked first, and Window2Front and Window2Back reorder the list to raise or lower a
        /// window.
        /// </summary>
        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        public List<GUIBase> ChildWindows;
        /// <summary>
        /// Attached gadgets, laid out in the content area and given the clip rect that came from
        /// above rather than this gadget's own clip. They are drawn after the clipped children
        /// under only the content translation, they are hit-tested even when the mouse is outside
        /// this gadget, and they are the only children CalculateBounds includes.
        /// </summary>
        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        public List<GUIBase> Gadgets;//field must be assigned, because it's not a fixed with layouts, but dynamic with children

        /// <summary>
        /// Bit set behind several boolean properties below, such as HandleMouseEvents and
        /// AllowRender. The constructor starts it at HandleMouseEvents, AllowRender and
        /// AllowClientRenderEvent. IgnoreViewCheck, NoClipping and BlockApplyToBoundProperty are
        /// read directly from it by drawing and binding code.
        /// </summary>
        public eGUIFlags GUIFlags;
        public eSystemFlags SysFlags;
        /// <summary>
        /// Its Name is the key FindGadget matches against, and it is added to error logs. It may be
        /// null, and every reader here checks for that first.
        /// </summary>
        public LayoutID LayoutID;
        public List<LayoutInstanceID> SubLayouts = null;
        /// <summary>
        /// Backing field for ContextMenu. The menu is also searched by FindGadget, FindGadgets and
        /// TraverseGadgets, as if it were a child.
        /// </summary>
        ContextMenu m_gadgetContextMenu = null;
        public object Tag;

        /// <summary>
        /// Any object. FindOwnerModule walks up the parents looking for the first owner that
        /// implements IProvideIDE.
        /// </summary>
        private object m_owner;
        private bool m_bFlowFocusAccept;
        private bool m_bFlowLoop;
        /// <summary>
        /// Backing field for Deactivated. DeactivateRecursively compares against it directly, so
        /// subtrees whose root already has the wanted state are skipped.
        /// </summary>
        protected bool m_deactivated;

        #region Inspectable Member Variables
        /// <summary>
        /// Property read and written by the binding code. BindObjectProperty sets it for model
        /// objects, and SetFromInspectableProperty swaps in the inspectable's attached property for
        /// one call, so overrides of SetFromBoundProperty see whichever binding is currently
        /// pushing a value.
        /// </summary>
        protected System.Reflection.PropertyInfo m_bindProperty;
        /// <summary>
        /// Non-null means this gadget is bound to an inspectable. Retrieval, applying and undo all
        /// return early while it is null.
        /// </summary>
        SolbeTec.Inspector.InspectableAttribute m_boundInspectable;
        /// <summary>
        /// Last coalesce state pushed to the gadget. UpdateInspectorCoalesceState notifies the
        /// gadget only when this changes, and EndUndoableBoundInspectable compares against it to
        /// decide whether an edit changed anything.
        /// </summary>
        protected eInspectorCoalesceState m_inspectableState;
        /// <summary>
        /// Objects the bound inspectable reads and writes. Binding starts it as a one-element list,
        /// SetInspectableTargets replaces it, CoalesceInspectables extends it, and it is null when
        /// unbound.
        /// </summary>
        protected List<object> InspectableInvocationTargets;
        /// <summary>
        /// Re-entry guard. It is raised while this gadget writes to its targets or displays a
        /// target value, so the value-changed and inspector-update callbacks that follow do not
        /// write the value back again.
        /// </summary>
        protected bool m_ignoreInspectableChanged;
        #endregion

        /// <summary>
        /// Tint used when compositing the cached texture. A colour whose Value is 0 makes
        /// RenderWithRenderTarget skip compositing entirely.
        /// </summary>
        private Colour m_renderTargetColour;

        /// <summary>
        /// Cached texture for UseRenderTarget. Its sides are powers of two, it is replaced only
        /// when too small (never shrunk), and Destroy disposes it.
        /// </summary>
        protected TextureRef m_RenderTarget;
        /// <summary>
        /// Backing field for RequireRender.
        /// </summary>
        private bool m_requireRender;

        /// <summary>
        /// Raw parent link. The root walk and window search read this field directly, and Destroy
        /// clears it.
        /// </summary>
        private GUIBase m_parent;
        /// <summary>
        /// Optional override returned by FocusParent; when null, FocusParent falls back to parent.
        /// </summary>
        private GUIBase m_focusParent;
        /// <summary>
        /// Set by RemoveGadget when a clipped child leaves. The next UpdateLayout then recalculates
        /// the child area even if no remaining child changed, and clears the flag.
        /// </summary>
        private bool m_childRemoved;

        /// <summary>
        /// These read the desktop from FindDesktop, so a desktop must be reachable either through
        /// the root's link or as DesktopManager.Current.
        /// </summary>
        public Dpi DesktopDPI => FindDesktop().DpiX;
        public virtual float DPIPixelToScreenConversion => FindDesktop().DpiXFactor;
        public float ScreenToDPIPixelConversion => FindDesktop().DpiXReciprocal;

        /// <summary>
        /// Prefers the desktop linked from the root of this gadget's tree. It falls back to the
        /// global current desktop, which may not be the one a detached gadget will later appear on.
        /// </summary>
        public Desktop FindDesktop() => Desktop ?? DesktopManager.Current;

        /// <summary>
        /// Only the root of the tree can supply a desktop. If the root does not implement
        /// IDesktopLinkGadget, this is null; AddWindow clears the link on linked gadgets that get
        /// nested, so only roots hold one.
        /// </summary>
        public Desktop Desktop
        {
            get
            {
                if (DisplayTreeRootGadget is IDesktopLinkGadget desktopLinkGadget)
                {
                    return desktopLinkGadget.DesktopLink;
                }

                return null;
            }
        }

        /// <summary>
        /// Climbs the parent links to the topmost gadget, which is this gadget itself when it has
        /// no parent. Each loop pass steps up to three levels, with the same result as stepping one
        /// level at a time. A cycle in the parent links would keep the loop running.
        /// </summary>
        public GUIBase DisplayTreeRootGadget
        {
            get
            {
                GUIBase gadget = this;
                GUIBase currentParent = gadget.m_parent;
                while (currentParent != null)
                {
                    gadget = currentParent;
                    currentParent = gadget.m_parent;
                    if (currentParent != null)
                    {
                        gadget = currentParent;
                        currentParent = gadget.m_parent;
                        if (currentParent != null)
                        {
                            gadget = currentParent;
                            currentParent = gadget.m_parent;
                        }
                    }
                }
                return gadget;
            }
        }

        public LayoutInstanceID OwnerLayout { get; set; }

        /// <summary>
        /// Assigning the same menu does nothing. The old menu is detached after the field already
        /// holds the new one, and the new menu is not attached here; Destroy assigns null to detach
        /// the current menu.
        /// </summary>
        public ContextMenu ContextMenu
        {
            get
            {
                return m_gadgetContextMenu;
            }
            set
            {
                if (value != m_gadgetContextMenu)
                {
                    ContextMenu temp = m_gadgetContextMenu;
                    m_gadgetContextMenu = value;
                    if (temp != null)
                    {
                        temp.DetachFromGadget(this);
                    }
                }
            }
        }

        /// <summary>
        /// Uses reference comparison, because both sides are object. OnSetOwner fires only when the
        /// owner actually changes, and it fires after the field is updated.
        /// </summary>
        public object Owner
        {
            get
            {
                return m_owner;
            }
            set
            {
                if (m_owner != value)
                {
                    m_owner = value;
                    if (OnSetOwner.HasListeners)
                    {
                        OnSetOwner.Throw(value);
                    }
                }
            }
        }

        /// <summary>
        /// Used for flow navigation: a gadget takes part only while it is enabled, active and not
        /// destroyed.
        /// </summary>
        internal bool IsFlowVisible
        {
            get
            {
                return !Disabled && !Deactivated && !Destroyed;
            }
        }

        #region CSS Properties
        #region Flow
        [CSS("accepts_flow", "whether this gadget accepts flow.", eCSSMode.Style)]
        public virtual bool AcceptsFlow { get; set; }

        [CSS("flow_index", "The flow index of this gadget in the container.", eCSSMode.Style)]
        public byte FlowIndex { get; set; }

        [CSS("override_flow_control", "override standard flwo control with overrideflowindex", eCSSMode.Style)]
        public bool OverrideFlowControl { get; set; }

        [CSS("override_flow_index", "The flow index of this gadget within whatever parent has set override_flow_control.", eCSSMode.Style)]
        public int OverrideFlowIndex { get; set; } = int.MaxValue;

        [CSS("override_flow_key", "Whether this gadget overrides the flow key.", eCSSMode.Style)]
        protected virtual bool OverridesFlowKey { get; set; }

        [CSS("flow_focus_accept", "when true, flow focus is required for flow accept key to trigger", eCSSMode.Style)]
        public bool FlowFocusAccept
        {
            get { return m_bFlowFocusAccept; }
            set { m_bFlowFocusAccept = value; }
        }


        [CSS("flow_loop", "when true, flow loops from end to beginning again on this gadget, rather than jumping to next gadget", eCSSMode.Style)]
        public bool FlowLoop
        {
            get { return m_bFlowLoop; }
            set { m_bFlowLoop = value; }
        }
        #endregion

        /// <summary>
        /// Clearing the flag also unbinds the current inspectable on this gadget and on every
        /// child. Setting it binds nothing by itself; it only lets a later BindInspectable go
        /// ahead.
        /// </summary>
        [CSS("bind_inspector", "whether this gadget allows binding to inspectable elements", eCSSMode.Style)]
        public bool AllowInspectableBinding
        {
            get => GUIFlags.HasFlag(eGUIFlags.AllowInspectableBinding);
            set
            {
                if (value)
                {
                    GUIFlags |= eGUIFlags.AllowInspectableBinding;
                    return;
                }
                GUIFlags &= ~eGUIFlags.AllowInspectableBinding;
                UnbindInspectable();
            }
        }

        #region Tooltip
        /// <summary>
        /// Created lazily by the tooltip setters and SetCustomTooltip, but attached to ToolTip only
        /// by the two caption setters. Its presence alone lets FindMouseOverGadget return this
        /// gadget even when it does not handle mouse events.
        /// </summary>
        public ToolTipInfo ToolTipInfo { get; private set; }

        [CSS("show_delay_ms", "the time to wait for before showing a tool tip in milliseconds", eCSSMode.Style)]
        public float ToolTipShowDelay { get; set; }

        [CSS("tooltip", "The tool tip caption to display when hovering over the gadget", eCSSMode.Style)]
        public virtual string ToolTipCaption
        {
            get
            {
                if (ToolTipInfo == null)
                {
                    return "";
                }
                return ToolTipInfo.Caption;
            }
            set
            {
                // An empty caption drops the tooltip only when no localisation caption is set, so
                // a localised tooltip survives clearing the plain caption. Any non-empty caption
                // creates the info if needed and attaches it once.
                if (string.IsNullOrEmpty(value))
                {
                    if (ToolTipInfo != null && string.IsNullOrEmpty(ToolTipLocalisationCaption))
                    {
                        ToolTip.DetachFromGadget(this, ToolTipInfo);
                        ToolTipInfo = null;
                    }
                }
                else
                {
                    if (ToolTipInfo == null)
                    {
                        ToolTipInfo = new ToolTipInfo();
                    }
                    if (!ToolTipInfo.Attached)
                    {
                        ToolTip.AttachToGadget(this, ToolTipInfo);
                    }
                }
                // Reached from both branches. When the info survives an empty value, the stored
                // caption becomes that empty value.
                if (ToolTipInfo != null)
                {
                    ToolTipInfo.Caption = value;
                }
            }
        }

        [CSS("tooltip_style", "style to use for tool tip; applied on top of default tooltip style", eCSSMode.Style)]
        public string ToolTipStyle { get; set; }

        [CSS("localise_tooltip", "The localised tool tip caption to display when hovering over the gadget", eCSSMode.Style)]
        public virtual string ToolTipLocalisationCaption
        {
            get
            {
                if (ToolTipInfo == null)
                {
                    return "";
                }
                return ToolTipInfo.LocalisationCaption;
            }
            set
            {
                // An empty value detaches and drops the info only when a localisation caption was
                // set before. Otherwise the info stays, and its localisation caption is set to the
                // empty value below.
                if (string.IsNullOrEmpty(value))
                {
                    if (ToolTipInfo != null && !string.IsNullOrEmpty(ToolTipLocalisationCaption))
                    {
                        ToolTip.DetachFromGadget(this, ToolTipInfo);
                        ToolTipInfo = null;
                    }
                }
                else
                {
                    if (ToolTipInfo == null)
                    {
                        ToolTipInfo = new ToolTipInfo();
                    }
                    if (!ToolTipInfo.Attached)
                    {
                        ToolTip.AttachToGadget(this, ToolTipInfo);
                    }
                }
                if (ToolTipInfo != null)
                {
                    ToolTipInfo.LocalisationCaption = value;
                }
            }
        }

        public virtual string ToolTipDescription
        {
            get
            {
                return ToolTipInfo?.Description;
            }
            set
            {
                // Descriptions and arguments create the info without attaching it, so they show
                // only once a caption setter attaches it. Passing null while no info exists
                // creates nothing.
                if (value != null && ToolTipInfo == null)
                {
                    ToolTipInfo = new ToolTipInfo();
                }
                if (ToolTipInfo != null)
                {
                    ToolTipInfo.Description = value;
                }
            }
        }

        [CSS("localise_tooltip_description", "The localised tool tip caption to display when hovering over the gadget", eCSSMode.Style)]
        public virtual string ToolTipLocalisationDescription
        {
            get
            {
                return ToolTipInfo?.LocalisationDescription;
            }
            set
            {
                if (value != null && ToolTipInfo == null)
                {
                    ToolTipInfo = new ToolTipInfo();
                }
                if (ToolTipInfo != null)
                {
                    ToolTipInfo.LocalisationDescription = value;
                }
            }
        }

        public virtual string[] ToolTipLocalisationArguments
        {
            get
            {
                return ToolTipInfo?.LocalisationArguments;
            }
            set
            {
                if (value != null && ToolTipInfo == null)
                {
                    ToolTipInfo = new ToolTipInfo();
                }
                if (ToolTipInfo != null)
                {
                    ToolTipInfo.LocalisationArguments = value;
                }
            }
        }
        #endregion

        [CSS("type", "sets the type of control this is", eCSSMode.Style)]
        public string Type { get; protected set; }

        [CSS("bind_property", "sets a property name for binding to this gadget, in some way...", eCSSMode.Style)]
        public string BindPropertyName { get; set; }

        [CSS("help_tag", "help documentation identifier", eCSSMode.Style)]
        public string HelpTag { get; set; }

        [CSS("deactivated_style", "The style to apply when the gadget gets deactivated", eCSSMode.Style)]
        public string DeactivatedStyle { get; set; }

        [CSS("reactivated_style", "The style to apply when the gadget gets reactivated", eCSSMode.Style)]
        public string ReactivatedStyle { get; set; }

        /// <summary>
        /// The chosen style replaces StyleName outright. Reactivating with no ReactivatedStyle
        /// leaves the deactivated style in place, and OnDeactivatedChange fires after the style
        /// switch.
        /// </summary>
        [CSS("deactivated", "Whether this is deactivated or not.", eCSSMode.Style)]
        public virtual bool Deactivated
        {
            get
            {
                return m_deactivated;
            }
            set
            {
                if (m_deactivated != value)
                {
                    m_deactivated = value;
                    if (value && !string.IsNullOrEmpty(DeactivatedStyle))
                    {
                        StyleName = DeactivatedStyle;
                    }
                    else if (!value && !string.IsNullOrEmpty(ReactivatedStyle))
                    {
                        StyleName = ReactivatedStyle;
                    }

                    if (OnDeactivatedChange.HasListeners)
                    {
                        OnDeactivatedChange.Throw(value);
                    }
                }
            }
        }

        /// <summary>
        /// Recurses only when this gadget's state actually changes, so a child whose state differs
        /// under an already matching parent is not reached. It walks Gadgets and ChildGadgets but
        /// not ChildWindows.
        /// </summary>
        public void DeactivateRecursively(bool value)
        {
            if(m_deactivated!=value)
            {
                Deactivated = value;
                foreach (var g in Gadgets)
                {
                    g.DeactivateRecursively(value);
                }
                foreach (var g in ChildGadgets)
                {
                    g.DeactivateRecursively(value);
                }
            }
        }
        #endregion

        #region Gadget Binding variables
        public object Inspectable { get; set; }

        public InspectableAttribute BoundInspectable => m_boundInspectable;

        /// <summary>
        /// The resource adapter, the resource, or the plain object set by BindObjectProperty; it is
        /// null when unbound.
        /// </summary>
        public IChangeable BoundObject { get; protected set; }
        #endregion

        [CSS("mouse_events", "sets if this gadget will accept mouse input", eCSSMode.Style)]
        public virtual bool HandleMouseEvents
        {
            get
            {
                return GUIFlags.HasFlag(eGUIFlags.HandleMouseEvents);
            }

            set
            {
                if (value)
                {
                    GUIFlags |= eGUIFlags.HandleMouseEvents;
                }
                else
                {
                    GUIFlags &= ~eGUIFlags.HandleMouseEvents;
                }
            }
        }

        [CSS("allow_laptop_mouse_lock", "sets if this gadget will accept the laptop mouse lock", eCSSMode.Style)]
        public bool AllowLaptopCompatibilityLock
        {
            get
            {
                return GUIFlags.HasFlag(eGUIFlags.AllowLaptopCompatibilityLock);
            }
            set
            {
                if (value)
                {
                    GUIFlags |= eGUIFlags.AllowLaptopCompatibilityLock;
                }
                else
                {
                    GUIFlags &= ~eGUIFlags.AllowLaptopCompatibilityLock;
                }
            }
        }

        [CSS("allow_drag", "sets if the gadget can be dragged and dropped on other windows/gadgets", eCSSMode.Style)]
        public bool AllowDrag { get; set; }

        /// <summary>
        /// Set only through FocusChange. It gates flow movement and whether inspector refreshes may
        /// overwrite a value being typed.
        /// </summary>
        public virtual bool HasFocus { get; private set; } = false;

        public bool DragReceiveEvents { get; set; }

        [CSS("use_render_target", "sets if the gadget is using a render target for 'optimised' drawing", eCSSMode.Style)]
        public bool UseRenderTarget { get; set; }

        /// <summary>
        /// Read only when the texture is created. Changing it later has no effect until a larger
        /// size forces a new texture.
        /// </summary>
        public bool UseStencil { get; set; }

        [CSS("render_target_colour", "colour to apply to the render target when drawing the surface", eCSSMode.Style)]
        public Colour RenderTargetColour
        {
            get
            {
                return m_renderTargetColour;
            }
            set
            {
                // Only ancestors are asked to redraw, because only the tint of the composite
                // changes and this gadget's cached texture stays valid. With no parent (for
                // example during construction) the gadget marks itself instead.
                m_renderTargetColour = value;
                if (parent != null)
                {
                    parent.RequireRender = true;
                }
                else
                {
                    RequireRender = true;
                }
            }
        }

        [CSS("render_target_area", "The area to use when calculating the render target size", eCSSMode.Style)]
        public eGUIArea RenderTargetArea { get; set; }

        private float m_renderTargetScale = 1.0f;
        /// <summary>
        /// Scales the composite about its centre; RenderWithRenderTarget applies it. Like the
        /// colour, a change marks only the ancestors.
        /// </summary>
        public float RenderTargetScale
        {
            get => m_renderTargetScale;
            set
            {
                m_renderTargetScale = value;
                if (parent != null)
                {
                    parent.RequireRender = true;
                }
                else
                {
                    RequireRender = true;
                }
            }
        }

        public TextureRef RenderTarget => m_RenderTarget;

        public bool RequireRender
        {
            get
            {
                return m_requireRender;
            }
            set
            {
                // Setting true also marks every ancestor, unless this gadget's RequestDisabled is
                // set, so any cached texture higher up is redrawn. Setting false affects only this
                // gadget; Render clears it after drawing.
                m_requireRender = value;

                if (value)
                {
                    if (parent != null && !RequestDisabled)
                    {
                        parent.RequireRender = true;
                    }
                }
            }
        }

        /// <summary>
        /// When false, Render draws nothing (at most it raises the forced post-render event), and
        /// RenderSimple and RenderDragged return at once.
        /// </summary>
        public bool AllowRender
        {
            get
            {
                return GUIFlags.HasFlag(eGUIFlags.AllowRender);
            }
            set
            {
                if (value)
                {
                    GUIFlags |= eGUIFlags.AllowRender;
                }
                else
                {
                    GUIFlags &= ~eGUIFlags.AllowRender;
                }
            }
        }

        /// <summary>
        /// Draw raises OnClientRender and OnPostClientRender around the clipped children only while
        /// this is set.
        /// </summary>
        public bool AllowClientRenderEvent
        {
            get
            {
                return GUIFlags.HasFlag(eGUIFlags.AllowClientRenderEvent);
            }
            set
            {
                if (value)
                {
                    GUIFlags |= eGUIFlags.AllowClientRenderEvent;
                }
                else
                {
                    GUIFlags &= ~eGUIFlags.AllowClientRenderEvent;
                }
            }
        }

        /// <summary>
        /// Lets OnPostRender fire even when AllowRender is false.
        /// </summary>
        public bool ForcePostRenderEvent
        {
            get
            {
                return GUIFlags.HasFlag(eGUIFlags.ForcePostRender);
            }
            set
            {
                if (value)
                {
                    GUIFlags |= eGUIFlags.ForcePostRender;
                }
                else
                {
                    GUIFlags &= ~eGUIFlags.ForcePostRender;
                }
            }
        }

        public bool DisableBoundUndoAction
        {
            get
            {
                return GUIFlags.HasFlag(eGUIFlags.NoBoundUndoAction);
            }
            set
            {
                if (value)
                {
                    GUIFlags |= eGUIFlags.NoBoundUndoAction;
                }
                else
                {
                    GUIFlags &= ~eGUIFlags.NoBoundUndoAction;
                }
            }
        }

        public GUIBase parent
        {
            // OnSetParent fires before the field changes and on every assignment, including the
            // same value. Handlers therefore still see the old parent.
            get
            {
                return m_parent;
            }

            set
            {
                if (OnSetParent.HasListeners)
                {
                    OnSetParent.Throw(value);
                }
                m_parent = value;
            }
        }

        public GUIBase FocusParent
        {
            // An explicit focus parent wins; otherwise the ordinary parent is used.
            get => m_focusParent ?? parent;
            set => m_focusParent = value;
        }

        public bool Clipped
        {
            get
            {
                // True when this gadget sits in one of the parent's clipped lists, which use the
                // parent's clip rect and scroll offsets.
                if (parent != null)
                {
                    return parent.ChildGadgets.Contains(this) || parent.ChildWindows.Contains(this);
                }
                return false;
            }
        }

        #region I hate you gadget and all your little 'helper' functions
        /// <summary>
        /// Reads 0 when there is no left anchor.
        /// </summary>
        public float animate_x
        {
            get
            {
                var control = this.Content[eGUIAnchor.Left];

                if (control == null)
                {
                    return 0.0f;
                }
                else
                {
                    return control.ToPixels(this);
                }
            }
            set
            {
                // Moves the left anchor to the new value and shifts the right anchor's raw value
                // by the opposite delta. Left 10 set to 15 gives a delta of -5, so a right value
                // of 30 becomes 35; anchors that are null stay null.
                var delta = animate_x - value;

                var control = this.Content[eGUIAnchor.Left];
                if (control != null)
                {
                    this.Content[eGUIAnchor.Left] = GUIMeasurement.NativePixels(value);
                }

                control = this.Content[eGUIAnchor.Right];
                if (control != null)
                {
                    this.Content[eGUIAnchor.Right] = GUIMeasurement.NativePixels(control.value - delta);
                }

                m_layout.DirtyLayout = true;
            }
        }
        public float animate_y
        {
            get
            {
                var control = this.Content[eGUIAnchor.Top];

                if (control == null)
                {
                    return 0.0f;
                }
                else
                {
                    return control.ToPixels(this);
                }
            }
            set
            {
                // Same as animate_x, but for the top and bottom anchors.
                var delta = animate_y - value;

                var control = this.Content[eGUIAnchor.Top];
                if (control != null)
                {
                    this.Content[eGUIAnchor.Top] = GUIMeasurement.NativePixels(value);
                }

                control = this.Content[eGUIAnchor.Bottom];
                if (control != null)
                {
                    this.Content[eGUIAnchor.Bottom] = GUIMeasurement.NativePixels(control.value - delta);
                }

                m_layout.DirtyLayout = true;
            }
        }

        public float animate_width
        {
            get
            {
                var control = this.Width;
                if (control == null)
                {
                    return 0.0f;
                }
                else
                {
                    return control.ToPixels(this);
                }
            }
            set
            {
                // Replaced only when a width measurement already exists; a gadget without one
                // keeps none.
                var control = this.Width;
                if (control != null)
                {
                    this.Width = GUIMeasurement.NativePixels(value);
                }
            }
        }

        public float animate_height
        {
            get
            {
                var control = this.Height;
                if (control == null)
                {
                    return 0.0f;
                }
                else
                {
                    return control.ToPixels(this);
                }
            }
            set
            {
                // Replaced only when a height measurement already exists.
                var control = this.Height;
                if (control != null)
                {
                    this.Height = GUIMeasurement.NativePixels(value);
                }
            }
        }
        #endregion

        /// <summary>
        /// FindMouseOverGadget skips an asleep gadget and all its descendants; the other passes
        /// here do not check it.
        /// </summary>
        internal bool Asleep { get; set; } = false;

        public bool Disabled
        {
            // The layout's effective disabled state, which differs from RequestDisabled.
            // UpdateLayout skips a gadget only when both are set.
            get { return m_layout.Disabled; }
        }

        public bool RequestDisabled
        {
            // BindObjectProperty also sets this when the bound property's feature is switched off.
            // While it is set, RequireRender does not pass upward.
            get { return m_layout.RequestDisabled; }
            set { m_layout.RequestDisabled = value; }
        }

        /// <summary>
        /// Relative rects are in the parent's child space. The absolute ones are in desktop space
        /// and are used for mouse input.
        /// </summary>
        public rect RelativeContentRect => m_layout.GetRelativeAreaRect((int)eGUIArea.Content);
        public rect AbsoluteContentRect => m_layout.AbsoluteContentRect;
        public rect AbsoluteMouseInputRect => m_layout.AbsoluteMouseInputRect;
        public rect AbsoluteClipRect => m_layout.AbsoluteClipRect;

        /// <summary>
        /// When a clipping rect is present, this returns the intersection of it with the top level
        /// </summary>
        public rect RelativeClipRect => m_layout.GetRelativeAreaRect((int)eGUIArea.Clip);

        public point ParentAbsolutePosition => m_layout.AbsoluteParentPosition;

        public point ParentDimensions => m_layout.RelativeParentDimensions;

        public ipoint GlobalPosition
        {
            get
            {
                // Adds the window's position on screen to the absolute content origin, cutting
                // fractions off. A window at (100, 50) and content at (20.7, 10.2) give (120, 60).
                global::Core.CoreOS.Graphics.Windowing.GetPosition(FindDesktop().WindowDetails, out int xpos, out int ypos);
                // Add desktop origination first
                int x = xpos + (int)AbsoluteContentRect.x;
                int y = ypos + (int)AbsoluteContentRect.y;
                return new ipoint(x, y);
            }
        }

        public rect RenderRect
        {
            get
            {
                // Cloned so that the Floor call does not change the layout's own rect.
                var rect = m_layout.GetRelativeAreaRect((int)eGUIArea.Content).Clone();
                rect.Floor();
                return rect;
            }
        }

        public rect ClientRenderRect
        {
            get
            {
                // Only the size of the clip area is kept; the origin is reset to 0,0 because Draw
                // has already translated to the clip origin before handing this rect to client
                // render handlers.
                var rect = m_layout.GetRelativeAreaRect((int)eGUIArea.Clip).Clone();
                rect.Floor();
                rect.x = 0;
                rect.y = 0;
                return rect;
            }
        }

        public rect MarginRenderRect
        {
            get
            {
                // Used by RenderMargin; it is cloned and floored like RenderRect.
                var rect = m_layout.GetRelativeAreaRect((int)eGUIArea.Margin).Clone();
                rect.Floor();
                return rect;
            }
        }

        #region Scrolling Properties
        /// <summary>
        /// The layout's child area, which CalculateChildArea recomputes after clipped children
        /// change.
        /// </summary>
        public virtual rect TotalScrollAreaRect => m_layout.ChildAreaRect;

        public virtual float HorizontalScrollValue
        {
            get
            {
                return m_layout.ClipOffsetX;
            }
            set
            {
                // The offset is subtracted from the positions of clipped children during layout
                // and drawing. Scroll wraps this setter with a change check and an event.
                m_layout.ClipOffsetX = value;
                RequireRender = true;
            }
        }

        public virtual float VerticalScrollValue
        {
            get
            {
                return m_layout.ClipOffsetY;
            }
            set
            {
                m_layout.ClipOffsetY = value;
                RequireRender = true;
            }
        }

        public virtual float HorizontalPageSize
        {
            get
            {
                // The visible clip width, converted into the coordinate space of the clipped
                // children.
                return m_layout.ConvertRelativeValueToChildSpace(m_layout.GetRelativeAreaRect((int)eGUIArea.Clip).w);
            }
        }

        public virtual float VerticalPageSize
        {
            get
            {
                return m_layout.ConvertRelativeValueToChildSpace(m_layout.GetRelativeAreaRect((int)eGUIArea.Clip).h);
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// ClearEvents leaves this event alone. Destroy raises it as its last step and then clears
        /// it.
        /// </summary>
        public WeakEventStruct<DestroyedCallback> OnDestroyed = new WeakEventStruct<DestroyedCallback>();
        #endregion

        /// <summary>
        /// True when this gadget or a descendant needs layout. UpdateLayout uses it to reach clean
        /// children that have dirty descendants, and clears it at the end.
        /// </summary>
        public bool ChildLayoutDirty { get; protected set; }

        /// <summary>
        /// Destroy nulls all three lists, so any null list means the gadget is gone. Many methods
        /// return early on this.
        /// </summary>
        public bool Destroyed => Gadgets == null || ChildGadgets == null || ChildWindows == null;

        public ref WeakEventStruct<FocusAcceptCallback> OnFocusAccept
        {
            get
            {
                // The first access registers a "Focus Accept" shortcut, provided such a hotkey
                // exists; its removal is tied to OnDestroyed. The ref return hands callers
                // m_onFocusAccept itself, so subscriptions land on the stored field.
                if (FocusAcceptShortcut == null && KeyboardShortcutManager.GetHotkeyByName("Focus Accept") != null)
                {
                    FocusAcceptShortcut = new GadgetShortcut("Focus Accept", () => AcceptFocus(), this);
                    KeyboardShortcutManager.RegisterShortcut(FocusAcceptShortcut);

                    OnDestroyed.DoOnce(_g => KeyboardShortcutManager.UnregisterShortcut(FocusAcceptShortcut));
                }

                return ref m_onFocusAccept;
            }
        }

        private Shortcut FocusAcceptShortcut { get; set; }

        #region Events
        #region Rendering
        /// <summary>
        /// Events declared as fields exist from construction. The lazy ones bind a slot in
        /// m_LazyFields, picked by their LazyEventIndex value, each time they are read.
        /// </summary>
        public WeakEventStruct<RenderCallback> OnRender = new WeakEventStruct<RenderCallback>();
        public WeakEventLazy<RenderCallback> OnPostRender => m_LazyFields.Bind<RenderCallback>((int)LazyEventIndex.PostRender);
        public WeakEventLazy<RenderCallback> OnPreRender => m_LazyFields.Bind<RenderCallback>((int)LazyEventIndex.PreRender);
        public WeakEventStruct<RenderCallback> OnClientRender = new WeakEventStruct<RenderCallback>();
        public WeakEventLazy<RenderCallback> OnPostClientRender => m_LazyFields.Bind<RenderCallback>((int)LazyEventIndex.PostClientRender);
        public WeakEventLazy<DragRenderCallback> OnDragRender => m_LazyFields.Bind<DragRenderCallback>((int)LazyEventIndex.DragRender);
        #endregion

        #region Mouse
        public WeakEventStruct<MouseCallback> OnEnter = new WeakEventStruct<MouseCallback>();
        public WeakEventStruct<MouseCallback> OnLeave = new WeakEventStruct<MouseCallback>();
        public WeakEventLazy<MouseCallback> OnMouseOver => m_LazyFields.Bind<MouseCallback>((int)LazyEventIndex.MouseOver);
        public WeakEventStruct<MouseCallback> OnMouseOverToolTip = new WeakEventStruct<MouseCallback>();
        public WeakEventStruct<MouseCallback> OnMouseMove = new WeakEventStruct<MouseCallback>();
        public WeakEventStruct<MouseCallback> OnMouseDown = new WeakEventStruct<MouseCallback>();
        public WeakEventStruct<MouseCallback> OnMouseUp = new WeakEventStruct<MouseCallback>();
        public WeakEventLazy<MouseCallback> OnMouseLeftDoubleClick => m_LazyFields.Bind<MouseCallback>((int)LazyEventIndex.MouseLeftDoubleClick);
        public WeakEventStruct<MouseCallback> OnMouseSlowLeftDoubleClick = new WeakEventStruct<MouseCallback>();

        public WeakEventStruct<MouseWheelCallback> OnMouseWheel = new WeakEventStruct<MouseWheelCallback>();

        public WeakEventLazy<PreviewMouseCallback> OnPreviewMouseInput => m_LazyFields.Bind<PreviewMouseCallback>((int)LazyEventIndex.PreviewMouseInput);
        #endregion

        #region Gestures
        public WeakEventStruct<MultiGestureCallback> OnMultiGesture = new WeakEventStruct<MultiGestureCallback>();
        public WeakEventLazy<FingerEventCallback> OnFingerDown => m_LazyFields.Bind<FingerEventCallback>((int)LazyEventIndex.FingerDown);
        public WeakEventStruct<FingerEventCallback> OnFingerUp = new WeakEventStruct<FingerEventCallback>();
        public WeakEventStruct<MagnifyCallback> OnMagnify = new WeakEventStruct<MagnifyCallback>();
        #endregion

        #region Misc
        public WeakEventStruct<FocusCallback> OnFocus = new WeakEventStruct<FocusCallback>();
        public WeakEventLazy<FocusCallback> OnDeactivatedChange => m_LazyFields.Bind<FocusCallback>((int)LazyEventIndex.DeactivatedChange);
        public WeakEventStruct<FlowActivateCallback> OnFlowActivateChild = new WeakEventStruct<FlowActivateCallback>();

        public WeakEventLazy<ResizeCallback> OnResize => m_LazyFields.Bind<ResizeCallback>((int)LazyEventIndex.Resize);
        public WeakEventLazy<MinimumSizeChangeCallback> OnMinimumSizeChange => m_LazyFields.Bind<MinimumSizeChangeCallback>((int)LazyEventIndex.MinimumSizeChange);
        public WeakEventStruct<LayoutCallback> OnLayoutUpdate = new WeakEventStruct<LayoutCallback>();
        public WeakEventStruct<LayoutCallback> OnPostLayoutUpdate = new WeakEventStruct<LayoutCallback>();
        // The empty setters let callers write `On... += handler`: the operator subscribes into the slot, the write-back stores nothing.
        public WeakEventLazy<EmptyCallback> OnLayoutCreated { get => m_LazyFields.Bind<EmptyCallback>((int)LazyEventIndex.LayoutCreated); set { } }
        public WeakEventLazy<ParentCallback> OnSetParent => m_LazyFields.Bind<ParentCallback>((int)LazyEventIndex.SetParent);
        public WeakEventLazy<OwnerCallback> OnSetOwner => m_LazyFields.Bind<OwnerCallback>((int)LazyEventIndex.SetOwner);
        public WeakEventLazy<ScrollCallback> OnScroll => m_LazyFields.Bind<ScrollCallback>((int)LazyEventIndex.Scroll);
        #endregion

        #region Keyboard/Drag/Drop
        public WeakEventStruct<KeyDownCallback> OnKeyDown = new WeakEventStruct<KeyDownCallback>();

        public WeakEventStruct<ImeTextInputCallback> OnImeTextInput = new WeakEventStruct<ImeTextInputCallback>();

        public WeakEventLazy<KeyPressCallback> OnKeyPressed => m_LazyFields.Bind<KeyPressCallback>((int)LazyEventIndex.KeyPressed);
        public WeakEventLazy<KeyUpCallback> OnKeyUp => m_LazyFields.Bind<KeyUpCallback>((int)LazyEventIndex.KeyUp);

        public WeakEventLazy<BeginDragDelegate> OnBeginDrag => m_LazyFields.Bind<BeginDragDelegate>((int)LazyEventIndex.BeginDrag);
        public WeakEventLazy<GadgetDragCallback> OnDragEnter => m_LazyFields.Bind<GadgetDragCallback>((int)LazyEventIndex.DragEnter);
        public WeakEventLazy<GadgetDragCallback> OnDragLeave { get => m_LazyFields.Bind<GadgetDragCallback>((int)LazyEventIndex.DragLeave); set { } }
        public WeakEventLazy<GadgetDragCallback> OnDragOver { get => m_LazyFields.Bind<GadgetDragCallback>((int)LazyEventIndex.DragOver); set { } }
        public WeakEventLazy<GadgetDragCallback> OnGadgetDropped { get => m_LazyFields.Bind<GadgetDragCallback>((int)LazyEventIndex.GadgetDropped); set { } }
        public WeakEventLazy<GadgetDragCallback> OnInvalidGadgetDropped => m_LazyFields.Bind<GadgetDragCallback>((int)LazyEventIndex.InvalidGadgetDropped);

        public WeakEventLazy<PreviewDropCallback> OnPreviewDropTarget { get => m_LazyFields.Bind<PreviewDropCallback>((int)LazyEventIndex.PreviewDropTarget); set { } }
        public WeakEventLazy<PreviewOsDropCallback> OnPreviewOsDropTarget => m_LazyFields.Bind<PreviewOsDropCallback>((int)LazyEventIndex.PreviewOsDropTarget);
        public WeakEventLazy<GadgetAcceptDragCallback> OnWillAcceptDragGadget { get => m_LazyFields.Bind<GadgetAcceptDragCallback>((int)LazyEventIndex.WillAcceptDragGadget); set { } }

        public WeakEventLazy<PreviewPickWhip> OnPreviewPickWhip => m_LazyFields.Bind<PreviewPickWhip>((int)LazyEventIndex.PreviewPickWhip);
        public WeakEventLazy<PreviewPickWhip> OnIsPickWhipTarget => m_LazyFields.Bind<PreviewPickWhip>((int)LazyEventIndex.IsPickWhipTarget);
        public WeakEventLazy<PickWhipEnterLeave> OnPickwhipEnter => m_LazyFields.Bind<PickWhipEnterLeave>((int)LazyEventIndex.PickwhipEnter);
        public WeakEventLazy<PickWhipEnterLeave> OnPickwhipLeave => m_LazyFields.Bind<PickWhipEnterLeave>((int)LazyEventIndex.PickwhipLeave);
        public WeakEventLazy<PickWhipDropped> OnPickWhipDropped => m_LazyFields.Bind<PickWhipDropped>((int)LazyEventIndex.PickWhipDropped);

        public WeakEventLazy<DesktopDropCallback> OnGadgetDroppedOutsideDesktop => m_LazyFields.Bind<DesktopDropCallback>((int)LazyEventIndex.GadgetDroppedOutsideDesktop);
        public WeakEventLazy<OSDndCallback> OnOSDnd => m_LazyFields.Bind<OSDndCallback>((int)LazyEventIndex.OSDnd);

        /// <summary>
        /// True only for draggable gadgets that have a handler for drops outside the desktop.
        /// </summary>
        public bool AllowDropOutsideDesktop
        {
            get
            {
                if (AllowDrag)
                {
                    return OnGadgetDroppedOutsideDesktop.HasListeners;
                }
                return false;
            }
        }

        #endregion

        public WeakEventLazy<DestroyedCallback> OnBeginDestroyed => m_LazyFields.Bind<DestroyedCallback>((int)LazyEventIndex.BeginDestroyed);
        #endregion

        public GUIBase() : this("unknown")
        {
        }

        /// <summary>
        /// The RenderTargetColour assignment runs its setter; since there is no parent yet, it
        /// marks this gadget for render.
        /// </summary>
        public GUIBase(string _type) : base()
        {
            GUIFlags = eGUIFlags.HandleMouseEvents | eGUIFlags.AllowRender | eGUIFlags.AllowClientRenderEvent;
            ChildGadgets = new List<GUIBase>();
            ChildWindows = new List<GUIBase>();
            Gadgets = new List<GUIBase>();

            Type = _type;

            RenderTargetColour = Colour.White;
            RenderTargetArea = eGUIArea.Content;

            // Make sure the layout links to us
            m_layout.Owner = this;

            // In milliseconds, as the tooltip delay property states.
            ToolTipShowDelay = 500;
        }

        #region Access
        public Window GetParentWindow()
        {
            // Starts at the parent, so a Window asking gets the window that encloses it, not
            // itself; Draw covers that case with its own type check.
            GUIBase gadget = m_parent;

            while (gadget != null)
            {
                if (gadget is Window parentWindow)
                {
                    return parentWindow;
                }
                gadget = gadget.parent;
            }

            return null;
        }
        #endregion

        #region Layout Management
        // This method will assess the gadget and its children's relative position, as well
        // as updating its own layout. This is also the only place where we should convert
        // between the relative and absolute spaces.
        // UpdateLayout is a relative update method - The absolute position will only change when
        // the layout dirty flag is true on its relative layout.
        // Absolute Layout is used for getting to mouse input events, but the system interacts using
        // its relative layout in per-frame scenarios
        public bool UpdateLayout(bool _parentRelativeChanged = false, bool _parentAbsoluteChanged = false, rect _parentRelative = null, rect _parentAbsolute = null, rect _parentAbsoluteClipRect = null, float _gadgetScale = 1.0f, float _posOffsetX = 0.0f, float _posOffsetY = 0.0f)
        {
            // The result is true when this gadget or any descendant relaid out.
            bool updated = false;
            // Skipped only when the gadget is disabled and has also requested it. The dirty flag
            // is cleared so the gadget is not revisited every pass.
            if (Disabled && RequestDisabled)
            {
                m_layout.DirtyLayout = false;
                return updated;
            }

            if (Destroyed)
            {
                m_layout.DirtyLayout = false;
                return false;
            }

            // Check whether anchor dependencies are set up
            if (_parentRelativeChanged && !m_layout.DirtyLayout)
            {
                // When the parent's relative rect changed but this layout is clean, it becomes
                // dirty only if it depends on a dimension that changed. Width 300 to 400 with an
                // unchanged height asks only about width. _parentRelative must be non-null
                // whenever the flag is set, since its size is read here.
                var currentParentDimensions = m_layout.RelativeParentDimensions;
                if (m_layout.LayoutIsParentDependent(_parentRelative.w != currentParentDimensions.x, _parentRelative.h != currentParentDimensions.y))
                {
                    // Parent still has an effect - dirty this node
                    m_layout.DirtyLayout = true;
                }
            }

            try
            {
                // Calculate current dpi factor:
                // * dpi used to measure relative to what it would be at 96dpi.
                // * pass this in to the g/width/height/pad/margin etc calcs.
                float dpiFactor = DPIPixelToScreenConversion;

                // A GUILayoutException is logged and the pass continues, using whatever layout
                // state the calculation left behind.
                m_layout.CalculateLayout(dpiFactor, _parentRelativeChanged || _parentAbsoluteChanged, _parentRelative, _parentAbsolute, _parentAbsoluteClipRect, _gadgetScale, _posOffsetX, _posOffsetY);
            }
            catch (GUILayoutException e)
            {
                Log.WriteLine(eLog.Developer, "Caught exception for gadget of type '{1}' and style '{2}'- {0}", e.Message, Type, StyleName);
            }

            // Give control to the derived classes to update the layout
            var contentArea = this.RelativeContentRect;
            var clipArea = this.RelativeClipRect;
            // Fires on every pass that gets this far, with a flag saying whether the layout
            // changed, so handlers must check it.
            if (OnLayoutUpdate.HasListeners)
            {
                OnLayoutUpdate.Throw(m_layout.LayoutUpdated, contentArea, clipArea);
            }

            // A disabled gadget draws nothing, so the parent is asked to redraw.
            if (Disabled && parent != null)
            {
                parent.RequireRender = true;
            }

            var ourlayoutupdated = m_layout.LayoutUpdated;
            // From here on the parameter means "this gadget's relative layout changed", because
            // that is what the children depend on. A change above that leaves this layout
            // unchanged does not force the children.
            _parentRelativeChanged = ourlayoutupdated;
            updated = ourlayoutupdated;

            // Absolute changes build up: children move if anything above them moved.
            _parentAbsoluteChanged |= ourlayoutupdated;

            if (ourlayoutupdated)
            {
                RequireRender = true;
            }

            // Read after CalculateLayout, so children get this pass's absolute rects.
            var ourAbsoluteArea = m_layout.AbsoluteContentRect;
            var ourAbsoluteClipArea = m_layout.AbsoluteClipRect;
            var childWindowUpdated = false;

            // Loop through the children and update their layouts
            try
            {
                // This layout changed, so every child relays out whether dirty or not.
                if (_parentRelativeChanged)
                {
                    foreach (var gadget in Gadgets)
                    {
                        // Attached gadgets get the content area and the clip rect passed in from
                        // above, at this gadget's scale and with no offset.
                        updated |= gadget.UpdateLayout(_parentRelativeChanged, _parentAbsoluteChanged, contentArea, ourAbsoluteArea, _parentAbsoluteClipRect, Layout.AbsoluteScale, 0.0f, 0.0f);
                    }
                    foreach (var ChildWindow in ChildWindows)
                    {
                        // Clipped children get the clip area as both position and clip, a scale
                        // multiplied by ClipScale, and the negative scroll offsets. A vertical
                        // scroll of 40 passes -40 as the y offset.
                        childWindowUpdated |= ChildWindow.UpdateLayout(_parentRelativeChanged, _parentAbsoluteChanged, clipArea, ourAbsoluteClipArea, ourAbsoluteClipArea, Layout.AbsoluteScale * Layout.ClipScale, -m_layout.ClipOffsetX, -m_layout.ClipOffsetY);
                    }
                    foreach (var ChildGadget in ChildGadgets)
                    {
                        childWindowUpdated |= ChildGadget.UpdateLayout(_parentRelativeChanged, _parentAbsoluteChanged, clipArea, ourAbsoluteClipArea, ourAbsoluteClipArea, Layout.AbsoluteScale * Layout.ClipScale, -m_layout.ClipOffsetX, -m_layout.ClipOffsetY);
                    }
                }
                else
                {
                    // Otherwise only dirty children, or children with dirty descendants, relay
                    // out. Clean ones only refresh their absolute placement when this gadget moved
                    // in absolute space.
                    foreach (var gadget in Gadgets)
                    {
                        if (gadget.Layout.DirtyLayout || gadget.ChildLayoutDirty)
                        {
                            updated |= gadget.UpdateLayout(_parentRelativeChanged, _parentAbsoluteChanged, contentArea, ourAbsoluteArea, _parentAbsoluteClipRect, Layout.AbsoluteScale, 0.0f, 0.0f);
                        }
                        else if (_parentAbsoluteChanged)
                        {
                            gadget.Layout.UpdateParentAbsoluteLayout(ourAbsoluteArea, _parentAbsoluteClipRect, Layout.AbsoluteScale, 0.0f, 0.0f);
                        }
                    }
                    foreach (var ChildWindow in ChildWindows)
                    {
                        if (ChildWindow.Layout.DirtyLayout || ChildWindow.ChildLayoutDirty)
                        {
                            childWindowUpdated |= ChildWindow.UpdateLayout(_parentRelativeChanged, _parentAbsoluteChanged, clipArea, ourAbsoluteClipArea, ourAbsoluteClipArea, Layout.AbsoluteScale * Layout.ClipScale, -m_layout.ClipOffsetX, -m_layout.ClipOffsetY);
                        }
                        else if (_parentAbsoluteChanged)
                        {
                            ChildWindow.Layout.UpdateParentAbsoluteLayout(ourAbsoluteClipArea, ourAbsoluteClipArea, Layout.AbsoluteScale * Layout.ClipScale, -m_layout.ClipOffsetX, -m_layout.ClipOffsetY);
                        }
                    }
                    foreach (var ChildGadget in ChildGadgets)
                    {
                        if (ChildGadget.Layout.DirtyLayout || ChildGadget.ChildLayoutDirty)
                        {
                            childWindowUpdated |= ChildGadget.UpdateLayout(_parentRelativeChanged, _parentAbsoluteChanged, clipArea, ourAbsoluteClipArea, ourAbsoluteClipArea, Layout.AbsoluteScale * Layout.ClipScale, -m_layout.ClipOffsetX, -m_layout.ClipOffsetY);
                        }
                        else if (_parentAbsoluteChanged)
                        {
                            ChildGadget.Layout.UpdateParentAbsoluteLayout(ourAbsoluteClipArea, ourAbsoluteClipArea, Layout.AbsoluteScale * Layout.ClipScale, -m_layout.ClipOffsetX, -m_layout.ClipOffsetY);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the child loops for this gadget. It is logged with the
                // gadget's identity and reported through the "fatal_error" command.
                Log.WriteLine(eLog.Developer, "UpdateLayout Children - Caught exception for gadget of type '{1}' and style '{2}', id '{3}' - {0}", e.Message, Type, StyleName, LayoutID?.Name ?? "(null)");
                Plugins.Command.execute("fatal_error", e);
            }

            if (childWindowUpdated || m_childRemoved)
            {
                // Only clipped children feed the child area (the scroll extent), so it is
                // recomputed when one of them changed or was removed.
                m_layout.CalculateChildArea(this);
            }
            m_childRemoved = false;

            updated |= childWindowUpdated;

            // Fires after all children have their final layout, so handlers can read child rects.
            if (OnPostLayoutUpdate.HasListeners)
            {
                OnPostLayoutUpdate.Throw(m_layout.LayoutUpdated, contentArea, clipArea);
            }
            ChildLayoutDirty = false;

            return updated;
        }

        public void DirtyLayoutTree()
        {
            // Runs ResizeToContent before marking each gadget dirty, then walks all three child
            // lists, so the whole subtree relays out and redraws on the next pass.
            void recurse(GUIBase g)
            {
                if (g is IResizeToContent resize)
                {
                    resize.ResizeToContent();
                }

                g.Layout.DirtyLayout = true;
                g.RequireRender = true;
                for (int i = 0; i < g.Gadgets.Count; ++i)
                {
                    recurse(g.Gadgets[i]);
                }
                for (int i = 0; i < g.ChildWindows.Count; ++i)
                {
                    recurse(g.ChildWindows[i]);
                }
                for (int i = 0; i < g.ChildGadgets.Count; ++i)
                {
                    recurse(g.ChildGadgets[i]);
                }
            }

            // The tree's own desktop is made current while the walk runs, and the previous one is
            // restored in finally, even if an exception escapes.
            var currentDesktop = DesktopManager.Current;
            try
            {
                Desktop currentlyFoundDesktop = FindDesktop();
                if (currentlyFoundDesktop != null)
                {
                    DesktopManager.Current = currentlyFoundDesktop;
                    recurse(this);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("DirtyLayoutTree failed because cannot locate a desktop for the UI component indicated:  " + GetType().Name + " instance");
                }
            }
            finally
            {
                DesktopManager.Current = currentDesktop;
            }
        }

        public void EarlyUpdateGadget(GUIBase _g, bool _parentUpdated = false, bool _dirtyLayout = true)
        {
            // Does nothing unless forced or the gadget needs an update.
            if (!_parentUpdated && !_g.NeedsUpdate())
            {
                return;
            }
            // Uses the same parameters UpdateLayout gives attached gadgets, so the early result
            // matches what the regular pass would produce.
            _g.UpdateLayout(_parentUpdated, _parentUpdated, RelativeContentRect, AbsoluteContentRect, Layout.AbsoluteContainingClipRect, Layout.AbsoluteScale, 0.0f, 0.0f);

            if (_dirtyLayout)
            {
                // Marks the gadget dirty again and this layout's absolute part dirty, so the
                // regular pass repeats the work in full context.
                _g.DirtyLayout();
                Layout.DirtyAbsoluteLayout = true;
            }
        }

        /// <summary>
        /// Counterpart for clipped children, using the clip area, ClipScale and scroll offsets.
        /// Unlike EarlyUpdateGadget it forces the update by default.
        /// </summary>
        public void EarlyUpdateChildGadget(GUIBase _g, bool _parentUpdated = true, bool _dirtyLayout = true)
        {
            if (!_parentUpdated && !_g.NeedsUpdate())
            {
                return;
            }
            _g.UpdateLayout(_parentUpdated, _parentUpdated, RelativeClipRect, AbsoluteClipRect, AbsoluteClipRect, Layout.AbsoluteScale * Layout.ClipScale, -m_layout.ClipOffsetX, -m_layout.ClipOffsetY);

            if (_dirtyLayout)
            {
                _g.DirtyLayout();
                Layout.DirtyAbsoluteLayout = true;
            }
        }

        //=============================================================================
        // 'public' function for resizing/changing the content/dimentions (instead of reaching into the layout directly)
        // This way, we can dirty the layout properly, and all changes to the layout are detecatble.
        // 
        // We also don't say "Content" since they can be any spatial attributes (_anchors) the gadget allows
        public void Resize(GUIMeasurement[] _anchors, GUIMeasurement _width, GUIMeasurement _height)
        {
            // Returns early when nothing differs. The anchors are compared with Equals and the
            // sizes with ==, as the types define them.
            if (_anchors.Equals(this.Content) && _width == Width && _height == Height)
            {
                return;
            }
            this.Content = _anchors;
            this.Width = _width;
            this.Height = _height;

            // OnResize gets the values that were passed in.
            if (OnResize.HasListeners)
            {
                OnResize.Throw(_anchors, _width, _height);
            }
        }

        public void SetMinimumSize(GUIMeasurement _width, GUIMeasurement _height)
        {
            // Has no equality check, so OnMinimumSizeChange fires on every call.
            this.MinWidth = _width;
            this.MinHeight = _height;

            if (OnMinimumSizeChange.HasListeners)
            {
                OnMinimumSizeChange.Throw();
            }
        }
        #endregion

        #region Virtual Input Handling Methods
        public void Scroll(eGUIDirection _scrollDirection, float _scrollValue)
        {
            bool changed = false;
            // Any direction other than Vertical is treated as horizontal. Values are compared
            // exactly, and OnScroll fires only on a real change.
            if (_scrollDirection == eGUIDirection.Vertical)
            {
                if (VerticalScrollValue != _scrollValue)
                {
                    VerticalScrollValue = _scrollValue;
                    changed = true;
                }
            }
            else
            {
                if (HorizontalScrollValue != _scrollValue)
                {
                    HorizontalScrollValue = _scrollValue;
                    changed = true;
                }
            }

            if (changed)
            {
                if (OnScroll.HasListeners)
                {
                    OnScroll.Throw(_scrollDirection, _scrollValue);
                }
            }
        }

        internal void FocusChange(bool _focus)
        {
            // Called from outside with the new focus state; it updates HasFocus before handlers
            // run.
            HasFocus = _focus;
            if (OnFocus.HasListeners)
            {
                OnFocus.Throw(_focus);
            }
        }

        #region Rendering
        /// <summary>
        /// Callback used by Draw to recurse. Render passes one that calls child.Render, and
        /// RenderSimple passes one that calls child.RenderSimple, so the whole subtree follows the
        /// same path.
        /// </summary>
        public delegate void RenderEvent(GUIBase _gadget, TimeSpan _deltaTime);
        /// <summary>
        /// Reused argument buffers, so no new array or rect is made per frame. Handlers must not
        /// keep them, because the next Render or Draw call on this gadget overwrites them.
        /// </summary>
        private readonly rect RenderEvent_RenderRect = new rect();
        private readonly object[] RenderEvent_Args = new object[2];
        /// <summary>
        /// Full render path with pre and post events and optional texture caching; RenderSimple
        /// skips both.
        /// </summary>
        public void Render(TimeSpan _deltaTime)
        {
            try
            {
                // Uses the layout's disabled state; a disabled gadget raises no events at all.
                if (m_layout.Disabled)
                {
                    return;
                }
                var area = m_layout.GetRelativeAreaRect((int)eGUIArea.Content);

                RenderEvent_RenderRect.x = area.x;
                RenderEvent_RenderRect.y = area.y;
                RenderEvent_RenderRect.w = area.w;
                RenderEvent_RenderRect.h = area.h;
                RenderEvent_RenderRect.Floor();

                RenderEvent_Args[0] = _deltaTime;
                RenderEvent_Args[1] = RenderEvent_RenderRect;
                
                // With rendering off, only the forced post-render event can fire, and
                // RequireRender stays as it was.
                if (!AllowRender)
                {
                    if (ForcePostRenderEvent)
                    {
                        OnPostRender.Throw(RenderEvent_Args);
                    }
                    return;
                }

                OnPreRender.Throw(RenderEvent_Args);

                // Off-screen subtrees are skipped unless IgnoreViewCheck is set.
                if (!UseRenderTarget)
                {
                    Draw(_deltaTime, (_gadget, _dt) => _gadget.Render(_dt), (GUIFlags & eGUIFlags.IgnoreViewCheck) == 0);
                }
                else
                {
                    // A false return means the region was too large for a texture, so the subtree
                    // is drawn directly instead.
                    if (!RenderWithRenderTarget(_deltaTime))
                    {
                        Draw(_deltaTime, (_gadget, _dt) => _gadget.Render(_dt), (GUIFlags & eGUIFlags.IgnoreViewCheck) == 0);
                    }
                }
                //clear the render flag
                RequireRender = false;

                // Runs after RequireRender was cleared, so a handler that sets it again schedules
                // another redraw and marks the ancestors.
                OnPostRender.Throw(RenderEvent_Args);
            }
            catch (Exception e)
            {
                // Logs the type and layout name, then rethrows, so a failure here stops the
                // caller's render pass; Draw logs and swallows instead.
                var str = GetType().ToString();
                if (LayoutID?.Name != null)
                {
                    str += " '" + LayoutID.Name + "'";
                }
                Log.WriteLine(eLog.Critical, "GUIBase::Render - {0} - exception: {1}", str, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Lean draw with no render events and no texture cache; the caller decides whether to run
        /// the view check.
        /// </summary>
        internal void RenderSimple(TimeSpan _deltaTime, bool _performViewCheck)
        {
            if (Disabled || !AllowRender)
            {
                return;
            }
            Draw(_deltaTime, (_gadget, _dt) => _gadget.RenderSimple(_dt, _performViewCheck), _performViewCheck);
        }

        protected int GetNextPow2(int _val)
        {
            // Rounds up to a power of two. 100 gives 64 after the shifts, and since 64 is not 100
            // it returns 128; 64 returns 64; 1 returns 1; 0 and negative values return 2.
            int half = _val >> 1;

            int pow2 = 1;

            while (half > 0)
            {
                half >>= 1;
                pow2 <<= 1;
            }

            if (pow2 == _val)
            {
                return _val;
            }
            else
            {
                return pow2 << 1;
            }
        }

        private void UpdateRenderTarget(int _width, int _height)
        {
            bool rebuild = false;
            // The texture is rebuilt when missing or too small in either direction, and never
            // shrunk. Needing 100x60 creates 128x64; a later 120x60 reuses it.
            if (m_RenderTarget == null)
            {
                rebuild = true;
            }
            else if (m_RenderTarget.width < _width || m_RenderTarget.height < _height)
            {
                // The old texture is disposed before the field is replaced.
                m_RenderTarget?.Dispose();
                rebuild = true;
            }

            if (rebuild)
            {
                //rebuild
                //create a render target
                ImageRef imageRef = new ImageRef(GetNextPow2(_width), GetNextPow2(_height));
                m_RenderTarget = TextureManager.CreateRenderTarget(imageRef, RendererTextureFlags.Linear, UseStencil);

                //display the new rendertarget
                RequireRender = true;
            }
        }

        protected bool RenderWithRenderTarget(TimeSpan _deltaTime)
        {
            // Includes the bounds of attached descendants that reach outside this gadget, so they
            // are captured too.
            rect areaToUseWhenConfiguringRT = CollectRenderableRegion(RenderTargetArea);
            var textureWidth = (int)Math.Ceiling(areaToUseWhenConfiguringRT.w);
            var textureHeight = (int)Math.Ceiling(areaToUseWhenConfiguringRT.h);

            // no point doing anything if nothing will be drawn
            if (textureHeight == 0 || textureWidth == 0)
            {
                // True here means handled, so Render does not fall back to drawing directly.
                return true;
            }

            // after the compared size has been obtained, increase by resize factor, but we don't want to increase if the original size causes cap to be reached.
            if (textureWidth > DesktopManager.CurrentMaxTextureSize || textureHeight > DesktopManager.CurrentMaxTextureSize)
            {
                return false;
            }

            UpdateRenderTarget(textureWidth, textureHeight);

            // The texture is redrawn only when flagged. Otherwise the previous content is
            // composited again, after pending vertices are flushed.
            if (RequireRender && !Disabled)
            {
                Graphics.Scene.PushRenderTarget(m_RenderTarget, true);

                // Start rendering to that texture
                States.Set(eRenderState.CullMode, (uint)eCullMode.Disabled);
                States.Set(eRenderState.ZWriteEnable, (uint)eZBufferWrite.Disabled);
                States.Set(eRenderState.ScissorTest, (uint)eScissorTest.Enabled);
                States.Set(eRenderState.StencilEnable, (uint)eStencilState.Equal);

                // this translation might not be neccessary any longer
                Graphics.Scene.PushTranslationF(-areaToUseWhenConfiguringRT.x, -areaToUseWhenConfiguringRT.y);
                Draw(_deltaTime, (_gadget, _dt) => _gadget.Render(_dt), (GUIFlags & eGUIFlags.IgnoreViewCheck) == 0);
                Graphics.Scene.PopMatrix();
                Graphics.Scene.PopRenderTarget();
            }
            else
            {
                VertexManager.Flush();
            }

            // If we're not rendering...
            if (RenderTargetColour.Value == 0)
            {
                return true;
            }

            // Otherwise display what we made earlier, (or previously drawn)
            States.Set(eRenderState.CullMode, (uint)eCullMode.Anticlockwise);
            States.Set(eRenderState.ZWriteEnable, (uint)eZBufferWrite.Disabled);
            States.Set(eRenderState.ScissorTest, (uint)eScissorTest.Enabled);
            States.Set(eRenderState.StencilEnable, (uint)eStencilState.Disabled);

            // Scaling keeps the centre fixed. Width 200 at scale 0.5 gives width 100 and moves x
            // right by 50.
            float originalWidth = areaToUseWhenConfiguringRT.w;
            float originalHeight = areaToUseWhenConfiguringRT.h;
            if (RenderTargetScale != 1.0f)
            {
                float newWidth = originalWidth * RenderTargetScale;
                float newHeight = originalHeight * RenderTargetScale;
                areaToUseWhenConfiguringRT.x += (originalWidth - newWidth) * 0.5f;
                areaToUseWhenConfiguringRT.y += (originalHeight - newHeight) * 0.5f;
                areaToUseWhenConfiguringRT.w = newWidth;
                areaToUseWhenConfiguringRT.h = newHeight;
            }
            
            // Samples only the used part of the power-of-two texture, at its unscaled size.
            Graphics.Scene.DrawTexturedQuadRegion(m_RenderTarget, areaToUseWhenConfiguringRT,
                new rect(0, 0, originalWidth, originalHeight, true), RenderTargetColour);
            VertexManager.Flush();

            // if we aren't already rendering out to a target, we need to make sure we reinitilise our render states to something we recognise
            if (!Graphics.Scene.RenderTargetActive)
            {
                States.Set(eRenderState.CullMode, (uint)eCullMode.Disabled);
                States.Set(eRenderState.ZWriteEnable, (uint)eZBufferWrite.Disabled);
                States.Set(eRenderState.ScissorTest, (uint)eScissorTest.Disabled);
                States.Set(eRenderState.StencilEnable, (uint)eStencilState.Disabled);
            }
            else
            {
                States.Set(eRenderState.CullMode, (uint)eCullMode.Disabled);
                States.Set(eRenderState.ZWriteEnable, (uint)eZBufferWrite.Disabled);
                States.Set(eRenderState.ScissorTest, (uint)eScissorTest.Enabled);
                States.Set(eRenderState.StencilEnable, (uint)eStencilState.Equal);
            }

            return true;
        }

        /// <summary>
        /// The four limits start inverted, so the first area CalculateBounds accepts sets them.
        /// </summary>
        public virtual rect CollectRenderableRegion(eGUIArea _area = eGUIArea.Margin)
        {
            // area is inner material of area in question;
            // area_parent is area inflated by parents margins
            // absolute reflects things in screen-space

            // limits
            var values = new float[]
            {
                float.MaxValue,
                float.MaxValue,
                float.MinValue,
                float.MinValue,
            };

            if (CalculateBounds(_area, values))
            {
                // Built from the collected left, top, right and bottom limits, then floored.
                var newbounds = new rect(values[0], values[1], values[2], values[3]);
                newbounds.Floor();
                return newbounds;
            }

            // zero width
            return new rect(0, 0, 0, 0);
        }
        #endregion

        public virtual bool CalculateBounds(eGUIArea _area, float[] _values, float _offsetX = 0.0f, float _offsetY = 0.0f)
        {
            var updated = false;

            // Disabled or destroyed subtrees add nothing.
            if (Disabled || Destroyed)
            {
                return updated;
            }

            var area = Layout.GetRelativeAreaRect((int)_area);

            // Areas with no width or height are skipped, but the attached children are still
            // visited.
            if (area.w > 0 && area.h > 0)
            {
                _values[1] = Math.Min(area.top + _offsetY, _values[1]);
                _values[0] = Math.Min(area.left + _offsetX, _values[0]);
                _values[3] = Math.Max(area.bottom + _offsetY, _values[3]);
                _values[2] = Math.Max(area.right + _offsetX, _values[2]);
                updated = true;
            }

            if (Gadgets.Count > 0)
            {
                var area_inner = RelativeContentRect;
                foreach (GUIBase g in Gadgets)
                {
                    // Child areas are moved by this gadget's content origin, so all limits end up
                    // in this gadget's parent space. Clipped children are not included.
                    updated |= g.CalculateBounds(_area, _values, _offsetX + area_inner.left, _offsetY + area_inner.top);
                }
            }
            return updated;
        }

        private void Draw(TimeSpan _deltaTime, RenderEvent _renderEvent, bool _performViewCheck = true)
        {
            // Destroyed gadgets and gadgets outside the view are skipped, together with their
            // whole subtree.
            if (Destroyed || (_performViewCheck && !IsInView()))
            {
                return;
            }
            try
            {
                var area = m_layout.GetRelativeAreaRect((int)eGUIArea.Content);

                RenderEvent_RenderRect.x = area.x;
                RenderEvent_RenderRect.y = area.y;
                RenderEvent_RenderRect.w = area.w;
                RenderEvent_RenderRect.h = area.h;
                RenderEvent_RenderRect.Floor();

                RenderEvent_Args[0] = _deltaTime;
                RenderEvent_Args[1] = RenderEvent_RenderRect;

                // Refers to the shared rect buffer, which holds the floored content origin used
                // for the translation below.
                var currentTranslation = RenderEvent_RenderRect;
                RenderMargin();

                if (OnRender.HasListeners)
                {
                    OnRender.Throw(RenderEvent_Args);
                }

                // Client events run only when allowed and when someone listens.
                var clientOnRender = AllowClientRenderEvent;
                var usesClientRender = clientOnRender && (OnClientRender.HasListeners || OnPostClientRender.HasListeners);
                // Clip and transform are needed only when there are clipped children or client
                // render handlers.
                var hasClient = ChildGadgets?.Count > 0
                    || ChildWindows?.Count > 0
                    || usesClientRender;
                var hasDrawable = Gadgets?.Count > 0;

                if (hasClient || hasDrawable)
                {
                    // Skips the matrix push when the gadget sits at the origin.
                    var hasPosition = currentTranslation.x != 0 || currentTranslation.y != 0;
                    if (hasPosition)
                    {
                        Scene.PushTranslationF(currentTranslation.x, currentTranslation.y);
                    }

                    if (hasClient)
                    {
                        var clipArea = m_layout.GetRelativeAreaRect((int)eGUIArea.Clip);
                        var clientArea = ClientRenderRect;

                        var clipOffsetX = clipArea.x;
                        var clipOffsetY = clipArea.y;
                        var scale = m_layout.ClipScale;
                        // A local transform is needed only for a non-zero clip origin, a scroll
                        // offset or a non-unit clip scale.
                        var hasLocalXform = clipOffsetX != 0
                            || clipOffsetY != 0
                            || m_layout.ClipOffsetY != 0
                            || m_layout.ClipOffsetX != 0
                            || scale != 1.0f;

                        // Clipping can be turned off per gadget with NoClipping.
                        var useClipping = (GUIFlags & eGUIFlags.NoClipping) == 0;
                        if (useClipping)
                        {
                            Scene.PushClipRect(clipArea);
                        }

                        if (hasLocalXform)
                        {
                            // Combines a translation to the clip origin, a uniform ClipScale, and
                            // the negative scroll translation, then floors the resulting
                            // translation to whole pixels.
                            var matrix = Matrix4.CreateTranslation(clipOffsetX, clipOffsetY, 0.0f);
                            matrix.Row0.X = scale;
                            matrix.Row1.Y = scale;
                            matrix.Row2.Z = scale;
                            matrix = Matrix4.Mult(Matrix4.CreateTranslation(-m_layout.ClipOffsetX, -m_layout.ClipOffsetY, 0.0f), matrix);
                            matrix.Row3.X = (float)Math.Floor(matrix.Row3.X);
                            matrix.Row3.Y = (float)Math.Floor(matrix.Row3.Y);

                            Scene.PushMatrix(matrix);
                        }

                        // Client render handlers draw under the clipped children, and post-client
                        // handlers draw over them, all inside the clip and transform.
                        if (clientOnRender)
                        {
                            ClientRenderEvent(_deltaTime, clientArea);
                        }
                        DrawChildren(_deltaTime, _renderEvent);
                        if (clientOnRender)
                        {
                            PostClientRenderEvent(_deltaTime, clientArea);
                        }

                        if (hasLocalXform)
                        {
                            Scene.PopMatrix();
                        }
                        if (useClipping)
                        {
                            Scene.PopClipRect();
                        }
                    }

                    // Attached gadgets draw after the clip and local transform have been popped,
                    // so they are neither clipped nor scrolled here.
                    DrawSiblings(_deltaTime, _renderEvent);

                    if (hasPosition)
                    {
                        Scene.PopMatrix();
                    }
                }
            }
            catch (Exception e)
            {
                // Builds a diagnostic with the type, layout name, window, workspace tab, up to
                // three ancestors and the clip rect. The exception is logged and not rethrown.
                var str = GetType().ToString();
                var window = (this as Window) ?? GetParentWindow();
                var workspacetab = IDE.WindowManager.FindContainingWorkspace(this);
                if (LayoutID?.Name != null)
                {
                    str += " '" + LayoutID.Name + "'";
                }
                str += window != null ? " window title: " + window.Title : " no parent window";
                str += workspacetab != null ? " workspace tab: " + workspacetab.Label : " no workspace tab";

                if (parent != null)
                {
                    str += " parents:";

                    var currentParent = parent;
                    for (var i = 0; i < 3 && currentParent != null; currentParent = currentParent.parent, i++)
                    {
                        str += " " + currentParent.GetType().Name;
                        if (currentParent.LayoutID?.Name != null)
                        {
                            str += $"('{currentParent.LayoutID?.Name}')";
                        }
                    }
                }
                {
                    var clipRect = m_layout.GetRelativeAreaRect((int)eGUIArea.Clip);
                    str += $"clipRect: {clipRect.x}, {clipRect.y}, {clipRect.w}, {clipRect.h}";
                }


                Log.WriteLine(eLog.Critical, $"GUIBase::Draw - {str}\nexception: {e.Message}");
                Log.Write(eLog.Critical, e.StackTrace + "\n");
            }
        }

        /// <summary>
        /// ChildGadgets draw first, then ChildWindows, so windows appear on top.
        /// </summary>
        public virtual void DrawChildren(TimeSpan _deltaTime, RenderEvent _renderEvent)
        {
            foreach (var child in ChildGadgets)
            {
                _renderEvent(child, _deltaTime);
            }
            foreach (var child in ChildWindows)
            {
                _renderEvent(child, _deltaTime);
            }
        }

        /// <summary>
        /// Draws the attached gadgets in list order, so later entries cover earlier ones.
        /// </summary>
        public virtual void DrawSiblings(TimeSpan _deltaTime, RenderEvent _renderEvent)
        {
            foreach (var child in Gadgets)
            {
                _renderEvent(child, _deltaTime);
            }
        }

        public void RenderDragged(TimeSpan _deltatime, float _mousex, float _mousey, GUIBase _dropTargetGadget)
        {
            if (Disabled || !AllowRender)
            {
                return;
            }

            // Only the position is moved to the mouse; the rect keeps the gadget's render size.
            var rr = RenderRect.Clone();

            rr.x = _mousex;
            rr.y = _mousey;

            if (OnDragRender.HasListeners)
            {
                OnDragRender.Throw(_deltatime, rr, _dropTargetGadget);
            }
        }

        /// <summary>
        /// Called by Draw with the clip-sized rect whose origin is 0,0.
        /// </summary>
        protected void ClientRenderEvent(TimeSpan _deltatime, rect _clientRect)
        {
            if (OnClientRender.HasListeners)
            {
                OnClientRender.Throw(_deltatime, _clientRect);
            }
        }

        protected void PostClientRenderEvent(TimeSpan _deltatime, rect _clientRect)
        {
            if (OnPostClientRender.HasListeners)
            {
                OnPostClientRender.Throw(_deltatime, _clientRect);
            }
        }

        /// <summary>
        /// Not called by Draw. It fills the given area with the content colour, using the style's
        /// frame when that frame is valid and a flat quad otherwise.
        /// </summary>
        public void RenderContent(TimeSpan _deltatime, rect _contentArea)
        {
            if (ContentColour.Value != 0)
            {
                if (Frame.Valid)
                {
                    Frame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, ContentColour, DPIPixelToScreenConversion, null, null);
                }
                else
                {
                    Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, ContentColour, null);
                }
            }
        }

        public void RenderMargin()
        {
            // No margin is drawn when the colour is missing or zero.
            var colour = m_layout.AreaColour[(int)eGUIArea.Margin];

            if (colour != null && colour.Value != 0)
            {
                var margin = MarginRenderRect;
                // Two triangles with six vertices cover the margin rect; they are flushed at once
                // so they land under later drawing.
                var builder = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6, "GUIBase:RenderMargin");

                builder.AddXYC(margin.left, margin.top, colour);
                builder.AddXYC(margin.right, margin.top, colour);
                builder.AddXYC(margin.right, margin.bottom, colour);
                builder.AddXYC(margin.right, margin.bottom, colour);
                builder.AddXYC(margin.left, margin.bottom, colour);
                builder.AddXYC(margin.left, margin.top, colour);

                builder.End(true);
                VertexManager.Flush();
            }
        }
        #endregion

        #region Input Event Processing
        // Input Methods
        public GUIBase PreviewMouseInput(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The first listener's result is used as a replacement target when it is a gadget;
            // otherwise the result is null.
            if (OnPreviewMouseInput.HasListeners)
            {
                return OnPreviewMouseInput.Throw(_mousex, _mousey, _buttons) as GUIBase;
            }

            return null;
        }

        public void Magnify(float _mousex, float _mousey, float _magnificiation, eMouseButtons _buttons)
        {
            if (OnMagnify.HasListeners)
            {
                // The predicate passed matches a boolean true result. When such a result comes
                // back, this gadget takes the scroll lock. Otherwise the gesture bubbles up to the
                // parent, and at the root the lock is released.
                var ret = OnMagnify.ThrowInterrupt(_ret => _ret != null && (bool)_ret, _mousex, _mousey, _magnificiation, _buttons);
                if (ret != null && (bool)ret)
                {
                    IDE.WindowManager.SetScrollLockGadget(this);
                    return;
                }
            }
            if (parent != null)
            {
                parent.Magnify(_mousex, _mousey, _magnificiation, _buttons);
                return;
            }
            IDE.WindowManager.SetScrollLockGadget(null);
        }

        public virtual void MouseMoveUpdate(int _mx, int _my, eMouseButtons _buttons, GUIBase _ignoreGadget, bool _checkVis)
        {
            //WARNING: if we ever need to change a gadget's visibility state during mouse logic
            //we may need to store visibility internally and propagate the change
            var mouseInputArea = AbsoluteMouseInputRect;

            if (Disabled || Destroyed ||//skip if disabled or destroyed
                ReferenceEquals(this, _ignoreGadget))
            {
                return;
            }

            // Give non-visible children a chance to handle mouse events
            for (int i = Gadgets.Count - 1; i >= 0; i--)
            {
                Gadgets[i].MouseMoveUpdate(_mx, _my, _buttons, _ignoreGadget, _checkVis);
            }

            // With _checkVis false everything counts as visible; otherwise clipped children are
            // visited only when the input rect has area.
            var visible = !_checkVis || (mouseInputArea.w > 0 && mouseInputArea.h > 0);

            if (visible)
            {
                for (int i = ChildWindows.Count - 1; i >= 0; i--)
                {
                    ChildWindows[i].MouseMoveUpdate(_mx, _my, _buttons, _ignoreGadget, _checkVis);
                }
                for (int i = ChildGadgets.Count - 1; i >= 0; i--)
                {
                    ChildGadgets[i].MouseMoveUpdate(_mx, _my, _buttons, _ignoreGadget, _checkVis);
                }

                if (HandleMouseEvents && OnMouseMove.HasListeners)
                {
                    // OnMouseMove gets coordinates relative to this gadget.
                    Layout.ConvertScreenPositionToRelative(_mx, _my, out var relativex, out var relativey);
                    MouseMove(relativex, relativey, _buttons);
                }
            }
        }

        //gets the gadget under the mouse
        //if any of the gadgets in the tree are destroyed, this can return null,
        //so the most senstitive areas of the app(such as during a tool drag) should avoid destroying any gadgets
        public virtual GUIBase FindMouseOverGadget(int _mousex, int _mousey, eMouseButtons _buttons, PreviewDelegate _preview)
        {
            GUIBase ret = null;

            // Disabled, asleep or destroyed gadgets, and their whole subtree, never match.
            if (Disabled || Asleep || Destroyed)//skip if disabled or destroyed
            {
                return ret;
            }

            var mouseOver = WindowManager.MouseIsOverGadget(this, _mousex, _mousey);

            // A preview callback can claim the mouse for any gadget under it, before the children
            // are tried, and gets coordinates relative to that gadget.
            if (mouseOver && _preview != null)
            {
                //this is a finite match - no child gadgets take the mouse
                // so this *should* be relative to this
                Layout.ConvertScreenPositionToRelative(_mousex, _mousey, out var relativex, out var relativey);
                ret = _preview(this, relativex, relativey, _buttons);

                if (ret != null)
                {
                    return ret;
                }
            }

            // Attached gadgets are tried even when the mouse is outside this gadget, last first,
            // so the topmost wins.
            if (Gadgets.Count != 0)
            {
                for (int i = Gadgets.Count - 1; i >= 0; i--)
                {
                    ret = Gadgets[i].FindMouseOverGadget(_mousex, _mousey, _buttons, _preview);
                    if (ret != null)
                    {
                        return ret;
                    }
                }
            }

            // Clipped children can match only inside this gadget; windows are tried before gadgets
            // because they draw on top.
            if (mouseOver)
            {
                for (int i = ChildWindows.Count - 1; i >= 0; i--)
                {
                    ret = ChildWindows[i].FindMouseOverGadget(_mousex, _mousey, _buttons, _preview);
                    if (ret != null)
                    {
                        return ret;
                    }
                }
                for (int i = ChildGadgets.Count - 1; i >= 0; i--)
                {
                    ret = ChildGadgets[i].FindMouseOverGadget(_mousex, _mousey, _buttons, _preview);
                    if (ret != null)
                    {
                        return ret;
                    }
                }
                // This gadget matches itself only when it takes mouse input or has a tooltip;
                // otherwise the search goes on elsewhere.
                if (HandleMouseEvents || ToolTipInfo != null)
                {
                    return this;
                }
            }

            return null;
        }

        public void MouseEnter(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // These forwarders raise their event only when it has listeners, passing the
            // coordinates as given by the caller.
            if (OnEnter.HasListeners)
            {
                OnEnter.Throw(_mousex, _mousey, _buttons);
            }
        }

        public void MouseLeave(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (OnLeave.HasListeners)
            {
                OnLeave.Throw(_mousex, _mousey, _buttons);
            }
        }

        public void MouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (OnMouseOver.HasListeners)
            {
                OnMouseOver.Throw(_mousex, _mousey, _buttons);
            }
        }

        public void MouseOverToolTip(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (OnMouseOverToolTip.HasListeners)
            {
                OnMouseOverToolTip.Throw(_mousex, _mousey, _buttons);
            }
        }

        public void MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (OnMouseMove.HasListeners)
            {
                OnMouseMove.Throw(_mousex, _mousey, _buttons);
            }
        }

        public void MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (OnMouseDown.HasListeners)
            {
                OnMouseDown.Throw(_mousex, _mousey, _buttons);
            }
        }

        public void MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (OnMouseUp.HasListeners)
            {
                OnMouseUp.Throw(_mousex, _mousey, _buttons);
            }
        }

        public void MouseLeftDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (OnMouseLeftDoubleClick.HasListeners)
            {
                OnMouseLeftDoubleClick.Throw(_mousex, _mousey, _buttons);
            }
        }

        public void MouseSlowLeftDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (OnMouseSlowLeftDoubleClick.HasListeners)
            {
                OnMouseSlowLeftDoubleClick.Throw(_mousex, _mousey, _buttons);
            }
        }

        public void MouseWheel(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons)
        {
            if (OnMouseWheel.HasListeners)
            {
                // Same bubbling as Magnify: a handled wheel locks scrolling to this gadget, an
                // unhandled one goes to the parent, and an unhandled wheel at the root clears the
                // lock.
                var ret = OnMouseWheel.ThrowInterrupt(_ret => _ret != null && (bool)_ret, _wheelDelta, _wheelValue, _wheelDeltaX, _wheelValueX, _buttons);
                if (ret != null && (bool)ret)
                {
                    IDE.WindowManager.SetScrollLockGadget(this);
                    return;
                }
            }
            if (parent != null)
            {
                parent.MouseWheel(_wheelDelta, _wheelValue, _wheelDeltaX, _wheelValueX, _buttons);
                return;
            }
            IDE.WindowManager.SetScrollLockGadget(null);
        }

        public bool KeyDown(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
        {
            if (OnKeyDown.HasListeners)
            {
                // Returns the handler's result as a bool when one comes back, otherwise false; a
                // non-null result must be a bool for the cast.
                var ret = OnKeyDown.ThrowInterrupt(_ret => _ret != null && (bool)_ret, _key, _scanCode, _modifiers, _repeat);
                if (ret != null)
                {
                    return (bool)ret;
                }
            }
            return false;
        }

        public bool MoveFlowForward()
        {
            // Flow moves only from the focused gadget and only when it does not handle the flow
            // key itself.
            if (!OverridesFlowKey && HasFocus)
            {
                IDE.WindowManager.MoveFlow(eFlowDirection.Next);
                return true;
            }

            return false;
        }

        public bool MoveFlowBackward()
        {
            if (!OverridesFlowKey && HasFocus)
            {
                IDE.WindowManager.MoveFlow(eFlowDirection.Previous);
                return true;
            }

            return false;
        }

        public bool AcceptFocus()
        {
            // Reading OnFocusAccept here also registers the focus accept shortcut on first use.
            if (OnFocusAccept.HasListeners)
            {
                OnFocusAccept.Throw();
                return true;
            }

            return false;
        }

        public void KeyUp(Key _key, Scancode _scanCode)
        {
            if (OnKeyUp.HasListeners)
            {
                OnKeyUp.Throw(_key, _scanCode);
            }
        }

        public void KeyPressed(char _c)
        {
            if (OnKeyPressed.HasListeners)
            {
                OnKeyPressed.Throw(_c);
            }
        }

        public void IMETextInput(string text,
                                  int start,
                                  int length)
        {
            if (OnImeTextInput.HasListeners)
            {
                OnImeTextInput.Throw(text, start, length);
            }
        }

        public void BeginDrag(List<GUIBase> _dragList)
        {
            // The drag notifiers below raise their event only when it has listeners.
            if (OnBeginDrag.HasListeners)
            {
                OnBeginDrag.Throw(_dragList);
            }
        }

        public void DragEnter(List<GUIBase> _dragList, float _mousex, float _mousey)
        {
            if (OnDragEnter.HasListeners)
            {
                OnDragEnter.Throw(_dragList, _mousex, _mousey);
            }
        }

        public void DragLeave(List<GUIBase> _dragList, float _mousex, float _mousey)
        {
            if (OnDragLeave.HasListeners)
            {
                OnDragLeave.Throw(_dragList, _mousex, _mousey);
            }
        }

        public void DragOver(List<GUIBase> _dragList, float _mousex, float _mousey)
        {
            if (OnDragOver.HasListeners)
            {
                OnDragOver.Throw(_dragList, _mousex, _mousey);
            }
        }

        public void GadgetDropped(List<GUIBase> _dragList, float _mousex, float _mousey)
        {
            if (OnGadgetDropped.HasListeners)
            {
                OnGadgetDropped.Throw(_dragList, _mousex, _mousey);
            }
        }

        public void InvalidGadgetDropped(List<GUIBase> _dragList, float _mousex, float _mousey)
        {
            if (OnInvalidGadgetDropped.HasListeners)
            {
                OnInvalidGadgetDropped.Throw(_dragList, _mousex, _mousey);
            }
        }

        public void GadgetDroppedOutsideDesktop(int _mousex, int _mousey)
        {
            if (OnGadgetDroppedOutsideDesktop.HasListeners)
            {
                OnGadgetDroppedOutsideDesktop.Throw(_mousex, _mousey);
            }
        }

        public GUIBase PreviewDropTarget(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            if (OnPreviewDropTarget.HasListeners)
            {
                // A listener can redirect the drop to another gadget; a result that is not a
                // gadget gives null.
                return OnPreviewDropTarget.Throw(_gadgets, _mousex, _mousey) as GUIBase;
            }
            return null;
        }

        /// <summary>
        /// Returns if 'This' gadget will accept 'the pickwhip target' gadget as a valid
        /// candidate for pickwhip binding.  This call allows the gadget to potentially
        /// redirect the target gadget. 
        /// </summary>
        /// <param name="_context"> Context object describing the parameters of the pickwhip operation. </param>
        /// <param name="_mousex"> mouse launch x </param>
        /// <param name="_mousey"> mouse launch y </param>
        public GUIBase PreviewPickWhipTarget(PickWhipContext _context, float _mousex, float _mousey)
        {
            // Raised without a listener check; the result is used only when it is a gadget.
            return OnPreviewPickWhip.Throw(_context, _mousex, _mousey) as GUIBase;
        }

        public GUIBase PreviewOsDropTarget(float _mousex, float _mousey)
        {
            return OnPreviewOsDropTarget.Throw(_mousex, _mousey) as GUIBase;
        }

        public bool WillAcceptDragGadget(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            if (OnWillAcceptDragGadget.HasListeners)
            {
                // Only a boolean true result counts as acceptance; any other result is false.
                return OnWillAcceptDragGadget.Throw(_gadgets, _mousex, _mousey) is true;
            }

            return false;
        }

        public void PickWhipEnter(PickWhipContext _context)
        {
            OnPickwhipEnter.Throw(_context);
        }

        public void PickWhipLeave(PickWhipContext _context)
        {
            OnPickwhipLeave.Throw(_context);
        }

        /// <summary>
        /// Determine if this gadget is a target for the pickwhip operation. (is it binary pick-whip-able?!)
        /// </summary>
        /// <param name="_context">Contextual information about the pickwhip operation.</param>
        /// <param name="_mousex">Mouse X coordinate within destination gadget</param>
        /// <param name="_mousey">Mouse Y coordinate within destination gadget</param>
        /// <returns>True if valid target, else false</returns>
        public bool IsPickwhipTarget(PickWhipContext _context, float _mousex, float _mousey)
        {
            // A null result means false; any other result must be a bool for the cast.
            return (bool)(OnIsPickWhipTarget.Throw(_context, _mousex, _mousey) ?? false);
        }

        public void PickWhipDropped(PickWhipContext _context, float _mousex, float _mousey)
        {
            OnPickWhipDropped.Throw(_context, _mousex, _mousey);
        }

        public void OSDndEvent(eOSDndEventType _type, float _mousex, float _mousey, System.Collections.Generic.IReadOnlyList<string> _fileNames)
        {
            OnOSDnd.Throw(_type, _mousex, _mousey, _fileNames);
        }

        public void LayoutCreated()
        {
            if (OnLayoutCreated.HasListeners)
            {
                OnLayoutCreated.Throw();
            }
        }

        public void ClearEvents()
        {
            // Drops the listeners of the events listed here. OnDestroyed is not among them, so
            // Destroy can still notify its listeners after this runs.
            OnRender.ClearListeners();
            OnPostRender.ClearListeners();
            OnPreRender.ClearListeners();

            OnClientRender.ClearListeners();
            OnPostClientRender.ClearListeners();

            OnDragRender.ClearListeners();

            OnEnter.ClearListeners();
            OnLeave.ClearListeners();
            OnMouseOver.ClearListeners();
            OnMouseOverToolTip.ClearListeners();
            OnMouseMove.ClearListeners();
            OnMouseDown.ClearListeners();
            OnMouseUp.ClearListeners();
            OnMouseLeftDoubleClick.ClearListeners();
            OnMouseSlowLeftDoubleClick.ClearListeners();
            OnMouseWheel.ClearListeners();
            OnPreviewMouseInput.ClearListeners();

            OnMagnify.ClearListeners();

            OnFocus.ClearListeners();
            OnDeactivatedChange.ClearListeners();

            OnResize.ClearListeners();
            OnMinimumSizeChange.ClearListeners();
            OnSetParent.ClearListeners();
            OnSetOwner.ClearListeners();
            OnScroll.ClearListeners();
            OnFlowActivateChild.ClearListeners();

            OnLayoutUpdate.ClearListeners();
            OnPostLayoutUpdate.ClearListeners();
            OnLayoutCreated.ClearListeners();

            OnKeyDown.ClearListeners();
            OnKeyPressed.ClearListeners();
            OnKeyUp.ClearListeners();

            OnBeginDrag.ClearListeners();
            OnDragEnter.ClearListeners();
            OnDragLeave.ClearListeners();
            OnDragOver.ClearListeners();
            OnGadgetDropped.ClearListeners();
            OnPreviewDropTarget.ClearListeners();
            OnWillAcceptDragGadget.ClearListeners();
            OnGadgetDroppedOutsideDesktop.ClearListeners();
            OnOSDnd.ClearListeners();

            OnBeginDestroyed.ClearListeners();
        }

        #endregion
        public override void Destroy()
        {
            // Listeners are told before anything is torn down.
            if (OnBeginDestroyed.HasListeners)
            {
                OnBeginDestroyed.Throw(this);
            }
            GUIBase p = parent;
            //a window may have removed itself already if it has been closed
            if (p == null)
            {
                IDE.WindowManager.RemoveWindow(this);
            }
            else
            {
                p.RemoveGadget(this);
            }

            try
            {
                // Each child's Destroy removes it from this gadget's list through RemoveGadget, so
                // index 0 is always the next child and the loops end when the lists are empty. An
                // exception is logged and stops the teardown of the remaining children.
                while (ChildGadgets != null && ChildGadgets.Count > 0)
                {
                    ChildGadgets[0].Destroy();
                }
                while (ChildWindows != null && ChildWindows.Count > 0)
                {
                    ChildWindows[0].Destroy();
                }
                while (Gadgets != null && Gadgets.Count > 0)
                {
                    Gadgets[0].Destroy();
                }
            }
            catch (Exception e)
            {
                YYDebug.PrintException("GUIBase.Destroy", e);
            }

            ClearEvents();

            // From here Destroyed is true, so the unbind calls below do not recurse into the now
            // null lists.
            ChildGadgets = null;
            ChildWindows = null;
            Gadgets = null;

            ContextMenu = null;
            if (ToolTipInfo != null)
            {
                ToolTip.DetachFromGadget(this, ToolTipInfo);
            }
            ToolTipInfo = null;

            // If this gadget was active, activation moves to the former parent, which is null for
            // a top-level window.
            if (ReferenceEquals(IDE.WindowManager.ActiveGadget, this) || ReferenceEquals(IDE.WindowManager.ActiveWindow, this))
            {
                IDE.WindowManager.SetActiveGadget(p, false, false, false);
            }
            UnbindModelObject();
            UnbindInspectable();

            if (m_RenderTarget != null)
            {
                m_RenderTarget.Dispose();
                m_RenderTarget = null;
            }
            m_owner = null;
            m_parent = null;

            base.Destroy();

            // Raised last, then cleared, so this is the final notice; the focus accept shortcut is
            // unregistered here.
            if (OnDestroyed.HasListeners)
            {
                OnDestroyed.Throw(this);
                OnDestroyed.ClearListeners();
            }
        }

        public virtual bool RemoveGadget(GUIBase _gadget)
        {
            // A destroyed gadget has nothing to remove.
            if (Destroyed)
            {
                return false;
            }

            bool found = false;
            // Searches the clipped lists first, and stops at the first list that held the gadget.
            // Removing a clipped child forces a child area recalculation on the next layout pass.
            if (ChildGadgets.Remove(_gadget) || ChildWindows.Remove(_gadget))
            {
                // Store the fact that we've removed a child gadget to force an absolute and relative layout recalc
                found = true;
                m_childRemoved = true;
                DirtyChildLayout();
            }
            // The attached list is searched only when the clipped lists did not hold the gadget.
            if (found || Gadgets.Remove(_gadget))
            {
                // Clearing the link raises the removed gadget's OnSetParent with null.
                _gadget.parent = null;
                _gadget.DirtyLayout();
                RequireRender = true;
                return true;
            }
            return false;
        }

        public virtual void RemoveFromParent()
        {
            if (parent != null)
            {
                parent.RemoveGadget(this);
            }
            else
            {
                // a top-level window's parent is its desktop's window list
                IDE.WindowManager.RemoveWindow(this);
            }
        }

        /// <summary>
        /// When false, the gadget counts as needing a layout update on every pass, not only when
        /// its layout is dirty.
        /// </summary>
        public bool OptimizeLayoutUpdate { get; set; } = true;

        /// <summary>
        /// Also true on every pass for gadgets that opt out of the optimisation.
        /// </summary>
        public virtual bool NeedsUpdate()
        {
            return m_layout.DirtyLayout || !OptimizeLayoutUpdate;
        }

        public virtual bool LayoutIsParentDependent(bool _checkwidth, bool _checkheight)
        {
            return m_layout.LayoutIsParentDependent(_checkwidth, _checkheight);
        }

        public void ActivateToolTip(int _fadeDelay = 0)
        {
            // Does nothing until some setter has created tooltip info.
            if (ToolTipInfo != null)
            {
                ToolTip.ActivateToolTip(this, ToolTipInfo, _fadeDelay);
            }
        }

        public void SetCustomTooltip(Type _tooltipGadget)
        {
            // Null clears only the custom type and keeps the rest of the tooltip.
            if (_tooltipGadget == null)
            {
                if (ToolTipInfo == null)
                {
                    return;
                }
                ToolTipInfo.CustomToolTip = null;
                return;
            }
            // Types that do not derive from ToolTip break into the debugger and are logged and
            // ignored.
            if (_tooltipGadget.IsSubclassOf(typeof(ToolTip)) == false)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Default, "Custom tooltip must derive from class ToolTip");
                return;
            }

            if (ToolTipInfo == null)
            {
                ToolTipInfo = new ToolTipInfo();
            }
            ToolTipInfo.CustomToolTip = _tooltipGadget;
        }

        #region Gadget Management

        // Window Management
        public void AddWindow(GUIBase _window)
        {
            // A window already in a tree is moved, not shared.
            if (_window.parent != null)
            {
                _window.parent.RemoveGadget(_window);
            }

            // Once nested, the window no longer supplies a desktop; the root of its new tree does.
            if (_window is IDesktopLinkGadget ldg)
            {
                ldg.DesktopLink = null;
            }

            // Added last, so it lands on top of the other windows.
            ChildWindows.Add(_window);
            _window.parent = this;
            _window.DirtyChildLayout();
            DirtyChildLayout();
        }

        public void Window2Front(GUIBase _window, bool _recursive = false)
        {
            // Moving to the end puts the window on top, because the last entry draws last and is
            // hit-tested first. A window that is already last, or absent, is left where it is.
            int currentIndex = ChildWindows.IndexOf(_window);
            int lastIndex = ChildWindows.Count - 1;
            if (currentIndex >= 0 && currentIndex < lastIndex)
            {
                ChildWindows.RemoveAt(currentIndex);
                ChildWindows.Add(_window);
            }
            if (_recursive)
            {
                // When recursive, this gadget is also raised through the window manager.
                IDE.WindowManager.Window2Front(this, true, true);
            }
        }

        public void Window2Front(bool _recursive = false)
        {
            // Raises this gadget within its parent's list, or through the window manager when it
            // is top level.
            if (parent != null)
            {
                parent.Window2Front(this, _recursive);
            }
            else
            {
                IDE.WindowManager.Window2Front(this, _recursive);
            }
        }

        public void Window2Back(GUIBase _window, bool _recursive = false)
        {
            int currentIndex = ChildWindows.IndexOf(_window);
            // Index 0 draws first and is hit-tested last, so inserting there sends the window to
            // the back.
            if (currentIndex > 0)
            {
                ChildWindows.RemoveAt(currentIndex);
                ChildWindows.Insert(0, _window);
            }
            if (_recursive)
            {
                IDE.WindowManager.Window2Back(this, true);
            }
        }

        public void Window2Back(bool _recursive = false)
        {
            if (parent != null)
            {
                parent.Window2Back(this, _recursive);
            }
            else
            {
                IDE.WindowManager.Window2Back(this, _recursive);
            }
        }

        // Child gadget management
        //=============================================================================
        // Non-attached Child Gadgets
        // These are not affected by the depth and cannot overlap.
        public virtual void AddChildGadget(GUIBase _gadget, int _index = -1)
        {
            // A destroyed gadget ignores new children.
            if (Destroyed)
            {
                return;
            }

            if (_gadget.parent != null)
            {
                _gadget.parent.RemoveGadget(_gadget);
            }

            // An index outside the list appends: with 3 entries, index 5 or -1 appends, and index
            // 1 inserts before the current second entry.
            if (_index >= 0 && _index < ChildGadgets.Count)
            {
                ChildGadgets.Insert(_index, _gadget);
            }
            else
            {
                ChildGadgets.Add(_gadget);
            }

            _gadget.parent = this;
            _gadget.DirtyChildLayout();
            DirtyChildLayout();
        }

        //=============================================================================
        // Attached Child Gadgets
        // These must be contained within their parent and are layered
        // the first attached gadgets will be layered lower than later ones
        public virtual void AddGadget(GUIBase _gadget, int _index = -1)
        {
            // Same as AddChildGadget but for the attached list, where later entries draw over
            // earlier ones and are hit-tested first.
            if (_gadget.parent != null)
            {
                _gadget.parent.RemoveGadget(_gadget);
            }

            if (_index >= 0 && _index < Gadgets.Count)
            {
                Gadgets.Insert(_index, _gadget);
            }
            else
            {
                Gadgets.Add(_gadget);
            }

            _gadget.parent = this;
            // Both the child and this gadget, with its ancestors, are flagged so the next layout
            // pass reaches the new child.
            _gadget.DirtyChildLayout();
            DirtyChildLayout();
        }

        public virtual bool AddGadgetToParentAfter(GUIBase _gadget)
        {
            if (parent == null)
            {
                return false;
            }

            // Looks in the parent's attached list first and then its clipped gadget list; siblings
            // in ChildWindows are not handled and give false.
            int indexoffset = parent.Gadgets.IndexOf(this);
            if (indexoffset >= 0)
            {
                parent.AddGadget(_gadget, indexoffset + 1);
                return true;
            }

            indexoffset = parent.ChildGadgets.IndexOf(this);
            if (indexoffset >= 0)
            {
                parent.AddChildGadget(_gadget, indexoffset + 1);
                return true;
            }

            return false;
        }

        public virtual bool AddGadgetToParentBefore(GUIBase _gadget)
        {
            if (parent == null)
            {
                return false;
            }

            // Same search as AddGadgetToParentAfter, but inserts at the sibling's own index so the
            // new gadget goes before it.
            int indexoffset = parent.Gadgets.IndexOf(this);
            if (indexoffset >= 0)
            {
                parent.AddGadget(_gadget, indexoffset);
                return true;
            }

            indexoffset = parent.ChildGadgets.IndexOf(this);
            if (indexoffset >= 0)
            {
                parent.AddChildGadget(_gadget, indexoffset);
                return true;
            }

            return false;
        }

        public List<GUIBase> GetAllGadgets()
        {
            return GetAllGadgets(this);
        }

        /// <summary>
        /// Collects all children first, then each child's descendants, so nearer gadgets come
        /// earlier in the list. The start gadget and context menus are not included.
        /// </summary>
        private List<GUIBase> GetAllGadgets(GUIBase _gadget)
        {
            List<GUIBase> children = new List<GUIBase>();

            children.AddRange(_gadget.Gadgets);
            children.AddRange(_gadget.ChildGadgets);
            children.AddRange(_gadget.ChildWindows);

            foreach (GUIBase child in _gadget.Gadgets)
            {
                children.AddRange(GetAllGadgets(child));
            }
            foreach (GUIBase child in _gadget.ChildGadgets)
            {
                children.AddRange(GetAllGadgets(child));
            }
            foreach (GUIBase child in _gadget.ChildWindows)
            {
                children.AddRange(GetAllGadgets(child));
            }

            return children;
        }

        /// <summary>
        /// Finds a gadget by layout id.
        /// </summary>
        /// <param name="_layoutid">The layout id to search for.</param>
        /// <returns>Found Gadget.</returns>
        public T FindGadget<T>(string _layoutid, bool _recurse = true, bool shouldThrowIfNotFound = false) where T : GUIBase
        {
            // Returns null on no match or a wrong type, unless asked to throw
            // InvalidOperationException.
            T gadget = FindGadget(_layoutid, _recurse) as T;
            if (gadget == null && shouldThrowIfNotFound)
                throw new InvalidOperationException("Gadget '" + _layoutid + "' not found");
            return gadget;
        }

        public virtual GUIBase FindGadget(string _layoutid, bool _recurse = true)
        {
            // Direct children and the context menu are checked before any recursion, so a shallow
            // match beats a deeper one found earlier in list order.
            foreach (GUIBase g in Gadgets)
            {
                if (g.LayoutID != null && g.LayoutID.Name == _layoutid)
                {
                    return g;
                }
            }

            foreach (GUIBase g in ChildGadgets)
            {
                if (g.LayoutID != null && g.LayoutID.Name == _layoutid)
                {
                    return g;
                }
            }

            foreach (GUIBase g in ChildWindows)
            {
                if (g.LayoutID != null && g.LayoutID.Name == _layoutid)
                {
                    return g;
                }
            }

            if(ContextMenu != null
               && !ContextMenu.Destroyed
               && ContextMenu.LayoutID != null
               && ContextMenu.LayoutID.Name == _layoutid)
            {
               return ContextMenu;
            }

            if (_recurse)
            {
                foreach (GUIBase g in Gadgets)
                {
                    // Recursion always searches the full subtree, whatever _recurse was.
                    GUIBase ret = g.FindGadget(_layoutid);
                    if (ret != null)
                    {
                        return ret;
                    }
                }

                foreach (GUIBase g in ChildGadgets)
                {
                    GUIBase ret = g.FindGadget(_layoutid);
                    if (ret != null)
                    {
                        return ret;
                    }
                }

                foreach (GUIBase g in ChildWindows)
                {
                    GUIBase ret = g.FindGadget(_layoutid);
                    if (ret != null)
                    {
                        return ret;
                    }
                }

                if(ContextMenu != null && !ContextMenu.Destroyed)
                {
                    GUIBase ret = ContextMenu.FindGadget(_layoutid); 
                    if(ret != null)
                    {
                        return ret;
                    }
                }
            }
            return null;
        }

        public virtual void FindGadgets(Type _type, List<GUIBase> _gadgets, bool _recurse = true, bool _includederived = false, bool _includeContextMenu = true)
        {
            foreach (GUIBase g in ChildGadgets)
            {
                // Matches the exact runtime type, or derived types when _includederived is set.
                // Matches are added to the caller's list without removing duplicates.
                if ((g.GetType() == _type) || (_includederived && _type.IsInstanceOfType(g)))
                {
                    _gadgets.Add(g);
                }
            }
            foreach (GUIBase g in ChildWindows)
            {
                if ((g.GetType() == _type) || (_includederived && _type.IsInstanceOfType(g)))
                {
                    _gadgets.Add(g);
                }
            }
            foreach (GUIBase g in Gadgets)
            {
                if ((g.GetType() == _type) || (_includederived && _type.IsInstanceOfType(g)))
                {
                    _gadgets.Add(g);
                }
            }
            if (ContextMenu != null && !ContextMenu.Destroyed && ((ContextMenu.GetType() == _type) || (_includederived && _type.IsInstanceOfType(ContextMenu))))
            {
                _gadgets.Add(ContextMenu);
            }

            if (_recurse)
            {
                // Recursion passes all options down, so the whole subtree uses the same matching.
                foreach (GUIBase g in Gadgets)
                {
                    g.FindGadgets(_type, _gadgets, _recurse, _includederived, _includeContextMenu);
                }
                foreach (GUIBase g in ChildGadgets)
                {
                    g.FindGadgets(_type, _gadgets, _recurse, _includederived, _includeContextMenu);
                }
                foreach (GUIBase g in ChildWindows)
                {
                    g.FindGadgets(_type, _gadgets, _recurse, _includederived, _includeContextMenu);
                }
                if(ContextMenu != null & _includeContextMenu && !ContextMenu.Destroyed)
                {
                    ContextMenu.FindGadgets(_type, _gadgets, _recurse, _includederived, true);
                }
            }
        }

        public void FindGadgets(ref List<GUIBase> _gadgets, Func<GUIBase, bool> _compare, bool _recurse = true)
        {
            // Straightforwards search conditions
            foreach (GUIBase g in Gadgets)
            {
                // Each match is added to the caller's list. The direct children of this gadget are
                // tested before any descendant.
                if (_compare(g))
                {
                    _gadgets.Add(g);
                }
            }
            foreach (GUIBase g in ChildGadgets)
            {
                if (_compare(g))
                {
                    _gadgets.Add(g);
                }
            }
            foreach (GUIBase g in ChildWindows)
            {
                if (_compare(g))
                {
                    _gadgets.Add(g);
                }
            }
            // The context menu is tested only when it has a layout ID.
            if (ContextMenu != null && !ContextMenu.Destroyed && ContextMenu.LayoutID != null && _compare(ContextMenu))
            {
                _gadgets.Add(ContextMenu);
            }

            if (_recurse)
            {
                foreach (GUIBase g in Gadgets)
                {
                    g.FindGadgets(ref _gadgets, _compare, _recurse);
                }
                foreach (GUIBase g in ChildGadgets)
                {
                    g.FindGadgets(ref _gadgets, _compare, _recurse);
                }
                foreach (GUIBase g in ChildWindows)
                {
                    g.FindGadgets(ref _gadgets, _compare, _recurse);
                }
                if (ContextMenu != null && !ContextMenu.Destroyed)
                {
                    ContextMenu.FindGadgets(ref _gadgets, _compare, _recurse);
                }
            }
        }

        /// <summary>
        /// Traverses the gadget's child gadgets, obeying/applying the results of the passed visitor method
        /// </summary>
        public virtual void TraverseGadgets(Func<GUIBase, bool> _func, bool _includeContextMenu = true)
        {
            // Straightforwards search conditions
            foreach (GUIBase g in ChildGadgets)
            {
                // The visitor's return value decides whether to descend into that gadget. The
                // order is clipped gadgets, windows, attached gadgets, then the context menu.
                if (_func(g))
                {
                    g.TraverseGadgets(_func, _includeContextMenu);
                }
            }
            foreach (GUIBase g in ChildWindows)
            {
                if (_func(g))
                {
                    g.TraverseGadgets(_func, _includeContextMenu);
                }
            }

            foreach (GUIBase g in Gadgets)
            {
                if (_func(g))
                {
                    g.TraverseGadgets(_func, _includeContextMenu);
                }
            }

            if (ContextMenu != null & _includeContextMenu && !ContextMenu.Destroyed && _func(ContextMenu))
            {
                ContextMenu.TraverseGadgets(_func, _includeContextMenu);
            }
        }

        /// <summary>
        /// As above, visiting this gadget first when includeSelf is set (the walk is always pre-order)
        /// </summary>
        public void TraverseGadgets(Func<GUIBase, bool> _func, bool includeSelf, bool bPreorderTraversal = true)
        {
            // With includeSelf, this gadget is visited first and a false result skips the whole
            // tree.
            if (!includeSelf || _func(this))
                TraverseGadgets(_func);
        }

        #endregion

        #region Layout Handling
        public void DirtyLayout()
        {
            // Only marks this layout; the layout's dirty callback then tells the parent.
            m_layout.DirtyLayout = true;
        }

        void ILayoutOwner.OnLayoutDirty()
        {
            // Flags the parent chain so the next UpdateLayout reaches this gadget.
            if (parent != null)
            {
                parent.DirtyChildLayout();
            }
        }

        void ILayoutOwner.OnAbsoluteLayoutDirty()
        {
            // Tell children about absolute change
            if (Destroyed)
            {
                return;
            }

            // Marks only the direct children.
            foreach (GUIBase child in Gadgets)
            {
                child.Layout.DirtyAbsoluteLayout = true;
            }
            foreach (GUIBase child in ChildWindows)
            {
                child.Layout.DirtyAbsoluteLayout = true;
            }
            foreach (GUIBase child in ChildGadgets)
            {
                child.Layout.DirtyAbsoluteLayout = true;
            }
        }

        void ILayoutOwner.OnRequireAbsoluteLayoutUpdate()
        {
            if (Destroyed)
            {
                return;
            }

            // A dirty parent is settled first, going up as far as the dirty chain reaches, so this
            // calculation starts from correct parent rects.
            if (parent != null && parent.Layout.DirtyAbsoluteLayout == true)
            {
                ((ILayoutOwner)parent).OnRequireAbsoluteLayoutUpdate();
            }

            // Calculate our own layout first
            m_layout.CalculateAbsoluteLayout();

            rect containingClipRect = m_layout.AbsoluteContainingClipRect;

            rect ourAbsoluteArea = m_layout.AbsoluteContentRect;
            rect ourAbsoluteClipArea = m_layout.AbsoluteClipRect;

            // Loop through the children and update their layouts
            foreach (GUIBase gadget in Gadgets)
            {
                // Children get the same rects, scales and scroll offsets UpdateLayout would give
                // them.
                gadget.Layout.UpdateParentAbsoluteLayout(ourAbsoluteArea, containingClipRect, Layout.AbsoluteScale, 0, 0);
            }
            foreach (GUIBase child in ChildWindows)
            {
                child.Layout.UpdateParentAbsoluteLayout(ourAbsoluteClipArea, ourAbsoluteClipArea, Layout.AbsoluteScale * Layout.ClipScale, -m_layout.ClipOffsetX, -m_layout.ClipOffsetY);
            }
            foreach (GUIBase child in ChildGadgets)
            {
                child.Layout.UpdateParentAbsoluteLayout(ourAbsoluteClipArea, ourAbsoluteClipArea, Layout.AbsoluteScale * Layout.ClipScale, -m_layout.ClipOffsetX, -m_layout.ClipOffsetY);
            }
        }
        #endregion

        /// <summary>
        /// Designed to notify parents that a child has moved or resized in order to update the parent's child area
        /// callback
        /// </summary>
        protected void DirtyChildLayout()
        {
            // Walks up only until an ancestor is already flagged. The walk can stop there because
            // an ancestor flagged earlier already had its own parents flagged when it was marked.
            if (!ChildLayoutDirty && parent != null)
            {
                parent.DirtyChildLayout();
            }
            ChildLayoutDirty = true;
        }

        protected virtual bool IsInView()
        {
            // Tests overlap by comparing centres: two rects overlap on an axis when their centres
            // are no further apart than half their summed sizes. A view centred at 50 with width
            // 100 and a gadget centred at 160 with width 20 give 110 > 60, so they miss.
            var _relativeView = Graphics.Scene.CalculateRelativeView();

            var clip = m_layout.GetRelativeAreaRect((int)eGUIArea.Margin);

            var viewCentre = _relativeView.Centre();
            var gadgetCentre = clip.Centre();

            if (Math.Abs(gadgetCentre.x - viewCentre.x) <= (clip.w + _relativeView.w) * 0.5 &&
                Math.Abs(gadgetCentre.y - viewCentre.y) <= (clip.h + _relativeView.h) * 0.5)
            {
                return true;
            }
            else if (Gadgets.Count > 0)
            {
                var enclosure = CollectRenderableRegion(eGUIArea.Margin);
                var enclosureCentre = enclosure.Centre();
                return Math.Abs(enclosureCentre.x - viewCentre.x) <= (enclosure.w + _relativeView.w) * 0.5 &&
                        Math.Abs(enclosureCentre.y - viewCentre.y) <= (enclosure.h + _relativeView.h) * 0.5;
            }
            return false;
        }

        public void RetranslateEventsToGadgets(params GUIBase[] gadgets)
        {
            foreach (var gadget in gadgets)
            {
                // Each gadget given gets its own forwarder on this gadget's OnDeactivatedChange,
                // so calling again with the same gadget forwards twice.
                OnDeactivatedChange.DoEveryTime((value) =>
                {
                    gadget.Deactivated = value;
                });
            }
        }

        #region Inspectable data
        /// <summary>
        /// Custom numeric format that prints up to 339 fractional digits and drops trailing zeros,
        /// so values are shown and compared without fixed rounding.
        /// </summary>
        protected static readonly string ms_floatingpointFormat = "0." + new string('#', 339);

        /// <summary>
        /// Binds the gadget to an inspectable, allowing manual propagation of data from and to the inspectable
        /// </summary>
        /// <param name="_inspectable">The inspectable object to use.</param>
        /// <param name="_recurse">Should we also bind all child gadgets to the inspectable?</param>
        public virtual void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // Rebinding the same inspectable does nothing and does not recurse.
            if (BoundInspectable == _inspectable)
            {
                return;
            }

            if (m_boundInspectable != null)
            {
                UnbindInspectable();
            }

            // This gadget binds only when allowed, but children are still visited below and decide
            // for themselves.
            if (AllowInspectableBinding == true)
            {
                m_boundInspectable = _inspectable;
                InspectableInvocationTargets = new List<object> { m_boundInspectable.InvocationTarget };
                if (_inspectable.IsFieldOrProperty && this is IInspectorInputGadget inputGadget)
                {
                    // Field and property inspectables are shown at once. The gadget then follows
                    // user edits, if it wants to, and every inspector update.
                    var value = RetrieveBoundInspectable(out var state);
                    OnBoundInspectableChanged(value, state);

                    if (inputGadget.HookOnValueChanged)
                    {
                        inputGadget.OnValueChanged.DoEveryTime(OnGadgetChanged_Inspectable);
                    }

                    InspectorManager.OnInspectorUpdate.DoEveryTime(UpdateFromBoundInspectable);
                }
            }

            if (_recurse)
            {
                foreach (var child in ChildGadgets)
                {
                    child.BindInspectable(_inspectable);
                }
                foreach (var child in ChildWindows)
                {
                    child.BindInspectable(_inspectable);
                }
                foreach (var child in Gadgets)
                {
                    child.BindInspectable(_inspectable);
                }
            }
        }

        /// <summary>
        /// Changes the objects the gadget is bound to
        /// </summary>
        /// <param name="_objects">Objects the inspectable applies to</param>
        /// <param name="_recurse">Should we also change all child gadgets to the inspectable?</param>
        public virtual void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
        {
            // Copies the sequence, and each child copies again, so gadgets never share a target
            // list.
            InspectableInvocationTargets = _objects != null ? System.Linq.Enumerable.ToList(_objects) : null;

            // Forced, so the display refreshes even during focus or an open undo action.
            UpdateFromBoundInspectable(true);

            if (_recurse)
            {
                foreach (var child in ChildGadgets)
                {
                    child.SetInspectableTargets(InspectableInvocationTargets);
                }
                foreach (var child in ChildWindows)
                {
                    child.SetInspectableTargets(InspectableInvocationTargets);
                }
                foreach (var child in Gadgets)
                {
                    child.SetInspectableTargets(InspectableInvocationTargets);
                }
            }
        }

        /// <summary>
        /// Changes the objects the gadget is bound to by adding the newly provided objects
        /// </summary>
        /// <param name="_objects">Objects the inspectable applies to</param>
        /// <param name="_recurse">Should we also change all child gadgets to the inspectable?</param>
        public virtual void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            // Extends only gadgets that are already bound. Children get the same array and extend
            // their own lists.
            if (InspectableInvocationTargets != null)
            {
                InspectableInvocationTargets.AddRange(_objects);
                UpdateFromBoundInspectable(true);
            }

            if (_recurse)
            {
                foreach (var child in ChildGadgets)
                {
                    child.CoalesceInspectables(_objects);
                }
                foreach (var child in ChildWindows)
                {
                    child.CoalesceInspectables(_objects);
                }
                foreach (var child in Gadgets)
                {
                    child.CoalesceInspectables(_objects);
                }
            }
        }

        /// <summary>
        /// Drops the hooks BindInspectable added and clears the target list.
        /// </summary>
        public virtual void UnbindInspectable()
        {
            if (m_boundInspectable != null)
            {
                if (m_boundInspectable.IsFieldOrProperty)
                {
                    if (this is IInspectorInputGadget inputGadget)
                    {
                        if (inputGadget.HookOnValueChanged)
                        {
                            inputGadget.OnValueChanged.Remove(OnGadgetChanged_Inspectable);
                        }

                        InspectorManager.OnInspectorUpdate.Remove(UpdateFromBoundInspectable);
                    }
                }

                InspectableInvocationTargets = null;
                m_boundInspectable = null;
            }

            // Destroy calls this after nulling the lists; the guard stops recursion then.
            if (!Destroyed)
            {
                foreach (var child in ChildGadgets)
                {
                    child.UnbindInspectable();
                }
                foreach (var child in ChildWindows)
                {
                    child.UnbindInspectable();
                }
                foreach (var child in Gadgets)
                {
                    child.UnbindInspectable();
                }
            }
        }

        /// <summary>
        /// Determines whether a gadget wants to update its value retrieved from the attached inspectable.
        /// </summary>
        /// <returns>Whether the value retrieved from the inspectable should be applied to the gadget</returns>
        protected virtual bool ShouldUpdateFromBoundInspectable()
        {
            // A refresh from the inspectable waits while an undo action is open, or while a
            // focused gadget is in a lengthy input. A focused gadget must implement IInputGadget
            // for the cast.
            return UndoManager.CurrentAction == null
                && (!HasFocus || !((IInputGadget)this).IsLengthyInputOperation);
        }

        /// <summary>
        /// Used to determine if the gadget and inspectable object differ, for example when the data wasn't changed on 
        /// this UI but gets updated elsewhere
        /// </summary>
        /// <param name="_value">The data attached to the inspectable object in its native format</param>
        protected virtual bool InspectableDiffersFromCurrent(object _value)
        {
            if (!(this is IInspectorInputGadget inputGadget))
            {
                return false;
            }

            // Compares the gadget's text with the target value formatted the same way.
            var valueInGadgetFormat = inputGadget.ValueToString();
            string stringFieldValue;
            // Colours stored as uint are compared numerically, because the gadget's text may use
            // another notation.
            if (_value is uint && Colour.ValueFromString(valueInGadgetFormat, out var u) == true)
            {
                // this handles the struggles of notation/representation when rgb is used - hex is used by default, but requests
                // come in from those who require this bug fix for correct float colour translation
                return u != (uint)_value;
            }
            else if (_value is float)
            {
                stringFieldValue = ((float)_value).ToString(ms_floatingpointFormat);
            }
            else if (_value is double doubleValue)
            {
                // A double inside the float range is formatted as a float, so it matches a gadget
                // that shows float precision.
                if (doubleValue > float.MinValue && doubleValue < float.MaxValue)//compare against the same limits as the inspector slider
                {
                    stringFieldValue = ((float)doubleValue).ToString(ms_floatingpointFormat);
                }
                else
                {
                    stringFieldValue = doubleValue.ToString(ms_floatingpointFormat);
                }
            }
            else if (_value is decimal)
            {
                stringFieldValue = ((decimal)_value).ToString(ms_floatingpointFormat);
            }
            else
            {
                stringFieldValue = _value?.ToString() ?? string.Empty;
            }

            bool isEnum = m_boundInspectable.GetTargetType().IsEnum;
            // For enums, one side blank and the other not counts as different.
            if (isEnum && (string.IsNullOrWhiteSpace(valueInGadgetFormat) != string.IsNullOrWhiteSpace(stringFieldValue)))
            {
                return true;
            }

            if (valueInGadgetFormat == stringFieldValue)
            {
                //the gadget's state matches the inspectable, no changes here
                return false;
            }

            var resourceType = m_boundInspectable.GetTargetType();
            // When either text cannot be parsed to the target type, the values are treated as the
            // same.
            if (!ResourcesHelper.TryParseString(valueInGadgetFormat, resourceType, out var resourceValue))
            {
                return false;
            }
            if (!ResourcesHelper.TryParseString(stringFieldValue, resourceType, out var boundValue))
            {
                return false;
            }

            return !InspectorHelper.Compare(boundValue, resourceValue);
        }

        /// <summary>
        /// Tries to get a value from the bound inspectable and updates the gadget if it exists
        /// </summary>
        protected void UpdateFromBoundInspectable(bool _forceUpdate = false)
        {
            // Skipped while the gadget is writing its own value, when unbound, or when not forced
            // and ShouldUpdateFromBoundInspectable says no.
            if (m_ignoreInspectableChanged || (BoundInspectable == null) 
                || (!_forceUpdate && !ShouldUpdateFromBoundInspectable()))
            {
                return;
            }

            var value = RetrieveBoundInspectable(out eInspectorCoalesceState state);

            var identicalState = !(this is IInspectorInputGadget inputGadget) ||
                                 inputGadget.CurrentState == eInspectorCoalesceState.Identical;
            // When all targets agree, the gadget shows one value and that value matches, only the
            // state is refreshed. Anything else pushes the value and state to the gadget.
            if (state == eInspectorCoalesceState.Identical && identicalState && !InspectableDiffersFromCurrent(value))
            {
                UpdateInspectorCoalesceState(state);
                return;
            }
            else
            {
                OnBoundInspectableChanged(value, state);
            }
        }

        protected Guid StartUndoableBoundInspectable(out eInspectorCoalesceState oldState, out object oldValue)
        {
            // The old value is captured only when the targets agreed; Differing and other states
            // keep a null value.
            oldState = m_inspectableState;
            oldValue = null;
            if ((this is IInspectorInputGadget) == false || (m_boundInspectable == null))
            {
                return Guid.Empty;
            }

            if (oldState == eInspectorCoalesceState.Identical)
            {
                oldValue = RetrieveBoundInspectable(out oldState);
            }


            // The set removes duplicates among the undo objects collected from asset extensions,
            // inspectable targets, plain targets and proxy objects.
            var objectsToMarkAsUndoable = new System.Collections.Generic.HashSet<object>();
            foreach (var invocationTarget in InspectableInvocationTargets)
            {
                var assetExt = InspectorAssetExtManager.GetExtension(invocationTarget.GetType());
                if (assetExt != null)
                {
                    var attachedPropertyName = m_boundInspectable.AttachedProperty?.Name;
                    var extraObjects = assetExt.GetExtraUndoObjects(invocationTarget, attachedPropertyName);
                    if (extraObjects != null)
                    {
                        objectsToMarkAsUndoable.UnionWith(extraObjects);
                    }
                }

                if (invocationTarget is IInspectable inspector)
                {
                    objectsToMarkAsUndoable.UnionWith(inspector.UndoObjects);
                }
                else
                {
                    objectsToMarkAsUndoable.Add(invocationTarget);
                }

                var inspectableObjects = m_boundInspectable?.ProxyObject?.GetUndoObjects(invocationTarget);
                if (inspectableObjects != null)
                {
                    objectsToMarkAsUndoable.UnionWith(inspectableObjects);
                }
            }

            // Begin undoable for inspectable combining bound objects with objects from the inspectable attribute
            var undoId = Guid.Empty;
            // Opens an action only when none is open. An empty id makes
            // EndUndoableBoundInspectable return without applying, so the pair writes to the
            // targets only when it opened its own action.
            if (UndoManager.CurrentAction == null)
            {
                undoId = UndoManager.StartUndoableAction($"Inspector: {m_boundInspectable.LocalisedName} altered", objectsToMarkAsUndoable);
            }

            return undoId;
        }

        protected void EndUndoableBoundInspectable(Guid undoActionId, eInspectorCoalesceState oldState, object oldValue)
        {
            if (undoActionId == Guid.Empty)
            {
                return;
            }
            // The guard is raised so applying does not re-enter through change callbacks.
            m_ignoreInspectableChanged = true;
            var newValue = ApplyToBoundInspectable();
            // An edit that left state and value unchanged cancels the action, so no empty undo
            // entry remains.
            if (oldState == m_inspectableState && ResourcesHelper.CompareResourcePropertyValue(oldValue, newValue))
            {
                UndoManager.CancelUndoableAction(undoActionId);
            }
            else
            {
                UndoManager.EndUndoableAction(undoActionId);
            }
            m_ignoreInspectableChanged = false;
        }

        /// <summary>
        /// Tries to apply the gadget's value to the attached inspectable target with undo support
        /// </summary>
        protected virtual void ApplyUndoableBoundInspectable()
        {
            var undoId = StartUndoableBoundInspectable(out var oldState, out var oldValue);
            EndUndoableBoundInspectable(undoId, oldState, oldValue);
        }

        /// <summary>
        /// Called when any gadget throws a value changed event if it has an inspectable attached 
        /// </summary>
        protected void OnGadgetChanged_Inspectable(string _value)
        {
            // Entry point for user edits; ignored while applying or while binding is off.
            if (m_ignoreInspectableChanged || AllowInspectableBinding == false)
            {
                return;
            }

            ApplyUndoableBoundInspectable();
        }

        /// <summary>
        /// Tries to apply the gadget's value to the attached inspectable target
        /// </summary>
        protected virtual object ApplyToBoundInspectable(object _newvalue = null)
        {
            if (m_boundInspectable == null)
            {
                return null;
            }
            if (this is IInspectorInputGadget gadget)
            {
                // An explicit value wins over the gadget's current text.
                var value = _newvalue?.ToString() ?? gadget.ValueToString();

                try
                {
                    // We use TryParseString instead of TryParse here, because this is the owning gadget setting 
                    // a value on the resource property (inspectable) it represents
                    // (TryParse is used for setting values on resources that the gadget does not own).
                    if (!ResourcesHelper.TryParseString(value, m_boundInspectable.GetTargetType(), out var parsedvalue))
                    {
                        // Text that does not parse is not written. The targets are re-read and the
                        // state refreshed, and the value is returned.
                        var oldret = RetrieveBoundInspectable(out var retState);
                        UpdateInspectorCoalesceState(retState);
                        return oldret;
                    }

                    foreach (var target in InspectableInvocationTargets)
                    {
                        m_boundInspectable.SetValue(parsedvalue, target);
                    }

                    var ret = RetrieveBoundInspectable(out var state);
                    
                    // A target may store something other than what was set. The read-back value is
                    // then pushed to the gadget so it shows what was stored.
                    if (!InspectorHelper.Compare(ret, parsedvalue))
                    {
                        OnBoundInspectableChanged(ret, state);
                    }
                    else
                    {
                        UpdateInspectorCoalesceState(state);
                    }

                    return ret;
                }
                catch (Exception ex)
                {
                    YYDebug.PrintException($"Failed to apply to bound inspectable {value}", ex);
                    // failure, we should update from bound inspectable though
                }
            }

            // Reached when the gadget is not an inspector input or applying threw; the current
            // target value is returned with its state.
            var fail = RetrieveBoundInspectable(out var failState);
            UpdateInspectorCoalesceState(failState);
            return fail;
        }

        /// <summary>
        /// Tries to apply the gadget's value to the attached inspectable target
        /// </summary>
        protected virtual object ApplyToBoundInspectableTyped(object _newvalue)
        {
            if (m_boundInspectable == null)
            {
                return null;
            }
            if (this is IInspectorInputGadget)
            {
                try
                {
                    // Unlike ApplyToBoundInspectable, the value is written as given, without
                    // parsing text.
                    object parsedvalue = _newvalue;

                    foreach (var target in InspectableInvocationTargets)
                    {
                        m_boundInspectable.SetValue(parsedvalue, target);
                    }

                    var ret = RetrieveBoundInspectable(out var state);

                    if (!InspectorHelper.Compare(ret, parsedvalue))
                    {
                        OnBoundInspectableChanged(ret, state);
                    }
                    else
                    {
                        UpdateInspectorCoalesceState(state);
                    }

                    return ret;
                }
                catch (Exception ex)
                {
                    YYDebug.PrintException($"Failed to apply to bound inspectable {m_boundInspectable.LocalisedName}", ex);
                    // failure, we should update from bound inspectable though
                }
            }

            var fail = RetrieveBoundInspectable(out var failState);
            UpdateInspectorCoalesceState(failState);
            return fail;
        }
        #endregion

        #region Bound Objects
        /// <summary>
        /// Binds the given IResourceHandle to the gadget.
        /// Bound handle changes properties if it can
        /// returning an instance of the bound resource
        /// </summary>
        /// <param name="_o">Resource Handle to Bind</param>
        public virtual void BindModelObject(IChangeable _o)
        {
            // To allow "tooltip" gadgets to propagate binding
            if (_o != BoundObject)
            {
                // A different object replaces the current binding; binding needs BindPropertyName.
                // Children are always visited with the same object, even when this gadget bound
                // nothing.
                if (BoundObject != null)
                {
                    UnbindModelObject();
                }
                if (string.IsNullOrWhiteSpace(BindPropertyName) == false)
                {
                    BindObjectProperty(_o);
                }
            }
            foreach (var child in ChildGadgets)
            {
                child.BindModelObject(_o);
            }
            foreach (var child in ChildWindows)
            {
                child.BindModelObject(_o);
            }
            foreach (var child in Gadgets)
            {
                child.BindModelObject(_o);
            }
        }

        protected void OnBoundInspectableChanged(object _value, eInspectorCoalesceState _newstate)
        {
            // Only inspector input gadgets display values.
            if ((this is IInspectorInputGadget) == false)
            {
                return;
            }

            m_ignoreInspectableChanged = true;

            UpdateInspectorCoalesceState(_newstate);

            // Differing, Disallowed and Error states change only the state display and keep the
            // shown value.
            if (m_inspectableState == eInspectorCoalesceState.Identical)
            {
                SetFromInspectableProperty(_value);
            }

            m_ignoreInspectableChanged = false;
        }

        protected object RetrieveBoundInspectable(out eInspectorCoalesceState _values)
        {
            // States returned: Error when unbound or a read threw, Disallowed when several targets
            // exist but coalescing is off, Differing when any target differs from the first, and
            // Identical otherwise. Targets 5 and 5 give Identical with 5; targets 5 and 6 give
            // Differing with null.
            if (m_boundInspectable == null)
            {
                _values = eInspectorCoalesceState.Error;
                return null;
            }

            if (!m_boundInspectable.AllowCoalesce && InspectableInvocationTargets.Count > 1)
            {
                _values = eInspectorCoalesceState.Disallowed;
                return null;
            }

            try
            {
                object currentValue = null;
                // An empty target list gives Identical with a null value.
                bool first = false;
                foreach (var target in InspectableInvocationTargets)
                {
                    var value = m_boundInspectable.GetValue(target);
                    if (!first)
                    {
                        currentValue = value;
                        first = true;
                    }
                    else if (InspectorHelper.Compare(value, currentValue) == false)
                    {
                        _values = eInspectorCoalesceState.Differing;
                        return null;
                    }
                }

                _values = eInspectorCoalesceState.Identical;
                return currentValue;
            }
            catch (Exception ex)
            {
                YYDebug.PrintException("Failed to retrieve bound inspectable", ex);
                // failure, we should update from bound inspectable though
            }

            _values = eInspectorCoalesceState.Error;
            return null;
        }

        protected virtual void SetFromInspectableProperty(object _value)
        {
            // Swaps in the inspectable's property for one call so SetFromBoundProperty overrides
            // see it, then restores the model binding's property.
            var oldProperty = m_bindProperty;
            m_bindProperty = m_boundInspectable.AttachedProperty;
            SetFromBoundProperty(_value);
            m_bindProperty = oldProperty;
        }

        private void UpdateInspectorCoalesceState(eInspectorCoalesceState _newstate)
        {
            // The gadget is notified only on a real change.
            if (m_inspectableState == _newstate)
            {
                return;
            }

            m_inspectableState = _newstate;
            (this as IInspectorInputGadget)?.ChangeInspectorState(_newstate);
        }

        public virtual void UnbindModelObject()
        {
            // Stops this gadget's own watching. The children are skipped once destroyed, because
            // their lists are gone.
            UnbindObjectProperty();
            if (!Destroyed)
            {
                foreach (var child in ChildGadgets)
                {
                    child.UnbindModelObject();
                }
                foreach (var child in ChildWindows)
                {
                    child.UnbindModelObject();
                }
                foreach (var child in Gadgets)
                {
                    child.UnbindModelObject();
                }
            }
        }

        // Utility Methods for setting and getting values of the Bound Object
        protected bool BindObjectProperty(IChangeable _object)
        {
            try
            {
                var resource = _object as ResourceBase;
                PropertyInfo prop = null;

                if (resource != null)
                {
                    // For resources, the adapter's property wins over one on the resource.
                    // BoundObject becomes the adapter only when the adapter declares the property.
                    var resourceAdapter = resource.adapter<ResourceAdapter>();
                    var typeIsDefined = resourceAdapter?.GetType().GetProperty(BindPropertyName) != null;

                    // Order of precedence, the default resourceadapter is querried for support (unless overrided)
                    // prior to the legacy, direct resource query
                    prop = resourceAdapter?.GetType().GetProperty(BindPropertyName);
                    if (prop == null)
                    {
                        prop = resource.GetType().GetProperty(BindPropertyName);
                    }

                    BoundObject = typeIsDefined ? resourceAdapter : resource;
                    // Stopping before starting keeps a single subscription when binding again.
                    resource.StopWatchingForChange(OnBoundObjectChanged);
                    resource.StartWatchingForChange(OnBoundObjectChanged);
                }
                else
                {
                    // This will be an experimental case, more or less hard coded this should target all IResourceHandlePropertySupport props
                    prop = _object?.GetType().GetProperty(BindPropertyName);
                    BoundObject = _object;
                }

                if (null != prop)
                {
                    this.m_bindProperty = prop;

                    // A property whose feature is off disables the gadget and shows nothing.
                    if (IsFeatureDisabled(resource))
                    {
                        RequestDisabled = true;
                        return false;
                    }

                    // The current value is shown before the gadget starts sending edits.
                    var getter = this.m_bindProperty.GetMethod;
                    var value = getter.Invoke(BoundObject, null);
                    SetFromBoundProperty(value);

                    if (this is IInputGadget inputGadget)
                    {
                        // Removing first keeps a single handler.
                        inputGadget.OnValueChanged.Remove(OnGadgetChanged);
                        inputGadget.OnValueChanged.DoEveryTime(OnGadgetChanged);
                    }

                    _object.StopWatchingForChange(OnBoundObjectChanged);
                    _object.StartWatchingForChange(OnBoundObjectChanged);
                }
            }
            catch (Exception ex)
            {
                YYDebug.PrintException("GUIBase.BindObjectProperty", ex);
            }

            return false;
        }

        private bool IsFeatureDisabled(ResourceBase resource)
        {
            // No adapter means no feature flag, so the feature counts as enabled.
            var resourceAdapter = resource?.adapter<ResourceAdapter>();
            if (resourceAdapter == null)
            {
                return false;
            }

            string bindingPropertyName = BindPropertyName;
            string featureIdForProperty = resourceAdapter.FeatureFlagFor(bindingPropertyName);
            return IDE.IsFeatureEnabled(featureIdForProperty, true) == false;
        }

        private void UnbindObjectProperty()
        {
            // Clears the binding and the gadget's edit handler, so neither side updates the other
            // afterwards.
            if (BoundObject != null)
            {
                BoundObject.StopWatchingForChange(OnBoundObjectChanged);
                BoundObject = null;
                m_bindProperty = null;
            }
            if (this is IInputGadget inputGadget)
            {
                inputGadget.OnValueChanged.Remove(OnGadgetChanged);
            }
        }

        /// <summary>
        /// Called when the gadget is changed through user input and transmits this data to the bound resource
        /// </summary>
        private void OnGadgetChanged(string _newValue)
        {
            // Gadgets can block writes to the bound property with BlockApplyToBoundProperty.
            if ((GUIFlags & eGUIFlags.BlockApplyToBoundProperty) == 0)
            {
                ApplyToBoundProperty();
            }
        }

        /// <summary>
        /// Fired when the bound resource has a property changed event
        /// Ensures the gadget's data is kept up to date with the resource
        /// </summary>
        protected virtual void OnBoundObjectChanged(object _sender, string _propertyName)
        {
            if (BoundObject == null)
            {
                return;
            }

            // Nested resources fire events with names in the form of "Sprite.Name", so we check the bound object contains the bind property name
            int bindPropertyLen = BindPropertyName.Length;
            // Matches the wildcard, the bound name itself, or a nested name under it, and
            // overrides can add cases. With BindPropertyName "Sprite", "Sprite" and "Sprite.Name"
            // match but "SpriteIndex" does not, because its next character is not a dot.
            var targetChanged = _propertyName == Changeable.Wildcard ||
                                (_propertyName.StartsWith(BindPropertyName) && ((_propertyName.Length == bindPropertyLen || _propertyName[bindPropertyLen] == '.') && RespondToBoundPropertyChange(_propertyName)))
                                || AdditionalCondition(_sender, _propertyName);
            if (targetChanged)
            {
                try
                {
                    // Errors while reading or showing the value are logged and the notice is
                    // dropped.
                    var value = RetrieveBoundProperty();
                    OnBoundPropertyChanged(value);
                }
                catch (Exception ex)
                {
                    YYDebug.PrintException("OnBoundObjectChanged Exception", ex);
                }
            }
        }

        /// <summary>
        /// Override to ignore some matching names, such as nested ones.
        /// </summary>
        protected virtual bool RespondToBoundPropertyChange(string _propertyName)
        {
            return true;
        }

        /// <summary>
        /// Override to react to notices the name match misses; it is checked even when the name
        /// matched nothing.
        /// </summary>
        protected virtual bool AdditionalCondition(object _sender, string _propertyName)
        {
            return false;
        }

        private void OnBoundPropertyChanged(object _value)
        {
            // We have to unassociate our event to avoid re-applying it - this is just how it works
            if (this is IInputGadget inputGadget)
            {
                // The edit handler is detached while the value is shown, so the gadget's own
                // value-changed event does not write it back to the object.
                inputGadget.OnValueChanged.Remove(OnGadgetChanged);
                SetFromBoundProperty(_value);
                inputGadget.OnValueChanged.DoEveryTime(OnGadgetChanged);
            }
            else
            {
                SetFromBoundProperty(_value);
            }
        }

        /// <summary>
        /// Retrieves a property of the bound object and applies it to the gadget for display and potentially
        /// editing
        /// </summary>
        public object RetrieveBoundProperty()
        {
            // Null when unbound or no property was found.
            if ((BoundObject == null) || !(m_bindProperty != null))
            {
                return null;
            }

            var value = m_bindProperty.GetMethod.Invoke(BoundObject, null);
            return value;
        }

        /// <summary>
        /// Applies the gadget data to the attached object property
        /// </summary>
        protected virtual void ApplyToBoundProperty()
        {
            // Converts the gadget's text to the property type. Text that does not parse is
            // ignored, and errors are written to the console.
            if (null == m_bindProperty)
            {
                return;
            }
            if (this is IInputGadget gadget)
            {
                var val = gadget.ValueToString();
                try
                {
                    var t = m_bindProperty.PropertyType;
                    object newvalue = null;
                    if (ResourcesHelper.TryParseString(val, t, out newvalue))
                    {
                        SetBoundProperty(newvalue);
                    }
                    
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine("ApplyToBoundProperty:{0}({1}) - {2}", BindPropertyName, val, e.ToString());
                }
                catch (Exception e)
                {
                    Console.WriteLine("ApplyToBoundProperty error: {0}", e.ToString());
                }
            }
        }

        /// <summary>
        /// Sets the value of the bound object property with the specified _value
        /// </summary>
        public void SetBoundProperty(object _value)
        {
            if (null == m_bindProperty)
            {
                return;
            }
            var setter = m_bindProperty.SetMethod;
            try
            {
                // Watching pauses during the write so the object's own change notice does not come
                // back here.
                BoundObject.StopWatchingForChange(OnBoundObjectChanged);
                setter?.Invoke(BoundObject, new object[] { _value });

                // A setter may store a different value than given, so the gadget is updated to
                // show what was stored.
                var newValue = RetrieveBoundProperty();
                if (!ResourcesHelper.CompareResourcePropertyValue(newValue, _value))
                {
                    OnBoundPropertyChanged(newValue);
                }

                BoundObject.StartWatchingForChange(OnBoundObjectChanged);
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("SetBoundProperty:{0}({1}) - {2}", BindPropertyName, _value, e.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine("SetBoundProperty error:{0},{1} - {2}", BindPropertyName, _value, e.ToString());
            }
        }

        /// <summary>
        /// Sets the gadgets properties with the specified object (This should be the result of a GetValue)
        ///For overrides: watch out for IResourceRef - if you're overriding this and know nothing you're probable not getting valuable refresh events from that control. (when _propertyValue is an indenifiable resource)
        /// </summary>
        protected virtual void SetFromBoundProperty(object _propertyValue)
        {
            // Null values and gadgets without text input are ignored. Numbers use the long format,
            // string lists are joined with commas, and other values use ToString.
            if (_propertyValue != null && this is IInputGadget gadget)
            {
                if (_propertyValue is float)
                {
                    gadget.ValueFromString((((float)_propertyValue)).ToString(ms_floatingpointFormat));
                }
                else if (_propertyValue is double)
                {
                    gadget.ValueFromString((((double)_propertyValue)).ToString(ms_floatingpointFormat));
                }
                else if (_propertyValue is decimal)
                {
                    gadget.ValueFromString((((decimal)_propertyValue)).ToString(ms_floatingpointFormat));
                }
                else if (_propertyValue is IList<string>)
                {
                    gadget.ValueFromString(string.Join(",", (IList<string>)_propertyValue));
                }
                else
                {
                    gadget.ValueFromString(_propertyValue.ToString());
                }
            }
        }
        #endregion

        // Find Module IProvideIDE
        public IProvideIDE FindOwnerModule()
        {
            GUIBase g = this;
            IProvideIDE pIDEinterface = null;
            // Returns the first owner up the parent chain that implements IProvideIDE, or null.
            while (g != null)
            {
                if (g.Owner is IProvideIDE)
                {
                    pIDEinterface = g.Owner as IProvideIDE;
                    break;
                }

                g = g.parent;
            }
            return pIDEinterface;
        }

        public static int GetGadgetCount(GUIBase g)
        {
            // Every descendant derives from GUIBase, so this counts all descendants and context
            // menus, not the gadget itself.
            var lg = new List<GUIBase>();
            g.FindGadgets(typeof(GUIBase), lg, true, true);
            return lg.Count;
        }

        public void ImageLoadCompletionHandler(AsyncImageLoadCompletions recentCompletions)
        {
            // A finished image load only schedules a redraw; the completions are not read.
            RequireRender = true;
        }

        /// <summary>
        /// Slot numbers for the lazy events in m_LazyFields. Each lazy event binds its own member,
        /// and two events using the same member would share a slot.
        /// </summary>
        private enum LazyEventIndex
        {
            LayoutCreated,

            PostRender,
            PreRender,
            PostClientRender,

            DragRender,

            MouseOver,
            MouseLeftDoubleClick,

            PreviewMouseInput,
            FingerDown,

            DeactivatedChange,

            Resize,
            MinimumSizeChange,
            SetParent,
            SetOwner,
            Scroll,

            KeyPressed,
            KeyUp,

            BeginDrag,
            DragEnter,
            DragLeave,
            DragOver,
            GadgetDropped,
            InvalidGadgetDropped,
            PreviewDropTarget,
            PreviewOsDropTarget,
            WillAcceptDragGadget,

            PreviewPickWhip,
            IsPickWhipTarget,
            PickwhipEnter,
            PickwhipLeave,
            PickWhipDropped,

            GadgetDroppedOutsideDesktop,

            OSDnd,

            Destroyed,

            BeginDestroyed
        }

        /// <summary>
        /// Backing field returned by reference from OnFocusAccept.
        /// </summary>
        private WeakEventStruct<FocusAcceptCallback> m_onFocusAccept = new WeakEventStruct<FocusAcceptCallback>();

        /// <summary>
        /// Holds the lazily bound events, one slot per LazyEventIndex value, bound when the event
        /// property is read.
        /// </summary>
        private GMFieldList m_LazyFields = new GMFieldList();
    }
}
