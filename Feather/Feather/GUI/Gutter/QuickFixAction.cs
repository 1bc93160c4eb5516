using System;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace DalroMex.Feather.GUI.Gutter
{
    /// <summary>
    /// Represents an action that can be executed from the quick fix menu.
    /// </summary>
    public sealed class QuickFixAction
    {
        public ResourceBase ResourceId { get; }

        public int Line { get; }

        public int ColumnStart { get; }

        public int ColumnEnd { get; }

        public string Description { get; }

        /// <summary>
        /// IconPath is settable after construction and is passed as the entry icon when the menu is
        /// built.
        /// </summary>
        public string IconPath { get; set; }

        public ButtonClick Action { get; }

        public string Group { get; }

        /// <summary>
        /// Tag field for the Quick Fix provider to track additional data associated with this quick fix.
        /// </summary>
        public object Tag { get; set; }

        /// <param name="resourceId">The Gamemaker resource id of the resource this action is valid for.</param>
        /// <param name="line">The line this action is valid for.</param>
        /// <param name="columnStart">The start column this action is valid for (inclusive), or -1.</param>
        /// <param name="columnEnd">The end column this action is valid for (inclusive), or -1.</param>
        /// <param name="description">The displayed description.</param>
        /// <param name="action">The action to execute.</param>
        /// <param name="group">The group this action belongs to.</param>
        public QuickFixAction(ResourceBase resourceId, int line, int columnStart, int columnEnd,
            string description, ButtonClick action, string group)
        {
            // Line and column are not validated. Columns use -1 as the whole-line sentinel.
            if (resourceId == null)
            {
                throw new ArgumentException("Resource Id cannot be empty", nameof(resourceId));
            }

            if (string.IsNullOrWhiteSpace(description))
            {
                throw new ArgumentException("Description cannot be null or blank", nameof(description));
            }

            ResourceId = resourceId;
            Line = line;
            ColumnStart = columnStart;
            ColumnEnd = columnEnd;
            Description = description;
            Action = action ?? throw new ArgumentNullException(nameof(action));
            // Group may be null, but it is used as a grouping and sort key and is read with
            // StartsWith by the gutter tooltip code.
            Group = group;
        }
    }
}
