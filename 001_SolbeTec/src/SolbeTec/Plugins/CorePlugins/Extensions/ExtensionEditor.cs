/*
 * Opens, tracks and restores the IDE's editor windows for extensions. Initialise picks one of two
 * routes from the package parameters. A saved layout node goes to ProjectLayoutLoad, which waits
 * until the IDE finishes restoring its layout before creating the window. A resource list or
 * bookmark goes to OpenEditors and GetBookmark, which focus an existing window or create a new
 * one. A static dictionary, shared by every module instance, maps each extension to its single
 * main properties window; windows remove themselves when destroyed, and the module deactivates
 * once none remain. Static helpers wrap the file and confirmation dialogs, and
 * ExtensionEditorSettings reloads its preference-backed properties whenever an "Extension Editor"
 * preference changes.
 */
using Core.CoreOS.FileAPI;
using Core.Graphics;
using Core.OS;
using Core.Types;
using Core.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using SolbeTec.Addons;
using SolbeTec.Dialogs;
using SolbeTec.DragAndDrop;
using SolbeTec.FileAPI;
using SolbeTec.FileItems;
using SolbeTec.IDE;
using SolbeTec.Integrations.Symbols;
using SolbeTec.Modules;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.BuildSystem;
using SolbeTec.Core.Utils.Params;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils.Notifications;
using SolbeTec.Core.Yy;
using SolbeTec.Core;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User;
using SolbeTec.Utils;
using SolbeTec.Core.Utils.Input;
using SolbeTec.GUI.Gadgets.Text;
using Utils;
using SolbeTec.Core.out_Modules;
using SolbeTec.Core.Utils.Account;
using SolbeTec.GUI.Gadgets.CodeEditor;
using SolbeTec.Core.Controllers;
using SolbeTec.Dialogs.Preferences;
using SolbeTec.Core.Network;
using SolbeTec.Core.ActionLib;
using SolbeTec.Managers;

namespace SolbeTec.Plugins.CorePlugins.Extensions {
  #region Extension Editor
  [ModuleName ("Extension Editor", "Handle editing of extensions")]
  class ExtensionEditorModule : IModule, IDisposable, IResourceEditor {
    /// <summary>
    /// Assigned only in Initialise when both the package and its Params are non-null; every focus,
    /// pan, layout and chain operation below goes through it.
    /// </summary>
    public GUI.IWindowInterface m_windowManager;
    /// <summary>
    /// Set once by PluginInitialised and shared by all instances of the module.
    /// </summary>
    public static ExtensionEditorSettings PrefSettings { get; private set; }

    public delegate void FileDialogCompleteCallback(List<string> _selection);

    /// <summary>
    /// Always a one-element array holding the current Extension, which is null until an editor has
    /// been opened or restored.
    /// </summary>
    public IReadOnlyList<ResourceBase> GetResourceIds() {
      return new[] { Extension };
    }

    /// <summary>
    /// The same command string is reused by OpenEditors to pass on extra resources, and is
    /// registered as the bookmark type in AddMainPropsWindow.
    /// </summary>
    public string OpenCommand {
      get { return "open_extension_editor"; }
    }

    #region Bookmarks
    /// <summary>
    /// Store information that can be used by a bookmarkable window
    /// to switch to the correct resource/section and scroll the line
    /// back into view
    /// </summary>
    public class ExtensionEditorBookmark : Bookmark, IEquatable<ExtensionEditorBookmark> {
      /// <summary>
      /// Names the sub-window a bookmark points at; UpdateBookmark matches bookmarks on this value
      /// together with the extension and file.
      /// </summary>
      public enum ActiveWindow {
        EDITOR,
        IOS_PROPS,
        TVOS_PROPS,
        ANDROID_PROPS,
        FILE_PROPS,
        FUNC_PROPS,
        CONST_PROPS,
      }
      private GMExtension m_extensionId;
      
      /// <summary>
      /// The setter stores whatever Preprocess returns, cast to GMExtension, so a result of any
      /// other type leaves the field null.
      /// </summary>
      public GMExtension _extensionId {
        get { return m_extensionId; }
        set { m_extensionId = Preprocess(value) as GMExtension; }
      }
      public ActiveWindow _window;

      private GMExtensionFile m_extFileId;

      /// <summary>
      /// Same pattern as _extensionId: the Preprocess result is cast, and a non-matching type
      /// becomes null.
      /// </summary>
      public GMExtensionFile _extFileId {
        get { return m_extFileId; }
        set { m_extFileId = Preprocess(value) as GMExtensionFile; }
      }

