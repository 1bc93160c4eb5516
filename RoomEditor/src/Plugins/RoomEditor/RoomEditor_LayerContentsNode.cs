/*
 * Tree node for one item in a layer's contents list, holding an icon, a label and a UI-layer
 * marker. It watches the bound item and refreshes the icons when a sprite, object or icon path
 * changes. Initialise must run before binding, since UpdateIcon does nothing for child gadgets
 * that have not been found.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    public class RoomEditor_LayerContentsNode : TreeViewNode
    {
        private GMRItem m_boundItem;

        [CSS("default_icon", "the default image path used as the icon for items with no associated sprite", eCSSMode.Style)]
        public string DefaultIcon { get; set; }

        public Image Icon { get; private set; }
        public RoomEditor_LayerItemLabel Label { get; private set; }
        public Image UIIcon { get; private set; }

        /// <summary>
        /// The setter moves the change watcher from the old item to the new one, so only one item
        /// notifies this node at a time.
        /// </summary>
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

        public RoomEditor_LayerContentsNode()
            : base()
        {
            DefaultIcon = "icon_roomeditor_nosprite.png";
        }

        /// <summary>
        /// Finds the child gadgets by name; any that are missing stay null and are skipped when the
        /// icons are updated.
        /// </summary>
        public void Initialise()
        {
            Icon = FindGadget<Image>("icon");
            Label = FindGadget<RoomEditor_LayerItemLabel>("label");
            UIIcon = FindGadget<Image>("ui_icon");
        }

        public override void Destroy()
        {
            // Clearing the bound item removes the change watcher before the node is destroyed.
            BoundItem = null;
            base.Destroy();
        }

        public override void BindModelObject(IChangeable _obj)
        {
            BoundItem = _obj as GMRItem;

            UpdateIcon();

            base.BindModelObject(_obj);
        }

        void OnItemChanged(object _sender, string _property)
        {
            if (_sender == BoundItem)
            {
                // Only the properties that affect the icon trigger a refresh; any property whose
                // name contains "iconPath" counts.
                if (_property == "spriteId" || _property == "objectId" || _property == "objectId.spriteId" || _property.Contains("iconPath"))
                    UpdateIcon();
            }
        }

        void UpdateIcon()
        {
            if (Icon != null)
            {
                GMSprite sprite = null;
                // The types are tested in this order, and the first one that matches decides where
                // the sprite comes from; an instance uses its object's sprite.
                if (BoundItem is GMRInstance inst)
                    sprite = inst.objectId?.spriteId;
                else if (BoundItem is GMRSpriteGraphic spr_graphic)
                    sprite = spr_graphic.spriteId;
                else if (BoundItem is GMRSequenceGraphic seq_graphic)
                {
                    // A sequence graphic uses its own resource icon and returns at once, leaving
                    // UIIcon unchanged.
                    Icon.FontImagePath = ResourcesHelper.GetResourceIcon(seq_graphic);
                    return;
                }
                else if (BoundItem is GMRGraphic graphic)
                    sprite = graphic.spriteId;

                // With no sprite found, the styled default icon path is used.
                Icon.FontImagePath = sprite != null ? ResourcesHelper.GetResourceIcon(sprite) : GUIStyle.ResolveGUIPath(DefaultIcon);
            }

            if (UIIcon != null)
            {
                string uiIconPath = null;
                // Only instances that belong to a room UI get the UI-layer marker; every other
                // case clears it to null.
                if (BoundItem is GMRInstance instance && instance.OwnerRoomUI != null)
                {
                    uiIconPath = global::Graphics.IconTTF.ToString("gui_icon_font", "icon_gui_uilayer");
                }
                UIIcon.FontImagePath = uiIconPath;
            }
        }
    }
}
