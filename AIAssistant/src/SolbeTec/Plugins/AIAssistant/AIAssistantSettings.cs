/*
 * Declares the assistant preferences that AIAssistantModule.PluginInitialised registers with
 * PreferencesManager, and exposes their keys as constants so other code can read and write them by
 * key.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.AIAssistant;

internal class AIAssistantSettings
{
    /// <summary>
    /// Both confirmation keys share the "Confirm Dialogs" prefix, which keeps them grouped apart
    /// from the other assistant keys.
    /// </summary>
    public const string DeleteConvConfirmPref = "cloud.AIAssistant.Confirm Dialogs" + ".deleteConversationConfirm";
    public const string DeleteResponseConfirmPref = "cloud.AIAssistant.Confirm Dialogs" + ".deleteResponseConfirm";
    public const string ShowWelcomeScreen_Pref = "cloud.AIAssistant.showwelcome";
    public const string DefaultPositionPref = "cloud.AIAssistant.defaultpos";

    [Prefs(ShowWelcomeScreen_Pref, 10, "show the welcome screen", "aiassistant_showwelcome")]
    public bool ShowWelcomeScreen { get; set; }

    [Prefs(DefaultPositionPref, 20, "default window position", "aiassistant_default_position", ePrefType.Enum)]
    public eAIAssistantPosition DefaultPosition { get; set; }

    /* Confirmation settings */
    [Prefs(DeleteConvConfirmPref, 10, "Automatic button choice on chat delete", "aiassistant_deletechat_confirm", ePrefType.Enum, new object[] { false, false })]
    public ConfirmDialog.eStandardAcceptancePreference DeleteConversationConfirm { get; set; }

    [Prefs(DeleteResponseConfirmPref, 20, "Automatic button choice on chat response delete", "aiassistant_deletechat_response_confirm", ePrefType.Enum, new object[] { false, false })]
    public ConfirmDialog.eStandardAcceptancePreference DeleteResponseConfirm { get; set; }

    /// <summary>
    /// Defaults: show the welcome screen, dock on the right, and always ask before deleting a chat
    /// or a response.
    /// </summary>
    public AIAssistantSettings()
    {
        ShowWelcomeScreen = true;
        DefaultPosition = eAIAssistantPosition.RightDock;
        DeleteConversationConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
        DeleteResponseConfirm = ConfirmDialog.eStandardAcceptancePreference.ShowDialog;
    }

}
