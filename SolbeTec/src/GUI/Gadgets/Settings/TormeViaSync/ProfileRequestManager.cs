/*
 * Looks up the signed-in user's profile name and passes it to listeners through weak events. One
 * shared instance repeats the lookup whenever authorization tokens change, and clears the cached
 * name first. RequestProfileInfo does nothing when no one listens for the name or when a lookup is
 * already running. Otherwise it reports signed-out, reports the cached name, or announces a check
 * and fetches the name on a background task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Plugins.Build;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync;

public sealed class ProfileRequestManager
{
    public delegate void SetOperaUsernameDelegate(bool _isSignedIn, string _userName);

    private string m_username;
    private readonly TormeViaWebRequest operaWebRequest = new TormeViaWebRequest();
    private bool requestIsRunning;

    public static ProfileRequestManager Instance { get; } = new ProfileRequestManager();

    public WeakEventStruct<SetOperaUsernameDelegate> OnSetOperaUserName = new WeakEventStruct<SetOperaUsernameDelegate>();

    public WeakEventStruct<Action> OnBeginCheckingCredentials = new WeakEventStruct<Action>();

    public WeakEventStruct<Action> OnProfileError = new WeakEventStruct<Action>();

    private ProfileRequestManager()
    {
        // Because this subscription is made in the private constructor, the token-change hook is
        // registered once, for the lifetime of the shared instance.
        OperaAuthorization.TokensChanged.DoEveryTime(handler: OnTokensChanged);
    }

    private void OnTokensChanged()
    {
        // Clearing the cached name forces the next request to fetch it again, so the previous
        // account's name is not reported.
        m_username = null;
        RequestProfileInfo();
    }

    public void RequestProfileInfo()
    {
        // With no username listener there is nothing to deliver the result to, so no request is
        // made.
        if (!OnSetOperaUserName.HasListeners)
            return;
        // requestIsRunning stops overlapping lookups, and each branch below resets it after
        // raising its result.
        if (requestIsRunning)
            return;
        requestIsRunning = true;
        OperaAuthorization.TryTakeTokensFromIDECurrentUser();
        if (!OperaAuthorization.UserIsLogged())
        {
            // The arguments follow SetOperaUsernameDelegate: signed in is false and there is no
            // name.
            OnSetOperaUserName.Throw(args: [false, null]);
            requestIsRunning = false;
        }
        else if (!string.IsNullOrEmpty(value: m_username))
        {
            OnSetOperaUserName.Throw(args: [true, m_username]);
            requestIsRunning = false;
        }
        else
        {
            OnBeginCheckingCredentials.Throw();
            // The web request runs off the calling thread, and the events below are raised from
            // inside this task.
            Task.Run(action: (Action)(() =>
            {
                m_username = RequestUsername();
                // An empty name is reported as a profile error. RequestUsername returns one for a
                // missing field or any exception.
                if (string.IsNullOrEmpty(value: m_username))
                    OnProfileError.Throw();
                else
                    OnSetOperaUserName.Throw(args: [true, m_username]);
                requestIsRunning = false;
            }));
        }
    }

    private string RequestUsername()
    {
        try
        {
            // Parses the response of GET "gms/profile" and takes its "data" object, which holds
            // the name; for example {"data":{"username":"x"}} gives "x".
            Dictionary<string, object> data = JsonHelper.ReadField<Dictionary<string, object>>(
                obj: (Dictionary<string, object>)JsonHelper.DeserializeObject(json: operaWebRequest.Get(requestPath: "gms/profile")),
                name: "data");
            // A missing "data" object or "username" field gives "" instead of null, so callers
            // only need the empty check.
            return (data == null ? null : JsonHelper.ReadField<string>(obj: data, name: "username")) ?? "";
        }
        catch (Exception ex)
        {
            // The failure is written to both the studio console and the critical log, then turned
            // into "" so the caller reports a profile error.
            string str = string.Format(format: "Exception during receiving the profile information: {0}",
                arg0: ex);
            StudioConsole.WriteLine(eOutputStream.Output, str);
            Log.WriteLine(eLog.Critical, str);
            return "";
        }
    }
}
