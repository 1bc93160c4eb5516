using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.AIAssistant
{
    /// <summary>
    /// Where the assistant panel is shown.
    /// </summary>
    public enum eAIAssistantPosition
    {
        FloatingWindow,
        LeftDock,
        RightDock
    }

    public enum eAIAsst_Page 
    {
        Home,
        ChatHistory,
        Help,
        Chat
    }

    public enum eChatSort
    {
        NewLast,
        NewFirst
    }

    public enum eChatFilter
    {
        CurrentUser,
        AllUsers
    }

    /// <summary>
    /// A page of the assistant panel that can be activated and supplies its own header menu.
    /// </summary>
    internal interface IAIAsstContentPanel
    {
        void SetActive(bool active);

        ContextMenu HeaderMenu { get; }
    }
}
