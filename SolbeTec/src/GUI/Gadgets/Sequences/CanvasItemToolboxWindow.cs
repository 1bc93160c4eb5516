/*
 * A floating toolbox that acts on the canvas's selected items (Targets) and opens one child window
 * at a time for events, actions, editing or deletion, chosen by toggle buttons. It follows the
 * canvas's selection events to keep Targets current, and it watches each target's track for
 * changes so it can flag new events. It is either attached next to one canvas item, frozen to that
 * item's bounds, or detached and placed freely, which adds a target image row and a close button
 * row. Dragging the handle past DetachZoneLength detaches it, while a shorter drag springs back
 * through a bounce animation. Update repositions the toolbox and then its child window.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class CanvasItemToolboxWindow : CanvasWindow
    {
        /// <summary>
        /// Margin captured from style in the constructor; restored only while attached and cleared
        /// while detached.
        /// </summary>
        GUIAlignmentInput m_attachedMarginToItem;

        public readonly SequenceCanvas m_canvas;

        /// <summary>
        /// At most one child window exists at a time; OpenNewChildWindow closes the previous one
        /// before storing the new one.
        /// </summary>
        CanvasWindow m_activeChildWindow;
        IWindowInterface m_interface;
        List<CanvasItem> m_targets;

        Button m_activeButton;
        Button m_closeButton;
        Image m_targetImage;

        Grid m_gridMain;

        GUIBase m_root;

        AnimationSequence m_animBounceBack;

        [CSS("detach_zone_length", "the length of the detach zone", eCSSMode.Style)]
		public GUIAlignmentInput DetachZoneLength { get; set; }

        /// <summary>
        /// True when FrozenAlignmentRect is in canvas child space and needs converting; false once
        /// a pixel position has been set.
        /// </summary>
        bool m_gadgetSpace = true;

        GUIBase gEventNotficiation;

        ToggleButton btnEvents;
        ToggleButton btnAddAction;
        ToggleButton btnEdit;
        ToggleButton btnDelete;

        /// <summary>
        /// Null until a drag begins; the drag start is the window's Left and Top, and the click is
        /// the first mouse position seen during the drag.
        /// </summary>
        point m_AnimInterpolatePosition;
        point m_click;
        point m_dragStart;
        public WeakEventStruct<ToolboxSelectionCallback> OnSelectionChanged = new WeakEventStruct<ToolboxSelectionCallback>();

        private CanvasItem m_attachedTo;
        /// <summary>
        /// Setting a different item switches between attached and detached layout through
        /// OnAttachmentChanged; setting the same value does nothing.
        /// </summary>
        public CanvasItem AttachedTo
        {
            get
            {
                return m_attachedTo;
            }

            set
            {
                if (m_attachedTo == value)
                    return;

                m_attachedTo = value;
                OnAttachmentChanged();
            }
		}

        /// <summary>
        /// Moves track-change watching from the old list to the new one. Because selection handlers
        /// pass the same list back after changing it, this re-subscribes every current item.
        /// </summary>
        public List<CanvasItem> Targets
        {
            get
            { 
                return m_targets;
            }
            
            private set  
            {
                if (m_targets != null)
                {
                    foreach (CanvasItem item in m_targets)
                    {
                        item.Track.StopWatchingForChange(TargetTrackChanged);
                    }
                }

                m_targets = value;

                if (m_targets != null)
                {
                    foreach (CanvasItem item in m_targets)
                    {
                        item.Track.StartWatchingForChange(TargetTrackChanged);
                    }
                }

                TargetsChanged();
			}
		}

        /// <summary>
        /// Setting a position places the window in pixels and rebuilds the anchor point, which is
        /// the left edge when right-aligned and the right edge otherwise, truncated to int.
        /// </summary>
        public point Position
        {
            get
            {
                return RelativeContentRect.position;
            }

            set
            {
                if (Position == value)
                    return;

                SetPosition(value, false, false);

                FrozenAlignmentRect = new rect((int)(RightAligned ? Left.value : Left.value + Width.value), (int)Top.value, 0, 0);

                // During a drag of an attached toolbox, the anchor is shifted by the item margin
                // so the margin is not applied twice.
                if (AttachedTo != null && m_dragStart != null)
                    FrozenAlignmentRect.x -= (int)(RightAligned ? MarginToItem.value : -MarginToItem.value);

                // The anchor is now in pixel space, so Update must not convert it from canvas
                // child space.
                m_gadgetSpace = false;

                Update();
            }
        }

        /// <summary>
        /// Setting it anchors the window directly at the given point and repositions it.
        /// </summary>
        public point AnimInterpolatePosition
        {
            get
            {
                return m_AnimInterpolatePosition;
            }

            set
            {
                m_AnimInterpolatePosition = value;

                FrozenAlignmentRect = new rect(value.x, value.y, 0, 0);
                Update();
            }
        }

        public point AnimResetPosition { get; private set; }

        /// <summary>
        /// MarginToItem is saved and then cleared, so a new toolbox starts detached and without a
        /// margin until it is attached.
        /// </summary>
        public CanvasItemToolboxWindow(SequenceCanvas _canvas)
        {
            StyleName = "canvas_window_toolbox";

            m_attachedMarginToItem = MarginToItem;
            MarginToItem = null;
            CanChangeAlignment = false;
            m_canvas = _canvas;
        }

        /// <summary>
        /// The layout must be exactly one Grid; otherwise the failure is reported and the window
        /// stays empty. Targets start as a copy of the canvas's current selection, and the
        /// subscriptions made here are removed in Destroy.
        /// </summary>
        public void Initialise(IWindowInterface _interface)
        {
            m_interface = _interface;

            var layout = _interface.CreateLayout("CanvasWindow_Toolbox");
            if (layout == null || layout.Count != 1 || !(layout[0] is Grid))
            {
                YYDebug.MissingLayout("CanvasWindow_Toolbox", nameof(Initialise));
                return;
            }

            m_root = (GUIBase)layout[0];

            AddChildGadget(m_root);

            m_gridMain = FindGadget<Grid>("grid_main", true);

            _interface.SetOwner(this);

            btnEvents = FindGadget<ToggleButton>("btn_events", true);
            gEventNotficiation = btnEvents.FindGadget("event_notification", true);
            if (gEventNotficiation != null)
                gEventNotficiation.RequestDisabled = true;

            btnAddAction = FindGadget<ToggleButton>("btn_addaction", true);
            btnEdit = FindGadget<ToggleButton>("btn_edit", true);
            btnDelete = FindGadget<ToggleButton>("btn_delete", true);

            GUIBase dragHandle = FindGadget<GUIBase>("drag_handle", true);

            btnEvents.OnButtonClick.DoEveryTime(EventsButtonClicked);
            btnAddAction.OnButtonClick.DoEveryTime(AddActionButtonClicked);
            btnEdit.OnButtonClick.DoEveryTime(EditButtonClicked);
            btnDelete.OnButtonClick.DoEveryTime(DeleteButtonClicked);
            dragHandle.OnMouseDown.DoEveryTime(HandleDown);
            dragHandle.OnMouseUp.DoEveryTime(HandleUp);

            Targets = new List<CanvasItem>(m_canvas.GetSelected());

            m_canvas.OnSelectionCleared.DoEveryTime(SelectionCleared);
            m_canvas.OnCanvasItemSelected.DoEveryTime(SelectedItem);
            m_canvas.OnCanvasItemDeselected.DoEveryTime(DeselectedItem);

            // Lays out the root at once so its measured size can fix the window's pixel size.
            EarlyUpdateChildGadget(m_root, false, true);

            Height = new GUIAlignmentInput(m_root.RelativeContentRect.h, eGUIAlignmentMode.Pixel);
            Width = new GUIAlignmentInput(m_root.RelativeContentRect.w, eGUIAlignmentMode.Pixel);
        }

        /// <summary>
        /// Shortcuts go to the child window only when it is the window manager's active window.
        /// </summary>
        public override bool ConsumeKeyboardShortcut(string _shortcut)
        {
            return m_activeChildWindow != null && IDE.WindowManager.ActiveWindow == m_activeChildWindow && m_activeChildWindow.ConsumeKeyboardShortcut(_shortcut);
        }

        /// <summary>
        /// Writes a Toolbox element with one Target per target track name and, if a child is open,
        /// an Active element whose Type names the child kind, followed by the child's own saved
        /// state.
        /// </summary>
        public override void SaveLayout(XmlDocument _xmlDoc, XmlElement _parent)
        {
            XmlElement self = _xmlDoc.CreateElement("Toolbox");

            _parent.AppendChild(self);

            if (Targets != null)
            {
                foreach (CanvasItem item in Targets)
                {
                    XmlElement xmlTarget = _xmlDoc.CreateElement("Target");
                    xmlTarget.SetAttribute("id", item.Track.name);
                    self.AppendChild(xmlTarget);
                }
            }

            if (m_activeChildWindow != null)
            {
                XmlElement activeElem = _xmlDoc.CreateElement("Active");
                
                self.AppendChild(activeElem);

                if (m_activeChildWindow is CanvasItemActionWindow)
                {
                    activeElem.SetAttribute("Type", "Action");
                }
               
                else if (m_activeChildWindow is CanvasItemDeleteWindow)
                {
                    activeElem.SetAttribute("Type", "Delete");
                }

                else if (m_activeChildWindow is CanvasItemEditWindow)
                {
                
                    activeElem.SetAttribute("Type", "Edit");
                }

                else if (m_activeChildWindow is CanvasItemEventsWindow)
                {
                    activeElem.SetAttribute("Type", "Events");
                }

                m_activeChildWindow.SaveLayout(_xmlDoc, activeElem);
            }
        }

        /// <summary>
        /// Restores the open child by clicking the matching toggle button, which runs the normal
        /// open path, and then hands the Active node to the new child.
        /// </summary>
        public override void LoadLayout(XmlNode _node)
        {
            _node.SelectNodes("//Target");

            // With no targets, all four tool buttons are deactivated.
            bool isEmpty = Targets == null || Targets.Count == 0;
            btnEvents.Deactivated = isEmpty;
            btnAddAction.Deactivated = isEmpty;
            btnEdit.Deactivated = isEmpty;
            btnDelete.Deactivated = isEmpty;

            XmlNode activeNode = _node.SelectSingleNode("Active");

            XmlAttribute activeType = activeNode?.Attributes?["Type"];

            if (activeType != null)
            {
                switch (activeType.Value)
                {
                    case "Action": btnAddAction.ClickButton(false); break;
                    case "Delete": btnDelete.ClickButton(false); break;
                    case "Edit": btnEdit.ClickButton(false); break;
                    case "Events": btnEvents.ClickButton(false); break;
                }

                m_activeChildWindow?.LoadLayout(activeNode);
            }

            Update();
        }

        void SelectionCleared()
        {
            Targets = null;
        }

        /// <summary>
        /// Creates the list lazily with room for 8, then reassigns it so the setter subscribes the
        /// new item and raises TargetsChanged.
        /// </summary>
        void SelectedItem(CanvasItem _item, bool _selected)
        {
            List<CanvasItem> l = Targets ?? new List<CanvasItem>(8);
            l.Add(_item);
            Targets = l;
        }

        void DeselectedItem(CanvasItem _item, bool _selected)
        {
            if (Targets == null)
                return;

            List<CanvasItem> l = Targets;

            // The removed item is no longer in the list, so the setter cannot unsubscribe it; that
            // is done here before reassigning.
            if (l.Remove(_item))
            {
                _item.Track.StopWatchingForChange(TargetTrackChanged);
                Targets = l;
            }
        }

        /// <summary>
        /// Detaching clears the margin, unfreezes, and adds the target image and close button rows.
        /// Attaching removes those rows and snaps the window to the item.
        /// </summary>
        public void OnAttachmentChanged()
        {
            if (AttachedTo == null)
            {
                MarginToItem = null;
                CanChangeAlignment = false;
                Frozen = false;
                m_gadgetSpace = false;

                ApplyDetachedLayout();
                UpdateDetachedTargetLayout();
            }
            else
            {
                ApplyAttachedLayout();

                CanChangeAlignment = true;

                AlignToAttachedItem();
            }
        }

        /// <summary>
        /// Unfreezes and converts from canvas space to align against the item's oriented bounding
        /// box, or its global bounds when it has none, then freezes. Also runs as the bounce-back
        /// animation's completion callback.
        /// </summary>
        void AlignToAttachedItem()
        {
            Frozen = false;
            m_gadgetSpace = true;

            MarginToItem = m_attachedMarginToItem;

            FrozenAlignmentRect = (AttachedTo as STraitBoundingBox)?.OrientedBoundingBox?.Area() ?? AttachedTo.GlobalBounds;

            Update();

            Frozen = true;

            if (m_activeChildWindow != null)
                m_activeChildWindow.Frozen = true;

            // CanChangeAlignment is true only for the duration of this alignment;
            // OnAttachmentChanged sets it just before calling here.
            CanChangeAlignment = false;
        }

        /// <summary>
        /// Only an "events" property change shows the notification badge.
        /// </summary>
        void TargetTrackChanged(object _sender, string _propertyname)
        {
            if (gEventNotficiation != null && _propertyname == "events")
                gEventNotficiation.RequestDisabled = false;
        }

        /// <summary>
        /// Any change of targets hides the badge again and notifies OnSelectionChanged listeners
        /// with the new list, which may be null.
        /// </summary>
        void TargetsChanged()
        {
            if (AttachedTo == null)
                UpdateDetachedTargetLayout();

            OnSelectionChanged.Throw(Targets);

            if (gEventNotficiation != null)
                gEventNotficiation.RequestDisabled = true;
        }

        /// <summary>
        /// Inserts two rows at index 0, first the target image and then the close button above it,
        /// so ApplyAttachedLayout can remove both with two removals at index 0. Gadgets are rebuilt
        /// only if missing or destroyed.
        /// </summary>
        void ApplyDetachedLayout()
        {
            if (m_targetImage == null || m_targetImage.Destroyed)
            {
                m_targetImage = new Image();
                m_targetImage.StyleName = "canvas_toolbox_target_image";
                m_targetImage.OnClientRender.DoEveryTime((_deltatime, _contentarea) =>
                {
                    CanvasItemOverlapWindow.RenderItemOnButton(m_targetImage, _deltatime, _contentarea);
                });
                m_targetImage.OnMouseUp.DoEveryTime(PanToTargetItems);
            }

            m_gridMain.InsertRow(0, new GridLayout(0, eGridLayoutMode.Auto));
            m_gridMain.AddChildGadget(m_targetImage, 0, 0, 1, 1);

            if (m_closeButton == null || m_closeButton.Destroyed)
            {
                m_closeButton = new Button();
                m_closeButton.StyleName = "canvas_toolbox_close_button";
                m_closeButton.OnButtonClick.DoEveryTime(() =>
                {
                    // Closing a detached toolbox reattaches it first and then closes it on the
                    // canvas.
                    m_canvas.MakeToolboxAttached();

                    m_canvas.CloseToolbox();
                });
            }

            m_gridMain.InsertRow(0, new GridLayout(0, eGridLayoutMode.Auto));
            m_gridMain.AddChildGadget(m_closeButton, 0, 0, 1, 1);

            EarlyUpdateChildGadget(m_root, false, true);

            // The growth in height from the added rows. Moving the drag start up by this amount
            // keeps the ongoing drag consistent. Example: height 200 becoming 260 moves the drag
            // start up 60.
            float offsetHeight = m_root.RelativeContentRect.h - (Height?.value ?? 0.0f);

            Height = new GUIAlignmentInput(m_root.RelativeContentRect.h, eGUIAlignmentMode.Pixel);
            Width = new GUIAlignmentInput(m_root.RelativeContentRect.w, eGUIAlignmentMode.Pixel);

            if (m_dragStart != null && offsetHeight != 0.0f)
            {
                if (m_dragStart != null)
                {
                    m_dragStart.y -= offsetHeight;
                }
                else
                {
                    Position -= new point(0, offsetHeight);
                }
            }
        }

        /// <summary>
        /// If no target image was ever created, the detached rows were never added, so nothing is
        /// removed.
        /// </summary>
        void ApplyAttachedLayout()
        {
            if(m_targetImage == null || m_targetImage.Destroyed)
                return;

            m_gridMain.RemoveRow(0);
            m_gridMain.RemoveRow(0);
            EarlyUpdateChildGadget(m_root, false, true);
            Height = new GUIAlignmentInput(m_root.RelativeContentRect.h, eGUIAlignmentMode.Pixel);
            Width = new GUIAlignmentInput(m_root.RelativeContentRect.w, eGUIAlignmentMode.Pixel);
        }

        /// <summary>
        /// One target shows its thumbnail through the image's Tag and names its track in the
        /// tooltip. Any other count, including an empty list, clears the Tag so nothing is drawn,
        /// and shows the multi-select icon and tooltip instead.
        /// </summary>
        void UpdateDetachedTargetLayout()
        {
            if (m_targetImage == null || Targets == null)
                return;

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

                m_targetImage.FontIcon = new global::Graphics.IconTTF("Canvas-Icon-Font", "Canvas_icon_multi_select");

                m_targetImage.ToolTipLocalisationCaption = "SequenceCanvas_Toolbox_MultiselectTooltip";
            }

            RequireRender = true;
        }

        /// <summary>
        /// Pans only for a left-button release, to the combined bounds of all targets.
        /// </summary>
        void PanToTargetItems(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (Targets == null || (m_targetImage.SysFlags & eSystemFlags.Mouse_Left) == 0)
                return;

            rect bounds = SequenceHelper.GetBounds(Targets);
            m_canvas.PanToArea(bounds);
        }

        /// <summary>
        /// Positions the toolbox from its anchor, then places the child window against the
        /// toolbox's resulting rectangle.
        /// </summary>
        public void Update()
        {
            // Used when the toolbox has no size yet. It waits for a layout pass with a non-zero
            // size, unregisters itself, and repeats Update.
            void onPostLayoutUpdate(bool _upd, rect _rect, rect _clip)
            {
                if (!_upd || _rect.w == 0 || _rect.h == 0)
                    return;

                OnPostLayoutUpdate.Remove(onPostLayoutUpdate);

                Update();
            }

            m_canvas.UpdateCanvasWindowPosition(this, FrozenAlignmentRect, m_gadgetSpace, true);

            // A detached, unfrozen toolbox with no animation running records its current edge as
            // the new anchor so later updates keep it in place.
            if (AttachedTo == null && !Frozen && m_animBounceBack == null)
            {
                FrozenAlignmentRect = new rect(RightAligned ? Left.value : Left.value + Width.value, Top.value, 0, 0);
            }

            if (m_activeChildWindow != null)
            {
                if (RelativeContentRect.w == 0 || RelativeContentRect.h == 0)
                    OnPostLayoutUpdate.DoEveryTime(onPostLayoutUpdate);

                // The child is briefly unfrozen so it can follow an unfrozen toolbox, and its
                // frozen state is then restored.
                bool wasFrozen = m_activeChildWindow.Frozen;

                if (!Frozen)
                    m_activeChildWindow.Frozen = false;

                m_canvas.UpdateCanvasWindowPosition(m_activeChildWindow, RelativeContentRect, false, m_activeChildWindow.RightAligned);

                m_activeChildWindow.Frozen = wasFrozen;
            }
        }

        /// <summary>
        /// Does nothing when no drag is in progress. Aborting restores the start position.
        /// Releasing an attached toolbox starts a bounce-back from its current anchor edge that
        /// ends in AlignToAttachedItem. The drag state and the canvas mouse hook are cleared in
        /// every case.
        /// </summary>
        public void StopDragging(bool _abort)
        {
            if (m_dragStart == null)
                return;

            if (_abort)
            {
                SetPosition(m_dragStart, false, false);
            }
            else if (AttachedTo != null && m_animBounceBack == null)
            {
                rect rct = m_gadgetSpace ? m_canvas.ChildRectToGadgetRect(FrozenAlignmentRect) : FrozenAlignmentRect;
                m_AnimInterpolatePosition = new point(RightAligned ? rct.x + rct.w : rct.x, rct.y);
                m_animBounceBack = AnimationManager.Begin(this, "sequence_toolbox_bounce_back", AlignToAttachedItem);
            }

            m_dragStart = null;
	        m_click = null;
            m_canvas.OnMouseMove.Remove(CanvasMouseMove);
        }

        /// <summary>
        /// Unpressing a toggle closes the open child. Pressing one builds the matching child and
        /// opens it through OpenNewChildWindow. The other tool handlers follow the same pattern.
        /// </summary>
        void EventsButtonClicked()
        {
            if (!btnEvents.Pressed)
            {
                m_activeChildWindow?.Close(eWindowCloseReason.Cancel);
                m_activeChildWindow = null;
                return;
            }

            CanvasItemEventsWindow w = new CanvasItemEventsWindow();
            w.Initialise(m_interface, m_canvas);
            OpenNewChildWindow(w, btnEvents);

            if (m_activeButton != null && m_activeButton != btnEvents)
                m_activeButton.Pressed = false;
            m_activeButton = btnEvents;

            if (gEventNotficiation != null)
                gEventNotficiation.RequestDisabled = true;
        }

        void AddActionButtonClicked()
        {
            if (!btnAddAction.Pressed)
            {
                m_activeChildWindow?.Close(eWindowCloseReason.Cancel);
                m_activeChildWindow = null;
                return;
            }

            CanvasItemActionWindow w = new CanvasItemActionWindow();
            w.Initialise(m_interface, m_canvas, this);
            OpenNewChildWindow(w, btnAddAction);

            if (m_activeButton != null && m_activeButton != btnAddAction)
                m_activeButton.Pressed = false;
            m_activeButton = btnAddAction;
        }

        void EditButtonClicked()
        {
            if (!btnEdit.Pressed)
            {
                m_activeChildWindow?.Close(eWindowCloseReason.Cancel);
                m_activeChildWindow = null;
                return;
            }

            CanvasItemEditWindow w = new CanvasItemEditWindow();
            w.Initialise(m_interface, this);
            OpenNewChildWindow(w, btnEdit);

            if (m_activeButton != null && m_activeButton != btnEdit)
                m_activeButton.Pressed = false;

            m_activeButton = btnEdit;
        }

        void DeleteButtonClicked()
        {
            if (!btnDelete.Pressed)
            {
                m_activeChildWindow?.Close(eWindowCloseReason.Cancel);
                m_activeChildWindow = null;
                return;
            }

            CanvasItemDeleteWindow w = new CanvasItemDeleteWindow();
            w.Initialise(m_interface, this);
            OpenNewChildWindow(w, btnDelete);

            m_activeButton = btnDelete;
        }

        /// <summary>
        /// Unpresses the previous tool button and closes its window before storing the new one. The
        /// window is opened at the mouse, given this toolbox's alignment, positioned by Update, and
        /// then frozen.
        /// </summary>
        void OpenNewChildWindow(CanvasWindow _window, Button _button)
        {
            if (m_activeButton != null && m_activeButton != _button)
                m_activeButton.Pressed = false;

            m_activeChildWindow?.Close(eWindowCloseReason.Cancel);

            // The child window is forgotten only if it is still the current one, so a late destroy
            // of an old child cannot clear its replacement.
            _window.OnDestroyed.DoEveryTime((a) =>
            {
                if (m_activeChildWindow == _window)
                    m_activeChildWindow = null;
            });

            if (!m_canvas.CanvasWindowsEnabled)
                _window.RequestDisabled = true;

            m_activeChildWindow = _window;
            _window.ActivateAtMouse(null, true, -1);
            _window.RightAligned = RightAligned;
            Update();
            m_activeChildWindow.Frozen = true;

            // Unpresses the button when closing begins. If the window is destroyed without closing
            // first, the destroy handler unpresses it instead.
            bool disabled = false;
            _window.OnCloseBegin.DoEveryTime(() =>
            {
                _button.Pressed = false;

                disabled = true;
            });
            _window.OnDestroyed.DoEveryTime((a) =>
            {
                if (!disabled)
                    _button.Pressed = false;
            });
        }

        /// <summary>
        /// When attached, records the current anchor in pixels as AnimResetPosition. Any running
        /// bounce-back is stopped so the drag takes over.
        /// </summary>
        void HandleDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (AttachedTo != null)
            {
                rect rct = m_canvas.ChildRectToGadgetRect(FrozenAlignmentRect);
                AnimResetPosition = new point(RightAligned ? rct.x + rct.w : rct.x, rct.y);
            }

            m_dragStart = new point(Left.value, Top.value);

            m_canvas.OnMouseMove.DoEveryTime(CanvasMouseMove);

            if (m_animBounceBack != null)
            {
                AnimationManager.Abort(m_animBounceBack);
                m_animBounceBack = null;
            }
        }

        void HandleUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (Destroyed)
                return;

            // A release without movement counts as an abort, so a plain click on the handle never
            // starts the bounce-back.
            StopDragging(m_dragStart != null && m_dragStart.x == Left.value && m_dragStart.y == Top.value);

            Update();
        }

        /// <summary>
        /// The first move only records the click point. Later moves offset the drag start by the
        /// pointer delta. While attached, the delta is scaled by an eased fraction of distance over
        /// DetachZoneLength, so the window lags the pointer until that fraction reaches 1 and it
        /// detaches and then follows the pointer directly.
        /// </summary>
        void CanvasMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (Destroyed)
                return;

            if (m_click == null)
            {
                m_click = new point(_mousex, _mousey);
                return;
            }

            float mx = _mousex - m_click.x;
            float my = _mousey - m_click.y;

            if (mx != 0 || my != 0)
            {

                float progress = 1.0f;

                if (AttachedTo != null)
                {
                    float length = (float)(m_click.Distance(new point(_mousex, _mousey)) / DetachZoneLength.value);

                    if (length >= 1.0f)
                    {
                        AttachedTo = null;
                    }
                    else
                    {
                        progress = Tween.EaseOutCircular(length);
                    }
                }

                Position = m_dragStart + new point(mx, my) * progress;
            }
        }

        /// <summary>
        /// Closes the child with the same reason before closing itself.
        /// </summary>
        public override void Close(eWindowCloseReason _reason = eWindowCloseReason.Cancel)
        {
            m_activeChildWindow?.Close(_reason);
            m_activeChildWindow = null;
            base.Close(_reason);
        }

        /// <summary>
        /// Unhooks the canvas selection events added in Initialise and destroys any child window.
        /// </summary>
        public override void Destroy()
        {
            m_canvas.OnSelectionCleared.Remove(SelectionCleared);
            m_canvas.OnCanvasItemSelected.Remove(SelectedItem);
            m_canvas.OnCanvasItemDeselected.Remove(DeselectedItem);

            m_activeChildWindow?.Destroy();

            base.Destroy();
        }
    }
}