      private List<GMExtensionFunction> m_functionsOpen = new List<GMExtensionFunction>();

      /// <summary>
      /// The list reference is kept as given; Preprocess runs on each function only for its effect,
      /// and the elements themselves are not replaced.
      /// </summary>
      public List<GMExtensionFunction> _functionsOpen {
        get { return m_functionsOpen; }
        set { 
          m_functionsOpen = value;
          m_functionsOpen.ForEach(f => { Preprocess(f); });
        }
      }



      /// <summary>
      /// Rejects null and other types, then defers to the typed overload.
      /// </summary>
      public override bool Equals(System.Object obj) {
        ExtensionEditorBookmark rhs = obj as ExtensionEditorBookmark;
        if (rhs == null)
          return false;
        return Equals(rhs);
      }

      /// <summary>
      /// XORs the extension, window and file hashes, counting null references as 0, with the hash
      /// of the function list object.
      /// </summary>
      public override int GetHashCode() {
        return ((_extensionId?.GetHashCode() ?? 0) ^ _window.GetHashCode() ^
          (_extFileId?.GetHashCode() ?? 0) ^ _functionsOpen.GetHashCode()).GetHashCode();
      }

      /// <summary>
      /// Two bookmarks are equal when extension, window and file match and the open-function lists
      /// hold the same items in the same order, so [a, b] and [b, a] differ.
      /// </summary>
      public bool Equals(ExtensionEditorBookmark _rhs) {
        if (_rhs == null)
          return false;
        if (this == _rhs)
          return true;

        if (_extensionId == _rhs._extensionId && _window == _rhs._window &&
          _extFileId == _rhs._extFileId) {
            if (_functionsOpen.Count != _rhs._functionsOpen.Count)
              return false;
            for (int i = 0; i < _functionsOpen.Count; ++i) {
              if (_functionsOpen[i] != _rhs._functionsOpen[i])
                return false;
            }
            return true;
        } else
          return false;
      }

    }

    #endregion

    /// <summary>
    /// Offers the key to every open main window in dictionary order, across all instances since the
    /// dictionary is static; the first that returns true consumes it. If none does, focus moves to
    /// the extension's name box and its text is selected.
    /// </summary>
    [InputDefault("F2", "Rename")]
    [Function("extension_editor_rename_func", "", "rename something in the extension editor", "command")]
    public void RenameKeyPressed() {
      foreach (var mainPropsWindow in m_mainPropsWindows) {
        if (mainPropsWindow.Value.RenameKeyPressed()) {
          return;
        }
      }
      if (m_nameTextBox != null) {
        Package.WindowManager.SetFocus(m_nameTextBox, true);
        m_nameTextBox.SelectAll();
      }
    }

    /// <summary>
    /// Same dispatch as RenameKeyPressed but with no fallback when no window handles the key.
    /// </summary>
    [InputDefault("Delete", "Delete")]
    [Function("extension_editor_delete_func", "", "delete something in the extension editor", "command")]
    public void DeleteKeyPressed() {
      foreach (var mainPropsWindow in m_mainPropsWindows) {
        if (mainPropsWindow.Value.DeleteKeyPressed()) {
          return;
        }
      }
    }

#endregion
#region define / init
    /// <summary>
    /// Registers the settings type before fetching it, so PrefSettings holds the instance the
    /// preferences manager keeps.
    /// </summary>
    public static void PluginInitialised() {
      PreferencesManager.Register(typeof(ExtensionEditorSettings));
      PrefSettings = PreferencesManager.Get<ExtensionEditorSettings>();
    }

    public ModulePackage Package { get; private set; }

    /// <summary>
    /// Looked up on every access and may be null, which is why UpdateBookmark uses a
    /// null-conditional call.
    /// </summary>
    private Utils.IBookmarkManager BookmarkManager { get { return IDE.BookmarkManager; } }

    /// <summary>
    /// Params must be an object[]. If its first element is an XmlNode, the window is restored from
    /// a saved layout; anything else, such as a resource list or a bookmark, goes to OpenEditors.
    /// With a null package or null Params, only Package is set.
    /// </summary>
    public void Initialise(ModulePackage _ide) {
      Package = _ide;
      if (_ide != null && _ide.Params != null) {
        m_windowManager = _ide.WindowManager;
        object[] parameters = (object[]) _ide.Params;
        XmlNode layoutNode = parameters[0] as XmlNode;
        if (layoutNode == null) {
          OpenEditors(parameters);
          return;
        }
        ProjectLayoutLoad(layoutNode);
      }
    }


