/*
 * Shows the main resource kinds as a selectable list for a property and connects the list box to
 * that property through model binding in Setup; Update has nothing to do here.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    class ResourceOptions : IOptionsHelper
    {
        private ListBox m_listBox;
        private GMObjectProperty_Controller m_property;
        private IWindowInterface m_interface;
        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty_Controller _property)
        {
            m_property = _property;
            m_interface = _interface;
            m_listBox = _root.FindGadget<ListBox>("list");
            // A click on empty space keeps the current selection.
            m_listBox.ClearSelectionOnEmptyClick = false;

            //add in the list boxes
            foreach(eResource res in ResourceHelper.GetMainResourceEnumValues())
            {
                // The caption is the localised folder name, and the Tag holds the eResource value
                // itself.
                Label lbl = new Label();
                lbl.LocalisationCaption = ResourceHelper.GetLocalisedFolderName(res);
                lbl.StyleName = "list_box_enum_label";
                lbl.Tag = res;
                m_listBox.AddListItem(lbl);
            }

            //bind the listbox to the model
            m_listBox.UnbindModelObject();
            // The unbind call before this drops any earlier binding before the property is bound.
            m_listBox.BindModelObject(_property);
        }

        public void Update()
        {
        }
    }
}
