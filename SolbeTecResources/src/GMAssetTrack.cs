/*
 * A parameter track whose keyframes each hold a resource, kept in a keyframe store. After loading,
 * each keyframe is given the project and this track, and the track is set as the store's owner.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Parameter track with asset keyframes (each key holds a resource). New instances are named "variable".
    /// </summary>
    [DataContract]
    public class GMAssetTrack : GMParameterTrack
    {
        private KeyframeStore<AssetKeyframe> mKeyframes = new KeyframeStore<AssetKeyframe>();

        [DataMember]
        public KeyframeStore<AssetKeyframe>          keyframes
        {
            get => GetValue( ref mKeyframes );
            set => SetValueAndAlwaysThrowChange( value, ref mKeyframes );
        }

        public GMAssetTrack()
        {
            name = "variable";
        }

        public override void PostDeserialise( GMProject _project )
        {
            base.PostDeserialise( _project );

            // GetKeyframes may return null, and then no keyframe is visited.
            IReadOnlyList<IKeyframe> Keyframes = keyframes.GetKeyframes();
            if (Keyframes != null)
            {
                foreach ( var kit in Keyframes )
                    kit.PostDeserialise( _project, this );    
            }
        }

        protected override void SetIChangeableOwners()
        {
            base.SetIChangeableOwners();

            // The owner is set only when a store is present; the base class sets its owners first.
            if (keyframes != null)
                keyframes.Owner = this;
        }
    }
}
