/*
 * Manages a single shared editor window for Windows devices, where each row is built from the
 * "WindowsDeviceGadget" layout and holds display name, host, user name and password fields. When
 * the window is first created, rows are filled from the Windows platform device manager's
 * UserDeviceSettings. When the window begins to close, the settings are rebuilt from the rows and
 * saved. A row's check button runs a connection test on a background task, which only writes a
 * status into static fields under a lock. Tick, driven by the IDE tick loop, reads that status,
 * shows the result dialog and resets the status to Idle.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.User;
using global::CorePlugins.Attributes;

using static SolbeTec.GUI.Gadgets.MessageDialog;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    /// <summary>
    /// Provides the GUI and functionality for the Windows Devices
    /// </summary>
    [global::CorePlugins.Attributes.Module("Windows Device Editor", "Allows management of devices for each platform")]
    class WindowsDeviceEditor : IProvideIDE, IDisposable, SolbeTec.KeyboardShortcuts.IShortcutContext
    {
        /// <summary>
        /// Shared reference to the editor window
        /// </summary>
        static Window m_editorWindow = null;
        /// <summary>
        /// Set only by an Initialise call that actually opens the editor, and later methods use it,
        /// so they depend on the instance that created the window.
        /// </summary>
        ModulePackage m_ide = null;

        // Used for multi-thread connection checking
        static System.Threading.Mutex m_connectionMutex = new System.Threading.Mutex();
        /// <summary>
        /// Written by the connection task and read and reset by Tick, always inside lock on
        /// m_connectionMutex, which uses the object's monitor rather than the Mutex wait handle.
        /// </summary>
        static eConnectionStatus m_connectionStatus = eConnectionStatus.Idle;
        /// <summary>
        /// Captured when a test starts and shown in Tick's dialog, so starting a second test before
        /// the next tick replaces the host named in the message.
        /// </summary>
        static string m_connectionHost = "";

        /// <summary>
        /// Read-only access to the Package
        /// </summary>
        public ModulePackage Package
        {
            // Null on an instance whose Initialise found the window already open, because m_ide is
            // not assigned on that path.
            get { return m_ide; }
        }

        // Flag: Has Dispose already been called?
        bool disposed = false;

        /// <summary>
        /// Initialises the module
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            // The window reference is static, so a second module instance does not open another
            // window: it deactivates itself and brings the existing one forward.
            if (m_editorWindow != null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
                _ide.WindowManager.SetFocus(m_editorWindow, true, false, false);
                _ide.WindowManager.PanToGadget(m_editorWindow);
                return;
            }

            m_ide = _ide;

            // A null Params opens nothing, since OpenEditor is only reached inside this branch.
            if (_ide.Params != null)
            {
                if (_ide.Params.Length > 0)
                {
                    // An XmlNode as the first parameter means the editor is being restored from a
                    // project layout instead of opened directly.
                    System.Xml.XmlNode layoutNode = _ide.Params[0] as System.Xml.XmlNode;
                    if (layoutNode != null)
                    {
                        LoadProjectLayout(layoutNode);
                        return;
                    }
                }

                // Reached when Params is empty or its first item is not an XmlNode.
                OpenEditor();
            }
        }


        /// <summary>
        /// Opens the editor window
        /// </summary>
        Window OpenEditor()
        {
            // The layout must produce exactly one Window, otherwise a bare Exception is thrown
            // before any state changes.
            List<IGadget> gadgets = m_ide.WindowManager.CreateLayout("WindowsDeviceEditor");
            if (gadgets == null || gadgets.Count != 1 || !(gadgets[0] is Window))
                throw new Exception();

            // Handlers and rows are set up only on first creation, and later calls only focus and
            // pan to the window.
            if (m_editorWindow == null)
            {
                m_editorWindow = gadgets[0] as Window;
                m_ide.WindowManager.AddWindow(m_editorWindow, false, false);
                // Clearing the static reference on destruction lets the next Initialise create a
                // fresh window.
                m_editorWindow.OnDestroyed.DoEveryTime((_) => { OnDestroyed(); });

                // Closing the window is the only point at which the device rows are written back
                // to settings.
                m_editorWindow.OnCloseBegin.DoEveryTime(OnCloseBegin);

                Button addButton = m_editorWindow.FindGadget<Button>("add");
                Button clearButton = m_editorWindow.FindGadget<Button>("clear");

                if (addButton != null)
                {
                    addButton.OnButtonClick.DoEveryTime(AddDevice);
                }

                if (clearButton != null)
                {
                    clearButton.OnButtonClick.DoEveryTime(ClearKeys);
                }

                // Runs after m_editorWindow is assigned, because UpdateList looks up the stack
                // through it.
                UpdateList();
            }

            m_ide.WindowManager.SetFocus(m_editorWindow, true, false, false);
            m_ide.WindowManager.PanToGadget(m_editorWindow);

            return m_editorWindow;
        }

        /// <summary>
        /// Called when the backing Window has been destroyed
        /// </summary>
        void OnDestroyed()
        {
            m_editorWindow = null;
            PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
        }

        void OnCloseBegin()
        {
            WindowsDeviceManager deviceManager = SolbeTec.User.DeviceManager.GetPlatformDeviceManager("Windows") as WindowsDeviceManager;
            StackPanel DeviceStack = m_editorWindow.FindGadget<StackPanel>("device_stack");
            if (deviceManager != null && DeviceStack != null)
            {
                // The stored settings are replaced entirely by the current rows, so a row removed
                // in the editor disappears from the settings here.
                deviceManager.UserDeviceSettings.Clear();

                foreach (var gadget in DeviceStack.StackedGadgets)
                {
                    TextBox displayname = gadget.FindGadget<TextBox>("displayname");
                    TextBox hostname = gadget.FindGadget<TextBox>("hostname");
                    TextBox username = gadget.FindGadget<TextBox>("username");
                    PasswordTextBox password = gadget.FindGadget<PasswordTextBox>("password");

                    Dictionary<string, object> deviceData = new Dictionary<string, object>();
                    deviceData["displayname"] = displayname.Text;
                    deviceData["hostname"] = hostname.Text;
                    deviceData["username"] = username.Text;
                    // The password is encrypted with the current user's salt, and only the
                    // encrypted form goes into the settings.
                    deviceData["encrypted_password"] = SolbeTec.Core.Utils.EncryptionUtil.Encrypt(password.Text, SolbeTec.Core.Utils.eEncryptionApproach.Password, SolbeTec.IDE.CurrentUser.EncryptionSalt);

                    // Rows with an empty display name are dropped, and display names act as keys,
                    // so with two rows named "PC" only the later row's data survives.
                    if (!string.IsNullOrEmpty(displayname.Text))
                    {
                        deviceManager.UserDeviceSettings[displayname.Text] = deviceData;
                    }
                }

                // Saving happens only when both the device manager and the stack were found.
                SolbeTec.User.DeviceManager.Save();
            }
        }

        /// <summary>
        /// Closing through this command triggers OnCloseBegin, so the rows are saved as well.
        /// </summary>
        [PluginFunction("close_windows_device_editor", "close_project_layout", "Close Windows device editor", "function")]
        public void close_device_editor()
        {
            if (m_editorWindow != null)
            {
                m_editorWindow.Close();
            }
        }
        /// <summary>
        /// Writes an empty "WindowsDeviceEditor" element, which is the name LoadProjectLayout
        /// checks for when reopening.
        /// </summary>
        void SaveLayout(System.Xml.XmlDocument _xmlDoc, System.Xml.XmlElement _layoutNode)
        {
            System.Xml.XmlElement device = _xmlDoc.CreateElement("WindowsDeviceEditor");
            _layoutNode.AppendChild(device);
        }

        /// <summary>
        /// Has an empty body, and is called right after OpenEditor during a layout restore.
        /// </summary>
        public void RestoreLayout(System.Xml.XmlNode _layoutNode)
        {
        }

        /// <summary>
        /// Opens the editor from a project layout node
        /// </summary>
        void LoadProjectLayout(System.Xml.XmlNode _layoutNode)
        {
            System.Xml.XmlElement node = _layoutNode as System.Xml.XmlElement;
            if (node != null && node.LocalName == "WindowsDeviceEditor")
            {
                // Opening is deferred until the IDE finishes restoring the whole layout.
                IDE.OnCompleteLayoutRestoreDo(() =>
                {
                    OpenEditor();
                    RestoreLayout(_layoutNode);
                });
            }
        }

        /// <summary>
        /// Update display.
        /// </summary>
        void UpdateList()
        {
            StackPanel DeviceStack = m_editorWindow.FindGadget<StackPanel>("device_stack");
            // Existing rows are cleared before reloading. DeviceStack may be null here, in which
            // case AddExistingDevice returns without adding anything.
            DeviceStack?.RemoveStackedGadgets(true);

            WindowsDeviceManager deviceManager = SolbeTec.User.DeviceManager.GetPlatformDeviceManager("Windows") as WindowsDeviceManager;
            if (deviceManager != null)
            {
                foreach (var device in deviceManager.UserDeviceSettings.Values)
                {
                    AddExistingDevice(DeviceStack, device);
                }
            }
        }

        /// <summary>
        /// Adds a new device to the StackPanel
        /// </summary>
        void AddDevice()
        {
            StackPanel DeviceStack = m_editorWindow.FindGadget<StackPanel>("device_stack");
            if (DeviceStack == null)
            {
                return;
            }

            // Only the first gadget of the row layout is used, as a Grid.
            Grid deviceGrid = m_ide.WindowManager.CreateLayout("WindowsDeviceGadget")[0] as Grid;
            AddToPanel(DeviceStack, deviceGrid);
        }
        
        /// <summary>
        /// Adds a stored device entry
        /// </summary>
        void AddExistingDevice(StackPanel _stack, object _target)
        {
            // Stored values that are not Dictionary<string, object> are skipped.
            Dictionary<string, object> device = _target as Dictionary<string, object>;
            if (device == null)
            {
                return;
            }

            if (_stack == null)
            {
                return;
            }

            Grid deviceGrid = m_ide.WindowManager.CreateLayout("WindowsDeviceGadget")[0] as Grid;

            AddToPanel(_stack, deviceGrid);

            TextBox displayname = deviceGrid.FindGadget<TextBox>("displayname");
            TextBox hostname = deviceGrid.FindGadget<TextBox>("hostname");
            TextBox username = deviceGrid.FindGadget<TextBox>("username");
            PasswordTextBox password = deviceGrid.FindGadget<PasswordTextBox>("password");

            // The entry must contain the displayname, hostname, username and encrypted_password
            // keys, because the indexer throws KeyNotFoundException for a missing key, and only
            // "password" is checked with ContainsKey.
            if (device["displayname"] != null)
            {
                displayname.Text = device["displayname"] as string;
            }
            if (device["hostname"] != null)
            {
                hostname.Text = device["hostname"] as string;
            }
            if (device["username"] != null)
            {
                username.Text = device["username"] as string;
            }
            // A plain "password" entry is encrypted into "encrypted_password" and then removed,
            // changing the stored dictionary in place, so the change persists on the next save.
            if (device.ContainsKey("password") && device["password"] != null)
            {
                string encrypted = device["password"] as string;
                device["encrypted_password"] = SolbeTec.Core.Utils.EncryptionUtil.Encrypt(encrypted, SolbeTec.Core.Utils.eEncryptionApproach.Password, SolbeTec.IDE.CurrentUser.EncryptionSalt);
                device.Remove("password");
            }
            if (device["encrypted_password"] != null)
            {
                string encrypted = device["encrypted_password"] as string;
                // Decrypted with the same salt used in OnCloseBegin so the row shows the plain
                // password.
                password.Text = SolbeTec.Core.Utils.EncryptionUtil.Decrypt(encrypted, SolbeTec.Core.Utils.eEncryptionApproach.Password, SolbeTec.IDE.CurrentUser.EncryptionSalt);
            }

        }

        /// <summary>
        /// Adds a new gadget to the panel.
        /// </summary>
        void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
        {
            TextBox hostname = _targetGadget.FindGadget<TextBox>("hostname");
            // Whitespace is trimmed from the host each time input completes, so stored host names
            // carry no leading or trailing spaces.
            hostname.OnInputComplete.DoEveryTime((_) => { hostname.Text = hostname.Text.Trim(); });

            _stack.AddChildGadget(_targetGadget);
            // Removing a row only detaches and destroys the gadget, and settings change only when
            // the window closes.
            _targetGadget.FindGadget<Button>("remove").OnButtonClick.DoEveryTime(() => { _stack.RemoveGadget(_targetGadget); _targetGadget.Destroy(); });

            Button test = _targetGadget.FindGadget<Button>("check");
            if (test != null)
            {
                // The check button is optional in the row layout, unlike hostname and remove.
                test.OnButtonClick.DoEveryTime(() => { TestConnection(_targetGadget); });
            }
        }

        /// <summary>
        /// Checks the Connection to a target device.
        /// </summary>
        void TestConnection(GUIBase _targetGadget)
        {
            TextBox hostname = _targetGadget.FindGadget<TextBox>("hostname");
            TextBox username = _targetGadget.FindGadget<TextBox>("username");
            PasswordTextBox password = _targetGadget.FindGadget<PasswordTextBox>("password");

            if (hostname != null && username != null && password != null)
            {
                // Status and host are set before the task starts, so Tick never sees a stale
                // Success or Failed from a previous test while this one runs.
                lock (m_connectionMutex)
                {
                    m_connectionStatus = eConnectionStatus.Checking;
                    m_connectionHost = hostname.Text;
                }

                // The task reads the TextBox values when it runs, on a background thread, not when
                // the button was clicked.
                System.Threading.Tasks.Task connectionTask = new System.Threading.Tasks.Task(() =>
                {
                    if (Common.TestConnection(hostname.Text, username.Text, password.Text))
                    {
                        lock (m_connectionMutex)
                        {
                            m_connectionStatus = eConnectionStatus.Success;
                        }
                    }
                    else
                    {
                        lock (m_connectionMutex)
                        {
                            m_connectionStatus = eConnectionStatus.Failed;
                        }
                    }

                    // Completing the progress bar is queued to the GUI's post-input step instead
                    // of being done on the task thread.
                    SolbeTec.GUI.WindowManager.OnPostInput.DoOnce(() => { m_ide.WindowManager.CompleteProgressBar("checking_device"); });
                });

                // The progress bar is shown before starting so the task's completion call always
                // finds it.
                m_ide.WindowManager.UpdateProgressBar("checking_device", 0.0f);
                connectionTask.Start();
            }

        }

        /// <summary>
        /// Clears the stored host keys for the devices.
        /// </summary>
        void ClearKeys()
        {
            // Runs the bundled putty with "-cleanup" to clear the stored host keys.
            CmdProcess puttyClean = new CmdProcess(
                "${runtimeLocation}/bin/putty/putty.exe",
                "-cleanup",
                eOutputStream.Output,
                true
                );

            // Runs asynchronously, so the button handler returns immediately.
            puttyClean.RunAsync(true);
        }

        /// <summary>
        /// Called during the IDE tick loop. Use this to make sure gadgets are created on the correct thread.
        /// </summary>
        [PluginFunction("WindowsDeviceEditor_tick", "ide_tick", "Tick the Windows Device Editor so gadgets are created on the right thread.", "command")]
        public void Tick()
        {
            lock (m_connectionMutex)
            {
                // Each result produces exactly one dialog because the status is reset to Idle,
                // while the Checking and Idle states show nothing.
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

        /// <summary>
        /// IDisposable implementation
        /// </summary>
        public void Dispose()
        {
            // Dispose only marks the object as disposed, since it releases no resources.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected dispose
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer only calls Dispose(false), which sets the same flag.
        /// </summary>
        ~WindowsDeviceEditor()
        {
            Dispose(false);
        }
    }
}
