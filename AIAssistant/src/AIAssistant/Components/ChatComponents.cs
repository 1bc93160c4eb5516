using SolbeTec.Resources;

namespace AIAssistant.Components
{
    /// <summary>
    /// Callback used to open a given chat.
    /// </summary>
    public delegate void OpenChatCallback(GMAIChat chat);
}
