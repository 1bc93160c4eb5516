/*
 * Supplies a disable modifier that fits any selection of tracks. One DisableModifier is created on
 * first query and reused by this extension, and an edit finishes at once by calling the callback,
 * with no UI.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions.Modifiers
{
    public sealed class DisableModifierExt : IModifierExtension
    {
        private DisableModifier m_modifier;

        public IModifier QueryModifierType()
        {
            return m_modifier ?? (m_modifier = new DisableModifier());
        }

        public bool CanApplyToMultiselection(IEnumerable<GMBaseTrack> _tracks)
        {
            return true;
        }

        public void BeginEdit(IWindowInterface _interface, GMBaseTrack[] _tracks, IModifier _modifier, ModifierCallback setupComplete)
        {
            // This doesn't need to do anything.
            setupComplete();
        }
    }
}
