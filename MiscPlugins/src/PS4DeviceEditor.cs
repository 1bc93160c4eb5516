/*
 * Provides an IDE window for editing a list of PS4 devices, where each row holds a display name,
 * host, user and password. PS4DeviceManager keeps those rows as dictionaries keyed by display
 * name. Initialise opens the window at once, or after layout restore when it is given a saved
 * layout element. If a window already exists, Initialise focuses it instead and deactivates the
 * new instance. Rows are built from the manager's dictionaries. When the window closes, every row
 * is written back with its password encrypted under the current user's salt, and
 * DeviceManager.Save is called. Each row can be removed or tested with plink, and the clear button
 * runs putty with -cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;

using SolbeTec.User;
using SolbeTec.Plugins;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.GUI.Styles;
using CorePlugins.Attributes;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("PS4 Device Editor", "Allows management of devices for each platform")]
    class PS4DeviceEditor : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Set only by the first Initialise on this instance. OpenEditor, AddDevice and
        /// TestConnection depend on it.
        /// </summary>
        private ModulePackage m_ide;
        public ModulePackage Package
        {
            get { return m_ide; }
        }

        public void Initialise(ModulePackage _ide)
        {
            // m_editorWindow is static, so a window opened by any instance counts. In that case
            // this instance is deactivated and its m_ide stays unset.
            if (m_editorWindow != null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                _ide.WindowManager.SetFocus(m_editorWindow, true);
                _ide.WindowManager.PanToGadget(m_editorWindow);
                return;
            }
            m_ide = _ide;

            // When Params is null nothing opens. When it is empty or its first item is not an
            // XmlNode, the editor opens immediately.
            if (_ide.Params != null)
            {
                XmlNode _layoutNode = _ide.Params.Length > 0 ? _ide.Params[0] as XmlNode : null;
                if (_layoutNode != null)
                {
                    // Only an element named "PS4DeviceEditor" leads to a restore; any other node
                    // opens nothing.
                    LoadProjectLayout(_layoutNode);
                }
                else
                {
                    OpenEditor();
                }
            }
        }

        private Window OpenEditor()
        {
            List<IGadget> _gadgets = m_ide.WindowManager.CreateLayout("PS4DeviceEditor");
            // The layout must produce exactly one gadget, and that gadget must be a Window;
            // anything else throws.
            if (_gadgets == null || _gadgets.Count != 1 || !(_gadgets[0] is Window))
            {
                throw new System.Exception();
            }
            // Handlers are attached only when the window is created. Later calls just focus and
            // pan to the existing window.
            if (m_editorWindow == null)
            {
                m_editorWindow = _gadgets[0] as Window;
                m_ide.WindowManager.AddWindow(m_editorWindow);
                // Clearing the static reference on destroy lets the next Initialise build a fresh
                // window.
                m_editorWindow.OnDestroyed.DoEveryTime(_ => OnDestroyed());
                m_editorWindow.OnCloseBegin.DoEveryTime(OnCloseBegin);

                Button _btnPack = m_editorWindow.FindGadget<Button>("add");
                Button _btnClear = m_editorWindow.FindGadget<Button>("clear");
                if (_btnPack != null)
                {
                    _btnPack.OnButtonClick.DoEveryTime(AddDevice);
                }
                if (_btnClear != null)
                {
                    _btnClear.OnButtonClick.DoEveryTime(ClearKeys);
                }
                UpdateList();
            }

            m_ide.WindowManager.SetFocus(m_editorWindow, true);
            m_ide.WindowManager.PanToGadget(m_editorWindow);
            return m_editorWindow;
        }

        private void OnDestroyed()
        {
            m_editorWindow = null;
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        private void OnCloseBegin()
        {
            PS4DeviceManager devMgr = DeviceManager.GetPlatformDeviceManager("ps4") as PS4DeviceManager;
            StackPanel _stack = m_editorWindow.FindGadget<StackPanel>("device_stack");
            if (devMgr != null && _stack != null)
            {
                // The settings are rebuilt from the rows, so rows removed in the window disappear
                // from them. This only happens when both the manager and the stack are found.
                devMgr.UserDeviceSettings.Clear();

                foreach (GUIBase child in _stack.StackedGadgets)
                {
                    TextBox _txtDisplayName = child.FindGadget<TextBox>("displayname");
                    TextBox _txtHost = child.FindGadget<TextBox>("hostname");
                    TextBox _txtUser = child.FindGadget<TextBox>("username");
                    PasswordTextBox _txtPass = child.FindGadget<PasswordTextBox>("password");

                    Dictionary<string, object> _dict = new Dictionary<string, object>();
                    _dict["displayname"] = _txtDisplayName.Text;
                    _dict["hostname"] = _txtHost.Text;
                    _dict["username"] = _txtUser.Text;
                    // The password is encrypted for every row, even rows that are dropped below
                    // for having no display name.
                    _dict["encrypted_password"] = EncryptionUtil.Encrypt(_txtPass.Text, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);

                    if (!string.IsNullOrEmpty(_txtDisplayName.Text))
                    {
                        // Rows are keyed by display name, so two rows with the same name collapse
                        // and the later row wins.
                        devMgr.UserDeviceSettings[_txtDisplayName.Text] = _dict;
                    }
                }

                // Save runs even when the stack has no rows, which stores an empty device list.
                DeviceManager.Save();
            }
        }

        /// <summary>
        /// Static, so it is shared by every editor instance; at most one editor window is tracked.
        /// </summary>
        private static Window m_editorWindow = null;
        private bool disposed = false;

        [PluginFunction("close_ps4_device_editor", "close_project_layout", "Close PS4 device editor", "function", null)]
        public void close_device_editor()
        {
            if (m_editorWindow != null)
            {
                m_editorWindow.Close(eWindowCloseReason.Cancel);
            }
        }

        /// <summary>
        /// Writes an empty "PS4DeviceEditor" element, which is the name LoadProjectLayout checks
        /// for.
        /// </summary>
        private void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            XmlElement layout = _xmlDoc.CreateElement("PS4DeviceEditor");
            _layoutNode.AppendChild(layout);
        }

        /// <summary>
        /// The saved element carries no child data, so there is nothing further to apply.
        /// </summary>
        public void RestoreLayout(XmlNode _layoutNode)
        {
            
        }

        private void LoadProjectLayout(XmlNode _layoutNode)
        {
            if (_layoutNode is XmlElement && ((XmlElement)_layoutNode).LocalName == "PS4DeviceEditor")
            {
                // The window opens only after the IDE has finished restoring its layout.
                IDE.OnCompleteLayoutRestoreDo(() =>
                {
                    OpenEditor();
                    RestoreLayout(_layoutNode);
                });
            }
        }

        private void UpdateList()
        {
            StackPanel _stack = m_editorWindow.FindGadget<StackPanel>("device_stack");
            // Existing rows are removed before rebuilding, so repeated calls do not duplicate
            // entries. A null stack makes each AddExistingDevice below return early.
            _stack?.RemoveStackedGadgets();

            PS4DeviceManager devMgr = DeviceManager.GetPlatformDeviceManager("ps4") as PS4DeviceManager;

            if (devMgr != null)
            {
                foreach (var item in devMgr.UserDeviceSettings.Values)
                {
                    // Values that are not Dictionary<string, object> are skipped by
                    // AddExistingDevice.
                    AddExistingDevice(_stack, item as Dictionary<string, object>);
                }
            }
        }

        private void AddDevice()
        {
            StackPanel _stack = m_editorWindow.FindGadget<StackPanel>("device_stack");
            if (_stack == null)
            {
                return;
            }

            List<IGadget> _gadgets = m_ide.WindowManager.CreateLayout("PS4DeviceGadget");
            // This assumes the row layout's first gadget is a Grid; there is no check.
            Grid _row = _gadgets[0] as Grid;

            AddToPanel(_stack, _row);
        }

        private void AddExistingDevice(StackPanel _stack, object _target)
        {
            Dictionary<string, object> _dict = _target as Dictionary<string, object>;

            if (_dict == null)
            {
                return;
            }

            if (_stack == null)
            {
                return;
            }

            List<IGadget> _gadgets = m_ide.WindowManager.CreateLayout("PS4DeviceGadget");
            Grid _row = _gadgets[0] as Grid;

            AddToPanel(_stack, _row);

            TextBox _tbDisplayName = _row.FindGadget<TextBox>("displayname");
            TextBox _tbHost = _row.FindGadget<TextBox>("hostname");
            TextBox _tbUser = _row.FindGadget<TextBox>("username");
            PasswordTextBox _tbPass = _row.FindGadget<PasswordTextBox>("password");


            // The displayname, hostname, username and encrypted_password keys are read with the
            // indexer, so an entry missing any of them throws KeyNotFoundException.
            if (_dict["displayname"] != null)
            {
                _tbDisplayName.Text = _dict["displayname"] as string;
            }
            if (_dict["hostname"] != null)
            {
                _tbHost.Text = _dict["hostname"] as string;
            }
            if (_dict["username"] != null)
            {
                _tbUser.Text = _dict["username"] as string;
            }
            // When a plain "password" entry is present, it is encrypted into "encrypted_password"
            // and removed. This changes the same dictionary the manager holds, e.g.
            // {"password":"abc"} becomes {"encrypted_password":Encrypt("abc")}.
            if ((_dict.ContainsKey("password")) && _dict["password"] != null)
            {
                var p = _dict["password"] as string;

                _dict["encrypted_password"] = EncryptionUtil.Encrypt(p, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                _dict.Remove("password");
            }
            // The stored value is decrypted with the current user's salt so the row shows the
            // plain password.
            if (_dict["encrypted_password"] != null)
            {
                var ep = _dict["encrypted_password"] as string;
                _tbPass.Text = EncryptionUtil.Decrypt(ep, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            }
        }

        /// <summary>
        /// Adds the row to the stack and wires its buttons. Remove only drops the row from the
        /// window, and the manager's settings change at OnCloseBegin. The "check" button is
        /// optional; "remove" is not null-checked.
        /// </summary>
        private void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
        {
            _stack.AddChildGadget(_targetGadget);
            _targetGadget.FindGadget<Button>("remove").OnButtonClick.DoEveryTime(() =>
            {
                _stack.RemoveGadget(_targetGadget);
                _targetGadget.Destroy();
            });
            var CheckButton = _targetGadget.FindGadget<Button>("check");
            if(CheckButton != null)
            {
                CheckButton.OnButtonClick.DoEveryTime(() =>
                {
                    TestConnection(_targetGadget);
                });
            }
        }

        private void TestConnection(GUIBase _targetGadget)
        {
            TextBox _tbHost = _targetGadget.FindGadget<TextBox>("hostname");
            TextBox _tbUser = _targetGadget.FindGadget<TextBox>("username");
            PasswordTextBox _tbPass = _targetGadget.FindGadget<PasswordTextBox>("password");

            // All three boxes must be found; otherwise no test is run.
            if (_tbHost != null && _tbUser != null && _tbPass != null)
            {
                TestConnection(_tbHost.Text, _tbUser.Text, _tbPass.Text);
            }
        }

        /// <summary>
        /// Runs synchronously and blocks the calling thread until plink exits. The progress bar
        /// starts at 0 and is completed at the end.
        /// </summary>
        private void TestConnection(string _host, string _user, string _pass)
        {
            m_ide.WindowManager.UpdateProgressBar("checking_device", 0);

            Process process = new Process();
            process.StartInfo.FileName = MacroExpansion.Expand("${runtimeLocation}/bin/putty/plink.exe");
            process.StartInfo.ArgumentList.Add("-pw");
            // A null password is passed as an empty argument.
            process.StartInfo.ArgumentList.Add(_pass ?? string.Empty);
            process.StartInfo.ArgumentList.Add(_user + "@" + _host);
            // The remote command echoes "hello world", and success is judged only by finding that
            // phrase in the output.
            process.StartInfo.ArgumentList.Add("echo");
            process.StartInfo.ArgumentList.Add("hello");
            process.StartInfo.ArgumentList.Add("world");
            process.StartInfo.RedirectStandardOutput = true;
            // Stdin is redirected so that one "y" can be sent and the stream then closed, leaving
            // the process no further input to wait on.
            process.StartInfo.RedirectStandardInput = true;

            process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;


            process.Start();
            process.StandardInput.WriteLine("y");
            process.StandardInput.Flush();
            process.StandardInput.Close();
             
            using (StreamReader sr = process.StandardOutput)
            {
                // ReadToEnd blocks until the process closes its output. Any output without the
                // phrase, including none at all, is reported as a failure.
                if (sr.ReadToEnd().Contains("hello world"))
                {
                    StudioConsole.Write(eOutputStream.Output, "Connection successful!" + Environment.NewLine);
                }
                else
                {
                    StudioConsole.Write(eOutputStream.Output, "Connection to host " + _host + " failed!" + Environment.NewLine);
                }
            }

            // The loop polls until the process has exited so it is not disposed while still
            // running.
            while (!process.HasExited)
            {
                Thread.Sleep(1);
            }
            process.Dispose();

            m_ide.WindowManager.CompleteProgressBar("checking_device");
        }

        private void ClearKeys()
        {
            // This preference controls whether CmdProcess echoes the command line it runs.
            bool verboseOutput = PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCommandsInCompileWindow", false);

            CmdProcess _putty = new CmdProcess("${runtimeLocation}/bin/putty/putty.exe", "-cleanup", eOutputStream.Output, verboseOutput);
            // Started asynchronously, so the window is not blocked while putty runs.
            _putty.RunAsync(true);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records that disposal happened; no resources are released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~PS4DeviceEditor()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// Lists a fixed "Default" device plus one user device for each display name stored in
    /// UserDeviceSettings.
    /// </summary>
    class PS4DeviceManager : IPlatformDeviceManager
    {
        /// <summary>
        /// Maps each display name to that row's field dictionary. Load replaces it wholesale, and
        /// Save returns this same object.
        /// </summary>
        internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();

        public string DefaultSelectedDevice
        {
            get
            {
                return "Default";
            }
        }

        /// <summary>
        /// Starts as "Default". The setter accepts any value without checking it against the device
        /// lists.
        /// </summary>
        private string mSelectedDevice = "Default";

        public string SelectedDevice
        {
            get
            {
                return mSelectedDevice;
            }
            set
            {
                mSelectedDevice = value;
            }
        }

        /// <summary>
        /// The build uses the selected name unchanged.
        /// </summary>
        public string BuildSelectedDeviceName
        {
            get
            {
                return this.SelectedDevice;
            }
        }

        public List<string> DefaultDevices
        {
            get
            {
                // A new single-entry list is built on each access.
                return new List<string>() { "Default" };
            }
        }

        public List<string> UserDevices
        {
            get
            {
                 // Returns a snapshot of the keys, so later edits to the settings do not change a
                 // list already returned.
                 return UserDeviceSettings.Keys.ToList();
            }
        }

        public void DevicesChanged()
        {
        }

        public void EditDevices()
        {
            // Opens the editor by running the "ps4_device_editor" command.
            Command.execute("ps4_device_editor");
        }

        public Dictionary<string, object> Save()
        {
            // Returns the live dictionary, so any change made after Save shows up in what was
            // returned.
            return this.UserDeviceSettings;
        }

        public void Load(Dictionary<string, object> _data)
        {
            // Keeps the passed reference. A null argument would make UserDevices throw on its next
            // read.
            this.UserDeviceSettings = _data;
        }
    }
}
