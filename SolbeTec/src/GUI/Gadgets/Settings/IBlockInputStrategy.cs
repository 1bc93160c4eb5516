namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// Part of the undo/redo handling must prevent the user from continuing to
    /// interact with controls whilst any manner of intervening background task might
    /// be running: this interface provides an implementation strategy for one such
    /// approach.
    /// </summary>
    internal interface IBlockInputStrategy
    {
        /// <summary>
        /// True when the current strategy is appropriate for use. False will
        /// have an alternative implementation selected.
        /// </summary>
        bool IsAppropriate
        {
            // Get-only, so suitability is decided inside the strategy; the caller reads it to
            // choose between implementations before blocking.
            get;
        }

        /// <summary>
        /// Preventing the user from making changes to the user interface.
        /// </summary>
        void Block();

        /// <summary>
        /// Allow the user to make changes to the user interface again.
        /// </summary>
        void Unblock();
    }
}
