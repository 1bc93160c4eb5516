/*
 * Runs a single shared editor window for Windows devices, where each row holds a display name,
 * host, user name and password. Initialise does one of three things: it refocuses the window if
 * another instance already owns it, it waits for layout restore when handed an XML layout node, or
 * it opens the window at once. Rows are built from WindowsDeviceManager.UserDeviceSettings when
 * the window is first created. When closing begins, the rows are written back with the password
 * encrypted under the current user's salt, and then DeviceManager saves them. A connection test
 * runs on a background task and stores its result in static fields under a lock, and Tick later
 * shows the result dialog and resets the status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.IO;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.Build;
using SolbeTec.User;

namespace SolbeTec.Plugins.CorePlugins.Build
{
	[ModuleName("Windows Device Editor", "Allows management of devices for each platform")]
	class WindowsDeviceEditor : IModule, IDisposable
	{
		/// <summary>
		/// Static so that a second activation of the module finds the open window and defers to it.
		/// </summary>
		private static Window m_editorWindow = null;

		private ModulePackage m_ide;
		public ModulePackage Package { get { return m_ide; } }

		/// <summary>
		/// Used only as the monitor object for the lock statements; its own wait handle is never
		/// acquired.
		/// </summary>
		private static System.Threading.Mutex m_connectionMutex = new System.Threading.Mutex();
		/// <summary>
		/// Written by the test task and by TestConnection, then read and reset to Idle by Tick;
		/// access happens under the lock.
		/// </summary>
		private static eConnectionStatus m_connectionStatus = eConnectionStatus.Idle;
		/// <summary>
		/// Holds the host of the most recently started test, so the result dialog names that host.
		/// </summary>
		private static string m_connectionHost = "";

		public void Initialise(ModulePackage _ide)
		{
			// Another instance already owns the window, so this instance deactivates itself and
			// only brings the existing window forward.
			if (m_editorWindow != null)
			{
				PluginManager.DeactivateModule(this.GetType(), this);
				_ide.WindowManager.SetFocus(m_editorWindow, true, false);
				_ide.WindowManager.PanToGadget(m_editorWindow);

				return;
			}

			m_ide = _ide;

			// A first parameter that is an XmlNode means a saved layout is being restored. With
			// Params null, nothing opens and only m_ide is kept.
			if (_ide.Params != null)
			{
				if (_ide.Params.Length > 0)
				{
					var l_parentNode = _ide.Params[0] as XmlNode;
					if (l_parentNode != null)
					{
						LoadProjectLayout(l_parentNode);
						return;
					}
				}

				OpenEditor();
			}
		}

		private Window OpenEditor()
		{
			var l_createdGadgets = m_ide.WindowManager.CreateLayout("WindowsDeviceEditor");

			// The layout must produce exactly one gadget, and it must be a Window; anything else
			// throws.
			if (l_createdGadgets == null || l_createdGadgets.Count != 1 || !(l_createdGadgets[0] is Window))
			{
				throw new Exception();
			}

			// Handlers and rows are wired only for the first window; later calls just focus and
			// pan to it.
			if (m_editorWindow == null)
			{
				m_editorWindow = l_createdGadgets[0] as Window;

				m_ide.WindowManager.AddWindow(m_editorWindow, false);

				// register window close event
				m_editorWindow.OnDestroyed += delegate (GUIBase _)
				{
					OnDestroyed();
				};

				// Close-begin is handled separately from destroy because the row gadgets still
				// exist at that point and can be read back.
				m_editorWindow.OnCloseBegin += new OnCloseDelegate(OnCloseBegin);

				Button addButton = m_editorWindow.FindGadget<Button>("add", true);
				Button clearButton = m_editorWindow.FindGadget<Button>("clear", true);

				// Both buttons are optional; a layout without them just gets no handler.
				if (addButton != null)
				{
					addButton.OnButtonClick += AddDevice;
				}

				if (clearButton != null)
				{
					clearButton.OnButtonClick += ClearKeys;
				}

				// make the list of buttons from the existing definition list
				UpdateList();
			}

			m_ide.WindowManager.SetFocus(m_editorWindow, true, false);
			m_ide.WindowManager.PanToGadget(m_editorWindow);

			return m_editorWindow;
		}

		private void OnDestroyed()
		{
			// Clearing the static lets the next Initialise open a fresh window instead of
			// deferring.
			m_editorWindow = null;

			PluginManager.DeactivateModule(this.GetType(), this);
		}

		private void OnCloseBegin()
		{
			// this is the last point where we can write to the defintion list

			var l_windowsDeviceManager = DeviceManager.GetPlatformDeviceManager("Windows") as WindowsDeviceManager;

			var l_stack = m_editorWindow.FindGadget<StackPanel>("device_stack", true);

			// Without the manager or the stack nothing is cleared, so the stored settings stay as
			// they were.
			if (l_windowsDeviceManager != null && l_stack != null)
			{
				// Settings are rebuilt from the visible rows, so rows removed in the editor drop
				// out here. Rows with an empty display name are not kept. When display names
				// repeat, the last such row is kept.
				l_windowsDeviceManager.UserDeviceSettings.Clear();
				foreach (var l_device in l_stack.StackedGadgets)
				{
					var l_displayname = l_device.FindGadget<TextBox>("displayname", true);
					var l_hostname = l_device.FindGadget<TextBox>("hostname", true);
					var l_username = l_device.FindGadget<TextBox>("username", true);
					var l_password = l_device.FindGadget<PasswordTextBox>("password", true);

					Dictionary<string, object> l_dictionary = new Dictionary<string, object>();

					l_dictionary["displayname"] = l_displayname.Text;
					l_dictionary["hostname"] = l_hostname.Text;
					l_dictionary["username"] = l_username.Text;
					// AddExistingDevice decrypts with the same approach and salt when the rows are
					// rebuilt.
					l_dictionary["encrypted_password"] = EncryptionUtil.Encrypt(l_password.Text, eEncryptionApproach.Password, SolbeTec.IDE.CurrentUser.EncryptionSalt);

					if (!String.IsNullOrEmpty(l_displayname.Text))
					{
						l_windowsDeviceManager.UserDeviceSettings[l_displayname.Text] = l_dictionary;
					}
				}

				// Persists the rebuilt settings only after every row has been read.
				DeviceManager.Save();
			}
		}

		[Function("close_windows_device_editor",
			"close_project_layout",
			"Close Windows device editor",
			"function",
			null
		)]
		public void close_device_editor()
		{
			// Does nothing when no editor window is open.
			if (m_editorWindow != null)
			{
				m_editorWindow.Close(eWindowCloseReason.Programmatic);
			}
		}

		private void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
		{
			// An empty element is enough, because LoadProjectLayout only checks the element's
			// local name before reopening the editor.
			XmlElement node = _xmlDoc.CreateElement("WindowsDeviceEditor");

			// not sure if we need to save anything for Windows Device Editor
			_layoutNode.AppendChild(node);
		}

		public void RestoreLayout(XmlNode _layoutNode)
		{
			// not sure if we need to restore anything for Windows Device Editor
		}

		private void LoadProjectLayout(XmlNode _layoutNode)
		{
			var l_node = _layoutNode as XmlElement;
			if (l_node == null || l_node.LocalName != "WindowsDeviceEditor")
			{
				return;
			}

			// Opening is deferred until the IDE finishes restoring the layout. The handler clears
			// this captured variable once it has run, so the project-closed handler can tell
			// whether the open is still pending.
			Action onCompleteRestore = null;

			onCompleteRestore = delegate ()
			{
				IDE.OnCompleteLayoutRestore.RemoveThis();
				onCompleteRestore = null;

				OpenEditor();
				RestoreLayout(_layoutNode);
			};

			IDE.OnCompleteLayoutRestore += onCompleteRestore;

			// If the project closes before restore completes, the pending open is unsubscribed and
			// the editor never opens.
			IDE.OnProjectClosed += delegate ()
			{
				IDE.OnProjectClosed.RemoveThis();

				if (onCompleteRestore != null)
				{
					IDE.OnCompleteLayoutRestore -= onCompleteRestore;
					onCompleteRestore = null;
				}
			};
		}

		private void UpdateList()
		{
			// Tolerates a missing window or stack; AddExistingDevice then returns without adding
			// rows.
			var l_stack = m_editorWindow?.FindGadget<StackPanel>("device_stack", true);
			l_stack?.RemoveStackedGadgets(true);

			WindowsDeviceManager? l_windowsDeviceManager = DeviceManager.GetPlatformDeviceManager("Windows") as WindowsDeviceManager;
			if (l_windowsDeviceManager != null)
			{
				// Values are typed object; entries that are not Dictionary<string, object> are
				// skipped by AddExistingDevice.
				foreach (var l_display in l_windowsDeviceManager.UserDeviceSettings.Values)
				{
					AddExistingDevice(l_stack, l_display);
				}
			}
		}

		private void AddDevice()
		{
			StackPanel? l_stack = m_editorWindow?.FindGadget<StackPanel>("device_stack", true);
			if (l_stack == null) return;

			// A new row starts blank, and its values reach the settings only when OnCloseBegin
			// reads the rows.
			Grid l_device = m_ide.WindowManager.CreateLayout("WindowsDeviceGadget")[0] as Grid;

			// finalize
			AddToPanel(l_stack, l_device);
		}

		private void AddExistingDevice(StackPanel _stack, object _target)
		{
			Dictionary<string, object> l_device = _target as Dictionary<string, object>;
			if (l_device == null)
			{
				return;
			}

			if (_stack == null)
			{
				return;
			}

			Grid l_result = m_ide.WindowManager.CreateLayout("WindowsDeviceGadget")[0] as Grid;

			// populate text boxes
			AddToPanel(_stack, l_result);

			var l_displayname = l_result.FindGadget<TextBox>("displayname", true);
			var l_hostname = l_result.FindGadget<TextBox>("hostname", true);
			var l_username = l_result.FindGadget<TextBox>("username", true);
			var l_password = l_result.FindGadget<PasswordTextBox>("password", true);

			// The dictionary indexer throws if displayname, hostname, username or
			// encrypted_password is missing; rows written by OnCloseBegin always contain all four.
			if (l_device["displayname"] != null)
				l_displayname.Text = l_device["displayname"] as string;
			if (l_device["hostname"] != null)
				l_hostname.Text = l_device["hostname"] as string;
			if (l_device["username"] != null)
				l_username.Text = l_device["username"] as string;

			// This is a legacy conditional check.
			if (l_device.ContainsKey("password") && l_device["password"] != null)
			{
				// The plain value is encrypted into encrypted_password and then removed from the
				// stored dictionary itself, so it is shown through the same decrypt path below.
				var l_password_value = l_device["password"] as string;
				l_device["encrypted_password"] = EncryptionUtil.Encrypt(l_password_value, eEncryptionApproach.Password, SolbeTec.IDE.CurrentUser.EncryptionSalt);
				l_device.Remove("password");
			}

			if (l_device["encrypted_password"] != null)
			{
				var l_encrypted_password = l_device["encrypted_password"] as string;
				l_password.Text = EncryptionUtil.Decrypt(l_encrypted_password, eEncryptionApproach.Password, SolbeTec.IDE.CurrentUser.EncryptionSalt);
			}
		}

		private void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
		{
			var hostname = _targetGadget.FindGadget<TextBox>("hostname", true);
			hostname.OnInputComplete += delegate (string _)
			{
				// For example, " host1 " becomes "host1", so the saved and tested host has no
				// surrounding whitespace.
				hostname.Text = hostname.Text.Trim();
			};

			_stack.AddGadget(_targetGadget);

			// Remove button
			Button remove = _targetGadget.FindGadget<Button>("remove", true);
			remove.OnButtonClick += delegate
			{
				// The row only leaves the panel here; its entry disappears from the settings at
				// close, because they are rebuilt from the visible rows.
				_stack.RemoveGadget(_targetGadget);
				_targetGadget.Destroy();
			};

			// Test button
			Button button_check = _targetGadget.FindGadget<Button>("check", true);
			// The test button is optional in the row layout.
			if (button_check != null)
			{
				button_check.OnButtonClick += delegate
				{
					TestConnection(_targetGadget);
				};
			}
		}

		private void TestConnection(GUIBase _targetGadget)
		{
			var hostname = _targetGadget.FindGadget<TextBox>("hostname", true);
			var username = _targetGadget.FindGadget<TextBox>("username", true);
			var password = _targetGadget.FindGadget<PasswordTextBox>("password", true);

			if (hostname != null && username != null && password != null)
			{
				lock (m_connectionMutex)
				{
					// The status is set to Checking before the task starts, and Tick ignores
					// Checking, so no dialog appears until a result arrives.
					m_connectionStatus = eConnectionStatus.Checking;
					m_connectionHost = hostname.Text;
				}

				Task task = new Task(() =>
				{
					// Runs off the UI thread. The dialog is shown later by Tick, and the progress
					// bar is completed from the next WindowManager.OnPostInput callback, where
					// that handler removes itself.
					bool l_success = Common.TestConnection(hostname.Text, username.Text, password.Text);

					if (l_success)
					{
						lock (m_connectionMutex)
							m_connectionStatus = eConnectionStatus.Success;
					}
					else
					{
						lock (m_connectionMutex)
							m_connectionStatus = eConnectionStatus.Failed;
					}

					WindowManager.OnPostInput += delegate
					{
						WindowManager.OnPostInput.RemoveThis();

						m_ide.WindowManager.CompleteProgressBar("checking_device");
					};
				});

				// The progress bar is shown at zero before the task starts.
				m_ide.WindowManager.UpdateProgressBar("checking_device", 0.0f, Array.Empty<string>());
				task.Start();
			}
		}

		private void ClearKeys()
		{
			// Runs the executable bundled under the runtime location with the -cleanup argument,
			// asynchronously.
			SolbeTec.Core.Utils.CmdProcess cmdProcess = new SolbeTec.Core.Utils.CmdProcess("${runtimeLocation}/bin/putty/putty.exe", "-cleanup", SolbeTec.Core.Utils.eOutputStream.Output, true);
			cmdProcess.RunAsync(true);
		}

		[Function("WindowsDeviceEditor_tick",
			"ide_tick",
			"Tick the Windows Device Editor so gadgets are created on the right thread.",
			"command", null)]
		public void Tick()
		{
			lock (m_connectionMutex)
			{
				// Each result produces one dialog, because the status goes back to Idle right
				// after it is shown.
				if (eConnectionStatus.Failed == m_connectionStatus)
				{
					MessageDialog.ShowWarning("platformdevice_connection_failed_title", "platformdevice_connection_failed", new string[] { m_connectionHost }, true);

					m_connectionStatus = eConnectionStatus.Idle;
				}
				else if (eConnectionStatus.Success == m_connectionStatus)
				{
					MessageDialog.ShowSuccess("platformdevice_connection_success_title", "platformdevice_connection_success", new string[] { m_connectionHost }, true);

					m_connectionStatus = eConnectionStatus.Idle;
				}
			}
		}

		#region Disposable Pattern
		// Standard Disposable pattern.
		public void Dispose()
		{
			// Only the disposed flag is set; the static window and connection state are left
			// untouched.
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		// Whether this object has already been disposed.
		private bool disposed = false;

		/// <summary>
		/// Marks the editor module as disposed.
		/// </summary>
		/// <param name="disposing">Whether the function is being called by user code (Dispose()), or the
		/// garbage collector (~WindowsDeviceEditor()).</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed) return;

			disposed = true;
		}

		~WindowsDeviceEditor()
		{
			Dispose(false);
		}
		#endregion
	}
}
