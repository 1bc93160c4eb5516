/*
 * A panel whose layout-defined buttons flip the inspected items horizontally or vertically through
 * the asset extension for the bound target's type. The buttons and label are looked up once the
 * layout is created, and any button not found is left unhooked. Binding sets a one-item target
 * list and resolves the extension; SetInspectableTargets replaces the list and
 * CoalesceInspectables appends to it. A flip acts on the whole list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	public class InspectorFlipIconPanel : Grid, IInspectorRootGadget, IInspectorSearchable
	{
		public bool IsExpanded { get; set; }= true;

		IInspectorAssetExt m_inspectorExt = null;

		protected Button m_flipH;
		protected Button m_flipV;
		protected Label m_label;

		public InspectorFlipIconPanel() : base()
		{
			StyleName = "inspector_flipicon_panel";
			// Binding is turned off for this panel.
			AllowInspectableBinding = false;

			//If the layout exists then make buttons to flip the relevant sprite
			this.OnLayoutCreated.DoOnce(ThisLayoutCreated);
		}
		private void ThisLayoutCreated()
		{
			m_flipH = FindGadget<Button>("button_flipH", true);
			m_flipV = FindGadget<Button>("button_flipV", true);
			m_label = FindGadget<Label>("label", true);

			//add the flip functions
			if (m_flipH != null)
			{
				m_flipH.OnButtonClick.DoEveryTime(() => DoFlip(eAlignAxis.Horizontal));
			}

			if (m_flipV != null)
			{
				m_flipV.OnButtonClick.DoEveryTime(() => DoFlip(eAlignAxis.Vertical));
			}
		}

		/// <summary>
		/// Does nothing when no extension was resolved at binding.
		/// </summary>
		protected virtual void DoFlip(eAlignAxis _axis)
		{
			m_inspectorExt?.FlipItems(InspectableInvocationTargets, _axis);
		}

		public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
		{
			// A null target leaves the previous targets and extension unchanged; the base binding
			// is not called.
			object target = _inspectable.InvocationTarget;
			if (target != null)
			{
				InspectableInvocationTargets = new List<object> { target };
				m_inspectorExt = InspectorAssetExtManager.GetExtension(target.GetType());
			}
		}
		public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
		{
			InspectableInvocationTargets = _objects != null ? _objects.ToList() : null;
		}

		public override void CoalesceInspectables(Object[] _objects, bool _recurse = true)
		{
			// Coalesced objects are appended only when a target list already exists.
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
		/// Search matches against the label caption.
		/// </summary>
		public IEnumerable<InspectorSearchElement> SearchElements => new[] { new InspectorSearchElement(m_label, m_label.Caption, null) };
	}
}
