/*
 * Extends the inspector for GMSequence resources. It supplies a fresh preview gadget built from
 * the inspected item, and on each update it greys out the backdrop image settings when backdrop
 * display is off.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Render;
using SolbeTec.Core.Utils;
using SolbeTec.Properties;

namespace Alice.Modules.Sequence
{
	class SequenceInspectorExt : InspectorResourceExt
	{
		public override Type SupportedType
		{
			get { return typeof(GMSequence); }
		}

		public override bool HasPreviewGadget
		{
			get 
			{
				return true;
			}
		}

		public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            SequencePreviewGadget seq = new SequencePreviewGadget();
            seq.SetSource(_item);
            return seq;
        }

		public override void Update(IInspectorModule _module, IList<object> _targets)
		{

			// Targets that are not sequences are skipped. If even one selected sequence hides its
			// backdrop, all four fields are disabled for the whole selection; an empty selection
			// leaves them enabled.
			bool anyNotShowing = System.Linq.Enumerable.Any(_targets, _o => _o is GMSequence && !((GMSequence) _o).showBackdropImage);

			_module.DisableProperty("backdropImagePath", anyNotShowing, true);
			_module.DisableProperty("backdropImageOpacity", anyNotShowing, true);
			_module.DisableProperty("backdropXOffset", anyNotShowing, true);
			_module.DisableProperty("backdropYOffset", anyNotShowing, true);
		}
	}
}
