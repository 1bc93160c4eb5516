/*
 * Inspector extension for GMNotes that can lock the open-on-load property.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using System.Linq;

namespace SolbeTec.Plugins.NotesEditor.Inspector
{
	class NotesInspectorExt : InspectorResourceExt
	{
		public override Type SupportedType { get { return typeof( GMNotes ); } }

		public override void Update(IInspectorModule _module, IList<object> _targets)
		{
			// True when any selected target is named readme in any letter case, or belongs to a
			// prefab project; shouldOpenOnLoad is then disabled for the whole selection.
			var readMeRestrict = _targets.Any(_note => (_note is GMNotes && ((GMNotes)_note).name.ToLower() == "readme") || ((GMNotes)_note).project.IsPrefabProject());
			_module.DisableProperty(nameof(GMNotes.shouldOpenOnLoad), readMeRestrict, true);
		}
	}
}
