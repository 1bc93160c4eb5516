using System;

namespace Core.CoreOS.Input
{

	/// <summary>
	/// 16-bit flags; bits 0x0004 to 0x0020 are unused. Any (0x0FC3) covers shift, control, alt and
	/// meta, but not the lock toggles or Function. AltGr shares bits with Control and Alt, so a
	/// test for any Control or Alt bit also passes while AltGr is held. Combined members such as
	/// Shift need both bits for HasFlag, so test (m &amp; Shift) != 0 for either key. HasFlag(None)
	/// is always true. Option, Windows and Command alias Alt and Meta, so ToString may print either
	/// name.
	/// </summary>
	[Flags]
	public enum KeyModifiers : UInt16
	{
		/// <summary>
		/// No modifer keys are pressed, although non modifiers could be.
		/// </summary>
		None = 0x0000, // 000000000000

		/// <summary>
		/// The left shift modifier is pressed.
		/// </summary>
		LeftShift = 0x0001, // 000000000001

		/// <summary>
		/// The right shift modifier is pressed.
		/// </summary>
		RightShift = 0x0002, // 0000 0000 0010

		/// <summary>
		/// The left control modifier is pressed.
		/// </summary>
		LeftControl = 0x40, // 000001000000

		/// <summary>
		/// The right control modifier is pressed.
		/// </summary>
		RightControl = 0x80, // 000010000000

		/// <summary>
		/// The left alt modifier is pressed.
		/// </summary>
		LeftAlt = 0x100, // 000100000000

		/// <summary>
		/// The right alt modifier is pressed.
		/// </summary>
		RightAlt = 0x200, // 001000000000

		/// <summary>
		/// Any left generic meta key is pressed.
		/// (Win key on Windows and Command-key on Mac)
		/// </summary>
		LeftMeta = 0x400, // 010000000000

		/// <summary>
		/// Any right generic meta key is pressed.
		/// (Win key on Windows and Command-key on Mac)
		/// </summary>
		RightMeta = 0x800, // 100000000000

		/// <summary>
		/// The NumLock modifier is active.
		/// </summary>
		/// <remarks>It is worth noting that this modifier does not correspond to the physical key being pressed at all, instead it is a toggle.</remarks>
		Numlock = 0x1000, // 0001 0000 0000 0000

		/// <summary>
		/// The CapsLock modifier is active.
		/// </summary>
		/// <remarks>It is worth noting that this modifier does not correspond to the physical key being pressed at all, instead it is a toggle.</remarks>
		CapsLock = 0x2000, // 0010 0000 0000 0000

		/// <summary>
		/// The <code>Function</code> modifier is active.
		/// </summary>
		// Apparently function key does not exist on all keyboards so it should likely not be used to implement game mechanics.
		Function = 0x4000, // 0100 0000 0000 0000

		/// <summary>
		/// The ScrollLock modifier is active.
		/// </summary>
		/// <remarks>It is worth noting that this modifier does not correspond to the physical key being pressed at all, instead it is a toggle.</remarks>
		ScrollLock = 0x8000, // 1000 0000 0000 0000

		/// <summary>
		/// Either of the control keys are pressed
		/// </summary>
		Control = LeftControl | RightControl, // 000011000000

		/// <summary>
		/// Either of the shift keys are pressed
		/// </summary>
		Shift = LeftShift | RightShift, // 000000000011

		/// <summary>
		/// Either of the alt keys are pressed
		/// </summary>
		Alt = LeftAlt | RightAlt, // 001100000000

		/// <summary>
		/// The AltGr key is pressed
		/// </summary>
		AltGr = RightAlt | LeftControl, // 001001000000

		/// <summary>
		/// Either of the meta keys (i.e. the windows or command keys) are pressed
		/// </summary>
		Meta = LeftMeta | RightMeta, // 110000000000

		/// <summary>
		/// Any modifier key is pressed.
		/// </summary>
		Any = Control | Shift | Alt | Meta, // 111111000011

		/// <summary>
		/// Alt. macOS term
		/// </summary>
		Option = Alt,

		/// <summary>
		/// Win+. Microsoft term
		/// </summary>
		Windows = Meta,

		/// <summary>
		/// Cmd. Apple term.
		/// </summary>
		Command = Meta,

		/// <summary>
		/// Command on macOS or Control elsewhere: either key counts.
		/// </summary>
		MODIFIER_COMMAND_OR_CONTROL = Control | Meta
	}
}
