/*
 * An input gadget for choosing a local image file, built from the "settings_layout_image_path"
 * layout and showing the image with a browse button and labels. The constructor creates the
 * layout, looks up its parts by layout id and then wires the browse button and the image's change
 * event. Any path, whether typed, loaded or browsed, goes through ImagePath. There it is
 * macro-expanded, made platform safe and accepted only if the file exists. A change in the inner
 * image is re-raised as this gadget's OnValueChanged, and ValueToString and ValueFromString read
 * and write ImagePath.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    public class LocalImageGadget : ScrollPanel, IGadget, IInputGadget
    {
        private Image m_image;
        private Button m_btnBrowse;
        private Label m_labelDimensions;
        private Label m_labelInfo;
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        private Group m_group;

        [CSS("localised_info")]
        public string LocalisedInfoCaption
        {
            get { return m_labelInfo.LocalisationCaption; }
            set { m_labelInfo.LocalisationCaption = value; }
        }

        [CSS("localised_caption")]
        public string LocalisedGroupCaption
        {
            get { return m_group.LocalisedLabel; }
            set { m_group.LocalisedLabel = value; }
        }

        [CSS("image")]
        public string ImagePath
        {
            // Returns an empty string rather than reading a destroyed image.
            get { return !m_image.Destroyed ? m_image.ImagePath : ""; }
            set
            {
                // The raw value is compared with the stored path, which holds the expanded form.
                // An input that still contains macros is therefore expanded and checked again.
                if (value == m_image.ImagePath)
                    return;
                if (value == null)
                    m_image.ImagePath = null;
                else
                {
                    string image = FileAPI.FileSystem.PlatformSafePath(MacroExpansion.Expand(value));

                    // check file exists
                    if (FileAPI.FileSystem.FileExists(image).wait() == global::Core.CoreOS.FileAPI.FileError.NoError)
                        m_image.ImagePath = image;
                }
            }
        }
        
        public LocalImageGadget()
        {
            // load layout
            List<IGadget> layout = LayoutManager.CreateLayout("settings_layout_image_path");
            if (layout == null)
            {
                YYDebug.MissingLayout("settings_layout_image_path");
                return;
            }

            // add all children
            foreach (IGadget child in layout)
                AddChildGadget((GUIBase)child);

            // get references to child gadgets
            m_group = this.FindGadget<Group>("image_path_group");
            m_image = this.FindGadget<Image>("setting_value");
            m_btnBrowse = this.FindGadget<Button>("setting_button");
            m_labelDimensions = this.FindGadget<Label>("dimensions");
            m_labelInfo = this.FindGadget<Label>("info");

            // event handling
            m_btnBrowse.OnButtonClick.DoEveryTime(BrowseForImage);
            // Image changes are forwarded to this gadget's own OnValueChanged through
            // ImagePathChanged.
            m_image.OnValueChanged.DoEveryTime(ImagePathChanged);

            // Set after the children are added, so the panel can resize in both directions to fit
            // the layout.
            ScrollPanelFlags = eScrollPanelFlags.ResizeHeight | eScrollPanelFlags.ResizeWidth;
            LayoutCreated();

            StyleName = "local_image_gadget";
        }

        private void ImagePathChanged(string _value)
        {
            // use values to set the Value in the input gadget
            if (OnValueChanged.HasListeners)
                OnValueChanged.Throw(_value);
        }

        private void BrowseForImage()
        {
            // Opens a dialog for a single file, filtered to the extensions from
            // TelvoTia.GetExtensionFilter.
            global::Core.CoreOS.FileAPI.IOpenFileDialog openFileDialog = FileAPI.FileSystem.OpenFileDialog();
            openFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_ImageFiles"), TelvoTia.GetExtensionFilter()));
            openFileDialog.MultiSelect = false;

            openFileDialog.ShowDialog((_file, _obj) =>
            {
                string file = (string)_file;
                // The file's existence is checked again before it is assigned. ImagePath would
                // silently ignore a missing file anyway.
                if (FileAPI.FileSystem.FileExists(file).wait() != global::Core.CoreOS.FileAPI.FileError.NoError)
                    return;

                ImagePath = file;
            }, (_error, _path, _arg) =>
            {
                // A cancelled dialog is silent. Any other error shows a warning with the failing
                // path.
                if (_error != global::Core.CoreOS.FileAPI.FileError.Cancelled)
                    MessageDialog.ShowWarning("ImagePath_ImageError", "ImagePath_FileError", new[] { _path });
            });
        }

        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            // save as our type
            XmlElement node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
            // The attribute names match the CSS keys on the properties, so the saved values can be
            // read back into the same properties.
            node.SetAttribute("localised_caption", LocalisedGroupCaption);
            node.SetAttribute("localised_info", LocalisedInfoCaption);
            node.SetAttribute("image", ImagePath);
            
            // save child gadgets
            LayoutManager.SaveContents(this, node, _parentDocument, ChildGadgets);

            return node;
        }

        #region IInputGadget

        public bool IsLengthyInputOperation => false;
        public bool BlockShiftShortcuts => false;

        public string ValueToString()
        {
            return ImagePath;
        }

        public void ValueFromString(string _value)
        {
            ImagePath = _value;
        }

        /// <summary>
        /// Returns a reference to the backing struct, so listeners register on the stored field and
        /// not on a copy.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

        #endregion
    }
}
