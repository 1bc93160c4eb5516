/*
 * A scroll panel that acts as a drop target for dragged gadgets tagged with resources; it tints
 * itself while an acceptable drag is underway and passes dropped resources on.
 * CanAcceptDragGadgets makes the decision for drag begin, drag over, drop preview and will-accept
 * alike, refilling IgnoreList from ProvideIgnoreList each time. A drop filters the dragged
 * resources again and calls SetResource. When nothing listens to OnSetResource, SetResource writes
 * the first resource to the bound property through an undoable action; otherwise it raises that
 * event with the whole list. The panel's own render callback replaces the base content drawing and
 * reads the drag flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Resources
{
	public class ResourceDropPanel : ScrollPanel, IImageLoadCompletionListener
	{
		public delegate void ResourceCallback(List<ResourceBase> _resources);
		public delegate void ActivatedCallback(bool _active);

		/// <summary>
		/// This event is raised from ActivateDragState: true when an acceptable drag begins, and
		/// false on drag end or drop.
		/// </summary>
		public WeakEventStruct<ActivatedCallback> OnActivatedChange = new WeakEventStruct<ActivatedCallback>();
		public WeakEventStruct<ResourceCallback> OnSetResource = new WeakEventStruct<ResourceCallback>();

		[CSS("drag_frame_position", "9 rectangle Sizes used for all frame drawing", eCSSMode.Style)]
		public irect[] DragFrameSizes
		{
			get => m_dragFrame.Sizes;
			set => m_dragFrame.Sizes = value;
		}

		[CSS("drag_frame_options", "Options on how to render the 9 sprite frame", eCSSMode.Style)]
		public eGUIFrame DragFrameFlags
		{
			get => m_dragFrame.FrameFlags;
			set => m_dragFrame.FrameFlags = value;
		}

		[CSS("drag_frame_name", "Name of image to use for the 9 sprite frame", eCSSMode.Style)]
		public string DragFrameName
		{
			get => m_dragFrame.FrameName;
			set => m_dragFrame.FrameName = GUIStyle.ResolveGUIPath(value);
		}

		[CSS("drag_colour", "the colour to render when dragging a valid gadget over this", eCSSMode.Style)]
		public Colour DragColour{ get; set; }

		[CSS("disable_on_set", "the panel should request disabled if the bound property is set to a valid resource", eCSSMode.Style)]
		public bool DisableOnSet { get; set; }

		private GUIFrame m_dragFrame = new GUIFrame();

		private bool m_dragging = false;
		private bool m_dragOver = false;

		public Func<List<ResourceBase>> ProvideIgnoreList;
		public readonly List<ResourceBase> IgnoreList = new List<ResourceBase>();
		public Func<ResourceBase, bool> FilterFunction;
		/// <summary>
		/// When ResourceFilter is null or empty, any resource type is accepted; otherwise the exact
		/// runtime type must be listed, so a subclass is rejected unless it is listed too.
		/// </summary>
		public Type[] ResourceFilter { get; set; }
		public Type ResourceType { get; set; }

		public ResourceDropPanel() : base("resource_drop_panel")
		{
			InitialisePanel();
		}

		public ResourceDropPanel(string _type) : base(_type)
		{
			InitialisePanel();
		}

		protected void InitialisePanel()
		{
			DisableOnSet = false;
			
			StyleName = "resource_drop_panel";

			// Cyan is applied only if nothing has set a colour yet.
			if (DragColour == null)
				DragColour = Colour.Cyan;

			// add our own render override callback
			OnRender.Remove(RenderContent);

			// RenderContent was removed just before this, so this callback is the panel's only
			// content drawing; it also draws the normal frame when no drag is active.
			OnRender.DoEveryTime(ResourceDropPanel_Render);
			// overriding panel's events to do our own thing
			OnDragOver.DoEveryTime(ResourceDropPanel_DragOverEvent);
			OnDragLeave.DoEveryTime(ResourceDropPanel_DragLeaveEvent);
			OnPreviewDropTarget.DoEveryTime(ResourceDropPanel_PreviewDropTargetEvent);
			OnWillAcceptDragGadget.DoEveryTime(ResourceDropPanel_WillAcceptDragGadgetEvent);
			OnGadgetDropped.DoEveryTime(ResourceDropPanel_GadgetDroppedEvent);
			WindowManager.OnBeginDrag.DoEveryTime(ResourceDropPanel_BeginDrag);
			WindowManager.OnEndDrag.DoEveryTime(ResourceDropPanel_EndDrag);
		}

		public override void Destroy()
		{
			WindowManager.OnBeginDrag.Remove(ResourceDropPanel_BeginDrag);
			WindowManager.OnEndDrag.Remove(ResourceDropPanel_EndDrag);
			base.Destroy();
		}

		/// <summary>
		/// Here a single acceptable resource makes the whole drag acceptable. For example, a drag
		/// carrying one listed resource type and one gadget with no resource Tag returns true.
		/// </summary>
		private bool CanAcceptDragGadgets(List<GUIBase> _dragGadgets)
		{
			if (Deactivated == true)
				return false;

			if (ProvideIgnoreList != null)
			{
				IgnoreList.Clear();
				IgnoreList.AddRange(ProvideIgnoreList());
			}

			foreach (ResourceBase r in _dragGadgets.Select(_g => _g.Tag as ResourceBase).ToList())
			{
				if (r != null && IgnoreList.Contains(r) == false && (ResourceFilter == null || ResourceFilter.Any() == false || ResourceFilter.Contains(r.GetType())))
				{
					if (FilterFunction == null || FilterFunction(r))
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Both activating and deactivating clear m_dragOver, and listeners are notified only when
		/// there are any.
		/// </summary>
		protected virtual void ActivateDragState(bool _activate)
		{
			m_dragging = _activate;
			m_dragOver = false;
			RequireRender = true;

			if(OnActivatedChange.HasListeners)
				OnActivatedChange.Throw(_activate);
		}

		protected void ResourceDropPanel_BeginDrag(List<GUIBase> _dragGadgets)
		{
			if (CanAcceptDragGadgets(_dragGadgets) == true)
				ActivateDragState(true);
		}

		protected void ResourceDropPanel_EndDrag(List<GUIBase> _dragGadgets, bool _accepted)
		{
			ActivateDragState(false);
		}

		protected void ResourceDropPanel_DragOverEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			if (CanAcceptDragGadgets(_dragGadgets) == true)
			{
				m_dragOver = true;
				RequireRender = true;
			}
		}

		protected void ResourceDropPanel_DragLeaveEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			m_dragOver = false;
			RequireRender = true;
		}

		protected GUIBase ResourceDropPanel_PreviewDropTargetEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			if (CanAcceptDragGadgets(_dragGadgets) == false)
				return null;

			return this;
		}

		protected bool ResourceDropPanel_WillAcceptDragGadgetEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			return CanAcceptDragGadgets(_dragGadgets);
		}

		protected void ResourceDropPanel_GadgetDroppedEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			// The drag state is cleared at drop time, so the highlight goes as soon as the gadgets
			// land.
			ActivateDragState(false);
			RequireRender = true;

			// Uses the IgnoreList filled by the last acceptance check, and checks ResourceFilter
			// again; gadgets whose Tag is not a resource are skipped.
			List<ResourceBase> resources = _dragGadgets.Select(_g => _g.Tag as ResourceBase).Where(_r=> _r != null && IgnoreList.Contains(_r) == false && (ResourceFilter == null || ResourceFilter.Any() == false || ResourceFilter.Contains(_r.GetType()))).ToList();
			// FilterFunction is a separate pass. For example, three gadgets where one has no
			// resource, one is ignored and one passes give a one-element list; if none pass,
			// nothing is set.
			if (FilterFunction != null)
				resources = resources.Where(_r => FilterFunction(_r)).ToList();
			if(resources.Count > 0)
				SetResource(resources);
		}

		/// <summary>
		/// Without listeners, only the first resource is written and the rest are dropped; the
		/// refresh runs once, after the action, and not inside it.
		/// </summary>
		protected void SetResource(List<ResourceBase> _resources)
		{
			// set if we have nothing to listen to the event
			if (OnSetResource.HasNoListeners)
			{
				ResourceBase resource = _resources[0];
				UndoManager.DoUndoableAction("Set Resource", BoundObject, () => { SetBoundProperty(resource); }, GetParentWindow()?.Owner);
				SetFromBoundProperty(RetrieveBoundProperty());
				return;
			}

			// otherwise relay the event
			OnSetResource.Throw(_resources);
		}

		protected void SetResource(ResourceBase _resource)
		{
			SetResource(new List<ResourceBase>{_resource});
		}

		/// <summary>
		/// The bound value matters here only through DisableOnSet: any non-null value requests
		/// disabled, and null re-enables.
		/// </summary>
		protected override void SetFromBoundProperty(object _propertyValue)
		{
			if (DisableOnSet)
				RequestDisabled = (_propertyValue != null);
		}

		protected void ResourceDropPanel_Render(TimeSpan _deltatime, rect _contentArea)
		{
			// The drag frame is used only while dragging and only when it is valid, and DragColour
			// is used only while a drag is over the panel. So an acceptable drag elsewhere draws
			// the drag frame in ContentColour.
			GUIFrame f = (m_dragging == true && m_dragFrame.Valid == true) ? m_dragFrame : Frame;
			Colour c = (m_dragOver == true) ? DragColour : ContentColour;
			
			if (c != null && c.Value != 0)
			{
				if (f.Valid == true)
					f.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, c, DPIPixelToScreenConversion);
				else
					Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, c);
			}
		}
	}
}