    /// <summary>
    /// Assumes package contains resource controller, if not will cause an exception
    /// </summary>
    void OpenEditors(object[] _params) {
      // Records whether this call created a window. If it only refocused an existing one and no
      // bookmark was passed, the instance deactivates itself at the end.
      bool openedWindow = false;

      var resourcesToOpen = _params[0] as IReadOnlyList<ResourceBase>;
      if (resourcesToOpen != null) {
        int numResources = resourcesToOpen.Count();
        if (numResources > 0) {
          // defaults - opens in the current workspace
          TabItem workspaceTab = _params.Length > 2 ? _params[2] as TabItem : null;
          if (workspaceTab == null) 
            workspaceTab = m_windowManager.CurrentWorkspace;

          // Only the first resource is handled here. If it isn't a GMExtension, Extension becomes
          // null and no window is opened or focused.
          Extension = resourcesToOpen[0] as GMExtension;
          if (Extension != null) {
            MainPropsWindow props;
            // An existing window for the extension is reused, so opening the same extension twice
            // focuses it instead of duplicating it.
            if (!m_mainPropsWindows.TryGetValue(Extension, out props)) {
              props = AddMainPropsWindow(Extension, workspaceTab);
              openedWindow = true;
            }
            m_nameTextBox = props.Window.FindGadget<TextBox>("extEditorMainName");
            GotoWindow(props.Window);
          }

          // The remaining resources are passed on through the open command in the same workspace.
          // For example, with 3 resources this call takes index 0 and GetRange(1, 2) forwards the
          // other two.
          if (numResources > 1) {
            Command.execute("open_extension_editor", new object[] {
              new List<ResourceBase>(resourcesToOpen).GetRange(1, numResources - 1), // _resourceIds
              null,
              workspaceTab
            });
          }
        }
      }

      // A bookmark arrives in the same first slot as the resource list, so at most one of the two
      // branches above applies.
      var bookmark = _params[0] as ExtensionEditorBookmark;
      if (bookmark != null)
        GetBookmark(bookmark);
      else {
        if (!openedWindow)
          PluginManager.DeactivateModule(GetType(), this);
      }
    }


    /// <summary>
    /// The open dialog is static and lives only while shown. Filters are appended, and onComplete
    /// runs only for a non-empty selection. Both the result and the cancel/failure callbacks clear
    /// the reference, so the next call builds a fresh dialog.
    /// </summary>
    public static void DialogOpenFile(List<Tuple<string, string>> _filters, FileDialogCompleteCallback onComplete, bool _multiSelect = true, bool _folderSelect = false) {
      if (m_OpenDialog == null)
        m_OpenDialog = FileSystem.OpenFileDialog();
      if (_filters != null)
        m_OpenDialog.Filters.AddRange(_filters);
      m_OpenDialog.MultiSelect = _multiSelect;
      m_OpenDialog.SelectFolder = _folderSelect;
      m_OpenDialog.ShowDialog((_result, _data) => {
        if (onComplete != null) {
          List<string> selection = _result as List<string>;
          if ((selection != null) && (selection.Count > 0)) {
            m_OpenDialog.InitialDirectory = RalvoVel.GetDirectoryName(selection[0]);
            onComplete(selection);
          }
        }
        m_OpenDialog = null;
      }, (_reason, _result, _data) => {
        m_OpenDialog = null;
      } );
    }

    /// <summary>
    /// Shows nothing when _onConfirm is null. The action runs only on a YESOK result, and the
    /// optional preference name lets the dialog remember the user's choice.
    /// </summary>
    public static void DialogConfirm(string _message, System.Action _onConfirm, string _showAgainPreferenceName = null) {
      if (_onConfirm != null) {
        // Check if 'remember settings' is on and do action automatically.
        ConfirmDialog.ShowDialog("OKCancelDialog", (ConfirmDialog.eResult _result) => {
          if (_result == ConfirmDialog.eResult.YESOK) {
            _onConfirm();
          }
        }, 
                                 _message,       // String message to show, can be null.
                                 "Dialog_Confirm", // Dialog help key, shows help symbol if a mapping exists between this string and a help file.
                                 _showAgainPreferenceName);           // Preference key to save buttonlick.
      }
    }

