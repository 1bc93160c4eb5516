/*
 * Defines the timeline editor's hotkey names as string constants shared through one static class.
 */
namespace SolbeTec.Plugins.TimeLineEditor.Hotkeys
{
#pragma warning disable ReEx_S3358, ReEx_W1401
    public static class HotkeyNames
    {
        public const string AddMoment = "Add Moment";
        public const string ChangeMoment = "Change Moment";
        public const string MergeMoment = "Merge Moment";  
        public const string UnselectAllMoments = "Unselect All Moments";
        public const string EditMoments = "Edit Moments";
        /// <summary>
        /// Unlike the other names, this value uses a dotted, prefixed form instead of a spaced
        /// phrase.
        /// </summary>
        public const string Duplicate = "TimelineEditor.Duplicate";

    }
#pragma warning restore ReEx_S3358, ReEx_W1401
}
