/*
 * Manages the room editor module's lifecycle: it registers and removes the preferences and icon
 * glyph names shared by all instances, passes preference changes on to static weak events,
 * registers tool assemblies, creates numbered layers as undoable actions, shows the dialogs for
 * drags that no layer accepts, and releases a module's subscriptions on disposal.
 * PluginInitialised and Unload are a pair, and every name or handler added by one is removed by
 * the other. A drag that no layer accepts goes through CreateConfirmNewLayerDialog. On OK it calls
 * CreateLayerAndAddGadget, which calls CreateNewRoomLayer, then replays the drop onto the new
 * layer's panel gadget and selects that layer. Static state shared across modules includes
 * RoomEditorSettings, the settings events, OpenRooms and ms_pendingDraggedGadgets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using CorePlugins;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;
using SolbeTec.GUI.Layout;
using IOPath = System.IO.Path;

namespace SolbeTec.Plugins.RoomEditor
{
    public partial class RoomEditorModule : IDisposable, IProvideIDE, IShortcutContext, IResourceEditor
    {
        public static void PluginInitialised()
        {
            // The settings type is registered before Get is called, so the static
            // RoomEditorSettings always holds a loaded instance before any change handler runs.
            PreferencesManager.Register(typeof(RoomEditorSettings));
            RoomEditorSettings = PreferencesManager.Get<RoomEditorSettings>();
            
            // OnPrefsChange is a static handler, so it is subscribed once per plugin load rather
            // than once per module; Unload removes it again.
            PreferencesManager.OnChange.DoEveryTime(OnPrefsChange);

            // Each line maps an icon name to a glyph code point in the icon font. Some code points
            // appear under several names; each name is still a separate key and must be removed by
            // name in Unload.
            global::Graphics.IconTTF.Indirection.Add("icon_roo_instance_layer", 0xE913u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_visibility_off", 0xE902u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_visibility", 0xE900u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_folder", 0xE901u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_grid_show", 0xE903u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_lock", 0xE905u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_objects", 0xE906u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_paths", 0xE907u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_play_anim", 0xE908u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_tileset", 0xE909u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_view_show", 0xE90Au);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_zoom_centre_fit", 0xE90Bu);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_zoom_in", 0xE90Cu);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_zoom_out", 0xE90Du);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_zoom_reset", 0xE90Eu);
            
            global::Graphics.IconTTF.Indirection.Add("icon_roo_any_layer", 0xE90Fu);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_asset", 0xE910u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_background", 0xE911u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_delete", 0xE912u);
            global::Graphics.IconTTF.Indirection.Add("icon_roo_filter_effects", 0xE904u);
            
            global::Graphics.IconTTF.Indirection.Add("icon_gui_flexbox", 0xE900u);
            global::Graphics.IconTTF.Indirection.Add("icon_gui_uilayer", 0xE901u);
            global::Graphics.IconTTF.Indirection.Add("icon_gui_flexview_toggle", 0xE902u);
            global::Graphics.IconTTF.Indirection.Add("icon_gui_portrait", 0xE903u);
            global::Graphics.IconTTF.Indirection.Add("icon_gui_landscape", 0xE904u);
            global::Graphics.IconTTF.Indirection.Add("icon_gui_devices", 0xE905u);
            
            global::Graphics.IconTTF.Indirection.Add("icon_flexpanel_grow", 0xE900u);
            global::Graphics.IconTTF.Indirection.Add("icon_flexpanel_shrink", 0xE901u);
            global::Graphics.IconTTF.Indirection.Add("icon_flexpanel_gap_row", 0xE902u);
            global::Graphics.IconTTF.Indirection.Add("icon_flexpanel_gap_col", 0xE903u);
        }

        public static void Unload()
        {
            // Mirrors PluginInitialised: the settings type is unregistered and the change handler
            // detached, then every icon name added there is removed again.
            PreferencesManager.Unregister(typeof(RoomEditorSettings));
            PreferencesManager.OnChange.Remove(OnPrefsChange);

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
        /// _settings holds the keys of the preferences that changed. Only a key containing "Room
        /// Editor" triggers a reload; other changes are ignored, so stale settings stay until such
        /// a key changes.
        /// </summary>
        private static void OnPrefsChange(List<string> _settings)
        {
            if (_settings.Any(_s => _s.Contains("Room Editor")))
            {
                RoomEditorSettings = PreferencesManager.Get<RoomEditorSettings>();
                
                // The grid event fires only when a grid-settings key is among the changes, so
                // listeners are not told about unrelated edits. It is thrown before the general
                // OnSettingsChanged event.
                if (OnGridSettingsChanged.HasListeners)
                {
                    if (_settings.Any(_s => _s.Contains("cloud.Room Editor.Grid Settings")))
                    {
                        OnGridSettingsChanged.Throw(RoomEditorSettings.GridDisplaySettings);
                    }
                }
                
                // The general event receives the full reloaded settings object, whatever room
                // editor key changed.
                if (OnSettingsChanged.HasListeners)
                    OnSettingsChanged.Throw(RoomEditorSettings);
            }
        }

        public static void RegisterTools()
        {
            // Picks the assemblies of the "RoomEditor" bundle, skipping plugins whose Type is
            // "library" (compared case-insensitively), and flattens the required assemblies of the
            // remaining plugins into one sequence.
            var assembliesToLoad = from bundle in PluginManager.LoadedBundles.Where(b => b.Name == "RoomEditor")
                                   from plugin in bundle.Plugins
                                   where string.Compare(plugin.Type, "library", StringComparison.InvariantCultureIgnoreCase) != 0
                                   from assembly in plugin.RequiredAssemblies
                                   select assembly.Assembly;

            foreach (var a in assembliesToLoad)
                RoomEditor_Tools.RegisterTools(a);
        }

        /// <summary>
        /// Returns the new layer, or null when the room has no layer list. The layer object is
        /// created before the undoable action, so the returned instance is the one the action
        /// names, parents and inserts.
        /// </summary>
        public GMRLayer CreateNewRoomLayer<T>(string _defaultName) where T : GMRLayer, new()
        {
            // The room is captured as an object here and passed as the undo target of the action
            // below.
            object roomId = RoomId;
            var layers = RoomId.layers;
            if (layers != null)
            {
                T newLayer = new T();
                // This module is set as the undo context before the action is recorded.
                UndoManager.SetContext(this);
                UndoManager.DoUndoableAction("Add Room Layer", roomId, delegate ()
                {
                    // Scans every layer in the room, nested ones included, for names made of
                    // _defaultName followed by an integer and picks one past the highest. Example:
                    // with "Instances_1" and "Instances_3" present, nextIndex becomes 4;
                    // "Instances_a" is ignored; with no matches the name is "Instances_1".
                    List<GMRLayer> allSubLayers = GMRoom.RetrieveAllSubLayers(RoomId.layers);
                    int nextIndex = 1;
                    foreach (GMRLayer layer in allSubLayers)
                    {
                        int index;
                        if (layer.name.StartsWith(_defaultName) && int.TryParse(layer.name.Remove(0, _defaultName.Length), out index))
                        {
                            nextIndex = Math.Max(index + 1, nextIndex);
                        }
                    }
                    newLayer.name = _defaultName + nextIndex;
                    // Inserting at position 0 puts the new layer first in the room's top-level
                    // list.
                    layers.Insert(0, newLayer);
                    newLayer.parent = RoomId;
                    RoomId.layers = layers;
                    newLayer.Finalise();
                }, null);

                return newLayer;
            }
            return null;
        }

        /// <summary>
        /// Only instance and asset layer types are handled; any other type throws before a layer is
        /// created.
        /// </summary>
        public void CreateLayerAndAddGadget(List<GUIBase> _gadgets, Type layerType, float _mouseX, float _mouseY)
        {
            GMRLayer newLayer = null;

            if (layerType == typeof(GMRInstanceLayer))
            {
                newLayer = CreateNewRoomLayer<GMRInstanceLayer>("Instances_");
            }
            else if (layerType == typeof(GMRAssetLayer))
            {
                newLayer = CreateNewRoomLayer<GMRAssetLayer>("Assets_");
            }
            else
            {
                throw new Exception("Layer type is not handled");
            }
            
            //....and add the item to the panel
            var panelGadget = RoomEditArea.GetAllGadgets().FirstOrDefault(x => x is RoomEditor_Layer && ((RoomEditor_Layer) x).BoundLayer == newLayer);
            // If no layer panel gadget is bound to the new layer (including when creation returned
            // null), the dragged gadgets are not dropped and nothing is selected.
            if (panelGadget == null)
                return;

            // The drop is replayed on each child of the new layer's panel gadget with the original
            // gadgets and mouse position.
            panelGadget.Gadgets.ForEach(x => x.OnGadgetDropped.Throw(_gadgets, _mouseX, _mouseY));

            ResourceList<GMRLayer> selectedLayers = new ResourceList<GMRLayer> {newLayer};

            // The new layer is selected in the view and through the "select_layers" command, with
            // that single layer passed as both the selection and its primary item.
            LayersSelectedInView(selectedLayers);
            Command.execute("select_layers",RoomId, selectedLayers, selectedLayers[0]);
        }

        public void ShowConfirmNewUILayerDialog(Action _onAccept)
        {
            // _onAccept runs only when the result is OK. The dialog is kept in
            // ActionConfirmDialog, and the preference key matches the do-not-show-again parameter
            // of CreateConfirmDeleteDialog.
            ActionConfirmDialog = ConfirmDialog.ShowDialog("CreateNewLayerCancelDialog", _result =>
            {
                if (_result == ConfirmDialog.eResult.OK)
                    _onAccept();
            },
            "RoomUI_CreateUILayerMsg",
            "Dialog_Confirm",
            "cloud.Room Editor.UILayers.Confirm Dialogs.createUILayerConfirm",
            true, DesktopId);
        }

        /// <summary>
        /// Shows a notice naming the layer, with no result callback; _layerName fills the message's
        /// single argument.
        /// </summary>
        public void ShowConfirmLockedLayerDialog(string _layerName)
        {
            const string messagekey = "RoomEditor_InvalidDragLayerFrozenOrInvisible";
            const string checkboxMessage = "cloud.Room Editor.Confirm Dialogs.invalidDragLockedInvisibleLayer";
            string[] messageArgs = { _layerName };

            ActionConfirmDialog = ConfirmDialog.ShowDialog("MessageDialogCheckbox", null, messagekey, "Dialog_Confirm",
                                                           checkboxMessage, true, DesktopId, messageArgs);
        }

        /// <summary>
        /// Returns either an offer to create a new layer for the drag or a plain notice that the
        /// drag is not allowed. The instance layer check comes first, so when a drag holds
        /// resources that both layer types accept, an instance layer is offered. A gadget whose Tag
        /// is not a ResourceBase is tested with a null type.
        /// </summary>
        public static ConfirmDialog CreateConfirmNewLayerDialog(List<GUIBase> _gadgets, RoomEditor_Room _room, float _mouseX, float _mouseY)
        {
            string layerCreationMessageKey = null;
            string checkboxMessageKey = null;
            Type layerType = null;

            //1. In case an instance layer accepts any of the resources
            if (_gadgets.Any(x => GMRInstanceLayer.LayerAcceptsType((x.Tag as ResourceBase)?.GetType())))
            {
                layerType = typeof(GMRInstanceLayer);
                layerCreationMessageKey = "RoomEditor_InvalidDragGadgetCreateNewLayer_Instance";
                checkboxMessageKey = "cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewInstanceLayer";
            }
                //2. In case an asset layer accepts any of the resources
            else if (_gadgets.Any(x => GMRAssetLayer.LayerAcceptsType((x.Tag as ResourceBase)?.GetType())))
            {
                layerType = typeof(GMRAssetLayer);
                layerCreationMessageKey = "RoomEditor_InvalidDragGadgetCreateNewLayer_Asset";
                checkboxMessageKey = "cloud.Room Editor.Confirm Dialogs.invalidDragResourcesCreateNewAssetLayer";
            }

            if (layerType != null)
            {
                // The gadgets are copied into a static list so the dialog callback still has them
                // after the caller's list changes. The callback clears and nulls that list
                // whatever the result, so only one pending drag is held at a time.
                ms_pendingDraggedGadgets = new List<GUIBase>(_gadgets);

                return ConfirmDialog.ShowDialog("CreateNewLayerCancelDialog", _result =>
                {
                    if (_result == ConfirmDialog.eResult.OK)
                        _room.OwnerModule.CreateLayerAndAddGadget(ms_pendingDraggedGadgets, layerType, _mouseX, _mouseY);

                    ms_pendingDraggedGadgets.Clear();
                    ms_pendingDraggedGadgets = null;
                }, layerCreationMessageKey, "Dialog_Confirm", checkboxMessageKey, true, _room.WindowInterface.FindContainingDesktop(_room));
            }

            //Show message that cannot drag some resources
            string messageKey = "RoomEditor_InvalidDragGadget";
            // Falls back to the generic message. A type-specific message is used only when every
            // gadget holds the same non-null resource type, that type is not supported, and its
            // singular name has a localised string.
            string[] messageArgs = null;

            // From here on, _gadgets must be non-empty, or this throws. A Tag that is not a
            // ResourceBase gives a null type.
            Type gadgetType = (_gadgets[0].Tag as ResourceBase)?.GetType();
            bool allSingleType = _gadgets.All(_x => (_x.Tag as ResourceBase)?.GetType() == gadgetType);

            // A drag of only paths or tilesets reaches this point because neither layer type
            // accepted it. IsSupportedAssetType still returns true for them, so they get the
            // generic message.
            if (allSingleType && gadgetType != null && !IsSupportedAssetType(gadgetType))
            {
                string typeSingularName = IDEAssetData.GetData(gadgetType.Name)?.singularName;
                if (Language.HasString(typeSingularName))
                {
                    messageKey = "RoomEditor_InvalidDragGadgetType";
                    messageArgs = new[] { Language.GetString(typeSingularName) };
                }
            }

            return ConfirmDialog.ShowDialog("MessageDialogCheckbox", null, messageKey, "Dialog_Confirm",
                                            "cloud.Room Editor.Confirm Dialogs.invalidDragResources", true,
                                            _room.WindowInterface.FindContainingDesktop(_room), messageArgs);
        }

        /// <summary>
        /// True for any type an instance or asset layer accepts, and for paths and tilesets, which
        /// neither of those checks covers.
        /// </summary>
        public static bool IsSupportedAssetType(Type type)
        {
            if (GMRInstanceLayer.LayerAcceptsType(type))
                return true;
            if (GMRAssetLayer.LayerAcceptsType(type))
                return true;
            if (type == typeof(GMPath) || type == typeof(GMTileSet))
                return true;
            return false;
        }

        public static ConfirmDialog CreateConfirmDeleteDialog(string _layoutname, ConfirmDialog.ConfirmDialogResult _ondialogconfirm,
                                                              string _message, List<string> _messageargs, string _doNotShowAgainPreferenceName)
        {
            // ShowDialog may return null, in which case the style and message arguments are
            // skipped and null is returned, so callers must handle a null dialog. The desktop id
            // -1 is passed instead of a specific desktop.
            var dialog = ConfirmDialog.ShowDialog(_layoutname, _result => _ondialogconfirm(_result), _message, "Dialog_Warning",
                                  _doNotShowAgainPreferenceName, true, -1);
            if (dialog != null)
            {
                dialog.StyleName = "room_delete_parentitems_dialog";
                if (_messageargs != null)
                     dialog.MessageLabel.LocalisationArguments = _messageargs.ToArray();
            }

            return dialog;
        }

        /// <summary>
        /// Joins the name members of the items, read through dynamic binding, so an item type
        /// without a name member fails at run time. Example: names "A" and "B" build "A, B, ", and
        /// trimming gives "A, B"; an empty list gives "".
        /// </summary>
        public static string CreateNameListString<T>(System.Collections.Generic.List<T> _list)
        {
            string s = "";
            foreach (var i in _list)
            {
                s += ((dynamic)i).name + ", ";
            }
            return s.TrimEnd(new[] { ',', ' ' });
        }

        /// <summary>
        /// Standard dispose pattern: managed cleanup runs only from this call, and suppressing
        /// finalization stops the finaliser from running Dispose(false) later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls no-ops. The finaliser path only sets the flag
            // and releases no managed objects.
            if (!disposed)
            {
                if (disposing)
                {
                    RoomEditor_TileLayer.RoomEditor_TileLayer_Quit();
                    if (RoomTools != null)
                        RoomTools.OnRoomEditorDisposed();

                    // The UI manager is told of the disposal while RoomId is still set, and RoomId
                    // is cleared right after.
                    RoomUIMan.OnRoomEditorDisposing(this);
                    RoomId = null;

                    // Removes every handler this module added to the inspector, shortcut and UI
                    // manager events, so none of them call back into the disposed module.
                    InspectorManager.OnInspectorOpened.Remove(OnInspectorOpened);
                    InspectorManager.OnInspectorMultiSelectionChange.Remove(OnInspectorMultiSelectionChange);
                    KeyboardShortcutManager.OnPreShortcutExecution.Remove(PreShortcutExecuteDelegate);
                    KeyboardShortcutManager.OnPostShortcutExecution.Remove(PostShortcutExecuteDelegate);
                    RoomUIMan.OnDisposed.Remove(OnRoomUIManDisposed);

                    PreExecuteShortcuts?.Dispose();
                    PostExecuteShortcuts?.Dispose();

                    if (InstancePanel != null && !InstancePanel.Destroyed)
                        InstancePanel.Destroy();

                    // Collects the containing desktop of the tab of every entry in OpenRooms, not
                    // only this module's room, and hands the ids to the UI manager.
                    List<int> desktopIds = new List<int>();
                    foreach (var openRoom in OpenRooms)
                    {
                        RoomEditorModule module = openRoom.Value.Key;
                        desktopIds.Add(IDEPackage.WindowManager.FindContainingDesktop(module.RoomTab));
                    }
                    RoomUIMan.OnRoomEditorDisposed(desktopIds);

                    ActionConfirmDialog = null;
                }
                disposed = true;
            }
        }

        ~RoomEditorModule()
        {
            Dispose(false);
        }

        /// <summary>
        /// Static events raised by OnPrefsChange: the first for any room editor setting, the second
        /// only for grid settings changes.
        /// </summary>
        public static WeakEventStruct<OnRoomEditorSettingsChanged> OnSettingsChanged = new WeakEventStruct<OnRoomEditorSettingsChanged>();
        public static WeakEventStruct<OnRoomEditorGridSettingsChanged> OnGridSettingsChanged = new WeakEventStruct<OnRoomEditorGridSettingsChanged>();

        public static RoomUICanvasPreviewSettings UICanvasPreviewSettings { get; private set; } = new RoomUICanvasPreviewSettings();
        internal static bool msShowAssetNamesFirst = true;
        internal static WeakEventStruct<Action<bool>> OnShowAssetNamesFirstChanged = new WeakEventStruct<Action<bool>>();

        public WeakEventStruct<EmptyCallback> OnBeginAnimation = new WeakEventStruct<EmptyCallback>();
        public WeakEventStruct<EmptyCallback> OnStopAnimation = new WeakEventStruct<EmptyCallback>();

        // ROOM MANAGER
        internal static Dictionary<GMRoom, KeyValuePair<RoomEditorModule, TabItem>> OpenRooms = new Dictionary<GMRoom, KeyValuePair<RoomEditorModule, TabItem>>();

        /// <summary>
        /// -1 until a desktop is assigned.
        /// </summary>
        private int mDesktopId = -1;
        
        /// <summary>
        /// Holds the layers shown collapsed in this module's layer tree.
        /// </summary>
        public HashSet<GMRLayer> CollapsedLayers = new HashSet<GMRLayer>();
        
#region Layer Tools
        private partial class ProportionInfo
        {
            public int Tab;
            public IDockContainer dock;
            public Dictionary<int, float> Proportions;
        }
        private static ContextMenu ms_layerNodeMenu = null;
        private static ContextMenu ms_layerPanelMenu = null;
        private static Dictionary<string, XmlNode> SnappableWidgetLayouts = new Dictionary<string, XmlNode>();
        
#endregion
        
#region Asset Menu
        private static ContextMenu ms_uiFolderMenu = null;
#endregion
        
#region UI Editing
        /// <summary>
        /// Shared by all modules because it is static.
        /// </summary>
        private static int uiLayerNum = 1;
#endregion
        private static bool initializedTE2Commands = false;
        
        /// <summary>
        /// Accepts a drop when at least one prefab UI layer can be drawn from the gadgets; the
        /// mouse position does not affect the result.
        /// </summary>
        internal static bool AcceptsPrefabUILayerDrop(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            return PrefabUILayersFromGadgets(_gadgets).Any();
        }

        internal static void AddLayerToLayerWindow<T>(string name) where T : GMRLayer, new()
        {
            AddLayer<T>(name, ms_layerWindow, false, true);
        }
    }
}
