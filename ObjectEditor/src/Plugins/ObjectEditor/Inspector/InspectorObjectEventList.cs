/*
 * Shows the event list of a single bound object in the inspector, with an add-event button, an
 * open-editor button and keyboard shortcuts that forward to the list. BindInspectable,
 * SetInspectableTargets and CoalesceInspectables all assign ObjectRes, whose setter destroys the
 * old list, builds a new one and routes its event selection to OnEventOpen. OnEventOpen either
 * opens the bound object's editor and sends it to an ancestral event, or opens the editor with the
 * chosen event after the next layout pass. Setting Deactivated makes the panel read-only: the
 * header buttons are removed, the list is made read-only and a label is added in a new header
 * column. Shortcuts registered in the constructor stay active until Destroy unregisters them.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using static SolbeTec.Utils.SearchReplace;
using SolbeTec.Plugins.ObjectEditor.Gadgets;

#endregion

namespace SolbeTec.Plugins.ObjectEditor.Inspector {

    #region InspectorObjectEventList

    class InspectorObjectEventList : CollapsibleInspectorPanel {

        /// <summary>
        /// Built by the ObjectRes setter for the current object and null while no object is bound;
        /// the forwarding shortcuts rely on that null to do nothing.
        /// </summary>
        ObjectEventList m_eventListBox;
        Button m_openEditorButton;
        Button m_addEventButton;
        /// <summary>
        /// Set in BindInspectable just before ObjectRes, so the list built in the setter receives
        /// it; SetInspectableTargets leaves it unchanged.
        /// </summary>
        IProvideIDE m_moduleOwner;
        GMObject m_object;

        /// <summary>
        /// Created when the panel is first deactivated and destroyed when it is activated again.
        /// </summary>
        Label m_readOnlyLabel;

        GMObject ObjectRes {
            get => m_object;
            set {
                // Assigning the object that is already bound does nothing, so the existing list
                // and its state survive repeated binds.
                if( value != m_object ) {
                    if( m_eventListBox != null ) {
                        // The old list is destroyed before the new one is built, so the panel
                        // never holds two lists as children.
                        m_eventListBox.Destroy();
                        m_eventListBox = null;
                    }

                    m_object = value;

                    if( m_object != null ) {
                        m_eventListBox = new ObjectEventList( m_object, m_moduleOwner, this, "ins_eventlist_style" );
                        // The Deactivated setter only affects the list that exists at that moment,
                        // so a list built later while the panel is deactivated has to be made
                        // read-only here.
                        if( Deactivated ) {
                            m_eventListBox.SetReadOnly();
                        }
                        m_eventListBox.OnEventSelected.DoEveryTime( OnEventOpen );
                        AddChildGadget( m_eventListBox );
                    }

                    // Both header buttons stay disabled while no object is bound.
                    m_openEditorButton.Deactivated = ( m_object == null );
                    m_addEventButton.Deactivated = ( m_object == null );
                }
            }
        }

        /// <summary>
        /// Each shortcut is kept in m_shortcuts so Destroy can unregister exactly the ones
        /// registered here.
        /// </summary>
        void AddShortcut( string name, Action action ) {
            GadgetShortcut shortcut = new GadgetShortcut( name, action, this );
            m_shortcuts.Add( shortcut );
            KeyboardShortcutManager.RegisterShortcut( shortcut );
        }

        List<Shortcut> m_shortcuts = new List<Shortcut>();

        public InspectorObjectEventList() {
            // Header gadgets

            m_addEventButton = new Button();
            m_addEventButton.StyleName = "ins_addevent_button";
            AddChildGadget( m_addEventButton );

            m_openEditorButton = new Button();
            m_openEditorButton.StyleName = "ins_openeditor_button";
            AddChildGadget( m_openEditorButton );

            m_openEditorButton.OnButtonClick.DoEveryTime( () => {
                if( ObjectRes != null ) {
                    ResourcesHelper.OpenResourceEditor( ObjectRes );
                }
            } );

            // Local functions so that the button and the shortcuts share one null-safe path into
            // the list.
            void AddEvent() {
                m_eventListBox?.EventListMenu_AddEvent();
            }

            void DeleteEvent() {
                m_eventListBox?.EventListMenu_DeleteEvent();
            }

            m_addEventButton.OnButtonClick.DoEveryTime( AddEvent );

            AddShortcut( "Add Event", AddEvent );
            // These shortcuts call the list directly and do nothing when no object is bound, since
            // the list is null without one.
            AddShortcut( "Cut", () => m_eventListBox?.EventListMenu_CutEvent() );
            AddShortcut( "Copy", () => m_eventListBox?.EventListMenu_CopyEvent() );
            AddShortcut( "Paste", () => m_eventListBox?.EventListMenu_PasteEvent() );
            AddShortcut( "ObjectEditor.Duplicate", () => m_eventListBox?.EventListMenu_DuplicateEvent() );

            // Delete and Backspace both lead to the same delete action.
            AddShortcut( "Delete", DeleteEvent );
            AddShortcut( "Backspace", DeleteEvent );
        }

        public override void Destroy() {
            // Every shortcut registered by AddShortcut is unregistered before base teardown, so
            // none outlives the panel.
            foreach( Shortcut shortcut in m_shortcuts ) {
                KeyboardShortcutManager.UnregisterShortcut( shortcut );
            }
            m_shortcuts.Clear();

            base.Destroy();
        }

        void OnEventOpen( GUIBase _listItem, GMEvent _event, GMObject _parentObj ) {
            // The parent object passed by the list is used only when code editor 2 is off;
            // otherwise the bound object is always the source.
            GMObject srcObject = _parentObj != null && !IDE.IsCodeEditor2Enabled ? _parentObj : ObjectRes;

            if( srcObject != null && _event != null ) {
                // The ancestral path runs only with code editor 2 off and a parent object whose
                // project is not ProjectInfo.Current.
                if( !IDE.IsCodeEditor2Enabled && _parentObj != null && _parentObj.project != ProjectInfo.Current ) {
                    // we need to navigate to an event belonging to another object (this is an ancestral event)
                    GMEvent ancestralEvent = _listItem.Tag as GMEvent;
                    // If the list item's Tag does not hold a GMEvent, nothing is opened.
                    if( ancestralEvent != null ) {
                        // open the object
                        List<GMObject> assets = new List<GMObject> { ObjectRes };
                        // Opens the editor for the bound object, not for the parent, and then
                        // looks that editor up to pass the ancestral event along.
                        Command.execute( "open_object_editor", assets );

                        // find the editor for the newly-opened object and instruct it to navigate
                        // to the ancestral event
                        ObjectEditorModule objectEditor = ObjectEditorModule.FindOpenObjectEditor( ObjectRes );
                        // If no open editor is found for the object, navigation is skipped.
                        objectEditor?.ShowParentEvent( ancestralEvent );
                    }
                }
                else {
                    // The event travels as subresource so that the opened editor is told which
                    // event was chosen.
                    Result result = new Result { subresource = _event };
                    // The command runs once, after the next post-layout pass, not during the
                    // selection callback.
                    WindowManager.OnPostLayout.DoOnce( () => {
                        List<GMObject> assets = new List<GMObject> { srcObject };
                        Command.execute( "open_object_editor", assets, result );
                    } );
                }
            }
        }

        public override void BindInspectable( InspectableAttribute _inspectable, bool _recurse = true ) {
            // The owner module must be resolved first because the ObjectRes setter passes it to
            // the new list.
            m_moduleOwner = FindOwnerModule();
            ObjectRes = _inspectable.InvocationTarget as GMObject;
        }

        public override void SetInspectableTargets( IEnumerable<object> _objects, bool _recurse = true ) {
            // Only the first target counts; an empty sequence or a first item that is not a
            // GMObject unbinds the panel.
            ObjectRes = _objects.FirstOrDefault() as GMObject;
        }

        public override void CoalesceInspectables( object[] _objects, bool _recurse = true ) {
            // When several inspectables are combined, the panel shows no object.
            ObjectRes = null;
        }

        public override bool Deactivated {
            get => base.Deactivated;
            set {
                // Detaching the buttons and locking the list happens only on the transition from
                // active to deactivated, so repeated true assignments do nothing more.
                if( ( value == true ) && ( Deactivated == false ) ) {
                    m_addEventButton?.RemoveFromParent();
                    m_openEditorButton?.RemoveFromParent();

                    if( m_eventListBox != null ) {
                        m_eventListBox.SetReadOnly();
                    }
                }
                m_deactivated = value;
                if( m_deactivated ) {
                    // The null check keeps repeated deactivation from inserting another header
                    // column and label.
                    if( m_readOnlyLabel == null ) {
                        m_readOnlyLabel = new Label { StyleName = "ins_events_readonly_label" };
                        // A new column is inserted at index 2 of the header grid, and the label is
                        // placed in row 0 of that column.
                        m_headerStack.InsertColumn( 2, new GridLayout( 1, eGridLayoutMode.Pixel ) );
                        m_headerStack.AddChildGadget( m_readOnlyLabel, 0, 2, 1, 1 );
                    }
                }
                else {
                    if( m_readOnlyLabel != null ) {
                        m_readOnlyLabel.Destroy();
                        m_readOnlyLabel = null;
                    }
                }
            }
        }
    }
    #endregion
}