    /// <summary>
    /// Works like DialogConfirm but uses the yes/no layout, and _title goes in the slot
    /// DialogConfirm fills with its help key.
    /// </summary>
    public static void DialogYesNo(string _message, string _title, System.Action _onYes, string _showAgainPreferenceName = null) {
      if (_onYes != null) {
        // Check if 'remember settings' is on and do action automatically.
        ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.eResult _result) => {
          if (_result == ConfirmDialog.eResult.YESOK) {
            _onYes();
          }
        }, 
                                 _message,       // String message to show, can be null.
                                 _title, // Dialog help key, shows help symbol if a mapping exists between this string and a help file.
                                 _showAgainPreferenceName);           // Preference key to save buttonlick.
      }
    }

    /// <summary>
    /// Primary and secondary layout creation tool.  Will create a new layout with the name of the
    /// given string that is physically attached to the calling gadget. This is a floating layout
    /// that can be detached into, and docked back into a window.
    /// </summary>
    /// <param name="_gadget">The gadget which is requesting the creation of a new window layout</param>
    /// <param name="_layoutName">The layout name (not including the .wndl)</param>
    /// <returns>The newly created window (or null if not created).</returns>
    public Window CreateLayout(GUIBase _gadget, string _layoutName, Window _restoreWindow = null) {
      // Only the first gadget of the new layout is used, and it becomes the window only if it is a
      // Window. The chain link to _gadget is deferred: without a restore window it runs after the
      // next layout pass, otherwise when _restoreWindow is restored. Each handler removes itself
      // so it runs once.
      Window newWindow = null;
      List<IGadget> gadgets = m_windowManager.CreateLayout(_layoutName);
      if (gadgets != null && gadgets.Count > 0) {
        newWindow = gadgets[0] as Window;
        if (_gadget != null) {
          if (_restoreWindow == null) {
            WindowManager.OnPostLayout += (() => {
              WindowManager.OnPostLayout.RemoveThis();
              m_windowManager.AddChainLink(_gadget, newWindow);
            });
          } else {
            _restoreWindow.OnRestoreWindow += () => {
              _restoreWindow.OnRestoreWindow.RemoveThis();
              m_windowManager.AddChainLink(_gadget, newWindow);
            };
          }
        }
      }
      return newWindow;
    }

    /// <summary>
    /// A null window is ignored. Focus is set before panning so the window is active when it
    /// scrolls into view.
    /// </summary>
    public void GotoWindow(Window _window) {
      if (_window != null) {
        // set focus on the window
        m_windowManager.SetFocus(_window, true);
        // scroll to the window
        m_windowManager.PanToGadget(_window);
      }
    }

    #endregion
#region Bookmarks and config file
    /// <summary>
    /// Static, so it is shared by every module instance and holds one main window per extension;
    /// entries are removed by each window's OnDestroyed handler.
    /// </summary>
    static readonly Dictionary<GMExtension, MainPropsWindow> m_mainPropsWindows = new Dictionary<GMExtension, MainPropsWindow>();
    /// <summary>
    /// Non-null only while a dialog created by DialogOpenFile is showing.
    /// </summary>
    private static IOpenFileDialog m_OpenDialog = null;

    #region Bookmark

    /// <summary>
    /// Captures the active gadget (or window), this instance as owner and the current Extension.
    /// The extension's main window, if any, then records which sub-window, file and functions are
    /// open.
    /// </summary>
    [Function("set_bookmark", "", "Set a bookmark", "function")]
    public ExtensionEditorBookmark SetBookmark() {
      ExtensionEditorBookmark bookmark = new ExtensionEditorBookmark();
      bookmark._gadget = m_windowManager.ActiveGadget ?? m_windowManager.ActiveWindow;
      bookmark._owner = this;
      // Store bookmark information in a bookmark object
      // This is the unique identifier for which resource editor
      // we want to place the bookmark on.
      bookmark._extensionId = Extension;
      MainPropsWindow props;
      if (m_mainPropsWindows.TryGetValue(bookmark._extensionId, out props)) {
        props.SetBookmark(bookmark);
      }
      return bookmark;
    }

    /// <summary>
    /// Called if this IDE instance has a valid bookmark and an attempt should be made to show it.
    /// Attempts to rebuild the IDE to the state specified by the bookmark.
    /// </summary>
    /// <param name="_bookmark">The bookmark object that contains state information.</param>
    public void GetBookmark(Bookmark _bookmark) {
      // If the bookmarked extension already has a window, that window is focused and restored, and
      // this instance deactivates because it created nothing. Otherwise a window is created in the
      // current workspace and this instance takes ownership. A null extension deactivates without
      // sending update_bookmark.
      ExtensionEditorBookmark bookmark = _bookmark as ExtensionEditorBookmark;
      if (bookmark != null) {
        MainPropsWindow props;
        if (bookmark._extensionId != null && m_mainPropsWindows.TryGetValue(bookmark._extensionId , out props)) {
          m_windowManager.SetFocus(props.Window, true);
          m_windowManager.PanToGadget(props.Window);
          props.GetBookmark(bookmark);
          PluginManager.DeactivateModule(GetType(), this);
        } else {
          TabItem workspaceTab = m_windowManager.CurrentWorkspace;
          var extId = bookmark._extensionId;
          if (extId != null) {
            Extension = extId;
            props = AddMainPropsWindow(extId, workspaceTab);
            props.GetBookmark(bookmark);
            bookmark._owner = this; // The owner may have changed
          } else {
            PluginManager.DeactivateModule(GetType(), this);
            return;
          }
        }
        Command.execute("update_bookmark", new object[] { bookmark });
      }
    }

    /// <summary>
    /// Asks the bookmark manager to apply active bookmarks whose extension, sub-window and file
    /// match. AddMainPropsWindow passes a null file and EDITOR, so only main-editor bookmarks
    /// without a file match there.
    /// </summary>
    internal void UpdateBookmark(Window _window, GMExtensionFile _extFileId, ExtensionEditorBookmark.ActiveWindow _windowType) {
      BookmarkManager?.ApplyActiveBookmarks<ExtensionEditorBookmark>(_window, bm => {
        ExtensionEditorBookmark bookmark = bm as ExtensionEditorBookmark;
        if (Extension == bookmark._extensionId && _windowType == bookmark._window && _extFileId == bookmark._extFileId)
          return true;
        return false;
      });
    }

