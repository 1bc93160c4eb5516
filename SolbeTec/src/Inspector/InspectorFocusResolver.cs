using SolbeTec.GUI;

namespace SolbeTec.Inspector
{
	/// <summary>
	/// Turns focus-lock changes into one of two events: the locked gadget either maps to an
	/// inspectable element or it does not. A null gadget counts as non-inspectable.
	/// </summary>
	sealed class InspectorFocusResolver
	{
		//member data
		public delegate void InspectableFocused(object _element);
		public delegate void NonInspectableFocused();

		public event InspectableFocused OnInspectableFocused;
		public event NonInspectableFocused OnNonInspectableFocused;
		
		//interface
		public InspectorFocusResolver()
		{
		}

		public void Stop()
		{
		}

		//internal
		void LockedGadgetChanged(GUIBase _lockedgadget)
		{
			// We want to check the result of the focus lock after all input has been
			// processed this frame, not while input is still being processed.
			WindowManager.OnPostInput.DoOnce(
				delegate ()
				{
					// Runs after input, so only the lock state at that point raises an event.
					if (_lockedgadget == null)
					{
						OnNonInspectableFocused?.Invoke();
					}
					else
					{
						if (InspectorManager.TryGetInspectableElement(_lockedgadget, out var inspectable))
						{
							OnInspectableFocused?.Invoke(inspectable);
						}
						else
						{
							OnNonInspectableFocused?.Invoke();
						}
					}
				}
			);
		}
	}

}
