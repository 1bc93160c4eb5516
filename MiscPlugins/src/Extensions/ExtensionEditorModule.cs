/*
 * Opens and manages editor windows for extension resources, and lets the IDE bookmark and restore
 * them. Initialise either restores windows from a saved layout element (ProjectLayoutLoad) or
 * opens them from a resource list or bookmark (OpenEditors); both paths end in AddMainPropsWindow.
 * Open windows live in a static dictionary keyed by extension, so every module instance shares it,
 * and that is how duplicates are avoided and keyboard commands are routed. Destroying a window
 * removes its entry, unregisters this instance's shortcuts and deactivates the module once no
 * windows remain. Static helpers wrap the file-open, confirm and yes/no dialogs, and two commands
 * create or delete extension source files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using global::CorePlugins.Attributes;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

using p_Input = Core.CoreOS.Input;
using SolbeTec.GUI.Gadgets.TextEditor2;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    [global::CorePlugins.Attributes.Module("Extension Editor", "Handle editing of extensions")]
    internal class ExtensionEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
        /// <summary>
        /// Assigned only in Initialise, and only when the package and its Params are non-null;
        /// CreateLayout, GotoWindow, SetBookmark, GetBookmark and OpenEditors all dereference it
        /// without a null check.
        /// </summary>
        public IWindowInterface m_windowManager;
        private TextBox m_nameTextBox;
        /// <summary>
        /// Current extension for this instance; OpenEditors, GetBookmark and AddMainPropsWindow
        /// overwrite it, and UpdateBookmark matches bookmarks against it by reference.
        /// </summary>
        public GMExtension Extension;
        /// <summary>
        /// Shortcuts registered by this instance in Initialise; a props window's destroy handler
        /// unregisters them and sets this to null, so a second destroy passes null and
        /// RemoveShortcuts returns early.
        /// </summary>
        private Shortcut[] m_shortcuts;

        private IBookmarkManager BookmarkManager => IDE.BookmarkManager;

        /// <summary>
        /// Always returns a one-element array, even while Extension is still null.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            return new GMExtension[] { Extension };
        }

        public delegate void FileDialogCompleteCallback(List<string> _selection);

        /// <summary>
        /// The static dialog is reused if one is pending, so the filters passed here are added to
        /// any it already holds. On completion the callback runs only for a non-empty
        /// List&lt;string&gt;; the first path's directory becomes the initial directory. Both the
        /// completion and the failure handler clear m_OpenDialog, so the next call builds a new
        /// dialog.
        /// </summary>
        public static void DialogOpenFile(List<Tuple<string, string>> _filters, FileDialogCompleteCallback onComplete, bool _multiSelect = true, bool _folderSelect = false)
        {
            if ( m_OpenDialog == null )
            {
                m_OpenDialog = FileSystem.OpenFileDialog();
            }
            if ( _filters != null )
            {
                m_OpenDialog.Filters.AddRange(_filters);
            }
            m_OpenDialog.MultiSelect = _multiSelect;
            m_OpenDialog.SelectFolder = _folderSelect;
            m_OpenDialog.ShowDialog((_result, _data) =>
            {
                if ( onComplete != null )
                {
                    var files = _result as List<string>;
                    if ( files != null && files.Count > 0 )
                    {
                        m_OpenDialog.InitialDirectory = RalvoVel.GetDirectoryName(files[0]);
                        onComplete(files);
                    }
                }
                m_OpenDialog = null;
            },
            (reason, result, data) =>
            {
                m_OpenDialog = null;
            }
            );
        }

        /// <summary>
        /// With a null action no dialog is shown at all. Only an OK result runs the action; any
        /// other result does nothing. The title key is fixed, and the preference name is passed
        /// through for the dialog's "don't show again" handling.
        /// </summary>
        public static void DialogConfirm(string _message, Action _onConfirm, string _showAgainPreferenceName=null)
        {
            if ( _onConfirm != null )
            {
                ConfirmDialog.ShowDialog("OKCancelDialog", (_result) =>
                {
                    if ( _result == ConfirmDialog.eResult.OK )
                    {
                        _onConfirm();
                    }
                },
                _message,
                "Dialog_Confirm",
                _showAgainPreferenceName,
                true,
                -1,
                null,
                false,
                null);
            }
        }

        /// <summary>
        /// Same shape as DialogConfirm, but uses the yes/no layout and a caller-supplied title; a
        /// null _onYes shows nothing.
        /// </summary>
        public static void DialogYesNo(string _message, string _title, Action _onYes, string _showAgainPreferenceName=null)
        {
            if ( _onYes != null )
            {
                // the Yes button answers Yes; an answer kept under the preference may be OK
                ConfirmDialog.ShowDialog("YesNoDialog", (_result) =>
                {
                    if ( _result is ConfirmDialog.eResult.OK or ConfirmDialog.eResult.Yes )
                    {
                        _onYes();
                    }
                },
                 _message, _title, _showAgainPreferenceName,
                true, -1, null, false, null);
            }
        }

        /// <summary>
        /// Returns the first gadget of the named layout as a Window, or null if the layout is empty
        /// or its first gadget is not a Window. The chain link from _gadget to the new window is
        /// deferred: it is made after the next post-layout pass, or after _restoreWindow's restore
        /// event when one is given. The window is therefore returned before the link exists.
        /// </summary>
        public SolbeTec.GUI.Gadgets.Window CreateLayout(GUIBase _gadget, string _layoutName, Window _restoreWindow = null)
        {
            Window newWindow = null;
            List<IGadget> layout = m_windowManager.CreateLayout(_layoutName);
            if ( layout != null && layout.Count > 0 )
            {
                newWindow = layout[0] as Window;
                if ( _gadget != null )
                {
                    if ( _restoreWindow == null )
                    {
                        SolbeTec.GUI.WindowManager.OnPostLayout.DoOnce(() =>
                        {
                            m_windowManager.AddChainLink(_gadget, newWindow, null);
                        });
                    }
                    else
                    {
                        _restoreWindow.OnRestoreWindow.DoOnce(() =>
                        {
                            m_windowManager.AddChainLink(_gadget, newWindow, null);
                        });
                    }
                }
            }

            return newWindow;
        }

        /// <summary>
        /// A null window is ignored; otherwise the window is focused first and then panned into
        /// view.
        /// </summary>
        public void GotoWindow(Window _window)
        {
            if ( _window != null )
            {
                m_windowManager.SetFocus(_window, true);
                m_windowManager.PanToGadget(_window);
            }
        }

        /// <summary>
        /// Captures the active gadget, falling back to the active window, along with this module
        /// and the current Extension. If a props window is open for that extension, it receives the
        /// bookmark through its SetBookmark before the bookmark is returned.
        /// </summary>
        [PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
        public ExtensionEditorBookmark SetBookmark()
        {
            ExtensionEditorBookmark bookmark = new ExtensionEditorBookmark();
            bookmark._gadget = m_windowManager.ActiveGadget ?? m_windowManager.ActiveWindow;
            bookmark._owner = this;
            bookmark._extensionId = Extension;
            MainPropsWindow mainPropsWindow;
            if (m_mainPropsWindows.TryGetValue(bookmark._extensionId, out mainPropsWindow))
            {
                mainPropsWindow.SetBookmark(bookmark);
            }
            return bookmark;
        }

        /// <summary>
        /// Bookmarks of other types are ignored. If a window for the bookmark's extension is
        /// already open, it is focused, panned to and given the bookmark, and then this instance is
        /// deactivated because an existing window served the request. Otherwise a new props window
        /// is opened in the current workspace and this instance takes ownership. A null extension
        /// deactivates the module and returns before "update_bookmark" runs.
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            ExtensionEditorBookmark bookmark = _bookmark as ExtensionEditorBookmark;
            if ( bookmark == null )
            {
                return;
            }

            MainPropsWindow mainPropsWindow;
            if ( bookmark._extensionId != null && m_mainPropsWindows.TryGetValue(bookmark._extensionId, out mainPropsWindow) )
            {
                m_windowManager.SetFocus(mainPropsWindow.Window, true);
                m_windowManager.PanToGadget(mainPropsWindow.Window);
                mainPropsWindow.GetBookmark(bookmark);
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
            else
            {
                TabItem workspaceTab = m_windowManager.CurrentWorkspace;
                GMExtension externalExtensionId = bookmark._extensionId as GMExtension;
                if ( externalExtensionId != null )
                {
                    Extension = externalExtensionId;
                    mainPropsWindow = AddMainPropsWindow(externalExtensionId, workspaceTab);
                    mainPropsWindow.GetBookmark(bookmark);
                    bookmark._owner = this;
                }
                else
                {
                    // couldn't reopen, deactivate
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                    return;
                }
            }
            // Reached only when a window was found or opened.
            Command.execute("update_bookmark", new object[] { bookmark });
        }

        #region Helper methods
        /// <summary>
        /// Looks up three hotkeys by name; Delete and Backspace both route to DeleteKeyPressed. Any
        /// lookup that fails is logged and yields null, and RemoveAll drops those entries, so the
        /// returned array holds only shortcuts that were actually registered.
        /// </summary>
        private Shortcut[] AddShortcuts()
        {
            var shortcuts = new List<Shortcut>();
            shortcuts.Add(AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Rename"), RenameKeyPressed, "Rename"));
            shortcuts.Add(AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Delete"), DeleteKeyPressed, "Delete"));
            shortcuts.Add(AddShortcut(KeyboardShortcutManager.GetHotkeyByName("Backspace"), DeleteKeyPressed, "Backspace"));
            shortcuts.RemoveAll(shortcut => shortcut == null);
            return shortcuts.ToArray();

            // Registers a ModuleShortcut with this instance as its context; on a missing hotkey or
            // action it logs and returns null without registering anything.
            Shortcut AddShortcut(Hotkey hotkey, Action action, string hotkeyName)
            {
                if (hotkey == null)
                {
                    Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in ExtensionEditorModule - Hotkey not found");
                    return null;
                }

                if (action == null)
                {
                    Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in ExtensionEditorModule - Action is required");
                    return null;
                }

                var shortcut = new ModuleShortcut(hotkey, action, this);
                KeyboardShortcutManager.RegisterShortcut(shortcut);
                return shortcut;
            }
        }

        /// <summary>
        /// A null array is accepted. Each failed unregistration is logged and the loop continues
        /// with the rest.
        /// </summary>
        private void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if(shortcuts == null)
            {
                return;
            }
            foreach(var item in shortcuts)
            {
                if(!KeyboardShortcutManager.UnregisterShortcut(item))
                {
                    Log.WriteLine(eLog.Critical, "Error removing shortcut from ExtensionEditorModule");
                }
            }
        }

        /// <summary>
        /// Offers the rename to every open props window in the shared dictionary, in enumeration
        /// order, and stops at the first that reports it handled it. If none does, focus goes to
        /// the name text box that OpenEditors located, and its text is selected so typing replaces
        /// the name.
        /// </summary>
        [PluginFunction("extension_editor_rename_func", "", "rename something in the extension editor", "command")]
        public void RenameKeyPressed()
        {
            foreach(var propWindow in m_mainPropsWindows)
            {
                if(propWindow.Value.RenameKeyPressed())
                {
                    return;
                }
            }

            if (m_nameTextBox != null)
            {
                Package.WindowManager.SetFocus(m_nameTextBox, true, false);
                m_nameTextBox.SelectAll();
            }
        }

        /// <summary>
        /// Same first-handler-wins search as RenameKeyPressed, but with no fallback when no window
        /// handles the key.
        /// </summary>
        [PluginFunction("extension_editor_delete_func", "", "delete something in the extension editor", "command")]
        public void DeleteKeyPressed()
        {
            foreach(var propWindow in m_mainPropsWindows)
            {
                if(propWindow.Value.DeleteKeyPressed())
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no bookmark manager. Otherwise, an active bookmark on the
        /// window counts as a match only when its extension, window type and file all equal the
        /// given values; references are compared. For example, AddMainPropsWindow passes a null
        /// file and EDITOR, which matches editor bookmarks for the current Extension that have no
        /// file.
        /// </summary>
        internal void UpdateBookmark(Window _window, GMExtensionFile _extFileId, ExtensionEditorBookmark.ActiveWindow _windowType)
        {
            if ( BookmarkManager != null )
            {
                BookmarkManager.ApplyActiveBookmarks<ExtensionEditorBookmark>(_window, bookmark =>
                {
                    ExtensionEditorBookmark extensionBookmark = bookmark as ExtensionEditorBookmark;
                    if ( ( Extension == extensionBookmark._extensionId ) && ( _windowType == extensionBookmark._window ) && ( extensionBookmark._extFileId == _extFileId ) )
                    {
                        return true;
                    }
                    return false;
                });
            }
        }
        #endregion //Helper methods

        #region MainProps Windows

        /// <summary>
        /// Builds a popup from the ABPopupFrame layout with a filename box and a Create button
        /// stacked top to bottom; the frame's close button is disabled. Pressing Enter in the box
        /// triggers the button.
        /// </summary>
        public void GMExtensionFile_CreateNewDocumentCommand(ResourceBase asset, GUIBase focusParent)
        {
            PopupWindow popup = new PopupWindow();
            popup.StyleName = "ab_drop_shadow";
            popup.DestroyOnClose = true;

            GUIBase popupLayout = Package.WindowManager.CreateLayout("ABPopupFrame")[0] as GUIBase;
            popupLayout.FindGadget<TitleBar>("title_bar", true).LocaliseTitle = "ExtensionEditorModule_AddFile";
            ScrollPanel clientPanel = popupLayout.FindGadget<ScrollPanel>("client_panel", true);
            clientPanel.ScrollPanelFlags = eScrollPanelFlags.None | eScrollPanelFlags.None;
            popupLayout.FindGadget<Button>("close_button", true).RequestDisabled = true;

            var layout = new StackPanel()
            {
                Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false),
                Height = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false),
                StackOrder = eStackOrder.TopToBottom
            };

            TextBox tbFilename = new TextBox()
            {
                Left = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel, false),
                Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
                MarginTop = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel, false),
                MarginBottom = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel, false),
                Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false)
            };

            Button btnCreate = new Button()
            {
                Left = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel, false),
                Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
                Label = "Create",
                Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false),
            };

            tbFilename.OnKeyDown.DoEveryTime((_key, _code, _modifiers, _repeat) =>
            {
                if ( _key == p_Input.Key.Enter )
                {
                    btnCreate.ClickButton();
                }
                return false;
            });

            // A blank name is ignored. Names ending in .m, .mm or .h go under iOSSource, and .java
            // names go under AndroidSource/Java, both below the project folder combined with the
            // parent's hosted directory. For example, "Foo.java" becomes
            // project/dir/AndroidSource/Java/Foo.java. Any other extension, or a file that already
            // exists, returns and leaves the popup open without a message.
            btnCreate.OnButtonClick.DoEveryTime(() =>
            {
                GMExtensionFile extensionFileResource = asset as GMExtensionFile;
                if ( string.IsNullOrWhiteSpace(tbFilename.Text) )
                {
                    return;
                }
                string directory = Path.GetDirectoryName(extensionFileResource.parent?.GetHostedFilePath()) ?? "";
                string projectFolder = FileIO.FolderName(extensionFileResource.project?.pathToYYP);
                string extension = RalvoVel.GetExtension(tbFilename.Text);

                if ( extension == ".m" || extension == ".mm" || extension == ".h" )
                {
                    string filepath = Path.Combine(projectFolder, directory, "iOSSource", tbFilename.Text);
                    if ( !File.Exists(filepath) )
                    {
                        // The new file is written empty inside a source control action, which is
                        // then ended with true.
                        SourceControlAction sc = new SourceControlAction("Create extension file");
                        sc.SaveTextFile(filepath, "");
                        sc.End(true);
                    }
                    else
                    {
                        return;
                    }
                }
                else if ( extension == ".java" )
                {
                    string filepath = Path.Combine(projectFolder, directory, "AndroidSource", "Java", tbFilename.Text);
                    if ( !File.Exists(filepath) )
                    {
                        SourceControlAction sc = new SourceControlAction("Create extension file");
                        sc.SaveTextFile(filepath, "");
                        sc.End(true);
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }

                // After a file is created, the popup is closed and a change named "fsysLinks" is
                // raised on the asset.
                popup.DeactivatePopup();
                asset.Throw_Change("fsysLinks");
            });

            layout.AddChildGadget(tbFilename);
            layout.AddChildGadget(btnCreate);

            clientPanel.AddChildGadget(layout);

            popup.AddChildGadget(popupLayout, true);

            popup.ClientPanel = clientPanel;

            popup.ActivateAtMouse(new point(320, 84));
        }

        /// <summary>
        /// Expects the asset to be a filesystem link. It deletes the file at the link's path inside
        /// a source control action, then raises "fsysLinks" on the link's parent.
        /// </summary>
        private void GMExtensionFile_DeleteDocumentCommand(ResourceBase asset)
        {
            GMExtensionFile.GMExtensionFile_FilesystemLink extFileSysLink = asset as GMExtensionFile.GMExtensionFile_FilesystemLink;

            SourceControlAction sc = new SourceControlAction("Delete extension file");

            sc.DeleteFile(extFileSysLink.Path);

            sc.End(true);

            extFileSysLink.parent.Throw_Change("fsysLinks");
        }

        /// <summary>
        /// Holds one props window per extension, shared by every module instance. Entries are added
        /// in AddMainPropsWindow and removed by the window's destroy handler.
        /// </summary>
        private static readonly Dictionary<GMExtension, MainPropsWindow> m_mainPropsWindows = new Dictionary<GMExtension, MainPropsWindow>();

        /// <summary>
        /// Non-null only while a file dialog is pending; both of DialogOpenFile's callbacks reset
        /// it.
        /// </summary>
        private static IOpenFileDialog m_OpenDialog = null;

        /// <summary>
        /// Static, so the two document commands are added once per process even though Initialise
        /// runs for every instance.
        /// </summary>
        private static bool initializedTE2Commands = false;
        #endregion // MainProps Windows

        /// <summary>
        /// _params[0] is either a resource list or a bookmark; _params[2] is an optional workspace
        /// tab that defaults to the current one. Only the first resource is opened here. The rest
        /// are sent back through "open_extension_editor" with the same tab; for example, with three
        /// resources this call opens item 0 and the command receives items 1 and 2. If no new
        /// window was added (the window already existed, or the first item is not an extension),
        /// the instance deactivates itself at the end.
        /// </summary>
        private void OpenEditors ( object[] _params )
        {
            bool windowPnaleAdded = false;
            IReadOnlyList<ResourceBase> resourceIds = _params[0] as IReadOnlyList<ResourceBase>;
            if ( resourceIds != null )
            {
                int extenionCnt = resourceIds.Count();
                if ( extenionCnt > 0 )
                {
                    TabItem workspaceTab = ( _params.Length > 2 ) ? _params[2] as TabItem : null;
                    if ( workspaceTab == null )
                    {
                        workspaceTab = m_windowManager.CurrentWorkspace;
                    }
                    object filter = ( _params.Length > 1 ) ? _params[1] : null;
                    Extension = resourceIds[0] as GMExtension;
                    if ( Extension != null )
                    {
                        MainPropsWindow mainPropsWindow;
                        if ( !m_mainPropsWindows.TryGetValue(Extension, out mainPropsWindow) )
                        {
                            mainPropsWindow = AddMainPropsWindow(Extension, workspaceTab);
                            windowPnaleAdded = true;
                        }
                        // Set even when the window already existed, so RenameKeyPressed can fall
                        // back to this box.
                        m_nameTextBox = mainPropsWindow.Window.FindGadget<TextBox>("extEditorMainName");
                        GotoWindow(mainPropsWindow.Window);
                    }
                    
                    if ( extenionCnt > 1 )
                    {
                        Command.execute("open_extension_editor", new object[] { resourceIds.ToList().GetRange(1, extenionCnt - 1), null, workspaceTab });
                    }

                }
            }

            // A bookmark is handed to GetBookmark, which decides on deactivation itself, so this
            // returns before the check below.
            ExtensionEditorBookmark bookmark = _params[0] as ExtensionEditorBookmark;
            if ( bookmark != null )
            {
                GetBookmark(bookmark);
                return;

            }
            if (!windowPnaleAdded)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            }
        }

        /// <summary>
        /// Acts only on an "ExtensionEditor" element with a non-empty id, which is matched against
        /// extension names. The workspace tab and chain info are captured now, while window
        /// creation waits until layout restore completes. If no extension has that name, nothing is
        /// opened.
        /// </summary>
        private void ProjectLayoutLoad(XmlNode _layoutNode)
        {
            XmlElement moduleNode = _layoutNode as XmlElement;
            if ( moduleNode != null && moduleNode.LocalName == "ExtensionEditor" )
            {
                string editorControllerId = moduleNode.GetAttribute("id");
                if (!string.IsNullOrEmpty(editorControllerId))
                {
                    TabItem workspaceTab = m_windowManager.CurrentWorkspace;

                    // layout saved chain in the chain info
                    // get a reference to that (it may be null, that's ok)
                    XmlNode chainInfoNode = moduleNode.SelectSingleNode("WorkspaceChain");
                    WorkspaceChainInfo chainInfo = null;
                    if ( chainInfoNode != null )
                    {
                        chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                        chainInfo.LoadLayout(chainInfoNode);
                    }

                    // wait for the layout to hit before loading the referenced resource(s)
                    IDE.OnCompleteLayoutRestoreDo(() =>
                    {
                        // With no current project, or no extension of that name, controller is
                        // null and the restore is skipped.
                        var controller = ProjectInfo.Current?.GetResourcesByType<GMExtension>()?.Find(x => x.name == editorControllerId) as GMExtension;
                        if ( controller != null )
                        {
                            MainPropsWindow window = AddMainPropsWindow(controller, workspaceTab, chainInfo);
                            window.ProjectLayoutLoad(moduleNode);
                            GotoWindow(window.Window);
                        }
                    });
                }
            }
        }


        #region MainPropWindow Layout
        /// <summary>
        /// Makes _controller the current Extension and registers the bookmark type with the open
        /// command on every call. The indexer replaces any earlier entry for the same extension.
        /// The window becomes a chain root in the tab, and a saved chain is restored only when one
        /// is supplied. Matching editor bookmarks are applied last.
        /// </summary>
        private MainPropsWindow AddMainPropsWindow(GMExtension _controller, TabItem _workspaceTab, WorkspaceChainInfo _chainInfo=null)
        {
            Extension = _controller;

            Command.execute("register_bookmark_type", new object[] { this, "open_extension_editor" });

            MainPropsWindow propsWindow = new MainPropsWindow(this, _controller);
            // Runs when the window is destroyed: the entry is removed, the module is deactivated
            // once the shared dictionary is empty, then this instance's shortcuts are unregistered
            // and the instance is disposed.
            propsWindow.Window.OnDestroyed.DoEveryTime((GUIBase _) =>
            {
                m_mainPropsWindows.Remove(_controller);
                if ( m_mainPropsWindows.Count == 0 )
                {
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                }
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                Dispose();
            });
            m_mainPropsWindows[_controller] = propsWindow;
            m_windowManager.AddChainRoot(propsWindow.Window, _workspaceTab);
            if ( _chainInfo != null )
            {
                m_windowManager.FindParentChain(propsWindow.Window).RestoreWorkspaceChainInfo(_chainInfo);
            }

            UpdateBookmark(propsWindow.Window, null, ExtensionEditorBookmark.ActiveWindow.EDITOR);
            return propsWindow;
        }

        /// <summary>
        /// Writes every window in the shared dictionary, including windows opened by other
        /// instances of this module.
        /// </summary>
        private void ProjectLayoutSave(XmlDocument _xmlDoc, XmlElement _parentNode)
        {
            foreach ( var window in m_mainPropsWindows.Values )
            {
                window.ProjectLayoutSave(_xmlDoc, _parentNode);
            }
        }
        #endregion // MainWindow Layout

        #region Preferences
        // Called on start/restart
        // Note - There is only one preference instance in the manager (i.e. there is no per project preferences)
        public static void PluginInitialised()
        {
            PreferencesManager.Register(typeof(ExtensionEditorSettings));
            PrefSettings = PreferencesManager.Get<ExtensionEditorSettings>();
        }

        /// <summary>
        /// Stays null until PluginInitialised has registered the settings type and fetched the
        /// shared instance.
        /// </summary>
        public static ExtensionEditorSettings PrefSettings { get; private set; }
        #endregion // Preferences

        #region Plugin Init
        public string OpenCommand => "open_extension_editor";
        public ModulePackage Package { get; private set; }

        /// <summary>
        /// Stores the package, then adds the document commands once if the text editor panel is
        /// enabled. The window manager and shortcuts are set up only when Params exist. A layout
        /// node in Params[0] selects ProjectLayoutLoad; anything else goes to OpenEditors.
        /// Shortcuts are registered after that, even if OpenEditors has already deactivated the
        /// module.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            Package = _ide;

            // Register TE2 commands if the new text editor is enabled

            if ( TextEditorPanel.IsEnabled && !initializedTE2Commands )
            {
                SolbeTec.Plugins.Command.add(new Action<ResourceBase, GUIBase>((asset, focusParent) => GMExtensionFile_CreateNewDocumentCommand(asset, focusParent)), "g_gmextensionfile_create_new_document", "gmextensionfile_create_new_document", "", "function");

                SolbeTec.Plugins.Command.add(new Action<ResourceBase>((asset) => GMExtensionFile_DeleteDocumentCommand(asset)), "g_gmextensionfile_delete_document", "gmextensionfile_delete_document", "", "function");

                initializedTE2Commands = true;
            }

            if ( _ide != null && _ide.Params != null )
            {
                m_windowManager = _ide.WindowManager;

                XmlNode layoutNode = _ide.Params[0] as XmlNode;
                if ( layoutNode == null )
                {
                    // we were supplied with resources and windows to open
                    OpenEditors(_ide.Params);
                }
                else
                {
                    // we were supplied with a layout chunk
                    ProjectLayoutLoad(layoutNode);
                }
                m_shortcuts = AddShortcuts();
            }

        }

        /// <summary>
        /// Set once by Dispose(bool); it guards against repeated disposal.
        /// </summary>
        private bool m_disposed;
        #endregion // Plugin Init

        #region IDisposable
        /// <summary>
        /// Called from the window destroy handler as well as by owners. SuppressFinalize stops the
        /// finalizer from running again after an explicit dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// dispose any heavy resources in here
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            // Repeated calls after the first do nothing.
            if ( !m_disposed )
            {
                m_disposed = true;
            }
        }

        /// <summary>
        /// Passes false, following the standard dispose pattern for the finalizer path.
        /// </summary>
        ~ExtensionEditorModule()
        {
            Dispose(false);
        }
        #endregion // IDisposable

        #region Bookmarks

        /// <summary>
        /// Identifies a place in the editor: the extension, which sub-window was active, the
        /// selected file and the functions that were open.
        /// </summary>
        public class ExtensionEditorBookmark : Bookmark, IEquatable<ExtensionEditorBookmark>
        {
            /// <summary>
            /// EDITOR is the zero value, so a new bookmark starts on the main editor view.
            /// </summary>
            public enum ActiveWindow
            {
                EDITOR,
                IOS_PROPS,
                TVOS_PROPS,
                ANDROID_PROPS,
                FILE_PROPS,
                FUNC_PROPS,
                CONST_PROPS,
                HTML5_PROPS
            }
            
            private GMExtension m_extensionId;

            public GMExtension _extensionId
            {
                get
                {
                    return m_extensionId;
                }
                set
                {
                    // The value goes through the base class's Preprocess, and the result is kept
                    // only if it is a GMExtension; anything else is stored as null.
                    m_extensionId = Preprocess(value) as GMExtension;
                }
            }

            public ActiveWindow _window;

            private GMExtensionFile m_extFileId;
            public GMExtensionFile _extFileId
            {
                get
                {
                    return m_extFileId;
                }
                set
                {
                    // Same as _extensionId: only a GMExtensionFile result of Preprocess is kept,
                    // otherwise null.
                    m_extFileId = Preprocess(value) as GMExtensionFile;
                }
            }

            private List<GMExtensionFunction> m_functionsOpen = new List<GMExtensionFunction>();
            public List<GMExtensionFunction> _functionsOpen
            {
                get
                {
                    return m_functionsOpen;
                }
                set
                {
                    // The list is stored as given, and Preprocess is called on each element; the
                    // list keeps its original elements.
                    m_functionsOpen = value;
                    m_functionsOpen.ForEach( f => Preprocess(f));
                }
            }

            // equality comparer overrides
            public override bool Equals(object obj )
            {
                ExtensionEditorBookmark item = obj as ExtensionEditorBookmark;
                if ( item == null )
                    return false;

                return Equals(item);
            }

            public override int GetHashCode()
            {
                // XORs the parts together, with null extension or file counting as 0.
                return ((_extensionId?.GetHashCode() ?? 0) ^ _window.GetHashCode() ^ (_extFileId?.GetHashCode() ?? 0) ^ _functionsOpen.GetHashCode()).GetHashCode();       
            }

            /// <summary>
            /// A null argument gives false and the same reference gives true. Extension, window and
            /// file are compared with ==, then the function lists element by element in order. For
            /// example, [f1, f2] and [f2, f1] are not equal, and lists of different lengths fail at
            /// the count check.
            /// </summary>
            public bool Equals ( ExtensionEditorBookmark _rhs)
            {
                if ( _rhs == null )
                {
                    return false;
                }
                if ( ReferenceEquals(this, _rhs ) )
                {
                    return true;
                }
                if ( ( _extensionId == _rhs._extensionId ) &&
                     ( _window == _rhs._window ) &&
                     ( _extFileId == _rhs._extFileId ) )
                {
                    if ( _functionsOpen.Count != _rhs._functionsOpen.Count )
                    {
                        return false;
                    }

                    for ( int i = 0; i < _functionsOpen.Count; ++i )
                    {
                        if ( _functionsOpen[i] != _rhs._functionsOpen[i] )
                        {
                            return false;
                        }
                    }

                    return true;
                }


                return false;
            }
        }
        #endregion // Bookmarks
    }
}
