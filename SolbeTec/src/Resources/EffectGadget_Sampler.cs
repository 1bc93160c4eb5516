/*
 * Provides a row gadget for choosing the sprite used by a room-effect property: a fixed-width icon
 * column sits beside a resource button, and the sprite's name is bound to the property "value".
 * Choosing a sprite writes its name as an undoable change and then re-reads the bound value. The
 * re-read updates the label and icon. If the name no longer matches a project sprite and is not
 * the default, the value is reset to the default file name. Both warning dialogs share one static
 * reference across all instances, so a new warning closes the previous one first.
 */
using System.IO;
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Resources
{
	public class EffectGadget_Sampler : Grid
	{
		private Image	m_icon;
		private SolbeTec.GUI.Gadgets.Resources.ResourceButton	m_resButton;

		/// <summary>
		/// The resolved sprite shown by the gadget, or null when the default image is in use.
		/// ApplyToBoundProperty writes its name back.
		/// </summary>
		private GMSprite	m_spriteId;

		/// <summary>
		/// Shared by every instance, so at most one of the two warnings stays open at a time.
		/// </summary>
		public static MessageDialog ms_warningDialog = null;
		public string	DefaultImagePath		{ get; set; }
		public RoomEffectsManager.eEffectType	EffectType	{ get; set; }

		/// <summary>
		/// The first column is 36 DPI pixels wide for the icon, and the button takes the remaining
		/// width. The effect type defaults to Filter until a caller sets it.
		/// </summary>
		public EffectGadget_Sampler()
		{
			// build the gadget
			GridColumnLayout	= new GridLayout[]
									{
										new GridLayout(36.0f, eGridLayoutMode.DpiPixel),
										new GridLayout(1.0f, eGridLayoutMode.RemainderProportion),
									};

			m_icon = new Image()
			{
				Left			= GUIMeasurement.NativePixels(0.0f),
				Right			= GUIMeasurement.DpiPixels(6.0f),
				ImageFlags		= eImageFlags.Centre | eImageFlags.Stretch | eImageFlags.KeepAspectRatio,
			};

			m_resButton = new SolbeTec.GUI.Gadgets.Resources.ResourceButton
			{
				ResourceTypeName		= "GMSprite",
				HasDefault				= false,
				ProvideListItems		= ProvideDefaultItem,
				SelectResourceDelegate	= OnResourceSelected,
			};
			
			Height = GUIMeasurement.DpiPixels(32.0f);

			EffectType = RoomEffectsManager.eEffectType.Filter;

			AddChildGadget(m_icon, 0, 0);
			AddChildGadget(m_resButton, 0, 1);
			BindPropertyName	= "value";
		}

		private void SpawnTexturePageWarningDialog()
		{
			if (ms_warningDialog != null)
				ms_warningDialog.Close(eWindowCloseReason.Cancel);
			ms_warningDialog = MessageDialog.ShowWarning("filter_sprite_texturegroup_warning_title", "filter_sprite_texturegroup_warning");
			if (ms_warningDialog != null)
			{
				// The identity check stops a late destroy event from a replaced dialog from
				// clearing the reference to the newer dialog.
				ms_warningDialog.OnDestroyed.DoEveryTime(_g =>
				{
					if (_g == ms_warningDialog)
					{
						ms_warningDialog = null;
					}
				});
			}
		}

		private void SpawnTextureResetWarningDialog()
		{
			if (ms_warningDialog != null)
				ms_warningDialog.Close(eWindowCloseReason.Cancel);
			ms_warningDialog = MessageDialog.ShowWarning("filter_sprite_texturereset_warning_title", "filter_sprite_texturereset_warning");
			if (ms_warningDialog != null)
			{
				ms_warningDialog.OnDestroyed.DoEveryTime(_g =>
				{
					if (_g == ms_warningDialog)
					{
						ms_warningDialog = null;
					}
				});
			}
		}

		/// <summary>
		/// For Filter effects the choice is checked again by name against the project. A name that
		/// is null or unknown becomes the default file name, and a sprite without For3D only raises
		/// a warning but is still kept. Other effect types store the name as given, including null.
		/// </summary>
		private void OnResourceSelected(ResourceBase _res)
		{
			var sprite = _res as GMSprite;
			var sprName = sprite?.name;
			if (EffectType == RoomEffectsManager.eEffectType.Filter)
			{
				GMSprite sprite2 = null;
				if (sprName != null)
				{
					sprite2 = ProjectInfo.Current.FindResourceByName(sprName) as GMSprite;
				}
				if (sprite2 != null)
				{
					if (!sprite2.For3D)
						SpawnTexturePageWarningDialog();
				}
				else
				{
					// For example, a DefaultImagePath ending in noise.png gives "noise".
					sprName = Path.GetFileNameWithoutExtension(DefaultImagePath);
				}
			}
			
			UndoManager.DoUndoableAction("Effect prop value change", BoundObject, () => SetBoundProperty(sprName));
			// Re-reading right after the write refreshes the label and icon, and it also runs the
			// reset-to-default check in SetFromBoundProperty.
			SetFromBoundProperty(RetrieveBoundProperty());
		}

		/// <summary>
		/// Non-string values and names with no matching sprite fall into the default branch.
		/// </summary>
		protected override void SetFromBoundProperty(object _propertyValue)
		{
			GMSprite tex = null;
			if (_propertyValue is string spriteName)
			{
				tex = ProjectInfo.Current.FindResourceByName(spriteName) as GMSprite;
			}

			if (tex != null)
			{
				m_resButton.LocalisedLabel		= null;
				m_resButton.Label				= tex.name;
				m_icon.ImagePath				= ResourcesHelper.GetResourceIcon(tex);
				m_spriteId						= tex;
			}
			else
			{
				m_resButton.LocalisedLabel		= "RoomEffect_DefaultTexture";

				m_icon.ImagePath				= DefaultImagePath;
				m_spriteId						= null;
				var defaultSprite = Path.GetFileNameWithoutExtension(DefaultImagePath);
				// A null property value never equals the default name, so it is also reset and
				// triggers the warning.
				if (defaultSprite != (string)_propertyValue)
				{
					// If it's not found, revert to default, and warn the user
					SpawnTextureResetWarningDialog();
					// Writing the default back and marking the owning effect layer dirty makes the
					// fallback persist rather than only being shown.
					SetBoundProperty(defaultSprite);
					((((BoundObject as GMEffectProp)?.Owner)?.Owner) as GMREffectLayer)?.SetDirty();
				}
			}
		}


		protected override void ApplyToBoundProperty()
		{
			var propertyName = m_spriteId?.name;
			SetBoundProperty(propertyName);
		}

		/// <summary>
		/// Supplies the single extra list entry that stands for the default image, keyed by
		/// DefaultImagePath and captioned "Default".
		/// </summary>
		private List<ListViewItem> ProvideDefaultItem()
		{
			var defaultItem = new ListViewItem(DefaultImagePath,"Default");
			return new List<ListViewItem>(){defaultItem};
		}
	}
}
