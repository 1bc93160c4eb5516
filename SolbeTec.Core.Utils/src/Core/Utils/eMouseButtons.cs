using System;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Mouse buttons held, as flags, with the keyboard modifiers held at the same time.
	/// </summary>
	[Flags]
	public enum eMouseButtons
	{
		/// <summary>No button.</summary>
		None = 0,
		Left = 1,
		Right = 2,
		Middle = 4,
		/// <summary>Extra buttons.</summary>
		XButton1 = 8,
		XButton2 = 16,
		XButton3 = 32,
		/// <summary>The wheel moved.</summary>
		Wheel = 64,
		/// <summary>Keyboard modifiers held with the buttons.</summary>
		ShiftMod = 0x100,
		ControlMod = 0x200,
		AltMod = 0x400,
		MetaMod = 0x800,
		/// <summary>Multi-click kinds.</summary>
		DblClick = 0x1000,
		QuickDblClick = 0x2000,
		/// <summary>Over the gadget with no button down.</summary>
		Hover = 0x4000,
		/// <summary>Masks.</summary>
		BTN_ALL_BUTTONS = Left | Right | Middle,
		BTN_NUMBERED_BUTTONS = Left | Right | Middle | XButton1 | XButton2 | XButton3,
		Keyboard_Modifier = ShiftMod | ControlMod | AltMod | MetaMod,
	}
}
