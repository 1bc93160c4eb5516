/*
 * Provides the Linux page of the device editor. It builds a panel from the "LinuxDeviceEditor"
 * layout, fills its device stack with one row per stored device, and writes the rows back to the
 * Linux device manager in SaveDevices. Each row comes from the "LinuxDeviceGadget" layout and is
 * wired in AddToPanel to trim its host name, remove itself and start a connection check. The check
 * runs on a background task that records its outcome in static fields under a shared lock. Tick,
 * called from outside, reads that outcome, shows a warning or success dialog, then resets the
 * status to Idle.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User;
using SolbeTec.Plugins.Attributes;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
    
namespace SolbeTec.Plugins.MiscPlugins.Build
{
    [ModuleName("Linux Device Editor", "Allows management of devices for each platform")]
    class LinuxDeviceEditor : IPlatformDeviceEditor
    {
        /// <summary>
        /// These are static, so the lock, status and host are shared by every editor instance. A
        /// check started from one instance is reported by whichever Tick sees the result first.
        /// </summary>
        private static Mutex m_connectionMutex = new Mutex();
        /// <summary>
        /// Moves from Idle to Checking when a test starts, then to Success or Failed from the task,
        /// and back to Idle once Tick has shown the dialog.
        /// </summary>
        private static eConnectionStatus m_connectionStatus = eConnectionStatus.Idle;
        /// <summary>
        /// Host name captured when the test starts, passed as the argument of the result dialog.
        /// </summary>
        private static string m_connectionHost = "";
        IWindowInterface m_windowManager;
        /// <summary>
        /// Root gadget of the editor layout. It is kept across AddGadgets calls so the button
        /// wiring and list load happen once, and OnDestroyed sets it to null so the next call
        /// builds it again.
        /// </summary>
        private GUIBase m_base;

        private bool disposed = false;

        #region Constructor
        public LinuxDeviceEditor()
        {
        }
        #endregion

        #region IPlatformDeviceEditor
        public string GetPlatformName()
        {
            return "Linux";
        }

        public void Initialise(
            IWindowInterface _windowInterface
        )
        {
            m_windowManager = _windowInterface;
        }

        /// <summary>
        /// Needs Initialise to have set the window interface first. Throws when the layout gives
        /// anything other than exactly one gadget. On first use it hooks whichever buttons exist
        /// and loads the stored devices; later calls only attach the existing panel to the new
        /// parent.
        /// </summary>
        public void AddGadgets(
            ScrollPanel parent
        )
        {
            List<IGadget> gadgets = m_windowManager.CreateLayout("LinuxDeviceEditor");
            if (null == gadgets || gadgets.Count != 1)
            {
                throw new Exception();
            }

            if (null == m_base)
            {
                m_base = gadgets[0] as GUIBase;
                // Dropping the reference when the panel is destroyed makes the next AddGadgets
                // build a fresh panel rather than attach a destroyed one.
                m_base.OnDestroyed += (GUIBase _) => { OnDestroyed(); };
                parent.AddChildGadget(m_base);
               

                Button add = m_base.FindGadget<Button>("add");
                Button clear = m_base.FindGadget<Button>("clear");
                
                if (null != add)
                {
                    add.OnButtonClick += AddDevice;
                }

                if (null != clear)
                {
                    clear.OnButtonClick += ClearKeys;
                }

                Button clearDevices = m_base.FindGadget<Button>("cleardevices");

                if (null != clearDevices)
                {
                    clearDevices.OnButtonClick += ClearDevices;
                }

                // Runs after the panel has been attached, because UpdateList looks up the device
                // stack through m_base.
                UpdateList();
            }
            else
            {
                parent.AddChildGadget(m_base);
            }
        }

        /// <summary>
        /// Empties only the on-screen stack. The stored list changes when SaveDevices next rebuilds
        /// it from the now empty stack.
        /// </summary>
        private void ClearDevices()
        {
            StackPanel targetPanel = m_base.FindGadget<StackPanel>("device_stack");

            if (null != targetPanel)
            {
                targetPanel.RemoveStackedGadgets();
            }
        }

        private void OnDestroyed() 
        {
            m_base = null;
        }

        /// <summary>
        /// Rebuilds the stored list from the rows on screen, and rows with an empty display name
        /// are dropped. On the first duplicate display name it returns false before
        /// DeviceManager.Save runs, and the stored list is put back as it was. It
        /// returns true without saving when there is no panel or manager.
        /// </summary>
        public bool SaveDevices()
        {
            LinuxDeviceManager devMan = DeviceManager.GetPlatformDeviceManager("Linux") as LinuxDeviceManager;
            if (null != m_base)
            {
                StackPanel targetPanel = m_base.FindGadget<StackPanel>("device_stack");

                if (null != devMan && null != targetPanel)
                {
                    // Cleared first so that rows the user removed are not carried into the save; the
                    // stored list is kept aside to be put back if a duplicate name stops the save.
                    Dictionary<string, object> stored = new Dictionary<string, object>(devMan.UserDeviceSettings);
                    devMan.UserDeviceSettings.Clear();
                    foreach (GUIBase device in targetPanel.StackedGadgets)
                    {
                        TextBox DisplayName = device.FindGadget<TextBox>("displayname");
                        TextBox HostName = device.FindGadget<TextBox>("hostname");
                        TextBox UserName = device.FindGadget<TextBox>("username");
                        PasswordTextBox Password = device.FindGadget<PasswordTextBox>("password");
                        TextBox InstallDirectory = device.FindGadget<TextBox>("install_dir");

                        Dictionary<string, object> dict = new Dictionary<string, object>();
                        // Each row gets a fresh dictionary with the five keys that
                        // AddExistingDevice reads back. The password is encrypted with the current
                        // user's salt before it is stored.
                        dict["displayname"] = DisplayName.Text;
                        dict["hostname"] = HostName.Text;
                        dict["username"] = UserName.Text;
                        dict["encrypted_password"] = EncryptionUtil.Encrypt(Password.Text, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);                        
                        dict["install_dir"] = InstallDirectory.Text;

                        if (!string.IsNullOrEmpty(DisplayName.Text))
                        {
                            // For rows named a, b, a: a and b are added, and the third row takes
                            // the else branch. There the copy taken before Clear replaces the
                            // partly rebuilt dictionary, and DeviceManager.Save is not reached.
                            if(!devMan.UserDeviceSettings.ContainsKey(DisplayName.Text))
                                devMan.UserDeviceSettings.Add(DisplayName.Text, dict);                            
                            else
                            {
                                devMan.UserDeviceSettings = stored;
                                MessageDialog.ShowError("DeviceManager_Name_Already_Taken");
                                return false;
                            }
                                
                        }
                    }

                    // Reached only after every named row has passed the duplicate check.
                    DeviceManager.Save();
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces any rows on screen with one row per stored entry. It needs m_base to be set.
        /// Entries that are not string-to-object dictionaries are skipped by AddExistingDevice, as
        /// is everything when the stack is missing.
        /// </summary>
        private void UpdateList()
        {
            StackPanel stack = m_base.FindGadget<StackPanel>("device_stack");

            if (null != stack)
            {
                stack.RemoveStackedGadgets();
            }

            LinuxDeviceManager devMan = DeviceManager.GetPlatformDeviceManager("Linux") as LinuxDeviceManager;
            if (null != devMan)
            {
                foreach (object o in devMan.UserDeviceSettings.Values)
                {
                    AddExistingDevice(stack, o);
                }
            }
        }

        /// <summary>
        /// Appends a blank row whose install directory is filled with a default path. Nothing
        /// happens when the panel has no device stack.
        /// </summary>
        private void AddDevice()
        {
            StackPanel stack = m_base.FindGadget<StackPanel>("device_stack");
            if (null == stack)
            {
                return;
            }

            Grid newDevice = m_windowManager.CreateLayout("LinuxDeviceGadget")[0] as Grid;

            TextBox installDir = newDevice.FindGadget<TextBox>("install_dir");
            installDir.Text = "~/GameMakerStudio2";

            AddToPanel(stack, newDevice);
        }

        /// <summary>
        /// Builds one row and fills it from a stored entry. Apart from "password", the keys are
        /// read by direct indexing, so the entry must hold displayname, hostname, username,
        /// encrypted_password and install_dir, as SaveDevices writes them.
        /// </summary>
        private void AddExistingDevice(StackPanel _stack, object _target)
        {
            Dictionary<string, object> DeviceData = _target as Dictionary<string, object>;
            if (null == DeviceData)
            {
                return;
            }

            if (null == _stack)
            {
                return;
            }

            Grid newDevice = m_windowManager.CreateLayout("LinuxDeviceGadget")[0] as Grid;
            AddToPanel(_stack, newDevice);

            TextBox DisplayName = newDevice.FindGadget<TextBox>("displayname");
            TextBox HostName = newDevice.FindGadget<TextBox>("hostname");
            TextBox UserName = newDevice.FindGadget<TextBox>("username");
            PasswordTextBox Password = newDevice.FindGadget<PasswordTextBox>("password");
            TextBox InstallDir = newDevice.FindGadget<TextBox>("install_dir");
            
            if (DeviceData["displayname"] != null)
            {
                DisplayName.Text = DeviceData["displayname"] as string;
            }
            if (DeviceData["hostname"] != null)
            {
                HostName.Text = DeviceData["hostname"] as string;
            }
            if (DeviceData["username"] != null)
            {
                UserName.Text = DeviceData["username"] as string;
            }
            if (DeviceData.ContainsKey("password")) // fix up for old preferences
            {
                if (DeviceData["password"] != null)
                {
                    string val = DeviceData["password"] as string;
                    // DeviceData is the same object held in UserDeviceSettings, so the migration
                    // changes the stored entry in place. The encrypted_password read just below
                    // then finds the new value.
                    DeviceData["encrypted_password"] = EncryptionUtil.Encrypt(val, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
                  
                    DeviceData.Remove("password");
                }
            }
            if (DeviceData["encrypted_password"] != null)
            {
                string val = DeviceData["encrypted_password"] as string;
                // Uses the same approach and salt as the encryption in SaveDevices, so the text
                // typed before saving comes back unchanged.
                Password.Text = EncryptionUtil.Decrypt(val, eEncryptionApproach.Password, IDE.CurrentUser.EncryptionSalt);
            }

            if (DeviceData["install_dir"] != null)
            {
                InstallDir.Text = DeviceData["install_dir"] as string;
            }
        }

        /// <summary>
        /// Wires one row. The host name is trimmed when input completes. The remove button takes
        /// the row out of the stack and destroys it. The optional check button starts a connection
        /// test for this row. The hostname and remove gadgets must exist.
        /// </summary>
        private void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
        {
            TextBox HostName = _targetGadget.FindGadget<TextBox>("hostname");
            HostName.OnInputComplete += (string _) =>
            {
                HostName.Text = HostName.Text.Trim();
            };

            _stack.AddChildGadget(_targetGadget);
            Button remove = _targetGadget.FindGadget<Button>("remove");
            remove.OnButtonClick += () =>
            {
                _stack.RemoveGadget(_targetGadget);
                ((GUIBase)_targetGadget).Destroy();
            };
            Button checkConnect = _targetGadget.FindGadget<Button>("check");
            if (null != checkConnect)
            {
                checkConnect.OnButtonClick += () =>
                {
                    TestConnection(_targetGadget);
                };
            }
        }
            

        /// <summary>
        /// Sets the shared status to Checking and shows a progress bar on the calling thread, then
        /// runs the test on a new task. The task only sets the status; the result dialog comes from
        /// Tick. A row missing any of the three fields is ignored.
        /// </summary>
        private void TestConnection(GUIBase _targetGadget)
        {

            TextBox HostName = (TextBox)_targetGadget.FindGadget<TextBox>("hostname");
            TextBox UserName = _targetGadget.FindGadget<TextBox>("username");
            PasswordTextBox Password = _targetGadget.FindGadget<PasswordTextBox>("password");
            if (null != HostName && null != UserName && null != Password)
            {
                lock (m_connectionMutex)
                {
                    m_connectionStatus = eConnectionStatus.Checking;
                    // Replaces the host of any earlier check, so when two checks overlap the
                    // dialog names the later host.
                    m_connectionHost = HostName.Text;
                }
                m_windowManager.UpdateProgressBar("checking_device", 0.0f);

                Task t = new Task(() =>
                {
                    if (Common.TestConnection(HostName.Text, UserName.Text, Password.Text))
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

                    // Completing the progress bar is left to a one-shot OnPostInput handler that
                    // removes itself on its first run. The bar is therefore closed when the window
                    // manager raises that event, not directly from the task.
                    WindowManager.OnPostInput += () =>
                    {
                        WindowManager.OnPostInput.RemoveThis();
                        m_windowManager.CompleteProgressBar("checking_device");
                    };
                });
                t.Start();
            }
        }
        /// <summary>
        /// Starts the bundled executable with its cleanup argument through RunAsync. The verbose
        /// flag comes from the preference for showing commands in the compile window.
        /// </summary>
        private void ClearKeys()
        {
            //putty.exe -cleanup
            bool verbose = PreferencesManager.Get<bool>("cloud.General Settings.Compiling.ShowCommandsInCompileWindow", false);
            CmdProcess cm = new CmdProcess("${runtimeLocation}/bin/putty/putty.exe", "-cleanup", eOutputStream.Output, verbose);
            cm.RunAsync(true);

        }

        /// <summary>
        /// Meant to be polled. Under the lock it shows at most one dialog per finished check and
        /// resets the status to Idle, so the same result is not shown twice. The Checking and Idle
        /// states are left untouched.
        /// </summary>
        public void Tick()
        {
            lock (m_connectionMutex)
            {
                if (eConnectionStatus.Failed == m_connectionStatus)
                {
                    MessageDialog.ShowWarning(
                        "platformdevice_connection_failed_title",
                        "platformdevice_connection_failed",
                        new string[]{ m_connectionHost });
                    m_connectionStatus = eConnectionStatus.Idle;
                }
                else if (eConnectionStatus.Success == m_connectionStatus)
                {
                    MessageDialog.ShowSuccess(
                        "platformdevice_connection_success_title",
                        "platformdevice_connection_success",
                        new string[]{ m_connectionHost });
                    m_connectionStatus = eConnectionStatus.Idle;
                }
            }
        }

        #region Dispose and destroy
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

        ~LinuxDeviceEditor()
        {
            Dispose(false);
        }
        #endregion

        #endregion
    }
}
