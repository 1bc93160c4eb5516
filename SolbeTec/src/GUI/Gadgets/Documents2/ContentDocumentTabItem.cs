using System.Linq;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Documents2
{
	/// <summary>
	/// Tab item used specifically to display panel content within a tab.  Allows 
	/// a panel to be treated as though it was a normal document tab, but where 
	/// gadgets are added directly into the tab.
	/// </summary>
	public class ContentDocumentTabItem : DocumentTabItem
	{
		/// <summary>
		/// Never set in this class, so children go to the tab itself unless a subclass changes it.
		/// </summary>
		private bool m_addToTabPanel;

		public ContentDocumentTabItem(ResourceBase _resource) : base(_resource)
		{
			OnFocus.DoEveryTime(TabPanel_OnFocus);
		}

		private void SetDocument(string _document)
		{
		}

		/// <summary>
		/// When the tab gains focus, focus is passed to the first gadget inside the tab panel.
		/// </summary>
		private void TabPanel_OnFocus(bool _focus)
		{
			if (_focus == false)
				return;
			var firstChild = TabPanel.ChildGadgets.FirstOrDefault();
			firstChild?.FocusChange(true);
		}

		/// <summary>
		/// While routing to the panel, a missing panel silently drops the gadget.
		/// </summary>
		public override void AddChildGadget(GUIBase _gadget, int _index = -1)
		{
			if (m_addToTabPanel == false)
			{
				base.AddChildGadget(_gadget, _index);
				return;
			}

			if (TabPanel == null)
				return;

			TabPanel.AddChildGadget(_gadget, _index);
		}

		public override bool RemoveGadget(GUIBase _gadget)
		{
			if (m_addToTabPanel == false)
				return base.RemoveGadget(_gadget);
			return TabPanel != null && TabPanel.RemoveGadget(_gadget);
		}
	}
}
