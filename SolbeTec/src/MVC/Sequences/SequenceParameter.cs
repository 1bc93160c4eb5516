/*
 * Describes one animatable property of a sequence: its internal name, its display label, its value
 * type and how values between keyframes are interpolated. The static factories take the label from
 * the built-in track table and choose linear or no interpolation. The internal Default variants
 * mark the parameter as a default one. Every member is set once in the constructors and cannot
 * change afterwards.
 */
using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVC.Sequences
{
    /// <summary>
    /// Struct that defines a property of a sequence. SequenceParameters are considered linked
    /// if their ParameterName, DisplayName, ValueType and InterpolationMode properties are set to the same thing.
    /// An example of a parameter would be a ParameterName called "width" which determines the width of an instance.
    /// </summary>
    public class SequenceParameter
    {
        public string ParameterName { get; }
        public string DisplayName { get; }
        public Type ValueType { get; }
        public eInterpolationMode InterpolationMode { get; }
        /// <summary>
        /// Set only by the constructor; the factories set it true only in the internal Default
        /// variants.
        /// </summary>
        public readonly bool DefaultParameter;

        /// <summary>
        /// Linear factories pass eInterpolationMode.Linear; DisplayName is whatever
        /// GetLocalisedTrackName holds for the track, or null if the table lacks it.
        /// </summary>
        public static SequenceParameter LinearInteger(string name, eBuiltinTrack track)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(int), false, eInterpolationMode.Linear);
        }
        public static SequenceParameter LinearFloat(string name, eBuiltinTrack track)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(float), false, eInterpolationMode.Linear);
        }
        public static SequenceParameter LinearColour(string name, eBuiltinTrack track)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(Colour), false, eInterpolationMode.Linear);
        }
        /// <summary>
        /// Same as the linear factories above but with DefaultParameter set to true; only code in
        /// this assembly can call them.
        /// </summary>
        internal static SequenceParameter DefaultLinearInteger( string name, eBuiltinTrack track )
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(int), true, eInterpolationMode.Linear);
        }
        internal static SequenceParameter DefaultLinearFloat( string name, eBuiltinTrack track )
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(float), true, eInterpolationMode.Linear);
        }
        internal static SequenceParameter DefaultLinearColour( string name, eBuiltinTrack track )
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(Colour), true, eInterpolationMode.Linear);
        }
        /// <summary>
        /// The factories from here on use the four-argument constructor, which leaves
        /// InterpolationMode at None.
        /// </summary>
        public static SequenceParameter Integer(string name, eBuiltinTrack track)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(int), false);
        }
        public static SequenceParameter Float(string name, eBuiltinTrack track)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(float), false);
        }
        public static SequenceParameter Colour(string name, eBuiltinTrack track)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(Colour), false);
        }
        public static SequenceParameter String(string name, eBuiltinTrack track)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(string), false);
        }
        /// <summary>
        /// Resource and Guid build identical parameters, both with a Guid value type.
        /// </summary>
        public static SequenceParameter Resource(string name, eBuiltinTrack track)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(Guid), false);
        }
        public static SequenceParameter Guid(string name, eBuiltinTrack track)
        {
            return new SequenceParameter(name, TrackNames.GetLocalisedTrackName(track), typeof(Guid), false);
        }

        /// <summary>
        /// Starts with no interpolation; the five-argument overload runs this first and then
        /// overrides it.
        /// </summary>
        public SequenceParameter( string name, string localisedName, Type valueType, bool _default )
        {
            this.ParameterName = name;
            this.DisplayName = localisedName;
            this.ValueType = valueType;
            this.InterpolationMode = eInterpolationMode.None;
            this.DefaultParameter = _default;
        }
        public SequenceParameter( string name, string localisedName, Type valueType, bool _default, eInterpolationMode interp ) : this( name, localisedName, valueType, _default )
        {
            this.InterpolationMode = interp;
        }
    }
}
