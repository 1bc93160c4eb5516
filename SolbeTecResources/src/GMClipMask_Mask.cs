/*
 * Defines the clipping-mask component track, which tags itself with the built-in ClippingMask
 * kind, and GMClipMask_Mask, a group track adding nothing of its own.
 */
using System.Runtime.Serialization;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMClipMaskTrack : GMComponentTrack
    {
        public GMClipMaskTrack()
        {
            builtinName = eBuiltinTrack.ClippingMask;
        }
    }

    [DataContract]
    public class GMClipMask_Mask : GMGroupTrack
    {
        public GMClipMask_Mask()
        {
            
        }
    }
}
