/*
 * Provides an editor window for the PS5 device list held by the platform device manager, where the
 * user can add, remove and test entries and clear PuTTY's stored data. Initialise either opens the
 * window directly or, when given a layout node, waits for the IDE's layout restore to finish
 * before opening it. The window is held in a static field, so only one editor exists at a time and
 * a later activation just refocuses it. Rows are built from the manager's stored entries when the
 * window opens. When the window begins closing, the manager's entries are rebuilt from the rows
 * and saved.
 */
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    [ModuleName("PS5 Device Editor", "Allows management of devices for each platform")]
    internal class PS5DeviceEditor : IModule, IDisposable
    {
        /// <summary>
        /// Module Package Interface - Typically stored for later use
        /// </summary>
        private ModulePackage m_ide;
        public ModulePackage Package { get { return m_ide; } }

        /// <summary>
        /// Editor window
        /// </summary>
        private static Window m_editorWindow;

        /// <summary>
        /// Initialises the IDE module
        /// </summary>
        /// <param name="_ide">A link to the IDE. This can be used to query other modules</param>
        public void Initialise(ModulePackage _ide)
        {
            // An already open window takes priority. This new instance is deactivated and the
            // existing window is focused and panned to, using the passed package because m_ide has
            // not been set on this instance.
            if (m_editorWindow != null)
            {
                PluginManager.DeactivateModule(GetType(), this);
                _ide.WindowManager.SetFocus(m_editorWindow, true);
                _ide.WindowManager.PanToGadget(m_editorWindow);
                return;
            }

            m_ide = _ide;
            // With no Params at all, nothing is opened. A first parameter that is an XmlNode means
            // a saved layout is being restored, so LoadProjectLayout opens the editor later. Any
            // other parameters open the editor straight away.
            if (_ide.Params != null)
            {
                if (_ide.Params.Length > 0)
                {
                    XmlNode node = _ide.Params[0] as XmlNode;
                    if (node != null)
                    {
                        LoadProjectLayout(node);
                        return;
                    }
                }

                OpenEditor();
            }
        }

        private Window OpenEditor()
        {
            // The "PS5DeviceEditor" layout must produce exactly one gadget, and that gadget must
            // be a Window; anything else throws.
            List<IGadget> gadgets = m_ide.WindowManager.CreateLayout("PS5DeviceEditor");
            if (gadgets == null || gadgets.Count != 1 || !(gadgets[0] is Window))
            {
                throw new Exception();
            }

            // Event wiring and list population happen only when no editor window is held yet, so
            // handlers are attached once per window.
            if (m_editorWindow == null)
            {
                m_editorWindow = gadgets[0] as Window;
                
                m_ide.WindowManager.AddWindow(m_editorWindow, false, false);
                m_editorWindow.OnDestroyed += _ =>
                {
                    OnDestroyed();
                };
                // OnCloseBegin writes the rows back to the manager while the window's gadgets
                // still exist to be read.
                m_editorWindow.OnCloseBegin += OnCloseBegin;
                
                var addButton = m_editorWindow.FindGadget<Button>("add");
                var clearButton = m_editorWindow.FindGadget<Button>("clear");
                if (addButton != null)
                {
                    addButton.OnButtonClick += AddDevice;               
                }
                if (clearButton != null)
                {
                    clearButton.OnButtonClick += ClearKeys;
                }

                
                // Fills the stack from the stored entries only after the button handlers are
                // wired.
                UpdateList();
            }

            m_ide.WindowManager.SetFocus(m_editorWindow, true);
            m_ide.WindowManager.PanToGadget(m_editorWindow);

            return m_editorWindow;
        }

        /// <summary>
        /// Invoked when the editor gets destroyed
        /// </summary>
        private void OnDestroyed()
        {
            // Clearing the shared field before deactivating lets the next Initialise open a fresh
            // window instead of refocusing a destroyed one.
            m_editorWindow = null;
            PluginManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// Invoked when the editor starts closing
        /// </summary>
        private void OnCloseBegin()
        {
            // The manager is looked up by the "ps5" key. If it is not a PS5DeviceManager or the
            // stack is missing, nothing is cleared, written or saved.
            PS5DeviceManager manager = (User.DeviceManager.GetPlatformDeviceManager("ps5")) as PS5DeviceManager;
            StackPanel devicePanel = m_editorWindow.FindGadget<StackPanel>("device_stack");
            if (manager != null && devicePanel != null)
            {
                // The settings are rebuilt from the visible rows only. Rows with an empty display
                // name are dropped. When two rows share a display name, the later row replaces the
                // earlier one.
                manager.UserDeviceSettings.Clear();
                foreach (var gadget in devicePanel.StackedGadgets)
                {
                    TextBox _displayName = gadget.FindGadget<TextBox>("displayname");
                    TextBox _hostName = gadget.FindGadget<TextBox>("hostname");
                    TextBox _userName = gadget.FindGadget<TextBox>("username");
                    PasswordTextBox _password = gadget.FindGadget<PasswordTextBox>("password");

                    var device = new Dictionary<string, object>();
                    device["displayname"] = _displayName.Text;
                    device["hostname"] = _hostName.Text;
                    device["username"] = _userName.Text;                    
                    // Only the password encrypted with the current user's salt goes into the
                    // entry; the plain text is not stored.
                    device["encrypted_password"] = EncryptionUtil.Encrypt(_password.Text, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);

                    if (!string.IsNullOrEmpty(_displayName.Text))
                    { 
                        manager.UserDeviceSettings[_displayName.Text] = device;
                    }
                }

                // Persists through the user-level device manager once the dictionary has been
                // fully rebuilt.
                User.DeviceManager.Save();
            }

        }


        /**************************************************************************************************\
										EXPORTED FUNCTIONS
		\**************************************************************************************************/

        [Function("close_ps5_device_editor", "close_project_layout", "Close PS5 device editor")]
        public void close_device_editor()
        {
            // Does nothing when no editor is open.
            if (m_editorWindow != null)
            {
                m_editorWindow.Close(eWindowCloseReason.CodeInvoked);
            }
        }

        private void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            XmlElement wsNode = _xmlDoc.CreateElement("PS5DeviceEditor");
            _layoutNode.AppendChild(wsNode);
        }

        public void RestoreLayout(XmlNode _layoutNode)
        {

        }

        private void LoadProjectLayout(XmlNode _layoutNode)
        {
            // if the layout we're loading has a root PS5DeviceEditor node, then restore
            XmlElement e = _layoutNode as XmlElement;
            // Layout nodes with any other root name are ignored, and the editor is not opened for
            // them.
            if (e != null && e.LocalName == "PS5DeviceEditor")
            {
                // Open the editor once the layout restore completes
                Action onCompleteRestore = null;
                // One-shot handler: it unregisters itself and nulls the captured variable, which
                // tells the project-closed handler there is nothing left to unhook.
                onCompleteRestore = () =>
                {
                    IDE.OnCompleteLayoutRestore.RemoveThis();
                    onCompleteRestore = null;
                    OpenEditor();
                    RestoreLayout(_layoutNode);
                };
                IDE.OnCompleteLayoutRestore += onCompleteRestore;

                // Tab onto IDE handling
                IDE.OnProjectClosed += () =>
                {
                    IDE.OnProjectClosed.RemoveThis();
                    // If the project closes before the restore completes, the pending open is
                    // cancelled so the editor does not appear for a closed project. The
                    // project-closed handler removes itself in either case.
                    if (onCompleteRestore != null)
                    {
                        IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                        onCompleteRestore = null;
                    }                    
                };
            }

        }

        private void UpdateList()
        {
            // Remove all from the list
            var editorContent = m_editorWindow.FindGadget<StackPanel>("device_stack");
            // Existing rows are removed first so reopening never duplicates entries. When the
            // stack is absent, AddExistingDevice skips every entry.
            editorContent?.RemoveStackedGadgets(true);

            // Rebuild from active database
            PS5DeviceManager manager = (User.DeviceManager.GetPlatformDeviceManager("ps5")) as PS5DeviceManager;

            if (manager != null)
            {
                // Values are stored as object; only those that are Dictionary<string, object>
                // become rows.
                foreach (var device in manager.UserDeviceSettings.Values)
                {
                    AddExistingDevice(editorContent, device);
                }
            }
        }

        private void AddDevice()
        {
            // Adds a blank row from the "PS5DeviceGadget" layout. The entry reaches the manager
            // only when the window closes with a non-empty display name in that row.
            StackPanel devicePanel = m_editorWindow.FindGadget<StackPanel>("device_stack");
            if (devicePanel == null)
            {
                return;
            }
           
            Grid newDevice = m_ide.WindowManager.CreateLayout("PS5DeviceGadget")[0] as Grid;            
            AddToPanel(devicePanel, newDevice);
        }

        private void AddExistingDevice(StackPanel _stack, object _target)
        {
            var device = _target as Dictionary<string, object>;
            if (device == null)
            {
                return;
            }
            if (_stack == null)
            {
                return;
            }

            Grid newDevice = m_ide.WindowManager.CreateLayout("PS5DeviceGadget")[0] as Grid;
           
            AddToPanel(_stack, newDevice);

            TextBox _displayName = newDevice.FindGadget<TextBox>("displayname");
            TextBox _hostName = newDevice.FindGadget<TextBox>("hostname");
            TextBox _userName = newDevice.FindGadget<TextBox>("username");
            PasswordTextBox _password = newDevice.FindGadget<PasswordTextBox>("password");

            if (device["displayname"] != null)
            {
                _displayName.Text = device["displayname"] as string;
            }
            if (device["hostname"] != null)
            {
                _hostName.Text = device["hostname"] as string;
            }
            if (device["username"] != null)
            {
                _userName.Text = device["username"] as string;
            }
            // Entries that still carry a plain "password" are converted in place. For example,
            // {"password": "abc"} gains an "encrypted_password" holding "abc" encrypted with the
            // user's salt and loses its "password" key. The check below then decrypts that value
            // back into the password box. The change is made to the dictionary object held by the
            // manager.
            if (device.ContainsKey("password") && device["password"] != null)
            {
                var password = device["password"] as string;
                device["encrypted_password"] = EncryptionUtil.Encrypt(password, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                device.Remove("password");
            }
            if (device["encrypted_password"] != null)
            {
                var password = device["encrypted_password"] as string;
                _password.Text = EncryptionUtil.Decrypt(password, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            }

        }

        private void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
        {
            _stack.AddGadget(_targetGadget);

            var button = _targetGadget.FindGadget<Button>("remove");
           
            // The remove button detaches the row and destroys it. OnCloseBegin reads only rows
            // still in the stack, so the device drops out of the settings on the next close.
            button.OnButtonClick += () =>
            {
                _stack.RemoveGadget(_targetGadget);                
                (_targetGadget as GUI.Styles.GUIStyle).Destroy();
            };

            
            // The check button is optional in the row layout. When present, it tests the row's
            // current field values, even if they are unsaved.
            var check = _targetGadget.FindGadget<Button>("check");
            if (check != null)
            {
                check.OnButtonClick += () => { TestConnection(_targetGadget); };
            }
        }

        private void TestConnection(GUIBase _targetGadget)
        {
            TextBox _hostName = _targetGadget.FindGadget<TextBox>("hostname");
            TextBox _userName = _targetGadget.FindGadget<TextBox>("username");
            PasswordTextBox _password = _targetGadget.FindGadget<PasswordTextBox>("password");
            // If any of the three fields is missing from the row, no test runs.
            if (_hostName != null && _userName != null && _password != null)
            {
                TestConnection(_hostName.Text, _userName.Text, _password.Text);
            }
        }

        private void TestConnection(string _host, string _user, string _pass)
        {
            // The test runs synchronously on the calling thread, with a progress bar shown from
            // here until the process is disposed.
            m_ide.WindowManager.UpdateProgressBar("checking_device", 0);

			System.Diagnostics.Process process = new System.Diagnostics.Process();
			process.StartInfo.FileName = MacroExpansion.Expand("${runtimeLocation}/bin/putty/plink.exe");
            process.StartInfo.ArgumentList.Add("-pw");
            process.StartInfo.ArgumentList.Add(_pass ?? string.Empty);
            // Builds the login target in user@host form; the remaining arguments make the remote
            // side run echo hello world.
            process.StartInfo.ArgumentList.Add(_user + "@" + _host);
            process.StartInfo.ArgumentList.Add("echo");
            process.StartInfo.ArgumentList.Add("hello");
            process.StartInfo.ArgumentList.Add("world");
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;	
            process.Start();		
			// Answers a pending yes/no prompt on standard input, then closes it so plink sees end
			// of input and does not sit waiting for more while the output is read below.
			process.StandardInput.WriteLine( "y" );
			process.StandardInput.Flush();
			process.StandardInput.Close();
            using (var reader = process.StandardOutput)
            {
                string output = reader.ReadToEnd();

                // Success is judged only by the echoed text appearing on standard output. A bad
                // host, bad credentials or a refused prompt all give the same failure message.
                if (output.Contains("hello world"))
                {
                    StudioConsole.Write(eOutputStream.Output, "Connection successful!" + Environment.NewLine);
                }
                else
                {
                    StudioConsole.Write(eOutputStream.Output, "Connection to host " + _host + " failed!" + Environment.NewLine);
                }
            }

            // ReadToEnd returns at end of output, which can come before the process has exited, so
            // this polls until exit before disposing.
            while (!process.HasExited)
            {
                System.Threading.Thread.Sleep(1);
            }
            process.Dispose();
            m_ide.WindowManager.CompleteProgressBar("checking_device");
        }

        private void ClearKeys()
        {
            // The verbose flag reuses the preference for showing commands in the compile window.
            bool verbose = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCommandsInCompileWindow", false);

            // Runs PuTTY with -cleanup, which removes its saved data on this machine, including
            // cached host keys. The next connection test will therefore meet the host key prompt
            // again.
            var puttyProcess = new SolbeTec.Core.Utils.CmdProcess("${runtimeLocation}/bin/putty/putty.exe"
                                                                          , "-cleanup",                                                                    
                                                                          eOutputStream.Output,
                                                                          verbose);
            puttyProcess.RunAsync(true);
        }

        /**************************************************************************************************\
                                        IDISPOSABLE
        \**************************************************************************************************/

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only sets the flag; no resources are released here.
            if (!disposed)
            {              
                disposed = true;
            }
        }

        ~PS5DeviceEditor()
        {
            Dispose(false);
        }

    }
}
