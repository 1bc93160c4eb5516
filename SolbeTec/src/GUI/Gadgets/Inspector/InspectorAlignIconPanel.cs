/*
 * Provides a row of eight alignment buttons that act on the inspected objects. Once the layout
 * exists, each button found by name is wired to one axis and one operation. A click hands the
 * current invocation targets to an asset extension chosen from the bound target's type. Binding
 * sets a one-item target list and looks up that extension. Setting or coalescing targets only
 * replaces or extends the list, so the extension stays as the last bind left it.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	internal class InspectorAlignIconPanel : Grid, IInspectorRootGadget, IInspectorSearchable
	{
		private IInspectorAssetExt m_inspectorExt;

		public bool IsExpanded { get; set; } = true;

		protected Button[] m_buttons;

		protected Label m_label;

		public InspectorAlignIconPanel()
		{
			StyleName = @"inspector_alignicon_panel";

			AllowInspectableBinding = false;
			OnLayoutCreated.DoOnce(ThisLayoutCreated);
		}

		private void ThisLayoutCreated()
		{
			string[] names =
			{
				@"halign_left", @"halign_centre", @"halign_right", @"halign_distrib",
				@"valign_top", @"valign_centre", @"valign_bottom", @"valign_distrib"
			};
		
			m_buttons = new Button[names.Length];
			for (int index = 0; index < names.Length; index++)
			{
				m_buttons[index] = this.FindGadget<Button>(names[index]);

				// Buttons 0 to 3 are horizontal and 4 to 7 vertical, and index & 3 gives the
				// operation: index 6 (valign_bottom) becomes Vertical with operation value 2, the
				// same value as halign_right at index 2.
				eAlignAxis axis = index < 4 ? eAlignAxis.Horizontal : eAlignAxis.Vertical;
				eAlignOp op = (eAlignOp)(index & 3);

				// A name missing from the layout leaves a null entry with no handler.
				if (m_buttons[index] != null)
				{
					m_buttons[index].OnButtonClick.DoEveryTime(
						() => DoAlignment(axis, op));
				}
			}

			m_label = this.FindGadget<Label>("label");
		}

		protected virtual void DoAlignment(eAlignAxis _axis, eAlignOp _op)
		{
			// Clicks do nothing until a bind has found an extension for the target type.
			m_inspectorExt?.AlignItems(InspectableInvocationTargets, _axis, _op);
		}

		public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
		{
			object targ = _inspectable.InvocationTarget;

			if (targ != null)
			{
				InspectableInvocationTargets = new List<object>(1) { targ };
				m_inspectorExt = InspectorAssetExtManager.GetExtension(targ.GetType());
			}
		}
		
		public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
		{
			InspectableInvocationTargets = _objects != null ? new List<object>(_objects) : null;
		}
		
		public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
		{
			// When targets were set to null, coalescing adds nothing.
			if (InspectableInvocationTargets != null)
			{
				InspectableInvocationTargets.AddRange(_objects);
			}
		}
		
		public bool IsNameGadget(GUIBase _gadget)
		{
			return false;
		}

		public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
		{
			
		}
		
		public void SetNameAndTooltip(string _name, string _tooltip)
		{
			
		}

		/// <summary>
		/// Search exposes the label found at layout time together with its caption.
		/// </summary>
		public IEnumerable<InspectorSearchElement> SearchElements => new InspectorSearchElement[]
		{
			new InspectorSearchElement(m_label, m_label.Caption, null)
		};
	}
}
