/*
 * Read-only view of one library section, its names and actions, settable only inside the assembly.
 */
using System.Collections.Generic;
using SolbeTec.DnD.Definitions;
using SolbeTec.DnD.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.DnD {
	public class DnDSection {
		public DnDLibrary Library { get; internal set; }
		public string Name { get; internal set; }
		public string DisplayName { get; internal set; }

		public IReadOnlyCollection<DnDAction> Actions { get; internal set; }
	}
}
