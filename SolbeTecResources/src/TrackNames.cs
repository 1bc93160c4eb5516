/*
 * Turns track name strings into eBuiltinTrack kinds, and those kinds into text lookup keys.
 * GetBuiltinTrackFromName checks a name against the string constants in one conditional chain and
 * falls back to UserDefined. GetLocalisedTrackName looks the kind up in a static dictionary that
 * is built once and only read afterwards. A name therefore becomes a kind, and a kind becomes a
 * key, with no mutable state shared between the two steps.
 */
using System.Collections.Generic;
using SolbeTec.MVC.Sequences;
namespace SolbeTec.Resources;

/// <summary>
/// Maps serialised track names to built-in track kinds, and built-in kinds to text lookup keys for
/// display names.
/// </summary>
public static class TrackNames
{
    public const string UnnamedVariable = "variable";
    /// <summary>
    /// The constant values, not the field names, are what GetBuiltinTrackFromName compares, so
    /// changing a value changes which stored names map to a built-in kind.
    /// </summary>
    public const string frameSize = "frameSize";
    public const string charSpacing = "characterSpacing";
    public const string lineSpacing = "lineSpacing";
    public const string paraSpacing = "paragraphSpacing";
    public const string gain = "gain";
    public const string pitch = "pitch";
    public const string falloff = "falloff";
    public const string rotation = "rotation";
    /// <summary>
    /// The field names and their values differ here. For example, colorAdd holds "blend_add", and
    /// only that exact string yields BlendAdd.
    /// </summary>
    public const string colorAdd = "blend_add";
    public const string colorMultiply = "blend_multiply";
    /// <summary>
    /// ClippingMask, Mask and Subject are separate kinds with separate keys, Track_ClipMask,
    /// Track_ClipMask_Mask and Track_ClipMask_Subject.
    /// </summary>
    public const string clippingmask = "clipping_mask";
    public const string mask = "mask";
    public const string group = "group";
    public const string subject = "subject";
    public const string origin = "origin";
    public const string imagespeed = "image_speed";
    public const string imageindex = "image_index";
    public const string position = "position";
    public const string scale = "scale";

    /// <summary>
    /// Values are lookup keys, not display text. A kind missing here makes GetLocalisedTrackName
    /// return null.
    /// </summary>
    static readonly IDictionary<eBuiltinTrack, string> BuiltinTrackNames = new Dictionary<eBuiltinTrack, string>()
    {
        {  eBuiltinTrack.UserDefined,   "Track_UserDefined" },
        {  eBuiltinTrack.Gain,          "Track_Gain" },
        {  eBuiltinTrack.Pitch,         "Track_Pitch" },
        {  eBuiltinTrack.Falloff,       "Track_Falloff" },
        {  eBuiltinTrack.Rotation,      "Track_Rotation" },
        {  eBuiltinTrack.BlendAdd,      "Track_AddColour" },
        {  eBuiltinTrack.BlendMultiply, "Track_MultiplyColour" },
        {  eBuiltinTrack.Mask,          "Track_ClipMask_Mask" },
        {  eBuiltinTrack.Subject,       "Track_ClipMask_Subject" },
        {  eBuiltinTrack.Position,      "Track_Position" },
        {  eBuiltinTrack.Scale,         "Track_Scale" },
        {  eBuiltinTrack.Origin,        "Track_Origin" },
        {  eBuiltinTrack.ImageSpeed,    "Track_ImageSpeed" },
        {  eBuiltinTrack.ImageIndex,    "Track_ImageIndex" },
        {  eBuiltinTrack.ImageAngle,    "Track_ImageAngle" },
        {  eBuiltinTrack.ClippingMask,  "Track_ClipMask" },
        {  eBuiltinTrack.Group,         "Track_Group" },
        {  eBuiltinTrack.FrameSize,     "Track_FrameSize" },
        {  eBuiltinTrack.CharacterSpacing, "Track_CharacterSpacing" },
        {  eBuiltinTrack.LineSpacing,    "Track_LineSpacing" },
        {  eBuiltinTrack.ParagraphSpacing, "Track_ParagraphSpacing" },
    };

    /// <summary>
    /// Comparison is exact and case-sensitive. Any name not listed, including null and
    /// UnnamedVariable, maps to UserDefined.
    /// </summary>
    public static eBuiltinTrack GetBuiltinTrackFromName(string _name)
    {
        // Each test is a full string equality, so the order of the chain does not change results
        // while all the values stay distinct. For example, "mask" matches only Mask and never
        // ClippingMask, and "Scale" falls through every test to UserDefined. No branch yields
        // ImageAngle, although it has a lookup key.
        return
            _name == frameSize ? eBuiltinTrack.FrameSize :
            _name == charSpacing ? eBuiltinTrack.CharacterSpacing :
            _name == lineSpacing ? eBuiltinTrack.LineSpacing :
            _name == paraSpacing ? eBuiltinTrack.ParagraphSpacing :
            _name == gain ? eBuiltinTrack.Gain :
            _name == pitch ? eBuiltinTrack.Pitch :
            _name == falloff ? eBuiltinTrack.Falloff :
            _name == rotation ? eBuiltinTrack.Rotation :
            _name == colorAdd ? eBuiltinTrack.BlendAdd :
            _name == colorMultiply ? eBuiltinTrack.BlendMultiply :
            _name == clippingmask ? eBuiltinTrack.ClippingMask :
            _name == mask ? eBuiltinTrack.Mask :
            _name == group ? eBuiltinTrack.Group :
            _name == subject ? eBuiltinTrack.Subject :
            _name == origin ? eBuiltinTrack.Origin :
            _name == imagespeed ? eBuiltinTrack.ImageSpeed :
            _name == imageindex ? eBuiltinTrack.ImageIndex :
            _name == position ? eBuiltinTrack.Position :
            _name == scale ? eBuiltinTrack.Scale :
            eBuiltinTrack.UserDefined;
    }
    /// <summary>
    /// Returns null only for a kind absent from BuiltinTrackNames; every kind produced by
    /// GetBuiltinTrackFromName has an entry.
    /// </summary>
    public static string? GetLocalisedTrackName(eBuiltinTrack _int)
    {
        // TryGetValue avoids an exception for an unlisted kind. For example, Gain gives
        // "Track_Gain" and ImageAngle gives "Track_ImageAngle", even though no name string maps to
        // ImageAngle.
        return 
            BuiltinTrackNames.TryGetValue(_int, out var name) ? 
            name : null;
    }
}
