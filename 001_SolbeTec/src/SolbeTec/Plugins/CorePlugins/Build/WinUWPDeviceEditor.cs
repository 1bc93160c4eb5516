/*
 * Builds the device editing panel for the "windowsuap" platform and moves device rows between it
 * and the WinUWPDeviceManager. AddGadgets creates the panel from a layout once, wires its buttons
 * and fills it through UpdateList. Later calls reattach the same panel until its destruction
 * clears m_base. UpdateList and AddExistingDevice turn each stored settings dictionary into a row,
 * decrypting the password. SaveDevices reads every row back, encrypts passwords, replaces the
 * manager's settings and saves through DeviceManager. Tick reads the static connection status
 * under a lock, shows a warning or success dialog once, and resets the status to Idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Plugging.Categories;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User;
using SolbeTec.GUI.Providers;
using System.Net.NetworkInformation;
using SolbeTec.Core.Attributes;
using System.Threading;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    class WinUWPDeviceEditor : IPlatformDeviceEditor
    {
        /// <summary>
        /// Used in the shown code only as the lock object in Tick. Like the other static fields it
        /// is shared by every editor instance.
        /// </summary>
        static Mutex m_connectionMutex = new Mutex();
        static eConnectionStatus m_connectionStatus = eConnectionStatus.Idle;
        /// <summary>
        /// Host name put into the connection dialog text that Tick shows.
        /// </summary>
        static String m_connectionHost = "";
        IWindowInterface m_windowManager;
        GUIBase m_base;
        private bool disposed;

        /// <summary>
        /// Host names of the rows loaded from settings. A row's name is removed again when that
        /// row's remove button is clicked.
        /// </summary>
        private List<string> m_existing = new List<string>();

        public String GetPlatformName()
        {
            return "windowsuap";
        }

        public void Initialise( IWindowInterface iwi )
        {
            m_windowManager = iwi;
        }

        public void AddGadgets(ScrollPanel parent)
        {
            List<IGadget> gadgets = m_windowManager.CreateLayout("WinUWPDeviceEditor");
            // The layout must produce exactly one root gadget. Anything else throws before any
            // state is touched.
            if (gadgets == null || gadgets.Count != 1)
            {
                throw new Exception();
            }

            // The first call builds and wires the panel. Later calls only reattach it, so unsaved
            // row edits survive being shown again.
            if (m_base == null)
            {
                m_base = gadgets[0] as GUIBase;
                // Clearing m_base on destruction makes the next AddGadgets call rebuild the panel
                // from the layout.
                m_base.OnDestroyed += (GUIBase _base) => { OnDestroyed(); };

                parent.AddChildGadget(m_base);

                Button addButton = m_base.FindGadget<Button>("add");
                Button detectButton = m_base.FindGadget<Button>("detect");

                if (addButton != null)
                {
                    addButton.OnButtonClick += AddDevice;
                }

                if (detectButton != null)
                {
                    detectButton.OnButtonClick += Detect;
                }

                Button clearButton = m_base.FindGadget<Button>("clear");
                if (clearButton != null)
                {
                    clearButton.OnButtonClick += ClearDevices;
                }

                UpdateList();
            }
            else
            {
                parent.AddChildGadget(m_base);
            }
        }

        /// <summary>
        /// Only removes rows from the view. The manager's settings stay the same until SaveDevices
        /// runs.
        /// </summary>
        private void ClearDevices()
        {
            StackPanel stack = m_base.FindGadget<StackPanel>("device_stack");
            if (stack != null)
            {
                stack.RemoveStackedGadgets();
            }
        }

        void OnDestroyed()
        {
            m_base = null;
        }

        public void SaveDevices()
        {
            WinUWPDeviceManager manager = DeviceManager.GetPlatformDeviceManager("windowsuap") as WinUWPDeviceManager;

            // If the panel was never built or has been destroyed, nothing is saved and the stored
            // settings are left as they are.
            if (m_base != null)
            {
                StackPanel stack = m_base.FindGadget<StackPanel>("device_stack");
                if (manager != null && stack != null)
                {
                    // Rows are keyed by display name. If two rows are named "Dev", the later one
                    // overwrites the earlier. Rows with an empty display name are dropped.
                    Dictionary<string, Dictionary<string, object>> rows = new Dictionary<string, Dictionary<string, object>>();
                    foreach (GUIBase device in stack.StackedGadgets)
                    {
                        TextBox displayNameBox = device.FindGadget<TextBox>("displayname");
                        TextBox hostNameBox = device.FindGadget<TextBox>("hostname");
                        TextBox usernameBox = device.FindGadget<TextBox>("username");
                        PasswordTextBox passwordBox = device.FindGadget<PasswordTextBox>("password");
                        TextBox pinBox = device.FindGadget<TextBox>("pin");

                        Dictionary<string, object> target = new Dictionary<string, object>();
                        target["displayname"] = displayNameBox.Text;
                        target["hostname"] = hostNameBox.Text;
                        target["username"] = usernameBox.Text;
                        // Only the encrypted form is stored, using the current user's salt.
                        // AddExistingDevice decrypts it with the same salt.
                        target["encrypted_password"] = Core.Utils.EncryptionUtil.Encrypt(passwordBox.Text, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                        target["pin"] = pinBox.Text;

                        if (!String.IsNullOrEmpty(displayNameBox.Text))
                        {
                            rows[displayNameBox.Text] = target;
                        }
                    }

                    // The settings are replaced wholesale, so rows removed or cleared in the panel
                    // disappear from the saved data.
                    manager.UserDeviceSettings.Clear();
                    foreach (KeyValuePair<string, Dictionary<string, object>> row in rows)
                    {
                        manager.UserDeviceSettings.Add(row.Key, row.Value);
                    }

                    DeviceManager.Save();
                }
            }
        }

        /// <summary>
        /// Rebuilds the rows from the manager's current settings. It relies on m_base already being
        /// set, which AddGadgets does before calling it.
        /// </summary>
        private void UpdateList()
        {
            StackPanel stack = m_base.FindGadget<StackPanel>("device_stack");
            if (stack != null)
            {
                stack.RemoveStackedGadgets();
            }

            m_existing.Clear();
            WinUWPDeviceManager manager = DeviceManager.GetPlatformDeviceManager("windowsuap") as WinUWPDeviceManager;

            if (manager != null)
            {
                // If the stack is missing, AddExistingDevice returns early for every entry, so no
                // rows appear.
                foreach (Object o in manager.UserDeviceSettings.Values)
                {
                    AddExistingDevice(stack, o);
                }
            }
        }

        /// <summary>
        /// Appends a blank row. Its host name is not added to m_existing.
        /// </summary>
        private void AddDevice()
        {
            StackPanel stack = m_base.FindGadget<StackPanel>("device_stack");
            if (stack == null)
            {
                return;
            }

            List<IGadget> gadgets = m_windowManager.CreateLayout("WinUWPDeviceGadget");
            Grid targetGadget = gadgets[0] as Grid;
            AddToPanel(stack, targetGadget);
        }

        private void AddExistingDevice(StackPanel _stack, Object _target)
        {
            // Entries that are not string-to-object dictionaries are skipped without a row.
            Dictionary<string, Object> device = _target as Dictionary<string, Object>;

            if (device == null)
            {
                return;
            }

            if (_stack == null)
            {
                return;
            }

            List<IGadget> gadgets = m_windowManager.CreateLayout("WinUWPDeviceGadget");
            Grid targetGadget = gadgets[0] as Grid;
            AddToPanel(_stack, (GUIBase)targetGadget);

            TextBox displayNameBox = targetGadget.FindGadget<TextBox>("displayname");
            TextBox hostNameBox = targetGadget.FindGadget<TextBox>("hostname");
            TextBox usernameBox = targetGadget.FindGadget<TextBox>("username");
            PasswordTextBox passwordBox = targetGadget.FindGadget<PasswordTextBox>("password");
            TextBox pinBox = targetGadget.FindGadget<TextBox>("pin");

            // The displayname, hostname, username and encrypted_password keys are read with the
            // indexer, which throws KeyNotFoundException if a key is absent. Only password and pin
            // are checked with ContainsKey first.
            if (device["displayname"] != null)
            {
                displayNameBox.Text = device["displayname"] as string;
            }

            if (device["hostname"] != null)
            {
                hostNameBox.Text = device["hostname"] as string;
            }

            if (device["username"] != null)
            {
                usernameBox.Text = device["username"] as string;
            }

            // A plain "password" entry is encrypted into "encrypted_password" and removed. This
            // changes the manager's own dictionary in place, so the stored plaintext is gone once
            // the settings are next saved.
            if (device.ContainsKey("password") && device["password"] != null)
            {
                string passwordString = device["password"] as string;
                device["encrypted_password"] = Core.Utils.EncryptionUtil.Encrypt(passwordString, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                device.Remove("password");
            }

            // When a plain password was present, the step above guarantees this key exists.
            if (device["encrypted_password"] != null)
            {
                string passwordString = device["encrypted_password"] as string;
                passwordBox.Text = Core.Utils.EncryptionUtil.Decrypt(passwordString, Core.Utils.eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            }

            if (device.ContainsKey("pin") && device["pin"] != null)
            {
                pinBox.Text = device["pin"] as string;
            }

            // Records the host name as shown after loading.
            m_existing.Add(hostNameBox.Text);
        }

        /// <summary>
        /// Adds the row to the stack and wires its remove button, its optional check button and the
        /// clean-up of host name text.
        /// </summary>
        private void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
        {
            _stack.AddGadget(_targetGadget);

            Button removeButton = _targetGadget.FindGadget<Button>("remove");
            TextBox hostname = _targetGadget.FindGadget<TextBox>("hostname");

            // Removing forgets the host name, takes the row out of the stack and destroys it. The
            // change reaches the manager only through SaveDevices.
            removeButton.OnButtonClick += () =>
            {
                m_existing.Remove(hostname.Text);
                _stack.RemoveGadget(_targetGadget);
                _targetGadget.Destroy();
            };

            Button checkButton = _targetGadget.FindGadget<Button>("check");
            if (checkButton != null)
            {
                checkButton.OnButtonClick += () =>
                {
                    TestConnection(_targetGadget);
                };
            }

            hostname.OnTextUpdated += (string _value) =>
            {
                if (_value.Contains("://"))
                {
                    _value = _value.Substring(_value.IndexOf("://")+3);
                    hostname.Text = _value;
                    hostname.SetTextCursorToEnd();
                }
            };
        }

        void TestConnection( GUIBase _targetGadget )
        {
        }

        void Detect()
        {
            
        }

        /// <summary>
        /// Failed is checked before Success. Resetting to Idle after the dialog makes each result
        /// show only once, however often Tick is called.
        /// </summary>
        public void Tick()
        {
            lock(m_connectionMutex)
            {
                if (eConnectionStatus.Failed == m_connectionStatus)
                {
                    MessageDialog.ShowWarning("platformdevice_connection_failed_title", "platformdevice_connection_failed", new string[] { m_connectionHost });
                    m_connectionStatus = eConnectionStatus.Idle;
                    return;
                }

                if (eConnectionStatus.Success == m_connectionStatus)
                {
                    MessageDialog.ShowSuccess("platformdevice_connection_success_title", "platformdevice_connection_success", new string[] { m_connectionHost});
                    m_connectionStatus = eConnectionStatus.Idle;
                    return;
                }
            }
        }

        #region Disposable pattern

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// No resources are held, so disposing only marks the instance as disposed.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if( disposed ) {
                return;
            }

            disposed = true;
        }

        ~WinUWPDeviceEditor()
        {
            Dispose( false );
        }

        #endregion
    }
}
