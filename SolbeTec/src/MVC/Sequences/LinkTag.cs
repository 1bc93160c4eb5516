/*
 * Tag that links one track to another by id, with a check for link cycles. Its type id is 0, and
 * IsCircular reads each track's tag 0 as that track's link, resolving destination ids through the
 * model manager.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.GUI;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
    [DataContract]
    public class LinkTag : ITag
    {
        /// <summary>
        /// Id of the target track's model, serialised as link.
        /// </summary>
        [DataMember(Name = "link")]
        public Guid DestinationId { get; set; }

        public string LocalisedName { get { return "Tag_TrackLink_Name"; } }

        public string LocalisedDescription { get { return "Tag_TrackLink_Description"; } }

        public string Icon { get { return "DopeSheet/icon_link_track.png"; } }

        public bool Vectorized { get { return false; } }

        /// <summary>
        /// IsCircular looks links up with getTag(0), which matches this id.
        /// </summary>
        public int UniqueTagTypeId { get { return 0; } }

        public ITag DeepClone()
        {
            return new LinkTag()
            {
                DestinationId = DestinationId
            };
        }

        /// <summary>
        /// True when every track has the same runtime type; an empty set also passes.
        /// </summary>
        public bool CanApplyToMultiselection(IEnumerable<GMBaseTrack_Controller> _tracks)
        {
            Type requiredType = null;
            foreach (GMBaseTrack_Controller track in _tracks)
            {
                if (requiredType == null) requiredType = track.GetType();
                else if (track.GetType() != requiredType) return false;
            }
            return true;
        }

        public void BeginEdit(IWindowInterface _interface, GMBaseTrack_Controller[] _tracks, EmptyCallback setupComplete)
        {
            return;
        }

        /// <summary>
        /// Follows the link chain from _to and returns true if it reaches _from, either as a track
        /// or as a link destination. Returns false when a track has no link tag or a destination id
        /// finds no model. With B linking to A, asking to link A to B returns true at once, because
        /// B's link points at A.
        /// </summary>
        public static bool IsCircular( GMBaseTrack_Controller _from, GMBaseTrack_Controller _to )
        {
            while (true)
            {
                if (_from == _to)
                {
                    return true;
                }
                LinkTag next = _to.getTag(0) as LinkTag;
                if (next == null) break;
                if (next.DestinationId == _from.id)
                {
                    return true;
                }
                GMBaseTrack_Controller dest = IDE.ms_ModelManager.FindObject<GMBaseTrack_Model>(next.DestinationId)?.controller;
                if (dest == null) return false;
                _to = dest;
            }
            return false;
        }
    }
}
