/*
 * Manages one shared editor window for the user's WASM devices. The window opens either straight
 * from a module activation or, on layout restore, only once the whole layout has been rebuilt. It
 * is filled with one row per stored device, and the rows are written back to the wasm platform
 * device manager when the window starts to close. The window reference is static, so a second
 * activation focuses the open window and deactivates itself. Passwords are stored encrypted with
 * the current user's salt and are decrypted only into the password boxes. Each row can test an SSH
 * login through plink, and a clear button runs putty's cleanup.
 */
using SolbeTec.GUI;
using SolbeTec.Plugins.Attributes;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using SolbeTec.Core.Utils.Preferences;
using Process = System.Diagnostics.Process;
using System;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    [ModuleName("WASM Device Editor", "Allows management of devices for each platform")]
    class WASMDeviceEditor : IModule, IDisposable
    {
        /// <summary>
        /// Static so every module instance sees the same window; non-null means an editor is open,
        /// and OnDestroyed sets it back to null.
        /// </summary>
        private static Window m_editorWindow = null;

        private bool disposed = false;

        public ModulePackage Package
        {
            get { return m_ide; }
        }
        private ModulePackage m_ide = null;
        
        public void Initialise(ModulePackage _ide)
        {
            // A repeat activation builds nothing: this instance deactivates itself and the
            // existing window is brought forward instead.
            if (m_editorWindow != null)
            {
                PluginManager.DeactivateModule(this.GetType(), this);
                _ide.WindowManager.SetFocus(m_editorWindow);
                _ide.WindowManager.PanToGadget(m_editorWindow);
                return;
            }

            m_ide = _ide;

            // A first parameter that is an XmlNode defers opening to LoadProjectLayout; any other
            // first parameter, or an empty array, opens at once, while a null Params opens
            // nothing.
            if (_ide.Params != null)
            {
                if (_ide.Params.Length > 0)
                {
                    XmlNode layoutNode = _ide.Params[0] as XmlNode;
                    if (layoutNode != null)
                    {
                        LoadProjectLayout(layoutNode);
                        return;
                    }
                }

                OpenEditor();
            }
        }

        /// <summary>
        /// Throws unless the "PS4DeviceEditor" layout yields exactly one Window, so a bad layout
        /// never leaves a half-wired editor.
        /// </summary>
        Window OpenEditor()
        {
            // create the gadgets involved in the window
            List<IGadget> gadgetlist = m_ide.WindowManager.CreateLayout("PS4DeviceEditor");

            // make sure it has been loaded ok
            if (gadgetlist == null || gadgetlist.Count != 1 || !(gadgetlist[0] is Window))
            {
                throw new System.Exception();
            }

            // and then assign the new window in
            if (m_editorWindow == null)
            {
                m_editorWindow = gadgetlist[0] as Window;
                m_ide.WindowManager.AddWindow(m_editorWindow);
                // Clearing the static here is what lets the next activation create a fresh window.
                m_editorWindow.OnDestroyed += (GUIBase _) => OnDestroyed();
                m_editorWindow.OnCloseBegin += OnCloseBegin;
                Button but1 = m_editorWindow.FindGadget<Button>("add", true);
                Button but2 = m_editorWindow.FindGadget<Button>("clear", true);
                
                // Either button may be absent from the layout; a missing one is simply not wired.
                if (but1 != null)
                    but1.OnButtonClick += AddDevice;
                if (but2 != null)
                    but2.OnButtonClick += ClearKeys;
                UpdateList();
            }

            m_ide.WindowManager.SetFocus(m_editorWindow);
            m_ide.WindowManager.PanToGadget(m_editorWindow);
            return m_editorWindow;
        }

        void OnDestroyed()
        {
            m_editorWindow = null;
            PluginManager.DeactivateModule(this.GetType(), this);
        }

        /// <summary>
        /// Rebuilds the stored device set entirely from the rows now in the panel, so rows removed
        /// in the editor disappear from storage, then persists through User.DeviceManager.Save. If
        /// the wasm manager or the panel cannot be found, nothing is changed or saved.
        /// </summary>
        void OnCloseBegin()
        {
            WASMDeviceManager devmgr = User.DeviceManager.GetPlatformDeviceManager("wasm") as WASMDeviceManager;
            StackPanel panel = m_editorWindow.FindGadget<StackPanel>("device_stack");

            if (devmgr != null && panel != null)
            {
                // Cleared first so the saved set mirrors the panel exactly rather than merging
                // with old entries.
                devmgr.UserDeviceSettings.Clear();

                foreach (GUIBase gadget in panel.StackedGadgets)
                {
                    TextBox displayname = gadget.FindGadget<TextBox>("displayname");
                    TextBox hostname = gadget.FindGadget<TextBox>("hostname");
                    TextBox username = gadget.FindGadget<TextBox>("username");
                    PasswordTextBox password = gadget.FindGadget<PasswordTextBox>("password");

                    var deviceinfo = new Dictionary<string, object>();
                    deviceinfo["displayname"] = displayname.Text;
                    deviceinfo["hostname"] = hostname.Text;
                    deviceinfo["username"] = username.Text;
                    deviceinfo["encrypted_password"] = EncryptionUtil.Encrypt(password.Text, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);

                    // The display name is the dictionary key; a later row with the same name
                    // replaces the earlier one.
                    if (!string.IsNullOrEmpty(displayname.Text))
                        devmgr.UserDeviceSettings[displayname.Text] = deviceinfo;
                }
                User.DeviceManager.Save();
            }
        }

        /// <summary>
        /// Does nothing when no editor is open.
        /// </summary>
        [Function("close_wasm_device_editor", "close_project_layout", "Close WASM device editor", "function", null)]
        public void close_device_editor()
        {
            if (m_editorWindow != null)
                m_editorWindow.Close(eWindowCloseReason.ForceClosed);
        }

        /// <summary>
        /// Writes an empty WASMDeviceEditor marker element; LoadProjectLayout checks for this same
        /// element name to reopen the editor.
        /// </summary>
        void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            var deviceeditor_close = _xmlDoc.CreateElement("WASMDeviceEditor");
            _layoutNode.AppendChild(deviceeditor_close);
        }

        /// <summary>
        /// Called right after OpenEditor during a layout restore; the marker element written by
        /// SaveLayout carries no further state to apply.
        /// </summary>
        public void RestoreLayout(XmlNode _layoutNode)
        {
        }

        /// <summary>
        /// Acts only on an element named WASMDeviceEditor. Opening waits for
        /// IDE.OnCompleteLayoutRestore so the window is built after the rest of the layout exists;
        /// if the project closes first, the OnProjectClosed handler unhooks the pending callback so
        /// the editor does not open for a closed project.
        /// </summary>
        void LoadProjectLayout(XmlNode _layoutNode)
        {
            var deviceeditor_close = _layoutNode as XmlElement;
            if (deviceeditor_close != null && deviceeditor_close.LocalName == "WASMDeviceEditor")
            {
                // when the layout has been restored
                Action onCompleteRestore = null;
                onCompleteRestore = () =>
                {
                    IDE.OnCompleteLayoutRestore.RemoveThis();
                    onCompleteRestore = null;
                    OpenEditor();

                    // and then we restore the device editor's layout
                    RestoreLayout(_layoutNode);
                };

                // hook these two callbacks into it
                IDE.OnCompleteLayoutRestore += onCompleteRestore;
                IDE.OnProjectClosed += () =>
                {
                    IDE.OnProjectClosed.RemoveThis();
                    if (onCompleteRestore != null)
                    {
                        IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                        onCompleteRestore = null;
                    }
                };
            }
        }

        /// <summary>
        /// Removes all rows and recreates one per stored entry, in dictionary enumeration order.
        /// With no panel found, AddExistingDevice returns early for each entry, so no rows are
        /// shown.
        /// </summary>
        void UpdateList()
        {
            StackPanel panel = m_editorWindow.FindGadget<StackPanel>("device_stack");
            panel?.RemoveStackedGadgets(true);
            WASMDeviceManager devmgr = User.DeviceManager.GetPlatformDeviceManager("wasm") as WASMDeviceManager;
            if (devmgr != null)
            {
                foreach (var target in devmgr.UserDeviceSettings.Values)
                    AddExistingDevice(panel, target);
            }
        }

        void AddDevice()
        {
            StackPanel panel = m_editorWindow.FindGadget<StackPanel>("device_stack");
            if (panel == null)
                return;

            // A new row starts blank and reaches the stored settings only when the window closes
            // and the row has a non-empty display name.
            Grid targetgrid = m_ide.WindowManager.CreateLayout("WASMDeviceGadget")[0] as Grid;
            AddToPanel(panel, targetgrid);
        }

        /// <summary>
        /// Entries that are not Dictionary&lt;string, object&gt;, or a missing stack, are skipped
        /// without adding a row.
        /// </summary>
        void AddExistingDevice(StackPanel _stack, object _target)
        {
            Dictionary<string, object> deviceinfo = _target as Dictionary<string, object>;
            if (deviceinfo == null)
                return;
            if (_stack == null)
                return;
            Grid targetgrid = m_ide.WindowManager.CreateLayout("WASMDeviceGadget")[0] as Grid;
            AddToPanel(_stack, targetgrid);
            TextBox displayname = targetgrid.FindGadget<TextBox>("displayname");
            TextBox hostname = targetgrid.FindGadget<TextBox>("hostname");
            TextBox username = targetgrid.FindGadget<TextBox>("username");
            PasswordTextBox password = targetgrid.FindGadget<PasswordTextBox>("password");
            
            // The indexer throws when a key is absent, so each stored entry must hold displayname,
            // hostname and username, plus encrypted_password unless a plain password entry
            // supplies it below.
            if (deviceinfo["displayname"] != null)
                displayname.Text = deviceinfo["displayname"] as string;
            if (deviceinfo["hostname"] != null)
                hostname.Text = deviceinfo["hostname"] as string;
            if (deviceinfo["username"] != null)
                username.Text = deviceinfo["username"] as string;

            // A plain "password" entry is encrypted into "encrypted_password" and removed, which
            // changes the stored dictionary in place so the next save keeps only the encrypted
            // form.
            if (deviceinfo.ContainsKey("password") && deviceinfo["password"] != null)
            {
                string encoded = deviceinfo["password"] as string;
                deviceinfo["encrypted_password"] = EncryptionUtil.Encrypt(encoded, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                deviceinfo.Remove("password");
            }

            if (deviceinfo["encrypted_password"] != null)
            {
                string encoded = deviceinfo["encrypted_password"] as string;
                password.Text = EncryptionUtil.Decrypt(encoded, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            }
        }

        /// <summary>
        /// The remove button is required by this code (it is used without a null check); the check
        /// button is optional. Removing destroys the row, so OnCloseBegin no longer sees it.
        /// </summary>
        void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
        {
            _stack.AddGadget(_targetGadget);
            Button removebutton = _targetGadget.FindGadget<Button>("remove");
            removebutton.OnButtonClick += () =>
            {
                _stack.RemoveGadget(_targetGadget);
                _targetGadget.Destroy();
            };
            Button checkbutton = _targetGadget.FindGadget<Button>("check");
            if (checkbutton != null)
            {
                checkbutton.OnButtonClick += () =>
                {
                    TestConnection(_targetGadget);
                };
            }
        }

        void TestConnection(GUIBase _targetGadget)
        {
            TextBox hostname = _targetGadget.FindGadget<TextBox>("hostname");
            TextBox username = _targetGadget.FindGadget<TextBox>("username");
            PasswordTextBox password = _targetGadget.FindGadget<PasswordTextBox>("password");
            // Tests only when all three boxes are present in the row.
            if (hostname != null && username != null && password != null)
                TestConnection(hostname.Text, username.Text, password.Text);
        }

        /// <summary>
        /// Runs plink to log in as user@host with the given password and remote command "echo hello
        /// world"; the connection counts as working only if that text comes back. Runs on the
        /// calling thread and blocks until plink exits, with the "checking_device" progress bar
        /// open throughout.
        /// </summary>
        void TestConnection(string _host, string _user, string _pass)
        {
            m_ide.WindowManager.UpdateProgressBar("checking_device", 0.0f);

            Process process = new Process();
            process.StartInfo.FileName = MacroExpansion.Expand("${runtimeLocation}/bin/putty/plink.exe");
            process.StartInfo.ArgumentList.Add("-pw");
            process.StartInfo.ArgumentList.Add(_pass ?? string.Empty);
            process.StartInfo.ArgumentList.Add(_user + "@" + _host);
            process.StartInfo.ArgumentList.Add("echo");
            process.StartInfo.ArgumentList.Add("hello");
            process.StartInfo.ArgumentList.Add("world");

            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // Answers "y" to a prompt plink may raise before running the command, such as
            // accepting an unknown host key; input is then closed so plink never waits on more.
            process.StandardInput.WriteLine("y");
            process.StandardInput.Flush();
            process.StandardInput.Close();

            using (System.IO.StreamReader stream = process.StandardOutput)
            {
                // ReadToEnd returns only once plink closes its output, so the whole reply is read
                // before the check.
                string result = stream.ReadToEnd();
                if (result.Contains("hello world"))
                    StudioConsole.Write(eOutputStream.Output, "Connection successful!" + Environment.NewLine);
                else
                    StudioConsole.Write(eOutputStream.Output, "Connection to host " + _host + " failed!" + Environment.NewLine);
            }

            // Polls every millisecond until plink has exited, so Dispose is not called on a
            // running process.
            while (!process.HasExited)
            {
                Thread.Sleep(1);
            }

            process.Dispose();

            m_ide.WindowManager.CompleteProgressBar("checking_device");
        }
        
        /// <summary>
        /// Starts putty with -cleanup without waiting for it; its output goes to the Output stream,
        /// and the command line is echoed only if ShowCommandsInCompileWindow is set (default
        /// false).
        /// </summary>
        void ClearKeys()
        {
            bool showCommands = PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCommandsInCompileWindow", false);
            CmdProcess proc = new CmdProcess("${runtimeLocation}/bin/putty/putty.exe", "-cleanup",
                    eOutputStream.Output, showCommands, null, null);

            proc.RunAsync();
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the flag, once; later calls and the finalizer path have no further effect.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        ~WASMDeviceEditor()
        {
            Dispose(false);
        }

        #endregion
    }
}
