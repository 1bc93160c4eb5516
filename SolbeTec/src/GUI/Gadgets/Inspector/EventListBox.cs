/*
 * Shows the events of one GMObject as a sorted, striped list in the inspector, with one
 * EventItemGadget row per event. SetEventList points the list at an object and subscribes to that
 * object's eventList changes. SourceList is reloaded whenever those changes fire, so the rows
 * follow edits made elsewhere. When the object has no events, a wrapped info label is added
 * instead of rows. Each row builds its captions, icons and code description from its event. It
 * also watches the object in the event's collisionObjectId, so the row redraws when that object's
 * sprite or name changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.GUI.Layout;
using SmartAssembly.Attributes;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Inspector {
    class EventListBox : DataListBox<GMEvent> {

        GMObject m_object;
        Label m_infoLabel;
        /// <summary>
        /// Swapping the object moves the eventList watch from the old object to the new one.
        /// Assigning the same object again does nothing, so no handler is added twice.
        /// </summary>
        public GMObject Object {
            get { return m_object; }
            private set {
                if (value != m_object) {
                    if (m_object != null) {
                        m_object.StopWatchingForChange(OnEventListChanged, "eventList");
                    }
                    m_object = value;
                    if (null != m_object) {
                        m_object.StartWatchingForChange(OnEventListChanged, "eventList");
                    }
                }
            }
        }

        /// <summary>
        /// Used for even-indexed rows by RowBGColour, and settable through the stripe_colour style
        /// entry.
        /// </summary>
        [CSS("stripe_colour", "alternate bg strip colour", eCSSMode.Style)]
        public Colour StripeColour { get; set; } = new Colour(4280163870);

        public EventListBox()
            : base() {
            AllowInspectableBinding = true;
            AllowMultiSelect = true;
            StyleName = "ins_eventlist_style";
        }

        /// <summary>
        /// Clearing Object first drops the eventList watch, so the destroyed gadget stops receiving
        /// change callbacks.
        /// </summary>
        public override void Destroy() {
            Object = null;
            base.Destroy();
        }

        /// <summary>
        /// Re-reading Object.eventList rebuilds the rows, then adds or removes the empty-list label
        /// to match.
        /// </summary>
        void OnEventListChanged(object _sender, string _property) {
            if (_sender is GMObject) {
                SourceList = Object?.eventList;
                UpdateNoEventsLabel();
            }
        }

        /// <summary>
        /// Accepts null, which clears the rows and removes the info label.
        /// </summary>
        public void SetEventList(GMObject obj) {
            Object = obj;
            SourceList = obj?.eventList;
            UpdateNoEventsLabel();
        }

        /// <summary>
        /// The label is created once and kept while the object has zero events. In any other case,
        /// including no object at all, it is destroyed and the field is cleared so it can be
        /// rebuilt later.
        /// </summary>
        void UpdateNoEventsLabel() {
            if (Object != null && !Object.eventList.Any()) {
                if (m_infoLabel == null) {
                    m_infoLabel = new Label();
                    m_infoLabel.WordWrap = true;
                    m_infoLabel.Width = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage);
                    m_infoLabel.MinWidth = new GUIAlignmentInput(120.0f, eGUIAlignmentMode.Pixel, true);
                    m_infoLabel.LocalisationCaption = "Inspector_ObjNoEvents";
                    AddGadget(m_infoLabel);
                }
            }
            else {
                m_infoLabel?.Destroy();
                m_infoLabel = null;
            }
        }

        protected override GUIBase CreateItemGadget() {
            return new EventItemGadget();
        }

        /// <summary>
        /// Rows of another gadget type, and null events, are left untouched.
        /// </summary>
        protected override void InitItemGadget(GUIBase _gadget, GMEvent _item, bool _itemNewThisTime) {
            EventItemGadget gadget = _gadget as EventItemGadget;
            GMEvent ev = _item;

            if (gadget == null || ev == null) {
                return;
            }

            gadget.Setup(ev);
        }

        /// <summary>
        /// Copies the input into a new list before SortEventList reorders it in place, so the
        /// source sequence keeps its own order.
        /// </summary>
        protected override IEnumerable<GMEvent> SortFilterItems(IEnumerable<GMEvent> _in) {
            List<GMEvent> ret = _in.ToList();

            EventNames.SortEventList(ret);

            return ret;
        }

        /// <summary>
        /// Scales the 22 pixel base by the DPI factor and truncates; for example, 22 * 1.5 gives
        /// 33.
        /// </summary>
        protected override int RowHeight() {
            return (int)(22.0f * GUILayout.DPIPixelToScreenConversion);
        }

        /// <summary>
        /// Even indices use StripeColour and odd ones black, so index 0 is striped, 1 is black and
        /// 2 is striped.
        /// </summary>
        protected override Colour RowBGColour(int _index) {
            if ((_index % 2) == 1) {
                return Colour.NOALPHA_Black;
            }

            return StripeColour;
        }

        class EventItemGadget : StackPanel {

            public Image icon;
            public Image cobjIcon;
            public Label label;
            public Label label2;
            public Label descLabel;
            public const int kHeight = 22;

            /// <summary>
            /// The object referenced by the shown event's collisionObjectId, watched for changes;
            /// null when there is none.
            /// </summary>
            GMObject m_collisionObj;

            GMObject CollisionObj {
                get { return m_collisionObj; }
                set {
                    if (value != m_collisionObj) {
                        if (m_collisionObj != null) {
                            m_collisionObj.StopWatchingForChange(CollisionObjectChanged);
                        }
                        m_collisionObj = value;
                        if (null != m_collisionObj) {
                            m_collisionObj.StartWatchingForChange(CollisionObjectChanged);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns early while the row has no parent. Only spriteId and name changes redraw the
            /// row, by running Setup again on the event held in Tag.
            /// </summary>
            void CollisionObjectChanged(object _sender, string _property) {
                if (parent == null) {
                    return;
                }

                Console.WriteLine($"CObj changed: sender:{_sender.GetType().Name} prop:{_property}");

                if (_property == "spriteId" || _property == "name") {
                    GMEvent ev = Tag as GMEvent;
                    if (ev != null) {
                        Setup(ev);
                    }
                }
            }

            /// <summary>
            /// Loads the row layout, then looks up its child gadgets by name; Setup uses all five
            /// of them.
            /// </summary>
            public EventItemGadget()
                : base() {
                LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("Inspector_EventItem_Content"));

                icon = FindGadget<Image>("event_image", true);
                cobjIcon = FindGadget<Image>("event_image2", true);
                label = FindGadget<Label>("event_name", true);
                label2 = FindGadget<Label>("event_name2", true);
                descLabel = FindGadget<Label>("event_name_desc", true);
                Height = new GUIAlignmentInput(kHeight, eGUIAlignmentMode.Pixel, true);
            }

            /// <summary>
            /// Clearing CollisionObj removes the watch before the row is destroyed.
            /// </summary>
            public override void Destroy() {
                CollisionObj = null;
                base.Destroy();
            }

            public void Setup(GMEvent ev) {
                string secondaryCaption = null;
                string arg;
                // GetShortName returns the main localisation key. It also outputs an optional
                // second key and one argument for the main caption.
                string mainCaption = EventNames.GetShortName(ev.eventType, ev.eventNum, ev.collisionObjectId?.name, out secondaryCaption, out arg);

                // The second label is shown only when a second key exists; otherwise it is
                // disabled and blanked.
                if (secondaryCaption != null) {
                    label2.LocalisationCaption = secondaryCaption;
                    label2.RequestDisabled = false;
                }
                else {
                    label2.RequestDisabled = true;
                    label2.Caption = string.Empty;
                }

                label.LocalisationCaption = mainCaption;
                label.LocalisationArguments = arg == null ? null : new string[] { arg };
                icon.FontImagePath = EventNames.GetEventIconPath(ev.eventType, ev.eventNum);

                GMObject refObj = null;
                // For event type 4, a second icon as wide as the event icon shows the object from
                // collisionObjectId. The generic GMObject icon is used when that reference is not
                // a GMObject.
                if (ev.eventType == 4) {
                    string iconPath = null;
                    cobjIcon.RequestDisabled = false;
                    cobjIcon.Width = new GUIAlignmentInput(icon.Width.value, eGUIAlignmentMode.Pixel);
                    refObj = ev.collisionObjectId as GMObject;
                    if (refObj != null) {
                        iconPath = refObj.adapter<IDEResourceAdapter>().iconPath;
                    }
                    else {
                        iconPath = IDEAssetData.GetData<GMObject>().iconPath;
                    }
                    cobjIcon.FontImagePath = iconPath;
                }
                else {
                    // All other event types hide the second icon and shrink it to zero width.
                    cobjIcon.RequestDisabled = true;
                    cobjIcon.ImagePath = null;
                    cobjIcon.Width = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel);
                }

                // refObj stays null for other event types, so this also stops watching any object
                // that a previous event on this row referenced.
                CollisionObj = refObj;

                // The event's code path is used to look up a description. A blank one hides
                // descLabel; otherwise it is shown after a dash, as in " - moves the player".
                string path = ev.adapter<GMEventAdapter>().GetCodePath(null);

                string desc = TextEditorManager.CodeDef.GetCodeDescription(path);
                if (string.IsNullOrWhiteSpace(desc)) {
                    descLabel.RequestDisabled = true;
                    descLabel.Caption = string.Empty;
                }
                else {
                    descLabel.RequestDisabled = false;
                    descLabel.Caption = $" - {desc}";
                }
            }
        }
    }
}
