/*
 * Shows a warning dialog, titled with the localised Validation_Error string, for each resource
 * validation error, closing any warning dialog shown before.
 */
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI
{
  public class ValidationHelper
  {

    // Permitted to be replaced by a different warning message
    private static MessageDialog ms_warningdialog = null;
    public static MessageDialog WarningDialog
    {
      // Every assignment plays the system error sound; a null value keeps the current dialog.
      set
      {
        if (value != null)
        {
          if (ms_warningdialog != null)
            ms_warningdialog.Close(eWindowCloseReason.Cancel);
          ms_warningdialog = value;
        }
        global::Core.CoreOS.System.SystemErrorSound.Play();
      }
    }

    public ValidationHelper()
    {
      ResourceValidation.OnValidationError += (_message) =>
      {
        WarningDialog = MessageDialog.ShowUnlocalisedWarning(Language.GetString("Validation_Error"), _message, null, -1);
      };
    }

  }
}
