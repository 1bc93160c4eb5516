/*
 * Drives a single device-editing window with one page per platform. PopulateDevices finds every
 * non-interface type that implements IPlatformDeviceEditor in the loaded assemblies, creates one
 * instance per type and stores it in m_devices under its platform name. EditDevices builds the
 * window from a layout, wires its buttons and lists each allowed platform that has an editor,
 * sorted by localised name. Choosing a node swaps in that editor's page and makes it
 * CurrentEditor, and Tick forwards ticks only to that editor. OK and a confirmed cancel discard
 * m_devices so the editors are rebuilt on the next open, and apply rebuilds them at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Core.CoreOS;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.FileAPI;
using static SolbeTec.GUI.Gadgets.ConfirmDialog;
using Platform = global::Core.CoreOS.System.Platform;

namespace SolbeTec.User
{
    public class DeviceEditor
    {
        public delegate void DeviceChangedEvent();

        /// <summary>
        /// Raised after a save that stored something, and whenever the window begins closing.
        /// </summary>
        public static WeakEventStruct<DeviceChangedEvent> OnDeviceChanged = new WeakEventStruct<DeviceChangedEvent>();
        internal static Grid ms_contentGrid;

        /// <summary>
        /// Maps a platform name to its editor; replaced by an empty dictionary after OK, apply or a
        /// confirmed cancel, then refilled by PopulateDevices.
        /// </summary>
        private static Dictionary<string, IPlatformDeviceEditor> m_devices = new Dictionary<string, IPlatformDeviceEditor>();
        
        /// <summary>
        /// Non-null while a cancel confirmation is showing, so at most one exists at a time.
        /// </summary>
        private static ConfirmDialog m_stopFirstDialog = null;

        internal static Window ms_window
        {
            get;
            set;
        }

        internal static TreeView ms_tree
        {
            get;
            set;
        }

        internal static ScrollPanel ms_content
        {
            get;
            set;
        }
        /// <summary>
        /// Platform key of the page on show, or null when none is active; Tick and the apply button
        /// rely on it.
        /// </summary>
        private static string CurrentEditor
        {
            get;
            set;
        } = null;

        /// <summary>
        /// Returns true only if at least one editor saved and none failed. Example: editors
        /// returning true and false give savedSomething true and allSaved false, so the result is
        /// false and OK keeps the window open, yet listeners are still told because something was
        /// saved. With no editors at all the result is also false.
        /// </summary>
        protected static bool SaveSettings()
        {
            bool savedSomething = false;
            bool allSaved = true;
            foreach (var s in m_devices.Values)
            {
                if (s.SaveDevices())
                {
                    savedSomething = true;
                }
                else
                {
                    allSaved = false;
                }
            }

            if (!savedSomething)
            {
                allSaved = false;
            }

            // Runs whatever the outcome, so platform managers also see partial saves.
            DeviceManager.DevicesChanged();
            if (OnDeviceChanged.HasListeners && savedSomething)
            {
                OnDeviceChanged.Throw();
            }

            return allSaved;
        }
        protected static void CancelSettings()
        {
            // Pressing cancel again while the dialog is up only brings that dialog back to the
            // front.
            if (m_stopFirstDialog == null)
            {
                m_stopFirstDialog = ConfirmDialog.ShowDialog("OKCancelDialog", eResult =>
                {
                        // Cleared first so a new dialog can open whichever button was chosen.
                        m_stopFirstDialog = null;

                        if (eResult == ConfirmDialog.eResult.OK)
                        {
                            CurrentEditor = null;
                            // Dropping the editors throws away their unsaved changes; the next
                            // EditDevices rebuilds them.
                            m_devices = new Dictionary<string, IPlatformDeviceEditor>();
                            if (ms_window != null)
                            {
                                ms_window.Close(eWindowCloseReason.Cancel);
                                ms_window = null;
                            }
                        }
                },"TargetSelection_Device_Editor_Cancel");
                // Also clears the field when the dialog is destroyed by other means, such as the
                // Close call in WindowCloseEvent.
                m_stopFirstDialog.OnDestroyed.DoEveryTime((g) =>
                {
                    m_stopFirstDialog = null;
                });
            }
            else
            {
                IDE.WindowManager.SetActiveGadget(m_stopFirstDialog);
            }
        }

        /// <summary>
        /// Hooked to OnCloseBegin, so it runs on every close, including OK and a confirmed cancel;
        /// it notifies listeners even when nothing was saved, and clearing CurrentEditor stops
        /// Tick.
        /// </summary>
        private static void WindowCloseEvent()
        {
            DeviceManager.DevicesChanged();
            if (OnDeviceChanged.HasListeners)
            {
                OnDeviceChanged.Throw();
            }
            CurrentEditor = null;

            if (m_stopFirstDialog != null)
            {
                m_stopFirstDialog.Close();
            }
        }

        private static void RefreshGadgets(string tag)
        {
            // The old page is discarded by putting a fresh ScrollPanel into cell [1, 1] of the
            // content grid rather than by clearing its children.
            ms_content.RemoveFromParent();
            ms_content = new ScrollPanel();
            ms_contentGrid[1, 1].AddChildGadget(ms_content);
            // A null or empty tag, as on the root node, leaves the page blank and CurrentEditor
            // unchanged; any other tag must be a key of m_devices or the indexer throws
            // KeyNotFoundException.
            if (!string.IsNullOrEmpty(tag))
            {
                m_devices[tag].AddGadgets(ms_content);
                CurrentEditor = tag;
            }
        }

        private static void NavTreeNodeSelected(TreeViewNode _node)
        {
            if (_node != null)
            {
                RefreshGadgets(_node.Tag as string);
            }
            else
            {
                RefreshGadgets(null);
            }
        }


        public static void Initialise()
        {
            Plugins.Command.add(Tick, "DeviceEditorTick", "ide_tick", "Notification Manager tick");
        }

        public static void Tick()
        {
            // Only the page on show is ticked.
            if (CurrentEditor != null)
            {
                m_devices[CurrentEditor].Tick();
            }
        }

        private static void PopulateDevices()
        {
            var platformType = typeof(IPlatformDeviceEditor);

            List<Type> platformTypes = new List<Type>();
            foreach (Assembly domainAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Assemblies whose types cannot be loaded are skipped, so one bad assembly does
                // not stop discovery in the rest.
                try
                {
                    var types = domainAssembly.GetTypes();
                    platformTypes.AddRange(types.Where(p => platformType.IsAssignableFrom(p) && !p.IsInterface));
                }
                catch (Exception)
                {

                }
            }

            foreach (var type in platformTypes)
            {
                // A type that already has an instance is skipped, so existing editors keep their
                // state; after m_devices is reset, every type gets a new instance.
                bool alreadyExists = false;
                foreach (var existing in m_devices)
                {
                    if (existing.Value.GetType() == type)
                    {
                        alreadyExists = true;
                    }
                }

                if (alreadyExists)
                {
                    continue;
                }

                // Each editor receives a WindowInterface bound to itself before it is stored under
                // its platform name; if two editors report the same name, only the later one
                // remains.
                var dev = (IPlatformDeviceEditor)EvdaRenActivator.CreateInstance(type);
                WindowInterface windowInterface = new WindowInterface(IDE.WindowManager, dev);

                dev.Initialise(windowInterface);
                m_devices[dev.GetPlatformName()] = dev;
            }
        }

        public static void EditDevices(string _platform, bool focusOnSelectedDevice = false)
        {
            // An open window is only brought to the front, and _platform and focusOnSelectedDevice
            // are ignored.
            if (ms_window != null)
            {
                IDE.WindowManager.SetActiveGadget(ms_window);
                return;
            }

            // Filled before the check below so the lookup sees every discovered editor.
            PopulateDevices();
            // A platform with no page here edits its devices in the editor its device manager opens.
            if (!m_devices.ContainsKey(_platform) && DeviceManager.GetPlatformDeviceManager(_platform) is IPlatformDeviceManager manager)
            {
                manager.EditDevices();
                return;
            }

            ms_window = LayoutManager.CreateLayout("device_manager_layout")[0] as Window;

            IDE.WindowManager.AddWindow(ms_window, false);
            ms_window.LocaliseTitle = "TargetSelection_Device_Editor";

            //Load our settings menu, this is a layout which we append to with the required device settings
            ms_tree = ms_window.FindGadget("settings_tree") as TreeView;
            ms_tree.AcceptDraggedNodes = false;

            Button okBtn =  ms_window.FindGadget("okay_button") as Button;
            Button cancelBtn = ms_window.FindGadget("cancel_button") as Button;
            Button applyBtn = ms_window.FindGadget("apply_button") as Button;

            // OK keeps the window open when SaveSettings returns false, so a failed or empty save
            // can be retried.
            if (okBtn != null) {
                okBtn.OnButtonClick.DoEveryTime(() => { 
                    if (SaveSettings())
                    {
                        ms_window.Close(eWindowCloseReason.Cancel);
                        m_devices = new Dictionary<string, IPlatformDeviceEditor>();
                    }
                });
            }

            if (cancelBtn != null) {
                cancelBtn.OnButtonClick.DoEveryTime(CancelSettings);
            }

            if (applyBtn != null) {
                // Apply rebuilds every editor from scratch and reopens the page that was on show,
                // or shows a blank page if none was.
                applyBtn.OnButtonClick.DoEveryTime(() => {
                    if (SaveSettings())
                    {
                        m_devices = new Dictionary<string, IPlatformDeviceEditor>();
                        PopulateDevices();
                        RefreshGadgets(CurrentEditor);
                    }
                });
            }
            ms_window.OnCloseBegin.DoEveryTime(WindowCloseEvent);
            // Clearing the reference lets the next EditDevices build a new window.
            ms_window.OnDestroyed.DoEveryTime(_g => ms_window = null );

            // Found before the selection handler is wired and before SelectNode below, since
            // RefreshGadgets removes and replaces this panel.
            ms_content = ms_window.FindGadget("selected_content") as ScrollPanel;

            ms_tree.OnNodeSelected.DoEveryTime(NavTreeNodeSelected);

            //Populate our navigation tree
            ms_contentGrid = ms_window.FindGadget("settings_content_grid") as Grid;

            var rootNode = new TreeViewNode();
            rootNode.StyleName = "settings_tree_node";
            var label = new Label();
            label.LocalisationCaption = "Device_Manager_Platform";
            rootNode.NodeAddGadget(label);
            ms_tree.AddNode(rootNode);

            var sortedDictionary = new SortedDictionary<string, string>();

            List<string> tempTargetList = new List<string>();

            foreach (var platform in TargetManager.UserAllowedPlatforms)
            {
                tempTargetList.Add(platform);
            }
            // Example: allowed {ios, android} becomes {ios, android, Mac}; on Windows, Mac is then
            // removed again, even when it was allowed directly.
            if (tempTargetList.Contains("ios") && !tempTargetList.Contains("Mac"))
                tempTargetList.Add("Mac");

            // If building on Windows, remove the option for Mac
            if (Platform.OSType == global::Core.CoreOS.System.OSType.Windows)
                tempTargetList.Remove("Mac");
            
            foreach (var platform in tempTargetList)
            {
                // Keyed by localised display name so the tree lists platforms alphabetically by
                // what the user reads; two platforms with the same display name keep only the
                // later one.
                sortedDictionary[Language.GetString("TargetSelection_Platform_" + platform)] = platform;
            }

            TreeViewNode selectedNode = null;
            foreach (var name in sortedDictionary.Keys)
            {
                // Platforms without an editor get no node.
                if (m_devices.ContainsKey(sortedDictionary[name]))
                {

                    TreeViewNode platformNode = new TreeViewNode();
                    platformNode.Tag = sortedDictionary[name];
                    platformNode.StyleName = "settings_tree_node";
                    label = new Label(name);
                    label.LayoutID = new LayoutID("Name");
                    label.StyleName = "basic_label";
                    label.AutoEllipsis = true;
                    platformNode.NodeAddGadget(label);

                    platformNode.ExpandOnDoubleClick = true;
                    ms_tree.AddNode(platformNode, rootNode);
                    // Remembers the node for the requested platform so it is selected once the
                    // tree is built.
                    if (!string.IsNullOrEmpty(_platform) && _platform == sortedDictionary[name])
                    {
                        selectedNode = platformNode;
                    }
                }
            }
            rootNode.Expand();
            if (selectedNode != null)
            {
                ms_tree.SelectNode(selectedNode);
            }
            
            if(focusOnSelectedDevice)
            {
                // Deferred to the next post-layout pass, run once, so the gadget positions read
                // there come from a finished layout.
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    FocusOnSelectedDevice(_platform);
                });
            }
        }

        private static void FocusOnSelectedDevice(string _platform)
        {
            IPlatformDeviceManager manager = DeviceManager.GetPlatformDeviceManager(_platform);
            // There is nothing to scroll to when the manager is missing or has no user devices, as
            // with the Default and Local managers.
            if (manager?.UserDevices == null || manager.UserDevices.Count == 0)
            {
                return;
            }
            
            ScrollPanel scrollPanel = ms_window.FindGadget<ScrollPanel>("device_scroll");
            var childrenInStack = ms_window.FindGadget<StackPanel>("device_stack").StackedGadgets;

            // Assumes the stack holds one gadget per user device, in the same order. Example:
            // UserDevices ["A", "B", "C"] with "B" selected gives index 1, so the view scrolls to
            // the second stacked gadget's top; a selected device not in the list gives -1 and
            // returns.
            int index = manager.UserDevices.IndexOf(manager.SelectedDevice);
            if (index < 0)
            {
                return;
            }
            float scrollPos = childrenInStack[index].Top.ToPixels(scrollPanel);
            scrollPanel.Scroll(eGUIDirection.Vertical, scrollPos);
        }
    }
}
