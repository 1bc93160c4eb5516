/*
 * Holds the serialised names of the built-in sequence parameters. It converts a name to an
 * eBuiltinTrack value through a switch, and a track value to its label's localisation key through
 * a dictionary. So blend_add leads to BlendAdd and then to Track_AddColour. SequenceParameter uses
 * the second step to fill in its display names.
 */
using System.Collections.Generic;

namespace SolbeTec.MVC.Sequences
{
    public static class TrackNames
    {
        /// <summary>
        /// GetBuiltinTrackFromName has no case for it, so it resolves to UserDefined like any other
        /// unknown name.
        /// </summary>
        public const string UnnamedVariable = "variable";

        public const string width = "width";
        public const string height = "height";

        public const string gain = "gain";
        public const string pitch = "pitch";
        public const string falloff = "falloff";

        public const string rotation = "rotation";

        public const string colorAdd = "blend_add";
        public const string colorMultiply = "blend_multiply";

        public const string clippingmask = "clipping_mask";
        public const string mask = "mask";
        public const string group = "group";
        public const string subject = "subject";


        public const string origin = "origin";

        public const string imagespeed = "image_speed";
        public const string imageindex = "image_index";

        public const string imageangle = "image_angle";
        public const string imageblend = "image_blend";

        public const string position = "position";
        public const string scale = "scale";

        /// <summary>
        /// The match is exact and case-sensitive; null and unknown names fall to UserDefined.
        /// </summary>
        internal static eBuiltinTrack GetBuiltinTrackFromName( string _name )
        {
            switch (_name)
            {
                case TrackNames.width:
                    return eBuiltinTrack.Width;
                case TrackNames.height:
                    return eBuiltinTrack.Height;

                case TrackNames.gain:
                    return eBuiltinTrack.Gain;
                case TrackNames.pitch:
                    return eBuiltinTrack.Pitch;
                case TrackNames.falloff:
                    return eBuiltinTrack.Falloff;

                case TrackNames.rotation:
                    return eBuiltinTrack.Rotation;
                case TrackNames.colorAdd:
                    return eBuiltinTrack.BlendAdd;
                case TrackNames.colorMultiply:
                    return eBuiltinTrack.BlendMultiply;
                case TrackNames.clippingmask:
                    return eBuiltinTrack.ClippingMask;
                case TrackNames.mask:
                    return eBuiltinTrack.Mask;
                case TrackNames.group:
                    return eBuiltinTrack.Group;
                case TrackNames.subject:
                    return eBuiltinTrack.Subject;

                case TrackNames.origin:
                    return eBuiltinTrack.Origin;
                case TrackNames.imagespeed:
                    return eBuiltinTrack.ImageSpeed;
                case TrackNames.imageindex:
                    return eBuiltinTrack.ImageIndex;
                case TrackNames.imageangle:
                    return eBuiltinTrack.ImageAngle;
                case TrackNames.imageblend:
                    return eBuiltinTrack.ImageBlend;
                case TrackNames.position:
                    return eBuiltinTrack.Position;
                case TrackNames.scale:
                    return eBuiltinTrack.Scale;
                default:
                    return eBuiltinTrack.UserDefined;
            }
        }

        /// <summary>
        /// Maps each track to a localisation key, not to displayed text; UserDefined has an entry
        /// of its own.
        /// </summary>
        private static readonly IDictionary<eBuiltinTrack, string> BuiltinTrackNames = new Dictionary<eBuiltinTrack, string>()
        {
            { eBuiltinTrack.UserDefined, "Track_UserDefined" },


            { eBuiltinTrack.Gain, "Track_Gain" },
            { eBuiltinTrack.Pitch, "Track_Pitch" },
            { eBuiltinTrack.Falloff, "Track_Falloff" },

            { eBuiltinTrack.Rotation, "Track_Rotation" },
            { eBuiltinTrack.BlendAdd, "Track_AddColour" },
            { eBuiltinTrack.BlendMultiply, "Track_MultiplyColour" },

            { eBuiltinTrack.Mask, "Track_ClipMask_Mask" },
            { eBuiltinTrack.Subject, "Track_ClipMask_Subject" },
            { eBuiltinTrack.Position, "Track_Position" },
            { eBuiltinTrack.Scale, "Track_Scale" },
            { eBuiltinTrack.Origin, "Track_Origin" },

            { eBuiltinTrack.ImageSpeed, "Track_ImageSpeed" },
            { eBuiltinTrack.ImageIndex, "Track_ImageIndex" },
            { eBuiltinTrack.ImageAngle, "Track_ImageAngle" },
            { eBuiltinTrack.ImageBlend, "Track_ImageBlend" },


            { eBuiltinTrack.ClippingMask, "Track_ClipMask" },
            { eBuiltinTrack.Group, "Track_Group" },
            { eBuiltinTrack.Width, "Track_Width" },
            { eBuiltinTrack.Height, "Track_Height" }
        };

        /// <summary>
        /// Returns the key as stored in the table, or null for a track with no entry, which then
        /// gives a SequenceParameter a null DisplayName.
        /// </summary>
        internal static string GetLocalisedTrackName( eBuiltinTrack _int )
        {
            string builder;
            if (BuiltinTrackNames.TryGetValue(_int, out builder))
            {
                return builder;
            }
            return null;
        }
    }
}
