/*
 * Builds and shows informational message dialogs from named layouts, with an optional "don't show
 * again" choice stored under a preference key. The static Show methods first ask ShouldShowMessage
 * whether that key still allows the dialog. If it does, they create the dialog with the private
 * constructor and call Initialise to find and wire its gadgets. The dialog is then added to the
 * window manager and focused. Clicking OK with the checkbox ticked saves OK under the key, which
 * makes ShouldShowMessage return false for it afterwards. ShowYesNoDialog and ShowError build
 * their dialogs through ConfirmDialog and a plain layout window.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets
{
    public class MessageDialog : Window
    {
        public Label MessageLabel;
        public Image MessageIcon;
        public Button Button_OK;
        public CheckBox CheckBox_DontShowAgain;

        private const string kDefaultStyle = "confirm_dialog";

        /// <summary>
        /// Used by the static Show methods, which call Initialise themselves so that they can pass
        /// a preference key.
        /// </summary>
        private MessageDialog()
        {
        }

        public MessageDialog(string _layout, string _title, string _message, string[] _locArgs = null, bool _allowCopyToClipboard = true)
        {
            // The preference key is always null here, so the checkbox is disabled and OK never
            // saves a preference.
            Initialise(_layout, _title, _message, _locArgs, _allowCopyToClipboard, null);
        }

        private void Initialise(string _layoutName, string _title, string _message, string[] _locArgs, bool _allowCopyToClipboard = true, string _pref = null)
        {
            AcceptButtonID = "yes_button";
            StyleName = kDefaultStyle;

            // Create our layout
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID(_layoutName));
            // The gadget lookups below come after the layout is added and LayoutCreated has run.
            LayoutCreated();

            Button_OK = FindGadget<Button>("yes_button", true);
            MessageLabel = FindGadget<Label>("message_label", true);
            MessageIcon = FindGadget<Image>("message_icon", true);
            CheckBox_DontShowAgain = FindGadget<CheckBox>("dontshowagain_checkbox", true);

            // Without a key there is nowhere to store the choice, so the checkbox is disabled. A
            // layout without the checkbox is allowed because of the null check.
            if (string.IsNullOrEmpty(_pref) && (CheckBox_DontShowAgain != null))
            {
                CheckBox_DontShowAgain.RequestDisabled = true;
            }

            // A null argument leaves the caption or title that the layout defines. MessageLabel is
            // used without a null check, so a layout given a message must contain message_label.
            if (_message != null)
            {
                MessageLabel.LocalisationCaption = _message;
            }

            if (_locArgs != null)
            {
                MessageLabel.LocalisationArguments = _locArgs;
            }

            if (_title != null)
            {
                LocaliseTitle = _title;
            }

            if (Button_OK != null)
            {
                // The handler captures _pref. The key passed to Initialise therefore decides what
                // a later click saves.
                Button_OK.OnButtonClick.DoEveryTime(delegate ()
                {
                    if (!string.IsNullOrEmpty(_pref) && (CheckBox_DontShowAgain != null) && CheckBox_DontShowAgain.Checked)
                    {
                        PreferencesManager.Set(_pref, ConfirmDialog.eStandardAcceptancePreference.OK);
                        // Saving immediately means the choice persists, and the next
                        // ShouldShowMessage call for this key returns false.
                        PreferencesManager.Save("${user_directory}", true);
                    }

                    Close(eWindowCloseReason.Cancel);
                });
            }

            if (_allowCopyToClipboard)
            {
                ContextMenu contextMenu = new();
                _ = contextMenu.AddLocalisedEntry("Dialog_CopyToClipboard", string.Empty, (string)null, delegate ()
                {
                    // Copies the label's current Caption at the moment the menu entry is chosen.
                    SystemClipboard.SetText(MessageLabel.Caption);
                });
                MessageLabel.GUIFlags |= eGUIFlags.HandleMouseEvents;
                contextMenu.AttachToGadget(MessageLabel, true);
            }
        }

        public static MessageDialog ShowSuccess(string _title, string _message, string[] _locArgs = null, bool _allowCopyToClipboard = true, string _pref = null, int _desktopId = -1)
        {
            // Uses the SuccessDialog layout and is not added on top. ShowWarning uses the
            // MessageDialog layout and is added on top.
            return ShowLayout("SuccessDialog", _title, _message, _locArgs, _allowCopyToClipboard, _pref, _desktopId);
        }
        
        public static MessageDialog ShowWarning(string _title, string _message, string[] _locArgs = null, bool _allowCopyToClipboard = true, string _pref = null, int _desktopId = -1)
        {
            return ShowLayout("MessageDialog", _title, _message, _locArgs, _allowCopyToClipboard, _pref, _desktopId, true);
        }

        public static MessageDialog ShowUnlocalisedWarning(string _title, string _message, string _pref = null, int _desktopId = -1)
        {
            // Stays null when the preference suppresses the dialog, so callers must check the
            // result.
            MessageDialog dialog = null;
            if (ShouldShowMessage(_pref))
            {
                dialog = new MessageDialog();
                // Title and message are passed as null and then set directly as Title and Caption
                // afterwards, so localisation is skipped. The key is still passed, so the checkbox
                // works.
                dialog.Initialise("MessageDialog", null, null, null, true, _pref);

                dialog.Title = _title;
                dialog.MessageLabel.Caption = _message;
                IDE.WindowManager.AddWindow(dialog, false, false, _desktopId);

                IDE.WindowManager.SetFocus(dialog, true);
            }

            return dialog;
        }

        /// <summary>
        /// Returns null when the key's stored value is not ShowDialog. _desktopId defaults to -1
        /// and is passed through to the window manager unchanged.
        /// </summary>
        public static MessageDialog ShowLayout(string _layoutName, string _title, string _message, string[] _locArgs = null, bool _allowCopyToClipboard = true, string _pref = null, int _desktopId = -1, bool _addOnTop = false)
        {
            MessageDialog dialog = null;

            if (ShouldShowMessage(_pref))
            {
                dialog = new MessageDialog();
                dialog.Initialise(_layoutName, _title, _message, _locArgs, _allowCopyToClipboard, _pref);
                IDE.WindowManager.AddWindow(dialog, false, _addOnTop, _desktopId);

                IDE.WindowManager.SetFocus(dialog, true);
            }

            return dialog;
        }
        private static bool ShouldShowMessage(string _pref)
        {
            // Example: a null or empty key gives true; a key whose stored value is OK gives false.
            return string.IsNullOrEmpty(_pref) || (PreferencesManager.Get<ConfirmDialog.eStandardAcceptancePreference>(_pref, false) == ConfirmDialog.eStandardAcceptancePreference.ShowDialog);
        }
        public static void ShowYesNoDialog(string localisedMessage, System.Action yesCallback, System.Action noCallback = null, string message = "", string pref = null, params string[] args)
        {
            ConfirmDialog result = ConfirmDialog.ShowDialog(
                "YesNoDialog", 
                (ConfirmDialog.eResult _result) =>
                {
                    // Only Yes and No invoke a callback. Any other result does nothing.
                    if (_result == ConfirmDialog.eResult.Yes)
                    {
                        yesCallback?.Invoke();
                    }
                    else if (_result == ConfirmDialog.eResult.No)
                    {
                        noCallback?.Invoke();
                    }
                }, 
                localisedMessage,
                _pref: pref,
                _locArgs: args);
            // The localisedMessage version doesn't let you just pass in a message, so grab the localisation label and replace it with a string if needed
            if (result != null && string.IsNullOrEmpty(localisedMessage)) 
            {
                result.MessageLabel.Caption = message;
            }
        }

        public static Window ShowError(string localisedCaption, System.Action onButtonClick = null, params string[] _locArgs)
        {
            // Takes the first element of the created layout as a Window. There is no preference
            // check, and the window is always added on top on desktop -1.
            Window dialog = (LayoutManager.CreateLayout("ErrorDialog_Window")[0] as Window);
            IDE.WindowManager.AddWindow(dialog, false, true, -1);
            IDE.WindowManager.SetFocus(dialog, true);
            Label messageLabel = dialog.FindGadget<Label>("message_label", true);
            messageLabel.LocalisationCaption = localisedCaption;
            if (_locArgs != null)
            {
                messageLabel.LocalisationArguments = _locArgs;
            }
            // Two handlers are registered on yes_button: one closes the window and one runs
            // onButtonClick.
            dialog.CloseWindowByClickOn("yes_button");
            dialog.SetButtonClick("yes_button", delegate ()
            {
                onButtonClick?.Invoke();
            });

            return dialog;
        }
    }
}
