/*
 * Saves and restores the room editor's per-project layout under a single RoomEditArea XML element:
 * pan position, floating properties pages for instances and graphics (with any object editor and
 * code window), selected layers and items, and grid settings. SaveProjectLayout writes the child
 * elements that RestoreLayout later matches by name. RestoreLayout reopens properties pages while
 * it reads, then loads the grid, then selects layers and finally items. The file also holds
 * CSS-bound properties that push values into the four mouse helpers, static conversions from
 * selections to mouse interaction items, and the handlers for input, drag and drop, mouse enter
 * and leave, and focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
namespace SolbeTec.Plugins.RoomEditor
{
    public partial class RoomEditor_Room : PanArea, ISmartGuideClient
    {
        //---------------------------------------------------------------
        //--- ACCESSORS
        //---------------------------------------------------------------

        #region --- ACCESSORS - PANAREA ---
        /// <summary>
        /// Saves the pan information and any open item properties pages to the project file.
        /// </summary>
        /// <param name="_xmlDoc">The document to save the info in</param>
        /// <param name="_layoutNode">The relevant area of the document</param>
        internal void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            // Every saved value goes under this one element, and RestoreLayout ignores any node
            // whose LocalName is not RoomEditArea. Its children are PanArea, Properties, Selected,
            // plus whatever RoomGrid.SaveLayout writes.
            XmlElement e = _xmlDoc.CreateElement("RoomEditArea");

            //--- Save the pan-area
            PanAreaInfo panInfo = new PanAreaInfo(this, "PanArea");
            // The child name "PanArea" is the name RestoreLayout looks for before it rebuilds a
            // PanAreaInfo.
            panInfo.SaveLayout(_xmlDoc, e);

            //--- Save the properties
            XmlElement p = _xmlDoc.CreateElement("Properties");
            // Each open properties page is written according to the type of its Tag. The instance
            // test comes first because the restore side reaches instances through a GMRItem cast.
            // Tags that are neither type are skipped.
            foreach (RoomEditor_SelectedItem prop in m_properties)
            {
                //--- Instances or Graphics?
                GMRInstance instance = prop.Tag as GMRInstance;
                GMRItem item = prop.Tag as GMRItem;

                if (instance != null)
                    SaveInstanceLayoutXml(instance, _xmlDoc, p);
                else if (item != null)
                    SaveItemLayoutXml(item, _xmlDoc, p);
            }
            e.AppendChild(p);

            //--- Graphics
            XmlElement s = _xmlDoc.CreateElement("Selected");
            // Layers are stored by name in an attribute called GUID. RestoreLayout reads GUID back
            // and compares it with layer.name, so a saved layer "Walls" is found again only while
            // a layer still has that exact name.
            if (SelectedLayers != null)
                foreach (GMRLayer layer in SelectedLayers)
                {
                    XmlElement leHendl = _xmlDoc.CreateElement("Layer");
                    leHendl.SetAttribute("GUID", layer.name);
                    s.AppendChild(leHendl);
                }

            // Only selections whose Tag is a ResourceBase are kept, each as a name and hosted file
            // path pair. RestoreLayout resolves that pair with
            // ProjectManager.Current.FindResource.
            if (m_selections != null)
                foreach (RoomEditor_SelectedItem sel in m_selections)
                {
                    //--- Instances or Graphics?
                    ResourceBase resourceBase = sel.Tag as ResourceBase;
                    if (resourceBase != null)
                    {
                        XmlElement selHendl = _xmlDoc.CreateElement("Item");
                        selHendl.SetAttribute("name", resourceBase.name);
                        selHendl.SetAttribute("path", resourceBase.GetHostedFilePath());
                        s.AppendChild(selHendl);
                    }
                }

            e.AppendChild(s);

            // The grid writes into e itself rather than into a child made here, and RestoreLayout
            // hands the same element to RoomGrid.LoadLayout.
            RoomGrid.SaveLayout(_xmlDoc, e);

            _layoutNode.AppendChild(e);
        }

        //---------------------------------------------

        private void SaveInstanceLayoutXml(GMRInstance _instance, XmlDocument _xmlDoc, XmlElement _properties)
        {
            Window oeoWindow = null;

            //--- Save the position of the instance properties
            WorkspaceChain propertiesChain = GetItemPropertiesChain(_instance, false);
            // An entry is written only when the instance already has a properties chain, so an
            // instance with no open page leaves nothing in the Properties element.
            if (propertiesChain != null)
            {
                XmlElement instance = _xmlDoc.CreateElement("Instance");
                instance.SetAttribute("name", _instance.name);
                instance.SetAttribute("path", _instance.GetHostedFilePath());
                // The position is saved only when the chain sits in a FloatingWorkspaceArea.
                // Otherwise no FloatingWorkspaceArea child is written, and on restore the page
                // keeps whatever placement OpenItemProperties gives it.
                FloatingWorkspaceArea fwa = propertiesChain.parent as FloatingWorkspaceArea;
                if (fwa != null)
                {
                    FloatingWorkspaceAreaInfo fwaInfo = new FloatingWorkspaceAreaInfo(fwa, "FloatingWorkspaceArea");
                    fwaInfo.SaveLayout(_xmlDoc, instance);
                }

                //--- Open Object Editor needs to know the position the editor
                oeoWindow = GetItemPropertiesWindow(_instance, false);

                //--- Save any code window layout
                DocumentWindow cw = GetInstanceCodeWindow(_instance, false);

                //--- Save any Object Editor layout
                if (oeoWindow != null)
                {
                    // The object editor is found by following chain links from the
                    // "instance_editobject" button to the first Window whose Owner is an
                    // IProvideIDE. That owner writes its own layout only if it implements
                    // ISaveLayout. On restore an "ObjectEditor" child triggers the
                    // "open_object_editor" command.
                    Button b = oeoWindow.FindGadget<Button>("instance_editobject", true);
                    if (b != null)
                    {
                        ISaveLayout oe = (propertiesChain.GetChainLinksFrom(b).FirstOrDefault(_g => _g is Window && _g.Owner is IProvideIDE) as Window)?.Owner as ISaveLayout;
                        if (oe != null)
                            oe.SaveLayout(_xmlDoc, instance, false);
                    }
                }

                if (cw != null)
                {
                    // The code window's own layout element is appended first, and the chain layout
                    // is then written inside it. RestorePropertiesLayouts rebuilds the window from
                    // a child named DocumentWindow.
                    XmlElement cwe = cw.CreateLayoutXml(_xmlDoc);
                    instance.AppendChild(cwe);
                    DocumentWindow.WriteChainLayout(cw, _xmlDoc, cwe);
                }

                // The Instance element is appended only in this branch, together with whichever
                // optional children were found above.
                _properties.AppendChild(instance);
            }
        }

        //---------------------------------------------

        private void SaveItemLayoutXml(GMRItem _item, XmlDocument _xmlDoc, XmlElement _properties)
        {
            //--- Save the position of the item properties
            XmlElement graphic = _xmlDoc.CreateElement("Graphic");

            graphic.SetAttribute("name", _item.name);
            graphic.SetAttribute("path", _item.GetHostedFilePath());
            // The chain's parent is read as the floating area that positions this graphic's
            // properties page. Unlike instances, a Graphic element is written for every GMRItem
            // page.
            FloatingWorkspaceAreaInfo info = new FloatingWorkspaceAreaInfo(GetItemPropertiesChain(_item, false).parent as FloatingWorkspaceArea, "FloatingWorkspaceArea");
            info.SaveLayout(_xmlDoc, graphic);

            _properties.AppendChild(graphic);
        }

        //---------------------------------------------

        /// <summary>
        /// Restores room information from the given XML node.
        /// </summary>
        /// <param name="_layoutNode">The node in the project info XML file that contains the room information.</param>
        internal void RestoreLayout(XmlNode _layoutNode)
        {
            // A node that is not a RoomEditArea element is ignored without any error.
            XmlElement e = _layoutNode as XmlElement;
            if (e != null && e.LocalName == "RoomEditArea")
            {
                foreach (XmlNode n in e.ChildNodes)
                    if ("PanArea" == n.LocalName)
                    {
                        PanAreaInfo panInfo = new PanAreaInfo("PanArea");
                        panInfo.LoadLayout(n);
                        // The pan position is not applied at once. DoOnce applies it after the
                        // next layout update.
                        OnPostLayoutUpdate.DoOnce((_updated, _content, _clip) => { RestorePanAreaInfo(panInfo); });
                    }

                List<ResourceBase> selections = new List<ResourceBase>();
                List<GMRLayer> layerSelections = new List<GMRLayer>();
                // orderedProperties and orderedLayers are filled from the Selected element. If no
                // Selected element is present they stay empty, and nothing is then selected.
                List<KeyValuePair<string, string>> orderedProperties = new List<KeyValuePair<string, string>>();
                List<string> orderedLayers = new List<string>();

                // The Properties element is restored as soon as it is met, so properties pages
                // reopen before any selection is made. If several Selected elements exist, the
                // last one read wins.
                foreach (XmlNode n in e.ChildNodes)
                {
                    if ("Selected" == n.LocalName)
                        GetSelectedItemsAndLayers(n, out orderedProperties, out orderedLayers);
                    else if ("Properties" == n.LocalName)
                        RestorePropertiesLayout(n);
                }

                //--- Set up the selections
                foreach (KeyValuePair<string, string> prop in orderedProperties)
                {
                    // Each saved name and path pair is resolved through the project. Pairs that no
                    // longer resolve to a GMRItem are dropped silently.
                    GMRItem item = ProjectManager.Current.FindResource(prop.Key, prop.Value) as GMRItem;
                    if (item != null)
                        selections.Add(item);
                }

                //--- Set up layer selections
                List<GMRLayer> allLayers = BoundRoom.AllLayers();
                foreach (string layerName in orderedLayers)
                {
                    GMRLayer layer = allLayers.Find(_layer => _layer.name == layerName);
                    if (layer != null)
                        layerSelections.Add(layer);
                }

                // The grid loads from the same RoomEditArea element, before the saved layers are
                // selected and then the saved items.
                RoomGrid.LoadLayout(e);
                SelectLayers(layerSelections.ToResourceList());
                SelectItems(selections);
            }
        }

        //---------------------------------------------

        private void GetSelectedItemsAndLayers(XmlNode _node, out List<KeyValuePair<string, string>> _selectedItems, out List<string> _selectedLayers)
        {
            // Both outputs are set to null first and assigned the filled lists at the end. A
            // normal return always yields two non-null lists, possibly empty.
            _selectedItems = null;
            _selectedLayers = null;

            List<KeyValuePair<string, string>> selectedItems = new List<KeyValuePair<string, string>>();
            List<string> layerSelections = new List<string>();
            foreach (XmlNode n in _node.ChildNodes)
            {
                XmlElement e = n as XmlElement;
                if (e != null)
                {
                    if ("Layer" == e.Name)
                    {
                        string nameAttr = e.GetAttribute("GUID");
                        // GetAttribute returns an empty string when the attribute is missing, so
                        // layer entries without a GUID value are skipped.
                        if (!string.IsNullOrEmpty(nameAttr))
                            layerSelections.Add(nameAttr);
                    }
                    else if ("Item" == e.Name)
                    {
                        string nameAttr = e.GetAttribute("name");
                        string pathAttr = e.GetAttribute("path");
                        // Both name and path are required. An Item with name="Tree" but no path is
                        // dropped.
                        if (!string.IsNullOrEmpty(nameAttr) && !string.IsNullOrEmpty(pathAttr))
                        {
                            KeyValuePair<string, string> p = new KeyValuePair<string, string>(nameAttr, pathAttr);
                            selectedItems.Add(p);
                        }
                    }
                }

            }

            _selectedItems = selectedItems;
            _selectedLayers = layerSelections;
        }

        //---------------------------------------------

        private void RestorePropertiesLayout(XmlNode _node)
        {
            // ids and nodes are parallel lists: ids[i] identifies the resource whose saved XML is
            // nodes[i]. Both grow only together, which RestorePropertiesLayouts relies on.
            List<KeyValuePair<string, string>> ids = new List<KeyValuePair<string, string>>();
            List<XmlNode> nodes = new List<XmlNode>();
            //--- Pull out the relevant info
            foreach (XmlNode n in _node.ChildNodes)
            {
                if ("Instance" == n.LocalName || "Graphic" == n.LocalName)
                {
                    XmlElement e = n as XmlElement;
                    string nameAttr = e.GetAttribute("name");
                    string pathAttr = e.GetAttribute("path");
                    // Instance or Graphic entries missing either attribute are skipped, so they
                    // never reach RestorePropertiesLayouts.
                    if (!string.IsNullOrEmpty(nameAttr) && !string.IsNullOrEmpty(pathAttr))
                    {
                        ids.Add(new KeyValuePair<string, string>(nameAttr, pathAttr));
                        nodes.Add(n);
                    }
                }
            }

            RestorePropertiesLayouts(ids, nodes);
        }

        //---------------------------------------------

        private void RestorePropertiesLayouts(List<KeyValuePair<string, string>> _ids, List<XmlNode> _nodes)
        {
            for (int i = 0; i < _ids.Count; ++i)
            {
                string id = _ids[i].Key;
                string relPath = _ids[i].Value;
                XmlNode props = _nodes[i];

                ResourceBase rb = null;
                // When BoundRoom is null, rb stays null and the entry is skipped. Entries that
                // fail to resolve to a GMRItem are skipped too.
                BoundRoom?.GetResource(id, relPath, true, out rb);
                GMRItem item = rb as GMRItem;
                if (item != null)
                {
                    GMRInstance instance = item as GMRInstance;
                    if (instance != null)
                    {
                        //--- Create the create item window
                        Window oeoWindow = OpenItemProperties(instance, true, false);
                        WorkspaceChain propertiesChain = GetItemPropertiesChain(instance, false);

                        // Children are applied in document order. A FloatingWorkspaceArea child
                        // repositions the page, an ObjectEditor child reopens the object editor,
                        // and a DocumentWindow child rebuilds the code window.
                        foreach (XmlNode prop in props.ChildNodes)
                        {
                            if ("FloatingWorkspaceArea" == prop.LocalName)
                            {
                                FloatingWorkspaceAreaInfo info = new FloatingWorkspaceAreaInfo("FloatingWorkspaceArea");
                                info.LoadLayout(prop);
                                (propertiesChain.parent as FloatingWorkspaceArea).RestoreFloatingWorkspaceAreaInfo(info);
                            }
                            else if ("ObjectEditor" == prop.LocalName)
                            {
                                Button b = oeoWindow.FindGadget<Button>("instance_editobject", true);
                                // The saved ObjectEditor node is passed to the command together
                                // with the chain, the button and the instance, so the editor can
                                // take up its earlier layout.
                                Command.execute("open_object_editor", prop, propertiesChain, b, instance);
                            }
                            else if ("DocumentWindow" == prop.LocalName)
                            {
                                // If the window cannot be rebuilt from the XML it returns null,
                                // and no code window is attached.
                                DocumentWindow cw = DocumentWindow.RestoreFromLayoutXml(prop);
                                if (cw != null)
                                    InitialiseInstanceCodeWindow(instance, cw, propertiesChain);
                            }
                        }
                    }
                    else
                    {
                        //--- Create the create item window
                        OpenItemProperties(item, true, false);

                        // Graphics carry only a floating position, so every other child element is
                        // ignored here.
                        WorkspaceChain propertiesChain = GetItemPropertiesChain(item, false);
                        foreach (XmlNode prop in props.ChildNodes)
                        {
                            if ("FloatingWorkspaceArea" == prop.LocalName)
                            {
                                FloatingWorkspaceAreaInfo info = new FloatingWorkspaceAreaInfo("FloatingWorkspaceArea");
                                info.LoadLayout(prop);
                                (propertiesChain.parent as FloatingWorkspaceArea).RestoreFloatingWorkspaceAreaInfo(info);
                            }
                        }
                    }
                }
            }
        }
        private void SelectLayers(ResourceList<GMRLayer> _layers)
        {
            // An empty list leaves the current layer selection unchanged. Otherwise the selection
            // is replaced, and the "select_layers" command receives the last layer in the list as
            // its final argument.
            if (_layers.Count == 0)
                return;

            SelectedLayers = _layers;
            Command.execute("select_layers", BoundRoom, SelectedLayers, _layers.Last());
        }

        //---------------------------------------------

        private static Hotkey GetHotkey(string name)
        {
            return KeyboardShortcutManager.GetHotkeyByName(name);
        }
        #endregion

        #region --- ACCESSORS - ROOMEDITOR ---

        /// <summary>
        /// RotateOrigin_StyleName reads through RotateOrigin, so that value must be set before the
        /// name is used.
        /// </summary>
        [CSSFlags(eCSSFlags.None)]
        public GUIStyle RotateOrigin
        {
            // RotateOrigin can only be set inside this class.
            get;
            private set;
        }

        [CSS("rotate_origin_style", "Style applied to to the rotate origin icon")]
        public string RotateOrigin_StyleName
        {
            get { return RotateOrigin.StyleName; }
            set { RotateOrigin.StyleName = value; }
        }

        //---------------------------------------------

        [CSS("min_mouse_drag", "The minimum mouse movement required to trigger dragging the selected items")]
        public int MinMouseDrag
        {
            // Each set copies the value into the scale, frame-resize, translate and rotate
            // helpers, so all four helpers must exist before CSS assigns this property.
            // ResizeThickness and RotateThickness below follow the same pattern.
            get { return m_minMouseDrag; }
            set
            {
                m_minMouseDrag = value;
                m_scaleHelper.MinMouseDrag = value;
                m_frameResizeHelper.MinMouseDrag = value;
                m_translateHelper.MinMouseDrag = value;
                m_rotateHelper.MinMouseDrag = value;
            }
        }

        //---------------------------------------------

        [CSS("resize_thickness", "The thickness of the resize selection area border")]
        public GUIMeasurement ResizeThickness
        {
            get { return m_resizeThickness; }
            set
            {
                m_resizeThickness = value;
                m_scaleHelper.ResizeThickness = value;
                m_frameResizeHelper.ResizeThickness = value;
                m_translateHelper.ResizeThickness = value;
                m_rotateHelper.ResizeThickness = value;
            }
        }

        //---------------------------------------------

        [CSS("rotate_thickness", "The thickness of the rotate selection area border")]
        public GUIMeasurement RotateThickness
        {
            get { return m_rotateThickness; }
            set
            {
                m_rotateThickness = value;
                m_scaleHelper.RotateThickness = value;
                m_frameResizeHelper.RotateThickness = value;
                m_translateHelper.RotateThickness = value;
                m_rotateHelper.RotateThickness = value;
            }
        }

        //---------------------------------------------

        [CSS("move_cursor", "The cursor to use for moving room items")]
        public string MoveCursor { get; set; }

        [CSS("scale_cursor", "The cursor to use for scaling room items")]
        public string ScaleCursor { get; set; }

        [CSS("rotate_cursor", "The cursor to use for rotating room items")]
        public string RotateCursor { get; set; }

        //---------------------------------------------

        public bool AllowAnyLayerSelect
        {
            // Reads false when the select-any-layer toggle has not been created.
            get { return m_selectanylayer != null && m_selectanylayer.Pressed; }
        }

        //---------------------------------------------

        public void UpdateZoomWidgetUIButtons()
        {
            // The UI-nodes toggle and the canvas settings button are both disabled when the
            // project has no room UI.
            m_showUINodes.RequestDisabled = !RoomUIMan.ProjectHasRoomUI;
            ShowUICanvasSettingsButton(RoomUIMan.ProjectHasRoomUI);
        }

        //---------------------------------------------

        public void ShowUICanvasSettingsButton(bool _show)
        {
            m_uiCanvasSettingsButton.RequestDisabled = !_show;
            // The settings button may carry a second ToggleButton in its Tag. That button is
            // enabled or disabled in step with it.
            if (m_uiCanvasSettingsButton.Tag is ToggleButton realZoomButton)
            {
                realZoomButton.RequestDisabled = !_show;
            }
        }
        #endregion

        //---------------------------------------------------------------
        //--- STATIC METHODS
        //---------------------------------------------------------------

        #region --- STATIC METHODS ---

        private static IList<MouseInteractionItem> SelectionToInteractionItems(IList<RoomEditor_SelectedItem> _selection, out List<GMRItem> _ritems)
        {
            // Only editable GMRItems produce entries, and ret and _ritems grow together, so ret[i]
            // belongs to _ritems[i]. For example, three selections with one non-editable item give
            // two entries in each list. The capacity is only an upper bound.
            IList<MouseInteractionItem> ret = new List<MouseInteractionItem>(_selection.Count);
            _ritems = new List<GMRItem>();
            foreach (RoomEditor_SelectedItem sel in _selection)
            {
                GMRItem item = sel.Tag as GMRItem;
                if (item != null && item.CanEdit())
                {
                    RoomItemInfo itemInfo;
                    // Items that have flexProperties use the UI-item form of the room item info.
                    // All other items use the plain form.
                    if (item.flexProperties != null)
                    {
                        itemInfo = sel.GetUIItemRoomItemInfo();
                    }
                    else
                    {
                        itemInfo = sel.GetRoomItemInfo();
                    }
                    ret.Add(new RoomMouseInteractionItem(sel, itemInfo));
                    _ritems.Add(item);
                }
            }
            return ret;
        }

        private static IList<MouseInteractionItem> MoveInfoToInteractionItems(IList<RoomEditor_SelectedItem> _selection, IList<GMRItem> _controllers)
        {
            // Pairs selections and controllers by index, so _controllers must hold at least as
            // many entries as _selection, with _controllers[i] belonging to _selection[i]. A
            // shorter list throws an out-of-range exception.
            IList<MouseInteractionItem> ret = new List<MouseInteractionItem>(_selection.Count);
            for (int i = 0; i < _selection.Count; ++i)
            {
                ret.Add(new RoomMouseInteractionItem(_selection[i], _controllers[i]));
            }
            return ret;
        }
        #endregion

        //---------------------------------------------------------------
        //--- EVENT HANDLERS
        //---------------------------------------------------------------

        #region --- EVENT HANDLERS - CONTROLLER ---

        private void Room_PostInput()
        {
            if (m_selectanylayer != null)
            {
                // A pending clear, set elsewhere, releases the toggle on the first input pass in
                // which the left mouse button is up.
                if (m_clearSelectAnyOnMouseUp && ((WindowManager.MouseButtons & eMouseButtons.Left) == 0))
                {
                    m_selectanylayer.Pressed = false;
                    m_clearSelectAnyOnMouseUp = false;
                }

                // Holding the hotkey keeps the toggle pressed. Releasing it un-presses the toggle
                // only if the hotkey had been seen pressed, so a toggle pressed by clicking is
                // left alone while the hotkey is not used.
                if (Hotkey.IsPressed("Select From Any Layer"))
                {
                    m_selectAnyHotkeyHeld = true;
                    if (!m_selectanylayer.Pressed)
                        m_selectanylayer.Pressed = true;
                }
                else if (m_selectAnyHotkeyHeld)
                {
                    m_selectAnyHotkeyHeld = false;
                    m_selectanylayer.Pressed = false;
                }
            }
        }

        //---------------------------------------------

        private GUIBase Room_PreviewDropTarget(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            // Without a current project there is no drop target.
            if (ProjectInfo.Current == null)
                return null;

            IEnumerable<object> objs = _gadgets.Select(_gadget => _gadget.Tag);
            List<ResourceBase> droppedResources = objs.OfType<ResourceBase>().ToList();

            // Don't accept drag-drops to the room editor if it's a prefab proper.
            var prefabDropTarget = WindowManager.DragGadget?.Tag as List<(string PackageID, string Version)>;
            // A drag whose gadget carries a non-empty list of package ID and version pairs is
            // refused outright.
            if (prefabDropTarget != null && prefabDropTarget.Any())
                return null;
            
            // Only drags that carry at least one ResourceBase tag are previewed.
            if (_gadgets.Any(_gadget => (_gadget.Tag as ResourceBase) != null))
            {
                GUIBase under = WindowInterface.FindMouseOverGadget(this.Gadgets);

                // Don't preview the drop if they're over another window
                if (under != null && under.GetParentWindow() != null)
                    return null;

                // Targets are tried in order. Prefab UI layers go to the room itself, and a
                // selected UI folder routes the drop to the room UI container when one exists.
                // Otherwise the drop goes to the selected layer's editable contents, falling back
                // to the room.
                if (RoomEditorModule.PrefabUILayersFromGadgets(_gadgets).Any())
                    return this;
                if (RoomEditorModule.IsUIFolderSelected)
                {
                    GUIBase uiContainer = OwnerModule?.RoomUIMan?.UIContainer;
                    if (uiContainer != null)
                        return uiContainer;
                }
                return GetSelectedLayerEditableContents() ?? this;
            }
            return null;
        }

        //---------------------------------------------

        private bool Room_WillAcceptDragGadget(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            // Only prefab UI layers are accepted as a direct drop. Other resources end up in
            // Room_InvalidGadgetDropped.
            return RoomEditorModule.PrefabUILayersFromGadgets(_gadgets).Any();
        }

        //---------------------------------------------

        private void Room_OnGadgetDropped(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            RoomEditorModule.AddPrefabUILayers(RoomEditorModule.PrefabUILayersFromGadgets(_gadgets).ToList());
        }

        //---------------------------------------------

        private void Room_InvalidGadgetDropped(List<GUIBase> _gadgets, float _mousex, float _mousey)
        {
            // Only resource drags get a dialog. Other invalid drops are ignored.
            if (_gadgets.Any(_gadget => (_gadget.Tag as ResourceBase) != null))
            {
                //--- Confirm that the intended layer should be created
                if (SelectedLayers == null || SelectedLayers.Count != 1)
                    OwnerModule.ActionConfirmDialog = RoomEditorModule.CreateConfirmNewLayerDialog(_gadgets, this, _mousex, _mousey);
                else
                {
                    string msg = null, desc = null;
                    string[] strings = null;

                    GMRLayer layer = SelectedLayers[0];
                    // A single selected layer that is frozen or hidden gets a message naming that
                    // layer. Any other case gets the generic invalid-resources message, with no
                    // format strings.
                    if (layer.hierarchyFrozen || !layer.visible)
                    {
                        msg = "RoomEditor_InvalidDragLayerFrozenOrInvisible";
                        desc = "cloud.Room Editor.Confirm Dialogs.invalidDragLockedInvisibleLayer";
                        strings = new string[] { layer.name };
                    }
                    else
                    {
                        msg = "RoomEditor_InvalidDragGadget";
                        desc = "cloud.Room Editor.Confirm Dialogs.invalidDragResources";
                    }

                    // The dialog is stored on the owner module's ActionConfirmDialog, replacing
                    // any dialog stored there before.
                    OwnerModule.ActionConfirmDialog = ConfirmDialog.ShowDialog(
                        "MessageDialogCheckbox", null,
                        msg, "Dialog_Confirm", desc,
                        true, this.WindowInterface.FindContainingDesktop(this), strings);
                }
            }
        }

        //---------------------------------------------

        /// <summary>
        /// Called when the mouse enters the Room
        /// </summary>
        private void Room_MouseEnter(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            m_mouseOver = true;
        }

        //---------------------------------------------

        /// <summary>
        /// Called when the mouse leaves the Room
        /// </summary>
        private void Room_MouseLeave(float _mouseX, float _mouseY, eMouseButtons _buttons)
        {
            m_mouseOver = false;
            // The cursor is reset only when no mouse action is in progress, so a drag carried
            // outside the room keeps its cursor.
            if (m_mouseAction == eRoomMouseAction.None)
                SetCursor(null);
            // The room UI manager is told about the leave as well, when both the module and the
            // manager exist.
            OwnerModule?.RoomUIMan?.RoomCanvasMouseLeave();
        }

        //---------------------------------------------

        private void Room_OnFocus(bool _focus)
        {
            // Losing focus resets the cursor for the None action. Gaining focus changes nothing.
            if (!_focus)
                ChangeCursor(eRoomMouseAction.None);
        }
        #endregion
    }
}
