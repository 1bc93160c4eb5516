/*
 * Holds one confirm dialog and four message dialog slots in private static fields, so every part
 * of this class shares the same instances.
 */
namespace SolbeTec.Dialogs
{
    internal static class DialogCache
    {
        private static SolbeTec.GUI.Gadgets.ConfirmDialog confirmDialog;
        private static SolbeTec.GUI.Gadgets.MessageDialog messageDialog1;
        private static SolbeTec.GUI.Gadgets.MessageDialog messageDialog2;
        private static SolbeTec.GUI.Gadgets.MessageDialog messageDialog3;
        private static SolbeTec.GUI.Gadgets.MessageDialog messageDialog4;
    }
}
