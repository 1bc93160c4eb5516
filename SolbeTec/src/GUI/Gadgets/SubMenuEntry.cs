/*
 * A menu entry that owns a sub-menu and shows an arrow icon whose style follows the entry's active
 * state; saving writes the sub-menu after the entry's own XML.
 */
using System;
using System.Xml;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{

// This class simplifies the process of creating a sub-menu directly from the menu entry itself.

public class SubMenuEntry : MenuEntry
{

	// Additional functionality to ensure backwards compatibility
	public ContextMenu SubMenu { get => ContextMenu; set => ContextMenu = value; }
	public Func<ContextMenu> LazySubMenu { get; set; }

	protected Image m_subMenuIcon = new Image();

	public SubMenuEntry()
	{
		m_subMenuIcon.StyleName = "sub_menu_arrow";
		// The arrow is registered as a child gadget so it is laid out and drawn with the entry.
		AddChildGadget(m_subMenuIcon);
	}

	public override void AddLayout(XmlElement _node, LayoutInstanceID _instance)
	{
		LayoutManager.BasicAddLayout(this, _node, _instance);
	}

	public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
	{
		XmlElement node = base.Save(_parentNode, _parentDocument);
		
		// The sub-menu is written into the node the base save produced.
		LayoutManager.SaveContextMenu(this, node, _parentDocument, OwnerLayout);

		return node;
	}

	protected override void SetActiveStyles(bool _active)
	{
		base.SetActiveStyles(_active);

		if (_active)
		{
			// Remove cuts from the suffix to the end, so "sub_menu_arrow_inactive" becomes
			// "sub_menu_arrow".
			int inactiveIndex = m_subMenuIcon.StyleName.IndexOf("_inactive");
			if (inactiveIndex >= 0)
				m_subMenuIcon.StyleName = m_subMenuIcon.StyleName.Remove(inactiveIndex);
		}
		else m_subMenuIcon.StyleName += "_inactive";
	}

}
}
