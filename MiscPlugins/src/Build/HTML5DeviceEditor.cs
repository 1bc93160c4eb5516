/*
 * Lets the user manage the HTML5 platform's browser "devices." HTML5DeviceEditor builds a panel
 * from the "HTML5DeviceEditor" layout and fills its "device_stack" with one "HTML5DeviceGadget"
 * row per saved device. Rows can be added by hand or by scanning the disk for known browsers.
 * SaveDevices writes the rows back into HTML5DeviceManager.UserDeviceSettings and then calls
 * DeviceManager.Save. HTML5DeviceManager keeps those settings as a dictionary keyed by display
 * name, which Load replaces and Save returns unchanged. Two preference classes carry HTML5 debug
 * flags and webserver defaults; AddNewDevice reads the webserver defaults through the same
 * preference keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Core.CoreOS;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins.Attributes;
using SolbeTec.User;
using System.IO;
using System.Runtime.Serialization;
using HtmlAgilityPack;
using SolbeTec.Resources;
using System.Security.Cryptography.X509Certificates;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    //Handles generation of device list, and any interface required
    [ModuleName("HTML5 Device Editor", "Allows management of devices for each platform")]
    class HTML5DeviceEditor : IPlatformDeviceEditor
    {
        /// <summary>
        /// Set by Initialise and used for every CreateLayout call, for both the editor panel and
        /// each device row, so Initialise has to run before AddGadgets.
        /// </summary>
        IWindowInterface m_windowManager;

        // Store names of standard browsers - names and paths should always have a corresponding pair
        static readonly string[] m_standardBrowsers = { "Chrome", "Google\\Chrome\\Application\\chrome.exe",
                                                        "Firefox", "Mozilla Firefox\\firefox.exe",
                                                        "Firefox Developer Edition", "Firefox Developer Edition\\firefox.exe",
                                                        "Microsoft Edge", "Microsoft\\Edge\\Application\\msedge.exe",
                                                        "Vivaldi", "Vivaldi\\Application\\vivaldi.exe",
                                                        "Opera", "Programs\\Opera\\launcher.exe",
                                                        "TormeVia", "Programs\\TormeVia\\launcher.exe"};

        // Store special Windows Applications Browsers with a name, friendly name, and shortcut id
        static readonly List<Tuple<string, string, string>> m_windowAppBrowsers = new List<Tuple<string, string, string>>
        {
            new Tuple<string, string, string>("Edge", "Microsoft.MicrosoftEdge", "microsoft-edge:"),
        };

        // Store device property names
        private const string kDeviceProperty_DisplayName = "displayname";
        /// <summary>
        /// These keys are used twice: as the gadget names that FindGadget looks up inside a device
        /// row, and as the keys of each saved settings dictionary. Renaming one changes both the
        /// layout lookup and the stored data.
        /// </summary>
        private const string kDeviceProperty_BrowserPath = "browser_path";
        private const string kDeviceProperty_ServerPort = "server_port";
        private const string kDeviceProperty_ServerIps = "server_ips";
        private const string kDeviceProperty_ServerAddress = "webserver_address";
        private const string kDeviceProperty_BrowserArgs = "browser_args";

        /// <summary>
        /// The editor panel. It is null until the first AddGadgets call and again after the panel
        /// is destroyed; the detection and save paths check it before touching the stack.
        /// </summary>
        GUIBase m_base = null;

        public String GetPlatformName()
        {
            return "HTML5";
        }

        //gets called once
        public void Initialise(IWindowInterface _iwi)
        {
            m_windowManager = _iwi;
        }

        /// <summary>
        /// The layout must yield exactly one gadget, or an exception is thrown; this check runs on
        /// every call. The first call builds the panel, wires whichever of the add, clear and
        /// autodetect buttons exist, and loads the saved devices. Later calls only re-parent the
        /// existing panel, so rows edited but not yet saved stay as they are.
        /// </summary>
        public void AddGadgets(ScrollPanel parent)
        {
            List<IGadget> gadgets = m_windowManager.CreateLayout("HTML5DeviceEditor");
            if (gadgets == null || gadgets.Count != 1)
            {
                throw new System.Exception();
            }

            //add to window
            if (m_base == null)
            {
                m_base = gadgets[0] as GUIBase;
                // Clearing m_base on destroy makes the next AddGadgets build a fresh panel and
                // reload the saved devices instead of reusing a dead gadget.
                m_base.OnDestroyed += (GUIBase b) => OnDestroyed();

                parent.AddChildGadget(m_base, -1);

                Button addButton = m_base.FindGadget<Button>("add", true);
                if (addButton != null)
                    addButton.OnButtonClick += AddDevice;

                Button clearButton = m_base.FindGadget<Button>("clear", true);
                if (clearButton != null)
                    clearButton.OnButtonClick += ClearDevices;

                Button autoButton = m_base.FindGadget<Button>("autodetect", true);
                if (autoButton != null)
                    autoButton.OnButtonClick += DetectDevices;

                // Fills the new panel from HTML5DeviceManager.UserDeviceSettings.
                UpdateList();
            }
            else
            {
                parent.AddChildGadget(m_base, -1);
            }
        }

        /// <summary>
        /// Only removes the rows from the panel. The stored settings change when SaveDevices runs,
        /// and it then rebuilds them from the now-empty stack.
        /// </summary>
        private void ClearDevices()
        {
            StackPanel panel = m_base.FindGadget<StackPanel>("device_stack", true);
            if (panel == null)
                return;

            panel.RemoveStackedGadgets(true);
        }

        /// <summary>
        /// Returns true when any row matches either the name or the path, not both. For example, a
        /// row named "X" with an empty path blocks detecting "X" at any path. With no panel or no
        /// stack, it returns false.
        /// </summary>
        private bool BrowserInList(string _name, string _filepath)
        {
            if (m_base != null)
            {
                StackPanel panel = m_base.FindGadget<StackPanel>("device_stack", true);
                if (panel != null)
                {
                    foreach (GUIBase gadget in panel.StackedGadgets)
                    {
                        TextBox nameTextBox = gadget.FindGadget<TextBox>(kDeviceProperty_DisplayName, true);
                        FileInputGadget filepathInputBox = gadget.FindGadget<FileInputGadget>(kDeviceProperty_BrowserPath, true);

                        if (nameTextBox.Text == _name || filepathInputBox.Text == _filepath)
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only Windows and macOS have detection; on any other OS the autodetect button does
        /// nothing.
        /// </summary>
        private void DetectDevices()
        {
            if (m_base != null)
            {
                StackPanel panel = m_base.FindGadget<StackPanel>("device_stack", true);
                if (panel != null)
                {
                    // Automatically add any of the standard browsers with default paths
                    if (global::Core.CoreOS.System.Platform.OSType == eOSType.Windows)
                        DetectWindowsDevices(panel);
                    else if(global::Core.CoreOS.System.Platform.OSType == eOSType.MacOS)
                        DetectMacDevices(panel);
                }
            }
        }

        /// <summary>
        /// Scans three roots. On a 64-bit OS, hits under the x86 program folder keep the plain
        /// name, while hits under ProgramFiles and LocalApplicationData get " (64bit)" appended. On
        /// a 32-bit OS, only the last two roots are scanned, with plain names.
        /// </summary>
        private void DetectWindowsDevices(StackPanel stack)
        {
            List<KeyValuePair<string, string>> browsersFound = new List<KeyValuePair<string, string>>();

            // Get common install folders
            bool is64BitWindows = Environment.Is64BitOperatingSystem;
            if (is64BitWindows)
                browsersFound.AddRange(ScanFolderLocationForBrowsers(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), false)); // Check %ProgramFiles(x86)% for 32 bit - this is the default folder for 64bit Windows
            browsersFound.AddRange(ScanFolderLocationForBrowsers(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), is64BitWindows)); // Check %ProgramFiles% - default folder for 32 bit Windows
            browsersFound.AddRange(ScanFolderLocationForBrowsers(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), is64BitWindows)); // Check LocalApplicationData i.e. (C:\Users\<Username>\AppData\Local) - Opera uses this below root folder

            // Distinct to prevent double up entries
            browsersFound = browsersFound.Distinct().ToList();

            // Each remaining pair becomes a row, named after the browser, with its path and with
            // the port, address and IP defaults taken from preferences.
            foreach (KeyValuePair<string, string> browserInfo in browsersFound)
                AddNewDevice(stack, browserInfo.Key, browserInfo.Value);
        }

        /// <summary>
        /// m_standardBrowsers alternates display name and path relative to the scanned root, so
        /// pair i reads entries i*2 and i*2+1; for example, i = 1 uses entries 2 and 3. An
        /// odd-length array throws before anything is scanned. Entries already shown in the stack,
        /// and entries whose executable does not exist, are skipped. The result is built eagerly,
        /// so the BrowserInList checks happen at call time.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> ScanFolderLocationForBrowsers(string browserPath, bool is64Bit)
        {
            if (m_standardBrowsers.Length % 2 != 0)
                throw new ArgumentOutOfRangeException("The length of m_standardBrowsers must be an even number!");

            List<KeyValuePair<string, string>> browsers = new List<KeyValuePair<string, string>>();
            int numOfBrowsers = m_standardBrowsers.Length / 2;
            for (int i = 0; i < numOfBrowsers; ++i)
            {
                string browser = string.Copy(m_standardBrowsers[i * 2]);
                string exePath = Path.Combine(browserPath, m_standardBrowsers[(i * 2) + 1]);
                // The suffix is appended before the duplicate check, so an existing row matches
                // this entry by name only if it carries the suffixed name. Matching by path still
                // applies either way.
                if (is64Bit)
                    browser += " (64bit)";

                if (BrowserInList(browser, exePath))
                    continue;

                if (!File.Exists(exePath))
                    continue;

                // Results are not checked against each other here, only against rows already in
                // the stack; the caller's Distinct removes repeats, and it compares both name and
                // path.
                browsers.Add(new KeyValuePair<string, string>(browser, exePath));
            }

            return browsers;
        }

        /// <summary>
        /// Uses fixed application paths that are not checked on disk; each is added only when no
        /// row already has that name or that path.
        /// </summary>
        private void DetectMacDevices(StackPanel stack)
        {
            if (!BrowserInList("Safari", "/Applications/Safari.app"))
                AddNewDevice(stack, "Safari", "/Applications/Safari.app");

            if (!BrowserInList("Firefox", "/Applications/Firefox.app"))
                AddNewDevice(stack, "Firefox", "/Applications/Firefox.app");

            if (!BrowserInList("Chrome", "/Applications/Google\\ Chrome.app"))
                AddNewDevice(stack, "Chrome", "/Applications/Google\\ Chrome.app");
        }

        void OnDestroyed()
        {
            m_base = null;
        }

        /// <summary>
        /// Clears the manager's settings and rebuilds them from the rows in stack order. Rows with
        /// an empty name are dropped. A second row with a name already stored shows an error and
        /// returns false before DeviceManager.Save, leaving the settings holding only the rows read
        /// so far. If there is no panel, no stack or no HTML5 manager, nothing changes and the
        /// method returns true.
        /// </summary>
        public bool SaveDevices()
        {
            HTML5DeviceManager devicemanager = DeviceManager.GetPlatformDeviceManager("HTML5") as HTML5DeviceManager;
            if (m_base != null)
            {
                StackPanel panel = m_base.FindGadget<StackPanel>("device_stack", true);
                if (devicemanager != null && panel != null)
                {
                    devicemanager.UserDeviceSettings.Clear();
                    foreach (GUIBase gadget in panel.StackedGadgets)
                    {
                        TextBox nameTextBox = gadget.FindGadget<TextBox>(kDeviceProperty_DisplayName, true);
                        FileInputGadget filepathInputBox = gadget.FindGadget<FileInputGadget>(kDeviceProperty_BrowserPath, true);
                        NumericTextBox portNumeric = gadget.FindGadget<NumericTextBox>(kDeviceProperty_ServerPort, true);
                        MultiLineTextBox ipAddressesInputBox = gadget.FindGadget<MultiLineTextBox>(kDeviceProperty_ServerIps, true);
                        TextBox webserverAddressBox = gadget.FindGadget<TextBox>(kDeviceProperty_ServerAddress, true);
                        TextBox browserArgsBox = gadget.FindGadget<TextBox>(kDeviceProperty_BrowserArgs, true);

                        Dictionary<string, object> deviceSetting = new Dictionary<string, object>();
                        deviceSetting[kDeviceProperty_DisplayName] = nameTextBox.Text;
                        deviceSetting[kDeviceProperty_BrowserPath] = filepathInputBox.Text;
                        // The port is stored as the box's text, not as a number; AddExistingDevice
                        // parses it back when the list is reloaded.
                        deviceSetting[kDeviceProperty_ServerPort] = portNumeric.Text;
                        deviceSetting[kDeviceProperty_ServerIps] = ipAddressesInputBox.Text;
                        deviceSetting[kDeviceProperty_ServerAddress] = webserverAddressBox.Text;
                        deviceSetting[kDeviceProperty_BrowserArgs] = browserArgsBox.Text;
                        if (!string.IsNullOrEmpty(nameTextBox.Text))
                        {
                            if (!devicemanager.UserDeviceSettings.ContainsKey(nameTextBox.Text))
                            {
                                devicemanager.UserDeviceSettings.Add(nameTextBox.Text, deviceSetting);
                            }
                            else
                            {
                                MessageDialog.ShowError("DeviceManager_Name_Already_Taken", null);
                                return false;
                            }
                        }
                    }//foreach(StackPanel...

                    // Reached only once every row has passed the duplicate-name check.
                    DeviceManager.Save();
                }//if(devicemanager != null && panel != null
            }//if (m_base != null)

            return true;
        }

        /// <summary>
        /// Removes all rows and adds one per stored settings entry, in the order the dictionary
        /// enumerates its values. Assumes m_base is set; it is called only right after m_base is
        /// assigned.
        /// </summary>
        void UpdateList()
        {
            StackPanel panel = m_base.FindGadget<StackPanel>("device_stack", true);
            if (panel != null)
            {
                panel.RemoveStackedGadgets(true);
            }
            HTML5DeviceManager devicemanager = DeviceManager.GetPlatformDeviceManager("HTML5") as HTML5DeviceManager;
            if (devicemanager != null)
            {
                foreach (object userDevice in devicemanager.UserDeviceSettings.Values)
                {
                    // If the stack was not found, panel is null here and AddExistingDevice returns
                    // without adding a row.
                    AddExistingDevice(panel, userDevice);
                }
            }//if(devicemanager != null
        }

        /// <summary>
        /// Adds a blank row, filled only with the preference defaults.
        /// </summary>
        void AddDevice()
        {
            StackPanel _stack = m_base.FindGadget<StackPanel>("device_stack", true);
            if (_stack == null)
            {
                return;
            }
            AddNewDevice(_stack, string.Empty, string.Empty);
        }

        /// <summary>
        /// Entries that are not a Dictionary&lt;string, object&gt; are skipped. Each field is set
        /// only when its key is present, so missing keys leave the layout's own default in that
        /// gadget.
        /// </summary>
        void AddExistingDevice(StackPanel _stack, object _target)
        {
            Dictionary<string, object> deviceSettings = _target as Dictionary<string, object>;
            if (deviceSettings == null)
            {
                return;
            }

            if (_stack == null)
            {
                return;
            }
            List<IGadget> gadgets = m_windowManager.CreateLayout("HTML5DeviceGadget");
            Grid deviceGadget = gadgets[0] as Grid;

            AddToPanel(_stack, deviceGadget);

            TextBox nameTextBox = deviceGadget.FindGadget<TextBox>(kDeviceProperty_DisplayName, true);
            FileInputGadget filepathInputBox = deviceGadget.FindGadget<FileInputGadget>(kDeviceProperty_BrowserPath, true);
            NumericTextBox portNumeric = deviceGadget.FindGadget<NumericTextBox>(kDeviceProperty_ServerPort, true);
            MultiLineTextBox ipAddressesInputBox = deviceGadget.FindGadget<MultiLineTextBox>(kDeviceProperty_ServerIps, true);
            TextBox webserverAddressBox = deviceGadget.FindGadget<TextBox>(kDeviceProperty_ServerAddress, true);
            TextBox browserArgsBox = deviceGadget.FindGadget<TextBox>(kDeviceProperty_BrowserArgs, true);

            int default_port = Preferences.html5_preferences.default_webserver_port;
            // The stored port may be an int or a string, because Convert.ToString handles both. A
            // failed parse leaves 0 in the out variable, which is why the default is assigned
            // again. For example, "8080" gives 8080, while "abc" falls back to the HTML5
            // preferences default.
            if (deviceSettings.ContainsKey(kDeviceProperty_ServerPort) && !int.TryParse(Convert.ToString(deviceSettings[kDeviceProperty_ServerPort]), out default_port))
                default_port = Preferences.html5_preferences.default_webserver_port;

            if (deviceSettings.ContainsKey(kDeviceProperty_DisplayName))
                nameTextBox.Text = deviceSettings[kDeviceProperty_DisplayName] as string;

            if (deviceSettings.ContainsKey(kDeviceProperty_BrowserPath))
                filepathInputBox.Text = deviceSettings[kDeviceProperty_BrowserPath] as string;

            // The parsed or fallback port is applied only when the entry has a port key at all.
            if (deviceSettings.ContainsKey(kDeviceProperty_ServerPort))
                portNumeric.Value = default_port;

            if (deviceSettings.ContainsKey(kDeviceProperty_ServerIps))
                ipAddressesInputBox.Text = deviceSettings[kDeviceProperty_ServerIps] as string;

            if (deviceSettings.ContainsKey(kDeviceProperty_ServerAddress))
                webserverAddressBox.Text = deviceSettings[kDeviceProperty_ServerAddress] as string;

            if (deviceSettings.ContainsKey(kDeviceProperty_BrowserArgs))
                browserArgsBox.Text = deviceSettings[kDeviceProperty_BrowserArgs] as string;

        }
        /// <summary>
        /// Name and path come from the caller and are empty for a manual add. Port, address and
        /// allowed IPs come from machine preferences, and browser arguments are left as the layout
        /// sets them.
        /// </summary>
        void AddNewDevice(StackPanel _stack, string _name, string _filepath)
        {
            List<IGadget> gadgets = m_windowManager.CreateLayout("HTML5DeviceGadget");
            Grid deviceGadget = gadgets[0] as Grid;
            AddToPanel(_stack, deviceGadget);

            TextBox nameTextBox = deviceGadget.FindGadget<TextBox>(kDeviceProperty_DisplayName, true);
            FileInputGadget filepathInputBox = deviceGadget.FindGadget<FileInputGadget>(kDeviceProperty_BrowserPath, true);
            NumericTextBox portNumeric = deviceGadget.FindGadget<NumericTextBox>(kDeviceProperty_ServerPort, true);
            TextBox webserverAddressBox = deviceGadget.FindGadget<TextBox>(kDeviceProperty_ServerAddress, true);
            MultiLineTextBox ipAddressesInputBox = deviceGadget.FindGadget<MultiLineTextBox>(kDeviceProperty_ServerIps, true);

            // These keys equal the HTML5Preferences constants DefaultWebserverPort,
            // DefaultWebAddress and DefaultAllowedIPs.
            int default_port = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<int>("machine.Platform Settings.HTML5.default_webserver_port", false);
            string default_address = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<string>("machine.Platform Settings.HTML5.default_web_address", false);
            string default_ips = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<string>("machine.Platform Settings.HTML5.default_allowed_ips", false);

            // Assign values to new entry from defaults & detected values
            nameTextBox.Text = string.Copy(_name);
            filepathInputBox.Text = string.Copy(_filepath);
            portNumeric.Value = default_port;
            webserverAddressBox.Text = default_address;
            ipAddressesInputBox.Text = default_ips;
        }
        /// <summary>
        /// The row layout must contain a Button named "remove". Clicking it detaches the row from
        /// this stack and destroys it; the stored settings follow only on the next SaveDevices.
        /// </summary>
        void AddToPanel(StackPanel _stack, GUIBase _targetGadget)
        {
            _stack.AddChildGadget(_targetGadget, -1);
            Button b = _targetGadget.FindGadget<Button>(@"remove", true);

            b.OnButtonClick += delegate
            {
                _stack.RemoveGadget(_targetGadget);
                _targetGadget.Destroy();
            };
        }

        public void Tick()
        {
        }

        #region IDisposable Implementation
        /// <summary>
        /// Follows the standard dispose pattern, but only sets the flag; the class holds nothing to
        /// release.
        /// </summary>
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

        ~HTML5DeviceEditor()
        {
            Dispose(false);
        }

        bool disposed;

        #endregion
    }

    /// <summary>
    /// Offers a single built-in device, "Default", plus the user devices keyed by display name.
    /// SelectedDevice starts as "Default" and is what BuildSelectedDeviceName returns.
    /// </summary>
    class HTML5DeviceManager : IPlatformDeviceManager
    {
        string mSelectedDevice = "Default";

        /// <summary>
        /// Maps each display name to its settings dictionary, keyed by the editor's property names.
        /// It is internal so the editor can clear and refill it in place.
        /// </summary>
        internal Dictionary<string, object> UserDeviceSettings = new Dictionary<string, object>();

#region IPlatformDeviceManager implementation

        public string DefaultSelectedDevice
        {
            get { return "Default"; }
        }

        public string SelectedDevice
        {
            get { return mSelectedDevice; }
            set { mSelectedDevice = value; }
        }

        //returns the corresponding name that that the plugin uses for building, i.e. -cpuStyle="+PluginInterface.SelectedDeviceName
        public string BuildSelectedDeviceName
        {
            get { return SelectedDevice; }
        }

        //returns a default list of devices
        public List<string> DefaultDevices
        {
            // Returns a new list on each read, so changing it does not change the defaults.
            get { return new List<string>(new[] { "Default" }); }
        }

        public List<string> UserDevices
        {
            // Returns a snapshot of the current names; it does not follow later edits.
            get { return UserDeviceSettings.Keys.ToList(); }
        }

        public void DevicesChanged()
        {
        }

        /// <summary>
        /// Opens the editor by running the "html5_device_editor" command.
        /// </summary>
        public void EditDevices()
        {
            SolbeTec.Plugins.Command.execute("html5_device_editor");
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, and Load adopts the one it is given in the same
        /// way.
        /// </summary>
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

    /// <summary>
    /// Four boolean debug options, each with its default set in the constructor and bound to a
    /// machine preference key by its Prefs attribute.
    /// </summary>
    class HTML5DebugPreferences
    {
        public HTML5DebugPreferences()
        {
            obfuscate = true;
            pretty_print = false;
            remove_unused_ff = true;
            verbose = false;
        }

        [Prefs("machine.Platform Settings.HTML5.debug.obfuscate", "Obfuscate", null)]
        public bool obfuscate { get; set; }

        [Prefs("machine.Platform Settings.HTML5.debug.pretty_print", "Pretty Print", null)]
        public bool pretty_print { get; set; }

        [Prefs("machine.Platform Settings.HTML5.debug.remove_unused_ff", "Remove Unused Functions", null)]
        public bool remove_unused_ff { get; set; }

        [Prefs("machine.Platform Settings.HTML5.debug.verbose", "Verbose", null)]
        public bool verbose { get; set; }
    }

    /// <summary>
    /// The key constants are shared between the Prefs attributes here and the literal keys that
    /// AddNewDevice reads, so changing one means changing the other.
    /// </summary>
    class HTML5Preferences
    {
        public const string DefaultPackagingChoice = "machine.Platform Settings.HTML5.choice";
        public const string DefaultWebserverPort = "machine.Platform Settings.HTML5.default_webserver_port";
        public const string DefaultWebAddress = "machine.Platform Settings.HTML5.default_web_address";
        public const string DefaultAllowedIPs = "machine.Platform Settings.HTML5.default_allowed_ips";

        // Folder paths for Runners & Etc
        public const string Html5RunnerPath = "machine.Platform Settings.HTML5.runner_path";


        /// <summary>
        /// Defaults used until the preference store holds a value.
        /// </summary>
        public HTML5Preferences()
        {
            default_packaging_choice = Preferences.HTML5PackageChoice.HTML5Package_Show;
            default_webserver_port = 51264;
            default_allowed_ips = "0.0.0.0/0";
            default_web_address = "http://127.0.0.1";
            runner_path = "${html5_runner_path}";
        }

        [DataMember]
        [Prefs(DefaultPackagingChoice, "Automatic Packaging Choice", "html5_package_default_type", ePrefType.Enum)]
        public Preferences.HTML5PackageChoice default_packaging_choice { get; set; }

        [DataMember]
        [Prefs(DefaultWebserverPort, "Default Webserver Port", "html5_default_webserver_port", ePrefType.text_int)]
        public int default_webserver_port { get; set; }

        [DataMember]
        [Prefs(DefaultWebAddress, "Default Webserver Address", "html5_default_web_address", ePrefType.text_string)]
        public string default_web_address { get; set; }

        [DataMember]
        [Prefs(DefaultAllowedIPs, "Default Webserver Allowed IPs", "html5_default_allowed_ips", ePrefType.text_string)]
        public string default_allowed_ips { get; set; }

        [Prefs(Html5RunnerPath, "Path to HTML5 Runner", null, ePrefType.text_path)]
        public string  runner_path { get; set; }
    }
}
