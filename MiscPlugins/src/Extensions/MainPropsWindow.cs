/*
 * Runs the main property window for one extension resource. It finds its gadgets in a named
 * layout, fills the file list, version boxes and platform checkboxes from the controller, and
 * writes user edits back through the undo manager. Child windows (per-file property windows,
 * option windows, one window per platform slot and the options-definition window) are created on
 * demand, kept in fields, and dropped from those fields when they close. The constructor
 * subscribes to the controller's delete and change events and to project config changes, and
 * removes them when the window is destroyed. Layout save and load, and bookmark get and set,
 * record which child windows are open and reopen them.
 */
using System;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.TextEditor2;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using static SolbeTec.Utils.SearchReplace;
using Command = SolbeTec.Plugins.Command;

namespace SolbeTec.Plugins.MiscPlugins.Extensions;

internal class MainPropsWindow : BasePropsWindow
{
	/// <summary>
	/// Kinds of extension file. The integer value is cast into GMExtensionFile.kind when a file is
	/// registered, so renumbering a member changes what gets stored for new files. The values are
	/// not contiguous: Js is 5, while Stdcall and Cdecl are 11 and 12.
	/// </summary>
	public enum ExtensionKind
	{
		Error = -1,
		Undefined = 0,
		Dll = 1,
		Gml = 2,
		Lib = 3,
		Other = 4,
		Stdcall = 11,
		Cdecl = 12,
		Js = 5
	}

	/// <summary>
	/// Slot indices shared by m_propFeatures and m_featureWindows. The methods below use the
	/// literals 0 to 3 in this same order (Android, iOS, tvOS, HTML5), and both arrays are sized
	/// with the literal 4, which equals FEATURE_MAX.
	/// </summary>
	private const int ANDROID = 0;

	private const int IOS = 1;

	private const int TVOS = 2;

	private const int HTML5 = 3;

	private const int FEATURE_MAX = 4;

	/// <summary>
	/// The extension resource being edited. It is set once in the constructor, before the gadgets
	/// are wired, because the wiring code and every handler read it.
	/// </summary>
	private SolbeTec.Resources.GMExtension m_controller;

	private SolbeTec.GUI.Gadgets.ListBox m_propExtList;

	/// <summary>
	/// One checkbox per platform slot. The tvOS slot stays null when the current user cannot run
	/// tvOS, since BuildCheckbox is then never called for it.
	/// </summary>
	private SolbeTec.GUI.Gadgets.CheckBox[] m_propFeatures = new SolbeTec.GUI.Gadgets.CheckBox[4];

	private SolbeTec.GUI.Gadgets.ListBox m_propFeatureList;

	private SolbeTec.GUI.Gadgets.ListBox m_propExtOptionsList;

	private SolbeTec.GUI.Gadgets.NumericTextBox m_propVersionMajor;

	private SolbeTec.GUI.Gadgets.NumericTextBox m_propVersionMinor;

	private SolbeTec.GUI.Gadgets.NumericTextBox m_propVersionPatch;

	private SolbeTec.GUI.Gadgets.Button m_propAddRemoveMenuButton;

	private TargetsTableListBox m_targetsBox;

	/// <summary>
	/// The open platform window for each slot, or null. A slot is cleared when its window begins
	/// closing or its box is unchecked, so non-null means open; SaveLayout writes exactly that as
	/// "true" or "false".
	/// </summary>
	private BasePropsWindow[] m_featureWindows = new BasePropsWindow[4];

	private SolbeTec.GUI.Gadgets.Button m_optionsButton;

	/// <summary>
	/// Null until AddExtensionOptionsWindow builds the window, and reset to null when that window
	/// is destroyed. Null is also what lets the options button show its warning dialog.
	/// </summary>
	private ExtensionOptionsWindow m_optionsWindow;

	private ExtensionConfigStack m_extensionConfigStack;

	/// <summary>
	/// File property windows that are currently open. Each entry removes itself when its window
	/// starts closing, so lookups by ControllerId reuse a live window instead of opening a second
	/// one for the same file.
	/// </summary>
	private System.Collections.Generic.List<FilePropsWindow> m_filePropWindows = new System.Collections.Generic.List<FilePropsWindow>();

	private System.Collections.Generic.List<ExtOptionsFilePropsWindow> m_extOptionsFilePropWindows = new System.Collections.Generic.List<ExtOptionsFilePropsWindow>();

	/// <summary>
	/// True while the change handler copies the controller's version into the three boxes. If those
	/// assignments raise OnValueChanged, UpdateVersionNumber sees the flag and records no new
	/// undoable change for a value that came from the controller.
	/// </summary>
	private bool m_updatingVersionNumber;

	/// <summary>
	/// Maps a file extension, including its leading dot, to a kind. The default string comparer is
	/// case-sensitive, so ".DLL" is not found and GetExtensionKind returns Other for it.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<string, ExtensionKind> ms_extensionKindLookup = new System.Collections.Generic.Dictionary<string, ExtensionKind>
	{
		{
			".dll",
			ExtensionKind.Dll
		},
		{
			".prx",
			ExtensionKind.Dll
		},
		{
			".ssprx",
			ExtensionKind.Dll
		},
		{
			".sprx",
			ExtensionKind.Dll
		},
		{
			".suprx",
			ExtensionKind.Dll
		},
		{
			".dylib",
			ExtensionKind.Dll
		},
		{
			".so",
			ExtensionKind.Dll
		},
		{
			".lib",
			ExtensionKind.Lib
		},
		{
			".gml",
			ExtensionKind.Gml
		},
		{
			".js",
			ExtensionKind.Js
		}
	};

	/// <summary>
	/// Folder that holds the extension's files on disk: the current project directory combined with
	/// RalvoVel.GetDirectoryName of the controller's hosted file path. Copied and new files are
	/// written there, and removed files are deleted from there.
	/// </summary>
	private string ExtensionPath => RalvoVel.Combine(ProjectManager.CurrentProjectDir, RalvoVel.GetDirectoryName(m_controller.GetHostedFilePath()));

