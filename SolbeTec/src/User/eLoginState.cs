/*
 * States of the login, licence, update and runtime download sequence, with SSO and JWT refresh
 * branches, where many steps pair an action with a following Wait state, such as DownloadLicense
 * then DownloadLicenseWait. No value is set explicitly, so each takes its position counted from
 * zero: None is 0. The enum has no access modifier, so it is internal to its assembly.
 */
namespace SolbeTec.User
{
     enum eLoginState
    {
        None,
        NoneWait,
        CheckLoginCached,
        SuccessCached,
        BeginBackgroundLogin,
        BackgroundSteamTicketWait,
        BackgroundLoggingIn,
        BackgroundFailed,
        BeginDialog,
        WaitDialog,
        EndDialog,
        SteamSessionTicketWait,
        LoggingIn,
        Failed,
        FailedWait,
        Success,
        FailedMaxDevices,
        FailedMaxDevicesWait,
        FailedMaxDevicesFinished,
        TwoStepAuthentication,
        TwoStepAuthenticationWait,
        TwoStepAuthenticationEnd,
        TwoStepAuthenticationCheck,
        CheckLocalLicense,
        CheckLicense,
        ValidateLicense,
        DownloadLicense,
        DownloadLicenseWait,
        UpdateLicence,
        UpdateLicenceWait,
        ErrorLicense,
        ErrorLicenseWait,
        UserValidated,
        CheckCustomFeeds,
        CheckCustomFeedsWait,
        CheckForUpdate,
        CheckForUpdateWait,
        UpdateAvailableDialog,
        UpdateAvailableDialogWait,
        UpdateAvailableDialogEnd,
        UpdateDownloadWait,
        UpdateDownloadEnd,
        Update,
        RuntimeRSSDownload,
        RuntimeRSSDownloading,
        RuntimeRSSWaitMessages,
        RuntimeRSSDownloaded,
        RuntimeDownloadCheckSpace,
        RuntimeDownloadCheckSpaceWait,
        RuntimeDownloading,
        RuntimeDownloaded,
        RuntimeDownloadFail,
        RuntimeDownloadFailWait,
        RuntimeRestartDownload,

        /// <summary>
        /// SSOLoginCached continues the count at 54, so adding or reordering a member anywhere
        /// above shifts this and every later value, which matters wherever the number is stored or
        /// compared.
        /// </summary>
        SSOLoginCached,
        SSOTryRefresh,
        SSOGetURL,
        SSOWaitBrowser,
        SSOCheckSubscription,
        SSOSuccess,
        SSOCheckOldLogin,

        SSOCheckLocalLicense,
        SSOCheckLicense,
        SSOValidateLicense,
        SSOFetchSubscriptionLicense,
        SSODownloadLicenseWait,
        SSOUpdateLicence,
        SSOUpdateLicenceWait,
        SSOErrorLicense,
        SSOErrorLicenseWait,

        JWTRefresh,
        SSOJWTRefresh,

        ExitIDEWait,
        /// <summary>
        /// Complete is the last value, 73.
        /// </summary>
        Complete,
    }
}
