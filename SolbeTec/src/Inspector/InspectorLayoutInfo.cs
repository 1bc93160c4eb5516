/*
 * Holds the state of one inspector layout: the edit kind of the inspected item and lookups from
 * names to category panels, property gadgets and attribute gadgets.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Inspector
{
	public class InspectorLayoutInfo
	{
		public InspectableEditKind InspectableKind { get; set; }

		/// <summary>
		/// A ViewOnly item makes every property read-only. A GhostEdit item leaves writable only
		/// the attributes flagged GhostEdit.
		/// </summary>
		public bool IsReadOnly(InspectableAttribute attr) =>
			InspectableKind == InspectableEditKind.ViewOnly || (InspectableKind == InspectableEditKind.GhostEdit && !attr.GhostEdit);

		public Dictionary<string, CollapsibleInspectorPanel> categoryMap = new Dictionary<string, CollapsibleInspectorPanel>();
		public Dictionary<string, PropInfo> propertyMap = new Dictionary<string, PropInfo>();
		public Dictionary<string, GUIBase> attrGadgetMap = new Dictionary<string, GUIBase>();

		public record PropInfo(GUIBase gadget, InspectableAttribute attribute);
	}
}