	/// <summary>
	/// Builds the window from the "ExtensionMainProperties" layout, wires its gadgets, registers
	/// layout saving and the bookmark type, and subscribes to resource and project events.
	/// </summary>
	public MainPropsWindow(ExtensionEditorModule _module, SolbeTec.Resources.GMExtension _controller)
		: base(_module)
	{
		m_window = m_module.CreateLayout(null, "ExtensionMainProperties");
		m_controller = _controller;
		// m_controller must be assigned before this call, because gadget setup (the config stack,
		// for one) reads the field rather than the argument.
		MainPropsOpenWindow(m_controller);
		SolbeTec.User.UserPrefs.ProjectLayout.RegisterForSave(m_window, m_module, ProjectLayoutSave, "open_extension_editor");
		Command.execute("register_bookmark_type", new object[2] { m_module, "open_extension_editor" });
		m_window.WindowTitleBar.LocalisationArguments = new string[1] { m_controller.name };
		// When the resource is deleted, the editor closes itself and runs the clean_program
		// command.
		SolbeTec.Resources.DeleteEventCallback onDelete = delegate
		{
			m_window.Close();
			Command.execute("clean_program");
		};
		// Reacts to only three property names, "files", "version" and "name"; other changes are
		// ignored.
		SolbeTec.Resources.ChangedEventCallback onChange = delegate(object _sender, string _propertyName)
		{
			// Reconciles the list with the controller's files. A row whose entry has left the list
			// is removed and its property window closed; entries already shown are struck from
			// newFiles; whatever remains in newFiles is appended. Example: rows A and B with files
			// now B and C remove A, keep B and add C.
			if (_propertyName == "files")
			{
				SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMExtensionFile> files = m_controller.files;
				System.Collections.Generic.List<SolbeTec.Resources.GMExtensionFile> newFiles = new System.Collections.Generic.List<SolbeTec.Resources.GMExtensionFile>(files);
				System.Collections.ObjectModel.ReadOnlyCollection<SolbeTec.GUI.GUIBase> items = m_propExtList.Items;
				System.Collections.Generic.List<FilePropsWindow> propsWindows = new System.Collections.Generic.List<FilePropsWindow>(m_filePropWindows);
				foreach (SolbeTec.GUI.GUIBase gUIBase in items)
				{
					SolbeTec.Resources.GMExtensionFile extFile = gUIBase.Tag as SolbeTec.Resources.GMExtensionFile;
					if (extFile != null)
					{
						// Presence is tested with == on the entry object, not by filename.
						if (files.Find((SolbeTec.Resources.GMExtensionFile _f) => _f == extFile) == null)
						{
							m_propExtList.RemoveListItem(gUIBase);
							FilePropsWindow filePropsWindow = propsWindows.Find((FilePropsWindow _fpw) => _fpw.ControllerId == extFile);
							filePropsWindow?.Window.Close();
						}
						else
						{
							newFiles.Remove(extFile);
						}
					}
				}
				newFiles.ForEach(AddToFileList);
			}
			else if (_propertyName == "version")
			{
				string[] versionParts = m_controller.extensionVersion.Split(new char[1] { '.' });
				if (versionParts.Count() == 3)
				{
					m_updatingVersionNumber = true;
					m_propVersionMajor.Text = versionParts[0];
					m_propVersionMinor.Text = versionParts[1];
					m_propVersionPatch.Text = versionParts[2];
					m_updatingVersionNumber = false;
				}
			}
			else if (_propertyName == "name" && m_window != null)
			{
				m_window.WindowTitleBar.LocalisationArguments = new string[1] { m_controller.name };
			}
		};
		((SolbeTec.Resources.ResourceBase)m_controller).OnDeleted += onDelete;
		((SolbeTec.Resources.ResourceBase)m_controller).StartWatchingForChange(onChange);
		// The project may be absent; the subscription is made only when one is current, and the
		// destroy handler checks again before unsubscribing.
		if (SolbeTec.Resources.ProjectInfo.Current != null)
		{
			SolbeTec.Resources.ProjectInfo.Current.OnActiveConfigChanged += Project_OnActiveConfigChanged;
		}
		// Runs once on destroy and detaches all three subscriptions, so the controller and project
		// stop calling into a closed editor.
		m_window.OnDestroyed.DoOnce(delegate
		{
			((SolbeTec.Resources.ResourceBase)m_controller).OnDeleted -= onDelete;
			((SolbeTec.Resources.ResourceBase)m_controller).StopWatchingForChange(onChange);
			if (SolbeTec.Resources.ProjectInfo.Current != null)
			{
				SolbeTec.Resources.ProjectInfo.Current.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
			}
		});
	}

	/// <summary>
	/// Handler for the options button. It asks for confirmation only while no options window is
	/// open, and Yes opens one; when a window is already open the click does nothing here.
	/// </summary>
	private void ExtensionOptionWarning()
	{
		if (m_optionsWindow == null)
		{
			ConfirmDialog.ShowDialog("YesNoDialog", delegate(ConfirmDialog.eResult _result)
			{
				if (_result == ConfirmDialog.eResult.Yes)
				{
					AddExtensionOptionsWindow();
				}
			}, "ExtensionEditor_OptionWarning_Message", "ExtensionEditor_OptionWarning_Title");
		}
	}

	/// <summary>
	/// On the first call it builds the window from the "ExtensionEditor_OptionDefinitionsWindow"
	/// layout, takes the first gadget as the options window, sets it up, and chains it to the
	/// options button. Every call that gets past creation then focuses the window and pans to it.
	/// </summary>
	private void AddExtensionOptionsWindow()
	{
		IWindowInterface windowManager = m_module.m_windowManager;
		if (m_optionsWindow == null)
		{
			System.Collections.Generic.List<IGadget> layout = windowManager.CreateLayout("ExtensionEditor_OptionDefinitionsWindow");
			if (layout != null && layout.Count > 0)
			{
				m_optionsWindow = layout[0] as ExtensionOptionsWindow;
				if (m_optionsWindow != null)
				{
					m_optionsWindow.SetupEditor(windowManager, m_controller);
					windowManager.AddChainLink(m_optionsButton, m_optionsWindow);
					windowManager.SetFocus(m_optionsWindow);
					windowManager.PanToGadget(m_optionsWindow);
					m_optionsWindow.OnDestroyed.DoEveryTime(onDestroyed);
				}
				else
				{
					// The first gadget is not an ExtensionOptionsWindow: it breaks into the
					// debugger, logs a critical message and returns without focusing anything.
					YYDebug.BreakDebugger();
					Log.WriteLine(eLog.Critical, "No ExtensionOptionsWindow in layout ExtensionEditor_OptionDefinitionsWindow");
					return;
				}
			}
		}
		windowManager.SetFocus(m_optionsWindow);
		windowManager.PanToGadget(m_optionsWindow);
		// Registered on each newly built window. It unhooks itself and clears the field, so the
		// next button click builds a fresh window, and it requests a project save if the extension
		// has unsaved changes.
		void onDestroyed(GUIBase _gadget)
		{
			if (m_optionsWindow != null)
			{
				m_optionsWindow.OnDestroyed.Remove(onDestroyed);
				m_optionsWindow = null;
				// Comparing with true handles a null controller: the nullable result is then null,
				// which is not equal to true.
				if (true == m_controller?.isDirty)
				{
					FileIO.RequestProjectSave();
				}
			}
		}
	}

	/// <summary>
	/// After the active config changes, the copy-targets table and each open platform window are
	/// refreshed; empty slots are skipped.
	/// </summary>
	private void Project_OnActiveConfigChanged(string _newConfig)
	{
		m_targetsBox?.Refresh();
		BasePropsWindow[] featureWindows = m_featureWindows;
		for (int i = 0; i < featureWindows.Length; i++)
		{
			featureWindows[i]?.Refresh();
		}
	}

