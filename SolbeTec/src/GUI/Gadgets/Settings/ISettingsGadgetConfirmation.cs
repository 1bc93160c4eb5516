using System;

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>
    /// A special case for the preference dialog. where interaction is required with the
    /// changes made, after the OK has been made and settings saved.
    /// </summary>
    public interface ISettingsGadgetConfirmation
    {
        /// <summary>
        /// Does the call wish to do work
        /// </summary>
        bool DoYouNeedToRunUI();

        enum RestartMode
        {
            /// <summary>
            /// Zero value: an unset RestartMode asks for no restart.
            /// </summary>
            NoRestartNeeded,
            RestartRequired,
        }

        /// <summary>
        /// MadeChanges is the zero value, so default(UIResult) means changes were made.
        /// </summary>
        enum UIResult
        {
            MadeChanges,
            NoChangesMade,
        }        
        
        /// <summary>
        /// Interact with the user.
        /// </summary>
        void RunUI(Window hostWindow, Action<UIResult, RestartMode> continuation);

        /// <summary>
        /// Save any settings required of the user-interaction.
        /// 
        /// This can optionally throw an exception to indicate that there was some problem
        /// saving the additional settings.
        /// </summary>
        void SaveAdditionalSettings();
    }
}
