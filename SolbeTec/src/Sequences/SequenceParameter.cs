/*
 * Describes one animatable sequence parameter: its internal and localised names, stored value
 * type, interpolation mode, built-in track kind, clamping rule, and the key and curve channels it
 * offers. Callers normally use the static factories, which look up the display name with
 * TrackNames.GetLocalisedTrackName and forward to a chain of constructors. Each longer constructor
 * first runs the shorter one and then overwrites one or two further settings. The factory families
 * differ only in value type, in the default and create-on-init flags, and in whether interpolation
 * is Linear or None. The nested KeyChannel and AnimCurveChannel classes hold per-channel defaults,
 * colours and UI limits, and cannot be changed once built.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Sequences
{
    /// <summary>
    /// Defines a parameter in a sequence that can be animated (see GMParameterTrack).
    /// A parameter can be float, int, text string, colors, references to other assets etc.
    /// Parameters have multiple channels.
    ///
    /// Sequence parameters are grouped together; See UI code for SequenceParamGroup and GMParameterHierarchySettings
    /// </summary>
    public class SequenceParameter
    {
        /// <summary>
        /// LimitNone is the zero value, so any parameter that never reaches the limit-taking
        /// constructor reports LimitNone. This covers parameters from SPSeparator, the
        /// parameterless constructor and AudioEffect.
        /// </summary>
        public enum eValueLimit
        {
            LimitNone,
            LimitMin,
            LimitMax,
            LimitMinMax,
            LimitAll,
            LimitItemSize,
            LimitCanvasSize,
            LimitSpriteFrameCount
        }
        

        //These parameters always exist and cannot be renamed or deleted by the User
        public readonly bool DefaultParameter;

        /// <summary>
        /// Set once by the constructor chain and read-only afterwards. The factories fill
        /// DisplayName from the track's localised name rather than from this string, so the two can
        /// differ.
        /// </summary>
        public string ParameterName { get; }
        public string DisplayName { get; }
        /// <summary>
        /// The type stored per key. The shown factories pass int, float, Colour, string, Guid or
        /// GMAudioEffect, and both Resource and Guid store Guid.
        /// </summary>
        public Type ValueType { get; }

        /// <summary>
        /// If this parameter is a channel to key rather than a track
        /// </summary>
        public KeyChannel[] KeyChannels;

        /// <summary>
        /// Null when a factory omits curve channels. LinearColour is the exception: its params
        /// array gives an empty array instead, so a reader may see either null or an empty array.
        /// </summary>
        public AnimCurveChannel[] AnimCurveChannels;
        
        /// <summary>
        /// Linear for the Linear, Default and Creation factories and for AudioEffect. None for the
        /// seven-argument constructor and for the Integer, Float, Colour, String, Resource and Guid
        /// factories.
        /// </summary>
        public eInterpolationMode InterpolationMode { get; }
        /// <summary>
        /// UserDefined unless a constructor that takes an eBuiltinTrack overrides it. The
        /// parameterless constructor leaves it at default(eBuiltinTrack).
        /// </summary>
        public eBuiltinTrack BuiltInTrackType { get; }
        public string HierarchyStyleName { get; }

        /// <summary>
        /// True for the Default and Creation factories and false for the others. Only the Default
        /// factories also set DefaultParameter.
        /// </summary>
        public bool CreateOnInit { get; }

        /// <summary>
        /// Clamp the value of the parameter
        /// </summary>
        public eValueLimit LimitType { get; private set; }

        /// <summary>
        /// If you set this to an english name then it'll be used as a separator between groups of properties
        /// </summary>
        public string SeparatorName { get; set; }

        //! \brief A true parameter which means it should only be created when importing files and when creating in a hierarchy.
        public bool IsNonUnique;

        /// <summary>
        /// Builds a bare parameter that carries only a separator label. Name, value type and
        /// channels stay null, LimitType is LimitNone, and ValueDisplayScale keeps its 1.0
        /// initializer.
        /// </summary>
        public static SequenceParameter SPSeparator(string _locName)
        {
            SequenceParameter param = new SequenceParameter();
            param.SeparatorName = _locName;
            return param;
        }


        //linear interpolation shortcuts

        public static SequenceParameter LinearInteger(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            // Non-default, not created on init, with Linear interpolation. The clamping rule is
            // stored, but ValueDisplayScale stays 1.0 because no scale is passed.
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(int), false, false, defaultChannels, animCurveChannels, eInterpolationMode.Linear, track, limitType);
        }


        public static SequenceParameter LinearFloat(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(float), false, false, defaultChannels, animCurveChannels, eInterpolationMode.Linear, track, limitType);
        }

        /// <summary>
        /// Same as LinearFloat except that displayScale is forwarded to ValueDisplayScale. For
        /// example, passing 100 stores 100 instead of the 1.0 default.
        /// </summary>
        public static SequenceParameter LinearFloatScaled(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, float displayScale, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(float), false, false, defaultChannels, animCurveChannels, eInterpolationMode.Linear, track, limitType, displayScale);
        }

        /// <summary>
        /// Unlike its siblings, animCurveChannels is a params array, so channels can be listed
        /// inline after the other arguments. Omitting them gives an empty array rather than null.
        /// </summary>
        public static SequenceParameter LinearColour(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, params SequenceParameter.AnimCurveChannel[] animCurveChannels)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(Colour), false, false, defaultChannels, animCurveChannels, eInterpolationMode.Linear, track, limitType);
        }

        /// <summary>
        /// The Default factories set both DefaultParameter and CreateOnInit to true, placing the
        /// parameter in the fixed set described by the DefaultParameter field comment.
        /// </summary>
        internal static SequenceParameter DefaultLinearInteger(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(int), true, true, defaultChannels, animCurveChannels, eInterpolationMode.Linear, track, limitType);
        }


        internal static SequenceParameter DefaultLinearFloat(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(float), true, true, defaultChannels, animCurveChannels, eInterpolationMode.Linear, track, limitType);
        }

        internal static SequenceParameter DefaultLinearColour(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(Colour), true, true, defaultChannels, animCurveChannels, eInterpolationMode.Linear, track, limitType);
        }

        /// <summary>
        /// The Creation factories set CreateOnInit but leave DefaultParameter false, a combination
        /// neither the Linear nor the Default factories produce.
        /// </summary>
        internal static SequenceParameter CreationLinearInteger(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(int), false, true, defaultChannels, animCurveChannels, eInterpolationMode.Linear, track, limitType);
        }

        internal static SequenceParameter CreationLinearFloat(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(float), false, true, defaultChannels, animCurveChannels, eInterpolationMode.Linear, track, limitType);
        }

        internal static SequenceParameter CreationLinearFloatScaled(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, float displayScale, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(float), false, true, defaultChannels, animCurveChannels, eInterpolationMode.Linear, track, limitType, displayScale);
        }

        internal static SequenceParameter CreationLinearColour(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(Colour), false, true, defaultChannels, animCurveChannels, eInterpolationMode.Linear, track, limitType);
        }

        //interp array data shortcuts

        public static SequenceParameter Integer(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            // The "Array" shortcuts use eInterpolationMode.None instead of Linear; otherwise they
            // match the Linear factories with the same value type.
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(int), false, false, defaultChannels, animCurveChannels, eInterpolationMode.None, track, limitType);
        }

        public static SequenceParameter Float(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(float), false, false, defaultChannels, animCurveChannels, eInterpolationMode.None, track, limitType);
        }

        public static SequenceParameter Colour(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels, SequenceParameter.AnimCurveChannel[] animCurveChannels = null)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(Colour), false, false, defaultChannels, animCurveChannels, eInterpolationMode.None, track, limitType);
        }


        //Other string and resource shortcuts

        public static SequenceParameter String(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels)
        {
            // String, Resource and Guid pass null curve channels and no interpolation, so these
            // parameters carry only key channels.
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(string), false, false, defaultChannels, null, eInterpolationMode.None, track, limitType);
        }


        public static SequenceParameter Resource(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels)
        {
            // Stores typeof(Guid), the same value type as the Guid factory, so the two build
            // identical parameters apart from the name and track passed in.
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(Guid), false, false, defaultChannels, null, eInterpolationMode.None, track, limitType);
        }

        public static SequenceParameter Guid(string name, eBuiltinTrack track, SequenceParameter.eValueLimit limitType, SequenceParameter.KeyChannel[] defaultChannels)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(Guid), false, false, defaultChannels, null, eInterpolationMode.None, track, limitType);
        }

        /// <summary>
        /// Every constructor starts this at 1.0, and only the limit-taking constructor overwrites
        /// it. The Scaled factories reach that constructor with a caller-chosen value; the other
        /// limit-taking factories reach it with the 1.0 default.
        /// </summary>
        public float ValueDisplayScale { get; private set; } = 1.0f;

        /// <summary>
        /// Goes through the constructor that takes isNonUnique, which pins interpolation to Linear
        /// and bypasses the limit-taking constructor. It is the only factory shown that sets
        /// IsNonUnique.
        /// </summary>
        public static SequenceParameter AudioEffect(string name, eBuiltinTrack track, KeyChannel[] defaultChannels, AnimCurveChannel[] animCurveChannels, bool isNonUnique)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(GMAudioEffect), false, false, defaultChannels, animCurveChannels, track, isNonUnique);
        }



        /// <summary>
        /// Leaves every member at its default apart from ValueDisplayScale. SPSeparator uses it to
        /// build label-only entries.
        /// </summary>
        public SequenceParameter()
        {

        }


        /// <summary>
        /// Base of the chain: sets every value the other constructors share. It uses None
        /// interpolation, UserDefined track and IsNonUnique false as fallbacks that longer
        /// overloads overwrite.
        /// </summary>
        public SequenceParameter(string name, string localisedName, Type valueType, bool _default, bool _createOnInit, KeyChannel[] keyChannels, AnimCurveChannel[] curveChannels)
        {
            ParameterName = name;
            DisplayName = localisedName;
            ValueType = valueType;
            DefaultParameter = _default;
            CreateOnInit = _createOnInit;
            KeyChannels = keyChannels;
            AnimCurveChannels = curveChannels;
            InterpolationMode = eInterpolationMode.None;
            BuiltInTrackType = eBuiltinTrack.UserDefined;
            IsNonUnique = false;
        }
        /// <summary>
        /// Runs the base constructor first and then replaces a single setting, so the later
        /// assignment wins over the base default.
        /// </summary>
        public SequenceParameter(string name, string localisedName, Type valueType, bool _default, bool _createOnInit, KeyChannel[] defaultChannels, AnimCurveChannel[] curveChannels, eInterpolationMode interp) :
            this(name, localisedName, valueType, _default, _createOnInit, defaultChannels, curveChannels)
        {
            InterpolationMode = interp;
        }
        public SequenceParameter(string name, string localisedName, Type valueType, bool _default, bool _createOnInit, KeyChannel[] defaultChannels, AnimCurveChannel[] curveChannels, eInterpolationMode interp, eBuiltinTrack builtinTrackType) :
            this(name, localisedName, valueType, _default, _createOnInit, defaultChannels, curveChannels, interp)
        {
            BuiltInTrackType = builtinTrackType;
        }
        /// <summary>
        /// The only constructor that sets LimitType and ValueDisplayScale. _displayScale defaults
        /// to 1.0, matching the property initializer.
        /// </summary>
        public SequenceParameter(string name, string localisedName, Type valueType, bool _default, bool _createOnInit, KeyChannel[] defaultChannels, AnimCurveChannel[] curveChannels, eInterpolationMode interp, eBuiltinTrack builtinTrackType, SequenceParameter.eValueLimit limitType, float _displayScale = 1.0f) :
            this(name, localisedName, valueType, _default, _createOnInit, defaultChannels, curveChannels, interp, builtinTrackType)
        {
            LimitType = limitType;
            ValueDisplayScale = _displayScale;
        }

        /// <summary>
        /// Takes no interpolation argument and pins it to Linear before applying isNonUnique, so
        /// parameters built this way cannot use None.
        /// </summary>
        public SequenceParameter(string name, string localisedName, Type valueType, bool _default, bool _createOnInit, KeyChannel[] defaultChannels, AnimCurveChannel[] curveChannels, eBuiltinTrack builtinTrackType, bool isNonUnique) :
            this(name, localisedName, valueType, _default, _createOnInit, defaultChannels, curveChannels, eInterpolationMode.Linear, builtinTrackType)
        {
            IsNonUnique = isNonUnique;
        }


        /// <summary>
        /// This is defined in GMKeyTrack - Redeclared here to allow building of new SequenceParameters
        /// </summary>
        public class KeyChannel
        {
            /// <summary>
            /// Held as object so one class can hold int, float, Colour, string or Guid defaults.
            /// Nothing here checks it against the owning parameter's ValueType.
            /// </summary>
            public object DefaultValue { get; private set; }
            public string LocalizedChannelName { get; private set; }
            public Colour ChannelColour { get; private set; }

            /// <summary>
            /// Minimum value limit for UI usage
            /// </summary>
            public float LimitMin { get; private set; }

            /// <summary>
            /// Maximum value limit for UI usage
            /// </summary>
            public float LimitMax { get; private set; }


            /// <summary>
            /// Min and max both default to 0 when omitted, and nothing here checks that _min is
            /// below _max.
            /// </summary>
            public KeyChannel(object _defaultValue, string _localizedName, Colour _channelColour, float _min = 0f, float _max = 0f)
            {
                DefaultValue = _defaultValue;
                LocalizedChannelName = _localizedName;
                ChannelColour = _channelColour;
                LimitMin = _min;
                LimitMax = _max;
            }
        }

        /// <summary>
        /// This is defined in GMCurveTrack - Redeclared here to allow building of new SequenceParameters
        /// </summary>
        public class AnimCurveChannel
        {
            public string LocalizedChannelName { get; private set; }
            public Colour ChannelColour { get; private set; }

            /// <summary>
            /// Minimum value limit for UI usage
            /// </summary>
            public float LimitMin { get; private set; }

            /// <summary>
            /// Maximum value limit for UI usage
            /// </summary>
            public float LimitMax { get; private set; }

            /// <summary>
            /// A plain float, unlike KeyChannel.DefaultValue, which can hold any object.
            /// </summary>
            public float DefaultValue { get; private set; }


            /// <summary>
            /// Every limit and the default fall back to 0 when omitted. For example, new
            /// AnimCurveChannel(name, colour) gives LimitMin 0, LimitMax 0 and DefaultValue 0.
            /// </summary>
            public AnimCurveChannel(string _name, Colour _colour, float _limitMin = 0f, float _limitMax = 0f, float _defaultValue = 0f)
            {
                LocalizedChannelName = _name;
                ChannelColour = _colour;
                LimitMin = _limitMin;
                LimitMax = _limitMax;
                DefaultValue = _defaultValue;
            }
        }
    }
}
