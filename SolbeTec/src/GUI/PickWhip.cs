/*
 * Tracks one global pick-whip gesture, in which one gadget picks another. Initiate stores the
 * context and the current desktop, and returns false while a gesture is already active. Finalise
 * sets the target and raises OnFinalised, and Cancel raises OnCancelled. Both then clear the
 * shared state, so handlers still see the context when they run.
 */
namespace SolbeTec.GUI
{
	using Core.Utils;

	public static class PickWhip
	{
		public static WeakEventStruct<PickWhipInitiated> OnInitiated = new WeakEventStruct<PickWhipInitiated>();
		public static WeakEventStruct<PickWhipFinalised> OnFinalised = new WeakEventStruct<PickWhipFinalised>();
		public static WeakEventStruct<PickWhipFinalised> OnCancelled = new WeakEventStruct<PickWhipFinalised>();

		public static bool Active { get; private set; }
		public static PickWhipContext Context { get; private set; }
		/// <summary>
		/// Set to -1 once a gesture is finalised or cancelled.
		/// </summary>
		internal static int Desktop { get; private set; }

		public static bool Initiate(PickWhipContext _context)
		{
			if (Active)
			{
				return false;
			}
			Context = _context;
			Active = true;
			Desktop = WindowManager.CurrentDesktopID;

			OnInitiated.Throw(_context);
			return true;
		}

		internal static void Finalise(GUIBase _target)
		{
			Context.Target = _target;

			OnFinalised.Throw(Context);

			Active = false;
			Context = null;
			Desktop = -1;
		}

		public static void Cancel()
		{
			OnCancelled.Throw(Context);

			Active = false;
			Context = null;
			Desktop = -1;
		}
	}

	public class PickWhipContext
	{
		public readonly GUIBase Sender;
		public GUIBase Target { get; internal set; }

		public PickWhipContext(GUIBase _sender)
		{
			Sender = _sender;
		}
	}
}
