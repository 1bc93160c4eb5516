/*
 * Splits a KeyModifiers flag value into single modifier entries, checking Control, Shift, Alt and
 * Meta in that order.
 */
using System;
using System.Collections.Generic;

namespace Core.CoreOS.Input
{
	public static class KeyModifiersExtensions
	{
		public static IReadOnlyList<KeyModifiers> GetIndividualModifierFlags(this KeyModifiers modifiers)
		{
			// If modifiers has anything other than 'None' it can't be the wrong one eh?
			if (modifiers == KeyModifiers.None) {
				// None returns a shared empty array, so no list is allocated.
				return Array.Empty<KeyModifiers>();
			}
			var outModifiers = new List<KeyModifiers>();
			// For modifiers that are 'one or the other', fallback to combining set values if left and right flags found.
			if (modifiers.HasFlag(KeyModifiers.Control)) {
				// HasFlag is true only when every bit of Control is set; then the left and right
				// flags are not tested, so this group reports just the combined entry.
				outModifiers.Add(KeyModifiers.Control);
			} else {
				if (modifiers.HasFlag(KeyModifiers.LeftControl)) {
					outModifiers.Add(KeyModifiers.LeftControl);
				}
				if (modifiers.HasFlag(KeyModifiers.RightControl)) {
					outModifiers.Add(KeyModifiers.RightControl);
				}
			}
			// Shift, Alt and Meta follow the same rule as Control.
			if (modifiers.HasFlag(KeyModifiers.Shift)) {
				outModifiers.Add(KeyModifiers.Shift);
			} else {
				if (modifiers.HasFlag(KeyModifiers.LeftShift)) {
					outModifiers.Add(KeyModifiers.LeftShift);
				}
				if (modifiers.HasFlag(KeyModifiers.RightShift)) {
					outModifiers.Add(KeyModifiers.RightShift);
				}
			}
			if (modifiers.HasFlag(KeyModifiers.Alt)) {
				outModifiers.Add(KeyModifiers.Alt);
			} else {
				if (modifiers.HasFlag(KeyModifiers.LeftAlt)) {
					outModifiers.Add(KeyModifiers.LeftAlt);
				}
				if (modifiers.HasFlag(KeyModifiers.RightAlt)) {
					outModifiers.Add(KeyModifiers.RightAlt);
				}
			}
			if (modifiers.HasFlag(KeyModifiers.Meta)) {
				outModifiers.Add(KeyModifiers.Meta);
			} else {
				if (modifiers.HasFlag(KeyModifiers.LeftMeta)) {
					outModifiers.Add(KeyModifiers.LeftMeta);
				}
				if (modifiers.HasFlag(KeyModifiers.RightMeta)) {
					outModifiers.Add(KeyModifiers.RightMeta);
				}
			}
			// A value holding none of the checked flags returns an empty list.
			return outModifiers;
		}
	}
}
