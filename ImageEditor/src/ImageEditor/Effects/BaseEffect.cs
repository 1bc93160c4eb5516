/*
 * Provides a base image effect that keeps the host editor and module package, builds a shared
 * settings window and sends the user's choices back to the editor. Initialise must run before
 * CreateDefaultSettingsPanel or the ShowPreview setter, because both use the stored editor and
 * package. The window's OK and Cancel buttons call the editor's apply and cancel methods. The
 * preview checkbox and the layer target radio group change state and call EffectUpdated so the
 * editor can refresh. ApplyEffect does nothing here, and SetInProgress shows a spinner for
 * previews or an overlay for full application.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Effects
{
	class BaseEffect : IImageEffect
	{
		protected IImageEditor m_editor;
		protected ModulePackage m_package;

		protected bool m_bActive = false;
		protected bool m_bShowPreview = true;
		
		protected CheckBox m_previewCheck;
		protected CheckBox m_allFramesCheck;
		protected RadioGroup m_layerRadioGroup;
		protected GUIBase m_clientPanel;

		protected Image m_previewSpinner;
		protected GUIBase m_workingOverlay;

		/// <summary>
		/// The name is also the window title's localisation caption in CreateDefaultSettingsPanel.
		/// </summary>
		public virtual string EffectName => String.Empty;
		public virtual string MenuPath => String.Empty;
		public virtual eLayerTargetType LayerTargetType { get; protected set; }

		public virtual bool ShowPreview
		{
			get => m_bShowPreview;
			// Each change notifies the editor, so m_editor must already be set by Initialise.
			protected set
			{
				m_bShowPreview = value;
				m_editor.EffectUpdated();
			}
		}

		public bool ApplyToAllFrames { get; protected set; }

		public virtual void Initialise(IImageEditor _hostEditor, ModulePackage _package)
		{
			m_editor = _hostEditor;
			m_package = _package;
		}

		protected GUIBase CreateDefaultSettingsPanel()
		{
			Window window = m_package.WindowManager.CreateLayout("EffectSettingsPanel")[0] as Window;

			Button okButton = window.FindGadget<Button>("button_ok");
			Button cancelButton = window.FindGadget<Button>("button_cancel");
			m_previewCheck = window.FindGadget<CheckBox>("preview_checkbox");
			m_allFramesCheck = window.FindGadget<CheckBox>("all_frames_check");
			m_clientPanel = (GUIBase)window.FindGadget("settings_panel");

			RadioGroup radioGroup = window.FindGadget<RadioGroup>("layer_target_group");
			// The radio index is the enum's numeric value, so the button order in the layout must
			// match eLayerTargetType; OnLayerTargetChanged casts back the same way.
			radioGroup.SelectedIndex = (int)LayerTargetType;
			m_layerRadioGroup = radioGroup;
			
			okButton.OnButtonClick.DoEveryTime(OkButtonPressed);
			cancelButton.OnButtonClick.DoEveryTime(CancelButtonPressed);
			radioGroup.OnValueChanged.DoEveryTime(OnLayerTargetChanged);

			m_previewCheck.Checked = m_bShowPreview;
			m_previewCheck.OnUpdated.DoEveryTime(PreviewCheckUpdated);

			m_allFramesCheck.Checked = ApplyToAllFrames;
			// Unlike the preview and layer target controls, this only stores the flag and does not
			// call EffectUpdated.
			m_allFramesCheck.OnUpdated.DoEveryTime(_bChecked => ApplyToAllFrames = _bChecked);

			window.LocaliseTitle = EffectName;

			m_workingOverlay = window.FindGadget("working_overlay");
			// The overlay and the spinner start hidden, and SetInProgress shows them.
			m_workingOverlay.RequestDisabled = true;

			m_previewSpinner = window.FindGadget<Image>("preview_progress_spinner");
			m_previewSpinner.RequestDisabled = true;

			return window;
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
		/// While in progress, only one indicator is shown, chosen by _bPreview; when finished, both
		/// are hidden whichever one was shown.
		/// </summary>
		public virtual void SetInProgress(bool _bInProgress, bool _bPreview)
		{
			if (_bInProgress)
			{
				if(_bPreview)
					m_previewSpinner.RequestDisabled = false;
				else
					m_workingOverlay.RequestDisabled = false;
			}
			else
			{
				m_previewSpinner.RequestDisabled = true;
				m_workingOverlay.RequestDisabled = true;
			}
		}

		protected virtual void CancelButtonPressed()
		{
			m_editor.EffectCancel();
		}

		protected virtual void OkButtonPressed()
		{
			m_editor.EffectApply();
		}

		protected virtual void OnLayerTargetChanged(string _value)
		{
			// The new target is read from SelectedIndex rather than from the string passed in.
			int index = m_layerRadioGroup.SelectedIndex;
			LayerTargetType = (eLayerTargetType)index;
			m_editor.EffectUpdated();
		}

		protected virtual void PreviewCheckUpdated(bool _bChecked)
		{
			ShowPreview = _bChecked;
		}
	}
}
