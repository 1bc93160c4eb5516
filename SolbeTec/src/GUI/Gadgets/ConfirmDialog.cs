/*
 * Builds a dialog from a layout, finds its parts by fixed gadget names and maps each button to an
 * eResult. ShowDialog is the only way in: it first checks for a stored answer, then creates the
 * window, runs Initialise and hands the window to the window manager. Finish is the single exit
 * for every button. It records the result, may store it under the preference name, closes the
 * window and then throws OnDialogResult. The stored answer is an eStandardAcceptancePreference,
 * read in ShowDialog and written in Finish.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A dialog built from a layout (YesNoDialog, OKCancelDialog, MessageDialog, ...) with a
    /// message and up to three buttons (yes_button, no_button, cancel_button). Picking a button
    /// closes it and gives the callback the result. With a preference name, a "don't show again"
    /// tick stores the answer and later calls get it without the dialog.
    /// </summary>
    public class ConfirmDialog : Window
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// The buttons here produce only Yes, No, Cancel, OK and UserResult1. None is the value of
        /// Result before any button is picked.
        /// </summary>
        public enum eResult
        {
            None,
            Yes,
            No,
            Cancel,
            OK,
            Choice,
            Confirm,
            UserResult1,
        }

        /// <summary>
        /// ShowDialog is the zero value and means there is no stored answer, so the dialog is
        /// shown.
        /// </summary>
        public enum eStandardAcceptancePreference
        {
            ShowDialog,
            OK,
            Cancel,
            Yes,
            No,
        }

        public enum eStandardConfirmPreference
        {
            ShowDialog,
            Yes,
            No,
        }

        /// <summary>
        /// Reads and keeps the answer stored under a "don't show again" preference.
        /// </summary>
        public interface IShowAgainPreferenceManager
        {
            eResult GetSavedResult(string _pref);
            void SaveChoice(string _pref, eResult _result);
        }

        /// <summary>
        /// Keeps the answer as an eStandardAcceptancePreference, as the dialog's check box does;
        /// None while the dialog is still to be shown.
        /// </summary>
        public class EResultManager : IShowAgainPreferenceManager
        {
            public eResult GetSavedResult(string _pref)
            {
                switch (PreferencesManager.Get<eStandardAcceptancePreference>(_pref, false))
                {
                    case eStandardAcceptancePreference.OK: return eResult.OK;
                    case eStandardAcceptancePreference.Cancel: return eResult.Cancel;
                    case eStandardAcceptancePreference.Yes: return eResult.Yes;
                    case eStandardAcceptancePreference.No: return eResult.No;
                    default: return eResult.None;
                }
            }

            public void SaveChoice(string _pref, eResult _result)
            {
                // OK, Yes, No and Cancel keep their own answer. Every other result stores
                // ShowDialog, which means the dialog asks again.
                PreferencesManager.Set(_pref, _result == eResult.OK ? eStandardAcceptancePreference.OK : _result == eResult.Yes ? eStandardAcceptancePreference.Yes
                    : _result == eResult.No ? eStandardAcceptancePreference.No : _result == eResult.Cancel ? eStandardAcceptancePreference.Cancel : eStandardAcceptancePreference.ShowDialog);
                PreferencesManager.Save("${user_directory}", true);
            }
        }

        public delegate void ConfirmDialogResult(eResult _result);

        /// <summary>
        /// A callback passed to ShowDialog is added here, so it runs after the window has closed
        /// (see Finish).
        /// </summary>
        public WeakEventStruct<ConfirmDialogResult> OnDialogResult = new WeakEventStruct<ConfirmDialogResult>();

        public Label MessageLabel;
        public Label MessageLabel2;
        public Button Button_Yes;
        public Button Button_No;
        public Button Button_Cancel;
        public Button Button_User1;
        public CheckBox CheckBox_DontShowAgain;

        /// <summary>
        /// This is the preference name for the stored answer. Null or empty disables the check box
        /// and turns storing off.
        /// </summary>
        private string m_pref;

        /// <summary>
        /// When set, a button press throws the result but leaves the window open, so Finish can run
        /// more than once.
        /// </summary>
        public bool KeepOpen { get; set; }
        public eResult Result { get; private set; } = eResult.None;

        /// <summary>
        /// These setters are write-only. The buttons exist only after Initialise, so set them on
        /// the dialog that ShowDialog returns; a missing button ignores the value.
        /// </summary>
        public string ButtonTipMessage_Yes { set { if (Button_Yes != null) Button_Yes.ToolTipLocalisationCaption = value; } }
        public string ButtonTipMessage_No { set { if (Button_No != null) Button_No.ToolTipLocalisationCaption = value; } }
        public string ButtonTipMessage_Cancel { set { if (Button_Cancel != null) Button_Cancel.ToolTipLocalisationCaption = value; } }

        private const string kDefaultStyle = "confirm_dialog";

        //---------------------------------------------------------------------------
        private ConfirmDialog()
        {
        }

        //---------------------------------------------------------------------------
        private void Initialise(string _layoutName, ConfirmDialogResult _callback, string _message, string _title, string _pref, string[] _locArgs)
        {
            AcceptButtonID = "yes_button";
            StyleName = kDefaultStyle;
            m_pref = _pref;

            // LayoutCreated runs after the layout's gadgets are added, and every lookup below
            // comes after both.
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID(_layoutName));
            LayoutCreated();

            // Any gadget missing from the layout stays null. Every later use checks for null, so a
            // layout can leave out buttons or the second label.
            Button_Yes = FindGadget<Button>("yes_button", true);
            Button_No = FindGadget<Button>("no_button", true);
            Button_Cancel = FindGadget<Button>("cancel_button", true);
            Button_User1 = FindGadget<Button>("user1_button", true);
            MessageLabel = FindGadget<Label>("message_label", true);
            MessageLabel2 = FindGadget<Label>("message_label2", true);
            CheckBox_DontShowAgain = FindGadget<CheckBox>("dontshowagain_checkbox", true);
            // Without a preference name the tick has nowhere to store its answer, so it is
            // disabled.
            if (string.IsNullOrEmpty(_pref) && CheckBox_DontShowAgain != null)
                CheckBox_DontShowAgain.RequestDisabled = true;

            if (_callback != null)
                OnDialogResult.DoEveryTime(_callback);
            if (_message != null && MessageLabel != null)
                MessageLabel.LocalisationCaption = _message;
            if (_locArgs != null && MessageLabel != null)
                MessageLabel.LocalisationArguments = _locArgs;
            if (_title != null)
                LocaliseTitle = _title;

            // A layout with yes_button and cancel_button but no no_button is treated as OK/Cancel,
            // so yes_button gives OK there. In any other layout it gives Yes.
            Button_Yes?.OnButtonClick.DoEveryTime(() => Finish(Button_No == null && Button_Cancel != null ? eResult.OK : eResult.Yes));
            Button_No?.OnButtonClick.DoEveryTime(() => Finish(eResult.No));
            Button_Cancel?.OnButtonClick.DoEveryTime(() => Finish(eResult.Cancel));
            Button_User1?.OnButtonClick.DoEveryTime(() => Finish(eResult.UserResult1));
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Stores the answer when "don't show again" is ticked, closes the dialog (unless
        /// KeepOpen) and gives the result to the listeners.
        /// </summary>
        private void Finish(eResult _result)
        {
            // Result is set first, so listeners and a KeepOpen caller can read it.
            Result = _result;
            // Cancel is never stored, so a cancelled dialog asks again next time even when the
            // tick was set.
            if (!string.IsNullOrEmpty(m_pref) && CheckBox_DontShowAgain != null && CheckBox_DontShowAgain.Checked && _result != eResult.Cancel)
            {
                // No and OK keep their own answer; Yes, UserResult1 and any other result are
                // stored as Yes.
                PreferencesManager.Set(m_pref, _result == eResult.No ? eStandardAcceptancePreference.No : _result == eResult.OK ? eStandardAcceptancePreference.OK : eStandardAcceptancePreference.Yes);
                PreferencesManager.Save("${user_directory}", true);
            }
            // The close reason is Cancel only for the cancel result; every other result closes as
            // Confirm.
            if (!KeepOpen)
                Close(_result == eResult.Cancel ? eWindowCloseReason.Cancel : eWindowCloseReason.Confirm);
            // The result is thrown after closing, so listeners find the window already closed
            // unless KeepOpen is set.
            OnDialogResult.Throw(_result);
        }

        //---------------------------------------------------------------------------
        public void SetText(string _message, string _message2)
        {
            // This shows plain text as given; SetLocalisedText sets localisation keys instead.
            if (_message != null && MessageLabel != null)
                MessageLabel.Caption = _message;
            if (_message2 != null && MessageLabel2 != null)
                MessageLabel2.Caption = _message2;
        }

        //---------------------------------------------------------------------------
        public void SetLocalisedText(string _message, string _message2)
        {
            if (_message != null && MessageLabel != null)
                MessageLabel.LocalisationCaption = _message;
            if (_message2 != null && MessageLabel2 != null)
                MessageLabel2.LocalisationCaption = _message2;
        }

        //---------------------------------------------------------------------------
        public void SetLocalisationArguments(params string[] _args)
        {
            // The arguments go to the first label only.
            if (MessageLabel != null)
                MessageLabel.LocalisationArguments = _args;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Shows the dialog from the named layout. When _pref names a stored answer, no dialog is
        /// shown: the callback gets that answer and null is returned.
        /// </summary>
        public static ConfirmDialog ShowDialog(string _layout, ConfirmDialogResult _callback = null, string _message = null, string _title = null, string _pref = null, bool _withinWindow = true, int _desktopId = -1, string[] _locArgs = null, bool bModal = true, object _owner = null)
        {
            // A stored answer skips the dialog entirely. The callback runs at once and the caller
            // gets null, so callers must allow for a null dialog.
            if (!string.IsNullOrEmpty(_pref))
            {
                var stored = PreferencesManager.Get<eStandardAcceptancePreference>(_pref, false);
                if (stored != eStandardAcceptancePreference.ShowDialog)
                {
                    // The stored No, Cancel and OK values give their own result; Yes and any other
                    // stored value give Yes.
                    _callback?.Invoke(stored == eStandardAcceptancePreference.No ? eResult.No : stored == eStandardAcceptancePreference.Cancel ? eResult.Cancel : stored == eStandardAcceptancePreference.OK ? eResult.OK : eResult.Yes);
                    return null;
                }
            }

            // The constructor is private, so this is the only place a dialog is made, and
            // Initialise always runs before the dialog is shown.
            var dialog = new ConfirmDialog();
            // Owner is set before Initialise, so it is in place before the layout is built.
            dialog.Owner = _owner;
            dialog.Initialise(_layout, _callback, _message, _title, _pref, _locArgs);
            IDE.WindowManager.AddWindow(dialog, bModal, false, _desktopId);
            // The window is added with bModal on the chosen desktop, then given focus.
            IDE.WindowManager.SetFocus(dialog, true);
            return dialog;
        }
    }
}
