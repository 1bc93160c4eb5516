/*
 * Declares GMParameterTrack, the base of value-carrying tracks that GMBaseTrack's tracks setter
 * sorts to the front by name. Also declares GMRealTrack, which holds real-number keyframes in its
 * own store.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMParameterTrack : GMBaseTrack
    {
        

        /// <summary>
        /// Every parameter track starts with the default name "variable"; subclass constructors set
        /// it again.
        /// </summary>
        public GMParameterTrack()
        {
            name = "variable";
        }
    }
    
    [DataContract]
    public class GMRealTrack : GMParameterTrack
    {
        private KeyframeStore<RealKeyframe> mKeyframes = new KeyframeStore<RealKeyframe>();

        [DataMember]
        public KeyframeStore<RealKeyframe>            keyframes
        {
            get => GetValue( ref mKeyframes );
            set => SetValueAndAlwaysThrowChange( value, ref mKeyframes );
        }

        public GMRealTrack()
        {
            name = "variable";
        }

        public override void PostDeserialise( GMProject _project )
        {
            base.PostDeserialise( _project );

            IReadOnlyList<IKeyframe> Keyframes = keyframes.GetKeyframes();
            if (Keyframes != null)
            {
                foreach ( var kit in Keyframes )
                {
                    // Unlike the boolean, colour and string tracks, each keyframe is first given
                    // the store's Keyframes collection as its owner. It then finishes loading with
                    // this track as context.
                    kit.Owner = keyframes.Keyframes;
                    kit.PostDeserialise(_project, this);
                }
            }
        }

        protected override void SetIChangeableOwners()
        {
            base.SetIChangeableOwners();

            // Adds this track as owner of its keyframe store on top of whatever owners the base
            // sets.
            if (keyframes != null)
                keyframes.Owner = this;
        }
    }
}