	/// <summary>
	/// Looks up the gadgets by name in m_window and wires their events. Only the options button and
	/// the config stack are treated as optional; the other gadgets are used without a null check.
	/// </summary>
	private void MainPropsOpenWindow(SolbeTec.Resources.GMExtension _controller)
	{
		m_targetsBox = m_window.FindGadget<TargetsTableListBox>("extEditorCopyTargetsBox");
		// Any change to the copy targets runs clean_program.
		m_targetsBox.OnValueChanged.DoEveryTime(delegate
		{
			Command.execute("clean_program");
		});
		m_propExtList = m_window.FindGadget<ListBox>("extEditorExtensionList");
		m_propFeatureList = m_window.FindGadget<ListBox>("extEditorFeatureList");
		m_propExtOptionsList = m_window.FindGadget<ListBox>("extEditorExtensionOptionList");
		m_propVersionMajor = m_window.FindGadget<NumericTextBox>("extEditorMainVersionMajor");
		m_propVersionMinor = m_window.FindGadget<NumericTextBox>("extEditorMainVersionMinor");
		m_propVersionPatch = m_window.FindGadget<NumericTextBox>("extEditorMainVersionPatch");
		// The add/remove button is the UserButton of the window gadget named
		// "extEditorMainExtensionWindow".
		m_propAddRemoveMenuButton = m_window.FindGadget<Window>("extEditorMainExtensionWindow").UserButton;
		m_optionsButton = m_window.FindGadget<Button>("extEditorOptionsButton");
		if (m_optionsButton != null)
		{
			m_optionsButton.OnButtonClick.DoEveryTime(ExtensionOptionWarning);
		}
		// When the stored version does not have three parts, it is replaced by "0.0.1" directly,
		// outside the undo manager. Example: "1.0" becomes "0.0.1". This runs before the
		// constructor starts watching for changes, so onChange does not see it.
		string[] versionParts = _controller.extensionVersion.Split(new char[1] { '.' });
		if (versionParts.Length == 3)
		{
			m_propVersionMajor.Text = versionParts[0];
			m_propVersionMinor.Text = versionParts[1];
			m_propVersionPatch.Text = versionParts[2];
		}
		else
		{
			_controller.extensionVersion = "0.0.1";
		}
		// All three boxes share one handler, which rebuilds the whole version from the three
		// boxes, whichever one changed.
		m_propVersionMajor.OnValueChanged.DoEveryTime(UpdateVersionNumber);
		m_propVersionMinor.OnValueChanged.DoEveryTime(UpdateVersionNumber);
		m_propVersionPatch.OnValueChanged.DoEveryTime(UpdateVersionNumber);
		// Each box drops its handler when it is destroyed.
		m_propVersionMajor.OnDestroyed.DoEveryTime(delegate
		{
			m_propVersionMajor.OnValueChanged.Remove(UpdateVersionNumber);
		});
		m_propVersionMinor.OnDestroyed.DoEveryTime(delegate
		{
			m_propVersionMinor.OnValueChanged.Remove(UpdateVersionNumber);
		});
		m_propVersionPatch.OnDestroyed.DoEveryTime(delegate
		{
			m_propVersionPatch.OnValueChanged.Remove(UpdateVersionNumber);
		});
		// The file list is filled here, before change watching begins; after that, the "files"
		// branch of onChange keeps it in step.
		_controller.files.ForEach(AddToFileList);
		m_propFeatures[0] = BuildCheckbox(_controller, 0);
		m_propFeatures[1] = BuildCheckbox(_controller, 1);
		// The tvOS checkbox exists only for users who can run tvOS. The same test must guard the
		// list row below, or a null slot would be added.
		if (IDE.CurrentUser.CanRunPlatform("tvos"))
		{
			m_propFeatures[2] = BuildCheckbox(_controller, 2);
		}
		m_propFeatures[3] = BuildCheckbox(_controller, 3);
		m_propFeatureList.AddListItem(m_propFeatures[0], 0);
		m_propFeatureList.AddListItem(m_propFeatures[1], 1);
		if (IDE.CurrentUser.CanRunPlatform("tvos"))
		{
			m_propFeatureList.AddListItem(m_propFeatures[2], 2);
		}
		m_propFeatureList.AddListItem(m_propFeatures[3], 3);
		m_window.BindModelObject(_controller);
		m_extensionConfigStack = m_window.FindGadget<ExtensionConfigStack>("extEditorConfigStack");
		m_extensionConfigStack?.SetupStack(m_module.m_windowManager, m_controller);
		// A right click on the file list opens the same context menu as the add/remove button.
		m_propExtList.OnMouseDown.DoEveryTime(delegate(float _x, float _y, SolbeTec.Core.Utils.eMouseButtons _buttons)
		{
			if (_buttons == SolbeTec.Core.Utils.eMouseButtons.Right)
			{
				ShowContextMenu();
			}
		});
		m_propFeatureList.OnGadgetSelected.DoEveryTime(OnFeatureSelected);
		m_propAddRemoveMenuButton.OnButtonClick.DoEveryTime(ShowContextMenu);
	}

