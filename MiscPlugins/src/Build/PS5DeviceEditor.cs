/*
 * Manages the user's PS5 device list through one shared editor window, where each device is a
 * display name, host name, user name and password. Opening builds the window from the
 * "PS5DeviceEditor" layout, fills its device_stack with one "PS5DeviceGadget" row per entry in
 * PS5DeviceManager.UserDeviceSettings, and wires the add, clear, remove and check buttons. Edits
 * are not written back as they happen: when the window begins closing, OnCloseBegin rebuilds
 * UserDeviceSettings from the rows and calls DeviceManager.Save. The window reference is static,
 * so every instance shares it and a second instance only refocuses it; destroying the window
 * clears the reference so the next open builds a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using CorePlugins.Attributes;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.KeyboardShortcuts;
using System.IO;
using SolbeTec.Resources;
using SolbeTec.User;
using System.Diagnostics;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    [global::CorePlugins.Attributes.Module("PS5 Device Editor", "Allows management of devices for each platform")]
    class PS5DeviceEditor : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Package from the Initialise call that went on to open or restore the editor; it stays
        /// null for an instance that found a window already open and returned early.
        /// </summary>
        private SolbeTec.Plugins.ModulePackage m_ide;
        /// <summary>
        /// Shared by all instances: set in OpenEditor when the window is created and cleared in
        /// OnDestroyed, so it is non-null only while an editor window exists.
        /// </summary>
        static Window m_editorWindow;

        public SolbeTec.Plugins.ModulePackage Package
        {
            get { return m_ide; }
        }

        /// <summary>
        /// Chooses one of three paths: refocus an existing window, reopen from a saved layout
        /// element, or open a fresh window. Nothing is opened when Params is null.
        /// </summary>
        public void Initialise(SolbeTec.Plugins.ModulePackage _ide)
        {
            // check if we already have an open window
            if (m_editorWindow != null)
            {
                // eh - part of a hack - we need to remove the "new" copy
                PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
                // Focus goes through the incoming package because m_ide is never set on this
                // instance.
                _ide.WindowManager.SetFocus(m_editorWindow, /* pan = */ true, /*immediately = */ false, /*expand = */ false);
                _ide.WindowManager.PanToGadget(m_editorWindow);
                return;
            }

            m_ide = _ide;
            if (_ide.Params != null)
            {
                // A layout element in Params[0] takes priority over a plain open.
                if (_ide.Params.Length > 0)
                {
                    // read layout
                    XmlNode layoutNode = _ide.Params[0] as XmlNode;
                    if (layoutNode != null)
                    {
                        LoadProjectLayout(layoutNode);
                        return;
                    }
                }

                // Reached when Params is empty or its first entry is not an XmlNode.
                OpenEditor();
            }
        }

        /// <summary>
        /// This function will open a window if we don't already have one open.
        /// Regardless of whether we opened a new window or showed an old one,
        /// the window returned will be focused.
        /// </summary>
        private Window OpenEditor()
        {
            // The window might already exist, but be closed so...
            List<IGadget> gadgets = m_ide.WindowManager.CreateLayout("PS5DeviceEditor");
            // The layout is created on every call, even when the window already exists, and must
            // yield exactly one gadget that is a Window; anything else throws before any state
            // changes.
            if (gadgets == null || gadgets.Count != 1 || !(gadgets[0] is Window))
            {
                throw new Exception();
            }
            // Handlers are attached only when the window is first created, so each is registered
            // once per window; an existing window is just refocused and the newly created layout
            // is left unused.
            if (m_editorWindow == null)
            {
                m_editorWindow = gadgets[0] as Window;

                m_ide.WindowManager.AddWindow(m_editorWindow);
                // Clearing the static reference here is what allows the next open to build a new
                // window.
                m_editorWindow.OnDestroyed.DoEveryTime(delegate (GUIBase gadget) { OnDestroyed(); });
                // Closing is the single point where the rows are saved back to the device manager.
                m_editorWindow.OnCloseBegin.DoEveryTime(OnCloseBegin);
                var addbutton = m_editorWindow.FindGadget<Button>("add");
                if (addbutton != null)
                {
                    addbutton.OnButtonClick.DoEveryTime(AddDevice);
                }
                var clearbutton = m_editorWindow.FindGadget<Button>("clear");
                if (clearbutton != null)
                {
                    clearbutton.OnButtonClick.DoEveryTime(ClearKeys);
                }
                // Fills the new window with one row per stored device.
                UpdateList();
            }
            m_ide.WindowManager.SetFocus(m_editorWindow, /* pan = */ true, /*immediately = */ false, /*expand = */ false);
            m_ide.WindowManager.PanToGadget(m_editorWindow);

            return m_editorWindow;
        }

        private void OnDestroyed()
        {
            m_editorWindow = null;
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// Rebuilds the stored settings from the rows currently in the window and persists them.
        /// </summary>
        private void OnCloseBegin()
        {
            PS5DeviceManager ps5manager = DeviceManager.GetPlatformDeviceManager("ps5") as PS5DeviceManager;
            var stack = m_editorWindow.FindGadget<StackPanel>("device_stack");
            // If the manager is not a PS5DeviceManager or the stack is missing, nothing is cleared
            // or saved and the previous settings remain.
            if (ps5manager != null && stack != null)
            {
                // Settings are rebuilt from scratch, so rows removed in the editor vanish from the
                // saved list.
                ps5manager.UserDeviceSettings.Clear();
                foreach (GUIBase deviceGadget in stack.StackedGadgets)
                {
                    TextBox textEntry = deviceGadget.FindGadget<TextBox>("displayname");
                    TextBox hostEntry = deviceGadget.FindGadget<TextBox>("hostname");
                    TextBox usernameEntry = deviceGadget.FindGadget<TextBox>("username");
                    PasswordTextBox passwordEntry = deviceGadget.FindGadget<PasswordTextBox>("password");
                    Dictionary<string, object> device = new Dictionary<string, object>();
                    device["displayname"] = textEntry.Text;
                    device["hostname"] = hostEntry.Text;
                    device["username"] = usernameEntry.Text;
                    // The password is encrypted with the current user's salt before being stored;
                    // the clear text never goes into the dictionary.
                    device["encrypted_password"] = EncryptionUtil.Encrypt(passwordEntry.Text, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                    // Rows with an empty display name are dropped. The display name is the key, so
                    // duplicates collapse: two rows named "devkit" leave only the later one.
                    if (!string.IsNullOrEmpty(textEntry.Text))
                    {
                        ps5manager.UserDeviceSettings[textEntry.Text] = device;
                    }
                }
                DeviceManager.Save();
            }
        }


        /// <summary>
        /// Closes the device editor window.
        /// </summary>
        [PluginFunction("close_ps5_device_editor", "close_project_layout", "Close PS5 device editor", "function", null)]
        public void close_device_editor()
        {
            // Does nothing when no window is open.
            if (m_editorWindow != null)
            {
                m_editorWindow.Close();
            }
        }



        /// <summary>
        /// Writes an empty PS5DeviceEditor element; LoadProjectLayout looks for that element name
        /// to reopen the editor.
        /// </summary>
        void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            XmlElement usedShortcutKeysNode = _xmlDoc.CreateElement("PS5DeviceEditor");
            _layoutNode.AppendChild(usedShortcutKeysNode);
        }

        /// <summary>
        /// Holds no state to restore; it runs right after OpenEditor when a layout is reloaded.
        /// </summary>
        public void RestoreLayout(XmlNode _layoutNode)
        {
        }

        private void LoadProjectLayout(XmlNode _layoutNode)
        {
            XmlElement e = _layoutNode as XmlElement;
            // Only an element named PS5DeviceEditor reopens the editor; any other node leaves it
            // closed.
            if (e != null && e.LocalName == "PS5DeviceEditor")
            {
                // IDE controls restore layout in the wrong order, so we need to do this stuff after it's all done...
                IDE.OnCompleteLayoutRestoreDo(delegate ()
                {
                    OpenEditor();
                    RestoreLayout(_layoutNode);
                });
                return;
            }
        }

        /// <summary>
        /// Replaces every row in device_stack with rows built from the manager's current settings.
        /// </summary>
        void UpdateList()
        {
            // get the panel...

            var stack = m_editorWindow.FindGadget<StackPanel>("device_stack");
            stack?.RemoveStackedGadgets(/*destroySubGadgets:*/true);   // destroy gadgets otherwise we leak...
            PS5DeviceManager ps5manager = DeviceManager.GetPlatformDeviceManager("ps5") as PS5DeviceManager;
            if (ps5manager != null)
            { 
                // Each value is expected to be a Dictionary<string, object>; other values, and a
                // missing stack, are skipped inside AddExistingDevice.
                foreach(var username in ps5manager.UserDeviceSettings.Values)
                {
                    AddExistingDevice(stack, username);
                }
            }
        }

        /// <summary>
        /// Appends a blank row; it is stored only when the window closes, and only if it has been
        /// given a display name.
        /// </summary>
        private void AddDevice()
        {
            StackPanel stack = m_editorWindow.FindGadget<StackPanel>("device_stack");
            if (stack == null)
            {
                return;
            }

            // The first gadget of the PS5DeviceGadget layout is taken as the row Grid.
            Grid deviceGadget = m_ide.WindowManager.CreateLayout("PS5DeviceGadget")[0] as Grid;
            AddToPanel(stack, deviceGadget);
        }

        /// <summary>
        /// Builds a row for one stored device and fills its fields, migrating a clear-text password
        /// on the way.
        /// </summary>
        private void AddExistingDevice(StackPanel _stack, object _target)
        {
            var target = _target as Dictionary<string, object>;
            if (target == null)
            {
                return;
            }

            if (_stack == null)
            {
                return;
            }

            Grid deviceGadget = m_ide.WindowManager.CreateLayout("PS5DeviceGadget")[0] as Grid;
            AddToPanel(_stack, deviceGadget);
            TextBox textEntry = deviceGadget.FindGadget<TextBox>("displayname");
            TextBox hostEntry = deviceGadget.FindGadget<TextBox>("hostname");
            TextBox usernameEntry = deviceGadget.FindGadget<TextBox>("username");
            PasswordTextBox passwordEntry = deviceGadget.FindGadget<PasswordTextBox>("password");
            // Each field is set only when its value is non-null, and the as-cast leaves the field
            // null for a non-string value.
            if (target["displayname"] != null)
            {
                textEntry.Text = target["displayname"] as string;
            }
            if (target["hostname"] != null)
            {
                hostEntry.Text = target["hostname"] as string;
            }
            if (target["username"] != null)
            {
                usernameEntry.Text = target["username"] as string;
            }
            // convert passwords from previous builds to encrypt_passwords as required
            if (target.ContainsKey("password") && target["password"] != null)
            {
                // The migration edits the dictionary in place, and that dictionary is the same
                // object held in UserDeviceSettings, so the stored entry loses its clear
                // "password" key and gains "encrypted_password".
                string password = target["password"] as string;
                target["encrypted_password"] = EncryptionUtil.Encrypt(password, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                target.Remove("password");  // get rid of it's clear entry
            }
            // decrypted password for editor.
            if (target["encrypted_password"] != null)
            {
                string encrypted_password = target["encrypted_password"] as string;
                // The row shows the decrypted password so it can be edited; it is encrypted again
                // in OnCloseBegin.
                passwordEntry.Text = EncryptionUtil.Decrypt(encrypted_password, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            }
        }

        /// <summary>
        /// Adds the row at the end of the stack and wires its buttons; the "remove" button is
        /// expected in every row, while "check" is optional.
        /// </summary>
        private void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
        {
            _stack.AddChildGadget(_targetGadget, -1);
            _targetGadget.FindGadget<Button>("remove").OnButtonClick.DoEveryTime(delegate ()
            {
                // Removing and destroying the row takes it out of what OnCloseBegin will save.
                _stack.RemoveGadget(_targetGadget);
                _targetGadget.Destroy();
            });
            var checkbutton = _targetGadget.FindGadget<Button>("check");
            if (checkbutton != null)
            {
                checkbutton.OnButtonClick.DoEveryTime(delegate ()
                {
                    TestConnection(_targetGadget);
                });
            }
        }

        /// <summary>
        /// Reads the host, user and password from a row and tests them; if any field is missing,
        /// nothing is run.
        /// </summary>
        private void TestConnection(GUIBase _targetGadget)
        {
            TextBox hostEntry = _targetGadget.FindGadget<TextBox>("hostname");;
            TextBox usernameEntry = _targetGadget.FindGadget<TextBox>("username");;
            PasswordTextBox passwordEntry = _targetGadget.FindGadget<PasswordTextBox>("password");
            if (hostEntry != null && usernameEntry != null && passwordEntry != null)
            {
                TestConnection(hostEntry.Text, usernameEntry.Text, passwordEntry.Text);
            }
        }

        /// <summary>
        /// Runs synchronously on the calling thread, so the caller waits until the remote command
        /// finishes. The result goes to the output console, and a progress bar is shown while it
        /// runs.
        /// </summary>
        private void TestConnection(String _host, String _user, String _pass)
        {
            m_ide.WindowManager.UpdateProgressBar("checking_device", 0, false, new string[] { });

            Process process = new Process();

            // ${runtimeLocation} is expanded to find the bundled plink executable.
            process.StartInfo.FileName = MacroExpansion.Expand("${runtimeLocation}/bin/putty/plink.exe");
            // The arguments log in as user@host with the password and run "echo hello world"
            // remotely. ArgumentList quotes each item separately, so a password with spaces stays
            // one argument, and a null password becomes an empty one.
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
            // A "y" is sent and input is closed so that a yes/no prompt gets an answer and the
            // process cannot wait for more input.
            process.StandardInput.WriteLine("y");
            process.StandardInput.Flush();
            process.StandardInput.Close();
            // Reading all the output before waiting keeps a full pipe buffer from stalling the
            // process.
            using (StreamReader reader = process.StandardOutput)
            {
                // Success means the remote echo printed "hello world"; any other output, errors
                // included, is reported as a failure for that host.
                if (reader.ReadToEnd().Contains("hello world"))
                {
                    StudioConsole.Write(eOutputStream.Output, "Connection successful!" + Environment.NewLine);
                }
                else
                {
                    StudioConsole.Write(eOutputStream.Output, "Connection to host " + _host + " failed!" + Environment.NewLine);
                }
            }
            // ReadToEnd has already returned, so this loop only waits for the process to finish
            // exiting before it is disposed.
            while (!process.HasExited)
            {
                System.Threading.Thread.Sleep(1);
            }
            process.Dispose();
            m_ide.WindowManager.CompleteProgressBar("checking_device");
        }

        /// <summary>
        /// Clears the registry
        /// </summary>
        private void ClearKeys()
        {
            // The user preference decides whether the command window is shown; it defaults to
            // hidden.
            bool show_window = PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCommandsInCompileWindow", false);
            // Starts the bundled putty.exe with -cleanup, sending its output to the Output stream.
            new CmdProcess("${runtimeLocation}/bin/putty/putty.exe", "-cleanup", eOutputStream.Output, show_window, null, null).RunAsync(true);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        /// <summary>
        /// Only records that disposal happened; the class holds nothing to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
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
