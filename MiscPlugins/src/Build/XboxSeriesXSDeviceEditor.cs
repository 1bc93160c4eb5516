/*
 * Provides one editor window for the user's list of XboxSeriesXS devices, with one row per device
 * holding a display name, host name, user name and password. Initialise does one of three things:
 * it focuses a window that is already open, waits for layout restore when given a saved layout
 * node, or opens the window at once. OpenEditor fills the rows from the device manager's
 * UserDeviceSettings. When closing begins, every row is read back into those settings with the
 * password encrypted, and DeviceManager.Save is called. A row's check button runs plink on the
 * calling thread to test a login, and the clear button starts putty with -cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CorePlugins.Attributes;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    [global::CorePlugins.Attributes.Module("XboxSeriesXS Device Editor", "Allows management of devices for each platform")]
    class XboxSeriesXSDeviceEditor : IProvideIDE, IDisposable, IShortcutContext
    {
        public ModulePackage Package => m_ide;

        /// <summary>
        /// Set only when Initialise gets past the open-window check; an instance that finds the
        /// window already open keeps this null.
        /// </summary>
        private ModulePackage m_ide;

        public void Initialise(ModulePackage _ide)
        {
            // m_editorWindow is static, so any instance sees a window opened by another. This
            // instance then deactivates itself and brings the existing window to the front rather
            // than opening a second one.
            if (m_editorWindow != null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				_ide.WindowManager.SetFocus(m_editorWindow, true, false, false);
				_ide.WindowManager.PanToGadget(m_editorWindow);
                return;
            }

            m_ide = _ide;

            // With null Params nothing opens. If the first element is an XmlNode, a saved layout
            // is being restored. Any other parameters, including an empty array, open the editor
            // directly.
            if (_ide.Params != null)
            {
                if (_ide.Params.Length > 0)
                {
                    System.Xml.XmlNode node = _ide.Params[0] as System.Xml.XmlNode;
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
            // The layout is built and checked on every call, before the null check. So a layout
            // that does not yield exactly one Window throws even when the editor is already open.
            List<IGadget> layoutList = m_ide.WindowManager.CreateLayout("XboxSeriesXSDeviceEditor");
            if (layoutList == null || layoutList.Count != 1 || !(layoutList[0] is Window))
            {
                throw new Exception();
            }

            if (m_editorWindow == null)
            {
                m_editorWindow = layoutList[0] as Window;
                m_ide.WindowManager.AddWindow(m_editorWindow, false, false, -1);

                // OnDestroyed clears the static window and OnCloseBegin saves the rows. Both
                // handlers stay registered for the window's lifetime.
                m_editorWindow.OnDestroyed.DoEveryTime(delegate (GUIBase _target) { OnDestroyed(); });
                m_editorWindow.OnCloseBegin.DoEveryTime(OnCloseBegin);

                Button btnAdd = m_editorWindow.FindGadget<Button>("add");
                Button btnClear = m_editorWindow.FindGadget<Button>("clear");

                // The add and clear buttons are optional in the layout; a missing one is simply
                // not wired.
                if (btnAdd != null)
                {
                    btnAdd.OnButtonClick.DoEveryTime(AddDevice);
                }

                if (btnClear != null)
                {
                    btnClear.OnButtonClick.DoEveryTime(ClearKeys);
                }

                // Rows are filled only when the window is first created, not on later focus calls.
                UpdateList();
            }

            m_ide.WindowManager.SetFocus(m_editorWindow, true, false, false);
            m_ide.WindowManager.PanToGadget(m_editorWindow);

            return m_editorWindow;
        }

        void OnDestroyed()
        {
            // Clearing the static reference lets the next Initialise open a fresh window instead
            // of focusing a destroyed one.
            m_editorWindow = null;
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// Rebuilds UserDeviceSettings from scratch out of the rows on screen, so a row removed in
        /// the editor disappears from the saved settings. Nothing is cleared or saved if either the
        /// manager or the stack is missing.
        /// </summary>
        private void OnCloseBegin()
        {
            XboxSeriesXSDeviceManager deviceManager = DeviceManager.GetPlatformDeviceManager("xboxseriesxs") as XboxSeriesXSDeviceManager;
            StackPanel stack = m_editorWindow.FindGadget<StackPanel>("device_stack");

            if (deviceManager != null && stack != null)
            {
                deviceManager.UserDeviceSettings.Clear();
                foreach (GUIBase gadget in stack.StackedGadgets)
                {
                    TextBox tbxDisplayname = gadget.FindGadget<TextBox>("displayname");
                    TextBox tbxHostname = gadget.FindGadget<TextBox>("hostname");
                    TextBox tbxUsername = gadget.FindGadget<TextBox>("username");
                    PasswordTextBox tbxPassword = gadget.FindGadget<PasswordTextBox>("password");

                    // Every row gets the same four keys. If the password box is missing, the
                    // password entry stays in the dictionary with a null value.
                    Dictionary<string, object> values = new Dictionary<string, object>();
                    values["displayname"] = tbxDisplayname.Text;
                    values["hostname"] = tbxHostname.Text;
                    values["username"] = tbxUsername.Text;
                    values["password"] = tbxPassword?.Text;

                    // A non-null password is swapped for encrypted_password, using the current
                    // user's salt, so the saved dictionary holds no plain password key. An empty
                    // password is still encrypted, because only null is skipped.
                    if (values.ContainsKey("password") && values["password"] is not null)
                    {
                        string currentPass = values["password"] as string;
                        values["encrypted_password"] = EncryptionUtil.Encrypt(currentPass, eEncryptionApproach.Password,IDE.CurrentUser.EncryptionSalt);
                        values.Remove("password");
                    }

                    if (values.ContainsKey("encrypted_password") && values["encrypted_password"] != null)
                    {
                        string tmp = EncryptionUtil.Decrypt(values["encrypted_password"] as string, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                    }

                    // Display names key the settings, so rows with an empty name are not saved. A
                    // later row with a repeated name replaces the earlier one.
                    if (!string.IsNullOrEmpty(tbxDisplayname.Text))
                    {
                        deviceManager.UserDeviceSettings[tbxDisplayname.Text] = values;
                    }
                }
                // Saves once, after all rows have been collected.
                DeviceManager.Save();
            }
        }

		[PluginFunction("close_xboxseriesxs_device_editor", "close_project_layout", "Close XboxSeriesXS device editor", "function")]
		public void close_device_editor()
		{
			// Does nothing if no editor window is open.
			if (m_editorWindow != null)
			{
				m_editorWindow.Close();
			}
		}

		/// <summary>
		/// Writes an empty element whose name is the one LoadProjectLayout matches on restore.
		/// </summary>
		private void SaveLayout(System.Xml.XmlDocument _xmlDoc, System.Xml.XmlElement _layoutNode)
        {
            System.Xml.XmlElement moduleNode = _xmlDoc.CreateElement("XboxSeriesXSDeviceEditor");
            _layoutNode.AppendChild(moduleNode);
        }

        /// <summary>
        /// Runs after OpenEditor during restore. The element written by SaveLayout carries no data
        /// to apply.
        /// </summary>
        public void RestoreLayout(System.Xml.XmlNode _layoutNode)
        {
        }

        private void LoadProjectLayout(System.Xml.XmlNode _layoutNode)
        {
            System.Xml.XmlElement elem = _layoutNode as System.Xml.XmlElement;
            // Any other element is ignored. Opening is handed to IDE.OnCompleteLayoutRestoreDo
            // instead of being done here.
            if (elem != null && elem.LocalName == "XboxSeriesXSDeviceEditor")
            {
                IDE.OnCompleteLayoutRestoreDo(delegate ()
                {
                    OpenEditor();
                    RestoreLayout(_layoutNode);
                });
            }
        }

        private void UpdateList()
        {
            StackPanel stack = m_editorWindow.FindGadget<StackPanel>("device_stack");

            // Existing rows are removed first, so calling this again does not duplicate devices.
            // If the stack is missing, AddExistingDevice returns early for every entry.
            stack?.RemoveStackedGadgets(true);
    
            XboxSeriesXSDeviceManager deviceManager = DeviceManager.GetPlatformDeviceManager("xboxseriesxs") as XboxSeriesXSDeviceManager;

            if (deviceManager != null)
            {
                foreach (var deviceDictionary in deviceManager.UserDeviceSettings.Values)
                {
                    AddExistingDevice(stack, deviceDictionary);
                }
            }
        }

        private void AddDevice()
        {
            StackPanel stack = m_editorWindow.FindGadget<StackPanel>("device_stack");
            if (stack == null)
            {
                return;
            }

            // Adds a new empty row. It is saved only if its display name is filled in before the
            // window closes.
            Grid contentGrid = m_ide.WindowManager.CreateLayout("XboxSeriesXSDeviceGadget")[0] as Grid;

            AddToPanel(stack, contentGrid);
        }

        private void AddExistingDevice(StackPanel _stack, object _target)
        {
            Dictionary<string, object> _dict = _target as Dictionary<string, object>;

            // Entries that are not string-to-object dictionaries are skipped.
            if (_dict == null)
            {
                return;
            }

            if (_stack == null)
            {
                return;
            }

            Grid contentGrid = m_ide.WindowManager.CreateLayout("XboxSeriesXSDeviceGadget")[0] as Grid;

            AddToPanel(_stack, contentGrid);

            TextBox tbxDisplayname = contentGrid.FindGadget<TextBox>("displayname");
            TextBox tbxHostname = contentGrid.FindGadget<TextBox>("hostname");
            TextBox tbxUsername = contentGrid.FindGadget<TextBox>("username");
            PasswordTextBox tbxPassword = contentGrid.FindGadget<PasswordTextBox>("password");

            // A null field leaves the text box at its layout default.
            if (_dict["displayname"] != null)
            {
                tbxDisplayname.Text = _dict["displayname"] as string;
            }

            if (_dict["hostname"] != null)
            {
                tbxHostname.Text = _dict["hostname"] as string;
            }

            if (_dict["username"] != null)
            {
                tbxUsername.Text = _dict["username"] as string;
            }

            string plainPass = "";
            // A stored plain password is converted in place. This dictionary is the manager's own
            // entry, so it gains encrypted_password and loses password, and the next save holds
            // only the encrypted form.
            if (_dict.ContainsKey("password") && _dict["password"] is not null)
            {
                string currentPass = _dict["password"] as string;
                _dict["encrypted_password"] = EncryptionUtil.Encrypt(currentPass, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                _dict.Remove("password");
            }

            // The box shows the decrypted password, or stays empty when there is no encrypted
            // value.
            if (_dict.ContainsKey("encrypted_password") && _dict["encrypted_password"] != null)
            {
                plainPass = EncryptionUtil.Decrypt(_dict["encrypted_password"] as string, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            }

            tbxPassword.Text = plainPass;
        }

        private void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
        {

			// Rows are appended in call order, so UpdateList shows devices in the enumeration
			// order of UserDeviceSettings.
			_stack.AddChildGadget(_targetGadget);

            // The remove button must exist in the row layout. Removing also destroys the row, so
            // OnCloseBegin no longer sees it.
            _targetGadget.FindGadget<Button>("remove").OnButtonClick.DoEveryTime(delegate ()
            {
                _stack.RemoveGadget(_targetGadget);
                _targetGadget.Destroy();
            });

            // The check button is optional. Its handler reads the row's fields when clicked, so it
            // tests whatever is typed at that moment.
            Button btnCheck = _targetGadget.FindGadget<Button>("check");
            if (btnCheck != null)
            {
                btnCheck.OnButtonClick.DoEveryTime(delegate ()
                {
                    this.TestConnection(_targetGadget);
                });
            }
		}

        private void TestConnection(GUIBase _targetGadget)
        {
            TextBox tbxHostname = _targetGadget.FindGadget<TextBox>("hostname");
            TextBox tbxUsername = _targetGadget.FindGadget<TextBox>("username");
            PasswordTextBox tbxPassword = _targetGadget.FindGadget<PasswordTextBox>("password");

            // The test is skipped if any of the three boxes is missing from the row.
            if (tbxHostname != null && tbxUsername != null && tbxPassword != null)
            {
                this.TestConnection(tbxHostname.Text, tbxUsername.Text, tbxPassword.Text);
            }
        }

        /// <summary>
        /// Runs on the caller's thread and blocks until plink exits. The progress bar starts at 0
        /// and is completed at the end.
        /// </summary>
        private void TestConnection(string _host, string _user, string _pass)
        {
            m_ide.WindowManager.UpdateProgressBar("checking_device", 0.0f, false, Array.Empty<string>());

            Process _ps = new Process();
            _ps.StartInfo.FileName = MacroExpansion.Expand("${runtimeLocation}/bin/putty/plink.exe");
            _ps.StartInfo.ArgumentList.Add("-pw");
            _ps.StartInfo.ArgumentList.Add(_pass ?? "");
            _ps.StartInfo.ArgumentList.Add((_user ?? "") + "@" + (_host ?? ""));
            _ps.StartInfo.ArgumentList.Add("echo hello world");
            _ps.StartInfo.RedirectStandardOutput = true;
            _ps.StartInfo.RedirectStandardInput = true;
            _ps.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            // UseShellExecute must be false for the standard streams to be redirected.
            _ps.StartInfo.UseShellExecute = false;
            _ps.StartInfo.CreateNoWindow = true;
            _ps.Start();

            // One line containing y is written and input is then closed, so the child reads at
            // most that line followed by end of input and cannot wait for more.
            _ps.StandardInput.WriteLine("y");
            _ps.StandardInput.Flush();
            _ps.StandardInput.Close();

            using (System.IO.StreamReader stdout = _ps.StandardOutput)
            {
                // Output is read to the end before waiting for exit, so a full output pipe cannot
                // stall the child. Success means the echoed text came back; any other output,
                // including none, reports failure for the host.
                if (stdout.ReadToEnd().Contains("hello world"))
                {
                    StudioConsole.Write(eOutputStream.Output, "Connection successful!" + Environment.NewLine);
                }
                else
                {
                    StudioConsole.Write(eOutputStream.Output, "Connection to host " + _host + " failed!" + Environment.NewLine);
                }
            }
            // Polls every millisecond until the process has exited, then releases it.
            while (!_ps.HasExited)
            {
                System.Threading.Thread.Sleep(1);
            }
            _ps.Dispose();

            m_ide.WindowManager.CompleteProgressBar("checking_device");
        }

        private void ClearKeys()
        {
            // Started without awaiting and the returned task is discarded, so the click handler
            // returns at once.
            CmdProcess proccess = new CmdProcess("${runtimeLocation}/bin/putty/putty.exe", "-cleanup", eOutputStream.Output, true);
			_ = proccess.RunAsync();
        }

		
		/// <summary>
		/// Static, so it is shared by all instances and records whether any editor window exists.
		/// </summary>
		private static Window m_editorWindow;
        private bool disposed = false;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only sets the disposed flag; a second call finds it already set and does nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
			}
		}

		/// <summary>
		/// Runs only if Dispose was not called, because Dispose suppresses finalization.
		/// </summary>
		~XboxSeriesXSDeviceEditor()
		{
			Dispose(false);
		}
	}
}
