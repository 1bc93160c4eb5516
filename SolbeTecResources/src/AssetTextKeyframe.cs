/*
 * Defines two keyframe types whose asset is held by the AssetKeyframe base: a sprite frame, or a
 * font with text, wrap and alignment settings. Each Clone hands the same asset object to a new
 * keyframe and copies the other values.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class SpriteFrameKeyframe : AssetKeyframe
    {
        public SpriteFrameKeyframe() { }
        public SpriteFrameKeyframe(GMSpriteFrame _frame) : base(_frame) { }

        public override IKeyframeData Clone() { return new SpriteFrameKeyframe(Id as GMSpriteFrame); }
    }

    [DataContract]
    public class AssetTextKeyframe : AssetKeyframe
    {
        public AssetTextKeyframe() { }
        public AssetTextKeyframe(GMFont _font) : base(_font) { }

        [DataMember] public string Text { get; set; }
        [DataMember] public bool Wrap { get; set; }
        [DataMember] public int Alignment { get; set; }

        /// <summary>
        /// Null when the stored asset is not a GMFont.
        /// </summary>
        public GMFont Font { get { return Id as GMFont; } }

        public override IKeyframeData Clone() 
        {
            return new AssetTextKeyframe(Font) {Text = Text, Wrap = Wrap, Alignment = Alignment};
        }
    }
}
