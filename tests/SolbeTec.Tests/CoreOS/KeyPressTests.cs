/*
 * Checks KeyPress equality and text: a modifier key drops its own bit from the modifiers, so
 * LeftShift held with LeftShift and LeftControl equals LeftShift with LeftControl, and ToString
 * lists the modifiers before the key.
 */
using Core.CoreOS.Input;
using Xunit;

namespace SolbeTec.Tests.CoreOS
{
	public class KeyPressTests
	{
		[Fact]
		public void KeyPress_ModifierKeyDropsItsOwnBit_AndPrintsModifiersFirst()
		{
			var shiftWithCtrl = new KeyPress(Key.LeftShift, KeyModifiers.LeftShift | KeyModifiers.LeftControl);

			Assert.Equal(new KeyPress(Key.LeftShift, KeyModifiers.LeftControl), shiftWithCtrl);
			Assert.Equal("LeftControl, LeftShift, A", new KeyPress(Key.A, KeyModifiers.LeftControl | KeyModifiers.LeftShift).ToString());
			Assert.Equal("A", new KeyPress(Key.A, KeyModifiers.None).ToString());
		}
	}
}
