/*
 * Adds a font preview pane to the inspector. The extension creates a FontPreviewGadget for a
 * GMFont item and gives it the font. The gadget loads a layout and switches between two modes
 * using a radio group: a sample text box drawn with the font's settings, or an image of the
 * generated font texture. It listens for font property changes and project saves to keep both
 * modes up to date. Its Regenerate button saves the font with regenerateBitmap set and reports the
 * result in a dialog.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.FontEditor
{
	public class FontInspectorExt : InspectorResourceExt
	{
		public override System.Type SupportedType { get { return typeof(GMFont); } }
		public override bool HasPreviewGadget { get { return true; } }

		/// <summary>
		/// Returns null for any item that is not a GMFont, so only fonts get a preview gadget.
		/// </summary>
		public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
		{
			GMFont font = _item as GMFont;
			if(font != null)
			{
				FontPreviewGadget gadget = new FontPreviewGadget(_module);
				gadget.SetSource(font);
				return gadget;
			}
			else
			{
				return null;
			}
		}
	}

	internal class FontPreviewGadget : Grid, IInspectorPreviewGadget
	{
		private MultiLineTextBox m_EditBox = null;
		private Image m_imagePreview = null;
		private System.DateTime m_previewTexTimestamp;
		private Label m_labelTextureSize = null;
		private Label m_noPreviewLabel = null;
		private Label m_missingFontLabel = null;
		private Button m_regenerate = null;
		private Image m_regenIcon = null;
		private RadioButton m_radioSample = null;
		private RadioButton m_radioPreview = null;
		private GUIBase m_radioPanel = null;
		private GUIBase m_regenPanel = null;

		private bool m_bMissingFont = false;
		/// <summary>
		/// The setter acts only when the value changes. Becoming true forces sample mode, so the
		/// edit box can be disabled and the missing-font label shown. Any change then refreshes
		/// which gadgets are disabled.
		/// </summary>
		private bool MissingFont
		{
			get
			{
				return m_bMissingFont;
			}
			set
			{
				if (value != m_bMissingFont)
				{
					m_bMissingFont = value;
					if (m_bMissingFont)
					{
						m_radioSample.Selected = true;
					}
					UpdatePreviewStateFromRadio();
				}
			}
		}

		private GMFont m_font = null;
		/// <summary>
		/// Stops watching the old font and unbinds it before binding the new one, so events from
		/// the old font no longer reach this gadget. Setting null detaches the current font and
		/// binds nothing.
		/// </summary>
		private GMFont Font
		{
			get
			{
				return m_font;
			}
			set
			{
				if (value != m_font)
				{
					if (m_font != null)
					{
						m_font.StopWatchingForChange(FontChanged);
						m_EditBox?.UnbindModelObject();
					}

					m_font = value;

					if (m_font != null)
					{
						m_EditBox?.BindModelObject(m_font);
						m_font.StartWatchingForChange(FontChanged);
						UpdateFont();
						// Set image path to null to reload texture
						m_imagePreview.ImagePath = null;
						if (m_radioPreview.Selected)
						{
							// The texture is fetched only in preview mode. In sample mode only the
							// regeneration timestamp tooltip is refreshed.
							UpdatePreviewTexture();
						}
						else
						{
							UpdateTextureTimestamp(m_regenIcon);
						}
					}
				}
			}
		}

		/// <summary>
		/// The edit box, the radio group, the no-preview label and the missing-font label are used
		/// without null checks, so the layout must contain them.
		/// </summary>
		public FontPreviewGadget(IInspectorModule _module)
		{
			GridRowLayout = new[] { new GridLayout() };
			GridResizeMode = eGridResizeMode.ResizeGrid;

			GUIBase folder_gadget =
				_module.Package.WindowManager.CreateLayout("InspectorFontPreview")[0] as GUIBase;

			// Main content
			m_EditBox = folder_gadget.FindGadget<MultiLineTextBox>("font_editbox");
			// Might only matter on linux - but forcing DPI to get font size right
			m_EditBox.StyleConfig.DPIOverride = Dpi.UnitScale;

			m_imagePreview = folder_gadget.FindGadget<Image>("image_preview");
			if (m_imagePreview != null)
				m_imagePreview.RequestDisabled = true;
			m_labelTextureSize = folder_gadget.FindGadget<Label>("label_texsize");
			m_noPreviewLabel = folder_gadget.FindGadget<Label>("label_no_preview");
			m_noPreviewLabel.RequestDisabled = true;
			m_missingFontLabel = folder_gadget.FindGadget<Label>("label_missing_font");
			m_missingFontLabel.RequestDisabled = true;
			if (m_labelTextureSize != null)
			{
				m_labelTextureSize.RequestDisabled = true;
				m_labelTextureSize.LocalisationArguments = new string[] { "0", "0" };
			}

			RadioGroup radioGroup = folder_gadget.FindGadget<RadioGroup>("radiogroup_sample_preview");
			m_radioSample = radioGroup.FindGadget<RadioButton>("radio_sample");
			m_radioPreview = radioGroup.FindGadget<RadioButton>("radio_texture");
			radioGroup.OnValueChanged.DoEveryTime((_value) => { UpdatePreviewStateFromRadio(); });
			// This runs before any font is set. Sample mode with MissingFont false never reads
			// Font, and preview mode returns early because Font is null.
			UpdatePreviewStateFromRadio();

			// Regeneration button and info
			// 'Regenerate' button.
			m_regenerate = folder_gadget.FindGadget<Button>("button_regen");
			m_regenIcon = folder_gadget.FindGadget<Image>("img_regenstamp");
			if (m_regenIcon != null)
			{
				m_regenIcon.ToolTipLocalisationArguments = new string[] { "N/A" };
			}
			if(m_regenerate != null)
			{
				m_regenerate.OnButtonClick.DoEveryTime(() =>
				{
					if (Font != null)
					{
						m_regenerate.Deactivated = true;

						// Clearing the flag first means the next assignment always changes its
						// value, even if UpdateFont had already set it to true.
						Font.regenerateBitmap = false;
						Font.regenerateBitmap = true;

						// Capturing the desktop and the font ties the callback to the font that
						// was regenerated, even if the gadget's Font changes before saving
						// finishes.
						int desktop = WindowManager.CurrentDesktopID;
						GMFont regenFont = Font;
						System.DateTime currRegenTime = regenFont.adapter<GMFontAdapter>().LastFontTexRegenTime;
						IDE.SaveSelectedResources(new List<ResourceBase> { regenFont },
							(bool _success, System.Exception _serialiseException) =>
							{
								// Check the regeneration time as we could potentially have failed even if the file
								// datestamp is newer
								if (regenFont.adapter<GMFontAdapter>().LastFontTexRegenTime == currRegenTime)
								{
									_success = false;
								}

								// The save callback can arrive after the gadget is destroyed. Only
								// gadget state is guarded; the result dialog is always shown.
								if (!Destroyed)
								{
									m_regenerate.Deactivated = false;
									UpdateTextureTimestamp(m_regenIcon);
								}
								TextureHelper.ShowRegeneratedFontTextureMessage(_success, desktop, 1, 0, 0,
									"machine.Font Editor.SuccessRegenerateDialog", "machine.Font Editor.FailureRegenerateDialog");
							});
					}
				});
			}

            m_radioPanel = folder_gadget.FindGadget("radio_panel");
            m_regenPanel = folder_gadget.FindGadget("regenerate_panel");

			AddChildGadget(folder_gadget, 0, 0, 1, 1);

			// Removed in Destroy; otherwise saves would keep calling into a destroyed gadget.
			IDE.OnProjectSaved.DoEveryTime(ProjectSaved);
		}

		public override void Destroy()
		{
			Font = null;
			IDE.OnProjectSaved.Remove(ProjectSaved);
			base.Destroy();
		}

		/// <summary>
		/// A save may rebuild the texture, so an open texture preview is refreshed afterwards.
		/// </summary>
		private void ProjectSaved(bool _success, System.Exception _serialiseException)
		{
			if (m_radioPreview.Selected)
			{
				UpdatePreviewTexture();
			}
		}

		/// <summary>
		/// Only properties that change how the sample text looks trigger UpdateFont. All other
		/// property names are ignored.
		/// </summary>
		private void FontChanged(object _sender, string _property)
		{
			GMFont _font = _sender as GMFont;
			if (_font == null) return;

			switch (_property)
			{
				case "italic":
				case "size":
				case "fontName":
				case "bold":
				case "hinting":
				case "glyphOperations":
				case "AntiAlias":
				case "interpreter":
				case "pointRounding":
				case "styleName":
					{
						UpdateFont();
					}
					break;
			}
		}

		private void UpdateFont()
		{
			// The text box may already be torn down when a late change event arrives.
			if(m_EditBox == null || m_EditBox.Destroyed)
			{
				return;
			}

			// Font settings are applied inside a BeginUpdateFont/EndUpdateFont pair. The face
			// descriptor is created once and then refilled from the font each time.
			m_EditBox.BeginUpdateFont();
			if(m_EditBox.FaceDescriptor == null)
			{
				m_EditBox.FaceDescriptor = new FaceOpDescriptor();
			}
			FontHelper.SetFaceDescriptorFromFont(m_EditBox.FaceDescriptor, Font);

			m_EditBox.FontItalic = Font.italic;
			m_EditBox.FontBold = Font.bold;
			m_EditBox.FontSize = Font.size;
			m_EditBox.FontName = Font.fontName;
			// Any nonzero anti-alias mode turns smoothing on; only 0 turns it off.
			m_EditBox.FontAntiAlias = ((int)Font.AntiAlias) > 0;
			m_EditBox.FontStyleName = Font.styleName;
			m_EditBox.EndUpdateFont();

			// Assigning this can switch the pane to sample mode through the MissingFont setter.
			MissingFont = !FontManager.IsFontAvailable(m_font.fontName);

			// Regeneration is blocked when the font cannot produce a bitmap or is not installed.
			m_regenerate.Deactivated = !Font.canGenerateBitmap || MissingFont;

			// We always set regenerate to true as the change is extremely expensive and its seen
			// as 'cheap' in changing a string rather than scheduling a times consuming build.
			// Revisit if necessary
			Font.regenerateBitmap = true;
		}

		/// <summary>
		/// The timestamp arrives through a callback. If no texture file exists, the tooltip shows
		/// "N/A".
		/// </summary>
		private void UpdateTextureTimestamp(GUIBase regenTimestamp)
		{
			if (regenTimestamp == null || Font == null)
				return;
			Font.adapter<GMFontAdapter>().GetFontTextureTimestamp(
				(bool _exists, System.DateTime _timestamp) =>
				{
					if (Destroyed)
						return;
					if (_exists)
						regenTimestamp.ToolTipLocalisationArguments = new string[]
							{ _timestamp.ToString("G", IDE.CurrentUser.Culture) };
					else
						regenTimestamp.ToolTipLocalisationArguments = new string[] { "N/A" };
				}
			);
		}

		/// <summary>
		/// Sample mode disables the texture gadgets. Preview mode disables the text box and the
		/// missing-font label, then loads the texture.
		/// </summary>
		private void UpdatePreviewStateFromRadio()
		{
			// Sample
			if (m_radioSample.Selected)
			{
				m_imagePreview.RequestDisabled = true;
				m_labelTextureSize.RequestDisabled = true;
				m_EditBox.RequestDisabled = MissingFont;

				if (MissingFont)
				{
					m_missingFontLabel.RequestDisabled = false;
					m_missingFontLabel.LocalisationArguments = new string[] { Font.fontName };
				}
				else
				{
					m_missingFontLabel.RequestDisabled = true;
				}
			}
			// Preview
			else
			{
				m_imagePreview.RequestDisabled = false;
				m_EditBox.RequestDisabled = true;
				m_labelTextureSize.RequestDisabled = false;
				m_missingFontLabel.RequestDisabled = true;

				UpdatePreviewTexture();
			}
		}
		/// <summary>
		/// Example: a new path is assigned to the image and shown. If the path is the same but the
		/// stored timestamp is older than the file's, the frame is reloaded. If the path is the
		/// same and the file is not newer, only the labels are toggled and the size is left as it
		/// was.
		/// </summary>
		private void UpdatePreviewTexture()
		{
			if (Font == null)
				return;

			Font.adapter<GMFontAdapter>().GetFontTextureTimestamp(
				(bool _exists, System.DateTime _timestamp) =>
				{
					if (Destroyed)
						return;

					if (!_exists)
					{
						m_regenIcon.ToolTipLocalisationArguments = new string[] { "N/A" };

						m_noPreviewLabel.RequestDisabled = false;
						m_labelTextureSize.RequestDisabled = true;
					}
					else
					{
						bool update = false;
						// Try and load, even if timestamps haven't changed
						string texPath = Font.GetFullFontTexturePath().Expand();
						if (m_imagePreview.ImagePath != texPath)
						{
							m_imagePreview.ImagePath = texPath;
							update = true;
						}
						else if (System.DateTime.Compare(m_previewTexTimestamp, _timestamp) < 0)
						{
							// Reload
							m_imagePreview.ReloadCurrentFrame();
							update = true;
						}
						// Stored on every call, so the next comparison is against the file seen
						// this time.
						m_previewTexTimestamp = _timestamp;

						m_noPreviewLabel.RequestDisabled = true;
						m_labelTextureSize.RequestDisabled = false;
						if (update)
						{
							// Display texture info
							m_regenIcon.ToolTipLocalisationArguments = new string[]
								{ _timestamp.ToLocalTime().ToString("G", IDE.CurrentUser.Culture) };
							TextureRef texRef = m_imagePreview.GetFrameTexture(0);
							m_labelTextureSize.LocalisationArguments = new string[]
								{ texRef.width.ToString(), texRef.height.ToString() };
							// May not have texture loaded yet
							if (!texRef.IsLoaded)
							{
								// If the texture is still loading, the width and height read above
								// may not be the real ones. The size label is corrected once, when
								// the image finishes loading.
								texRef.GetActualTexture().ImageRef.OnLoad.DoOnce((_img) =>
								{
									if (Destroyed)
										return;
									// Just update dimensions
									m_labelTextureSize.LocalisationArguments = new string[]
										{ _img.width.ToString(), _img.height.ToString() };
								});
							}
						}
					}
				}
			);
		}

		/// <summary>
		/// A source that is not a GMFont becomes null, which detaches the current font.
		/// </summary>
		public void SetSource(object _sourceObject)
		{
			GMFont font = _sourceObject as GMFont;
			Font = font;
		}

		private bool mReadOnly = false;
		/// <summary>
		/// Acts only on a change. It disables the mode and regeneration panels and makes the edit
		/// box read-only.
		/// </summary>
		public bool ReadOnly
		{
			get
			{
				return mReadOnly;
			}

			set
			{
				if (value != mReadOnly)
				{
					mReadOnly = value;
					m_radioPanel.RequestDisabled = mReadOnly;
					m_regenPanel.RequestDisabled = mReadOnly;
					m_EditBox.ReadOnly = mReadOnly;
				}
			}
		}
	}
}
