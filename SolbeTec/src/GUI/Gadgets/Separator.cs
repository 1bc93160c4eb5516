/*
 * Defines a separator gadget built on a label-and-icon collection with its own default label and
 * icon styles, plus horizontal and vertical variants. The variants load and lay out through
 * LayoutManager's generic helpers. On save they write the gadget node, then its icon and name,
 * then its child contents minus the ignore list.
 */
using System.Xml;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets;

public class Separator : LabelAndIconCollection
{

	public Separator(string _type) : base(_type, false)
	{
		DefaultLabelStyle = "separator_label";
		DefaultIconStyle = "separator_icon";
		StyleName = "separator";
	}
}

public class HorizontalSeparator : Separator, IGadget
{
	public HorizontalSeparator() : base("horizontal_separator")
	{
		// This runs after the Separator constructor, so it replaces the "separator" style name
		// with the direction-specific one.
		StyleName = "horizontal_separator";
	}
	
	public void Load(XmlElement _node)
	{
		LayoutManager.BasicLoad<HorizontalSeparator>(this, _node);
	}

	public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
	{
		LayoutManager.BasicAddLayout<HorizontalSeparator>(this, _node, _instance);
	}
	
	public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
	{
		var node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
		
		// The icon and name go onto the node before the contents are saved beneath it.
		SaveIconAndName(node);
		LayoutManager.SaveContents(this, node, _parentDocument, SaveIgnoreList());
		
		return node;
	}
}

public class VerticalSeparator : Separator, IGadget
{
	public VerticalSeparator() : base("vertical_separator")
	{
		StyleName = "vertical_separator";
	}
	
	public void Load(XmlElement _node)
	{
		LayoutManager.BasicLoad<VerticalSeparator>(this, _node);
	}

	public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
	{
		LayoutManager.BasicAddLayout<VerticalSeparator>(this, _node, _instance);
	}
	
	public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
	{
		var node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
		
		SaveIconAndName(node);
		LayoutManager.SaveContents(this, node, _parentDocument, SaveIgnoreList());
		
		return node;
	}
}