#endregion
    #region IDisposable Support
    /// <summary>
    /// Dispose only sets this flag; repeated calls do nothing further.
    /// </summary>
    private bool m_disposed = false;

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
      if (!m_disposed) {
        m_disposed = true;
      }
    }

    #endregion
    ~ExtensionEditorModule() {
      Dispose(false);
    }

    #region Main properties-window
    /// <summary>
    /// Creates the main properties window for an extension and adds it to the workspace
    /// </summary>
    /// <returns>The new main properties window.</returns>
    private MainPropsWindow AddMainPropsWindow(GMExtension _controller, TabItem _workspaceTab, User.UserPrefs.WorkspaceChainInfo _chainInfo = null) {
      // Order matters: Extension and the bookmark type are set first, and the window is added as a
      // chain root before FindParentChain can find its chain for restoring. Bookmarks are applied
      // last, once the window is placed.
      Extension = _controller;
      
      // Register bookmark type for windows of this type
      Command.execute("register_bookmark_type", new object[] { this, "open_extension_editor" });

      MainPropsWindow mainPropsWindow = new MainPropsWindow(this, _controller);
      
      // When the window is destroyed, its entry is dropped, the module deactivates after the last
      // window closes, and this instance is disposed.
      mainPropsWindow.Window.OnDestroyed += (GUIBase _) => {
        m_mainPropsWindows.Remove(_controller);
        if (m_mainPropsWindows.Count == 0)
          PluginManager.DeactivateModule(GetType(), this);
        Dispose();
      };

      // The indexer overwrites any existing entry for the same extension.
      m_mainPropsWindows[_controller] = mainPropsWindow;
      m_windowManager.AddChainRoot(mainPropsWindow.Window, _workspaceTab);
      if (_chainInfo != null) {
        // Restore the workspace chain
        WorkspaceChain wc = m_windowManager.FindParentChain(mainPropsWindow.Window);
        wc.RestoreWorkspaceChainInfo(_chainInfo);
      }

      UpdateBookmark(mainPropsWindow.Window, null, ExtensionEditorBookmark.ActiveWindow.EDITOR);
      return mainPropsWindow;
    }

    /// <summary>
    /// Each main window writes its own layout element under the given parent node.
    /// </summary>
    void ProjectLayoutSave(XmlDocument _xmlDoc, XmlElement _parentNode) {
      foreach (var mainPropsWindow in m_mainPropsWindows.Values) {
        mainPropsWindow.ProjectLayoutSave(_xmlDoc, _parentNode);
      }
    }

    private TextBox m_nameTextBox = null;


    public GMExtension Extension;

    /// <summary>
    /// Expects an ExtensionEditor element whose id attribute holds the extension's name. Window
    /// creation waits for the IDE's layout-restore event because the extension is looked up in the
    /// current project; if no extension matches, nothing is created.
    /// </summary>
    void ProjectLayoutLoad(XmlNode _layoutNode) {
      var moduleNode = _layoutNode as XmlElement;
      if (moduleNode != null && moduleNode.LocalName == "ExtensionEditor") {
        var editorControllerId = moduleNode.GetAttribute("id");
        if (!string.IsNullOrEmpty(editorControllerId)) {
          System.Action onCompleteRestore = null;
          TabItem workspaceTab = m_windowManager.CurrentWorkspace;
          var chainNode = moduleNode.SelectSingleNode("WorkspaceChain");
          User.UserPrefs.WorkspaceChainInfo chainInfo = null;
          if (chainNode != null) {
            chainInfo = new User.UserPrefs.WorkspaceChainInfo("WorkspaceChain");
            chainInfo.LoadLayout(chainNode);
          }
          onCompleteRestore = () => {
            IDE.OnCompleteLayoutRestore.RemoveThis();
            onCompleteRestore = null;
            // Matches on name, and the first match wins.
            if (ProjectInfo.Current?.GetResourcesByType<GMExtension>()?.Find(x => x.name == editorControllerId) is GMExtension extensionController) {
              var props = AddMainPropsWindow(extensionController, workspaceTab, chainInfo);
              props.ProjectLayoutLoad(moduleNode);
              GotoWindow(props.Window);
            }
          };
          IDE.OnCompleteLayoutRestore += onCompleteRestore;
          // If the project closes before layout restore completes, the pending restore handler is
          // unsubscribed so it never runs against a closed project.
          IDE.OnProjectClosed += () => {
            IDE.OnProjectClosed.RemoveThis();
            if (onCompleteRestore != null) {
              IDE.OnCompleteLayoutRestore -= onCompleteRestore;
              onCompleteRestore = null;
            }
          };
        }
      }
    }
    #endregion

