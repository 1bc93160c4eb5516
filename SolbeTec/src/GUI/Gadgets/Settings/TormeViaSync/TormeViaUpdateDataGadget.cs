/*
 * Settings row with an update button and a label showing the sign-in state. Initialise gets the
 * mediator for the preference name and builds the layout. The button triggers the mediator's data
 * update. The label follows ProfileRequestManager's events and shows a fetching message, the user
 * name or signed-out text plus the environment, or a profile error. Label changes are deferred to
 * the window manager's post-input or post-layout callbacks and are skipped once the gadget is
 * destroyed.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.User.TormeViaEnvironments;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync;

[SettingsGadget(ePrefType.tormevia_sso_update_user_data)]
internal class TormeViaUpdateDataGadget : StackPanel, ISettingsGadget
{
    /// <summary>
    /// Mediator shared per preference name, set in Initialise; it must exist before AddLayout binds
    /// the button click to it.
    /// </summary>
    private TormeViaSettingsMediator synchronizer;

    private Button m_button;
    private Label m_label;

    private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
    private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

    public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

    public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;

    /// <summary>
    /// The activation state is read from and written to the button alone.
    /// </summary>
    public override bool Deactivated
    {
        get => m_button.Deactivated;
        set => m_button.Deactivated = value;
    }

    /// <summary>
    /// The gadget holds no value of its own, so it returns an empty string as its setting.
    /// </summary>
    public object GetSettings()
    {
        return "";
    }

    public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
    {
        // This must come before AddLayout, because the click handler is bound to this instance.
        synchronizer = TormeViaSettingsMediator.GetInstance(_pref.name);

        AddLayout();
    }

    private void AddLayout()
    {
        StyleName = "settings_update_gadget";

        AddLayout(_node: LayoutManager.RetrieveLayout(
            _layoutID: LayoutManager.RetrieveLayoutID(_layoutName: "settings_layout_updatebutton")));
        LayoutCreated();

        m_button = this.FindGadget<Button>(_layoutid: "button", shouldThrowIfNotFound: true);
        if (m_button != null)
            m_button.OnButtonClick.DoEveryTime(handler: (ButtonClick)synchronizer.UpdateDataFromGXC);
        m_label = this.FindGadget<Label>(_layoutid: "auth_label", shouldThrowIfNotFound: true);
        if (m_label != null) m_label.Caption = "";
        // These subscriptions are paired with the removals in Destroy.
        ProfileRequestManager instance = ProfileRequestManager.Instance;
        instance.OnBeginCheckingCredentials.DoEveryTime(handler: OnBeginCheckingCredentials);
        instance.OnSetOperaUserName.DoEveryTime(handler: SetOperaUsername);
        instance.OnProfileError.DoEveryTime(handler: OnProfileError);
    }

    public override void Destroy()
    {
        base.Destroy();
        ProfileRequestManager instance = ProfileRequestManager.Instance;
        instance.OnBeginCheckingCredentials.Remove(handler: OnBeginCheckingCredentials);
        instance.OnSetOperaUserName.Remove(handler: SetOperaUsername);
        instance.OnProfileError.Remove(handler: OnProfileError);
    }

    /// <summary>
    /// There is nothing to refresh, because the label is driven by profile events and not by the
    /// preference value.
    /// </summary>
    public void UpdateValue(Preference _pref)
    {
    }

    private void OnBeginCheckingCredentials()
    {
        // Events can arrive after destruction, and this check avoids scheduling a caption change
        // for a destroyed label.
        if (Destroyed) return;
        WindowManager.OnPostInput.DoOnce(handler: (PostInputEvent)(() =>
            m_label.LocalisationCaption = "opera_sync_fetching_profile"));
    }

    private void SetOperaUsername(bool isSignedIn, string username = null)
    {
        // The update is deferred to a post-layout call that checks Destroyed again, because the
        // gadget can be destroyed between the event and the call.
        WindowManager.ScheduleSingleCallOnPostLayout(_event: (Action)(() =>
        {
            if (Destroyed)
                return;
            // Joins the sign-in text and the environment text with ". "; the environment text is
            // filled only when custom environments are enabled.
            m_label.Caption = GetNewProfileLabelCaption(
                isLogged: isSignedIn,
                username: username) + ". " + GetEnvironmentCaption();
        }));
    }

    private void OnProfileError()
    {
        WindowManager.ScheduleSingleCallOnPostLayout(_event: (Action)(() =>
        {
            if (Destroyed)
                return;
            // The same deferral and destroyed check as SetOperaUsername, applied to the error
            // caption.
            m_label.LocalisationCaption = "opera_sync_profile_error";
        }));
    }

    private string GetNewProfileLabelCaption(bool isLogged, string username)
    {
        return isLogged
            ? Language.GetString("opera_sync_logged_info", username)
            : Language.GetString("opera_sync_not_logged");
    }

    private string GetEnvironmentCaption()
    {
        // Without the "custom_env" feature, the environment part is an empty string.
        if (!IDE.IsFeatureEnabled("custom_env", false))
            return "";
        return Language.GetString("opera_env_current_env",
            TormeViaEnvironmentsManager.EnvironmentOnStart);
    }
}
