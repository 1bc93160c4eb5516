/*
 * Shows the events of one inspected GMObject in an inspector panel and lets the user add, open,
 * cut, copy, paste, duplicate, change, convert and delete them, or add a collision event by
 * dropping an object onto the list. Each bind, target change or coalesce ends in SetEventList.
 * SetEventList stores the object in ObjectRes only when exactly one target is inspected; otherwise
 * it stores null and greys out both buttons. Menu, button and drop handlers then work through
 * ObjectRes's GMObjectAdapter and pass m_moduleOwner, which is looked up again on every
 * BindInspectable. At most one context menu exists at a time, because ShowContextMenu and Destroy
 * both tear down m_menu first.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using static SolbeTec.Utils.SearchReplace;
using SmartAssembly.Attributes;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    [DoNotObfuscateType]
    public class InspectorObjectEventList : CollapsibleInspectorPanel
    {
        /// <summary>
        /// The list box's Object, SelectedItem and SelectedItems drive the open-editor button and
        /// every menu action below.
        /// </summary>
        private EventListBox m_eventListBox;
        private Button m_openEditorButton;
        private Button m_addEventButton;

        /// <summary>
        /// Context menu currently shown, or null; it is rebuilt each time the list box asks for a
        /// menu and destroyed with the panel.
        /// </summary>
        private ContextMenu m_menu;

        /// <summary>
        /// Object whose events are listed; only SetEventList writes it, and it stays null unless
        /// exactly one inspectable target is a GMObject.
        /// </summary>
        private GMObject ObjectRes = null;
        /// <summary>
        /// Owner module found at bind time and passed to the adapter on every add, delete, change,
        /// cut, paste and drop.
        /// </summary>
        private IModule m_moduleOwner;
        /// <summary>
        /// List box content colour captured before any drag, so the highlight can be undone when a
        /// drag leaves or drops.
        /// </summary>
        private Colour m_eventListOriginalColour;

        public InspectorObjectEventList()
        {
            AllowInspectableBinding = true;

            m_addEventButton = new Button();
            m_addEventButton.StyleName = "ins_addevent_button";

            AddChildGadget(m_addEventButton);

            m_openEditorButton = new Button();
            m_openEditorButton.StyleName = "ins_openeditor_button";

            AddChildGadget(m_openEditorButton);

            m_eventListBox = new EventListBox();
            AddChildGadget(m_eventListBox);

            // The handler checks the list box's own object, so a click while no object is bound
            // does nothing.
            m_openEditorButton.OnButtonClick += () =>
                                                {
                                                    if (m_eventListBox.Object != null)
                                                        ResourcesHelper.OpenResourceEditor(m_eventListBox.Object);
                                                };

            // The add button opens the same event picker as the context menu's add entry.
            m_addEventButton.OnButtonClick += Menu_AddNewEvent;

            // Only the clicked event is forwarded; the gadget and position arguments are ignored.
            m_eventListBox.OnItemDoubleClicked += (_item, _gadget, _pos) => OnItemDoubleClicked(_item);
            // ShowContextMenu builds and shows the menu itself, so the list box is handed none.
            m_eventListBox.GetContextMenu = _selected => { ShowContextMenu(_selected.FirstOrDefault()); return null; };

            // The colour captured here is the list box's colour at construction time, and it is
            // what every drag restores.
            SetupEventListDragEvents(m_eventListBox);
        }

        /// <summary>
        /// Opens the object editor focused on the double-clicked event. The object comes from the
        /// inspected targets, not ObjectRes. With zero or several targets it is null and nothing
        /// happens.
        /// </summary>
        private void OnItemDoubleClicked(GMEvent _item)
        {
            GMObject targetObject = null;
            
            if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
            {
                targetObject = InspectableInvocationTargets.First() as GMObject;
            }

            if(_item != null && targetObject != null)
            {
                // The Result carries the event as its subresource, so the editor is told which
                // event to show.
                Result result = new Result();
                result.subresource = _item;
            
                Command.execute("open_object_editor", new object[]{new List<IdReference> {targetObject.id}, result});
            }
        }

        /// <summary>
        /// Closes any open context menu before base cleanup.
        /// </summary>
        public override void Destroy()
        {
            DestroyMenu();
            base.Destroy();
        }

        /// <summary>
        /// The owner module is refreshed before SetEventList, so later adapter calls use this
        /// binding's module.
        /// </summary>
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            base.BindInspectable(_inspectable, _recurse);

            m_moduleOwner = FindOwnerModule();

            SetEventList();
        }

        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
        {
            base.SetInspectableTargets(_objects, _recurse);

            SetEventList();
        }

        /// <summary>
        /// The base is always called with recursion off, whatever _recurse says; the list is then
        /// refreshed.
        /// </summary>
        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            base.CoalesceInspectables(_objects, false);

            SetEventList();
        }

        /// <summary>
        /// Example: with two objects selected the count is 2, so targetObject stays null, the list
        /// box is cleared and both buttons are deactivated. A single target that is not a GMObject
        /// gives the same result through the as cast.
        /// </summary>
        private void SetEventList()
        {
            GMObject targetObject = null;
            
            if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
            {
                targetObject = InspectableInvocationTargets.First() as GMObject;
            }

            // ObjectRes is updated together with the list, so menu actions act on the object being
            // shown.
            ObjectRes = targetObject;
            m_eventListBox.SetEventList(targetObject);

            m_openEditorButton.Deactivated = targetObject == null;
            m_addEventButton.Deactivated = targetObject == null;
        }

        /// <summary>
        /// The menu is rebuilt from scratch each time, so each entry's Active state matches the
        /// current selection and clipboard.
        /// </summary>
        private void ShowContextMenu(GMEvent _event)
        {
            DestroyMenu();

            m_menu = new ContextMenu();

            List<GMEvent> selectedEvents = m_eventListBox.SelectedItems;
            // True only when exactly one event is selected. With two selected, cut, copy,
            // duplicate, change, convert and open-parent are inactive, while delete stays active.
            bool hasSelection = selectedEvents.Count == 1;

            MenuEntry addEventEntry = m_menu.AddLocalisedEntry("ObjectEditor_AddEvent", Menu_AddNewEvent);
            m_menu.AddSeparator();
            
            MenuEntry openParentEventEntry = m_menu.AddLocalisedEntry("ObjectEditor_OpenParentObject", Menu_OpenParentEvent);

            bool validTarget = false;

            // Open-parent is enabled only when the object has a parent and FindInheritedEvent
            // returns an inherited event matching the selected one.
            if (hasSelection && ObjectRes.parentObjectId != null)
            {
                GMEvent selectedEvent = selectedEvents[0];

                GMObject parentObject;
                GMEvent parentEvent = ObjectRes.adapter<GMObjectAdapter>().FindInheritedEvent(selectedEvent, out parentObject);

                if (parentEvent != null)
                    validTarget = true;
            }
            openParentEventEntry.Active = validTarget;
            
            m_menu.AddLocalisedEntry("ObjectEditor_CutEvent", Menu_CutEvent).Active = hasSelection;
            m_menu.AddLocalisedEntry("ObjectEditor_CopyEvent", Menu_CopyEvent).Active = hasSelection;
            // Paste depends on clipboard state, not on the selection, so it can be active with
            // nothing selected.
            m_menu.AddLocalisedEntry("ObjectEditor_PasteEvent", Menu_PasteEvent).Active = ObjectEventClipboard.CanPaste;
            m_menu.AddLocalisedEntry("ObjectEditor_DuplicateEvent", Menu_DuplicateEvent).Active = hasSelection;
            m_menu.AddSeparator();
            m_menu.AddLocalisedEntry("ObjectEditor_ChangeEvent", Menu_ChangeEvent).Active = hasSelection;
            
            // Conversion is offered only in projects that are not ecma; when ObjectRes is null the
            // entry is left out entirely.
            GMProject project = ObjectRes?.project as GMProject;
            if (project != null && !project.isEcma)
            {
                GMEvent convertEvent = selectedEvents.Any() ? selectedEvents[0] : null;

                MenuEntry ConvertEventTypeEntry = m_menu.AddLocalisedEntry("ObjectEditor_ConvertEventType", Menu_ConvertDndType);
                ConvertEventTypeEntry.Active = hasSelection;
                // The label names the target type: a DnD event shows the script label, and
                // anything else, including no selection, shows the DnD label.
                ConvertEventTypeEntry.LocalisationArguments = new[] { convertEvent != null && convertEvent.isDnD ? Language.GetString("ObjectEditor_EventTypeScript") : Language.GetString("ObjectEditor_EventTypeDnD") };
            }

            m_menu.AddSeparator();
            // The plural label is used for more than one selected event, because delete acts on
            // the whole selection while the other entries use a single event.
            string strDeleteEvent = (selectedEvents.Count > 1) ? "ObjectEditor_DeleteEvents" : "ObjectEditor_DeleteEvent";
            m_menu.AddLocalisedEntry(strDeleteEvent, Menu_DeleteEvent).Active = selectedEvents.Any();


            m_menu.ActivateMenuAtMousePos(this);
        }

        /// <summary>
        /// The Destroyed check keeps an already-destroyed menu from being destroyed again.
        /// </summary>
        private void DestroyMenu()
        {
            if (m_menu != null && !m_menu.Destroyed)
            {
                m_menu.Destroy();
                m_menu = null;
            }
        }

        /// <summary>
        /// The picker callback ignores picks while no object is shown. If a matching event already
        /// exists it is selected instead of added again; otherwise a new event with default script
        /// content is added and selected.
        /// </summary>
        private void Menu_AddNewEvent()
        {
            ResourceMenuHelper.BuildObjectEventsContextMenu(this, (_eventNum, _subEventNum, _colObjId) =>
                                                                 {
                                                                     if (ObjectRes == null)
                                                                         return;
                                                                     GMObjectAdapter objAdapter = ObjectRes.adapter<GMObjectAdapter>();
                                                                     GMEvent event_ = objAdapter.FindEvent(_eventNum, _subEventNum, _colObjId);
                                                                     if(event_ != null)
                                                                     {
                                                                         m_eventListBox.SingleSelectItem(event_);
                                                                         return;
                                                                     }
                                                                     
                                                                     //dnd doesn't work with ecma yet so always get script/pgml
                                                                     string str = objAdapter.GetDefaultEventContent(false);
                                                                     // The collision target arrives untyped; anything
                                                                     // that is not a GMObject becomes null.
                                                                     GMObject colObj = _colObjId as GMObject;
                                                                     GMEvent newEvent = objAdapter.AddNewEvent(_eventNum, _subEventNum, colObj, m_moduleOwner, str);

                                                                     m_eventListBox.SingleSelectItem(newEvent);
                                                                 }).ActivateMenuAtMousePos(this);
        }

        /// <summary>
        /// Every selected event is deleted, not only the first one.
        /// </summary>
        private void Menu_DeleteEvent()
        {
            ObjectRes.adapter<GMObjectAdapter>().DeleteEvents(m_eventListBox.SelectedItems, m_moduleOwner);
        }

        /// <summary>
        /// Cut passes the source object and owner module along with the event, whereas copy passes
        /// only the event.
        /// </summary>
        private void Menu_CutEvent()
        {
            GMEvent selectedEvent = m_eventListBox.SelectedItem;
            if (selectedEvent == null)
                return;

            ObjectEventClipboard.CutEvent(selectedEvent, ObjectRes, m_moduleOwner);
        }

        private void Menu_CopyEvent()
        {
            GMEvent selectedEvent = m_eventListBox.SelectedItem;
            if (selectedEvent == null)
                return;

            ObjectEventClipboard.CopyEvent(selectedEvent);
        }

        private void Menu_PasteEvent()
        {
            ObjectEventClipboard.PasteEvent(ObjectRes, m_moduleOwner, this);
        }

        /// <summary>
        /// Duplicate is a copy followed at once by a paste into the same object, so it replaces
        /// whatever the clipboard held.
        /// </summary>
        private void Menu_DuplicateEvent()
        {
            GMEvent selectedEvent = m_eventListBox.SelectedItem;
            if (selectedEvent == null)
                return;

            ObjectEventClipboard.CopyEvent(selectedEvent);

            ObjectEventClipboard.PasteEvent(ObjectRes, m_moduleOwner, this);
        }

        /// <summary>
        /// The selected event is captured before the picker opens, so the change applies to that
        /// event even if the selection moves before a pick.
        /// </summary>
        private void Menu_ChangeEvent()
        {
            GMEvent changeEvent = m_eventListBox.SelectedItem;
            if (changeEvent == null)
                return;


            ResourceMenuHelper.BuildObjectEventsContextMenu(this, (_eventNum, _subEventNum, _colObjId) =>
                                                                  {
                                                                      GMObjectAdapter objAdapter = ObjectRes?.adapter<GMObjectAdapter>();
                                                                      GMObject colObj = _colObjId as GMObject;
                                                                      objAdapter?.ChangeEvent(changeEvent, _eventNum, _subEventNum, colObj, m_moduleOwner);
                                                                  }).ActivateMenuAtMousePos(this);
        }

        /// <summary>
        /// The null-conditional calls make this a no-op while no object is shown.
        /// </summary>
        private void Menu_ConvertDndType()
        {
            GMEvent selectedEvent = m_eventListBox.SelectedItem;
            if (selectedEvent == null)
                return;
            
            ObjectRes?.adapter<GMObjectAdapter>()?.ConvertEventDndType(selectedEvent);
        }

        /// <summary>
        /// Opens the editor of the object that supplies the inherited event, with that event as the
        /// subresource; nothing happens if either the event or the object is not found.
        /// </summary>
        private void Menu_OpenParentEvent()
        {
            GMEvent selectedEvent = m_eventListBox.SelectedItem;
            if (selectedEvent == null)
                return;

            GMObject parentObject;
            GMEvent parentEvent = ObjectRes.adapter<GMObjectAdapter>().FindInheritedEvent(selectedEvent, out parentObject);

            if (parentEvent != null && parentObject != null)
            {
                Result result = new Result();
                result.subresource = parentEvent;

                Command.execute("open_object_editor", new object[]{new List<IdReference> {parentObject.id}, result});
            }
        }

        #region Drag-Drop

        /// <summary>
        /// Content colour applied to the list box while a drag hovers over it.
        /// </summary>
        private static Colour kDragHilightColour = new Colour(0xffffd0c0);

        /// <summary>
        /// A drag is accepted only when its gadget's Tag is an IdReference whose resource is a
        /// GMObject.
        /// </summary>
        private bool CanAcceptEventListDropGadget(GUIBase _dragGadget)
        {
            IdReference idRef = _dragGadget?.Tag as IdReference;
            if (idRef?.resource != null)
            {
                if (idRef.resource is GMObject)
                {
                    return true;
                }
            }
            return false;
        }

        private void SetupEventListDragEvents(GUIBase _g)
        {
            m_eventListOriginalColour = _g.ContentColour;

            // Hovering sets the highlight; leaving and dropping both restore the colour captured
            // at setup.
            _g.OnDragOver += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
                             {
                                 _g.ContentColour = kDragHilightColour;
                             };
            _g.OnDragLeave += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
                              {
                                  _g.ContentColour = m_eventListOriginalColour;
                              };
            // Only the first dragged gadget is examined; if it is acceptable the list box itself
            // becomes the drop target.
            _g.OnPreviewDropTarget += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
                                      {
                                          if (CanAcceptEventListDropGadget(_dragGadgets[0]))
                                          {
                                              return _g;
                                          }
                                          return null;
                                      };
            _g.OnWillAcceptDragGadget += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
                                         {
                                             if (CanAcceptEventListDropGadget(_dragGadgets[0]))
                                             {
                                                 return true;
                                             }
                                             return false;
                                         };
            _g.OnGadgetDropped += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
                                  {
                                      _g.ContentColour = m_eventListOriginalColour;

                                      IdReference idRef = _dragGadgets[0].Tag as IdReference;
                                      GMObject parentObject = idRef?.resource as GMObject;
                                      if (parentObject != null)
                                      {
                                          GMObjectAdapter objAdapter = ObjectRes?.adapter<GMObjectAdapter>();

                                          // Dropping an object adds a collision event with it,
                                          // using subevent 0. If AddNewEvent returns null, the
                                          // existing collision event with that object is looked up
                                          // instead, so it still gets selected.
                                          GMEvent newEvent = objAdapter?.AddNewEvent(GMEvent.EV_COLLISION, 0, parentObject, m_moduleOwner);

                                          newEvent = (newEvent ?? objAdapter?.FindEvent(GMEvent.EV_COLLISION, 0, parentObject));
                                          if (newEvent != null)
                                          {
                                              m_eventListBox.SingleSelectItem(newEvent);
                                          }
                                      }
                                  };
        }
        #endregion
    }
}
