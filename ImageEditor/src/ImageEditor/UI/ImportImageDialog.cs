/*
 * Asks the user how to reconcile imported images whose size differs from the canvas, then reports
 * their choices through OnDialogConfirm when OK is pressed. The constructor picks one of two
 * layouts and styles, and Initialise wires the gadgets found in that layout to handlers that
 * update the dialog's fields. The crop-position, interpolation, scale flag and resize type are
 * static, so whatever the user picks becomes the starting state of the next dialog. The dialog
 * does not change the image; the listener receives the resize type, scale flag, interpolation and
 * crop position index.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.UI   
{   
	internal class ImportImageDialog : Window
    {
        /// <summary>
        /// One entry per position button, indexed 0 to 8; an entry stays null when the layout has
        /// no gadget of that name.
        /// </summary>
        private ToggleButton[] m_posButtons;      
        /// <summary>
        /// Static so the last position chosen is restored in later dialogs; 4 is the middle of the
        /// nine indices.
        /// </summary>
        private static int m_selectedPos = 4;
        private static eImageInterp m_interp = eImageInterp.Linear; //default
        private static bool m_bScale = false;
        private RadioGroup m_resizeRadioGroup;
        private RadioButton m_cropRadioButton;
        private RadioButton m_scaleRadioButton;

		/// <summary>
		/// The integer value of each member is the radio group index: Initialise casts to it and
		/// OnResizeOptionChanged maps index 0 back to the first member.
		/// </summary>
		public enum eResizeType
		{
		    ResizeImportedImage,
            ResizeCanvas
		};

        /// <summary>
        /// Static like the other choices, so setting it to ResizeCanvas in a paste-resize dialog
        /// also makes it the starting choice of later import dialogs.
        /// </summary>
        private static eResizeType m_resizeType = eResizeType.ResizeImportedImage;

        /// <summary>
        /// Width and height shown in the canvas-resize label as its two localisation arguments.
        /// </summary>
        private ipoint m_canvasResizeDimensions;

        private const string kDefaultImportStyle = "import_image_dialog";
        private const string kDefaultPasteResizeStyle = "paste_image_resize_dialog";

        /// <summary>
        /// Raised only by OkButtonClick; Cancel closes without raising it.
        /// </summary>
        public WeakEventStruct<ResultCallback> OnDialogConfirm = new WeakEventStruct<ResultCallback>();

        public delegate void ResultCallback(eResizeType _resizeType, bool _bScale, eImageInterp _interp, int _cropPos);

        public ImportImageDialog(IWindowInterface _windowManager, ipoint _canvasResizeDimensions, bool _bPasteResize = false)
        {
            m_canvasResizeDimensions = _canvasResizeDimensions;
            string layoutName = "ImportImageDialog";
            string style = kDefaultImportStyle;
            if(_bPasteResize)
            {
                layoutName = "PasteResizeDialog";
                style = kDefaultPasteResizeStyle;
                // The paste layout starts on canvas resizing before Initialise applies this value
                // to the radio group.
                m_resizeType = eResizeType.ResizeCanvas;
            }

            Initialise(layoutName, _windowManager, style);
        }          

        private void Initialise(string _layoutName, IWindowInterface _windowManager, string _style)
        {
            StyleName = _style;

            // The layout must be added before LayoutCreated and the FindGadget lookups below,
            // which search the gadgets it creates.
            _windowManager.AddLayout(this, GUI.Layout.LayoutManager.RetrieveLayoutID(_layoutName));

            AcceptButtonID = "button_ok";

            LayoutCreated();

            m_resizeRadioGroup = FindGadget<RadioGroup>("radio_resize_type", true);
            m_cropRadioButton  = FindGadget<RadioButton>("crop_radio", true);
            m_scaleRadioButton = FindGadget<RadioButton>("scale_radio", true);
            RadioButton canvasResizeLabel = FindGadget<RadioButton>("radiobutton_resizecanvas", true);
            Label pasteResizeLabel = FindGadget<Label>("paste_resize_dimensions", true);
            string[] dimensionArgs = new []
            {
                m_canvasResizeDimensions.x.ToString(),
                m_canvasResizeDimensions.y.ToString()
            };
            // Only one label receives the dimensions: the canvas-resize radio button's label is
            // used if present, otherwise the paste-resize label.
            if (canvasResizeLabel != null)
            {
                canvasResizeLabel.LabelGadget.LocalisationArguments = dimensionArgs;
            }
            else if (pasteResizeLabel != null)
            {
                pasteResizeLabel.LocalisationArguments = dimensionArgs;
            }

            if (m_resizeRadioGroup != null)
            {
                // Restores the stored choice, then calls the handler once by hand so the crop and
                // scale labels match it; the handler reads the group itself, so the null argument
                // is not used.
                m_resizeRadioGroup.SelectedIndex = (int) m_resizeType;
                m_resizeRadioGroup.OnValueChanged.DoEveryTime(OnResizeOptionChanged);
                OnResizeOptionChanged(null);
            }
            RadioButton rbCrop = FindGadget<RadioButton>("crop_radio", true);
            RadioButton rbScale = FindGadget<RadioButton>("scale_radio", true);
            // Restores the previous crop or scale choice from the static flag.
            if (m_bScale)
                rbScale.Selected = true;
            else
                rbCrop.Selected = true;

            // Each handler deselects the other button and records the flag, so m_bScale always
            // reflects the button last selected.
            rbCrop.OnSelected.DoEveryTime(() => { rbScale.Selected = false; m_bScale = false; });
            rbScale.OnSelected.DoEveryTime(() => { rbCrop.Selected = false; m_bScale = true; });

            Button ok = FindGadget<Button>("button_ok", true);
            Button cancel = FindGadget<Button>("button_cancel", true);

            ok.OnButtonClick.DoEveryTime(OkButtonClick);
            cancel.OnButtonClick.DoEveryTime(()=> { Close(eWindowCloseReason.Confirm); });

            ComboBox combo = FindGadget<ComboBox>("interp_combo", true);
            // The list is filled from the enum, and the stored interpolation is selected by using
            // its integer value as the item index.
            combo.SelectionListBox.AddEnumList(typeof(eImageInterp));
            combo.SelectionListBox.SelectListItem((int)m_interp);
            combo.SelectionListBox.OnValueChanged.DoEveryTime(InterpComboSelectionChange);

            m_posButtons = new ToggleButton[9];
            Grid buttonGrid = FindGadget<Grid>("button_grid", true);
            for (int i = 0; i < 9; i++)
            {
                string buttonName = $"pos_button_{i}";
                m_posButtons[i] = buttonGrid.FindGadget<ToggleButton>(buttonName, true);
                // A per-iteration copy is needed because a for loop shares one variable; without
                // it every handler would see the final value 9.
                int buttonIx = i;
                if ((object) m_posButtons[i] != null)
                {
                    m_posButtons[i].OnButtonClick.DoEveryTime(() => { PositionButtonClick(buttonIx); });
                }
            }
            // Presses the remembered position, which the handlers above expect to be the only
            // pressed button.
            m_posButtons[m_selectedPos].Pressed = true;
        }

        public override void Destroy()
        {
            base.Destroy();
            // Listeners are dropped after the base teardown so nothing subscribed can be called
            // from a destroyed dialog.
            OnDialogConfirm.ClearListeners();
        }

        private void OnResizeOptionChanged(string _value)
        {
            // Index 0 means resizing the imported image; any other index means resizing the
            // canvas, and the crop and scale labels are reworded to match.
            m_resizeType = m_resizeRadioGroup.SelectedIndex == 0? eResizeType.ResizeImportedImage : eResizeType.ResizeCanvas;
            if (m_resizeType == eResizeType.ResizeCanvas)
            {
                
                m_scaleRadioButton.LocalisedLabel = "ImageEditor_ImportScale_Canvas";
                m_cropRadioButton.LocalisedLabel = "ImageEditor_ImportCrop_Canvas";
                
            }
            else
            {
                m_scaleRadioButton.LocalisedLabel = "ImageEditor_ImportScale_Import";
                m_cropRadioButton.LocalisedLabel = "ImageEditor_ImportCrop_Import";
            }
        }

        private void PositionButtonClick(int buttonIx)
        {
            // Clicking the already-selected position keeps it pressed instead of letting the click
            // release it.
            if (m_selectedPos == buttonIx)
            {
                m_posButtons[buttonIx].Pressed = true;
                return;
            }

            // Releases the previously pressed button and records the new index; with m_selectedPos
            // at -1 nothing changes.
            if (m_selectedPos != -1)
            {
                m_posButtons[m_selectedPos].Pressed = false;
                m_selectedPos = buttonIx;
            }
        }

        private void InterpComboSelectionChange(string _strVal)
        {
            // The combo's string is the enum member name; Enum.Parse throws if it names no member.
            eImageInterp newInterp = (eImageInterp)Enum.Parse(typeof(eImageInterp), _strVal);
            if(newInterp != m_interp)
            {
                m_interp = newInterp; 
            }
        }

        private void OkButtonClick()
        {
            // Sends the current choices to any listener before closing the dialog.
            if (OnDialogConfirm.HasListeners)
                OnDialogConfirm.Throw(m_resizeType, m_bScale, m_interp, m_selectedPos);

	        Close(eWindowCloseReason.Confirm);
	    }
	}
}
