/*
 * Plugin lifecycle and layer-creation part of the room editor module. PluginInitialised registers
 * the editor's preferences, subscribes OnPrefsChange and maps icon ligature names to glyph codes;
 * Unload undoes each of these. OnPrefsChange reloads the settings and forwards them to the static
 * settings and grid events. When dragged gadgets are dropped where no layer accepts them,
 * CreateConfirmNewLayerDialog asks whether to make a new layer, and on OK CreateLayerAndAddGadget
 * creates it through CreateNewRoomLayer, replays the drop on it and selects it. Dispose unhooks
 * the module's event handlers and tells RoomUIMan about the teardown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Reflection;

using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Renderer;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GameMakerRoomParser;

using SolbeTec.Resources;
using SolbeTec.CodeEditorCommon;
using SolbeTec.Project;
using SolbeTec.Project.TextureGroups;
using SolbeTec.Drag;
using SolbeTec.FileServices;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.RoomEditor.Tools;

using Alice;
using CorePlugins.Attributes;
using SolbeTec.Core.Filesystem;

using GMFFormat = GM2022_11.Format.FlexPanel.GMFFormat;
using GMFGrowScaling = GM2022_11.Format.FlexPanel.GMFGrowScaling;
using GMFWidgetResizeDirection = GM2022_11.Format.FlexPanel.GMFWidgetResizeDirection;
using GMFShrinkJustification = GM2022_11.Format.FlexPanel.GMFShrinkJustification;
using GMFDock = GM2022_11.Format.FlexPanel.GMFDock;
using GMFMode = GM2022_11.Format.FlexPanel.GMFMode;
using GMFLayoutMode = GM2022_11.Format.FlexPanel.GMFLayoutMode;
using GMFDirection = GM2022_11.Format.FlexPanel.GMFDirection;
using GMFAlignment = GM2022_11.Format.FlexPanel.GMFAlignment;
using GMFLabelPosition = GM2022_11.Format.FlexPanel.GMFLabelPosition;

using SolbeTec.Plugins;
using SolbeTec.Plugins.RoomEditor.UI;
using SolbeTec.Plugins.RoomEditor.UI.Menus;
using SolbeTec.Plugins.RoomEditor.UI.Gadgets;

namespace SolbeTec.Plugins.RoomEditor
{
    [Module("Room Editor", "The Room editor")]
    public partial class RoomEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
        public WeakEventStruct<EmptyCallback> OnBeginAnimation = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnStopAnimation = new WeakEventStruct<EmptyCallback>();

        /// <summary>
        /// Static, so every open room editor shares it; OnPrefsChange raises it with the whole
        /// reloaded settings object on any Room Editor preference change.
        /// </summary>
        public static WeakEventStruct<OnRoomEditorSettingsChanged> OnSettingsChanged = new WeakEventStruct<OnRoomEditorSettingsChanged>();
        /// <summary>
        /// Raised by OnPrefsChange with only the grid display settings, and only when a changed key
        /// is under the grid settings path.
        /// </summary>
        public static WeakEventStruct<OnRoomEditorGridSettingsChanged> OnGridSettingsChanged = new WeakEventStruct<OnRoomEditorGridSettingsChanged>();
        public static RoomUICanvasPreviewSettings UICanvasPreviewSettings { get; private set; } = new RoomUICanvasPreviewSettings();

        /// <summary>
        /// Stays at -1 until a desktop id is assigned.
        /// </summary>
        private int mDesktopId = -1;

        /// <summary>
        /// Shared by all editors; OnShowAssetNamesFirstChanged carries the new value to listeners.
        /// </summary>
        internal static bool msShowAssetNamesFirst = true;
        internal static WeakEventStruct<Action<bool>> OnShowAssetNamesFirstChanged = new WeakEventStruct<Action<bool>>();
        /// <summary>
        /// Maps each open room to its editor module and tab. Dispose walks it to collect the
        /// desktop ids of every open room tab.
        /// </summary>
        internal static Dictionary<GMRoom, KeyValuePair<RoomEditorModule, TabItem>> OpenRooms = new Dictionary<GMRoom, KeyValuePair<RoomEditorModule, TabItem>>();

        /// <summary>
        /// Layers whose tree node is collapsed in this editor's layer view.
        /// </summary>
        public HashSet<GMRLayer> CollapsedLayers = new HashSet<GMRLayer>();

        /// <summary>
        /// Static context menus that start null and are shared by every editor instance.
        /// </summary>
        private static ContextMenu ms_layerNodeMenu = null;
        private static ContextMenu ms_layerPanelMenu = null;
        private static Dictionary<string, XmlNode> SnappableWidgetLayouts = new Dictionary<string, XmlNode>();
        private static ContextMenu ms_uiFolderMenu = null;
        /// <summary>
        /// Shared counter that starts at 1 and is kept across all editors.
        /// </summary>
        private static int uiLayerNum = 1;
        private static bool initializedTE2Commands = false;

        #region SettingsAndSetup
        public static void PluginInitialised()
        {
            // Must run before PreferencesManager.Get, so the settings type is known when it is
            // read. The subscription below keeps RoomEditorSettings in step with later changes.
            SolbeTec.Core.Utils.Preferences.PreferencesManager.Register(typeof(RoomEditorSettings));
            RoomEditorSettings = PreferencesManager.Get<RoomEditorSettings>();
            PreferencesManager.OnChange.DoEveryTime(OnPrefsChange);

            // Register icon ligatures
            // RoomEditor icons
            global::Graphics.IconTTF.Indirection.Add("icon_roo_instance_layer", 59667);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_visibility_off", 59650);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_visibility", 59648);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_folder", 59649);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_grid_show", 59651);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_lock", 59653);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_objects", 59654);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_paths", 59655);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_play_anim", 59656);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_tileset", 59657);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_view_show", 59658);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_zoom_centre_fit", 59659);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_zoom_in", 59660);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_zoom_out", 59661);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_zoom_reset", 59662);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_any_layer", 59663);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_asset", 59664);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_background", 59665);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_delete", 59666);    
            global::Graphics.IconTTF.Indirection.Add("icon_roo_filter_effects", 59652);
            // UI Layer icons
            global::Graphics.IconTTF.Indirection.Add("icon_gui_flexbox", 59648);
            // The UI-layer and flex panel names are registered in the same dictionary as the room
            // icons, so each name must be unique across both groups.
            global::Graphics.IconTTF.Indirection.Add("icon_gui_uilayer", 59649);
            global::Graphics.IconTTF.Indirection.Add("icon_gui_flexview_toggle", 59650);
            global::Graphics.IconTTF.Indirection.Add("icon_gui_portrait", 59651);
            global::Graphics.IconTTF.Indirection.Add("icon_gui_landscape", 59652);
            global::Graphics.IconTTF.Indirection.Add("icon_gui_devices", 59653);
            global::Graphics.IconTTF.Indirection.Add("icon_flexpanel_grow", 59648);
            global::Graphics.IconTTF.Indirection.Add("icon_flexpanel_shrink", 59649);
            global::Graphics.IconTTF.Indirection.Add("icon_flexpanel_gap_row", 59650);
            global::Graphics.IconTTF.Indirection.Add("icon_flexpanel_gap_col", 59651);
        }

        /// <summary>
        /// Reverses PluginInitialised: it unregisters the settings type, drops the preference
        /// handler and removes each of the 30 ligature names that were added.
        /// </summary>
        public static void Unload()
        {
            SolbeTec.Core.Utils.Preferences.PreferencesManager.Unregister(typeof(RoomEditorSettings));
            SolbeTec.Core.Utils.Preferences.PreferencesManager.OnChange.Remove(OnPrefsChange);

            global::Graphics.IconTTF.Indirection.Remove("icon_roo_instance_layer");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_visibility_off");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_visibility");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_folder");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_grid_show");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_lock");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_objects");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_paths");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_play_anim");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_tileset");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_view_show");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_zoom_centre_fit");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_zoom_in");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_zoom_out");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_zoom_reset");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_any_layer");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_asset");    
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_background");
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_delete");    
            global::Graphics.IconTTF.Indirection.Remove("icon_roo_filter_effects");
            
            global::Graphics.IconTTF.Indirection.Remove("icon_gui_uilayer");
            global::Graphics.IconTTF.Indirection.Remove("icon_gui_flexbox");
            global::Graphics.IconTTF.Indirection.Remove("icon_gui_flexview_toggle");
            global::Graphics.IconTTF.Indirection.Remove("icon_gui_portrait");
            global::Graphics.IconTTF.Indirection.Remove("icon_gui_landscape");
            global::Graphics.IconTTF.Indirection.Remove("icon_gui_devices"); 
            global::Graphics.IconTTF.Indirection.Remove("icon_flexpanel_grow");
            global::Graphics.IconTTF.Indirection.Remove("icon_flexpanel_shrink");
            global::Graphics.IconTTF.Indirection.Remove("icon_flexpanel_gap_row");
            global::Graphics.IconTTF.Indirection.Remove("icon_flexpanel_gap_col");
        }

        /// <summary>
        /// Filters by substring. For example, a change list holding "cloud.Room Editor.Grid
        /// Settings.Size" reloads the settings and raises both the grid and general events. A list
        /// with no key containing "Room Editor" does nothing.
        /// </summary>
        static void OnPrefsChange(List<string> _settings)
        {
            if (_settings.Any(_s=>_s.Contains("Room Editor")))
            {
                RoomEditorSettings = PreferencesManager.Get<RoomEditorSettings>();

                // The HasListeners checks skip the key scan and the raise when nobody is
                // subscribed. The settings are reloaded either way.
                if (OnGridSettingsChanged.HasListeners)
                {
                    if (_settings.Any(_s=>_s.Contains("cloud.Room Editor.Grid Settings")))
                    {
                        OnGridSettingsChanged.Throw(RoomEditorSettings.GridDisplaySettings);
                    }
                }
                if (OnSettingsChanged.HasListeners)
                {
                    OnSettingsChanged.Throw(RoomEditorSettings);
                }
            }
        }

        private partial class ProportionInfo
        {
            /// <summary>
            /// Holds a tab index, a dock container and a map from int keys to float proportions.
            /// </summary>
            public int Tab;
            public IDockContainer dock;
            public Dictionary<int, float> Proportions;
        }

        /// <summary>
        /// Gathers assemblies from the loaded bundles named "RoomEditor". Plugins whose Type is
        /// "library" (compared ignoring case) are skipped, and every required assembly of the
        /// remaining plugins is handed to the tool registry.
        /// </summary>
        public static void RegisterTools()
        {
            foreach(Assembly roomeditortools in PluginManager.LoadedBundles
                        .Where(b=>b.Name == "RoomEditor")
                        .SelectMany(b=>b.Plugins)
                        .Where(p=>string.Compare(p.Type, "library", StringComparison.InvariantCultureIgnoreCase) != 0)
                        .SelectMany(p=>p.RequiredAssemblies)
                        .Select(a=>a.Assembly))
            {
                RoomEditor_Tools.RegisterTools(roomeditortools);
            }
        }

        #endregion

        #region LayerHandling GUIdrag

        /// <summary>
        /// The mouse coordinates are not used; the result only says whether
        /// PrefabUILayersFromGadgets finds any prefab UI layer among the gadgets.
        /// </summary>
        internal static bool HasPrefabUILayers(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            return PrefabUILayersFromGadgets(_gadgets).Any();
        }

        /// <summary>
        /// Adds a layer of type T with the given name through the static layer window shared by all
        /// editors.
        /// </summary>
        internal static void AddLayerToLayerWindow<T>(string name) where T : GMRLayer, new()
        {
            AddLayer<T>(name, ms_layerWindow, false, true);
        }

        /// <summary>
        /// Returns null and records nothing when the room has no layer list. Otherwise the layer
        /// object is created at once, and its naming and insertion happen inside one undoable "Add
        /// Room Layer" action.
        /// </summary>
        public GMRLayer CreateNewRoomLayer<T>(string _defaultName) where T : GMRLayer, new()
        {
            if (RoomId.layers != null)
            {
                GMRoom room = RoomId;
                ResourceList<GMRLayer> layers = RoomId.layers;

                T newLayer = new T();

                // Makes this editor the undo context before the action is recorded.
                UndoManager.SetContext(this);
                UndoManager.DoUndoableAction("Add Room Layer", room, delegate
                {
                    // Find the next number for the default layer name that is not already in use.
                    List<GMRLayer> allLayers = GMRoom.RetrieveAllSubLayers(RoomId.layers);

                    // Scans nested sublayers as well as top-level ones, so a number used anywhere
                    // in the tree is not reused. Example with prefix "Instances_": the names
                    // "Instances_1", "Instances_3" and "Instances_x" give 2, 4 and no parse, so
                    // the new layer is "Instances_4". With no matches it stays "Instances_1".
                    int defaultNumber = 1;
                    foreach(var layer in allLayers)
                    {
                        if(layer.name.StartsWith(_defaultName) == true)
                        {
                            // TryParse also accepts forms like "07" or "-2". A negative number
                            // gives at most 0 after adding 1, so it never lowers the default of 1.
                            if(int.TryParse(layer.name.Remove(0, _defaultName.Length), out int layerNumber) == true)
                            {
                                defaultNumber = Math.Max(layerNumber + 1, defaultNumber);
                            }
                        }
                    }
                    newLayer.name = _defaultName + defaultNumber.ToString();

                    // Index 0 puts the new layer at the head of the room's top-level list.
                    layers.Insert(0, newLayer);
                    newLayer.parent = RoomId;

                    RoomId.layers = layers;

                    // Finalise runs only after the name and parent are set.
                    newLayer.Finalise();
                }, null);

                return newLayer;
            }
            return null;
        }

        // Create a layer.
        public void CreateLayerAndAddGadget(List<GUIBase> _gadgets, Type layerType, float _mouseX, float _mouseY)
        {
            GMRLayer newLayer = null;
            // Only instance and asset layer types are handled. Any other type throws before
            // anything is created.
            if(layerType == typeof(GMRInstanceLayer))
            {
                newLayer = CreateNewRoomLayer<GMRInstanceLayer>("Instances_");
            }
            else if(layerType == typeof(GMRAssetLayer))
            {
                newLayer = CreateNewRoomLayer<GMRAssetLayer>("Assets_");
            }
            else
            {
                throw new Exception("Layer type is not handled");
            }
            
            // Finds the edit-area gadget bound to the new layer. If none is found, the method
            // returns without replaying the drop or changing the selection.
            GUIBase e = RoomEditArea.GetAllGadgets().FirstOrDefault(x => x is RoomEditor_Layer && (x as RoomEditor_Layer).BoundLayer == newLayer);
            if (e == null)
                return;

            // Replays the original drop on each child of the new layer's gadget, passing the same
            // gadgets and mouse position, so the dragged resources land on the new layer.
            e.Gadgets.ForEach(x => x.OnGadgetDropped.Throw(_gadgets, _mouseX, _mouseY));

            // Select the new layer we just created.
            ResourceList<GMRLayer> layerList = new ResourceList<GMRLayer>
            {
                newLayer
            };
            // Updates the view selection first, then runs the select_layers command with the new
            // layer as both the selection and the primary layer.
            LayersSelectedInView(layerList);
            Command.execute("select_layers", RoomId, layerList, layerList[0]);
        }

        /// <summary>
        /// Runs _onAccept only on OK. Any other result simply closes the dialog. The dialog is kept
        /// in ActionConfirmDialog.
        /// </summary>
        public void ShowConfirmNewUILayerDialog(System.Action _onAccept)
        {
            RoomEditorModule gefm = this;
            var resultsFunction = new ConfirmDialog.ConfirmDialogResult((ConfirmDialog.eResult _result) =>
                {
                    if(_result == ConfirmDialog.eResult.OK)
                    {
                        _onAccept.Invoke();
                    }
                });
            

            ActionConfirmDialog = ConfirmDialog.ShowDialog("CreateNewLayerCancelDialog", resultsFunction, 
                                                           "RoomUI_CreateUILayerMsg", "Dialog_Confirm",
                                                           "cloud.Room Editor.UILayers.Confirm Dialogs.createUILayerConfirm",
                                                           true, gefm.DesktopId, null);
        }

        /// <summary>
        /// The dialog has no result callback. The layer name is passed as its single localisation
        /// argument.
        /// </summary>
        public void ShowConfirmLockedLayerDialog(string _layerName)
        {
            this.ActionConfirmDialog = ConfirmDialog.ShowDialog("MessageDialogCheckbox", null, "RoomEditor_InvalidDragLayerFrozenOrInvisible", "Dialog_Confirm",
                "cloud.Room Editor.Confirm Dialogs.invalidDragLockedInvisibleLayer", true, this.DesktopId, new string[] { _layerName });
        }

        /// <summary>
        /// Returns either a create-layer confirmation or, when no layer type fits, a message
        /// explaining why the drag was refused.
        /// </summary>
        public static ConfirmDialog CreateConfirmNewLayerDialog(List<GUIBase> _gadgets, RoomEditor_Room _room, float _mouseX, float _mouseY)
        {
            string message = null;
            string messageKey = null;
            Type layerType = null;
            // The instance check comes first, so a mixed drag containing any instance-layer
            // resource offers an instance layer even if other gadgets suit an asset layer.
            if(_gadgets.Any(x=>GMRInstanceLayer.LayerAcceptsType((x.Tag as ResourceBase)?.GetType())) == true)
            {
                layerType = typeof(GMRInstanceLayer);
                message = "RoomEditor_InvalidDragGadgetCreateNewLayer_Instance";
                messageKey = "cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewInstanceLayer";
            }
            else if(_gadgets.Any(x=>GMRAssetLayer.LayerAcceptsType((x.Tag as ResourceBase)?.GetType())) == true)
            {
                layerType = typeof(GMRAssetLayer);
                message = "RoomEditor_InvalidDragGadgetCreateNewLayer_Asset";
                messageKey = "cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewAssetLayer";
            }
            if(layerType != null)
            {
                // The dragged gadgets are copied into a static field, so only one pending drop
                // exists at a time. The callback below reads that field, not the caller's list.
                ms_pendingDraggedGadgets = new List<GUIBase>(_gadgets);

                return ConfirmDialog.ShowDialog("CreateNewLayerCancelDialog",
                    delegate (ConfirmDialog.eResult _result)
                    {
                        if (_result == ConfirmDialog.eResult.OK)
                        {
                            _room.OwnerModule.CreateLayerAndAddGadget(ms_pendingDraggedGadgets, layerType, _mouseX, _mouseY);
                        }
                        // Runs for every result, OK or not, so the pending list never outlives the
                        // dialog.
                        ms_pendingDraggedGadgets.Clear();
                        ms_pendingDraggedGadgets = null;
                    },
                    message, "Dialog_Confirm", messageKey, true, _room.WindowInterface.FindContainingDesktop(_room));
            }
            
            // The type-specific message is used only when all gadgets share one resource type,
            // that type is unsupported and the language has its singular name. Any other case
            // keeps the generic message.
            string resourcetypemessage = "RoomEditor_InvalidDragGadget";
            string[] arg = null;
            // The first tag's type is null when the list is empty or the tag is not a
            // ResourceBase, and then the generic message is used.
            Type lastTagType = (_gadgets.FirstOrDefault()?.Tag as ResourceBase)?.GetType();
            // Paths and tile sets pass IsSupportedAssetType, so a drag made only of them still
            // gets the generic message.
            if (lastTagType != null && _gadgets.All(x => (x.Tag as ResourceBase)?.GetType() == lastTagType) && !IsSupportedAssetType(lastTagType))
            {
                string langkey = IDEAssetData.GetData(lastTagType.Name)?.singularName;
                if (Language.HasString(langkey))
                {
                    resourcetypemessage = "RoomEditor_InvalidDragGadgetType";
                    arg = new string[] { Language.GetString(langkey) };
                }
            }

            return ConfirmDialog.ShowDialog("MessageDialogCheckbox", null, resourcetypemessage, "Dialog_Confirm",
                "cloud.Room Editor.Confirm Dialogs.invalidDragResources", true, _room.WindowInterface.FindContainingDesktop(_room), arg);
        }

        /// <summary>
        /// True for types that an instance or asset layer accepts, and also for GMPath and
        /// GMTileSet.
        /// </summary>
        public static bool IsSupportedAssetType(Type type)
        {
            // If we support the type then we can drag it in.
            if (GMRInstanceLayer.LayerAcceptsType(type))
            {
                return true;
            }

            // If we support the type then we can drag it in.
            if (GMRAssetLayer.LayerAcceptsType(type))
            {
                return true;
            }

            if (type == typeof(GMPath) || type == typeof(GMTileSet))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Wraps ShowDialog with the warning title and forwards the result to _ondialogconfirm. The
        /// last argument is the do-not-show-again preference name.
        /// </summary>
        public static SolbeTec.GUI.Gadgets.ConfirmDialog CreateConfirmDeleteDialog(String _layoutname, SolbeTec.GUI.Gadgets.ConfirmDialog.ConfirmDialogResult _ondialogconfirm, string _message, List<string> _messageargs, string _doNotShowAgainPreferenceName)
        {
            var dialog = ConfirmDialog.ShowDialog(_layoutname,
                delegate(ConfirmDialog.eResult _result)
                {
                    _ondialogconfirm.Invoke(_result);
                },
                _message, "Dialog_Warning", _doNotShowAgainPreferenceName, true);
            // ShowDialog can return null, so the style and message arguments are applied only when
            // a dialog is returned.
            if(dialog != null)
            {
                // Smaller
                dialog.StyleName = "room_delete_parentitems_dialog";

                if(_messageargs!=null)
                dialog.MessageLabel.LocalisationArguments = _messageargs.ToArray();
            }

            return dialog;
        }

        /// <summary>
        /// Joins item names with ", ". For items "a" and "b" it builds "a, b, " and then trims to
        /// "a, b". An empty list gives "". TrimEnd also strips any commas or spaces that end the
        /// last name itself.
        /// </summary>
        public static String CreateNameListString<T>(List<T> _list)
        {
            String namestring = "";
            foreach (T item in _list)
            {
                // The name member is looked up at run time through dynamic, so an item type
                // without one fails only when this line runs.
                namestring += ((dynamic)item).name + ", ";
            }
            return namestring.TrimEnd(',', ' ');
        }

        #endregion

        /// <summary>
        /// Runs the full cleanup, then stops the finaliser from calling Dispose(false) again.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources. 
            Dispose(true);
            // Suppress finalization of this disposed instance. 
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern. 
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing. Managed cleanup runs only on the
            // Dispose() path; the finaliser path only sets the flag.
            if(!disposed)
            {
                if(disposing)
                {
                    RoomEditor_TileLayer.RoomEditor_TileLayer_Quit();

                    if (RoomTools != null)
                    {
                        RoomTools.OnRoomEditorDisposed();
                    }

                    // This notification runs while RoomId is still set; the room reference is
                    // cleared right after.
                    RoomUIMan.OnRoomEditorDisposing(this);
                    RoomId = null;
                    // Unsubscribes from the static inspector, shortcut and RoomUIMan events so
                    // those sources no longer call into this module.
                    InspectorManager.OnInspectorOpened.Remove(OnInspectorOpened);
                    InspectorManager.OnInspectorMultiSelectionChange.Remove(OnInspectorMultiSelectionChange);
                    KeyboardShortcutManager.OnPreShortcutExecution.Remove(PreShortcutExecuteDelegate);
                    KeyboardShortcutManager.OnPostShortcutExecution.Remove(PostShortcutExecuteDelegate);
                    RoomUIMan.OnDisposed.Remove(OnRoomUIManDisposed);

                    PreExecuteShortcuts?.Dispose();
                    PostExecuteShortcuts?.Dispose();
                    
                    // Destroy is called only on a panel that still exists and has not been
                    // destroyed.
                    if(InstancePanel != null && InstancePanel.Destroyed == false)
                    {
                        InstancePanel?.Destroy();
                    }

                    // Collects the containing desktop of each tab in OpenRooms, one entry per open
                    // room, and passes the list to RoomUIMan.
                    List<int> desktopIDs = new List<int>();
                    foreach (KeyValuePair<GMRoom, KeyValuePair<RoomEditorModule, TabItem>> pair in OpenRooms)
                    {
                        RoomEditorModule roomeditormodule = pair.Value.Key;
                        int desktopID = IDEPackage.WindowManager.FindContainingDesktop(roomeditormodule.RoomTab);
                        desktopIDs.Add(desktopID);
                    }

                    RoomUIMan.OnRoomEditorDisposed(desktopIDs);

                    ActionConfirmDialog = null;
                }
                
                disposed = true;
            }
        }

        /// <summary>
        /// Finaliser path; it passes false so that only the disposed flag is set.
        /// </summary>
        ~RoomEditorModule()
        {
            Dispose(false);
        }
    }

}
