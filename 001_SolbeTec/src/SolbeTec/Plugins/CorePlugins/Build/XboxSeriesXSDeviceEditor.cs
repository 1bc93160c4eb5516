/*
 * Provides one shared editor window for xboxseriesxs devices, held in a static field, so a second
 * activation of the module only focuses the open window and deactivates itself. Initialise opens
 * the window at once, or, when a saved layout element is passed, waits until the IDE finishes
 * restoring layouts. Rows in the window's device_stack are built from the platform device
 * manager's UserDeviceSettings. When the window starts closing, the rows are written back into
 * that dictionary with passwords kept only in encrypted form, and the user device settings are
 * saved. A check button on each row runs a blocking plink connection test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    [ModuleName("XboxSeriesXS Device Editor", "Allows management of devices for each platform")]
    class XboxSeriesXSDeviceEditor : IModule, IDisposable
    {
        /// <summary>
        /// Returns the package stored by Initialise; it stays null on an instance that found an
        /// editor already open, because that path returns before storing it.
        /// </summary>
        public ModulePackage Package { get { return m_ide; } }
        private ModulePackage m_ide;

        /// <summary>
        /// Static, so every instance of the module shares it: at most one editor window exists at a
        /// time, and non-null means one is open. Only OnDestroyed clears it.
        /// </summary>
        private static Window m_editorWindow = null;

        private bool disposed = false;

        public void Initialise(ModulePackage _ide)
        {
            // An editor is already open, so this new instance is deactivated and the existing
            // window is focused and panned into view instead of a second one being built.
            if (m_editorWindow != null)
            {
                PluginManager.DeactivateModule(GetType(), this);
                _ide.WindowManager.SetFocus(m_editorWindow);
                _ide.WindowManager.PanToGadget(m_editorWindow);
                return;
            }

            m_ide = _ide;

            // With null Params nothing opens. If the first parameter is an XmlNode, a layout is
            // being restored and opening is deferred; an empty array or any other first parameter
            // opens the editor now.
            if (_ide.Params != null)
            {
                XmlNode layoutNode = null;
                if (_ide.Params.Length > 0)
                {
                    layoutNode = _ide.Params[0] as XmlNode;
                }

                if (layoutNode != null)
                {
                    LoadProjectLayout(layoutNode);
                }
                else
                {
                    OpenEditor();
                }
            }
        }

        /// <summary>
        /// The layout must yield exactly one Window or an exception is thrown. The new window is
        /// adopted and wired only when none is open yet; either way the current window is focused
        /// and returned.
        /// </summary>
        private Window OpenEditor()
        {
            List<IGadget> panels = m_ide.WindowManager.CreateLayout("XboxSeriesXSDeviceEditor");
            if (panels == null || panels.Count != 1 || !(panels[0] is Window))
            {
                throw new Exception();
            }

            if (m_editorWindow == null)
            {
                m_editorWindow = panels[0] as Window;
                m_ide.WindowManager.AddWindow(m_editorWindow);
                // When the window is destroyed, the static reference is cleared and the module
                // deactivated, so the next activation builds a fresh window.
                m_editorWindow.OnDestroyed += (GUIBase _) => { OnDestroyed(); };
                // OnCloseBegin runs while the window begins closing and copies the rows back into
                // the device settings.
                m_editorWindow.OnCloseBegin += OnCloseBegin;

                Button addDevice = m_editorWindow.FindGadget<Button>("add");
                Button clearKeys = m_editorWindow.FindGadget<Button>("clear");

                // The add and clear buttons are optional in the layout; a missing one is left
                // unwired.
                if (addDevice != null)
                {
                    addDevice.OnButtonClick += AddDevice;
                }
                if (clearKeys != null)
                {
                    clearKeys.OnButtonClick += ClearKeys;
                }

                // Fills the rows from saved settings, once per window, after the handlers are
                // wired.
                UpdateList();
            }

            m_ide.WindowManager.SetFocus(m_editorWindow);
            m_ide.WindowManager.PanToGadget(m_editorWindow);

            return m_editorWindow;
        }

        /// <summary>
        /// Clearing the static reference here is what lets Initialise open a new editor later.
        /// </summary>
        private void OnDestroyed()
        {
            m_editorWindow = null;

            PluginManager.DeactivateModule(GetType(), this);
        }

        // Write UI contents to Config settings before close
        void OnCloseBegin()
        {
            // The manager is looked up by platform key each time. If it is not an
            // XboxSeriesXSDeviceManager, or the stack is missing, nothing is written or saved.
            XboxSeriesXSDeviceManager deviceManager = SolbeTec.User.DeviceManager.GetPlatformDeviceManager("xboxseriesxs") as XboxSeriesXSDeviceManager;
            StackPanel deviceStack = m_editorWindow.FindGadget<StackPanel>("device_stack");

            if (deviceManager != null && deviceStack != null)
            {
                // The settings are rebuilt from scratch, so a device whose row was removed in the
                // window is dropped from the saved data.
                deviceManager.UserDeviceSettings.Clear();

                // Each row must contain displayname, hostname and username text boxes. The
                // password box is optional, and its value is saved only when the box is present.
                foreach (GUIBase gadget in deviceStack.StackedGadgets)
                {
                    TextBox displayname = gadget.FindGadget<TextBox>("displayname");
                    TextBox hostname = gadget.FindGadget<TextBox>("hostname");
                    TextBox username = gadget.FindGadget<TextBox>("username");
                    PasswordTextBox password = gadget.FindGadget<PasswordTextBox>("password");

                    Dictionary<string, object> toSave = new Dictionary<string, object>();
                    toSave["displayname"] = displayname.Text;
                    toSave["hostname"] = hostname.Text;
                    toSave["username"] = username.Text;
                    if (password != null)
                    {
                        toSave["password"] = password.Text;
                    }

                    //Checks if password field has data (and no encrypted password)
                    if (toSave.ContainsKey("password") && toSave["password"] != null)
                    {
                        string tempPassword = toSave["password"] as string;

                        // The plain password is replaced by an encrypted_password entry made with
                        // the current user's salt, and the plain key is removed next.
                        // AddExistingDevice decrypts it with the same salt.
                        toSave["encrypted_password"] = SolbeTec.Core.Utils.EncryptionUtil.Encrypt(
                            tempPassword,
                            SolbeTec.Core.Utils.eEncryptionApproach.Password,
                            SolbeTec.IDE.CurrentUser.EncryptionSalt);

                        toSave.Remove("password");
                    }

                    //Prevents double encryption or decryption at load, due to the passive nature of the systems
                    if (toSave.ContainsKey("encrypted_password") && toSave["encrypted_password"] != null)
                    {
                        SolbeTec.Core.Utils.EncryptionUtil.Decrypt(
                            toSave["encrypted_password"] as string,
                            SolbeTec.Core.Utils.eEncryptionApproach.Password,
                            SolbeTec.IDE.CurrentUser.EncryptionSalt);
                    }


                    // Rows with an empty display name are not saved. The display name is the key,
                    // so a later row with the same name replaces the earlier one.
                    if (!string.IsNullOrEmpty(displayname.Text))
                    {
                        // For example, rows named Kit1, an empty one and Kit2 leave two entries,
                        // keyed Kit1 and Kit2.
                        deviceManager.UserDeviceSettings[displayname.Text] = toSave;
                    }
                }
                
                // Persists the whole user device configuration after the dictionary is refilled;
                // skipped when the manager or stack lookup failed.
                SolbeTec.User.DeviceManager.Save();
            }
        }

        [Function("close_xboxseriesxs_device_editor", "close_project_layout", "Close XboxSeriesXS device editor", "function")]
        public void close_device_editor()
        {
            // Does nothing when no editor is open.
            if (m_editorWindow != null)
            {
                m_editorWindow.Close(eWindowCloseReason.Forced);
            }
        }

        /// <summary>
        /// Writes an empty XboxSeriesXSDeviceEditor element, the element name that
        /// LoadProjectLayout checks for.
        /// </summary>
        private void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            XmlElement root = _xmlDoc.CreateElement("XboxSeriesXSDeviceEditor");

            _layoutNode.AppendChild(root);
        }

        public void RestoreLayout(XmlNode _layoutNode)
        {
        }

        private void LoadProjectLayout(XmlNode _layoutNode)
        {
            // Only an element with this local name is acted on; anything else is ignored and no
            // editor opens.
            if (_layoutNode is XmlElement layoutElement && layoutElement.LocalName == "XboxSeriesXSDeviceEditor")
            {
                Action onCompleteRestore = null;
                // One-shot handler: it unsubscribes itself and nulls the local before opening the
                // editor, so the project-closed handler below can tell it has already run.
                onCompleteRestore = () =>
                {
                    IDE.OnCompleteLayoutRestore.RemoveThis();
                    onCompleteRestore = null;

                    OpenEditor();
                    RestoreLayout(_layoutNode);
                };
                IDE.OnCompleteLayoutRestore += onCompleteRestore;

                // If the project closes before layout restore completes, the pending open is
                // unsubscribed. This handler also removes itself, so it fires once.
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
        /// Removes all existing rows first, then adds one row per saved entry in the order the
        /// dictionary enumerates its values. Without a stack, AddExistingDevice returns without
        /// adding anything.
        /// </summary>
        void UpdateList()
        {
            StackPanel deviceStack = m_editorWindow.FindGadget<StackPanel>("device_stack");

            deviceStack?.RemoveStackedGadgets(true);

            XboxSeriesXSDeviceManager deviceManager = SolbeTec.User.DeviceManager.GetPlatformDeviceManager("xboxseriesxs") as XboxSeriesXSDeviceManager;

            if (deviceManager != null)
            {
                foreach(object value in deviceManager.UserDeviceSettings.Values)
                {
                    AddExistingDevice(deviceStack, value);
                }
            }
        }

        /// <summary>
        /// Adds one blank row from the XboxSeriesXSDeviceGadget layout, whose first gadget is
        /// expected to be a Grid.
        /// </summary>
        void AddDevice()
        {
            StackPanel deviceStack = m_editorWindow.FindGadget<StackPanel>("device_stack");
            if (deviceStack == null)
            {
                return;
            }

            Grid item = m_ide.WindowManager.CreateLayout("XboxSeriesXSDeviceGadget")[0] as Grid;

            AddToPanel(deviceStack, item);
        }

        void AddExistingDevice(StackPanel _stack, object _target)
        {
            // Entries that are not Dictionary<string, object>, or a null stack, add no row. A null
            // field value leaves the matching box at its layout default.
            if (!(_target is Dictionary<string, object> src))
            {
                return;
            }

            if (_stack == null)
            {
                return;
            }

            Grid listItem = m_ide.WindowManager.CreateLayout("XboxSeriesXSDeviceGadget")[0] as Grid;

            AddToPanel(_stack, listItem);

            TextBox displayname = listItem.FindGadget<TextBox>("displayname");
            TextBox hostname = listItem.FindGadget<TextBox>("hostname");
            TextBox username = listItem.FindGadget<TextBox>("username");
            PasswordTextBox password = listItem.FindGadget<PasswordTextBox>("password");

            if (src["displayname"] != null)
            {
                displayname.Text = src["displayname"] as string;
            }
            if (src["hostname"] != null)
            {
                hostname.Text = src["hostname"] as string;
            }
            if (src["username"] != null)
            {
                username.Text = src["username"] as string;
            }

            string decryptedPassword = "";

            // An entry that still holds a plain password is converted in place: the stored
            // dictionary gains encrypted_password and loses password, so the next save sees only
            // the encrypted form.
            if (src.ContainsKey("password") && src["password"] != null)
            {
                string tempPassword = src["password"] as string;

                src["encrypted_password"] = SolbeTec.Core.Utils.EncryptionUtil.Encrypt(
                            tempPassword,
                            SolbeTec.Core.Utils.eEncryptionApproach.Password,
                            SolbeTec.IDE.CurrentUser.EncryptionSalt);

                src.Remove("password");
            }

            // The password box shows the decrypted text, or an empty string when the stored
            // encrypted value is null.
            if (src["encrypted_password"] != null)
            {
                decryptedPassword = SolbeTec.Core.Utils.EncryptionUtil.Decrypt(
                    src["encrypted_password"] as string,
                    SolbeTec.Core.Utils.eEncryptionApproach.Password,
                    SolbeTec.IDE.CurrentUser.EncryptionSalt);
            }

            password.Text = decryptedPassword;
        }

        /// <summary>
        /// Adds the row and wires its buttons. The remove button is required; it detaches the row
        /// and destroys it, so the row is not saved on close. The check button is optional.
        /// </summary>
        void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
        {
            _stack.AddGadget(_targetGadget);

            _targetGadget.FindGadget<Button>("remove").OnButtonClick += () =>
            {
                _stack.RemoveGadget(_targetGadget);
                _targetGadget.Destroy();
            };
            Button check = _targetGadget.FindGadget<Button>("check");
            if (check != null)
            {
                check.OnButtonClick += () =>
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

            // Runs the test only when the row has all three fields.
            if (hostname != null && username != null && password != null)
            {
                TestConnection(hostname.Text, username.Text, password.Text);
            }
        }

        /// <summary>
        /// Runs plink synchronously on the calling thread, between the start and completion of the
        /// checking_device progress bar. Success means the remote echo printed hello world on
        /// standard output, and the result is written to the studio console.
        /// </summary>
        void TestConnection(string _host, string _user, string _pass)
        {
            m_ide.WindowManager.UpdateProgressBar("checking_device", 0f);
            
            Process process = new Process();
            process.StartInfo.FileName = MacroExpansion.Expand("${runtimeLocation}/bin/putty/plink.exe");

            process.StartInfo.ArgumentList.Add("-pw");
            // A null password becomes an empty argument. The target is user@host; for example,
            // user dev and host kit01 give dev@kit01.
            process.StartInfo.ArgumentList.Add(_pass ?? string.Empty);
            process.StartInfo.ArgumentList.Add(string.Format("{0}@{1}", _user, _host));
            process.StartInfo.ArgumentList.Add("echo hello world");

            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.Start();

            // A y is sent and standard input is closed, so any yes/no prompt gets an answer and
            // the process cannot wait on more input.
            process.StandardInput.WriteLine("y");
            process.StandardInput.Flush();
            process.StandardInput.Close();

            // Output is read to the end before waiting for exit, so a full stdout pipe cannot
            // stall the child while this thread waits.
            using (StreamReader Console = process.StandardOutput)
            {
                if(Console.ReadToEnd().Contains("hello world"))
                {
                    StudioConsole.Write(eOutputStream.Output, "Connection successful!" + Environment.NewLine);
                }
                else
                {
                    StudioConsole.Write(eOutputStream.Output, "Connection to host " + _host + " failed!" + Environment.NewLine);
                }
            }

            while (!process.HasExited)
            {
                System.Threading.Thread.Sleep(1);
            }

            process.Dispose();

            m_ide.WindowManager.CompleteProgressBar("checking_device");
        }

        void ClearKeys()
        {
            // Runs the bundled putty executable with -cleanup asynchronously, with output sent to
            // the Output stream; the saved device settings are not touched.
            CmdProcess deleteKeys = new CmdProcess(
                            "${runtimeLocation}/bin/putty/putty.exe",
                            "-cleanup",
                            eOutputStream.Output,
                            true);
            deleteKeys.RunAsync(true, null);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only sets the disposed flag; no member is released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Note disposing has been done.
                disposed = true;
                
            }
        }

        ~XboxSeriesXSDeviceEditor()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(disposing: false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
    }
}
