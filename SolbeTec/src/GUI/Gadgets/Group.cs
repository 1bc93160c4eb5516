using System.Xml;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A container of gadgets built from a layout (a radio group, a settings page), with an
    /// optional caption, saved and loaded with its contents.
    /// </summary>
    public class Group : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        public Group()
            : base("group")
        {
        }

        private Label m_label;

        /// <summary>
        /// The group's caption (a localisation key), shown by a label made on first use.
        /// </summary>
        public string LocalisedLabel
        {
            get { return m_label?.LocalisationCaption; }
            set
            {
                if (m_label == null)
                {
                    m_label = new Label(string.Empty) { StyleName = "group_label" };
                    AddGadget(m_label, 0);
                }
                m_label.LocalisationCaption = value;
            }
        }

        /// <summary>
        /// The caption as plain (not localised) text.
        /// </summary>
        public string Label
        {
            get { return LabelGadget?.Caption; }
            set
            {
                LocalisedLabel = string.Empty;
                m_label.Caption = value;
            }
        }

        /// <summary>
        /// The caption's label gadget (null until a caption is set).
        /// </summary>
        public Label LabelGadget => m_label;

        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
    }
}
