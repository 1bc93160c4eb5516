/*
 * Runs one settings synchronization round: it signs in through the OAuth2 helper, lets a subclass
 * fetch data off the main thread, and then applies the data on the UI loop after layout.
 * RequestDataFromGxc starts the round and hooks TryApplyDataFromGxc to post-layout. GetData starts
 * the sign-in and hands it DoRequestData, which calls the subclass's MakeRequest. syncIsOn is
 * cleared by DoRequestData or by a failed sign-in, which releases the apply step. SettingsSyncIsOn
 * stays true until that apply step finishes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins.Build;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync;

public abstract class SettingsRequestManager
{
    public WeakEventStruct<Action> SynchronizationStarted = new WeakEventStruct<Action>();
    public WeakEventStruct<Action> SettingsDataReceivedFromServer = new WeakEventStruct<Action>();
    public WeakEventStruct<Action> DataApplied = new WeakEventStruct<Action>();
    public WeakEventStruct<Action> LoginStarted = new WeakEventStruct<Action>();
    public WeakEventStruct<Action> WindowClosedDuringRequest = new WeakEventStruct<Action>();

    public WeakEventStruct<IncorrectDataEvent> IncorrectDataReceived =
        new WeakEventStruct<IncorrectDataEvent>();

    public WeakEventStruct<Action> CreationCancelled = new WeakEventStruct<Action>();

    protected readonly ITormeViaSettingsContext context;

    /// <summary>
    /// Holds the sign-in task so that a window close can tell whether a request is still pending.
    /// </summary>
    private Task<bool> CurrentTask;

    private bool syncIsOn;

    public bool SettingsSyncIsOn { get; private set; }

    private bool authCancelled;

    public RequestResult Result { get; protected set; }

    public IOptionsSaver OptionsSaver => context.OptionsSaver;

    public CancellationTokenSource CancelToken => context.CancelToken;

    protected OperaAuthorization operaAuthorization { get; private set; }

    private Window Window => context.Window;

    public SettingsRequestManager(OperaAuthorization operaAuthorization, ITormeViaSettingsContext context)
    {
        this.operaAuthorization = operaAuthorization;
        this.context = context;
    }

    public void RequestDataFromGxc(bool saveBeforeRequest = true)
    {
        // A second call during a running round is ignored until the background side clears
        // syncIsOn.
        if (syncIsOn)
            return;
        // Result starts as Failed and only DoRequestData sets Ok, so an aborted round reports
        // failure.
        Result = RequestResult.Failed;
        syncIsOn = SettingsSyncIsOn = true;
        if (saveBeforeRequest) OptionsSaver?.ForceSave("");
        SetupBeforeSynchronization();
        SynchronizationStarted.Throw();
        Task.Factory.StartNew(action: (Action)(() => GetData()));
        // TryApplyDataFromGxc runs after each layout pass and returns early until syncIsOn drops,
        // so the apply step happens back on the UI loop.
        WindowManager.OnPostLayout.DoEveryTime(handler: TryApplyDataFromGxc);
    }

    private void TryApplyDataFromGxc()
    {
        // The background request is still running.
        if (syncIsOn) return;
        SettingsDataReceivedFromServer.Throw();
        // After a failed or cancelled sign-in nothing was fetched, so only the notifications run.
        if (!authCancelled)
            ApplyDataFromGxcInMainThread();
        SettingsSyncIsOn = false;
        DataApplied.Throw();
        // Unsubscribing ends the round, and the next RequestDataFromGxc adds the handler again.
        WindowManager.OnPostLayout.Remove(handler: TryApplyDataFromGxc);
    }

    protected abstract bool MakeRequest();

    protected abstract void SetupBeforeSynchronization();

    protected abstract void OnRequestNotSucceeded();

    protected abstract void OnRequestSucceeded();

    protected abstract void ApplyDataFromGxcInMainThread();

    private async void GetData()
    {
        authCancelled = false;
        OperaAuthorization.TryTakeTokensFromIDECurrentUser();
        operaAuthorization.GetNonce();
        context.GenerateNewCancelToken();
        if (Window != null)
            Window.OnCloseBegin.DoEveryTime(handler: (SolbeTec.GUI.Gadgets.Window.OnCloseDelegate)(() =>
            {
                if (CurrentTask != null && !CurrentTask.IsCompleted)
                {
                    CancelToken.Cancel();
                    WindowClosedDuringRequest.Throw();
                }
            }));
        LoginStarted.Throw();
        // An existing access token is reauthorised, and otherwise a new token is requested; both
        // calls are given DoRequestData.
        CurrentTask = !string.IsNullOrEmpty(value: OperaAuthorization.OAUTH2_access_token)
            ? operaAuthorization.OAUTH2_Reauthorise_Act(DoRequestData)
            : operaAuthorization.OAUTH2_GetToken_ASync_Act(DoRequestData);
        // A false result marks the round as cancelled, so TryApplyDataFromGxc skips applying, and
        // it releases syncIsOn.
        if (!await CurrentTask)
        {
            authCancelled = true;
            syncIsOn = false;
        }
    }

    private bool DoRequestData()
    {
        bool flag = false;
        // With no access token, or after cancellation, nothing is requested and false is returned.
        if (!string.IsNullOrEmpty(value: OperaAuthorization.OAUTH2_access_token) &&
            !CancelToken.IsCancellationRequested)
        {
            if (!MakeRequest())
            {
                // The failure hook runs before syncIsOn drops, so its effects are in place before
                // TryApplyDataFromGxc can proceed.
                OnRequestNotSucceeded();
                syncIsOn = false;
                return false;
            }

            // A cancellation during MakeRequest discards the fetched data: the success hook does
            // not run and Result stays Failed.
            if (!CancelToken.IsCancellationRequested)
            {
                OnRequestSucceeded();
                Result = RequestResult.Ok;
                flag = true;
            }
        }

        // syncIsOn is cleared last so that TryApplyDataFromGxc can continue on the next layout
        // pass.
        syncIsOn = false;
        return flag;
    }

    public delegate void IncorrectDataEvent(string _locMsg, string[] _locArgs);
}
