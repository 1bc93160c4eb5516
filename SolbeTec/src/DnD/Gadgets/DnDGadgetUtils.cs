/*
 * Provides drag-and-drop variants of the grid, label and stack panel gadgets. Each carries a group
 * index, names a localisation key, lists the properties an editor may change and adds its own
 * attributes when saved to XML. A helper finds the DnD node that encloses a gadget.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;

namespace SolbeTec.DnD.Gadgets
{
	internal static class DnDGadgetUtils
	{
		/// <summary>
		/// Starts at the gadget's parent, so the gadget itself is never returned, and walks up to
		/// the first DnDNode; returns null when no ancestor is one.
		/// </summary>
		public static DnDNode GetParentDnDNode(GUIBase _self)
		{
			var parent = _self.parent;
			while (parent != null && parent is not DnDNode)
			{
				parent = parent.parent;
			}

			return parent as DnDNode;
		}
	}
	
	public class DnDGrid : global::SolbeTec.GUI.Gadgets.Grid, IDnDGadget
	{
		public string LocalisedGadgetName => "GMLVisual_Gadget_Grid";
		
		[CSS("group_index", _description: "DnD GUI gadget group name")]
		public int GroupIndex { get; set; }
		
		/// <summary>
		/// Returns null, so the grid offers no editable properties here.
		/// </summary>
		public System.Collections.Generic.List<System.Reflection.PropertyInfo> GetEditableProperties()
		{
			return null;
		}
		
		public override System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _parentDocument)
		{
			var node = base.Save(_parentNode, _parentDocument);
			
			node.SetAttribute("height_min", GUIMeasurement.ToString(this.MinHeight));
			node.SetAttribute("width_min", GUIMeasurement.ToString(this.MinWidth));
			// The grid writes group_index only when it is non-zero, while the label and stack
			// panel always write it.
			if(GroupIndex != 0)
				node.SetAttribute("group_index", GroupIndex.ToString());
			
			return node;
		}
			
	}

	
	public class DnDLabel : global::SolbeTec.GUI.Gadgets.Label, IDnDGadget
	{
		public DnDLabel()
		{
			this.AutoSize = false;
		}
		
		public string LocalisedGadgetName => "GMLVisual_Gadget_Label";
		
		[CSS("group_index", _description: "DnD GUI gadget group name")]
		public int GroupIndex { get; set; }
		
		public System.Collections.Generic.List<System.Reflection.PropertyInfo> GetEditableProperties()
		{
			var t = this.GetType();
			return new System.Collections.Generic.List<System.Reflection.PropertyInfo>() { t.GetProperty("LocalisationCaption"), t.GetProperty("AutoSize") };
		}
		
		/// <summary>
		/// Does not call base.Save: it builds its own element named after the runtime type, writes
		/// group index, caption key and auto size, saves the contents through LayoutManager and
		/// appends the element to the parent itself.
		/// </summary>
		public override System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _parentDocument)
		{
			System.Xml.XmlElement element = _parentDocument.CreateElement(this.GetType().Name);
			
			element.SetAttribute("group_index", GroupIndex.ToString());

			element.SetAttribute("localise_caption", this.LocalisationCaption);
			element.SetAttribute("auto_size", this.AutoSize.ToString());
			
			GUI.Layout.LayoutManager.SaveContents(this, element, _parentDocument);
			_parentNode.AppendChild(element);
			return element;
		}
	}
	
	public class DnDStackPanel : global::SolbeTec.GUI.Gadgets.StackPanel, IDnDGadget
	{
		public string LocalisedGadgetName => "GMLVisual_Gadget_StackPanel";
		
		[CSS("group_index", _description: "DnD GUI gadget group name")]
		public int GroupIndex { get; set; }
		
		public System.Collections.Generic.List<System.Reflection.PropertyInfo> GetEditableProperties()
		{
			var t = this.GetType();
			return new System.Collections.Generic.List<System.Reflection.PropertyInfo>() { t.GetProperty("StackOrder"), t.GetProperty("ResizeMode") };
		}
		
		public override System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _parentDocument)
		{
			var node = base.Save(_parentNode, _parentDocument);
			
			node.SetAttribute("group_index", GroupIndex.ToString());

			return node;
		}
	}
}
