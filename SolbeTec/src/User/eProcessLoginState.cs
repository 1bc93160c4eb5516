/*
 * Internal login outcome codes; Incomplete is zero, so an unset field reads as Incomplete.
 */
namespace SolbeTec.User
{
    internal enum eProcessLoginState
    {
        Incomplete,
        OK,
        Fail,
        TwoStep,
        Fail_MaxDevice,
        TrialExpired,
        LicenseExpired
    }
}
