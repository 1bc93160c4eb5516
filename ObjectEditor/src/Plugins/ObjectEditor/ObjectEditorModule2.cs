/*
 * Adds the events of an object to the document workspace by registering three global commands:
 * create a new event document, delete an event, and show an event's context menu. A static flag
 * makes sure these are added only once. AddNewEvent is the common path for creating events. It
 * finds the DocumentWorkspace from the focus gadget and focuses an existing matching event instead
 * of adding a duplicate. Otherwise it lets the user choose a script language, adds the event and
 * focuses its panel after layout. EventContextMenu offers cut, copy, paste, duplicate, change,
 * convert and delete for a single event, and turns off the editing entries for prefab or ghost
 * objects. Each deletion asks for confirmation and runs as an undoable action while the project
 * watcher ignores the object.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CorePlugins.Attributes;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2;
using static SolbeTec.Utils.SearchReplace;

#endregion

namespace SolbeTec.Plugins.ObjectEditor {
    #region ObjectEditorModule2 Class

    [global::CorePlugins.Attributes.Module("Object Editor 2", "Handle editing of objects and their events")]
    public sealed class ObjectEditorModule2 : IProvideIDE, IDisposable, IShortcutContext {

        /// <summary>
        /// Static, so the commands are registered once per process; their delegates stay bound to
        /// the first instance that runs Initialise.
        /// </summary>
        private static bool initializedTE2Commands = false;

        public ModulePackage Package { get; private set; }

        public void Initialise( ModulePackage _ide ) {
            Package = _ide;

            if( !initializedTE2Commands ) {
                Command.add( new Action<ResourceBase, GUIBase>( GMObject_CreateNewDocumentCommand ), "g_gmobject_create_new_document", "gmobject_create_new_document", "" );
                Command.add( new Action<ResourceBase>( GMObject_DeleteDocumentCommand ), "g_gmobject_delete_document", "gmobject_delete_document", "" );
                Command.add( new Action<ResourceBase, GUIBase>( GMObject_DocumentContextMenu ), "g_gmobject_document_context_menu", "gmobject_document_context_menu", "" );

                initializedTE2Commands = true;
            }

            //Resource loading
            if( Package.Params.FirstOrDefault() is IReadOnlyList<ResourceBase> resources ) {
                Command.execute( "open_script_editor", Package.Params );
            }
        }

        public void GMObject_CreateNewDocumentCommand( ResourceBase asset, GUIBase focusParent ) {
            // This is a hard cast, so an asset that is not a GMObject throws InvalidCastException.
            GMObject gmObject = (GMObject)asset;

            //Events menu.
            ResourceMenuHelper.BuildObjectEventsContextMenu( 
                focusParent, 
                (nEventNum, nSubEvent, collisionObj) => {
                    // Events created from this menu never use inherited default content.
                    AddNewEvent( gmObject, nEventNum, nSubEvent, collisionObj, false, focusParent );
                } )
            .ActivateMenuAtGadgetPos( focusParent );
        }

        public void GMObject_DeleteDocumentCommand( ResourceBase asset ) {
            // If the asset is not an event, or its parent is not a GMObject, nothing happens.
            GMEvent gmEvent = asset as GMEvent;
            GMObject gmObject = gmEvent?.parent as GMObject;
            // DeleteEvents receives a callback that decides whether to run _onConfirm, which
            // performs the deletion; here it runs only after a Yes answer.
            gmObject?.DeleteEvents( new List<GMEvent> { gmEvent }, ( System.Action _onConfirm ) => {
                ConfirmDialog.ShowDialog( 
                    "YesNoDialog",
                    ( ConfirmDialog.eResult _result ) => {
                        if( _result == ConfirmDialog.eResult.Yes ) {
                            // The watcher ignores the object only while the undoable delete runs
                            // and is restored right after.
                            gmObject.project?.Watcher?.IgnoreResource( gmObject );
                            UndoManager.DoUndoableAction( "delete event(s)", gmObject, _onConfirm, Package );
                            gmObject.project?.Watcher?.UnignoreResource( gmObject );
                        }
                    },
                    "ObjectEditor_EventDeleteMessage",
                    "Dialog_AreYouSure",
                    ObjectEditorSettings.PrefEventDeletionChoice );
            } );
        }

        public void GMObject_DocumentContextMenu( ResourceBase asset, GUIBase focusParent ) {
            GMEvent gmEvent = asset as GMEvent;
            // A menu is shown only for events whose parent has a GMObjectAdapter.
            if( gmEvent?.parent?.adapter<GMObjectAdapter>() == null ) {
                return;
            }

            new EventContextMenu( gmEvent, this ).ActivateMenuAtMousePos( focusParent );
        }

        public void AddNewEvent( GMObject targetObject, int nEventNum, int nSubEvent, GMObject collisionObject, bool _inheritEvent, GUIBase focusParent ) {
            // A negative event number is ignored.
            if( nEventNum < 0 ) {
                return;
            }

            // A sub-asset combo box gives its workspace directly; any other gadget is resolved by
            // walking up its parents.
            DocumentWindow_SubAssetComboBox isCombo = focusParent as DocumentWindow_SubAssetComboBox;
            DocumentWorkspace window;
            if( isCombo != null ) {
                window = isCombo.Workspace;
            }
            else {
                GUIBase searchParent = focusParent;
                // If no DocumentWorkspace ancestor exists, window stays null; the event can still
                // be added, but no panel gets focus.
                while( searchParent != null && !( searchParent is DocumentWorkspace ) ) {
                    searchParent = searchParent.parent;
                }
                window = searchParent as DocumentWorkspace;
            }

            // Adding an event that already exists (same number, sub-event and collision object)
            // only focuses its panel.
            GMEvent existingEvent = targetObject.FindEvent( nEventNum, nSubEvent, collisionObject );

            if( existingEvent != null ) {
                if( window != null ) {
                    GUIBase eventPanel = window.GetPanelForAsset<GUIBase>( existingEvent );
                    IDE.WindowManager.SetFocus( eventPanel, true );
                }
                return;
            }

            // The event is added only from the language dialog's first callback.
            IDE.ScriptLangSelect.ShowDialog(
                () => {
                    // The default body depends on whether the event is created as an inherited
                    // one.
                    string eventContent = targetObject.adapter<GMObjectAdapter>().GetDefaultEventContent( _inheritEvent );

                    GMEvent newEvent = targetObject.AddNewEvent( nEventNum, nSubEvent, collisionObject, default, eventContent );
                    if( newEvent != null && window != null ) {
                        // The new event's panel is looked up, focused and scrolled to once, after
                        // the next layout pass.
                        WindowManager.OnPostLayout.DoOnce( 
                            () => {
                                GUIBase eventPanel = window.GetPanelForAsset<GUIBase>( newEvent );
                                IDE.WindowManager.SetFocus( eventPanel, true );
                                window.ActiveWindow.ScrollTo(eventPanel);
                            } );
                    }
                },
                null,
                focusParent );
        }

        public void Dispose() {
        }

        #region Event Context Menu

        /// <summary>
        /// A context menu bound to one event and its owning object, created anew each time it
        /// opens.
        /// </summary>
        private sealed class EventContextMenu : ContextMenu {
            private readonly GMEvent targetEvent;
            private readonly GMObject targetObject;

            private readonly ObjectEditorModule2 module;

            public EventContextMenu( GMEvent targetEvent, ObjectEditorModule2 module ) {
                this.targetEvent = targetEvent ?? throw new ArgumentNullException( nameof( targetEvent ) );
                this.module = module ?? throw new ArgumentNullException( nameof( module ) );

                // A parent that is not a GMObject also throws ArgumentNullException, named after
                // targetObject.
                targetObject = targetEvent.parent as GMObject ?? throw new ArgumentNullException( nameof( targetObject ) );

                // Objects in a prefab project and ghost objects count alike; for them, every entry
                // that changes events is disabled.
                bool inPrefab = targetObject.IsInPrefabProject() || targetObject.IsGhost();

                //Event

                AddLocalisedEntry( "ObjectEditor_AddEvent", EventListMenu_AddEvent ).Active = !inPrefab;

                AddSeparator();

                AddLocalisedEntry( "ObjectEditor_CutEvent", EventListMenu_CutEvent ).Active = !inPrefab;
                // Copy stays available even for prefab or ghost objects.
                AddLocalisedEntry( "ObjectEditor_CopyEvent", EventListMenu_CopyEvent );
                // Paste also requires the clipboard to be able to paste.
                AddLocalisedEntry( "ObjectEditor_PasteEvent", EventListMenu_PasteEvent ).Active = ObjectEventClipboard.CanPaste && !inPrefab;
                AddLocalisedEntry( "ObjectEditor_DuplicateEvent", EventListMenu_DuplicateEvent ).Active = !inPrefab;

                AddSeparator();
                AddLocalisedEntry( "ObjectEditor_ChangeEvent", EventListMenu_ChangeEvent ).Active = !inPrefab;

                GMProject project = targetEvent.project;
                // The convert entry appears only for non-ECMA projects; its label names the target
                // type, script for DnD projects and visual otherwise.
                if( project != null && !project.isEcma ) {
                    var menuEntry = AddLocalisedEntry( "ObjectEditor_ConvertEventType", EventListMenu_ConvertTypeToOpposite );
                    menuEntry.LocalisationArguments = new string[] {
                            project.isDnDProject ?
                            Language.GetString( "ObjectEditor_EventTypeScript" ) :
                            Language.GetString( "ObjectEditor_EventTypeGMLVisual" ) };
                    menuEntry.Active = !inPrefab;
                }

                AddSeparator();

                AddLocalisedEntry( "ObjectEditor_DeleteEvent", EventListMenu_DeleteEvent ).Active = !inPrefab;
            }

            private void EventListMenu_AddEvent() {
                // A null old event means a plain add rather than a change.
                DisplayEventSelectionMenu( FocusParent, null );
            }

            private void EventListMenu_DeleteEvent() {
                if( targetObject.adapter<GMObjectAdapter>() == null )
                    return;

                targetObject.DeleteEvents( new List<GMEvent> { targetEvent },
                    ( System.Action _onConfirm ) => {
                        ConfirmDialog.ShowDialog(
                            "YesNoDialog",
                            ( ConfirmDialog.eResult _result ) => {
                                if( _result == ConfirmDialog.eResult.Yes ) {
                                    targetObject.project?.Watcher?.IgnoreResource( targetObject );
                                    UndoManager.DoUndoableAction( "delete event(s)", targetObject, _onConfirm, module.Package );
                                    targetObject.project?.Watcher?.UnignoreResource( targetObject );
                                }
                            },
                            "ObjectEditor_EventDeleteMessage",
                            "Dialog_AreYouSure",
                            ObjectEditorSettings.PrefEventDeletionChoice );
                    } );
            }

            private void EventListMenu_OpenParentObject() {
                GMEvent ancestralEvent = targetObject.FindInheritedEvent( targetEvent, out GMObject parentObject );
                if( ancestralEvent == null ) {
                    return;
                }

                List<ResourceBase> assets = [parentObject];
                Command.execute( "open_object_editor", assets,
                    new Result {
                        type = ResultType.OBJECT,
                        resource = parentObject,
                        subresource = ancestralEvent
                    } );
            }

            private void EventListMenu_ChangeEvent() {
                DisplayEventSelectionMenu( FocusParent, targetEvent );
            }

            private void EventListMenu_ConvertTypeToOpposite() {
                // After conversion, the old event document is closed and the object editor is
                // reopened with both the object and the event.
                targetObject.adapter<GMObjectAdapter>().ConvertEventDndType( targetEvent,
                    ( bool _closedAnyTabs ) => {
                        //Reopen the tab browser with new event document
                        DocumentManager.Close( targetEvent );
                        Command.execute( "open_object_editor", new List<ResourceBase> { targetObject, targetEvent } );
                    } );
            }

            private void EventListMenu_DuplicateEvent() {
                // Duplicating copies and then pastes into the same object, so it replaces whatever
                // was on the clipboard.
                ObjectEventClipboard.CopyEvent( targetEvent );
                ObjectEventClipboard.PasteEvent( targetObject, module, FocusParent );
            }

            void EventListMenu_PasteEvent() {
                ObjectEventClipboard.PasteEvent( targetObject, module, FocusParent );
            }

            private void EventListMenu_CopyEvent() {
                ObjectEventClipboard.CopyEvent( targetEvent );
            }

            private void EventListMenu_CutEvent() {
                ObjectEventClipboard.CutEvent( targetEvent, targetObject, module );
            }
            /// <summary>
            /// Adds the chosen event to the object, or, when oldEvent has an open document, moves
            /// that document's text to the new event and deletes the old event.
            /// </summary>
            void DisplayEventSelectionMenu( GUIBase _gadget, GMEvent oldEvent ) {
                ResourceMenuHelper.BuildObjectEventsContextMenu(
                    _gadget,
                    ( nEventNum, nSubEvent, collisionObj ) => {
                        if( nEventNum < 0 ) {
                            return;
                        }
                        else {
                            if( oldEvent != null ) // A document already exists for this event, so move to using that one instead
                            {
                                // The move happens only if a document for the old event is open;
                                // otherwise control falls through to module.AddNewEvent and the
                                // old event remains.
                                Document doc = DocumentManager.FindDocument( oldEvent );
                                if( doc != null ) {
                                    // Choosing an event type the object already has leaves
                                    // everything unchanged.
                                    if( targetObject.FindEvent( nEventNum, nSubEvent, collisionObj ) != null ) {
                                        return;
                                    }

                                    // Added a new event, and lines will be migrated to that
                                    GMEvent result = targetObject.AddNewEvent( nEventNum, nSubEvent, collisionObj, null, doc.Lines.ToString() );
                                    if( result == null ) {
                                        return;
                                    }

                                    // Removes the old event
                                    targetObject.DeleteEvents( new List<GMEvent> { oldEvent },
                                        ( Action _onConfirm ) => {
                                            targetObject.project?.Watcher?.IgnoreResource( targetObject );
                                            _onConfirm();
                                            targetObject.project?.Watcher?.UnignoreResource( targetObject );
                                        } );
                                    return;
                                }
                            }
                        }

                        // Reached when there is no old event or no open document for it; the usual
                        // add path then handles duplicates and focus.
                        module.AddNewEvent( targetObject, nEventNum, nSubEvent, collisionObj, false, FocusParent );
                    } )
                .ActivateMenuAtMousePos( _gadget );
            }
        }

        #endregion Event Context Menu
    }
    #endregion
}
