/*
 * Provides the editor-side extensions for three track modifiers: disable and invisible need no
 * setup, while link asks the user to pick a destination track. For each one, QueryModifierType
 * hands out a cached modifier instance, CanApplyToMultiselection gates editing several tracks at
 * once, and BeginEdit does any setup before calling setupComplete. The link extension also vets
 * each candidate destination, so only a track of the same type that would not close a link cycle
 * can be chosen.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions.Modifiers
{
    public sealed class DisableModifierExt : IModifierExtension
    {
        private DisableModifier m_modifier;
        public IModifier QueryModifierType() => m_modifier ?? (m_modifier = new DisableModifier());  // reuse the same modifier (it has no fields)

        public bool CanApplyToMultiselection(IEnumerable<GMBaseTrack> _tracks) => true;
        public void BeginEdit(IWindowInterface _interface, GMBaseTrack[] _tracks, IModifier _modifier, ModifierCallback setupComplete)
        {
            // No input is needed, so completion is signalled at once.
            setupComplete();
        }
    }
    
    public sealed class InvisibleModifierExt : IModifierExtension
    {
        private InvisibleModifier m_modifier;
        public IModifier QueryModifierType() => m_modifier ?? (m_modifier = new InvisibleModifier());  // reuse the same modifier (it has no fields)

        public bool CanApplyToMultiselection(IEnumerable<GMBaseTrack> _tracks) => true;
        public void BeginEdit(IWindowInterface _interface, GMBaseTrack[] _tracks, IModifier _modifier, ModifierCallback setupComplete)
        {
            setupComplete();
        }
    }
    
    public sealed class LinkModifierExt : IModifierExtension
    {
        private LinkModifier m_modifier;
        /// <summary>
        /// Caches one LinkModifier per extension instance and returns it on each call.
        /// </summary>
        public IModifier QueryModifierType() => m_modifier ?? (m_modifier = new LinkModifier());

        /// <summary>
        /// Allowed only when every selected track has the same runtime type; an empty selection
        /// yields true.
        /// </summary>
        public bool CanApplyToMultiselection(IEnumerable<GMBaseTrack> _tracks)
        {
            Type type = null;
            foreach (GMBaseTrack track in _tracks)
            {
                if (type == null)
                    type = track.GetType();
                else if (track.GetType() != type)
                    return false;
            }
            return true;
        }
        
        public void BeginEdit(IWindowInterface _interface, GMBaseTrack[] _tracks, IModifier _modifier, ModifierCallback setupComplete)
        {
            SelectTrackDialog dialog = new SelectTrackDialog();
            // The handler writes into the modifier passed in, so _modifier must be a LinkModifier;
            // the cancel handler does nothing, so cancelling never calls setupComplete.
            dialog.OnTrackSelected.DoEveryTime(destination =>
            {
                ((LinkModifier)_modifier).DestinationId = destination;
                setupComplete();
            });
            dialog.OnCancelled.DoEveryTime(() =>
            {
                // nothing
            });

            // The first selected track fixes both the required type and the sequence that is
            // searched, so _tracks must not be empty.
            Type trackType = _tracks[0].GetType();
            // The filter returns whether a candidate may be picked plus a tooltip key explaining a
            // refusal, with null when it is allowed.
            dialog.Initialise(_interface, _tracks[0].adapter<GMTrackAdapter>().getParentSequence(), (GMBaseTrack testTrack) =>
            {
                foreach (var track in _tracks)
                {
                    // you can only link to tracks of the same type
                    if (testTrack.GetType() != trackType)
                    {
                        return new Tuple<bool, string>(false, "TagLink_CannotLinkTooltip_Type");
                    }

                    // you can't link to a track that links to the track you're editing
                    if (IsCircular(track, testTrack))
                    {
                        return new Tuple<bool, string>(false, "TagLink_CannotLinkTooltip_Circular");
                    }
                }
                return new Tuple<bool, string>(true, null);
            });

            dialog.ActivateAtMouse();
        }

        /// <summary>
        /// Walks the chain of link destinations starting at _to and returns true if it reaches
        /// _from. Example: A is being linked to B, B links to C and C links to A. The walk steps
        /// from B to C and finds that C's destination is A.
        /// </summary>
        public static bool IsCircular(GMBaseTrack _from, GMBaseTrack _to)
        {
            while (true)
            {
                if (_from == _to)
                {
                    // is going to be cyclic
                    return true;
                }
                LinkModifier nextLink = _to.adapter<GMTrackAdapter>().getModifier<LinkModifier>();
                if (nextLink == null)
                {
                    return false;
                }
                if (nextLink.DestinationId == _from)
                {
                    // is going to be cyclic
                    return true;
                }

                // A destination that is not a GMBaseTrack, null included, ends the chain without a
                // cycle.
                if (nextLink.DestinationId is not GMBaseTrack next)
                {
                    return false;
                }

                _to = next;
            }
        }
    }
}