#endregion
  }

  public class ExtensionEditorSettings {
    /// <summary>
    /// Full preference keys shared by the Prefs attributes below and by callers that pass them to
    /// the confirmation dialogs.
    /// </summary>
    public const string ConfirmFileDelete = "cloud.Extension Editor.Confirm Dialogs.FileDeleteConfirm";
    public const string ConfirmProxyDelete = "cloud.Extension Editor.Confirm Dialogs.ProxyFileDeleteConfirm";

    public delegate void SettingsChanged();

    [Preferences.Prefs(ExtensionEditorSettings.ConfirmFileDelete, "Automatic button choice on file deletion", "ExtensionEditor_ButtonChoiceOnFileDeletion")]
    public ConfirmDialog.eStandardAcceptancePreference fileDeleteConfirm { get; set; }

    [Preferences.Prefs(ExtensionEditorSettings.ConfirmProxyDelete, "Automatic button choice on proxy deletion", "ExtensionEditor_ButtonChoiceOnProxyDeletion")]
    public ConfirmDialog.eStandardAcceptancePreference proxyDeleteConfirm { get; set; }

    public WeakEvent<SettingsChanged> OnChange { get; set; }

    /// <summary>
    /// Both confirmations default to asking every time. On the first change in a batch whose name
    /// starts with "Extension Editor", every Prefs-attributed property is reloaded through its
    /// setter and OnChange fires once; the break stops further reloads for that batch.
    /// </summary>
    public ExtensionEditorSettings() {
      fileDeleteConfirm = ConfirmDialog.eStandardAcceptancePreference.ASK_EVERY_TIME;
      proxyDeleteConfirm = ConfirmDialog.eStandardAcceptancePreference.ASK_EVERY_TIME;
      PreferencesManager.OnChange += (List<string> _changes) => {
        foreach (string change in _changes) {
          if (change.StartsWith("Extension Editor")) {
            foreach (var prop in this.GetType().GetProperties()) {
              var attr = prop.GetCustomAttribute<Preferences.Prefs>();
              if (attr != null) {
                // The stored value is fetched as object and handed to the property's setter by
                // reflection, so its runtime type must match the property's type.
                object[] param = new object[] { PreferencesManager.GetSetting<object>(attr.full_name) };
                prop.SetMethod.Invoke(this, param);
              }
            }
            OnChange?.Throw();
            break;
          }
        }
      };
    }
  }
}
