/*
 * Label drawn in two columns, an item's source name (object, sprite or sequence) and then its own
 * name. Both names are lined up across every label in the same tree. Each label measures its own
 * text, then asks for one width pass per tree on the next process tick. That pass takes the widest
 * source and item names and gives all the labels the same width and item-name offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.TextEditor;

namespace SolbeTec.Plugins.RoomEditor
{
    public class RoomEditor_LayerItemLabel : GUIBase, IGadget
    {
        /// <summary>
        /// Trees with a width pass already waiting, shared by all labels so that many label changes
        /// in one tick cause a single pass per tree.
        /// </summary>
        private static HashSet<TreeView> ms_processcallbacks = new HashSet<TreeView>();

        GMRItem m_boundItem;
        /// <summary>
        /// Measured text widths and the x offset of the item name, filled in by UpdateLabel and by
        /// the tree-wide width pass.
        /// </summary>
        float m_sourcenamewidth;
        float m_itemnamewidth;
        float m_itemnameoffset;

        string m_itemname = "";
        string m_sourcename = "";

        [CSS("font", "Font used for drawing this label", eCSSMode.Style)]
        public Graphics.FontTTF Font { get; set; }

        [CSS("min_spacing", "The minimum amount of space between the source and item name", eCSSMode.Style)]
        public int MinSpacing { get; set; }

        GMRItem BoundItem
        {
            get => m_boundItem;
            set
            {
                if (m_boundItem != value)
                {
                    if (m_boundItem != null)
                        m_boundItem.StopWatchingForChange(OnItemChanged);
                    m_boundItem = value;
                    if (m_boundItem != null)
                        m_boundItem.StartWatchingForChange(OnItemChanged);
                }
            }
        }

        public RoomEditor_LayerItemLabel()
            : base("layer_item_label")
        {
            MinSpacing = 10;
            StyleName = "layercontents_label";
            OnRender.DoEveryTime(LayerItemLabel_Render);
            // Reparenting asks for a width pass on the new tree, since the column widths depend on
            // every label in it.
            OnSetParent.DoEveryTime((_newparent) => RequestUpdateLabelWidths(FindParentTree(_newparent)));
        }

        public override void BindModelObject(IChangeable _obj)
        {
            BoundItem = _obj as GMRItem;

            UpdateLabel();

            base.BindModelObject(_obj);
        }

        void OnItemChanged(object _sender, string _property)
        {
            if (_sender == BoundItem)
            {
                if (_property == "sprView" || _property == "spriteView" || _property == "objectView" || _property == "objectId" || _property == "spriteId" || _property == "sequenceId" || _property.Contains("name"))
                    UpdateLabel();
            }
        }

        TreeView FindParentTree(GUIBase _parent = null)
        {
            // The search starts from the given parent or the current one and climbs until it finds
            // a TreeView.
            GUIBase item = _parent ?? parent;
            TreeView tree = null;
            for (; item != null && tree == null; tree = item as TreeView, item = item.parent) { }
            return tree;
        }

        void UpdateLabel()
        {
            string itemname = "";
            string sourcename = "";
            if (BoundItem != null)
            {
                itemname = BoundItem.name;
                if (BoundItem is GMRInstance inst)
                {
                    sourcename = inst.objectId != null ? inst.objectId.name : "";
                }
                else if (BoundItem is GMRSpriteGraphic spr_graphic)
                {
                    sourcename = spr_graphic.spriteId != null ? spr_graphic.spriteId.name : "";
                }
                else if (BoundItem is GMRSequenceGraphic seq_graphic)
                {
                    sourcename = seq_graphic.sequenceId != null ? seq_graphic.sequenceId.name : "";
                }
                else if (BoundItem is GMRGraphic graphic)
                {
                    sourcename = graphic.spriteId != null ? graphic.spriteId.name : "";
                }
            }

            // Text is measured, and a width pass requested, only when one of the names actually
            // changed.
            if (itemname != m_itemname || sourcename != m_sourcename)
            {
                // Falls back to the IDE font when no style has set one.
                if (Font == null)
                    Font = IDE.Font;

                float w, h;
                Font.FontForCurrentDPI().MeasureString(sourcename, out w, out h);
                m_sourcenamewidth = w;

                Font.FontForCurrentDPI().MeasureString(itemname, out w, out h);
                m_itemnamewidth = w;

                // The height comes from the last measurement, the item name's.
                if (Height == null || !Height.Equals(h, eGUIMeasurementMode.Pixel))
                    Height = new GUIMeasurement(h, eGUIMeasurementMode.Pixel);

                m_itemname = itemname;
                m_sourcename = sourcename;

                RequestUpdateLabelWidths(FindParentTree());
            }
        }

        void LayerItemLabel_Render(TimeSpan _delta, rect _renderArea)
        {
            if (Font == null)
                Font = IDE.Font;

            Graphics.FontTTFforDPI font = Font.FontForCurrentDPI();

            // Both names are drawn centred vertically; the item name starts at the offset shared
            // across the tree.
            float centre = 0.5f * (_renderArea.top + _renderArea.bottom);
            TextRenderer.DrawText(m_sourcename, _renderArea.x, centre, font, Graphics.eFontAlign.Left, Graphics.eFontAlign.Middle, ContentColour);
            TextRenderer.DrawText(m_itemname, _renderArea.x + m_itemnameoffset, centre, font, Graphics.eFontAlign.Left, Graphics.eFontAlign.Middle, ContentColour);
        }

        void RequestUpdateLabelWidths(TreeView _tree)
        {
            if (_tree != null && !ms_processcallbacks.Contains(_tree))
            {
                // Registered once per tree; the set entry stops repeat requests until the pass
                // runs and removes it.
                WindowManager.OnProcess.DoOnce(LayerItemLabel_ProcessUpdateLabelWidths);
                ms_processcallbacks.Add(_tree);
            }
        }

        void LayerItemLabel_ProcessUpdateLabelWidths(TimeSpan _delta)
        {
            TreeView tree = FindParentTree();    // (We can't use our .parent as it can be null due to the way we handle update calls, so we have to search)
            if (tree != null)
            {
                // Removing the tree first lets later changes request a new pass.
                ms_processcallbacks.Remove(tree);
                IList<TreeViewNode> nodes = tree.Nodes;

                float sourcewidth = 0;
                float itemwidth = 0;
                foreach (TreeViewNode n in nodes)
                {
                    RoomEditor_LayerContentsNode node = n as RoomEditor_LayerContentsNode;
                    RoomEditor_LayerItemLabel label = node != null ? node.Label : null;
                    if (label != null)
                    {
                        sourcewidth = Math.Max(label.m_sourcenamewidth, sourcewidth);
                        itemwidth = Math.Max(label.m_itemnamewidth, itemwidth);
                    }
                }

                // The item column starts after the widest source name plus MinSpacing: source
                // widths 40 and 70 with item widths 50 and 30 give an offset of 80 and a total
                // width of 130.
                float sourceoffset = sourcewidth + MinSpacing;
                float totalwidth = sourceoffset + itemwidth;
                foreach (TreeViewNode n in nodes)
                {
                    RoomEditor_LayerContentsNode node = n as RoomEditor_LayerContentsNode;
                    RoomEditor_LayerItemLabel label = node != null ? node.Label : null;
                    if (label != null)
                    {
                        if (label.Width == null || !label.Width.Equals(totalwidth, eGUIMeasurementMode.Pixel))
                            label.Width = new GUIMeasurement(totalwidth, eGUIMeasurementMode.Pixel);
                        label.m_itemnameoffset = sourceoffset;
                    }
                }

                tree.RequireRender = true;
            }
            else
                ms_processcallbacks.Clear();
        }

        /// <summary>
        /// Layout loading, adding and saving go through LayoutManager's basic helpers for this
        /// gadget type.
        /// </summary>
        public new void Load(XmlElement _node) { LayoutManager.BasicLoad<RoomEditor_LayerItemLabel>(this, _node); }
        public new void AddLayout(XmlElement _node, LayoutInstanceID _instance) { LayoutManager.BasicAddLayout<RoomEditor_LayerItemLabel>(this, _node, _instance); }
        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument) { return LayoutManager.BasicSave(this, _parentNode, _parentDocument); }
    }
}
