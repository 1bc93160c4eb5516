/*
 * Shows a popup that offers one clickable tile for each kind of room layer, and creates the chosen
 * layer. ShowWindow builds a new instance and opens it at the mouse. The constructor loads the
 * borderless frame layout, adds the header icon and builds the panel in grid mode.
 * CreatePanelLayout defines the LayerDef table and passes each entry to AddLayerButton. Each
 * tile's hover handlers call ShowLayerDescription to fill or disable the shared title and
 * description labels. Its mouse-down handler calls CreateLayer, which runs the entry's action and
 * then closes and destroys the window.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    class RoomEditor_CreateLayerWindow : PopupWindow
    {
        StackPanel m_wrapPanel;
        ListBox m_listBox;
        Button m_listViewButton;
        Button m_gridViewButton;
        GUIBase m_panel;
        /// <summary>
        /// Records the mode that CreatePanelLayout was last called with.
        /// </summary>
        bool m_bGridView = false;
        Label m_layerTitle;
        Label m_layerDesc;
        IWindowInterface WindowInterface;
        
        public static void ShowWindow(IWindowInterface _iwin)
        {
            RoomEditor_CreateLayerWindow ResWnd = new RoomEditor_CreateLayerWindow(_iwin);
            
            // Each call creates a fresh window, because the constructor sets DestroyOnClose and
            // CreateLayer destroys the window after use.
            ResWnd.ActivateAtMouse(null, true, -1);
        }

        public RoomEditor_CreateLayerWindow(IWindowInterface _iwin)
        {
            WindowInterface = _iwin;
            DestroyOnClose = true;
            StyleName = "ab_drop_shadow";
            m_clientStyle = "ab_borderless_client_panel";
            LocaliseTitle = "RoomEditor_CreateLayer";

            // The frame layout must be added before the icon_cell lookup below, because that
            // gadget is searched for inside it.
            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("ABBorderlessWindowFrame")));

            //layout is created
            OnLayoutCreated.Throw();
            
            // If the frame has no icon_cell gadget, the window simply has no header icon.
            GUIBase IconCell = FindGadget("icon_cell", true);
            if (IconCell != null)
            {
                Image icon = new Image();
                icon.StyleName = "ab_add_icon";

                IconCell.AddChildGadget(icon);
            }

            // The constructor always passes true, so the window is only ever built in grid view.
            CreatePanelLayout(true);
        }

        private void SwitchLayout(bool _bGridView)
        {
        }

        void CreatePanelLayout(bool _bGridView)
        {
            m_bGridView = _bGridView;

            // The first gadget returned by the layout is taken as its root panel, and the labels
            // and content panel are looked up beneath it.
            List<IGadget> gadgets = WindowInterface.CreateLayout("RoomCreateLayerGrid");

            m_panel = gadgets[0] as GUIBase;
            ClientPanel.AddChildGadget(m_panel);

            m_layerTitle = m_panel.FindGadget<Label>("layer_title");
            m_layerDesc = m_panel.FindGadget<Label>("layer_desc");
            GUIBase content_panel = m_panel.FindGadget("content_panel");

            // Both labels start disabled and are enabled only while the mouse is over a tile.
            m_layerTitle.RequestDisabled = true;
            m_layerDesc.RequestDisabled = true;

            // Each entry holds the title and description localisation keys, an icon, a shortcut
            // name and the action that creates the layer. The array order is the order in which
            // the tiles are added.
            LayerDef[] layerdefs = new LayerDef[]
            {
                new LayerDef("RoomEdLayer_Background", "RoomEdLayerDesc_Background", "icon_RE_bglayer.png", "Create Background Layer", () => { CreateLayerOfType<GMRBackgroundLayer>("Backgrounds_"); }),
                new (
                    "RoomEdLayer_Instance",
                    "RoomEdLayerDesc_Instance",
                    "icon_RE_instancelayer.png",
                    "Create Instance Layer",
                    () => { CreateLayerOfType<GMRInstanceLayer>("Instances_"); }),
                new (
                    "RoomEdLayer_Tile",
                    "RoomEdLayerDesc_Tile",
                    "icon_RE_newtilelayer.png",
                    "Create Tile Layer",
                    () => { CreateLayerOfType<GMRTileLayer>("Tiles_"); }),


                new (
                    "RoomEdLayer_Path",
                    "RoomEdLayerDesc_Path",
                    "icon_RE_newpathlayer.png",
                    "Create Path Layer",
                    () => { CreateLayerOfType<GMRPathLayer>("Path_"); }),


                    new (
                    "RoomEdLayer_Asset",
                    "RoomEdLayerDesc_Asset",
                    "icon_RE_assetlayer.png",
                    "Create Asset Layer",
                    () => { CreateLayerOfType<GMRAssetLayer>("Assets_"); }),

                    new (
                    "RoomEdLayer_Effects",
                    "RoomEdLayerDesc_Effects",
                    "icon_RE_effectlayer.png",
                    "Create Effect Layer",
                    () => { CreateLayerOfType<GMREffectLayer>("Effect_"); }),
                new (
                    "RoomEdLayer_UI",
                    "RoomEdLayerDesc_UI",
                    new global::Graphics.IconTTF("gui_icon_font", "icon_gui_uilayer").ToString(),
                    "Create UI Layer",
                    () => CreateUILayer()) };

            // When this is false, the panel is attached but no tiles are built and m_wrapPanel
            // stays null.
            if (_bGridView)
            {
                StyleName = "room_create_layer_window_grid";
                m_wrapPanel = new StackPanel();
                m_wrapPanel.StyleName = "list_view_wrap_panel";

                content_panel.AddChildGadget(m_wrapPanel);

                foreach (var layer in layerdefs)
                {
                    AddLayerButton(layer);
                }
            }
        }

        private void CreateUILayer()
        {
            RoomEditorModule.AddUILayer();
        }

        void ShowLayerDescription(LayerDef layerDef)
        {
            if (layerDef != null)
            {
                m_layerTitle.ArgsNeedLocalisation = true;
                // The title key is passed as a localisation argument, not as the caption.
                m_layerTitle.LocalisationArguments = [layerDef.title];

                // The shortcut is looked up by the entry's hotkeyName. If none is found, the
                // description receives an empty argument. Otherwise the caption is wrapped in
                // parentheses, so a caption "T" becomes "(T)".
                var hotkey = KeyboardShortcutManager.GetHotkeyByName(layerDef.hotkeyName);
                var hotkeyStr = hotkey?.Caption;
                var strHotkey = hotkeyStr != null ? $"({hotkeyStr})" : string.Empty;

                m_layerDesc.LocalisationCaption = layerDef.desc;
                m_layerDesc.LocalisationArguments = [strHotkey];

                // The chained assignment enables both labels at once.
                m_layerTitle.RequestDisabled
                    = m_layerDesc.RequestDisabled = false;
            }
            else
            {
                // OnLeave passes null, which disables the labels again until another tile is
                // entered.
                m_layerTitle.RequestDisabled
                    = m_layerDesc.RequestDisabled = true;
            }
        }

        /// <summary>
        /// Builds one tile from the RoomLayer_Button layout, adds it to m_wrapPanel and returns its
        /// root panel. m_wrapPanel must therefore already exist.
        /// </summary>
        GUIBase AddLayerButton(LayerDef _layerDef)
        {
            List<IGadget> gadgets = WindowInterface.CreateLayout("RoomLayer_Button");
            GUIBase panel = gadgets[0] as GUIBase;

            Image icon = panel.FindGadget<Image>("resource_icon");
            Label label = panel.FindGadget<Label>("resource_label");
            icon.FontImagePath = _layerDef.icon;
            label.LocalisationCaption = _layerDef.title;

            m_wrapPanel.AddChildGadget(panel);
            // The LayerDef is stored on the tile's Tag, while the handlers below capture _layerDef
            // directly.
            panel.Tag = _layerDef;
            // Only the panel takes mouse events, so enter, leave and mouse-down fire on the tile
            // whether the cursor is over its icon, its label or the background.
            panel.HandleMouseEvents = true;
            icon.HandleMouseEvents = false;
            label.HandleMouseEvents = false;

            panel.OnEnter.DoEveryTime(
                (_mousex, _mousey, _buttons) =>
                {
                    panel.StyleName = "ab_asset_select_frame";
                    ShowLayerDescription(_layerDef);
                }
                );

            panel.OnLeave.DoEveryTime(
                (_mousex, _mousey, _buttons) =>
                {
                    panel.StyleName = "ab_asset_frame";
                    ShowLayerDescription(null);
                }
                );

            panel.OnMouseDown.DoEveryTime(
                (_mousex, _mousey, _buttons) =>
                {
                    // The _buttons value is ignored, so any button press on a tile creates its
                    // layer.
                    CreateLayer(_layerDef);
                }
                );

            
            return panel;
        }

        private void CreateLayer(LayerDef layerDef)
        {
            // With a null definition or action, nothing is created, but the window still closes.
            layerDef?.createFunc?.Invoke();

            // The popup is deactivated and then destroyed, so this instance is finished after any
            // choice.
            DeactivatePopup();
            Destroy();
        }

        /// <summary>
        /// Plain holder for one tile's data. Its fourth field is what ShowLayerDescription passes
        /// to the shortcut lookup.
        /// </summary>
        private class LayerDef
        {
            public string title;
            public string desc;
            public string icon;
            public string hotkeyName;
            public Action createFunc;

            public LayerDef(string _title, string _desc, string _icon, string _hotkeyName, Action _createFunc)
            {
                title = _title;
                desc = _desc;
                icon = _icon;
                hotkeyName = _hotkeyName;
                createFunc = _createFunc;
            }
        }

        /// <summary>
        /// The new() constraint requires a parameterless constructor on each layer type. The given
        /// name is passed to RoomEditorModule.AddLayer together with its ms_layerWindow.
        /// </summary>
        internal static void CreateLayerOfType<T>(string name) where T : GMRLayer, new()
        {
            RoomEditorModule.AddLayer<T>(name, RoomEditorModule.ms_layerWindow, false, true);
        }
    }
}