	/// <summary>
	/// Adds one editable row for a file. The row's Tag holds the file entry, and reconciliation,
	/// selection, removal, bookmarks and layout restore all map rows back to entries through it.
	/// </summary>
	private void AddToFileList(SolbeTec.Resources.GMExtensionFile file)
	{
		Label label = new Label(file.filename);
		label.Tag = file;
		label.HandleMouseEvents = true;
		label.AllowEditInPlace = true;
		label.AutoSize = false;
		label.Width = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage);
		label.Height = new GUIAlignmentInput(15f, eGUIAlignmentMode.Pixel);
		// A changed caption is written to the entry as an undoable action. The caption is then
		// always reset from the entry, so the row shows whatever filename was actually stored.
		label.OnEditComplete.DoEveryTime(delegate(string caption, string oldCaption)
		{
			if (!oldCaption.Equals(caption))
			{
				UndoManager.DoUndoableAction("Update version number", file, delegate
				{
					file.filename = caption;
				}, m_module);
			}
			label.Caption = file.filename;
		});
		// A double click opens or focuses that file's property window.
		label.OnMouseLeftDoubleClick.DoEveryTime(delegate
		{
			OnFileSelected(label);
		});
		// The label is set to handle mouse events itself, so it passes mouse down and mouse up on
		// to the list box to keep the list's own handling running for clicks on the row.
		label.OnMouseDown.DoEveryTime(delegate(float _x, float _y, SolbeTec.Core.Utils.eMouseButtons _buttons)
		{
			m_propExtList.MouseDown(_x, _y, _buttons);
		});
		label.OnMouseUp.DoEveryTime(delegate(float _x, float _y, SolbeTec.Core.Utils.eMouseButtons _buttons)
		{
			m_propExtList.MouseUp(_x, _y, _buttons);
		});
		m_propExtList.AddListItem(label);
	}

	/// <summary>
	/// Builds the menu afresh on every call. Placeholder submenu: generic, GML and JS. Add File
	/// passes Undefined, so the kind is taken from the chosen file's extension. Remove is active
	/// only while a row is selected. The code-editor entry appears only when the text editor panel
	/// is enabled and the first selected row's tag provides text with at least one editable
	/// document link.
	/// </summary>
	private void ShowContextMenu()
	{
		ContextMenu placeholderMenu = new ContextMenu();
		placeholderMenu.AddEntry(SolbeTec.Core.Utils.Language.GetString("ExtensionEditor_AddGenericPlaceholder"), delegate
		{
			AddFileAction(ExtensionKind.Other);
		});
		placeholderMenu.AddEntry(SolbeTec.Core.Utils.Language.GetString("ExtensionEditor_AddGMLPlaceholder"), delegate
		{
			AddFileAction(ExtensionKind.Gml);
		});
		placeholderMenu.AddEntry(SolbeTec.Core.Utils.Language.GetString("ExtensionEditor_AddJSPlaceholder"), delegate
		{
			AddFileAction(ExtensionKind.Js);
		});
		ContextMenu menu = new ContextMenu();
		menu.AddSubMenuEntry(SolbeTec.Core.Utils.Language.GetString("ExtensionEditor_AddPlaceholder"), placeholderMenu);
		menu.AddEntry(SolbeTec.Core.Utils.Language.GetString("ExtensionEditor_AddFile"), delegate
		{
			AddFileAction(ExtensionKind.Undefined);
		});
		menu.AddEntry(SolbeTec.Core.Utils.Language.GetString("ExtensionEditor_RemoveSelected"), delegate
		{
			RemoveSelectedFile();
		}).Active = m_propExtList.GadgetSelections.Count > 0;
		if (TextEditorPanel.IsEnabled)
		{
			GUIBase gUIBase = m_propExtList.GadgetSelections.FirstOrDefault();
			if (gUIBase?.Tag is IProvideText provideText && provideText.DocumentLinks.Any((DocumentLink x) => TextEditorPanel.IsSourceFileEditable(x.Path)))
			{
				menu.AddEntry(SolbeTec.Core.Utils.Language.GetString("ExtensionEditor_OpenCodeEditor"), OpenSelectedInCodeEditor);
			}
		}
		menu.ActivateMenuAtMousePos(m_propAddRemoveMenuButton);
	}

	/// <summary>
	/// Undefined, and any kind not listed below, opens a file dialog and copies the chosen files
	/// in. Gml, Other and Js create an empty placeholder named after the extension.
	/// </summary>
	private void AddFileAction(ExtensionKind _kind)
	{
		switch (_kind)
		{
		default:
			ExtensionEditorModule.DialogOpenFile(null, delegate(System.Collections.Generic.List<string> _selection)
			{
				foreach (string sourceFilePath in _selection)
				{
					string fileName = RalvoVel.GetFileName(sourceFilePath);
					string destPath = RalvoVel.Combine(ExtensionPath, fileName);
					// Each chosen file is checked on its own, and the check blocks on wait(). If
					// the destination already exists, the copy runs from the yes/no dialog's
					// callback instead of straight away.
					if (FileSystem.FileExists(destPath).wait() == FileError.OK)
					{
						ExtensionEditorModule.DialogYesNo("ExtensionEditor_FileExistsMessage", "ExtensionEditor_FileExistsTitle", delegate
						{
							CopyNewFile(sourceFilePath, destPath, _kind);
						});
					}
					else
					{
						CopyNewFile(sourceFilePath, destPath, _kind);
					}
				}
			});
			break;
		case ExtensionKind.Gml:
		case ExtensionKind.Other:
		case ExtensionKind.Js:
		{
			// Picks the first name not already in the controller's file list. Example: for an
			// extension "MyExt" of kind Gml, it tries "MyExt.gml", then "MyExt_1.gml", then
			// "MyExt_2.gml". The lambda reads text on each test, so every loop sees the latest
			// candidate. The disk is checked only afterwards.
			string text = m_controller.name + GetFileExt(_kind);
			for (int suffix = 1; m_controller.files.Find((SolbeTec.Resources.GMExtensionFile f) => f.filename == text) != null; suffix++)
			{
				text = m_controller.name + "_" + suffix + GetFileExt(_kind);
			}
			string targetFilePath = RalvoVel.Combine(ExtensionPath, text);
			// The name is free in the list but the file exists on disk. After confirmation it is
			// overwritten with empty text in Create mode, with the project watcher ignoring the
			// resource until the entry has been registered.
			if (FileSystem.FileExists(targetFilePath).wait() == FileError.OK)
			{
				ExtensionEditorModule.DialogYesNo("ExtensionEditor_ExtensionFileExistsMessage", "ExtensionEditor_ExtensionFileExistsTitle", delegate
				{
					SolbeTec.Resources.GMProject project = m_controller.project;
					project?.Watcher?.IgnoreResource(m_controller);
					FileSystem.WriteText(targetFilePath, string.Empty, delegate
					{
						AddFileController(targetFilePath, _kind);
						project?.Watcher?.UnignoreResource(m_controller);
					}, delegate
					{
					}, eFileMode.Create);
				});
			}
			else
			{
				CreateNewFile(targetFilePath, _kind);
			}
			break;
		}
		}
	}

	/// <summary>
	/// Works only on the first selected row, and only if that row is a Label. After confirmation it
	/// deletes the file through a source-control action and removes the entry from the controller's
	/// list. The path comes from the row's caption, which the edit handler keeps equal to the
	/// entry's filename.
	/// </summary>
	private void RemoveSelectedFile()
	{
		System.Collections.Generic.List<GUIBase> gadgetSelections = m_propExtList.GadgetSelections;
		if (gadgetSelections == null || gadgetSelections.Count <= 0 || !(gadgetSelections[0] is Label selection))
		{
			return;
		}
		ExtensionEditorModule.DialogConfirm("ExtensionEditor_DeleteFileAreYouSure", delegate
		{
			string text = RalvoVel.Combine(ExtensionPath, selection.Caption);
			SourceControlAction sourceControlAction = new SourceControlAction("MainPropsDeleteFile");
			sourceControlAction.DeleteFile(text);
			sourceControlAction.End();
			SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMExtensionFile> files = m_controller.files;
			// The row itself is not removed here; the "files" branch of the constructor's change
			// handler drops rows whose entry has left the list.
			files.Remove(selection.Tag as SolbeTec.Resources.GMExtensionFile);
			m_controller.files = files;
		}, "cloud.Extension Editor.Confirm Dialogs.FileDeleteConfirm");
	}

	/// <summary>
	/// Opens the first selected row's entry in the script editor; does nothing when nothing is
	/// selected or the tag is not an extension file.
	/// </summary>
	private void OpenSelectedInCodeEditor()
	{
		if (!(m_propExtList.GadgetSelections.FirstOrDefault()?.Tag is SolbeTec.Resources.GMExtensionFile tag))
		{
			return;
		}
		Command.execute("open_script_editor", new System.Collections.Generic.List<SolbeTec.Resources.ResourceBase> { tag });
	}

	/// <summary>
	/// Maps a slot to its label and bound property name: 0 Android, 1 iOS, 2 tvOS, 3 HTML5. Any
	/// other slot is logged and returns null. Each box is tagged with the controller.
	/// </summary>
	private SolbeTec.GUI.Gadgets.CheckBox BuildCheckbox(SolbeTec.Resources.GMExtension _controller, int _feature)
	{
		SolbeTec.GUI.Gadgets.CheckBox checkBox = null;
		switch (_feature)
		{
		case 0:
			checkBox = new SolbeTec.GUI.Gadgets.CheckBox("Android");
			checkBox.BindPropertyName = "androidProps";
			break;
		case 1:
			checkBox = new SolbeTec.GUI.Gadgets.CheckBox("iOS");
			checkBox.BindPropertyName = "iosProps";
			break;
		case 2:
			checkBox = new SolbeTec.GUI.Gadgets.CheckBox("tvOS");
			checkBox.BindPropertyName = "tvosProps";
			break;
		case 3:
			checkBox = new SolbeTec.GUI.Gadgets.CheckBox("HTML5");
			checkBox.BindPropertyName = "html5Props";
			break;
		default:
			Console.WriteLine("BuildCheckbox: Unhandled feature: " + _feature);
			break;
		}
		if (checkBox != null)
		{
			checkBox.Tag = _controller;
			checkBox.HandleMouseEvents = false;
			// the list box makes its rows take clicks (to pick them) and the pick toggles the box
			// (OnFeatureSelected): the box's own click toggle would undo it
			checkBox.OnMouseUp.ClearListeners();
		}
		return checkBox;
	}

	/// <summary>
	/// Ignores its argument and rebuilds the version from all three boxes. Example: boxes 1, 4 and
	/// 0 give "1.4.0". It does nothing while the controller's own version is being copied into the
	/// boxes.
	/// </summary>
	private void UpdateVersionNumber(string _version)
	{
		if (!m_updatingVersionNumber)
		{
			UndoManager.DoUndoableAction("Update version number", m_controller, delegate
			{
				m_controller.extensionVersion = m_propVersionMajor.Text + "." + m_propVersionMinor.Text + "." + m_propVersionPatch.Text;
			}, m_module);
		}
	}

	/// <summary>
	/// Extension used for placeholder names. Kinds with no placeholder, such as Dll, give an empty
	/// string.
	/// </summary>
	private string GetFileExt(ExtensionKind _kind)
	{
		return _kind switch
		{
			ExtensionKind.Gml => ".gml", 
			ExtensionKind.Js => ".js", 
			ExtensionKind.Other => ".ext", 
			_ => string.Empty, 
		};
	}

	/// <summary>
	/// Undefined is resolved from the source extension through the lookup: "foo.dylib" gives Dll,
	/// "foo.txt" gives Other. The project watcher ignores the controller from before the copy
	/// starts until the completion callback has registered the entry.
	/// </summary>
	private void CopyNewFile(string _srcFilePath, string _destFilePath, ExtensionKind _kind)
	{
		if (_kind == ExtensionKind.Undefined)
		{
			_kind = GetExtensionKind(RalvoVel.GetExtension(_srcFilePath));
		}
		SolbeTec.Resources.GMProject project = m_controller.project;
		project?.Watcher?.IgnoreResource(m_controller);
		SourceControlAction sourceControlAction = new SourceControlAction("MainPropsCopyNewFile");
		sourceControlAction.CopyFile(_srcFilePath, _destFilePath);
		sourceControlAction.OnCompleted.DoEveryTime(delegate
		{
			SolbeTec.Resources.GMExtensionFile file = AddFileController(_destFilePath, _kind);
			if (_kind == ExtensionKind.Gml)
			{
				ParseGMLFunctions(_destFilePath, file);
			}
			project?.Watcher?.UnignoreResource(m_controller);
		});
		sourceControlAction.End();
	}

	/// <summary>
	/// Reads the GML file, then collects the second word of each trimmed line that starts with
	/// "#define", splitting on spaces and tabs. Example: "#define scr_init" yields "scr_init". Read
	/// failures go to an empty callback, so nothing happens then.
	/// </summary>
	private void ParseGMLFunctions(string _gmlFile, SolbeTec.Resources.GMExtensionFile _extFile)
	{
		FileSystem.ReadText(_gmlFile, delegate(object _result, object _ud)
		{
			System.Collections.Generic.List<string> functionNames = new System.Collections.Generic.List<string>();
			string[] lines = _result.ToString().Split(new string[2]
			{
				Environment.NewLine,
				"\n"
			}, StringSplitOptions.RemoveEmptyEntries);
			for (int j = 0; j < lines.Length; j++)
			{
				string line = lines[j].Trim();
				if (line.StartsWith("#define"))
				{
					string[] words = line.Split(new char[2] { ' ', '\t' });
					if (words.Length > 1)
					{
						functionNames.Add(words[1]);
					}
				}
			}
			if (functionNames.Count > 0)
			{
				// The names go to the property window of the row for this entry, which is opened
				// or focused first. If no row matches, the names are dropped.
				GUIBase gUIBase = m_propExtList.Items.Find((GUIBase _item) => _item.Tag is SolbeTec.Resources.GMExtensionFile && (SolbeTec.Resources.GMExtensionFile)_item.Tag == _extFile);
				if (gUIBase != null)
				{
					FilePropsWindow filePropsWindow = OnFileSelected(gUIBase);
					filePropsWindow?.AddFunctionNames(functionNames);
				}
			}
		}, delegate
		{
		});
	}

	/// <summary>
	/// Extensions missing from the lookup map to Other.
	/// </summary>
	private ExtensionKind GetExtensionKind(string _fileExtension)
	{
		if (ms_extensionKindLookup.TryGetValue(_fileExtension, out var value))
		{
			return value;
		}
		return ExtensionKind.Other;
	}

	/// <summary>
	/// Creates an empty text file through source control and registers the entry once the action
	/// completes.
	/// </summary>
	private void CreateNewFile(string _destFilePath, ExtensionKind _kind)
	{
		SourceControlAction sourceControlAction = new SourceControlAction("MainPropsCreateNewFile");
		sourceControlAction.AddNewTextFile(_destFilePath, string.Empty);
		sourceControlAction.OnCompleted.DoEveryTime(delegate
		{
			AddFileController(_destFilePath, _kind);
		});
		sourceControlAction.End();
	}

	/// <summary>
	/// Registers a new entry unless one with the same filename already exists; in that case it
	/// returns null and changes nothing. The entry is added to the list, and the list is then
	/// assigned back to the controller inside an undoable action.
	/// </summary>
	private SolbeTec.Resources.GMExtensionFile AddFileController(string _filepath, ExtensionKind _kind)
	{
		SolbeTec.Resources.GMExtensionFile result = null;
		string filename = RalvoVel.GetFileName(_filepath);
		if (m_controller.files.FindIndex((SolbeTec.Resources.GMExtensionFile file) => file.filename == filename) == -1)
		{
			result = new SolbeTec.Resources.GMExtensionFile
			{
				parent = m_controller,
				filename = filename,
				kind = (int)_kind
			};
			SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMExtensionFile> files = m_controller.files;
			files.Add(result);
			UndoManager.DoUndoableAction("Add Extension File: " + result.filename, m_controller, delegate
			{
				m_controller.files = files;
			}, m_module);
		}
		return result;
	}

	/// <summary>
	/// Reuses the open window whose ControllerId is this entry, otherwise creates one, then
	/// navigates to it. Returns null when the tag is not an extension file.
	/// </summary>
	private FilePropsWindow OnFileSelected(GUIBase _gadget)
	{
		FilePropsWindow filePropsWindow = null;
		if (_gadget.Tag is SolbeTec.Resources.GMExtensionFile gMExtensionFile)
		{
			filePropsWindow = m_filePropWindows.Find((FilePropsWindow f) => f.ControllerId == gMExtensionFile);
			if (filePropsWindow == null)
			{
				filePropsWindow = AddFilePropWindow(_gadget);
			}
			m_module.GotoWindow(filePropsWindow.Window);
		}
		return filePropsWindow;
	}

	/// <summary>
	/// Same reuse-or-create pattern as OnFileSelected, applied to an extension option and its own
	/// window list.
	/// </summary>
	private ExtOptionsFilePropsWindow OnExtOptionFileSelected(GUIBase _gadget)
	{
		SolbeTec.Resources.GMExtensionOption gMExtensionOption = _gadget.Tag as SolbeTec.Resources.GMExtensionOption;
		ExtOptionsFilePropsWindow extOptionsFilePropsWindow = null;
		if (gMExtensionOption != null)
		{
			extOptionsFilePropsWindow = m_extOptionsFilePropWindows.Find((ExtOptionsFilePropsWindow f) => f.ControllerId == gMExtensionOption);
			if (extOptionsFilePropsWindow == null)
			{
				extOptionsFilePropsWindow = AddExtOptionFilePropWindow(_gadget);
			}
			m_module.GotoWindow(extOptionsFilePropsWindow.Window);
		}
		return extOptionsFilePropsWindow;
	}

	private void OnFeatureSelected(GUIBase _gadget, int _listIndex)
	{
		// When a checked platform has no window the first click opens it without toggling;
		// otherwise the click toggles the box, opening or closing the window to match. The row's slot
		// is taken from m_propFeatures: without the tvOS row, HTML5 is the list's third row.
		_listIndex = Array.IndexOf(m_propFeatures, _gadget);
		// IndexOf gives -1 when the gadget is not one of the checkboxes, and that case falls
		// through to the log line.
		if (_listIndex >= 0 && _listIndex < 4)
		{
			if (m_propFeatures[_listIndex].Checked && m_featureWindows[_listIndex] == null)
			{
				AddFeaturePropsWindow(m_propFeatures[_listIndex], _listIndex);
				m_module.GotoWindow(m_featureWindows[_listIndex].Window);
			}
			else
			{
				m_propFeatures[_listIndex].Checked = !m_propFeatures[_listIndex].Checked;
				if (m_propFeatures[_listIndex].Checked)
				{
					if (m_featureWindows[_listIndex] == null)
					{
						AddFeaturePropsWindow(m_propFeatures[_listIndex], _listIndex);
					}
					m_module.GotoWindow(m_featureWindows[_listIndex].Window);
				}
				else if (m_featureWindows[_listIndex] != null)
				{
					// Unchecking closes the window. The slot is cleared here and also by the
					// window's close handler.
					m_featureWindows[_listIndex].Window.Close();
					m_featureWindows[_listIndex] = null;
				}
			}
		}
		else
		{
			Console.WriteLine("OnFeatureSelected: Unhandled feature: " + _listIndex);
		}
	}

	/// <summary>
	/// Restores the editor from a saved layout element. Each "OpenFile" child names a row through
	/// its controllerGuid attribute, matched against the entry's name. That row gets a file window,
	/// which is chained to the current workspace and shown after the next layout pass. If the child
	/// element has its own children, they are passed to the window when it is restored.
	/// </summary>
	public void ProjectLayoutLoad(System.Xml.XmlElement _moduleNode)
	{
		foreach (object childNode in _moduleNode.ChildNodes)
		{
			System.Xml.XmlElement xmlElement = childNode as System.Xml.XmlElement;
			if (xmlElement.Name == "OpenFile")
			{
				string attribute = xmlElement.GetAttribute("controllerGuid");
				GUIBase gUIBase = m_propExtList.Items.Find((GUIBase _file) => (_file.Tag as SolbeTec.Resources.GMExtensionFile).name == attribute);
				if (gUIBase != null)
				{
					SolbeTec.Resources.GMExtensionFile fileController = gUIBase.Tag as SolbeTec.Resources.GMExtensionFile;
					FilePropsWindow newWindow = AddFilePropWindow(gUIBase);
					WindowManager.OnPostLayout.DoOnce(delegate
					{
						m_module.m_windowManager.AddChainRoot(newWindow.Window, m_module.m_windowManager.CurrentWorkspace);
						m_module.GotoWindow(newWindow.Window);
					});
					if (xmlElement.ChildNodes.Count > 0)
					{
						newWindow.Window.OnRestoreWindow.DoOnce(delegate
						{
							newWindow.ProjectLayoutLoad(xmlElement, fileController);
						});
					}
				}
			}
		}
		// These attribute names must match those written by SaveLayout. The platform windows are
		// opened here but not navigated to.
		if (_moduleNode.GetAttribute("androidWindowOpen") == "true")
		{
			AddFeaturePropsWindow(m_propFeatures[0], 0);
		}
		if (_moduleNode.GetAttribute("iosWindowOpen") == "true")
		{
			AddFeaturePropsWindow(m_propFeatures[1], 1);
		}
		if (_moduleNode.GetAttribute("tvosWindowOpen") == "true")
		{
			AddFeaturePropsWindow(m_propFeatures[2], 2);
		}
		if (_moduleNode.GetAttribute("html5WindowOpen") == "true")
		{
			AddFeaturePropsWindow(m_propFeatures[3], 3);
		}
		// Reopens the options window and lets it restore its own state from the same element.
		if (_moduleNode.Attributes["propertiesOpen"] != null && _moduleNode.Attributes["propertiesOpen"].Value == "true")
		{
			AddExtensionOptionsWindow();
			m_optionsWindow?.RestoreLayout(_moduleNode);
		}
	}

	/// <summary>
	/// Registered as the layout-save callback in the constructor; it appends an element only while
	/// a controller is present.
	/// </summary>
	public void ProjectLayoutSave(System.Xml.XmlDocument _xmlDoc, System.Xml.XmlElement _layoutNode)
	{
		if (m_controller != null)
		{
			System.Xml.XmlElement newChild = SaveLayout(_xmlDoc);
			_layoutNode.AppendChild(newChild);
		}
	}

	/// <summary>
	/// Writes an "ExtensionEditor" element holding the extension name, a "true" or "false" for each
	/// platform slot and for the options window, each open file window's own layout, the workspace
	/// chain if the editor sits in one, and the options window's layout.
	/// </summary>
	private System.Xml.XmlElement SaveLayout(System.Xml.XmlDocument _xmlDoc)
	{
		System.Xml.XmlElement xmlElement = _xmlDoc.CreateElement("ExtensionEditor");
		xmlElement.SetAttribute("id", m_controller.name);
		xmlElement.SetAttribute("html5WindowOpen", (m_featureWindows[3] != null) ? "true" : "false");
		xmlElement.SetAttribute("androidWindowOpen", (m_featureWindows[0] != null) ? "true" : "false");
		xmlElement.SetAttribute("iosWindowOpen", (m_featureWindows[1] != null) ? "true" : "false");
		xmlElement.SetAttribute("tvosWindowOpen", (m_featureWindows[2] != null) ? "true" : "false");
		xmlElement.SetAttribute("propertiesOpen", (m_optionsWindow != null) ? "true" : "false");
		foreach (FilePropsWindow filePropWindow in m_filePropWindows)
		{
			filePropWindow.ProjectLayoutSave(_xmlDoc, xmlElement);
		}
		SolbeTec.GUI.Gadgets.WorkspaceChain workspaceChain = m_module.m_windowManager.FindParentChain(m_window);
		if (workspaceChain != null)
		{
			new WorkspaceChainInfo(workspaceChain, "WorkspaceChain").SaveLayout(_xmlDoc, xmlElement);
		}
		if (m_optionsWindow != null)
		{
			m_optionsWindow.SaveLayout(xmlElement, _xmlDoc);
		}
		return xmlElement;
	}

	/// <summary>
	/// Always creates a new window; callers search m_filePropWindows first so a file does not get
	/// two. The window is tracked until it starts closing and is bookmarked as FILE_PROPS.
	/// </summary>
	private FilePropsWindow AddFilePropWindow(GUIBase _gadget)
	{
		FilePropsWindow filePropsWindow = new FilePropsWindow(m_module, _gadget, m_controller);
		filePropsWindow.Window.OnCloseBegin.DoEveryTime(delegate
		{
			m_filePropWindows.Remove(filePropsWindow);
		});
		filePropsWindow.BindGadgetToName(_gadget);
		m_filePropWindows.Add(filePropsWindow);
		SolbeTec.Resources.GMExtensionFile item = _gadget.Tag as SolbeTec.Resources.GMExtensionFile;
		m_module.UpdateBookmark(filePropsWindow.Window, item, ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.FILE_PROPS);
		return filePropsWindow;
	}

	/// <summary>
	/// Same as AddFilePropWindow, but for extension-option windows, which are kept in their own
	/// list.
	/// </summary>
	private ExtOptionsFilePropsWindow AddExtOptionFilePropWindow(GUIBase _gadget)
	{
		ExtOptionsFilePropsWindow extOptionsFilePropsWindow = new ExtOptionsFilePropsWindow(m_module, _gadget, m_controller);
		extOptionsFilePropsWindow.Window.OnCloseBegin.DoEveryTime(delegate
		{
			m_extOptionsFilePropWindows.Remove(extOptionsFilePropsWindow);
		});
		extOptionsFilePropsWindow.BindGadgetToName(_gadget);
		m_extOptionsFilePropWindows.Add(extOptionsFilePropsWindow);
		SolbeTec.Resources.GMExtensionFile item = _gadget.Tag as SolbeTec.Resources.GMExtensionFile;
		m_module.UpdateBookmark(extOptionsFilePropsWindow.Window, item, ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.FILE_PROPS);
		return extOptionsFilePropsWindow;
	}

	/// <summary>
	/// Creates the platform window for a slot only if none is open, and returns that slot's window
	/// either way.
	/// </summary>
	private SolbeTec.GUI.Gadgets.Window AddFeaturePropsWindow(GUIBase _gadget, int _feature)
	{
		if (m_featureWindows[_feature] == null)
		{
			ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow _window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.EDITOR;
			switch (_feature)
			{
			case 0:
				m_featureWindows[_feature] = new AndroidPropsWindow(m_module, _gadget, m_controller);
				_window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.ANDROID_PROPS;
				break;
			case 1:
				m_featureWindows[_feature] = new IosPropsWindow(m_module, _gadget, m_controller);
				_window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.IOS_PROPS;
				break;
			case 2:
				m_featureWindows[_feature] = new TvosPropsWindow(m_module, _gadget, m_controller);
				_window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.TVOS_PROPS;
				break;
			case 3:
				m_featureWindows[_feature] = new HTML5PropsWindow(m_module, _gadget, m_controller);
				_window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.HTML5_PROPS;
				break;
			default:
				Log.WriteLine(eLog.Critical, "AddFeaturePropsWindow: Unhandled feature: " + _feature);
				YYDebug.BreakDebugger();
				break;
			}
			// The close handler captures the slot index and clears the slot, which keeps the array
			// in step when the user closes the window.
			m_featureWindows[_feature].Window.OnCloseBegin.DoEveryTime(delegate
			{
				m_featureWindows[_feature] = null;
			});
			m_module.UpdateBookmark(m_featureWindows[_feature].Window, null, _window);
		}
		return m_featureWindows[_feature].Window;
	}

	/// <summary>
	/// If the file list's window is active, it starts an in-place rename of the first selected file
	/// row and reports the key as handled even when nothing is selected. Otherwise it offers the
	/// key to each open file window and stops at the first that handles it.
	/// </summary>
	internal override bool RenameKeyPressed()
	{
		if (m_module.m_windowManager.ActiveWindow == m_propExtList.GetParentWindow())
		{
			if (m_propExtList.GadgetSelections != null && m_propExtList.GadgetSelections.Count > 0 && m_propExtList.GadgetSelections[0] is Label label && label.Tag is SolbeTec.Resources.GMExtensionFile)
			{
				label.EditLabelInPlace();
			}
			return true;
		}
		foreach (FilePropsWindow filePropWindow in m_filePropWindows)
		{
			if (filePropWindow.RenameKeyPressed())
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Handled the same way as rename. With nothing selected, RemoveSelectedFile returns without
	/// asking anything, but the key still counts as handled.
	/// </summary>
	internal override bool DeleteKeyPressed()
	{
		if (m_module.m_windowManager.ActiveWindow == m_propExtList.GetParentWindow())
		{
			RemoveSelectedFile();
			return true;
		}
		foreach (FilePropsWindow filePropWindow in m_filePropWindows)
		{
			if (filePropWindow.DeleteKeyPressed())
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Records which window is active: the editor, one of the four platform windows, or a file
	/// window or its functions or constants window. The last three also store the file entry, and
	/// the functions case stores the open functions. If nothing matches, the bookmark is left
	/// unchanged.
	/// </summary>
	internal void SetBookmark(ExtensionEditorModule.ExtensionEditorBookmark _bookmark)
	{
		GUIBase activeWindow = m_module.m_windowManager.ActiveWindow;
		if (activeWindow == Window)
		{
			_bookmark._window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.EDITOR;
		}
		else if (m_featureWindows[0] != null && activeWindow == m_featureWindows[0].Window)
		{
			_bookmark._window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.ANDROID_PROPS;
		}
		else if (m_featureWindows[1] != null && activeWindow == m_featureWindows[1].Window)
		{
			_bookmark._window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.IOS_PROPS;
		}
		else if (m_featureWindows[2] != null && activeWindow == m_featureWindows[2].Window)
		{
			_bookmark._window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.TVOS_PROPS;
		}
		else if (m_featureWindows[3] != null && activeWindow == m_featureWindows[3].Window)
		{
			_bookmark._window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.HTML5_PROPS;
		}
		else
		{
			if (0 >= m_filePropWindows.Count)
			{
				return;
			}
			foreach (FilePropsWindow filePropWindow in m_filePropWindows)
			{
				if (filePropWindow.Window == activeWindow)
				{
					_bookmark._window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.FILE_PROPS;
					_bookmark._extFileId = filePropWindow.ControllerId;
					break;
				}
				FunctionPropsWindow functionsWindow = filePropWindow.GetFunctionsWindow();
				ConstantPropsWindow constantsWindow = filePropWindow.GetConstantsWindow();
				if (functionsWindow != null && functionsWindow.Window == activeWindow)
				{
					_bookmark._window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.FUNC_PROPS;
					_bookmark._extFileId = filePropWindow.ControllerId;
					_bookmark._functionsOpen = functionsWindow.GetOpenFunctions();
					break;
				}
				if (constantsWindow != null && constantsWindow.Window == activeWindow)
				{
					_bookmark._window = ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.CONST_PROPS;
					_bookmark._extFileId = filePropWindow.ControllerId;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Returns the open window for the slot, creating it if needed.
	/// </summary>
	private SolbeTec.GUI.Gadgets.Window OpenFeatureWindow(int _feature)
	{
		Window result = null;
		if (m_featureWindows[_feature] == null)
		{
			result = AddFeaturePropsWindow(m_propFeatures[_feature], _feature);
		}
		else
		{
			result = m_featureWindows[_feature].Window;
		}
		return result;
	}

	/// <summary>
	/// Finds the row whose tag is the bookmarked entry and reuses or creates its file window.
	/// Returns null when the bookmark has no entry or no row matches.
	/// </summary>
	private FilePropsWindow OpenFilePropsWindow(ExtensionEditorModule.ExtensionEditorBookmark _bookmark)
	{
		SolbeTec.Resources.GMExtensionFile extFileId = _bookmark._extFileId;
		FilePropsWindow filePropsWindow = null;
		if (extFileId != null)
		{
			foreach (GUIBase item in m_propExtList.Items)
			{
				if (item.Tag as SolbeTec.Resources.GMExtensionFile == extFileId)
				{
					foreach (FilePropsWindow filePropWindow in m_filePropWindows)
					{
						if (filePropWindow.ControllerId == extFileId)
						{
							filePropsWindow = filePropWindow;
							break;
						}
					}
					if (filePropsWindow == null)
					{
						filePropsWindow = AddFilePropWindow(item);
					}
				}
			}
		}
		return filePropsWindow;
	}

	/// <summary>
	/// Matches rows by comparing each entry's filename with the result's script. It reuses or
	/// creates the window but, unlike OnFileSelected, does not navigate to it.
	/// </summary>
	public FilePropsWindow OpenFilePropsWindow(Result _result)
	{
		FilePropsWindow filePropsWindow = null;
		foreach (GUIBase item in m_propExtList.Items)
		{
			if ((item.Tag as SolbeTec.Resources.GMExtensionFile).filename == _result.script)
			{
				SolbeTec.Resources.GMExtensionFile controller = item.Tag as SolbeTec.Resources.GMExtensionFile;
				foreach (FilePropsWindow filePropWindow in m_filePropWindows)
				{
					if (filePropWindow.ControllerId == controller)
					{
						filePropsWindow = filePropWindow;
						break;
					}
				}
				if (filePropsWindow == null)
				{
					filePropsWindow = AddFilePropWindow(item);
				}
			}
		}
		return filePropsWindow;
	}

	/// <summary>
	/// The reverse of SetBookmark: it resolves or opens the window the bookmark names, then
	/// navigates to it.
	/// </summary>
	internal void GetBookmark(ExtensionEditorModule.ExtensionEditorBookmark _bookmark)
	{
		SolbeTec.GUI.Gadgets.Window window = null;
		if (_bookmark._window == ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.EDITOR)
		{
			window = m_window;
		}
		else if (_bookmark._window == ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.ANDROID_PROPS)
		{
			window = OpenFeatureWindow(0);
		}
		else if (_bookmark._window == ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.IOS_PROPS)
		{
			window = OpenFeatureWindow(1);
		}
		else if (_bookmark._window == ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.TVOS_PROPS)
		{
			window = OpenFeatureWindow(2);
		}
		else if (_bookmark._window == ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.HTML5_PROPS)
		{
			window = OpenFeatureWindow(3);
		}
		else
		{
			// The remaining bookmark kinds all depend on a file window; none opens when it is not
			// found.
			FilePropsWindow filePropsWindow = OpenFilePropsWindow(_bookmark);
			if (_bookmark._window == ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.FILE_PROPS)
			{
				window = filePropsWindow?.Window;
			}
			else if (_bookmark._window == ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.CONST_PROPS)
			{
				ConstantPropsWindow constantPropsWindow = filePropsWindow?.OpenMacros();
				window = constantPropsWindow?.Window;
			}
			else if (_bookmark._window == ExtensionEditorModule.ExtensionEditorBookmark.ActiveWindow.FUNC_PROPS)
			{
				FunctionPropsWindow functionPropsWindow = null;
				if (_bookmark._functionsOpen != null)
				{
					// Every bookmarked function is opened in order, and only the last one opened
					// is navigated to. Example: functions f1 and f2 open both, and focus goes to
					// f2's window.
					foreach (SolbeTec.Resources.GMExtensionFunction item in _bookmark._functionsOpen)
					{
						functionPropsWindow = filePropsWindow?.OpenFunction(item);
					}
				}
				window = functionPropsWindow?.Window;
			}
		}
		// Nothing is navigated to when no window could be resolved.
		if (window != null)
		{
			m_module.GotoWindow(window);
		}
	}
}
