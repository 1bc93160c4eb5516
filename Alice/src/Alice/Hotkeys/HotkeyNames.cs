/*
 * Holds the string names of the sequence and animation editor hotkeys as compile-time constants.
 */
namespace Alice.Hotkeys
{
    /// <summary>
    /// Because these members are const, their values are copied into every caller at compile time.
    /// Changing a string therefore requires recompiling the code that references it.
    /// </summary>
    public class HotkeyNames
    {
        /// <summary>
        /// The four tool selectors come first; the rotate entry's text reads "Select Rotate
        /// Sequence Tool", which does not match its member name word for word.
        /// </summary>
        public const string SelectTranslateTool                 = "Select Translate Tool";
        public const string SelectScaleTool                     = "Select Scale Tool";
        public const string SelectRotateTool                    = "Select Rotate Sequence Tool";
        public const string SelectOriginTool                    = "Select Origin Tool";
        public const string ToggleCanvasRulers                  = "Toggle Canvas Rulers";
        public const string SplitKeyFrame                       = "Split Key Frame";
        public const string RemoveKeyFrame                      = "Remove Key Frame";
        public const string AddKeyFrame                         = "Add Key Frame";
        public const string ToggleAutokey                       = "Toggle Autokey";
        public const string ToggleMultiselectOrigin             = "Toggle Multiselect Origin";
        public const string CenterItemOrigin                    = "Center Item Origin";
        public const string ResetItemPosition                   = "Reset Item Position";
        public const string ToggleTranslationPath               = "Toggle Translation Path";
        /// <summary>
        /// From here on, movement commands come in pairs: the text of each "10" variant is the
        /// plain name followed by " 10".
        /// </summary>
        public const string MovePlayheadLeft                    = "Move Playhead Left";
        public const string MovePlayheadLeft10                  = "Move Playhead Left 10";
        public const string MovePlayheadRight                   = "Move Playhead Right";
        public const string MovePlayheadRight10                 = "Move Playhead Right 10";
        /// <summary>
        /// The keyframe-moving pairs follow the same plain / "10" naming pattern as the playhead
        /// pairs above.
        /// </summary>
        public const string MoveKeysLeft                        = "Move Keys Left";
        public const string MoveKeysLeft10                      = "Move Keys Left 10";
        public const string MoveKeysRight                       = "Move Keys Right";
        public const string MoveKeysRight10                     = "Move Keys Right 10";
        /// <summary>
        /// Canvas item movement covers all four directions, each with a plain and a "10" variant,
        /// giving eight constants.
        /// </summary>
        public const string MoveCanvasItemsLeft                 = "Move Canvas Items Left";
        public const string MoveCanvasItemsLeft10               = "Move Canvas Items Left 10";
        public const string MoveCanvasItemsRight                = "Move Canvas Items Right";
        public const string MoveCanvasItemsRight10              = "Move Canvas Items Right 10";
        public const string MoveCanvasItemsUp                   = "Move Canvas Items Up";
        public const string MoveCanvasItemsUp10                 = "Move Canvas Items Up 10";
        public const string MoveCanvasItemsDown                 = "Move Canvas Items Down";
        public const string MoveCanvasItemsDown10               = "Move Canvas Items Down 10";
        /// <summary>
        /// Trimming, splitting and stretching keys each come as single entries, with no "10"
        /// variants.
        /// </summary>
        public const string TrimKeyLeft                         = "Trim Key Left";
        public const string TrimKeyRight                        = "Trim Key Right";
        public const string SplitKeyToSeparateTracks            = "Split Key to Separate Tracks";
        public const string StretchKeysLeft                     = "Stretch Keys Left";
        public const string StretchKeysRight                    = "Stretch Keys Right";
        /// <summary>
        /// Members abbreviated to "Prev" carry the full word "Previous" in their strings, so the
        /// text cannot be rebuilt from the member name.
        /// </summary>
        public const string GoToNextKeyframe                    = "Go To Next Keyframe";
        public const string GoToPrevKeyframe                    = "Go To Previous Keyframe";
        public const string SelectNextKey                       = "Select Next Key";
        public const string SelectPrevKey                       = "Select Previous Key";
        public const string GoToStart                           = "Go To Start";
        public const string GoToEnd                             = "Go To End";
        public const string GoToStartOfSelection                = "Go To Start of Selection";
        public const string GoToEndOfSelection                  = "Go To End of Selection";
        /// <summary>
        /// Track expansion and track selection entries; the "Additive" variants differ from their
        /// plain forms only by the trailing word.
        /// </summary>
        public const string ExpandSelectedTracks                = "Expand Selected Tracks";
        public const string ExpandAllTracks                     = "Expand All Tracks";
        public const string SelectTrackAbove                    = "Select Track Above";
        public const string SelectTrackBelow                    = "Select Track Below";
        public const string SelectTrackAboveAdditive            = "Select Track Above Additive";
        public const string SelectTrackBelowAdditive            = "Select Track Below Additive";
        /// <summary>
        /// Creation commands for clipping masks, groups and moments.
        /// </summary>
        public const string NewClippingMask            = "New Clipping Mask";
        public const string NewGroup            = "New Group";
        public const string NewMoment            = "New Moment";
        /// <summary>
        /// Event navigation uses the same "Previous" spelling in its string as GoToPrevKeyframe.
        /// </summary>
        public const string GoToNextEvent                    = "Go To Next Event";
        public const string GoToPrevEvent                    = "Go To Previous Event";
        /// <summary>
        /// Play and Duplicate use a dotted "SequenceEditor." prefix instead of the spaced words
        /// used by every other entry. Any lookup keyed on these strings has to match that exact
        /// form.
        /// </summary>
        public const string Play = "SequenceEditor.Play";
        public const string Duplicate = "SequenceEditor.Duplicate";
    }
}
