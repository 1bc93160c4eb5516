/*
 * Shows the current project's undo stack for the focused resource in one shared window, with
 * buttons to undo, redo, clear, save and load the stack and a checkbox for the undo system's
 * active state. Initialise builds the window only when the static window reference is empty;
 * otherwise it focuses the open window and deactivates the new module instance. Once built, the
 * module watches the project's "Commands" changes, window focus changes and project load, and each
 * of these rebuilds the list of command labels; project close only unhooks the watchers. Shutdown
 * is reached by closing or destroying the window or by the close_undo function. It unhooks all of
 * this and clears the static window, so a later Initialise builds it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using SolbeTec.FileAPI;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;

// Undo Stack History Viewer
// Provides a nice way of viewing the current active undo stacks and the command descriptions

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("UndoStack Viewer", "Displays Undo Stack on Current Project")]
    internal class UndoModule : IProvideIDE, IDisposable, SolbeTec.KeyboardShortcuts.IShortcutContext
    {
        bool disposed = false;
        ModulePackage m_ide = null;
        /// <summary>
        /// Static, so it is shared by every instance: a second Initialise sees it set and reuses
        /// the open window instead of building another.
        /// </summary>
        static Window m_rootWindow = null;
        StackPanel m_displayPanel = null;
        Label m_contextLabel = null;
        /// <summary>
        /// The labels currently shown in m_displayPanel, kept so each rebuild can remove exactly
        /// the ones it added.
        /// </summary>
        List<Label> m_actionLabels = new List<Label>();

        // Package
        public ModulePackage Package
        {
            get { return m_ide; }
        }

        public void Initialise( ModulePackage _ide )
        {
            m_ide = _ide;

            // If it's already open, focus it
            if(m_rootWindow == null)
            {
                CreateUI( m_ide );
            }
            else
            {
                // The window already exists, so it is brought forward and this new instance is
                // deactivated; the instance that built the window keeps its hooks.
                _ide.WindowManager.SetFocus( m_rootWindow,
                    true, // _pop
                    false, // _dock - once already open, shouldn't move
                    false ); // _group - don't want the undo panel to automatically join a group.

                // Deactivate again!
                PluginManager.ResourceEditorManager.DeactivateModule( this.GetType(), this );
            }
        }

        void Shutdown()
        {
            // Guarded by m_rootWindow, so the close, destroy and close_undo paths that all lead
            // here do the teardown once.
            if( m_rootWindow != null )
            {
                PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );

                UnlinkFromCurrentProject();

                // The handlers are removed before Close is called, so closing the window cannot
                // call Shutdown again while this call is still running.
                m_rootWindow.OnDestroyed -= Destroyed;
                m_rootWindow.OnCloseComplete -= Shutdown;

                // probably already destroyed, otherwise destroy it
                if( m_rootWindow.Closing == false )
                {
                    m_rootWindow.Close( eWindowCloseReason.Cancel );
                }
                // Clearing the static reference lets the next Initialise build a new window.
                m_rootWindow = null;

                IDE.OnProjectLoaded -= OnProjectLoaded;
                IDE.OnProjectClosed -= OnProjectClosed;
            }
        }

        void Destroyed( GUIBase _g )
        {
            Shutdown();
        }

        void CreateUI( ModulePackage _ide )
        {
            // The layout's first element is expected to be the window; if the cast fails, nothing
            // else is set up and no hooks are registered.
            m_rootWindow = _ide.WindowManager.CreateLayout( "UndoActionHistory" )[0] as Window;
            if( m_rootWindow != null )
            {
                m_ide.WindowManager.AddWindow( m_rootWindow );

                m_rootWindow.OnCloseComplete += Shutdown;
                m_rootWindow.OnDestroyed += Destroyed;

                m_contextLabel = m_rootWindow.FindGadget<Label>("context_label");
                m_contextLabel.Caption = "No Context";

                m_displayPanel = m_rootWindow.FindGadget<StackPanel>("actions_panel");


                // Undo Now Button
                m_rootWindow.FindGadget<Button>("undo_button").OnButtonClick +=
                    () =>
                    {
                        // Undo and redo act on the stack of the resource that UndoManager reports
                        // as the parent context, and whatever Undo or Redo returns is handed to
                        // Refocus.
                        ResourceBase focusedResource = UndoManager.GetParentContext();
                        UndoManager.Refocus( ProjectInfo.Current?.ProjectUndo.Undo( focusedResource) );
                    };

                // Redo Now Button
                m_rootWindow.FindGadget<Button>("redo_button").OnButtonClick +=
                    () =>
                    {
                        ResourceBase focusedResource = UndoManager.GetParentContext();
                        UndoManager.Refocus( ProjectInfo.Current?.ProjectUndo.Redo( focusedResource ) );
                    };

                // Clear Stack Button
                m_rootWindow.FindGadget<Button>("clear_button").OnButtonClick +=
                    () =>
                    {
                        ResourceBase focusedResource = UndoManager.GetParentContext();
                        ProjectInfo.Current?.ProjectUndo.Clear( focusedResource, true );
                    };

                // Save Stack Button
                m_rootWindow.FindGadget<Button>("save_button").OnButtonClick.DoEveryTime(() =>
                    {
                        // The first dialog callback receives the chosen path as an object, which
                        // is cast to string; the second callback is empty.
                        ISaveFileDialog sfd = FileSystem.SaveFileDialog();
                        sfd.Filters.Add( new Tuple<string,string>("Undo Stack", "*.undo"));
                        sfd.FileName = ProjectInfo.Current?.name + ".undo";
                        sfd.MessageString = "Save Undo Stack";
                        sfd.ShowDialog( (_a, _b) =>
                            {
                                string fn = (string)_a;

                                ProjectInfo.Current?.ProjectUndo.SaveStack( fn );
                            },
                            (_a, _c, _b) => { } );
                    });

                // Load Stack Button
                m_rootWindow.FindGadget<Button>("load_button").OnButtonClick.DoEveryTime(() =>
                    {
                        // Loading mirrors saving: the chosen path is cast to string and passed to
                        // LoadStack, and the other callback is empty.
                        IOpenFileDialog ofd = FileSystem.OpenFileDialog();
                        ofd.Filters.Add(new Tuple<string,string>("Undo Stack", "*.undo" ) );
                        ofd.Title = "Load Undo Stack";
                        ofd.ShowDialog( (_fn, _tag) =>
                            {
                                string fn = (string)_fn;
                                
                                ProjectInfo.Current?.ProjectUndo.LoadStack( fn );

                            },
                            (_e, _ls, _tag) => { }
                        );
                    });

                // The checkbox is seeded from the project only when one is loaded; with no project
                // it keeps the layout's state, and toggling it stores nothing.
                CheckBox isActive = m_rootWindow.FindGadget<CheckBox>( "isActive" );
                if( ProjectInfo.Current != null )
                {
                    isActive.Checked = ProjectInfo.Current.ProjectUndo.IsActive;
                }
                isActive.OnValueChanged +=
                    _value =>
                    {
                        if( ProjectInfo.Current != null )
                        {
                            ProjectInfo.Current.ProjectUndo.IsActive = isActive.Checked;
                        }
                    };


                // Both registrations use "open_undo_history", once as the layout save key and once
                // as the command BookmarkManager stores for this module, which it later executes
                // to restore this module's bookmarks.
                UserPrefs.ProjectLayout.RegisterForSave( m_rootWindow, this, SaveProjectLayout, "open_undo_history" );
                Command.execute( "register_bookmark_type", this, "open_undo_history" );

                // A first parameter, when present, is read as saved layout XML and restores the
                // window's geometry and dock state.
                if( m_ide.Params.Length > 0 )
                {
                    LoadProjectLayout( m_ide.Params[0] as XmlNode );
                }


                LinkToCurrentProject();

                UndoManager.RegisterContextFreeModule( this );

                //Describe Stack if has something
                OnUndoStacksUpdated( null, null );

                //Register events for project
                IDE.OnProjectLoaded += OnProjectLoaded;
                IDE.OnProjectClosed += OnProjectClosed;
            }
        }

        private void OnProjectClosed()
        {
            UnlinkFromCurrentProject();
        }

        private void OnProjectLoaded()
        {
            LinkToCurrentProject();
            OnUndoStacksUpdated( null, null );
        }

        void LinkToCurrentProject()
        {
            // The project's undo stack raises "Commands" whenever a command is stored, undone,
            // redone, removed or the stack is loaded.
            ProjectInfo.Current?.ProjectUndo.StartWatchingForChange( OnUndoStacksUpdated, "Commands" );

            // Focus changes are hooked here and removed in UnlinkFromCurrentProject, so
            // OnFocusChanged runs only while the module is linked.
            WindowManager.OnFocusChange += OnFocusChanged;
        }

        void UnlinkFromCurrentProject()
        {
            // This stops watching whichever project is current at the moment of the call.
            ProjectInfo.Current?.ProjectUndo.StopWatchingForChange( OnUndoStacksUpdated, "Commands" );

            WindowManager.OnFocusChange -= OnFocusChanged;
        }

        private void OnFocusChanged( GUIBase _activeGadget, GUIBase _activeWindow )
        {
            // The arguments are not read by the rebuild; the context comes from
            // UndoManager.GetParentContext.
            OnUndoStacksUpdated( _activeGadget, null );
        }

        private void OnUndoStacksUpdated( object _obj, string _property )
        {
            // Every rebuild starts by detaching the previous labels, so the panel never shows two
            // copies of the stack.
            foreach( Label label in m_actionLabels )
                label.RemoveFromParent();

            m_actionLabels?.Clear();

            if( ProjectInfo.Current != null )
            {
                ResourceBase focusedResource = UndoManager.GetParentContext();
                // The caption is "name:TypeName" of the focused resource, or "No Context" when
                // there is none.
                m_contextLabel.Caption = ( focusedResource == null ) ? "No Context" : $"{focusedResource.name}:{focusedResource.GetType().Name}";

                int count = 0;
                // Entries whose position is below this index are drawn grey. For example, with
                // focusIndex 2 and a stack of five, the first two labels are grey and the last
                // three keep the default colour.
                int focusIndex = ProjectInfo.Current.ProjectUndo.GetIndex( focusedResource );

                foreach( IUndoCommand iac in ProjectInfo.Current.ProjectUndo.ReadStack( focusedResource ) )
                {
                    // A null entry gives a label with a null caption rather than being skipped.
                    Label selectedLabel = new Label( iac?.Description );
                    if( count < focusIndex )
                        selectedLabel.ContentColour = Colour.Gray;

                    selectedLabel.HAlignment = eFontAlign.Left;
                    selectedLabel.Left = new GUIAlignmentInput( 0.0f, eGUIAlignmentMode.Pixel );

                    m_displayPanel.AddChildGadget( selectedLabel );
                    m_actionLabels.Add( selectedLabel );
                    count++;
                }

                // Keep the checkbox in step with the undo system state
                if(m_rootWindow != null)
                {
                    // Keeps the checkbox matching IsActive when it is changed elsewhere.
                    CheckBox isActive = m_rootWindow.FindGadget<CheckBox>( "isActive" );
                    if( isActive != null )
                    {
                        // This keeps the checkbox matching IsActive after it changes elsewhere,
                        // such as after a stack load.
                        isActive.Checked = ProjectInfo.Current.ProjectUndo.IsActive;
                    }
                }
            }
        }

        //Project Saving
        private void SaveProjectLayout( XmlDocument _xmlDoc, XmlElement _layoutNode )
        {
            // Saved under the name "HistoryWindow", which LoadProjectLayout must use to read it
            // back.
            WindowInfo wi = new WindowInfo( m_rootWindow, "HistoryWindow" );
            wi.SaveLayout( _xmlDoc, _layoutNode );
        }

        private void LoadProjectLayout( XmlNode xmlNode)
        {
            WindowInfo wi = new WindowInfo( "HistoryWindow" );
            // Position and size are applied only when LoadLayout returns non-null, but the dock
            // state is restored either way.
            if( wi.LoadLayout( xmlNode ) != null )
            {
                m_rootWindow.Left = wi.left;
                m_rootWindow.Top = wi.top;
                m_rootWindow.Width = wi.width;
                m_rootWindow.Height = wi.height;
            }
            m_ide.RestoreDockState( m_rootWindow );
        }

        #region Function Hooks

        /// <summary>
        /// Runs the same teardown as closing the window, and does nothing when the window is
        /// already gone.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction("close_undo", "close_project_layout", "Close undo window", "function")]
        public void close_undo()
        {
            Shutdown();
        }


        /// <summary>
        /// Answers the "set_bookmark" command that BookmarkManager issues on a parent's owner. The
        /// bookmark records the focused gadget, or else the window, with this module as owner, so
        /// restoring it goes through the command registered for this module.
        /// </summary>
        [global::CorePlugins.Attributes.PluginFunction("set_bookmark", "", "Set a bookmark", "function" )]
        public Bookmark SetBookmark()
        {
            return new Bookmark()
            {
                _gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow,
                _owner = this
            };
        }
        #endregion Function hooks
        
        #region Dispose Methods
        // Public implementation of Dispose pattern callable by consumers. 
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern. 
        protected virtual void Dispose(bool disposing)
        {
            // This only records that disposal happened; the handlers and the window are released
            // by Shutdown, not here.
            if (disposed)
                return;
            disposed = true;
        }

        ~UndoModule()
        {
            // Simply call Dispose(false).
            Dispose (false);
        }
        #endregion Dispose Methods
        
    }

} // namespace
