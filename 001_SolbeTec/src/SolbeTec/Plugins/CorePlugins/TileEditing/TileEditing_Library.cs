/*
 * Shows the tile animations or auto-tile sets of a tile set as a tree of nodes, and draws a single
 * tile as an icon. The library binds to a list property, either directly or through a tile layer
 * that redirects it to its tile set. Each time the bound list changes, the library rebuilds its
 * nodes: it reuses nodes whose Tag is a listed entry and builds new ones from a named layout
 * through the owning module's window manager. When the library is editable, dragging nodes runs an
 * undoable action that writes the node order back to the list and deletes entries no longer
 * present. The icon follows its tile set's change notifications to refresh the generated texture,
 * and draws the first tile index of its bound list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Dragging;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;

namespace SolbeTec.Plugins.CorePlugins.TileEditing
{
    /// <summary>
    /// Each top-level node's Tag holds the entry it shows, and the bound property is expected to be
    /// an IList&lt;T&gt;; lookups, reordering and write-back all rely on that Tag.
    /// </summary>
    public class TileEditing_Library<T> : TreeView
        where T:ResourceBase
    {
        #region Style Properties

        /// <summary>
        /// Editable is read when a node is created and again on each drop, so changing it later
        /// does not alter the rename handler or context menu of nodes that already exist.
        /// </summary>
        [CSS("editable", "whether the library is editable")]
        public bool Editable
        {
            get;
            set;
        }
        
        #endregion

        #region Custom Properties

        /// <summary>
        /// Layout name passed to CreateLayout for each new node; the subclasses below override it
        /// with their own layouts.
        /// </summary>
        protected virtual string LibraryNodeLayout
        {
            get { return "TileEditing_LibraryNode"; }
        }

        protected virtual string ReorderUndoAction
        {
            get { return "Reorder Library"; }
        }
        
        /// <summary>
        /// Found through the parent window's owner, trying the tile set editor module first and
        /// then the room editor module, and null otherwise. Building a new node uses this value, so
        /// new entries need the library to sit in a window owned by one of these modules.
        /// </summary>
        protected ModulePackage Module
        {
            get 
            {
                Window parent = GetParentWindow();
                if (parent != null)
                {
                    TileSetEditorModule tileModule = parent.Owner as TileSetEditorModule;
                    if (tileModule != null)
                        return tileModule.IDEPackage;

                    RoomEditorModule roomModule = parent.Owner as RoomEditorModule;
                    if (roomModule != null)
                        return roomModule.IDEPackage;
                }
                return null;
            }
        }
        #endregion

        #region Methods

        public TileEditing_Library() : base()
        {
            // Routes every drag-and-drop reorder to Library_NodeDropped.
            OnNodeDropped += Library_NodeDropped;
        }

        /// <summary>
        /// A tile layer is swapped for its tile set resource, and a layer with no tile set unbinds
        /// the library. Any other object binds only when BindPropertyName is set.
        /// </summary>
        public override void BindModelObject(IChangeable _obj)
        {
            GMRTileLayer roomLayerTiles = _obj as GMRTileLayer;
            if(roomLayerTiles != null)
            {
                if (roomLayerTiles.tilesetId != null)
                    _obj =  roomLayerTiles.tilesetId.resource; 
                else
                    _obj = null;
            }
            

            if (_obj != null)
            {
                if (!String.IsNullOrEmpty(BindPropertyName))
                    BindObjectProperty(_obj);
            }
            else
                UnbindModelObject();
        }

        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // Anything that is not an IList<T>, including null, clears every node.
            IList<T> resources = _propertyValue as IList<T>;
            if (resources == null)
            {
                RemoveAllNodes();
            }
            else
            {
                // Snapshot of the current nodes: AddLibraryNodes takes out each node it reuses, so
                // whatever remains belongs to entries that left the list. Example: nodes A,B,C and
                // list B,A,D leave only C here, and C is then removed.
                List<TreeViewNode> oldNodes = new List<TreeViewNode>(Nodes);
                RootNode.StyleName = StyleName + "_node";

                AddLibraryNodes(resources, oldNodes);

                bool selectionChanged = false;
                foreach (TreeViewNode node in oldNodes)
                {
                    RemoveNode(node);
                    // Remove returns true only for a node that was selected, so the flag records
                    // whether any removed node was part of the selection.
                    selectionChanged |= SelectedNodes.Remove(node);
                }
                if (selectionChanged)
                {
                    // If the primary selection was removed, it falls back to the first remaining
                    // selected node or to null. The change event fires once, after all removals.
                    if (!SelectedNodes.Contains(SelectedNode))
                        SelectedNode = SelectedNodes.Count > 0 ? SelectedNodes[0] : null;
                    if (OnSelectedNodesChanged != null)
                        OnSelectedNodesChanged(SelectedNodes);
                }
            }
            DirtyLayout();
        }

       

        protected void AddLibraryNodes(IList<T> _contents, List<TreeViewNode> _oldNodes)
        {
            if (_contents != null)
            {
                foreach (T entry in _contents)
                {
                    // Looks up an existing node that already shows this entry.
                    TreeViewNode node = _oldNodes.FirstOrDefault(x => x.Tag == entry);
                    // Removing a reused node and adding it back to its parent moves it to the end,
                    // so after the loop the nodes follow the order of _contents. Taking it out of
                    // _oldNodes keeps it from being removed afterwards.
                    if (node != null && node.ParentNode != null)
                    {
                        TreeViewNode parentNode = node.ParentNode;
                        parentNode.RemoveNode(node);
                        parentNode.Nodes.Add(node);
                        node.ParentNode = parentNode;

                        _oldNodes.Remove(node);

                        // Gadgets are rebound only when they show a different object, so an
                        // unchanged entry keeps its current bindings.
                        foreach (GUIBase gadget in node.NodePanel.StackedGadgets)
                        {
                            if (gadget.BoundObject != entry)
                                gadget.BindModelObject(entry);
                        }

                        m_updateNodes = true;
                    }
                    else
                    {
                        // Every new node gets a fresh set of gadgets built from the layout. If the
                        // layout yields nothing and no node existed, the entry gets no node.
                        List<IGadget> gadgets = Module.WindowManager.CreateLayout(LibraryNodeLayout);
                        if (gadgets != null && gadgets.Count > 0)
                        {
                            if (node == null)
                            {
                                node = new TreeViewNode();
                                node.SetExpandCollapseStyleName(NodeStyleName);
                                AddNode_Internal(node, null, -1);
                            }

                            foreach (GUIBase gadget in gadgets)
                            {
                                Label label = gadget as Label;
                                if (label != null)
                                {
                                    // When editable, a slow double-click on the node starts
                                    // in-place editing of its label, and the label's context menu
                                    // is attached to the whole node. When not editable, the menu
                                    // is destroyed and cleared, so the node has none.
                                    if (Editable)
                                    {
                                        node.OnMouseSlowLeftDoubleClick +=
                                            (float _x, float _y, eMouseButtons _b) => {
                                                label.EditLabelInPlace(true);
                                            };
                                        if (label.ContextMenu != null)
                                            label.ContextMenu.AttachToGadget(node, true);
                                    }
                                    else
                                    {
                                        if (label.ContextMenu != null)
                                        {
                                            label.ContextMenu.Destroy();
                                            label.ContextMenu = null;
                                        }
                                    }
                                }
                                node.NodeAddGadget(gadget, -1);
                            }
                        }

                        // The node is bound, styled with the same "_node" suffix as the root, and
                        // tagged with the entry that later lookups and UpdateLibrary read.
                        if (node != null)
                        {
                            node.BindModelObject(entry);
                            node.StyleName = StyleName + "_node";
                            node.Tag = entry;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The tree has already moved the node when this runs. Only an editable library writes the
        /// new order back, through an undoable action on BoundObject; otherwise the bound list is
        /// left as it was.
        /// </summary>
        protected void Library_NodeDropped(TreeViewNode _gadgetDropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex)
        {
            if (Editable)
                UndoManager.DoUndoableAction(ReorderUndoAction, BoundObject, UpdateLibrary, null);
        }

        /// <summary>
        /// Rebuilds the bound list from the order of the top-level nodes, keeping only Tags of type
        /// T, and deletes any entry that no longer has a node. Example: list A,B,C with nodes C,A
        /// gives the list C,A, and B is deleted.
        /// </summary>
        protected void UpdateLibrary()
        {
            IList<T> currentResources = RetrieveBoundProperty() as IList<T>;

            List<T> newResources = new List<T>();
            foreach (TreeViewNode node in Nodes)
            {
                T resource = node.Tag as T;
                if (resource != null)
                    newResources.Add(resource);
            }

            // Except yields each left-out item once and is evaluated lazily, when the delete loop
            // below enumerates it.
            IEnumerable<T> toDelete = currentResources.Except(newResources);

            // The selection is kept before the list is written back, so it can be restored if the
            // write changes it.
            TreeViewNode curSelectedNode = SelectedNode;

            ResourceList<T> toConvert = new ResourceList<T>(newResources);
            SetBoundProperty(toConvert);

            foreach (T item in toDelete)
                item.Delete();

            if(SelectedNode != curSelectedNode)
                SelectNode(curSelectedNode, false, false); // re-selects library node
        }

        /// <summary>
        /// A null entry, or one with no matching node, clears the selection instead of selecting
        /// anything.
        /// </summary>
        public void SelectNode(T _entry)
        {
            TreeViewNode node = _entry != null ? Nodes.FirstOrDefault(_node => _node.Tag == _entry) : 
                null;
            if (node != null)
                SelectNode(node, false, true);
            else
                ClearSelectedNodes();
        }

        /// <summary>
        /// Each node's Tag is cast to T before comparing, so a ResourceBase of another type never
        /// matches and the selection is cleared.
        /// </summary>
        public void SelectNode(ResourceBase _entry)
        {
            TreeViewNode node = _entry != null ? Nodes.FirstOrDefault(_node =>
                {
                    T t = _node.Tag as T;
                    return t != null && t == _entry;
                }) : null;
            if (node != null)
                SelectNode(node, false, true);
            else
                ClearSelectedNodes();
        }

        /// <summary>
        /// Simulates the slow double-click, so it renames only nodes that were created while the
        /// library was editable, because only those carry the edit handler.
        /// </summary>
        public void RenameSelectedNode()
        {
            if (SelectedNode != null)
                SelectedNode.MouseSlowLeftDoubleClick(0, 0, eMouseButtons.None);
        }
        #endregion
    }

    /// <summary>
    /// The two subclasses change only the node layout and the undo label.
    /// </summary>
    public class TileEditing_AnimationLibrary : TileEditing_Library<GMTileAnimation>
    {
        protected override string LibraryNodeLayout
        {
            get { return "TileEditing_AnimationLibraryNode"; }
        }

        protected override string ReorderUndoAction
        {
            get { return "Reorder Animations"; }
        }
    }

    public class TileEditing_AutoTileLibrary : TileEditing_Library<GMAutoTileSet>
    {
        protected override string LibraryNodeLayout
        {
            get { return "TileEditing_AutoTileLibraryNode"; }
        }

        protected override string ReorderUndoAction
        {
            get { return "Reorder Auto Tile Sets"; }
        }
    }

    /// <summary>
    /// Draws one tile of a tile set, uniformly scaled and centred in its render area. It falls back
    /// to a style-defined texture for indices the generated tile map cannot supply.
    /// </summary>
    public class TileEditing_TileIcon : GUIBase, IGadget
    {
        #region Fields

        /// <summary>
        /// m_invalidtexture comes from the style, and m_generatedtexture comes from the tile set's
        /// generated tile map; both refresh the icon through Animations_ImageRefUpdated.
        /// </summary>
        protected TextureRef m_invalidtexture;
        protected TextureRef m_generatedtexture;

        #endregion

        #region GUI Style Properties

        /// <summary>
        /// The getter returns an empty string when no texture is loaded. The setter resolves the
        /// path through the GUI style before loading it.
        /// </summary>
        [CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index")]
        public string InvalidTileTexture
        {
            get
            {
                if (m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null)
                    return "";
                return m_invalidtexture.GetActualTexture().ImageRef.filename;
            }
            set
            {
                TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture, Animations_ImageRefUpdated);
            }
        }

        #endregion

        #region Custom Properties

        protected GMTileSet m_tileset;
        /// <summary>
        /// Set to an empty string when the tile set is null or does not use a generated tile map.
        /// </summary>
        protected string GeneratedTextureFile
        {
            set
            {
                TextureRef.UpdateTextureRef(value, ref m_generatedtexture, Animations_ImageRefUpdated);
            }
        }

        /// <summary>
        /// Columns in the generated map, where each tile is padded by its border on both sides.
        /// Example: a width of 256 with 16-pixel tiles and a border of 2 gives 256/20 = 12. The
        /// value is at least 1, which keeps the modulo in the renderer from dividing by zero.
        /// </summary>
        protected int TotalGeneratedTileColumns
        {
            get
            {
                return m_generatedtexture == null ? 0 :
                    Math.Max(1, m_generatedtexture.width / (m_tileset.tileWidth + m_tileset.out_tilehborder * 2));
            }
        }

        public GMTileSet TileSet
        {
            get { return m_tileset; }
            // Every assignment requests a render. A different tile set moves the change
            // subscription from the old set to the new one and reloads the generated texture.
            set
            {
                RequireRender = true;
                if (m_tileset != value)
                {
                    if (m_tileset != null)
                        m_tileset.StopWatchingForChange(TileIcon_TileSetChanged);
                    m_tileset = value;
                    if (m_tileset != null)
                    {
                        GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? 
                            m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
                        m_tileset.StartWatchingForChange(TileIcon_TileSetChanged);
                    } 
                    else
                        GeneratedTextureFile = "";
                }
            }
        }
        protected uint TileIndex
        {
            get 
            {
                return m_tileIndex;
            }
            set
            {
                m_tileIndex = value;
                RequireRender = true;
            }
        }
        uint m_tileIndex;

        #endregion

        #region Methods

        public TileEditing_TileIcon() : base()
        {
            StyleName = "tileset_tileicon";
            OnRender += TileIcon_RenderTile;
        }

        /// <summary>
        /// The tile set is taken from the parent resource of an animation or auto-tile set. Any
        /// other object sets TileSet to null, which also stops watching the previous set.
        /// </summary>
        public override void BindModelObject(IChangeable _obj)
        {
            GMTileAnimation anim = _obj as GMTileAnimation;
            if (anim != null)
                TileSet = anim.parent.resource as GMTileSet;
            else
            {
                GMAutoTileSet auto = _obj as GMAutoTileSet;
                TileSet = auto?.parent?.resource as GMTileSet;
            }

            base.BindModelObject(_obj);
        }

        public override void UnbindModelObject()
        {
            // Clearing TileSet removes the change subscription before the base unbind.
            TileSet = null;
            base.UnbindModelObject();
        }

        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // Only the first index of a List<uint> is shown. Any other value, or an empty list,
            // gives 0, and index 0 draws nothing.
            List<uint> resources = _propertyValue as List<uint>;
            TileIndex = resources != null && resources.Count > 0 ? resources[0] : 0;
        }

        protected void TileIcon_TileSetChanged(object _sender, string _property)
        {
            // Reacts only to its own tile set and only to the two properties that decide which
            // generated map is used.
            if (_sender == m_tileset && 
                (_property == "spriteId" || _property == "generated_map"))
            {
                GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? 
                    m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
            }
        }

        protected void TileIcon_RenderTile(TimeSpan _delta, rect _renderArea)
        {
            if (m_tileset != null)
            {
                int tileWidth = m_tileset.tileWidth;
                int tileHeight = m_tileset.tileHeight;
                // Scales uniformly by the smaller ratio and centres the result with floored
                // offsets. Example: a 64x48 area and 16x16 tiles give ratios 4 and 3, so the image
                // is 48x48, placed 8 pixels from the left and 0 from the top.
                float hRatio = _renderArea.w / tileWidth;
                float vRatio = _renderArea.h / tileHeight;
                float ratio = Math.Min(hRatio, vRatio);
                float width = tileWidth * ratio;
                float height = tileHeight * ratio;
                float x = (float)Math.Floor((_renderArea.w - width) * 0.5f) + _renderArea.x;
                float y = (float)Math.Floor((_renderArea.h - height) * 0.5f) + _renderArea.y;
                rect imageRect = new rect(x, y, width, height);

                uint index = TileIndex;
                // The generated map is used only for indices from 1 to tile_count-1. A larger
                // index, or a missing generated texture, draws the invalid texture instead, when
                // one is set.
                if (m_generatedtexture != null && index > 0 && index < m_tileset.tile_count)
                {
                    int hBorder = m_tileset.out_tilehborder;
                    int vBorder = m_tileset.out_tilevborder;
                    int actualTileWidth = tileWidth + hBorder * 2;
                    int actualTileHeight = tileHeight + vBorder * 2;
                    int totalTileColumns = TotalGeneratedTileColumns;
                    // Example: index 25 in 12 columns gives column 1 and row 2. With a border of 2
                    // and 16-pixel tiles, the UV origin is x = 2 + 1*20 = 22 and y = 2 + 2*20 =
                    // 42, which skips the padding around the 16x16 tile.
                    int xIndex = (int)index % totalTileColumns;
                    int yIndex = (int)index / totalTileColumns;
                    rect uvRect = new rect(hBorder + xIndex * actualTileWidth, vBorder + yIndex * actualTileHeight, tileWidth, tileHeight);
                    Scene.DrawTexturedQuadRegion(m_generatedtexture, imageRect, uvRect, null, null);
                }
                else if (index > 0 && m_invalidtexture != null)
                {
                    // The whole invalid texture is stretched over the fitted tile rectangle.
                    rect uvRect = new rect(0, 0, m_invalidtexture.width, m_invalidtexture.height, false);
                    Scene.DrawTexturedQuadRegion(m_invalidtexture, imageRect, uvRect, null, null);
                }
            }
        }

        /// <summary>
        /// Shared callback for both textures: a newly loaded or changed image triggers a redraw.
        /// </summary>
        protected void Animations_ImageRefUpdated(ImageRef _image)
        {
            RequireRender = true;
        }

        #endregion
        #region Implementation of IGadget

        /// <summary>
        /// The IGadget members delegate to the generic LayoutManager helpers, so the icon can be
        /// loaded from and saved into XML layouts like any other gadget.
        /// </summary>
        public void Load(System.Xml.XmlElement _node)
        {
            LayoutManager.BasicLoad<TileEditing_TileIcon>(this, _node);
        }

        public void AddLayout(System.Xml.XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<TileEditing_TileIcon>(this, _node, _instance);
        }

        public System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }
        #endregion

    }
}
