/*
 * Checks the SDL-backed key lookups: scancodes convert to Key values, with Return becoming Enter
 * and LeftGui becoming LeftWindows, and keys convert back to SDL's names for them.
 */
using Core.CoreOS.Input;
using Core.CoreOS.System;
using Xunit;

namespace SolbeTec.Tests.CoreOS
{
	/// <summary>
	/// Needs the shared SDL fixture, which initialises SDL before these calls.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class KeyboardTests
	{
		[Fact]
		public void Keys_MapFromScancodesAndNameThroughSdl()
		{
			Assert.Equal(Key.A, SystemPlatform.GetKeyFromScancode(Scancode.A, true));
			Assert.Equal(Key.Enter, SystemPlatform.GetKeyFromScancode(Scancode.Return, true));
			Assert.Equal(Key.F12, SystemPlatform.GetKeyFromScancode(Scancode.F12, false));
			Assert.Equal(Key.LeftWindows, SystemPlatform.GetKeyFromScancode(Scancode.LeftGui, true));
			Assert.Equal("Return", SystemPlatform.GetKeyName(Key.Enter));
			Assert.Equal("Keypad Enter", SystemPlatform.GetKeyName(Key.NumPadEnter));
		}
	}
}
