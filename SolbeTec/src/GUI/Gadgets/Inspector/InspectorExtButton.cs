/*
 * A button that, when clicked, invokes an inspector asset extension method on the inspected object
 * or objects. Binding resolves the extension from the target's type and takes the method name from
 * InspectableExtMethodAttribute. A click passes either the single target or, with
 * AllowMultiTarget, the target list. A returned Window is positioned next to the button and kept,
 * replacing and destroying any previous one. A null target deactivates the button.
 */
using SolbeTec.GUI.Gadgets.TextEditor;
using SolbeTec.Inspector;
using SolbeTec.Resources;

using System;
using System.Collections.Generic;
using System.Linq;


using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Styles;

using FendaRen;

using SolbeTec.Plugins;
using static SolbeTec.GUI.Gadgets.ComboBox;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	public class InspectorExtButton : Button, IInspectorRootGadget, IInspectorSearchable
	{
		public bool IsExpanded { get; set; } = true;

		private IInspectorAssetExt m_extension;
		private string m_methodName = null;

		protected object m_target;

		private Window m_window;

		[CSS("multi_targets", "true if multiple targets are supported", eCSSMode.Style)]
		public bool AllowMultiTarget { get; set; }

		private IProvideIDE m_windowOwner;

		protected List<object> m_targets;

		public InspectorExtButton()
			: base()
		{

			OnButtonClick.DoEveryTime(PerformButtonAction);
		}
		public override void Destroy()
		{
			// The kept window is destroyed only if its Owner is still the module that invoked the
			// method; the reference is dropped either way.
			if (m_window != null)
			{
				if (m_window.Owner == m_windowOwner)
				{
					m_window.Destroy();
				}
				m_window = null;
			}

			base.Destroy();
		}

		private void PerformButtonAction()
		{
			IProvideIDE owner = FindOwnerModule();

			// Does nothing unless the owner module, method name, extension and target are all
			// present. In multi-target mode m_target must still be non-null even though the list
			// is what gets passed.
			if (owner != null && m_methodName != null && m_extension != null && m_target != null)
			{
				object ret;

				if (AllowMultiTarget)
				{
					ret = m_extension.InvokeMethod(m_methodName, m_targets, owner);
				}
				else
				{
					ret = m_extension.InvokeMethod(m_methodName, m_target, owner);
				}
				var win = ret as Window;
				if (win != null)
				{
					m_window?.Destroy();
					m_window = win;
					InspectorHelper.PositionGadget(win, this);
					m_windowOwner = owner;
				}
			}
		}

		public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
		{
			string methodName = null;
			// Lookup failures are logged and not rethrown, so a throw part-way leaves whatever was
			// assigned before it in place.
			try
			{
				SetTarget(_inspectable.InvocationTarget);

				if (AllowMultiTarget)
				{
					// In multi-target mode the list restarts with just this target and grows
					// through CoalesceInspectables.
					m_targets = new List<object> { m_target };
				}

				m_extension = InspectorAssetExtManager.GetExtension(m_target.GetType());
				m_methodName = (_inspectable as InspectableExtMethodAttribute)?.Method;

			}
			catch (Exception e)
			{
				Console.WriteLine("InspectorExtButton: failed to find method :{0}", methodName);
				Console.WriteLine(e.Message);
			}
		}

		protected virtual void SetTarget(object _target)
		{
			Deactivated = (_target == null);
			m_target = _target;
		}

		public override void CoalesceInspectables(Object[] _objects, bool _recurse = true)
		{
			// With multiple targets allowed, the extra objects are appended (a no-op if the list
			// was never created). Otherwise the target is cleared, which deactivates the button.
			if (AllowMultiTarget)
			{
				m_targets?.AddRange(_objects);
			}
			else
			{
				SetTarget(null);	//this isn't "self inspecting" - make null
			}
		}

		public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
		{
			// Exactly one object becomes the target; zero or several give null and deactivate the
			// button.
			object targetObj = (_objects != null && _objects.Count() == 1 ? _objects.First() : null);
			SetTarget(targetObj);

			if (AllowMultiTarget)
			{
				m_targets = new List<object> { m_target };
			}
		}
		public bool IsNameGadget(GUIBase _gadget)
		{
			//don't use name
			return false;
		}

		/// <summary>
		/// The localised name becomes the button's own label, auto-sized; the tooltip and args are
		/// ignored.
		/// </summary>
		public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
		{
			LocalisedLabel = _name;
			LabelGadget.AutoSize = true;
		}

		public void SetNameAndTooltip(string _name, string _tooltip)
		{
			//don't use name
		}


		public IEnumerable<InspectorSearchElement> SearchElements => new[] { new InspectorSearchElement(this, Label, null) };
	}
}
