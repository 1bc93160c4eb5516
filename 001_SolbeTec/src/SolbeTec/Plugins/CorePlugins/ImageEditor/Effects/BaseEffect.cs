/*
 * Shared base for image-editor effects. Initialise stores the host editor and module package. The
 * base then builds the common settings window with OK and Cancel, preview and all-frames check
 * boxes, a layer-target radio group, a working overlay and a preview spinner, and forwards changes
 * in that window back to the editor. Initialise must run before CreateSettingsPanel or the
 * ShowPreview setter, because both use the stored package or editor. Derived effects override
 * CreateSettingsPanel, call the base first so m_clientPanel is set, and then add their own gadgets
 * into it. ApplyEffect does nothing here.
 */
#region using


using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.Attributes;

#endregion


namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Effects
{
    class BaseEffect : IImageEffect
    {
        #region Member variables
        protected IImageEditor m_editor;
        protected ModulePackage m_package;
        protected bool m_bActive;
        protected bool m_bShowPreview = true;
        protected CheckBox m_previewCheck = null;
        protected CheckBox m_allFramesCheck = null;
        protected RadioGroup m_layerRadioGroup = null;
        protected GUIBase m_clientPanel;
        protected SolbeTec.GUI.Gadgets.Image m_previewSpinner = null;
        protected GUIBase m_workingOverlay;

        #endregion

        #region Local Members

        public virtual string EffectName
        {
            get { return string.Empty; }
        }

        public virtual string MenuPath
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Held as a radio index. CreateDefaultSettingsPanel and OnLayerTargetChanged cast directly
        /// between this enum and SelectedIndex, so the enum's order must match the order of the
        /// buttons in layer_target_group.
        /// </summary>
        public virtual eLayerTargetType LayerTargetType
        {
            get; protected set;
        }

        public virtual bool ShowPreview
        {
            get
            {
                return m_bShowPreview;
            }
            // Every assignment calls EffectUpdated so the editor can react to the change. m_editor
            // must already be set by Initialise.
            protected set
            {
                m_bShowPreview = value;
                m_editor.EffectUpdated();
            }
        }

        public bool ApplyToAllFrames
        {
            get; protected set;
        }

       
       
        public virtual void Initialise(IImageEditor _hostEditor, ModulePackage _package)
        {
            m_editor = _hostEditor;
            m_package = _package;
        }

        /// <summary>
        /// Loads the EffectSettingsPanel layout and takes its first element as the window. Each
        /// FindGadget call searches recursively, and every name must exist in that layout. The
        /// check boxes and radio group are set from the current property values before their
        /// handlers are attached. The working overlay and spinner start disabled until
        /// SetInProgress enables one of them.
        /// </summary>
        protected GUIBase CreateDefaultSettingsPanel()
        {
            Window windowPanel = (Window)m_package.WindowManager.CreateLayout("EffectSettingsPanel")[0];

            Button okButton = windowPanel.FindGadget<Button>("button_ok", true);
            Button cancelButton = windowPanel.FindGadget<Button>("button_cancel", true);
            m_previewCheck = windowPanel.FindGadget<CheckBox>("preview_checkbox", true);
            m_allFramesCheck = windowPanel.FindGadget<CheckBox>("all_frames_check", true);

            m_clientPanel = windowPanel.FindGadget("settings_panel", true);

            RadioGroup layerTargetGroup = windowPanel.FindGadget<RadioGroup>("layer_target_group", true);
            layerTargetGroup.SelectedIndex = (int)LayerTargetType;
            this.m_layerRadioGroup = layerTargetGroup;

            okButton.OnButtonClick += OkButtonPressed;
            cancelButton.OnButtonClick += CancelButtonPressed;
            layerTargetGroup.OnValueChanged += OnLayerTargetChanged;

            m_previewCheck.Checked = m_bShowPreview;
            m_previewCheck.OnUpdated += PreviewCheckUpdated;

            m_allFramesCheck.Checked = ApplyToAllFrames;
            // Sets the property directly without calling EffectUpdated, unlike the preview and
            // layer-target handlers.
            m_allFramesCheck.OnUpdated += (bool _bChecked) => ApplyToAllFrames = _bChecked; 

            windowPanel.LocaliseTitle = EffectName;

            m_workingOverlay = windowPanel.FindGadget("working_overlay", true);
            m_workingOverlay.RequestDisabled = true;
            m_previewSpinner = windowPanel.FindGadget<SolbeTec.GUI.Gadgets.Image>("preview_progress_spinner", true);
            m_previewSpinner.RequestDisabled = true;
            return windowPanel;
        }

        public virtual GUIBase CreateSettingsPanel()
        {
            return CreateDefaultSettingsPanel();
        }

        public virtual void Activate()
        {
            m_bActive = true;
        }

        public virtual void Deactivate()
        {
            m_bActive = false;
        }

        public virtual void ApplyEffect(Bitmap32 _srcImage, Bitmap32 _targetImage, Bitmap8 _selectionMask)
        {

        }

        /// <summary>
        /// A preview run enables only the spinner, and a full run enables only the working overlay.
        /// Ending either run disables both, whichever was shown. The gadgets come from
        /// CreateDefaultSettingsPanel, so it must have run first.
        /// </summary>
        public virtual void SetInProgress(bool _bInProgress, bool _bPreview)
        {
            if (_bInProgress)
            {
                if (_bPreview)
                {
                    m_previewSpinner.RequestDisabled = false;
                }
                else
                {
                    m_workingOverlay.RequestDisabled = false;
                }
            }
            else
            { 
                m_previewSpinner.RequestDisabled = true;
                m_workingOverlay.RequestDisabled = true;
            }

        }
        #endregion

        #region Protected Methods

        protected virtual void CancelButtonPressed()
        {
            m_editor.EffectCancel();
        }

        protected virtual void OkButtonPressed()
        {
            m_editor.EffectApply();
        }

        /// <summary>
        /// Ignores the string value and reads the group's index instead, then asks the editor to
        /// update.
        /// </summary>
        protected virtual void OnLayerTargetChanged(string _value)
        {
            int selectedIndex = m_layerRadioGroup.SelectedIndex;
            LayerTargetType = (eLayerTargetType)selectedIndex;
            m_editor.EffectUpdated();
        }

        protected virtual void PreviewCheckUpdated(bool _bChecked)
        {
            ShowPreview = _bChecked;
        }
        #endregion
    }
}
