using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using Core.CoreOS.System;

namespace SolbeTec.KeyboardShortcuts
{
    public static class ConflictHandler
    {
        #region Conflicts
        /// <summary>
        /// Returns listed, bound hotkeys whose chords clash with the proposed combo; empty for an
        /// empty combo or no other hotkeys.
        /// </summary>
        public static IReadOnlyList<Hotkey> DetermineConflicts(Hotkey hotkey, IReadOnlyList<Hotkey> otherHotkeys, HotkeyCombo _proposedCombo)
        {
            if (_proposedCombo.IsEmpty)
            {
                return new List<Hotkey>();
            }

            if (!otherHotkeys.Any())
            {
                return new List<Hotkey>();
            }

            //2. Get all hotkeys with the same starting binding key
            var conflicts = otherHotkeys
                .Where(oth =>
                {
                    if (!oth.IsBound)
                    {
                        return false;
                    }

                    // A clash is either combo being a prefix of the other, since one would block
                    // the other's multi-step chord.
                    return oth.Chords.Any(kp => _proposedCombo.MatchesStartOf(kp) || kp.MatchesStartOf(_proposedCombo));
                }).ToList();

            // Remove those who are not listed in the hotkeys window.
            // Mainly internal Hotkeys for macos as we Use IgnoreCommand for some keyDown and Command+Z for Undo
            conflicts.RemoveAll(h => !h.IsListed);

            // Ignore shared default bindings. These are resolved centrally by binding resolution in the Hotkeys class,
            // and may still be resolved to other platform-suitable bindings.
            if (hotkey.DefaultChords.Contains(_proposedCombo))
            {
                // When the proposed combo is this hotkey's own default, other hotkeys sharing that
                // default are not reported.
                conflicts.RemoveAll((Hotkey conflict) => conflict.DefaultChords.Contains(_proposedCombo));
            }

            return conflicts;
        }

        #endregion

        #region Conflict Resolution
        /// <summary>
        /// Suggests up to keysToGenerate combos with the same modifiers but another key from the
        /// same group, digits or letters, as the first key.
        /// </summary>
        public static IReadOnlyList<HotkeyCombo> GenerateNonConflictingKeys(Hotkey hotkey, IReadOnlyList<Hotkey> otherHotkeys, HotkeyCombo _proposedCombo, ushort keysToGenerate)
        {
            List<HotkeyCombo> nonConflictingKeys = [];
            // Throws if the proposed combo has no keys.
            var keySet = NumericKeys.Contains(_proposedCombo.Keys.First()) ? NumericKeys : AlphaKeys;

            foreach (var key in keySet)
            {
                if (key == _proposedCombo.Keys.First())
                {
                    continue;
                }

                HotkeyCombo kp = new HotkeyCombo(key, _proposedCombo.Modifiers);
                // A candidate is kept only if it clashes with nothing, checked by the same rules
                // as DetermineConflicts.
                if (DetermineConflicts(hotkey, otherHotkeys, kp).Count == 0)
                {
                    //This key is all good to use!
                    nonConflictingKeys.Add(kp);
                }

                // Stops early once enough suggestions exist; fewer are returned if the key group
                // runs out.
                if (nonConflictingKeys.Count >= keysToGenerate)
                {
                    break;
                }
            }

            return nonConflictingKeys;
        }

        private static IEnumerable<Key> AlphaNumericKeys => AlphaKeys.Union(NumericKeys);

        private static IReadOnlySet<Key>? m_alphaKeys = null;
        /// <summary>
        /// Built once on first use; relies on Key.A through Key.Z being consecutive values.
        /// </summary>
        private static IReadOnlySet<Key> AlphaKeys
        {
            get
            {
                if (m_alphaKeys is not null)
                {
                    return m_alphaKeys;
                }
                HashSet<Key> keys = new();
                for (Key key = Key.A; key <= Key.Z; key++)
                {
                    keys.Add(key);
                }
                m_alphaKeys = keys;
                return m_alphaKeys;
            }
        }
        private static IReadOnlySet<Key>? m_numericKeys = null;
        /// <summary>
        /// Built once on first use; relies on Key.Num0 through Key.Num9 being consecutive values.
        /// </summary>
        private static IReadOnlySet<Key> NumericKeys
        {
            get
            {
                if (m_numericKeys is not null)
                {
                    return m_numericKeys;
                }
                HashSet<Key> keys = new();
                for (Key key = Key.Num0; key <= Key.Num9; key++)
                {
                    keys.Add(key);
                }
                m_numericKeys = keys;
                return m_numericKeys;
            }
        }

        private static IReadOnlySet<KeyModifiers> m_modifiers = new HashSet<KeyModifiers>
        {
            //CTRL, ALT, SHIFT
            KeyModifiers.Control, KeyModifiers.Alt, KeyModifiers.Shift
        };
        private static IReadOnlySet<KeyModifiers> m_macModifiers = new HashSet<KeyModifiers>
        {
            //CMD, ALT, SHIFT, CONTROL
            KeyModifiers.Command, KeyModifiers.Alt, KeyModifiers.Shift,  KeyModifiers.Control
        };

        /// <summary>
        /// Mac builds also offer Command alongside Control, Alt and Shift.
        /// </summary>
        private static IReadOnlySet<KeyModifiers> Modifiers => Platform.OSType == OSType.MacOS ? m_macModifiers : m_modifiers;

        #endregion
    }
}
