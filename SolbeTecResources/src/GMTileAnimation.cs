/*
 * Holds one tile animation as a list of frame numbers, serialised as a data-contract member of a
 * tileset's tileAnimationFrames list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Security.Cryptography;
using SolbeTec.Inspector;
using System.Runtime.Serialization;


namespace SolbeTec.Resources
{
    [DataContract]
    public class GMTileAnimation : ResourceBase
    {           
        private List<uint> mFrames = new List<uint>();

        [DataMember]
        public List<uint> frames 
        {
            get { return GetValue(mFrames); }
            set 
            { 
                SetValueAndAlwaysThrowChange(value, ref mFrames);
                // When this animation sits under a GMTileSet, replacing its frames makes that
                // tileset rebuild its combined animation data; an animation without a tileset
                // parent skips this.
                GMTileSet tileSet = parent as GMTileSet;
                if (tileSet != null) 
                { 
                    tileSet.tileAnimation.RegenerateFrameData(tileSet);
                }
            }
        }

        public override string GetPath(string _name = null) { return string.Empty; }
    }
}
