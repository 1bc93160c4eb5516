/*
 * A button that shows the resource held in a bound property and lets the user replace it in two
 * ways: clicking opens a resource picker, and dropping a dragged gadget whose Tag is a matching
 * resource sets it directly. Both paths end in SetProperty, which either hands the resource to
 * SelectResourceDelegate or writes it through an undoable action and then refreshes the label
 * through SetFromBoundProperty. Window-manager drag begin and end events set m_dragging for the
 * whole drag, while the button's own drag-over and leave events toggle m_dragOver; the render
 * override reads both flags to tint the button. IgnoreList is refilled from ProvideIgnoreList
 * before each picker opening and each acceptance check.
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
	public class ResourceButton : BrowseButton
	{
		[CSS("check_property", "property name to find and compare check_property_value against before adding a resource to the button list", eCSSMode.Style)]
		public string CheckProperty { get; set; }
		[CSS("check_property_value", "property value to compare against before adding a resource to the button list", eCSSMode.Style)]
		public string CheckPropertyValue { get; set; }
		[CSS("has_default", "whether or not the resource list should have a default 'no resource' entry", eCSSMode.Style)]
		public bool HasDefault { get; set; }
		[CSS("allow_create", "whether to allow creating a new resource", eCSSMode.Style)]
		public bool AllowCreate { get; set; }
		[CSS("default_localisation_caption", "default localised label caption to use when no resource is assigned", eCSSMode.Style)]
		public string DefaultLocalisationCaption { get; set; }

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
			// The name is resolved through GUIStyle.ResolveGUIPath before it is stored, so the
			// getter returns the resolved path rather than the value given in the stylesheet.
			set => m_dragFrame.FrameName = GUIStyle.ResolveGUIPath(value);
		}

		[CSS("drag_colour", "the colour to render when dragging a valid gadget", eCSSMode.Style)]
		public Colour DragColour { get; set; }

		[CSS("drag_over_colour", "the colour to render when dragging a valid gadget over this", eCSSMode.Style)]
		public Colour DragOverColour { get; set; }

		[CSS("resource_type", "type of resource this resource button handles", eCSSMode.Style)]
		public string ResourceTypeName { get; set; }

		/// <summary>
		/// When false, CanAcceptDragGadget rejects every drag, so the button neither highlights nor
		/// accepts drops, though clicking still opens the picker.
		/// </summary>
		public bool AllowDrag { get; set; } = true;

		private GUIFrame m_dragFrame = new GUIFrame();

		private bool m_dragging = false;
		private bool m_dragOver = false;

		/// <summary>
		/// IgnoreList is cleared and refilled whenever ProvideIgnoreList is set, so entries added
		/// by hand only last while ProvideIgnoreList is null.
		/// </summary>
		public readonly List<ResourceBase> IgnoreList = new List<ResourceBase>();

		/// <summary>
		/// This is the resource currently shown, and it is watched for changes; only
		/// UpdateViewResource replaces it, so the old watch is always removed first.
		/// </summary>
		private ResourceBase propertyResource;
		
		public ResourceButton() : base()
		{
			// HasDefault starts as true, so the picker offers a 'no resource' entry unless the
			// stylesheet turns it off.
			HasDefault = true;

			OnButtonClick.DoEveryTime(ResourceButton_ButtonClicked);

			OnPreviewDropTarget.DoEveryTime(ResourceButton_PreviewDropTargetEvent);
			OnWillAcceptDragGadget.DoEveryTime(ResourceButton_WillAcceptGadget);
			OnGadgetDropped.DoEveryTime(ResourceButton_GadgetDropped);
			OnDragOver.DoEveryTime(ResourceButton_DragOverEvent);
			OnDragLeave.DoEveryTime(ResourceButton_DragLeaveEvent);
			// Drag begin and end are global window-manager events, so every resource button hears
			// every drag; these two subscriptions are the ones Destroy removes.
			WindowManager.OnBeginDrag.DoEveryTime(ResourceButton_BeginDrag);
			WindowManager.OnEndDrag.DoEveryTime(ResourceButton_EndDrag);

			DragColour = Colour.LightBlue;
			DragOverColour = Colour.Blue;
			StyleName = "resource_button";
		}

		public override void Destroy()
		{
			WindowManager.OnBeginDrag.Remove(ResourceButton_BeginDrag);
			WindowManager.OnEndDrag.Remove(ResourceButton_EndDrag);
			m_dragFrame.FrameName = null;
			base.Destroy();
		}

		/// <summary>
		/// A resource value shows its name, and the label style depends on whether the resource
		/// belongs to the current project. Any other value shows a 'no resource' caption. For
		/// example, with no DefaultLocalisationCaption and asset data for ResourceTypeName whose
		/// singular name localises to "Sprite", the label key is PropertyButton_NoResourceArg with
		/// the argument "Sprite".
		/// </summary>
		protected override void SetFromBoundProperty(object _propertyValue)
		{
			ResourceBase r = _propertyValue as ResourceBase;
			if (r != null)
			{
				// clear localisation, in case it's set from the stylesheet or PrefabStudio default
				this.LocalisedLabel = null;
				// overwrite any label assigned by local or stylesheet
				this.Label = r.name;
				// The type name is taken from the first bound resource only when the stylesheet
				// did not set it; drops must later match this exact runtime type name, so a
				// subclass instance is rejected.
				if (ResourceTypeName == null)
					ResourceTypeName = r.GetType().Name;

				if (LabelGadget != null)
					LabelGadget.StyleName = (r.project != ProjectInfo.Current) ? "prefab_label_colour" : "label_default_colour";
			}
			else
			{
				if (!string.IsNullOrEmpty(DefaultLocalisationCaption))
					LocalisedLabel = DefaultLocalisationCaption;
				else
				{
					IDEAssetData data = IDEAssetData.GetData(ResourceTypeName);
					if (data != null)
					{
						string resourceSingularName = Language.GetString(data.singularName);
						LocalisedLabel = "PropertyButton_NoResourceArg";
						LocalisationArguments = new string[] { resourceSingularName };
					}
					else
						LocalisedLabel = "PropertyButton_NoResource";
				}

				if (LabelGadget != null)
					LabelGadget.StyleName = "label_default_colour";
			}

			// This runs in both branches, so a null value still stops watching the previously
			// shown resource.
			UpdateViewResource(r);
		}

		private void UpdateViewResource(ResourceBase newView) {
			// The watch is stopped before the field is replaced so the old resource no longer
			// calls back into this button; the null-conditionals cover the first call and null
			// values.
			propertyResource?.StopWatchingForChange(OnBoundObjectChanged, null);
			propertyResource = newView;
			propertyResource?.StartWatchingForChange(OnBoundObjectChanged, null);
		}

		/// <summary>
		/// This counts a change as relevant only when it comes from the shown resource and the
		/// changed property is name; other properties of that resource, and changes from other
		/// senders, return false.
		/// </summary>
		protected override bool AdditionalCondition(object _sender, string _propertyName) {
			return PropertyResourceWasRenamed(_sender, _propertyName);
		}

		private bool PropertyResourceWasRenamed(object _sender, string _propertyName) {
			return _sender == propertyResource && _propertyName == "name";
		}
		
		/// <summary>
		/// While a drag this button can accept is underway, normal button drawing is skipped
		/// entirely; a null colour, or one whose Value is 0, leaves the button blank for the whole
		/// drag.
		/// </summary>
		protected override void Button_RenderEvent(TimeSpan _deltatime, rect _contentArea)
		{
			if (m_dragging == true)
			{
				Colour c = (m_dragOver == true) ? DragOverColour : DragColour;
				if (c != null && c.Value != 0)
				{
					if (m_dragFrame.Valid == true)
						m_dragFrame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, c, DPIPixelToScreenConversion);
					else
						Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, c);
				}

				return;
			}

			base.Button_RenderEvent(_deltatime, _contentArea);
		}
		
		protected virtual void ResourceButton_ButtonClicked()
		{
			if (ProvideIgnoreList != null)
			{
				IgnoreList.Clear();
				IgnoreList.AddRange(ProvideIgnoreList());
			}

			List<ListViewItem> extraListItems = null;
			if (ProvideListItems != null)
				extraListItems = ProvideListItems();
			
			// The picker gets its IDE provider from the owner of the active window. The type array
			// has a single entry taken from the serialisation metadata of ResourceTypeName, and
			// that entry is null when no metadata is found.
			Window w = IDE.WindowManager.ActiveWindow as Window;
			SolbeTec.Plugins.IProvideIDE ide = w.Owner as SolbeTec.Plugins.IProvideIDE;

			ResourceListViewParams parameters = new ResourceListViewParams(ide,
				new Type[] { SerialiseInfo.GetMetaData(ResourceTypeName)?.type })
			{
				FocusParent = this,
				AddNone = HasDefault,
				AddNew = AllowCreate,
				IgnoreList = IgnoreList.ToArray(),
				FilterFunction = FilterFunction,
				ExtraListItems = extraListItems,
				ShowResourceContextMenu = ShowResourceContextMenu
			};

			IDEAssetData assetData = IDEAssetData.GetData(SerialiseInfo.GetMetaData(ResourceTypeName)?.type?.Name);
			if (assetData?.singularName != null)
			{
				parameters.LocalisationCaption = "AssetExplorer_SelectResourceType";
				parameters.LocalisationArgs = new string[] { Language.GetString(assetData.singularName) };
			}

			// The picker's selection is routed through ResourceButton_MenuSelect, so it follows
			// the same SetProperty path as a drop.
			ResourcesHelper.ShowResourceAssetExplorer(parameters, ResourceButton_MenuSelect);
		}

		/// <summary>
		/// A drag is accepted only if the button is active, dragging is allowed, the gadget's Tag
		/// is a resource that is not in the freshly rebuilt IgnoreList, its type name equals
		/// ResourceTypeName, and FilterFunction is null or passes it. Callers pass only the first
		/// dragged gadget, so a multi-gadget drag is judged by that one alone.
		/// </summary>
		private bool CanAcceptDragGadget(GUIBase _dragGadget)
		{
			if (Deactivated == true || AllowDrag == false)
				return false;

			ResourceBase r = _dragGadget.Tag as ResourceBase;
			if (ProvideIgnoreList != null)
			{
				IgnoreList.Clear();
				IgnoreList.AddRange(ProvideIgnoreList());
			}
			return (r != null && IgnoreList.Contains(r) == false && r.GetType().Name == ResourceTypeName &&
			        (FilterFunction == null || FilterFunction(r)));
		}

		protected void ResourceButton_MenuSelect(ResourceBase _controller)
		{
			SetProperty(_controller);
		}

		/// <summary>
		/// This provider is called on every click and every acceptance check to rebuild IgnoreList.
		/// </summary>
		public Func<List<ResourceBase>> ProvideIgnoreList;
		public Func<List<ListViewItem>> ProvideListItems;

		/// <summary>
		/// FilterFunction is passed to the picker and is also applied to drops; when it is null,
		/// every resource passes.
		/// </summary>
		public Func<ResourceBase, bool> FilterFunction;
		public Func<ResourceBase, bool> ShowResourceContextMenu;

		protected bool ResourceButton_WillAcceptGadget(List<GUIBase> _gadgets, float _mousex, float _mousey)
		{
			return CanAcceptDragGadget(_gadgets[0]);
		}

		protected GUIBase ResourceButton_PreviewDropTargetEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			if (CanAcceptDragGadget(_dragGadgets[0]) == false)
				return null;

			return this;
		}

		protected void ResourceButton_GadgetDropped(List<GUIBase> _gadgets, float _mousex, float _mousey)
		{
			ResourceBase r = _gadgets[0].Tag as ResourceBase;
			SetProperty(r);
		}

		protected void ResourceButton_DragOverEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			// The highlight is set only for an acceptable drag, while the leave handler clears it
			// unconditionally.
			if (ResourceButton_WillAcceptGadget(_dragGadgets, _mousex, _mousey) == true)
			{
				m_dragOver = true;
				RequireRender = true;
			}
		}

		protected void ResourceButton_DragLeaveEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			m_dragOver = false;
			RequireRender = true;
		}

		protected void ResourceButton_BeginDrag(List<GUIBase> _dragGadgets)
		{
			// The mouse position is passed as zero because the acceptance check ignores it.
			if (ResourceButton_WillAcceptGadget(_dragGadgets, 0.0f, 0.0f) == true)
			{
				m_dragging = true;
				m_dragOver = false;
				RequireRender = true;
			}
		}

		protected void ResourceButton_EndDrag(List<GUIBase> _dragGadgets, bool _accepted)
		{
			// The drag state is reset whatever the outcome and whichever gadget took the drop.
			m_dragging = false;
			m_dragOver = false;
			RequireRender = true;
		}

		/// <summary>
		/// When SelectResourceDelegate is assigned, nothing is written here and the delegate takes
		/// over. Otherwise the bound property is set and re-read inside the undoable action, so the
		/// label and the watched resource are refreshed whenever that action body runs.
		/// </summary>
		protected void SetProperty(ResourceBase _resource)
		{
			if (SelectResourceDelegate != null)
				SelectResourceDelegate(_resource);
			else
				UndoManager.DoUndoableAction("Set Resource View", BoundObject,
					() => { SetBoundProperty(_resource); SetFromBoundProperty(RetrieveBoundProperty()); },
					GetParentWindow()?.Owner);
		}

		public Action<ResourceBase> SelectResourceDelegate;
	}
}
