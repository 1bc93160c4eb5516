/*
 * Builds one row of a resource tree. A node is tagged with a resource controller, a folder or a
 * string, and holds an optional type icon (ResourceIcon, used for root folders), an optional
 * per-resource Icon, and a text Label. The constructor sets drag-and-drop and expand/collapse
 * rules from the tag and its parent, and subscribes to the controller's OnChange so renames and
 * sprite changes refresh the caption and icon. It then records unscaled sizes and calls SetScale,
 * which turns a percentage into pixel sizes and rebuilds the label font. SetScale ends with
 * SetExpandCollapseStyle, which dims a root folder's icon and label while it has no children, and
 * Destroy detaches the change handlers the constructor added.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.TextEditor.Preferences;

namespace SolbeTec.Plugins.CorePlugins
{
    public class ResourceTreeViewNode : TreeViewNode
    {
        private float m_fontSize;
        private float m_originalHeight;
        /// <summary>
        /// Unscaled icon height in pixels. SetScale multiplies it by the scale factor, so repeated
        /// rescales do not compound. It is taken from Icon when present, else from ResourceIcon,
        /// and DisplayIcon re-measures it.
        /// </summary>
        private float m_originalIconSize;

        public Label Label;
        /// <summary>
        /// Per-resource icon built from the default icon path; the sprite, tile set and object
        /// change handlers replace its image.
        /// </summary>
        public Image Icon;
        /// <summary>
        /// Icon showing the resource type. It is created only for a type's root folder when
        /// ShowGroupNodeIcons is on, or later by DisplayIcon.
        /// </summary>
        public Image ResourceIcon;
        /// <summary>
        /// Normal and half-alpha icon colours, set by SetResourceIconColour. SetExpandCollapseStyle
        /// chooses between them depending on whether a root folder is empty.
        /// </summary>
        public Colour ResourceIconColour;
        public Colour DeactivatedResourceIconColour;
        /// <summary>
        /// Label style override; when it is null, SetScale falls back to
        /// ResourceTree.PrefSettings.ResourceLabelStyle. DeactivatedLabelColour is this style's
        /// colour at half alpha.
        /// </summary>
        public TextStyle LabelStyle;
        public Colour DeactivatedLabelColour;

        /// <summary>
        /// The tag as a resource controller, or null for string tags and other types.
        /// </summary>
        public GMResource_Controller TagAsController
        {
            get { return Tag as GMResource_Controller; }
        }

        /// <summary>
        /// _sizePercentage is a percentage where 100 means unscaled, and it is passed on to
        /// SetScale. _parent is only read here to decide expand/collapse visibility for this node
        /// and for the parent.
        /// </summary>
        public ResourceTreeViewNode(float _sizePercentage,
                                    string _caption,
                                    object _tag,
                                    string _defaultIconPath = "",
                                    string _type = "resourceTreeViewNode",
                                    TreeViewNode _parent = null)
            : base(_type, "resource_treeview_panel")
        {
            Tag = _tag;

            GMFolder_Controller folder = _tag as GMFolder_Controller;
            // Folders accept drops into them. Only the root folder of a resource type also gets
            // the type icon and refuses drops above or below it.
            if (folder != null)
            {
                this.SetExpandCollapseStyleName("treeview_folder");

                // The root is looked up from the folder's filterType, and a reference comparison
                // tells whether this folder is that root.
                GMFolder_Controller root = ResourceManager.GetRootResourceFolder(ResourceHelper.GetTypeFromModelName(folder.filterType));
                if (TagAsController == root)
                {
                    if (ResourceTree.PrefSettings.ShowGroupNodeIcons)
                    {
                        ResourceIcon = new Image();
                        ResourceIcon.StyleName = "resource_icon";
                        UpdateIconImagePath(ResourceIcon, GetRootResourceIcon(folder.filterType));
                        ResourceIcon.HandleMouseEvents = false;
                        NodeAddGadget(ResourceIcon);
                    }
                    CanDropBelow = false;
                    CanDropAbove = false;
                }

                CanDropInto = true;
            }
            else
            {
                this.SetExpandCollapseStyleName("resourcetreeview");

                // Non-folder nodes start with the toggle hidden when they have no parent or sit
                // directly under a folder or room. Nodes under any other parent keep it.
                if (_parent == null || _parent.Tag is GMFolder_Controller || _parent.Tag is GMRoom_Controller)
                {
                    HideExpandCollapse = true;
                }
            }

            // Rooms also accept drops into them, like folders.
            if (_tag is GMRoom_Controller)
            {
                CanDropInto = true;
            }

            if (_parent != null)
            {
                GMFolder_Controller parentFolder = _parent.Tag as GMFolder_Controller;

                // A room, or a folder whose filterType is neither "root" nor "user", shows its
                // toggle once it receives this child. For "root" and "user" folders the toggle is
                // left as it was.
                if (_parent.Tag is GMRoom_Controller
                    || (parentFolder != null && parentFolder.filterType != "root" && parentFolder.filterType != "user"))
                {
                    _parent.HideExpandCollapse = false;
                }
            }

            if (!string.IsNullOrEmpty(_defaultIconPath))
            {
                Icon = new Image();
                Icon.StyleName = "resource_icon";
                UpdateIconImagePath(Icon, _defaultIconPath);
                Icon.HandleMouseEvents = false;
                NodeAddGadget(Icon);
            }

            Label = new Label(_caption);
            Label.StyleName = "resource_label";
            Label.AcceptsFlow = false;
            NodeAddGadget(Label);

            // Holding a drag over a collapsed node with children for one second expands it.
            // Entering arms a deadline, each drag-over checks it and expands once it passes, and
            // leaving detaches the pending drag-over handler so a quick pass never expands. The
            // inner handlers call RemoveThis on their events once done.
            OnDragEnter += (_dragGadgets, _mousex, _mousey) =>
            {
                if (Nodes.Count != 0 && Expanded == false)
                {
                    DateTime expandTime = DateTime.Now.AddSeconds(1.0);

                    GadgetDragCallback dragOver = (_dragGadgetsB, _mousexB, _mouseyB) =>
                    {
                        if (DateTime.Now >= expandTime)
                        {
                            Expand();
                            OnDragOver.RemoveThis();
                        }
                    };

                    OnDragOver += dragOver;

                    OnDragLeave += (_dragGadgetsC, _mousexC, _mouseyC) =>
                    {
                        OnDragOver -= dragOver;
                        OnDragLeave.RemoveThis();
                    };
                }
            };

            // Subscribes to the generic OnChange for caption updates, plus a type-specific
            // handler. That handler is then called once with the property name it reacts to, so
            // the icon starts with the resource's current image instead of the default path.
            GMResource_Controller gmResource = Tag as GMResource_Controller;
            if (gmResource != null)
            {
                gmResource.OnChange += ResourceChanged;

                if (Tag is GMSprite_Controller)
                {
                    GMSprite_Controller sprite_controller = Tag as GMSprite_Controller;
                    sprite_controller.OnChange += SpriteChanged;
                    SpriteChanged(sprite_controller, "iconFile");
                }
                else if (Tag is GMTileSet_Controller)
                {
                    GMTileSet_Controller tileset_controller = Tag as GMTileSet_Controller;
                    tileset_controller.OnChange += TileSetChanged;
                    TileSetChanged(tileset_controller, "spriteView");
                }
                else if (Tag is GMObject_Controller)
                {
                    GMObject_Controller object_controller = Tag as GMObject_Controller;
                    object_controller.OnChange += ObjectChanged;
                    ObjectChanged(object_controller, "spriteModelView");
                }
            }
            else if (!(_tag is string))
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Developer, "Unknown tag type: " + _tag);
            }

            EarlyUpdateGadget(this);

            // Sizes are recorded before SetScale overwrites the icon heights, so later rescales
            // start from the unscaled value. With neither Icon nor ResourceIcon,
            // m_originalIconSize stays 0.
            m_fontSize = Label.Font.RequestedSize;
            m_originalHeight = GUILayout.CalculateValue(Label.Height);
            if (Icon != null)
            {
                m_originalIconSize = GUILayout.CalculateValue(Icon.Height);
            }
            else if (ResourceIcon != null)
            {
                m_originalIconSize = GUILayout.CalculateValue(ResourceIcon.Height);
            }
 
            SetScale(_sizePercentage, false);
        }

        /// <summary>
        /// Maps a root folder's filterType to its type icon path; unlisted types yield an empty
        /// string.
        /// </summary>
        private string GetRootResourceIcon(string _filterType)
        {
            switch (_filterType)
            {
                case "GMSprite": return "ResourceIcons/icon_RT_sprite.png";
                case "GMTileSet": return "ResourceIcons/icon_tileset.png";
                case "GMSound": return "ResourceIcons/icon_RT_sound.png";
                case "GMPath": return "ResourceIcons/icon_RT_path.png";
                case "GMScript": return "ResourceIcons/icon_RT_script.png";
                case "GMShader": return "ResourceIcons/icon_RT_shader.png";
                case "GMFont": return "ResourceIcons/icon_RT_font.png";
                case "GMTimeline": return "ResourceIcons/icon_RT_timeline.png";
                case "GMObject": return "ResourceIcons/icon_object.png";
                case "GMRoom": return "ResourceIcons/icon_RT_room.png";
                case "GMNotes": return "ResourceIcons/icon_RT_notes.png";
                case "GMIncludedFile": return "ResourceIcons/icon_RT_datafile.png";
                case "GMExtension": return "ResourceIcons/icon_RT_Extensions.png";
                case "GMMacros": return "ResourceIcons/icon_RT_macros.png";
                case "GMOptions": return "ResourceIcons/icon_RT_options.png";
                case "GMConfig": return "ResourceIcons/icon_RT_config.png";
                case "GMSequence": return "ResourceIcons/icon_RT_sequence.png";
                case "GMAnimCurve": return "ResourceIcons/icon_RT_curve.png";
                case "GMAudioEmitter": return "ResourceIcons/icon_RT_emitter.png";
            }
            return "";
        }

        /// <summary>
        /// Installs a label style override and its half-alpha deactivated colour. It then rescales
        /// with the label-only flag set, leaving icon and margin sizes alone, taking the percentage
        /// from the parent tree view's TreeNodeScale divided by the DPI conversion.
        /// </summary>
        public void UpdateLabelFont(TextStyle _style)
        {
            LabelStyle = _style;
            DeactivatedLabelColour = new Colour(LabelStyle.colour);
            DeactivatedLabelColour.alphaf *= 0.5f;
            m_fontSize = _style.size;
            SetScale(ParentTreeView.TreeNodeScale / GUILayout.DPIPixelToScreenConversion, true);
        }

        /// <summary>
        /// _percentage arrives as a percentage and is turned into a factor by multiplying by 0.01
        /// and dividing by the DPI conversion. For example, with a conversion of 1, 150 becomes
        /// 1.5. Setting _labelOnly rebuilds just the font and toggle style.
        /// </summary>
        public void SetScale(float _percentage, bool _labelOnly = false)
        {
            bool isFolder = Tag is GMFolder_Controller;
            
            _percentage = (_percentage * 0.01f) / GUILayout.DPIPixelToScreenConversion;

            if (!_labelOnly)
            {
                // CLAMPING!!! This was annoying!
                float minValue = Math.Max(1.0f, _percentage);
                // Margin and minimum row height never drop below 20 pixels: a factor of 1.5 gives
                // 1.5 * 20 = 30, while 0.8 gives max(1, 0.8) * 20 = 20.
                minValue *= 20.0f;

                TreeLineInsetMargin = new GUIAlignmentInput(minValue, eGUIAlignmentMode.PixelValue, true);
                NodePanel.MinHeight = new GUIAlignmentInput(minValue, eGUIAlignmentMode.PixelValue, true);
                
                // Folders skip the per-resource Icon, but a ResourceIcon is scaled on any node.
                // Both use m_originalIconSize, so a 16-pixel original at factor 1.5 becomes 24 by
                // 24.
                if (!isFolder && Icon != null)
                {
                    GUIAlignmentInput iconSize = new GUIAlignmentInput(m_originalIconSize * _percentage, eGUIAlignmentMode.PixelValue, true);
                    Icon.Height = iconSize;
                    Icon.Width = iconSize;
                }

                if (ResourceIcon != null)
                {
                    GUIAlignmentInput iconSize = new GUIAlignmentInput(m_originalIconSize * _percentage, eGUIAlignmentMode.PixelValue, true);
                    ResourceIcon.Height = iconSize;
                    ResourceIcon.Width = iconSize;
                }

                if (ExpandCollapseNode != null)
                {
                    // -> CLAMPING!!! This was annoying!
                    if (ExpandCollapseNodeSize == 0.0f)
                    {
                        ExpandCollapseNodeSize = GUILayout.CalculateValue(ExpandCollapseNode.Height);
                    }

                    // The toggle never shrinks below its base size. When labels may not exceed
                    // 100% it stays at exactly the base size; otherwise it grows with the factor.
                    float percentageMultiplier = Math.Max(1.0f, _percentage);

                    if (!ResourceTree.PrefSettings.AllowLabelAboveHundred)
                    {
                        percentageMultiplier = Math.Min(1.0f, percentageMultiplier);
                    }

                    GUIAlignmentInput iconSize = new GUIAlignmentInput(ExpandCollapseNodeSize * percentageMultiplier, eGUIAlignmentMode.PixelValue, true);
                    ExpandCollapseNode.Height = iconSize;
                    ExpandCollapseNode.Width = iconSize;
                }
            }

            if (Label != null)
            {
                // The label factor is clamped by preferences: without AllowLabelBelowHundred, 0.8
                // becomes 1.0, and without AllowLabelAboveHundred, 1.5 becomes 1.0. Unclamped, a
                // 12-point style at 1.5 gives (int)18.
                if (!ResourceTree.PrefSettings.AllowLabelBelowHundred)
                {
                    _percentage = Math.Max(1.0f, _percentage);
                }
                if (!ResourceTree.PrefSettings.AllowLabelAboveHundred)
                {
                    _percentage = Math.Min(1.0f, _percentage);
                }

                if (LabelStyle != null)
                {
                    string styleName = "Regular";
                    // An aa value of 1 selects no anti-aliasing, and any other value selects
                    // anisotropic filtering. The style enum is mapped to font flags and a matching
                    // style name, defaulting to Regular.
                    eAntiAliasMode aa = LabelStyle.aa == 1 ? eAntiAliasMode.None : eAntiAliasMode.AnisotropicFiltering;
                    SolbeTec.Graphics.eFontStyleFlags style = SolbeTec.Graphics.eFontStyleFlags.None;
                    if (LabelStyle.style == FendaRen.Preferences.eFontStyle.bold)
                    {
                        style = SolbeTec.Graphics.eFontStyleFlags.Bold;
                        styleName = "Bold";
                    }
                    else if (LabelStyle.style == FendaRen.Preferences.eFontStyle.italic)
                    {
                        style = SolbeTec.Graphics.eFontStyleFlags.Italic;
                        styleName = "Italic";
                    }
                    else if (LabelStyle.style == FendaRen.Preferences.eFontStyle.BoldItalic)
                    {
                        style = SolbeTec.Graphics.eFontStyleFlags.Bold | SolbeTec.Graphics.eFontStyleFlags.Italic;
                        styleName = "Bold Italic";
                    }
                    Label.SetFont(LabelStyle.name, (int)(_percentage * LabelStyle.size), aa, style, styleName);
                    Label.ContentColour = LabelStyle.colour;
                }
                else
                {
                    // Same mapping as above, driven by the preference default style when no
                    // override is set.
                    TextStyle defaultStyle = ResourceTree.PrefSettings.ResourceLabelStyle;
                    string styleName = "Regular";
                    eAntiAliasMode aa = defaultStyle.aa == 1 ? eAntiAliasMode.None : eAntiAliasMode.AnisotropicFiltering;
                    SolbeTec.Graphics.eFontStyleFlags style = SolbeTec.Graphics.eFontStyleFlags.None;
                    if (defaultStyle.style == FendaRen.Preferences.eFontStyle.bold)
                    {
                        style = SolbeTec.Graphics.eFontStyleFlags.Bold;
                        styleName = "Bold";
                    }
                    else if (defaultStyle.style == FendaRen.Preferences.eFontStyle.italic)
                    {
                        style = SolbeTec.Graphics.eFontStyleFlags.Italic;
                        styleName = "Italic";
                    }
                    else if (defaultStyle.style == FendaRen.Preferences.eFontStyle.BoldItalic)
                    {
                        style = SolbeTec.Graphics.eFontStyleFlags.Bold | SolbeTec.Graphics.eFontStyleFlags.Italic;
                        styleName = "Bold Italic";
                    }
                    Label.SetFont(defaultStyle.name, (int)(_percentage * defaultStyle.size), aa, style, styleName);
                    Label.ContentColour = defaultStyle.colour;
                }
            }

            // Called last so that a root folder's dimmed or normal colours override the
            // ContentColour just set from the style.
            SetExpandCollapseStyle();
        }

        /// <summary>
        /// Shows or removes the type icon on demand; the icon path comes from the tag's folder
        /// filterType.
        /// </summary>
        public void DisplayIcon(bool _display)
        {
            if (_display)
            {
                if (ResourceIcon == null)
                {
                    ResourceIcon = new Image();
                    ResourceIcon.StyleName = "resource_icon";
                    GMFolder_Controller folder = Tag as GMFolder_Controller;
                    UpdateIconImagePath(ResourceIcon, GetRootResourceIcon(folder.filterType));

                    // The new image is measured after the next layout pass. The one-shot handler
                    // then updates m_originalIconSize for later SetScale calls.
                    WindowManager.OnPostLayout += () =>
                    {
                        WindowManager.OnPostLayout.RemoveThis();
                        float size = GUILayout.CalculateValue(ResourceIcon.Height);
                        m_originalIconSize = size;
                    };

                    ResourceIcon.HandleMouseEvents = false;
                    NodeAddGadget(ResourceIcon, 1);
                }
            }
            else
            {
                if (ResourceIcon != null)
                {
                    // Removed, destroyed and nulled so that a later DisplayIcon(true) builds a
                    // fresh image.
                    this.RemoveGadget(ResourceIcon);
                    ResourceIcon.Destroy();
                    ResourceIcon = null;
                }
            }
        }

        /// <summary>
        /// Setting the path also flags the node for re-render so the new image is drawn.
        /// </summary>
        private void UpdateIconImagePath(Image _icon, string _newPath)
        {
            _icon.ImagePath = _newPath;
            RequireRender = true;
        }

        /// <summary>
        /// Does nothing when there is no ResourceIcon, so a colour set before DisplayIcon(true) is
        /// not stored.
        /// </summary>
        public void SetResourceIconColour(Colour _colour)
        {
            if (ResourceIcon != null)
            {
                ResourceIcon.ContentColour = _colour;
                ResourceIconColour = _colour;
                DeactivatedResourceIconColour = new Colour(_colour);
                DeactivatedResourceIconColour.alphaf *= 0.5f;
                SetExpandCollapseStyle();
            }
        }

        /// <summary>
        /// Base toggle styling is applied only to rooms and folders, the two tag types that accept
        /// drops into them.
        /// </summary>
        protected override void SetExpandCollapseStyle()
        {
            GMFolder_Controller folder = Tag as GMFolder_Controller;
            GMRoom_Controller room = Tag as GMRoom_Controller;
            if (room != null || folder != null)
            {
                base.SetExpandCollapseStyle();
            }

            if (folder != null)
            {
                GMFolder_Controller root = ResourceManager.GetRootResourceFolder(ResourceHelper.GetTypeFromModelName(folder.filterType));
                if (folder == root)
                {
                    // An empty root folder is dimmed using the half-alpha colours, and the normal
                    // colours return once it has children. Each colour is null-checked because it
                    // exists only after SetResourceIconColour or UpdateLabelFont has run.
                    if (Nodes.Count == 0)
                    {
                        if (ResourceIcon != null && DeactivatedResourceIconColour != null)
                        {
                            ResourceIcon.ContentColour = DeactivatedResourceIconColour;
                        }
                        if (Label != null && DeactivatedLabelColour != null)
                        {
                            Label.ContentColour = DeactivatedLabelColour;
                        }
                    }
                    else
                    {
                        if (ResourceIcon != null && ResourceIconColour != null)
                        {
                            ResourceIcon.ContentColour = ResourceIconColour;
                        }
                        if (Label != null && LabelStyle != null)
                        {
                            Label.ContentColour = LabelStyle.colour;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The Destroyed guard makes repeat calls do nothing. Every handler the constructor added
        /// to the controller is removed, so the controller stops calling into a destroyed node.
        /// </summary>
        public override void Destroy()
        {
            if (Destroyed == false)
            {
                GMResource_Controller gmResource = Tag as GMResource_Controller;
                if (gmResource != null)
                {
                    gmResource.OnChange -= ResourceChanged;
                    GMSprite_Controller sprite_controller = Tag as GMSprite_Controller;
                    if (sprite_controller != null)
                    {
                        sprite_controller.OnChange -= SpriteChanged;
                    }
                    GMTileSet_Controller tileset_controller = Tag as GMTileSet_Controller;
                    if (tileset_controller != null)
                    {
                        tileset_controller.OnChange -= TileSetChanged;
                    }
                    GMObject_Controller object_controller = Tag as GMObject_Controller;
                    if (object_controller != null)
                    {
                        object_controller.OnChange -= ObjectChanged;
                    }
                }

                if (Icon != null)
                {
                    Icon.Destroy();
                }
                Icon = null;

                base.Destroy();
            }
        }

        /// <summary>
        /// Keeps the caption in sync: a name change shows the new resource name, and a fileName
        /// change on an included file shows its file name. Other properties are ignored.
        /// </summary>
        private void ResourceChanged(object _sender, string _propertyName)
        {
            if (_propertyName.Equals("name"))
            {
                GMResource_Controller resource = _sender as GMResource_Controller;
                if (resource != null)
                {
                    Label.Caption = resource.name;
                }
            }
            else if (_propertyName.Equals("fileName"))
            {
                GMIncludedFile_Controller included = _sender as GMIncludedFile_Controller;
                if (included != null)
                {
                    Label.Caption = included.fileName;
                }
            }
        }

        /// <summary>
        /// Reacts to the whole sprite view being replaced or to only its iconFile changing. With no
        /// sprite it falls back to the default object icon, and a sprite with an empty iconFile
        /// leaves the current image unchanged.
        /// </summary>
        private void ObjectChanged(object _sender, string _propertyName)
        {
            if (Icon != null)
            {
                if (_propertyName == "spriteModelView" || _propertyName == "spriteModelView.iconFile")
                {
                    GMObject_Controller controller = _sender as GMObject_Controller;
                    if (controller.spriteModelView != null)
                    {
                        if (!string.IsNullOrEmpty(controller.spriteModelView.iconFile))
                        {
                            UpdateIconImagePath(Icon, controller.spriteModelView.iconFile);
                        }
                    }
                    else
                    {
                        UpdateIconImagePath(Icon, ResourceHelper.GetIconFilePath(eResource.Object));
                    }
                }
            }
        }

        /// <summary>
        /// Only iconFile changes matter, and an empty value keeps the current image.
        /// </summary>
        private void SpriteChanged(object _sender, string _propertyName)
        {
            if (Icon != null)
            {
                if (_propertyName.Equals("iconFile"))
                {
                    GMSprite_Controller controller = _sender as GMSprite_Controller;
                    if (!string.IsNullOrEmpty(controller.iconFile))
                    {
                        UpdateIconImagePath(Icon, controller.iconFile);
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as ObjectChanged, using the default tile set icon when spriteView is null.
        /// </summary>
        private void TileSetChanged(object _sender, string _propertyName)
        {
            if (Icon != null)
            {
                if (_propertyName == "spriteView" || _propertyName == "spriteView.iconFile")
                {
                    GMTileSet_Controller controller = _sender as GMTileSet_Controller;
                    if (controller.spriteView != null)
                    {
                        if (!string.IsNullOrEmpty(controller.spriteView.iconFile))
                        {
                            UpdateIconImagePath(Icon, controller.spriteView.iconFile);
                        }
                    }
                    else
                    {
                        UpdateIconImagePath(Icon, ResourceHelper.GetIconFilePath(eResource.TileSet));
                    }
                }
            }
        }
    }
}
