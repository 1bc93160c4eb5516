/*
 * Lists the elements of an enumerable inspected property, with one object inspector panel for each
 * element whose type is inspectable. Binding and target setting never recurse into child gadgets.
 * More than one target disables the list instead of showing it. Elements are rebuilt only while
 * the panel is expanded, and expanding triggers a refresh from the bound property. On each refresh
 * the existing element panels are detached and kept for reuse; leftovers are destroyed at the end.
 * Change detection compares the property value by reference and then its contents against the
 * elements last shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class InspectorArrayList : CollapsibleInspectorPanel, IInspectorInputGadget
    {
        public InspectorArrayList()
        {
		    AllowInspectableBinding = true;
		    OnExpanded.DoEveryTime(OnExpandedEvent);
	    }
	    
	    public static bool IsValidArrayListType(Type _type)
	    {
		    // Strings also pass this test, since they implement IEnumerable.
		    return _type.IsArray || typeof(IEnumerable).IsAssignableFrom(_type);
	    }
	    
	    public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
	    {
		    base.BindInspectable(_inspectable, false);
	    }
	    
	    public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
	    {
		    int count = _objects.Count();
		    // With two or more targets the gadget is disabled and keeps its previous targets; with
		    // zero or one, the targets are passed on without recursion.
		    bool disable = count > 1;
		    RequestDisabled = disable;

		    if(!disable)
		    {
				base.SetInspectableTargets(_objects, false);
		    }
	    }
	    
	    protected override bool ShouldUpdateFromBoundInspectable()
	    {
		    return IsExpanded;
	    }

	    private void OnExpandedEvent(ICollapsiblePanel _panel, bool _expanded)
	    {
		    if(_expanded)
		    {
			    UpdateFromBoundInspectable(false);
		    }
	    }

	    private object m_currentValue;
	    private List<object> m_elementValues;
	    private List<ObjectInspectorPanel> m_elementPanels;

	    protected override void SetFromInspectableProperty(object _value)
	    {
		    // A collapsed panel ignores the value, including m_currentValue, so
		    // InspectableDiffersFromCurrent keeps comparing against the last value seen while
		    // expanded.
		    if (!IsExpanded)
		    {
			    return;
		    }
			
		    m_currentValue = _value;
		    // Only the first target's elements are shown.
		    object targ = InspectableInvocationTargets.FirstOrDefault();
		    
		    if (m_elementValues == null)
		    {
			    m_elementValues = new List<object>();
		    }
		    else
		    {
			    m_elementValues.Clear();
		    }
		    
			List<ObjectInspectorPanel> backle = new List<ObjectInspectorPanel>();
			var gads = m_contentStack.StackedGadgets;
			// Every stacked gadget is detached; object panels go into backle for reuse and
			// anything else is destroyed.
			for (int i = 0; i < gads.Count; ++i)
			{
				GUIBase gadget = gads[i];
				gadget.RemoveFromParent();
				if (gadget is ObjectInspectorPanel)
				{
					backle.Add((ObjectInspectorPanel)gadget);
				}
				else
				{
					gadget.Destroy();
				}
			}
			
			if (targ != null && _value != null && BoundInspectable != null)
			{
				// The elements are read again from the bound property on the first target, rather
				// than by iterating _value.
				IEnumerable arr = BoundInspectable.GetValue(targ) as IEnumerable;
				
				if (arr != null)
				{
					int index = 0;
					foreach(object element in arr)
					{
						// index is incremented before the null check, so numbering is 1-based and
						// counts skipped elements: in [a, null, b], b is labelled item 3.
						++index;

						if (element == null)
						{
							continue;
						}

						Type type = element?.GetType();
						// Elements that are neither IInspectable nor marked with
						// InspectableClassAttribute get no panel and are not recorded in
						// m_elementValues, but they still use up an index.
						if (element is IInspectable || type.GetCustomAttribute<InspectableClassAttribute>() != null)
						{
							// A spare panel already showing this exact element is preferred;
							// otherwise any spare panel of the same type is reused and given the
							// new value.
							int reuseableItem = backle.FindIndex(_op => _op.CurrentValue == element);
							if (reuseableItem < 0)
							{
								reuseableItem = backle.FindIndex(_op => _op.CurrentType == type);
							}

							ObjectInspectorPanel curElem;
							if (reuseableItem != -1)
							{
								curElem = backle[reuseableItem];
								backle.RemoveAt(reuseableItem);
							}
							else
							{
								// Spawn a new control. We're not updating to mess around with adding / removing, it's too error-prone.
								curElem = new ObjectInspectorPanel();
								curElem.MarginLeft = GUIMeasurement.DpiPixels(4); // So expanders don't bleed off-window.
							}
							
							string caption = BoundInspectable.ElementName ?? @"Inspector_ArrayItem";
							
							// The caption arguments are the 1-based index, plus the element's
							// display name when it supplies one.
							List<string> args = new List<string>() { index.ToString() };
							
							IInspectorArrayListElementName elemName = element as IInspectorArrayListElementName;
							if (elemName != null)
							{
								args.Add(elemName.DisplayName);
							}
							
							curElem.SetLocalisedNameAndTooltip(caption, null, args.ToArray());
							curElem.SetObjectValue(element);
							
							AddChildGadget(curElem);
							m_elementValues.Add(element);
						}
					}
				}
			}

			// Spare panels that no element claimed are destroyed.
			for (int i = 0; i < backle.Count; ++i)
			{
				backle[i].Destroy();
			}
	    }	 
	    
	    protected override bool InspectableDiffersFromCurrent(object _value)
	    {
			if(_value == null)
			{
				// A null value only counts as different when the current value is not null.
				return m_currentValue != null;
			}

			// This is a reference comparison, so a different collection object counts as changed
			// even when its contents are equal.
			if(m_currentValue != _value)
			{
				return true;
			}

			// For the same collection object, its contents are checked against the elements
			// recorded at the last refresh, which hold only the inspectable ones.
			return !InspectorHelper.CompareEnumerables(_value as IEnumerable, m_elementValues);
	    }

		protected override object ApplyToBoundInspectable(object _newvalue = null)
		{
			eInspectorCoalesceState state;
			// No value is written back; the bound value is retrieved and returned, and the
			// coalesce state is discarded.
			return RetrieveBoundInspectable(out state);
		}
		
		public void ChangeInspectorState(eInspectorCoalesceState _state)
		{
			CurrentState = _state;
		}

		public bool IsLengthyInputOperation => false;
		public bool BlockShiftShortcuts => false;
		public bool HookOnValueChanged => true;

		public string ValueToString() => null;
		public void ValueFromString(string _value)
		{
		}

		private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
		public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
		
		public eInspectorCoalesceState CurrentState { get; set; }
    }
}
