/*
 * Lets a link modifier point the selected tracks at a destination track of the same runtime type.
 * CanApplyToMultiselection admits only selections that share one type. BeginEdit opens a track
 * picker over the first track's parent sequence, filters candidates by type and by IsCircular, and
 * writes the chosen track into the modifier before calling setupComplete. Cancelling leaves the
 * modifier as it was and does not call the callback.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Sequences;

namespace SolbeTec.Sequences.Extensions.Modifiers
{
    public sealed class LinkModifierExt : IModifierExtension
    {
        private LinkModifier m_modifier;

        public IModifier QueryModifierType()
        {
            return m_modifier ?? (m_modifier = new LinkModifier());
        }

        /// <summary>
        /// Compares each track's runtime type with the first one seen, so an empty or single-track
        /// selection returns true, while two GMTextTracks followed by a GMAudioEffectTrack return
        /// false at the third.
        /// </summary>
        public bool CanApplyToMultiselection(IEnumerable<GMBaseTrack> _tracks)
        {
            // You can't link two different tracks with the same modifier
            Type trackType = null;
            foreach (var track in _tracks)
            {
                if (trackType == null)
                {
                    trackType = track.GetType();
                }
                else if (track.GetType() != trackType)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Requires a non-empty _tracks, because _tracks[0] supplies both the type and the
        /// sequence. It also requires _modifier to be a LinkModifier, because the selection handler
        /// casts it to one.
        /// </summary>
        public void BeginEdit(IWindowInterface _interface, GMBaseTrack[] _tracks, IModifier _modifier, ModifierCallback setupComplete)
        {
            // For this one, we need to select the destination track
            SelectTrackDialog dialog = new SelectTrackDialog();
            // setupComplete runs only from here, after a destination is picked, and the single
            // modifier passed in receives that destination.
            dialog.OnTrackSelected.DoEveryTime((GMBaseTrack destination) =>
                {
                    LinkModifier linkMod = (_modifier as LinkModifier);
                    linkMod.DestinationId = destination;

                    setupComplete();
                }
            );
            dialog.OnCancelled.DoEveryTime(() =>
                {
                    // Nothing required
                } 
            );

            Type trackType = _tracks[0].GetType();
            GMBaseTrack dontShow = _tracks[0];

            // For each candidate the predicate returns the pair (allowed, tooltip key). A type
            // mismatch is reported before a loop, and the first selected track that would close a
            // loop with the candidate rejects it.
            dialog.Initialise(_interface, dontShow.adapter<GMTrackAdapter>().getParentSequence(),
                (GMBaseTrack testTrack) =>
                {
                    foreach (GMBaseTrack track in _tracks)
                    {
                        if (testTrack.GetType() != trackType)
                        {
                            return new Tuple<bool, string>(false, "TagLink_CannotLinkTooltip_Type");
                        }
                        else if (IsCircular(track, testTrack))
                        {
                            return new Tuple<bool, string>(false, "TagLink_CannotLinkTooltip_Circular");
                        }
                    }

                    return new Tuple<bool, string>(true, null);
                }
            );
            dialog.ActivateAtMouse();
        }

        /// <summary>
        /// Walks the link chain forward from _to and reports whether it reaches _from. With A
        /// linked to B and B linked to C, IsCircular(C, A) visits A and then B, finds that B's
        /// destination is C, and returns true, so C may not link to A.
        /// </summary>
        public static bool IsCircular(GMBaseTrack _from, GMBaseTrack _to)
        {
            // Going this way we won't need to worry about iterator invalidation
            while (true)
            {
                // We reached the beginning of the chain again! Circular.
                if (_from == _to)
                {
                    return true;
                }

                LinkModifier targetMod = _to.adapter<GMTrackAdapter>().getModifier<LinkModifier>();
                if (targetMod == null)
                {
                    // Hit the end of the chain. Non-circular.
                    break;
                }

                if (targetMod.DestinationId == _from)
                {
                    // Directly pointed at the target track. Circular.
                    return true;
                }

                GMBaseTrack destinationTrack = targetMod.DestinationId as GMBaseTrack;
                if (destinationTrack == null)
                {
                    // Hit a mismatched type. Non-circular.
                    return false;
                }

                _to = destinationTrack;
            }
            return false;
        }
    }
}
