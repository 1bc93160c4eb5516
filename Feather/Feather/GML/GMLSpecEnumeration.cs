using System.Collections.Generic;
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.GML {
	/// <summary>
	/// An enumeration of the language spec, e.g. one whose members are read as `name.member`.
	/// </summary>
	public sealed class GMLSpecEnumeration {
		[System.Xml.Serialization.XmlAttribute]
		public string Name { get; set; }

		[System.Xml.Serialization.XmlElement("Member")]
		public List<GMLSpecEnumerationMember> Members { get; set; }

		/// <summary>
		/// A struct type over an enum context holding one Real variable per member, as a script's
		/// own enum declaration gets.
		/// </summary>
		public GmlType ToGmlType(ResourceContext context) {
			var enumContext = new ResourceContext(ContextType.Enum, context?.Container, context?.Project, Name);
			var memberType = new GmlType(eGmlType.Real, enumContext);
			if (Members != null) {
				foreach (var member in Members) {
					enumContext.Meta.InstanceVariables[member.Name] = new GmlVariable(member.Name, memberType, enumContext);
				}
			}
			return new GmlType(eGmlType.Struct, enumContext);
		}
	}
}
