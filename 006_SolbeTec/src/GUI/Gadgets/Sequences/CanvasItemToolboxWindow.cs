/*
 * Keeps a small toolbox window beside the items selected on a sequence canvas and opens one child
 * window at a time (events, add action, edit or delete) from its four toggle buttons. Initialise
 * builds the layout and subscribes to the canvas selection events, which keep Targets in step with
 * the selection. The window is either attached to one canvas item (AttachedTo) or floats detached;
 * dragging the handle past DetachZoneLength detaches it and adds a close button and a target image
 * above the main grid. Update places this window through the canvas and then places the active
 * child window against this window's rectangle. Dragging runs HandleDown, then CanvasMouseMove,
 * then HandleUp, which calls StopDragging; while still attached this plays a bounce-back animation
 * that ends in AlignToAttachedItem.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Dragdrop;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.IDE;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using Object = SolbeTec.Resources.Object;
using Point = SolbeTec.Core.Utils.point;

// ReSharper disable ConvertToStaticType
namespace SolbeTec.GUI.Gadgets.Sequences
{
	public class CanvasItemToolboxWindow : CanvasWindow
	{
		/// <summary>
		/// Drag distance in pixels over which an attached toolbox resists being pulled;
		/// CanvasMouseMove divides the drag distance by it and detaches at a ratio of 1 or more.
		/// </summary>
		[CSS("detach_zone_length", "the length of the detach zone", eCSSMode.OBJECT)] 
		public GUIMeasurement DetachZoneLength { get; set; }
		
		/// <summary>
		/// MarginToItem as read in the constructor; AlignToAttachedItem restores it, while
		/// MarginToItem itself is null whenever the window is detached.
		/// </summary>
		private GUIMeasurement m_attachedMarginToItem;
		/// <summary>
		/// True once AlignToAttachedItem has set FrozenAlignmentRect to the item's bounds, which
		/// StopDragging then converts with ChildRectToGadgetRect; the Position setter and detaching
		/// set it false because the rect then holds a pixel anchor.
		/// </summary>
		private bool m_gadgetSpace = true;

		public readonly SequenceCanvas m_canvas;
		private CanvasWindow m_activeChildWindow;
		private IWindowInterface m_interface;
		private List<CanvasItem> m_targets;
		private Button m_activeButton;
		private Button m_closeButton;
		private Image m_targetImage;
		private Grid m_gridMain;
		
		private GUIBase m_root;

		/// <summary>
		/// Non-null while the bounce-back animation runs; Update leaves FrozenAlignmentRect alone
		/// during that time.
		/// </summary>
		private AnimationSequence m_animBounceBack;

		private GUIBase gEventNotficiation;
		private ToggleButton btnEvents;
		private ToggleButton btnAddAction;
		private ToggleButton btnEdit;
		private ToggleButton btnDelete;

		private Point m_AnimInterpolatePosition;
		/// <summary>
		/// Mouse position at the first canvas move of a drag; null until that move and again after
		/// StopDragging.
		/// </summary>
		private Point m_click;
		/// <summary>
		/// Window Left/Top in pixels when the drag handle was pressed; null means no drag is in
		/// progress, which StopDragging checks.
		/// </summary>
		private Point m_dragStart;
		private CanvasItem m_attachedTo;
		public CanvasItem AttachedTo
		{
			get { return m_attachedTo; }
			set
			{
				// The guard matters because OnAttachmentChanged swaps grid rows; setting null
				// twice would insert the close-button and image rows again.
				if (m_attachedTo == value)
				{
					return;
				}

				m_attachedTo = value;
				OnAttachmentChanged();
			}
		}
		
		public WeakEventStruct<ToolboxSelectionCallback> OnSelectionChanged = new WeakEventStruct<ToolboxSelectionCallback>();

		public List<CanvasItem> Targets
		{
			get { return m_targets; }
			// Moves the track-change subscription from every item of the old list to every item of
			// the new list before notifying. SelectedItem passes the same list back, which is
			// balanced because all items are unsubscribed and then resubscribed.
			private set
			{
				if (m_targets != null)
				{
					foreach (CanvasItem target in m_targets)
					{
						target.Track.StopWatchingForChange(TargetTrackChanged);
					}
				}
				
				m_targets = value;
				
				if (m_targets != null)
				{
					foreach (CanvasItem target in m_targets)
					{
						target.Track.StartWatchingForChange(TargetTrackChanged);
					}
				}

				TargetsChanged();
			}
		}

		public Point Position
		{
			get { return RelativeContentRect.position; }
			set
			{
				// The anchor is Left when right aligned, otherwise Left + Width. Example: Left
				// 100, Width 40, not right aligned gives x 140.
				if (Position == value)
				{
					return;
				}
				
				SetPosition(value, false, false);
				
				FrozenAlignmentRect = new rect(
					(int)(RightAligned ?
						Left.ToPixels(this) :
						Left.ToPixels(this) + Width.ToPixels(this)),
					(int)Top.ToPixels(this),0f, 0f);

				// During a drag while attached, the anchor moves by MarginToItem: left when right
				// aligned, right otherwise. With MarginToItem 8, the example's 140 becomes 148.
				if (AttachedTo != null && m_dragStart != null)
				{
					FrozenAlignmentRect.x -= (int)(RightAligned ? MarginToItem.ToPixels(this) : -MarginToItem.ToPixels(this));
				}

				m_gadgetSpace = false;
				
				Update();
			}
		}

		public Point AnimInterpolatePosition
		{
			get { return m_AnimInterpolatePosition; }
			set
			{
				// Writes the point straight into FrozenAlignmentRect with zero size. StopDragging
				// sets the backing field to the anchor just before starting the bounce-back
				// animation.
				m_AnimInterpolatePosition = value;
				FrozenAlignmentRect = new rect(
					value.x,
					value.y,0f, 0f);
				Update();
			}
		}

		/// <summary>
		/// Set by HandleDown to the attached anchor in gadget space: the rect's right edge when
		/// right aligned, otherwise its left edge.
		/// </summary>
		public Point AnimResetPosition { get; private set; }

		public CanvasItemToolboxWindow(SequenceCanvas _canvas)
		{
			StyleName = "canvas_window_toolbox";
			// The window starts detached, so the margin is kept aside and cleared until
			// AlignToAttachedItem restores it.
			m_attachedMarginToItem = MarginToItem;
			MarginToItem = null;
			CanChangeAlignment = false;
			m_canvas = _canvas;
		}

		public void Initialise(IWindowInterface _interface)
		{
			m_interface = _interface;

			IList<IGadget> gadgets = _interface.CreateLayout("CanvasWindow_Toolbox");
			// The layout must be exactly one Grid; otherwise the missing layout is reported and
			// the window is left unbuilt.
			if (gadgets == null || gadgets.Count != 1 || !(gadgets[0] is Grid))
			{
				YYDebug.MissingLayout("CanvasWindow_Toolbox", "Initialise", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\Windows\\CanvasItemToolboxWindow.cs", 141);
				return;
			}

			m_root = (GUIBase)gadgets[0];
			this.AddChildGadget(m_root);

			m_gridMain = this.FindGadget<Grid>("grid_main");
			_interface.SetOwner(this);

			btnEvents = this.FindGadget<ToggleButton>("btn_events");
			// The notification badge starts hidden and TargetTrackChanged shows it.
			gEventNotficiation = btnEvents.FindGadget("event_notification");
			if (gEventNotficiation != null)
			{
				gEventNotficiation.RequestDisabled = true;
			}

			btnAddAction = this.FindGadget<ToggleButton>("btn_addaction");
			btnEdit = this.FindGadget<ToggleButton>("btn_edit");
			btnDelete = this.FindGadget<ToggleButton>("btn_delete");
			GUIBase gDragHandle = this.FindGadget<GUIBase>("drag_handle");

			btnEvents.OnButtonClick.DoEveryTime(EventsButtonClicked);
			btnAddAction.OnButtonClick.DoEveryTime(AddActionButtonClicked);
			btnEdit.OnButtonClick.DoEveryTime(EditButtonClicked);
			btnDelete.OnButtonClick.DoEveryTime(DeleteButtonClicked);

			gDragHandle.OnMouseDown.DoEveryTime(HandleDown);
			gDragHandle.OnMouseUp.DoEveryTime(HandleUp);

			// The selection is copied into a new list, so the Add and Remove calls in SelectedItem
			// and DeselectedItem change this list only.
			Targets = new List<CanvasItem>(m_canvas.GetSelected());

			m_canvas.OnSelectionCleared.DoEveryTime(SelectionCleared);
			m_canvas.OnCanvasItemSelected.DoEveryTime(SelectedItem);
			m_canvas.OnCanvasItemDeselected.DoEveryTime(DeselectedItem);

			// Lays out the root early so that its measured pixel size can become the window's
			// fixed Width and Height.
			EarlyUpdateChildGadget(m_root, false, true);
			Height = new GUIMeasurement(m_root.RelativeContentRect.h, eGUIMeasurementMode.PIXELS);
			Width = new GUIMeasurement(m_root.RelativeContentRect.w, eGUIMeasurementMode.PIXELS);
		}

		public override bool ConsumeKeyboardShortcut(string _shortcut)
		{
			// Shortcuts go to the child window only when it is the active window; otherwise none
			// are consumed here.
			if (m_activeChildWindow != null && WindowManager.ActiveWindow == m_activeChildWindow)
			{
				return m_activeChildWindow.ConsumeKeyboardShortcut(_shortcut);
			}

			return false;
		}

		public override void SaveLayout(XmlDocument _xmlDoc, XmlElement _parent)
		{
			// Writes a Toolbox element with one Target per target track name and, if a child is
			// open, an Active element tagged with its type, into which the child saves itself.
			XmlElement toolboxElem = _xmlDoc.CreateElement("Toolbox");
			_parent.AppendChild(toolboxElem);

			if (Targets != null)
			{
				foreach (CanvasItem target in Targets)
				{
					XmlElement targetElem = _xmlDoc.CreateElement("Target");
					targetElem.SetAttribute("id", target.Track.name);
					toolboxElem.AppendChild(targetElem);
				}
			}

			if (m_activeChildWindow != null)
			{
				XmlElement activeChildWindow = _xmlDoc.CreateElement("Active");
				toolboxElem.AppendChild(activeChildWindow);

				if (m_activeChildWindow is CanvasItemActionWindow)
				{
					activeChildWindow.SetAttribute("Type", "Action");
				}
				else if (m_activeChildWindow is CanvasItemDeleteWindow)
				{
					activeChildWindow.SetAttribute("Type", "Delete");
				}
				else if (m_activeChildWindow is CanvasItemEditWindow)
				{
					activeChildWindow.SetAttribute("Type", "Edit");
				}
				else if (m_activeChildWindow is CanvasItemEventsWindow)
				{
					activeChildWindow.SetAttribute("Type", "Events");
				}

				m_activeChildWindow.SaveLayout(_xmlDoc, activeChildWindow);
			}
		}

		public override void LoadLayout(XmlNode _node)
		{
			XmlNodeList targetNodes = _node.SelectNodes("//Target");
			
			// All four buttons are deactivated when there are no targets, so nothing can open
			// without a selection.
			bool deactivated = Targets == null || Targets.Count == 0;
			btnEvents.Deactivated = deactivated;
			btnAddAction.Deactivated = deactivated;
			btnEdit.Deactivated = deactivated;
			btnDelete.Deactivated = deactivated;
			
			XmlNode toolboxElem = _node.SelectSingleNode("Active");
			XmlAttribute typeAttr = toolboxElem?.Attributes?["Type"];
			if (typeAttr != null && typeAttr.Value != null)
			{
				string type = typeAttr.Value;
				// Clicking the saved button's type goes through the normal click handler; if that
				// opens a child window, the child restores its own state from the same Active
				// node.
				switch (type)
				{
					case "Action":
						btnAddAction.ClickButton(false);
						break;
					case "Delete":
						btnDelete.ClickButton(false);
						break;
					case "Edit":
						btnEdit.ClickButton(false);
						break;
					case "Events":
						btnEvents.ClickButton(false);
						break;
				}

				m_activeChildWindow?.LoadLayout(toolboxElem);
			}
			
			Update();
		}

		private void SelectionCleared()
		{
			Targets = null;
		}

		private void SelectedItem(CanvasItem _item, bool _selected)
		{
			// A list of capacity 8 is created on the first selection; reassigning through the
			// setter resubscribes and raises OnSelectionChanged.
			List<CanvasItem> list = Targets ?? new List<CanvasItem>(8);
			list.Add(_item);
			Targets = list;
		}

		private void DeselectedItem(CanvasItem _item, bool _selected)
		{
			if (Targets == null)
			{
				return;
			}
			
			List<CanvasItem> list = Targets;
			// The setter only unsubscribes items still in the list, so the removed item is
			// unsubscribed here.
			if (list.Remove(_item))
			{
				_item.Track.StopWatchingForChange(TargetTrackChanged);
				Targets = list;
			}
		}

		public void OnAttachmentChanged()
		{
			// Detaching clears the margin, unfreezes, adds the close-button and image rows and
			// refreshes the image for the current targets.
			if (AttachedTo == null)
			{
				MarginToItem = null;
				CanChangeAlignment = false;
				Frozen = false;
				m_gadgetSpace = false;
				
				ApplyDetachedLayout();
				UpdateDetachedTargetLayout();
				
				return;
			}

			// Attaching removes the detached rows first so the realigned size is measured without
			// them.
			ApplyAttachedLayout();
			CanChangeAlignment = true;
			AlignToAttachedItem();
		}

		private void AlignToAttachedItem()
		{
			// Unfrozen so that Update can move it, then frozen with its child so both stay in
			// place at the item.
			Frozen = false;
			m_gadgetSpace = true;
			
			MarginToItem = m_attachedMarginToItem;
			// An item with an oriented bounding box is aligned to that box's area; any other item
			// uses its GlobalBounds.
			FrozenAlignmentRect = (AttachedTo as STraitBoundingBox)?.OrientedBoundingBox?.Area() ?? AttachedTo.GlobalBounds;
			Update();

			Frozen = true;

			if (m_activeChildWindow != null)
			{
				m_activeChildWindow.Frozen = true;
			}

			CanChangeAlignment = false;
		}

		private void TargetTrackChanged(object _sender, string _propertyname)
		{
			// Any target's track reporting an "events" change shows the badge; TargetsChanged and
			// opening the events window hide it again.
			if (gEventNotficiation != null && _propertyname == "events")
			{
				gEventNotficiation.RequestDisabled = false;
			}
		}

		private void TargetsChanged()
		{
			if (AttachedTo == null)
			{
				UpdateDetachedTargetLayout();
			}
			OnSelectionChanged.Throw(Targets);
			if (gEventNotficiation != null)
			{
				gEventNotficiation.RequestDisabled = true;
			}
		}

		private void ApplyDetachedLayout()
		{
			// The image and the close button are created once and reused unless destroyed. Both
			// are inserted as row 0, so the close button ends up above the image.
			if (m_targetImage == null || m_targetImage.Destroyed)
			{
				m_targetImage = new Image();
				m_targetImage.StyleName = "canvas_toolbox_target_image";
				m_targetImage.OnClientRender.DoEveryTime((d, c) => CanvasItemOverlapWindow.RenderItemOnButton(m_targetImage, d, c));
				m_targetImage.OnMouseUp.DoEveryTime(PanToTargetItems);
			}

			m_gridMain.InsertRow(0, new GridLayout(0f, eGridLayoutMode.PERCENTAGE));
			m_gridMain.AddChildGadget(m_targetImage, 0, 0, 1, 1);
			
			if (m_closeButton == null || m_closeButton.Destroyed)
			{
				m_closeButton = new Button();
				m_closeButton.StyleName = "canvas_toolbox_close_button";
				m_closeButton.OnButtonClick.DoEveryTime(() => 
				{
					// Closing a detached toolbox first tells the canvas to make toolboxes attached
					// again, then closes this one.
					m_canvas.MakeToolboxAttached();
					m_canvas.CloseToolbox();
				});
			}
			
			m_gridMain.InsertRow(0, new GridLayout(0f, eGridLayoutMode.PERCENTAGE));
			m_gridMain.AddChildGadget(m_closeButton, 0, 0, 1, 1);
			
			EarlyUpdateChildGadget(m_root, false, true);
			
			// Remeasures the grown window. Example: height 120 growing to 160 gives a delta of 40,
			// and m_dragStart.y drops by 40, so the window grows upward and its bottom edge stays
			// under the mouse.
			float heightDelta = m_root.RelativeContentRect.h - (Height?.ToPixels(this) ?? 0f);
			Height = new GUIMeasurement(m_root.RelativeContentRect.h, eGUIMeasurementMode.PIXELS);
			Width = new GUIMeasurement(m_root.RelativeContentRect.w, eGUIMeasurementMode.PIXELS);

			if (m_dragStart != null && heightDelta != 0)
			{
				if (m_dragStart != null)
				{
					m_dragStart.y -= heightDelta;
				}
				else
				{
					Position -= new Point(0f, heightDelta);
				}
			}
		}

		private void ApplyAttachedLayout()
		{
			// If the image was never created the detached rows were never added, so there is
			// nothing to remove; otherwise the two top rows are removed.
			if (m_targetImage == null || m_targetImage.Destroyed)
			{
				return;
			}

			m_gridMain.RemoveRow(0);
			m_gridMain.RemoveRow(0);

			EarlyUpdateChildGadget(m_root, false, true);
			Height = new GUIMeasurement(m_root.RelativeContentRect.h, eGUIMeasurementMode.PIXELS);
			Width = new GUIMeasurement(m_root.RelativeContentRect.w, eGUIMeasurementMode.PIXELS);
		}

		private void UpdateDetachedTargetLayout()
		{
			if (m_targetImage == null || Targets == null)
			{
				return;
			}
			
			// One target shows that item on the image with its track name as tooltip; zero or
			// several targets show the multi-select icon and tooltip.
			if (Targets.Count == 1)
			{
				m_targetImage.FontIcon = null;
				m_targetImage.Tag = Targets[0];
				m_targetImage.ToolTipLocalisationCaption = null;
				m_targetImage.ToolTipCaption = Targets[0].Track.name;
			}
			else
			{
				m_targetImage.Tag = null;
				m_targetImage.FontIcon = new IconTTF("Canvas-Icon-Font", "Canvas_icon_multi_select");
				m_targetImage.ToolTipLocalisationCaption = "SequenceCanvas_Toolbox_MultiselectTooltip";
			}

			RequireRender = true;
		}

		private void PanToTargetItems(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Clicks are ignored until the image has been rendered; otherwise the canvas pans to
			// the combined bounds of all targets.
			if (Targets == null || (m_targetImage.SysFlags & SysFlags.RENDERED) == 0)
			{
				return;
			}
			
			rect bounds = SequenceHelper.GetBounds(Targets);
			m_canvas.PanToArea(bounds);
		}

		public void Update()
		{
			m_canvas.UpdateCanvasWindowPosition(this, FrozenAlignmentRect, m_gadgetSpace);
			// A free detached window recomputes its anchor from Left/Top the same way the Position
			// setter does.
			if (AttachedTo == null && !Frozen && m_animBounceBack == null)
			{
				FrozenAlignmentRect = new rect(
					RightAligned ?
						Left.ToPixels(this) :
						Left.ToPixels(this) + Width.ToPixels(this),
					(float)Top.ToPixels(this),0f, 0f);
			}

			if (m_activeChildWindow != null)
			{
				// When this window has no size yet, a handler waits for the first non-empty
				// layout, removes itself and runs Update again so the child can be placed.
				void onPostLayoutUpdate(bool _upd, rect _rect, rect _clip)
				{
					if (!_upd || _rect.w == 0f || _rect.h == 0f)
					{
						return;
					}
					
					OnPostLayoutUpdate.Remove(onPostLayoutUpdate);
					Update();
				}

				if (RelativeContentRect.w == 0f || RelativeContentRect.h == 0f)
				{
					OnPostLayoutUpdate.DoEveryTime(onPostLayoutUpdate);
				}
				
				// While this window is not frozen the child is unfrozen just for the placement so
				// it follows; its own frozen state is restored afterwards.
				bool childWindowFrozen = m_activeChildWindow.Frozen;
				if (!Frozen)
				{
					m_activeChildWindow.Frozen = false;
				}
				
				m_canvas.UpdateCanvasWindowPosition(m_activeChildWindow, RelativeContentRect, false, m_activeChildWindow.RightAligned);
				
				m_activeChildWindow.Frozen = childWindowFrozen;
			}

		}

		public void StopDragging(bool _abort)
		{
			if (m_dragStart == null)
			{
				return;
			}
			
			// An abort puts the window back at the drag start. A release while still attached
			// starts the bounce-back from the current anchor, and AlignToAttachedItem runs when
			// the animation ends.
			if (_abort)
			{
				SetPosition(m_dragStart, false, false);
			}
			else if (AttachedTo != null && m_animBounceBack == null)
			{
				rect rect = m_gadgetSpace ? m_canvas.ChildRectToGadgetRect(FrozenAlignmentRect) : FrozenAlignmentRect;
				m_AnimInterpolatePosition = new Point(
					RightAligned ? 
						rect.x + rect.w :
						rect.x,
					rect.y);
				m_animBounceBack = AnimationManager.Begin(this, "sequence_toolbox_bounce_back", AlignToAttachedItem);
			}
			
			

			m_dragStart = null;
			m_click = null;
			m_canvas.OnMouseMove.Remove(CanvasMouseMove);
		}

		private void EventsButtonClicked()
		{
			// Unpressing the button closes the open child; pressing it opens a new events window
			// and hides the badge. The other three button handlers follow the same pattern.
			if (!btnEvents.Pressed)
			{
				m_activeChildWindow?.Close();
				m_activeChildWindow = null;
				return;
			}

			var window = new CanvasItemEventsWindow();
			window.Initialise(m_interface, m_canvas);
			OpenNewChildWindow(window, btnEvents);

			if (m_activeButton != null && m_activeButton != btnEvents)
			{
				m_activeButton.Pressed = false;
			}

			m_activeButton = btnEvents;

			if (gEventNotficiation != null)
			{
				gEventNotficiation.RequestDisabled = true;
			}
		}

		private void AddActionButtonClicked()
		{
			if (!btnAddAction.Pressed)
			{
				m_activeChildWindow?.Close();
				m_activeChildWindow = null;
				return;
			}

			CanvasItemActionWindow window = new CanvasItemActionWindow();
			window.Initialise(m_interface, m_canvas, this);
			OpenNewChildWindow(window, btnAddAction);

			if (m_activeButton != null && m_activeButton != btnAddAction)
			{
				m_activeButton.Pressed = false;
			}

			m_activeButton = btnAddAction;
		}

		private void EditButtonClicked()
		{
			if (!btnEdit.Pressed)
			{
				m_activeChildWindow?.Close();
				m_activeChildWindow = null;
				return;
			}
			
			var window = new CanvasItemEditWindow();
			window.Initialise(m_interface, this);
			OpenNewChildWindow(window, btnEdit);

			if (m_activeButton != null && m_activeButton != btnEdit)
			{
				m_activeButton.Pressed = false;
			}

			m_activeButton = btnEdit;
		}

		private void DeleteButtonClicked()
		{
			if (!btnDelete.Pressed)
			{
				m_activeChildWindow?.Close();
				m_activeChildWindow = null;
				return;
			}

			var window = new CanvasItemDeleteWindow();
			window.Initialise(m_interface, this);
			OpenNewChildWindow(window, btnDelete);
			m_activeButton = btnDelete;
		}

		private void OpenNewChildWindow(CanvasWindow _window, Button _button)
		{
			// Only one button stays pressed and only one child stays open: the previous ones are
			// released and closed first.
			if (m_activeButton != null && m_activeButton != _button)
			{
				m_activeButton.Pressed = false;
			}

			m_activeChildWindow?.Close();

			// The field is cleared only if it still holds this window, so a late destroy of an
			// older child cannot clear a newer one.
			_window.OnDestroyed.DoEveryTime(x => 
			{
				if (m_activeChildWindow == _window)
				{
					m_activeChildWindow = null;
				}
			});
			
			if (!m_canvas.CanvasWindowsEnabled)
			{
				_window.RequestDisabled = true;
			}
			
			m_activeChildWindow = _window;
			_window.ActivateAtMouse(null, true);
			_window.RightAligned = RightAligned;
			// Update positions the child before it is frozen in place.
			Update();
			m_activeChildWindow.Frozen = true;
			bool disabled = false;
			
			// The button is released when closing begins; the destroy handler releases it only if
			// closing never began.
			_window.OnCloseBegin.DoEveryTime(() => 
			{
				_button.Pressed = false;
				disabled = true;
			});
			
			_window.OnDestroyed.DoEveryTime(x => 
			{
				if (!disabled)
				{				
					_button.Pressed = false;
				}
			});
		}

		private void HandleDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// While attached, remembers the anchor the toolbox would spring back to.
			if (AttachedTo != null)
			{
				rect alignmentRect = m_canvas.ChildRectToGadgetRect(FrozenAlignmentRect);
				AnimResetPosition = new Point(
					RightAligned ? 
						alignmentRect.x + alignmentRect.w :
						alignmentRect.x,
					alignmentRect.y);
			}
			
			m_dragStart = new Point(Left.ToPixels(this), Top.ToPixels(this));
			m_canvas.OnMouseMove.DoEveryTime(CanvasMouseMove);

			// A drag started during the bounce-back stops the animation so that the drag takes
			// over.
			if (m_animBounceBack != null)
			{
				AnimationManager.Abort(m_animBounceBack);
				m_animBounceBack = null;
			}
		}

		private void HandleUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (Destroyed)
			{
				return;
			}
			
			// A release without any movement counts as an abort, so a plain click does not start
			// the bounce-back.
			StopDragging(m_dragStart != null && m_dragStart.x == Left.ToPixels(this) && m_dragStart.y == Top.ToPixels(this));
			Update();
		}

		private void CanvasMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (Destroyed)
			{
				return;
			}

			// The first move only records the reference point; offsets count from the second move
			// on.
			if (m_click == null)
			{
				m_click = new Point(_mousex, _mousey);
				return;
			}

			float dX = _mousex - m_click.x;
			float dY = _mousey - m_click.y;

			if (dX != 0 || dY != 0)
			{
				float detachFactor = 1;
				if (AttachedTo != null)
				{
					// Movement is damped by Tween.EaseOutCircular of the ratio while attached.
					// Example: with DetachZoneLength 100 and a 120-pixel drag the ratio is 1.2, so
					// the window detaches and follows the mouse with a factor of 1.
					float detachment = (float)(m_click.Distance(new Point(_mousex, _mousey)) / DetachZoneLength.ToPixels(this));
					if (detachment >= 1)
					{
						AttachedTo = null;
					}
					else
					{
						detachFactor = Tween.EaseOutCircular(detachment);
					}
				}

				Position = m_dragStart + new Point(dX, dY) * detachFactor;
			}
		}

		public override void Close(eWindowCloseReason _reason = eWindowCloseReason.ACTION)
		{
			// The child window is closed first, with the same reason.
			m_activeChildWindow?.Close(_reason);
			m_activeChildWindow = null;
			base.Close(_reason);
		}

		public override void Destroy()
		{
			// Unsubscribes from the canvas events that Initialise subscribed to, and destroys any
			// open child window.
			m_canvas.OnSelectionCleared.Remove(SelectionCleared);
			m_canvas.OnCanvasItemSelected.Remove(SelectedItem);
			m_canvas.OnCanvasItemDeselected.Remove(DeselectedItem);
			
			m_activeChildWindow?.Destroy();
			base.Destroy();
		}
	}
}
