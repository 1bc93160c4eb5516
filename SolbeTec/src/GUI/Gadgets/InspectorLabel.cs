using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets;

/// Allows a regular label to be bound to the inspector, just set the property you would like to bind it to
public class InspectorLabel : Label, IInspectorInputGadget, IInputGadget
{
	public eInspectorCoalesceState CurrentState { get; protected set; }
	
	public bool HookOnValueChanged => true;
	
	/// <summary>
	/// Any state other than HasValue, such as missing or mixed, shows a dash; HasValue leaves the
	/// caption for the bound value to set.
	/// </summary>
	public void ChangeInspectorState(eInspectorCoalesceState _state)
	{
		CurrentState = _state;
		if (_state != eInspectorCoalesceState.Identical)
		{
			Caption = "-";
		}
	}
}
