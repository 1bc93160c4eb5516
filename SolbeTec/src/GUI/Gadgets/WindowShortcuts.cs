/*
 * Extension helpers that attach click handlers to buttons found by layout ID; CloseWindowByClickOn
 * builds on SetButtonClick.
 */
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets
{
    public static class WindowShortcuts
    {
        public static void SetButtonClick(this Window window, string _layoutId, ButtonClick handler)
        {
            // DoEveryTime makes the handler run on each click.
            window.FindGadget<Button>(_layoutId, true).OnButtonClick.DoEveryTime(delegate ()
            {
                handler();
            });
        }
        public static void CloseWindowByClickOn(this Window window, string _layoutId)
        {
            window.SetButtonClick(_layoutId, delegate ()
            {
                window.Close(eWindowCloseReason.Cancel);
            });
        }
    }
}
