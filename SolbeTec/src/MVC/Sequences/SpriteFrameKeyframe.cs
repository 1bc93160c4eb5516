/*
 * Keyframe value naming a sprite frame by id; Clone copies only the id, and no embedded resources
 * are reported, so copies register nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
    [DataContract]
    public class SpriteFrameKeyframe : IKeyframeData
    {
        [DataMember(Name = "id")]
        public Guid FrameId
        {
            get;
            set;
        }

        public SpriteFrameKeyframe( Guid _id )
        {
            FrameId = _id;
        }

        public IKeyframeData Clone()
        {
            return new SpriteFrameKeyframe(FrameId);
        }

        public IList<Guid> GetEmbeddedResourceIds()
        {
            return null;
        }
    }
}
