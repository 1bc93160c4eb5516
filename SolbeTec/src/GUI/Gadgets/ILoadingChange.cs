/*
 * Delegate signatures for loading-state changes with navigation flags, and for reloading,
 * processing and checking URL requests.
 */
namespace SolbeTec.GUI.Gadgets
{
    public delegate void LoadingChangeDelegate(bool _loading, bool _canGoBack, bool _canGoForward);

    public delegate void ReloadDelegate(string _url);

    public delegate int ProcessRequest(string _url);

    public delegate bool CanProcessRequest(string _url);
}
