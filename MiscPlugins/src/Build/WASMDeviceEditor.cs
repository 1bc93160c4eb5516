/*
 * Provides an editor window for WASM target devices and the device manager that stores them.
 * Initialise does one of three things: it focuses the single existing window, which is held in a
 * static field shared by all instances; it defers opening until layout restore when given a saved
 * layout node; or it opens a fresh window from a layout. Rows in a stack panel are built from
 * WASMDeviceManager.UserDeviceSettings when the window is created. When the window begins closing,
 * the rows are written back with passwords encrypted under the current user's salt, and
 * DeviceManager.Save is then called. Each row can be removed, or checked by running plink against
 * its host and looking for an echoed reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using CorePlugins.Attributes;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.KeyboardShortcuts;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using SolbeTec.Core.Utils;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    //Most of this is duplicated from the PS4 plugin.
    [global::CorePlugins.Attributes.Module("WASM Device Editor", "Allows management of devices for each platform")]
    internal class WASMDeviceEditor : IProvideIDE, IDisposable, IShortcutContext
    {
        #region Properties
        /// <summary>
        /// Returns null on an instance whose Initialise found a window already open, because m_ide
        /// is assigned only after that check.
        /// </summary>
        public ModulePackage Package
        {
            get { return m_ide; }
        }
        #endregion
        #region Private Members
        private ModulePackage m_ide;
        /// <summary>
        /// Static, so at most one editor window exists across instances; OnDestroyed resets it to
        /// null so that a later Initialise builds a new one.
        /// </summary>
        private static Window m_editorWindow;
        #endregion

        #region IProvideIDE methods
        public void Initialise(ModulePackage _ide)
        {
            // A second activation does not open another window: this instance is deactivated, and
            // the existing window is focused and panned to.
            if (m_editorWindow != null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                _ide.WindowManager.SetFocus(m_editorWindow, true, false, false);
                _ide.WindowManager.PanToGadget(m_editorWindow);
                return;
            }
                
            m_ide = _ide;
            // With null Params nothing is opened. If the first parameter is an XmlNode, the window
            // opens later through layout restore; otherwise it opens now.
            if (_ide.Params != null)
            {
                if (_ide.Params.Length > 0)
                {
                    System.Xml.XmlNode editorNode = _ide.Params[0] as System.Xml.XmlNode;
                    if (editorNode != null)
                    {
                        LoadProjectLayout(editorNode);
                        return;
                    }
                }
                OpenEditor();
            }
            
        }

        private Window OpenEditor()
        {
            // The layout must yield exactly one gadget, and it must be a Window; any other result
            // throws.
            List<IGadget> gadgets = m_ide.WindowManager.CreateLayout("PS4DeviceEditor");
            if (gadgets == null || gadgets.Count != 1 || !(gadgets[0] is Window))
                throw new Exception();
                        
            // Handlers are attached and rows filled only when the static window is first created;
            // an existing window is just focused and returned.
            if (m_editorWindow == null)
            {
                m_editorWindow = gadgets[0] as Window;
                m_ide.WindowManager.AddWindow(m_editorWindow);
                m_editorWindow.OnDestroyed.DoEveryTime((_this) => OnDestroyed());
                m_editorWindow.OnCloseBegin.DoEveryTime(OnCloseBegin);                
                
                Button addGadgetButton = m_editorWindow.FindGadget<Button>("add", true);
                Button clearButton = m_editorWindow.FindGadget<Button>("clear", true);

                if (addGadgetButton != null)
                    addGadgetButton.OnButtonClick.DoEveryTime(AddDevice);
                if (clearButton != null)
                    clearButton.OnButtonClick.DoEveryTime(ClearKeys);

                UpdateList();                
            }
            m_ide.WindowManager.SetFocus(m_editorWindow, true);
            m_ide.WindowManager.PanToGadget(m_editorWindow);
            return m_editorWindow;
        }


        private void OnDestroyed()
        {
            // Clearing the static field lets a later Initialise create a fresh window instead of
            // focusing a destroyed one.
            m_editorWindow = null;
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        private void OnCloseBegin()
        {
            // Settings are cleared and rebuilt from the rows on screen, so rows removed in the UI
            // drop out of the stored set. If the manager or the stack is missing, nothing is
            // changed or saved.
            WASMDeviceManager deviceManager = DeviceManager.GetPlatformDeviceManager("wasm") as WASMDeviceManager;
            StackPanel stack = m_editorWindow.FindGadget<StackPanel>("device_stack", true);
            if (deviceManager != null && stack != null)
            {
                deviceManager.UserDeviceSettings.Clear();
                foreach (GUIBase _targetGadget in stack.StackedGadgets)
                {
                    TextBox dispname = _targetGadget.FindGadget<TextBox>("displayname", true);
                    TextBox hostname = _targetGadget.FindGadget<TextBox>("hostname", true);
                    TextBox username = _targetGadget.FindGadget<TextBox>("username", true);
                    PasswordTextBox password = _targetGadget.FindGadget<PasswordTextBox>("password", true);
                    
                    Dictionary<string, object> map = new Dictionary<string, object>();
                    map["displayname"] = dispname.Text;
                    map["hostname"] = hostname.Text;
                    map["username"] = username.Text;
                    // The password is stored only in encrypted form with the current user's salt;
                    // AddExistingDevice decrypts it with the same salt.
                    map["encrypted_password"] = EncryptionUtil.Encrypt(password.Text, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                    
                    // Display names are the dictionary keys: rows with an empty name are not kept,
                    // and a later row with a repeated name replaces the earlier one.
                    if (!String.IsNullOrEmpty(dispname.Text))
                        deviceManager.UserDeviceSettings[dispname.Text] = map;
                }
                DeviceManager.Save();
            }
        }

        [PluginFunction("close_wasm_device_editor", "close_project_layout", "Close WASM device editor")]
        public void close_device_editor()
        {
            // Does nothing if no editor window is open.
            if (m_editorWindow != null)
                m_editorWindow.Close(eWindowCloseReason.Cancel);
        }

        private void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            // Writes only an empty element, whose local name is what LoadProjectLayout matches on.
            XmlElement devicesNode = _xmlDoc.CreateElement("WASMDeviceEditor");
            _layoutNode.AppendChild(devicesNode);
        }

        public void RestoreLayout(XmlNode _layoutNode)
        {
            
        }

        private void LoadProjectLayout(XmlNode _layoutNode)
        {
            XmlElement elem = _layoutNode as XmlElement;
            // Elements with another name are ignored and no window opens. Opening is queued with
            // OnCompleteLayoutRestoreDo so that it runs after the IDE finishes restoring layouts.
            if (elem != null && elem.LocalName == "WASMDeviceEditor")
            {
                IDE.OnCompleteLayoutRestoreDo(() =>
                {
                    OpenEditor();
                    RestoreLayout(_layoutNode);
                });
            }
        }

        private void UpdateList()
        {
            // Existing rows are removed first, then one row is added for each stored device value.
            StackPanel stack = m_editorWindow.FindGadget<StackPanel>("device_stack", true);
            if (stack != null)
                stack.RemoveStackedGadgets(true);

            // If the stack was not found, AddExistingDevice returns for each device without adding
            // anything.
            WASMDeviceManager deviceManager = DeviceManager.GetPlatformDeviceManager("wasm") as WASMDeviceManager;
            if (deviceManager != null)
                foreach (object device in deviceManager.UserDeviceSettings.Values)
                    AddExistingDevice(stack, device);
        }

        private void AddDevice()
        {
            StackPanel stack = m_editorWindow.FindGadget<StackPanel>("device_stack", true);
            if (stack == null)
                return;
                
            // A new row starts with empty fields. It enters UserDeviceSettings only when the
            // window begins closing, and only if it has a display name.
            Grid newDevice = m_ide.WindowManager.CreateLayout("WASMDeviceGadget")[0] as Grid;
            
            AddToPanel(stack, newDevice);
            
            
        }        
        private void AddExistingDevice(StackPanel _stack, object _target)
        {
            // Stored values that are not string-to-object dictionaries are skipped.
            Dictionary<string, object> deviceData = _target as Dictionary<string, object>;
            if (deviceData == null)
                return;
            
            if (_stack == null)
                return;
                
            Grid newDevice = m_ide.WindowManager.CreateLayout("WASMDeviceGadget")[0] as Grid;
            AddToPanel(_stack, newDevice);
            
            TextBox dispname = newDevice.FindGadget<TextBox>("displayname", true);
            TextBox hostname = newDevice.FindGadget<TextBox>("hostname", true);
            TextBox username = newDevice.FindGadget<TextBox>("username", true);
            PasswordTextBox password = newDevice.FindGadget<PasswordTextBox>("password", true);
            
            // These lookups use the indexer, so each entry must hold displayname, hostname,
            // username and encrypted_password keys, or KeyNotFoundException is thrown. The one
            // exception is that a plain password key below can supply encrypted_password.
            if (deviceData["displayname"] != null)
                dispname.Text = deviceData["displayname"] as string;
            if (deviceData["hostname"] != null)
                hostname.Text = deviceData["hostname"] as string;
            if (deviceData["username"] != null)
                username.Text = deviceData["username"] as string;
            // A plain-text password entry is converted in place: it is encrypted into
            // encrypted_password and removed. This changes the same dictionary object held in
            // UserDeviceSettings before the window closes.
            if (deviceData.ContainsKey("password") && deviceData["password"] != null)
            {
                string rawPass = deviceData["password"] as string;
                deviceData["encrypted_password"] = EncryptionUtil.Encrypt(rawPass, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                deviceData.Remove("password");
            }
            
            if (deviceData["encrypted_password"] != null)
            {
                string encryptedPass = deviceData["encrypted_password"] as string;
                password.Text = EncryptionUtil.Decrypt(encryptedPass, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            }
        }
        
        private void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
        {
            // The remove button is used without a null test, so every row layout must contain one;
            // the check button is optional.
            _stack.AddChildGadget(_targetGadget);
            
            Button remove = _targetGadget.FindGadget<Button>("remove", true);
            remove.OnButtonClick.DoEveryTime(() =>{
                _stack.RemoveGadget(_targetGadget);
                _targetGadget.Destroy();
            });
            Button check = _targetGadget.FindGadget<Button>("check", true);
            if (check != null)
            {
                check.OnButtonClick.DoEveryTime(() =>{
                    TestConnection(_targetGadget);
                });
            }
        }
        
        private void TestConnection(GUIBase _targetGadget)
        {
            TextBox hostname = _targetGadget.FindGadget<TextBox>("hostname", true);
            TextBox username = _targetGadget.FindGadget<TextBox>("username", true);
            PasswordTextBox password = _targetGadget.FindGadget<PasswordTextBox>("password", true);
            // The test runs only when all three fields are found, and it blocks the calling thread
            // until plink exits.
            if (hostname != null && username != null && password != null)
            {
                TestConnection(hostname.Text, username.Text, password.Text);
            }
        }
        
        private void TestConnection(string _host, string _user, string _pass)
        {
            // The progress bar starts at 0 and is completed at the end of this method.
            m_ide.WindowManager.UpdateProgressBar("checking_device", 0);
            
            Process process = new Process();
            // Passes the password with -pw and the remote command echo hello world. Success is
            // judged only by that text appearing in standard output.
            process.StartInfo.FileName = MacroExpansion.Expand("${runtimeLocation}/bin/putty/plink.exe");
            process.StartInfo.ArgumentList.Add("-pw");
            process.StartInfo.ArgumentList.Add(_pass ?? string.Empty);
            process.StartInfo.ArgumentList.Add($"{_user}@{_host}");
            process.StartInfo.ArgumentList.Add("echo");
            process.StartInfo.ArgumentList.Add("hello");
            process.StartInfo.ArgumentList.Add("world");

            // Set UseShellExecute to false for redirection.
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;

            // Start the process.
            process.Start();
            // Sends y and closes standard input, so a yes/no prompt from plink gets an answer and
            // plink cannot wait for further input.
            process.StandardInput.WriteLine("y");
            process.StandardInput.Flush();
            process.StandardInput.Close();

            // Read the output stream first and then wait.
            using (StreamReader sr = process.StandardOutput)
            {
                if (sr.ReadToEnd().Contains("hello world"))
                {
                    StudioConsole.Write(eOutputStream.Output, "Connection successful!" + Environment.NewLine);
                }
                else
                {
                     StudioConsole.Write(eOutputStream.Output, "Connection to host " + _host + " failed!" + Environment.NewLine);
                }
            }

            // Polls every millisecond until the process exits, then disposes it.
            while (!process.HasExited)
            {
                System.Threading.Thread.Sleep(1);
            }
            process.Dispose();
            m_ide.WindowManager.CompleteProgressBar("checking_device");
        }

        private void ClearKeys()
        {
            // Runs putty with -cleanup asynchronously. The command is echoed to output only when
            // this preference is true, and it defaults to false.
            bool showCommands = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCommandsInCompileWindow", false);
            new CmdProcess(@"${runtimeLocation}/bin/putty/putty.exe", "-cleanup", eOutputStream.Output, showCommands).RunAsync(true);
        }
        #endregion

        #region IDisposable Support
        /// <summary>
        /// Dispose and the finalizer only set this flag.
        /// </summary>
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~WASMDeviceEditor()
        {
            Dispose(false);
        }
        #endregion
    }
    
    /// <summary>
    /// Keeps user devices as display-name to settings-dictionary entries. Save returns the live
    /// dictionary and Load assigns the passed reference, so the editor changes the same object that
    /// DeviceManager saves.
    /// </summary>
    class WASMDeviceManager : IPlatformDeviceManager
    {
        internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();
        /// <summary>
        /// Selected device name is not checked against DefaultDevices or UserDevices.
        /// </summary>
        string mSelectedDevice = "Default";
        
        #region IPlatformDeviceManager

        public string DefaultSelectedDevice { get => "Default"; }
        public string SelectedDevice { get => mSelectedDevice; set => mSelectedDevice = value; }
        public string BuildSelectedDeviceName { get => SelectedDevice; }
        /// <summary>
        /// Each read builds a new list; UserDevices likewise returns a snapshot of the current
        /// keys.
        /// </summary>
        public List<string> DefaultDevices => new List<string>() { DefaultSelectedDevice };
        public List<string> UserDevices { get => UserDeviceSettings.Keys.ToList(); }

        public void DevicesChanged()
        {
            
        }


        public void EditDevices()
        {
            Plugins.Command.execute("wasm_device_editor");
        }

        public Dictionary<string, object> Save()
        {
            return UserDeviceSettings;
        }

        public void Load(Dictionary<string, object> _data)
        {
            UserDeviceSettings = _data;
        }
        #endregion
    }
}
