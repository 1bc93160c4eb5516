/*
 * Edits prefab metadata through five text boxes and writes the edits back on request. The abstract
 * base gives a dialog OK and Cancel buttons, a check for pending edits and an apply step, and the
 * metadata editor fills these from a layout it builds in its constructor. Data flows one way at a
 * time: assigning DataSource copies metadata into the boxes, ChangesMade compares the box text
 * with the metadata, and Apply copies the text back. DataSource must therefore be assigned before
 * ChangesMade is called.
 */
using System.Xml;

namespace SolbeTec.GUI.Gadgets.Prefabs
{
    /// <summary>
    /// Subclasses must assign ButtonOK and ButtonCancel themselves; the base class leaves both null
    /// and attaches no click handlers.
    /// </summary>
    public abstract class BasePrefabDialogGadget : GUIBase
    {
        public Button ButtonOK;
        public Button ButtonCancel;

        public abstract bool ChangesMade();
        public abstract void Apply();
    }
    public class PrefabMetadataEditorGadget : BasePrefabDialogGadget, IGadget
    {
        #region 

        Resources.PrefabMetadata m_prefabMetadata;
        /// <summary>
        /// Assigning null keeps the text boxes as they were.
        /// </summary>
        public Resources.PrefabMetadata DataSource {
            get=> m_prefabMetadata;
            set {
                m_prefabMetadata = value;
                if (m_prefabMetadata != null)
                {
                    m_textbox_display_name.Text = m_prefabMetadata.DisplayName;
                    m_textbox_description.Text = m_prefabMetadata.Description;
                    m_textbox_package_id.Text = m_prefabMetadata.PackageId;
                    m_textbox_version.Text = m_prefabMetadata.Version;
                    m_textbox_author.Text = m_prefabMetadata.Author;
                }
            } 
        }
        
        /// <summary>
        /// Throws if no metadata has been assigned; it compares values only and does not check for
        /// null first.
        /// </summary>
        public override bool ChangesMade()
        {
            // Any one differing field makes the result true, and the comparison is exact, so a
            // change of case or whitespace counts as an edit.
            return m_prefabMetadata.DisplayName != m_textbox_display_name.Text
                || m_prefabMetadata.Description != m_textbox_description.Text
                || m_prefabMetadata.PackageId != m_textbox_package_id.Text
                || m_prefabMetadata.Version != m_textbox_version.Text
                || m_prefabMetadata.Author != m_textbox_author.Text;
        }
        /// <summary>
        /// Copies all five fields, changed or not; with no metadata assigned it does nothing.
        /// </summary>
        public override void Apply()
        {
            if (m_prefabMetadata != null)
            {
                m_prefabMetadata.DisplayName = m_textbox_display_name.Text;
                m_prefabMetadata.Description = m_textbox_description.Text;
                m_prefabMetadata.PackageId = m_textbox_package_id.Text;
                m_prefabMetadata.Version = m_textbox_version.Text;
                m_prefabMetadata.Author = m_textbox_author.Text;
            }
        }

        #endregion

        TextBox m_textbox_display_name;
        TextBox m_textbox_description;
        TextBox m_textbox_package_id;
        TextBox m_textbox_version;
        TextBox m_textbox_author;

        public PrefabMetadataEditorGadget()
        {
            // Each field is looked up by name in the "prefab_metadata_editor" layout, so renaming
            // a control in that layout breaks these lookups.
            var layout = GUI.Layout.LayoutManager.CreateLayout("prefab_metadata_editor");
            // Only the first root of the layout is used; if it is not a GUIBase the cast gives
            // null and the lookups below throw.
            var gadget = layout[0] as GUIBase;

            m_textbox_display_name = gadget.FindGadget<TextBox>("textbox_display_name", true);
            m_textbox_description = gadget.FindGadget<TextBox>("textbox_description", true);
            m_textbox_package_id = gadget.FindGadget<TextBox>("textbox_package_id", true);
            m_textbox_version = gadget.FindGadget<TextBox>("textbox_version", true);
            m_textbox_author = gadget.FindGadget<TextBox>("textbox_author", true);

            // The buttons are only located here, and handling their clicks is left to the code
            // that shows the dialog.
            ButtonOK = gadget.FindGadget<Button>("ok_button", true);
            ButtonCancel = gadget.FindGadget<Button>("cancel_button", true);

            // The root is attached after every lookup, so the fields point into the same tree that
            // renders under this gadget.
            AddChildGadget(gadget);
        }


        #region Gadget Overrides
        public void Load(XmlElement _node)
        {
            GUI.Layout.LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(XmlElement _node, Layout.LayoutInstanceID _instance)
        {
            GUI.Layout.LayoutManager.BasicAddLayout(this, _node, _instance);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            // The contents are saved under the element that SaveGadget returns, so the child
            // gadgets nest inside this gadget's own node.
            XmlElement element = GUI.Layout.LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
            {
                GUI.Layout.LayoutManager.SaveContents(this, element, _parentDocument);
            }
            return element;
        }
        #endregion Gadget Overrides
    }
}
