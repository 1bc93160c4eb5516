/*
 * Reasons a window closed; NotClosed is zero, so an unset field reads as NotClosed.
 */
namespace SolbeTec.GUI.Gadgets
{
    public enum eWindowCloseReason
    {
        NotClosed,
        Cancel,
        Confirm,
        ButtonPressed
    }
}
