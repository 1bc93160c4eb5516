/*
 * Forms an abstract base for setting gadgets that choose a path. Initialise keeps the preference
 * and the options resource for subclasses, which supply SelectFile. EditClicked closes any dialog
 * tracked in the shared static field before calling SelectFile. GetSettings returns an empty
 * string.
 */
using System.Collections.Generic;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    public abstract class iOSPathButtonCombo : StackPanel, ISettingsGadget
    {
        /// <summary>
        /// Static and shared by every instance; it is cleared when the tracked dialog is destroyed
        /// or when it is closed here.
        /// </summary>
        private static MessageDialog ms_messageDialog;
        private Preference m_pref;
        protected GMOptionsBase m_optionsResourceID;

        public ref WeakEventStruct<InputValueChanged> OnForceSave {
            get {
                return ref m_backing_OnForceSave;
            }
        }
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

        public ref WeakEventStruct<InputValueChanged> OnValueChanged {
            get {
                return ref m_backing_OnValueChanged;
            }
        }
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

        public virtual void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            m_pref = _pref;
            m_optionsResourceID = _optionsResourceID;
        }

        private void EditClicked()
        {
            /// Close previous MessageDialog
            this.CloseMessageDialog();
            this.SelectFile();
        }

        protected abstract void SelectFile();

        #region ISettingsGadget

        public object GetSettings()
        {
            return "";
        }

        public void UpdateValue(Preference _pref)
        {
        }

        private void ApplySettings()
        {
        }

        #endregion

        private void OnErrorDialogDestroyed(GUIBase _g)
        {
            // This comparison leaves the field alone when some other dialog is destroyed.
            if (_g == ms_messageDialog)
            {
                ms_messageDialog = null;
            }
        }

        private void CloseMessageDialog()
        {
            if (ms_messageDialog != null)
            {
                // The destroy handler is removed before closing, and the field is cleared directly
                // instead.
                ms_messageDialog.OnDestroyed.Remove(OnErrorDialogDestroyed);
                ms_messageDialog.Close(eWindowCloseReason.Cancel);
                ms_messageDialog = null;
            }
        }
    }
}
