using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI
{
	/// <summary>
	/// Window calls the sign-in and update dialogs make: a window by its layout name, bringing a
	/// window forward with the focus, and setting every other window aside while a dialog is up.
	/// </summary>
	public partial class WindowManager
	{
		//---------------------------------------------------------------------------
		/// <summary>The current desktop's top-most window whose layout name is _name, or null.</summary>
		public Window GetWindowByName(string _name)
		{
			return WindowsTopDown().OfType<Window>().FirstOrDefault(_w => _w.LayoutID != null && _w.LayoutID.Name == _name);
		}

		//---------------------------------------------------------------------------
		public void BringWindowToFront(GUIBase _window, bool _setFocus)
		{
			BringWindowToFront(_window);
			if (_setFocus)
				SetFocus(_window);
		}

		//---------------------------------------------------------------------------
		/// <summary>
		/// Disables (_sleep) or re-enables every window of the current desktop except those in
		/// _awake (null: all of them).
		/// </summary>
		public void SetAllGadgetsSleepState(List<GUIBase> _awake, bool _sleep)
		{
			foreach (GUIBase window in WindowsTopDown().ToList())
			{
				if (_awake == null || !_awake.Contains(window))
					window.RequestDisabled = _sleep;
			}
		}
	}
}
