/*
 * Shows the header of an asset's inspector: a type icon and name, an open-editor button, a tags
 * button, a ghost-customisation marker and, for room items and layers with an inherited source, an
 * inherit button. Binding checks whether the target lies in a prefab project and looks up an asset
 * extension for its type. With an extension, icon, type name and editor resource come from it;
 * otherwise IDE asset data supplies the icon and name. Both binding and target changes rerun the
 * setup of the inherit, open-editor and ghost controls from the first invocation target. Prefab
 * targets get a prefab-labelled type, locked name and tags, and an edit button that opens the
 * prefab library.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	internal class InspectorAssetInfoPanel : Grid, IInspectorRootGadget
	{
		private Image m_icon;
		private Button m_editButton;
		private Button m_tagsButton;
		private Label m_typeLabel;
		private GUIBase m_inheritCell;
		private RoomEditor_InheritButton m_inheritButton; // Starts null, used for room editors, 
		private Image m_ghostCustomisedIcon;
		private TextBox m_nameTextbox;
		private bool m_isPrefab;

		private System.Type ResourceType => (BoundInspectable?.InvocationTarget as ResourceBase)?.GetType();

		public bool IsExpanded { get; set; } = true;

		public InspectorAssetInfoPanel()
		{
			StyleName = @"inspector_assetinfo_panel";

			AllowInspectableBinding = true;
			OnLayoutCreated.DoOnce(ThisLayoutCreated);
		}

		private IInspectorAssetExt m_extension;

		protected virtual void ThisLayoutCreated()
		{
			m_icon = this.FindGadget<Image>("type_icon");
			m_editButton = this.FindGadget<Button>("editor_button");
			m_typeLabel = this.FindGadget<Label>("type_label");
			m_tagsButton = this.FindGadget<Button>("tags_button");
			m_inheritCell = this.FindGadget("inherit_cell");
			m_nameTextbox = this.FindGadget<TextBox>("name_textbox");
			
			// Click handlers are attached only when the buttons exist in the layout.
			if (m_editButton != null)
			{
				m_editButton.OnButtonClick.DoEveryTime(OnEditButtonClick);
			}

			if (m_tagsButton != null)
			{
				m_tagsButton.OnButtonClick.DoEveryTime(ShowTagsWindow);
			}

			m_ghostCustomisedIcon = this.FindGadget<Image>(@"ghost_customised_icon");
		}

		private void OnEditButtonClick()
		{
			object targ = InspectableInvocationTargets?.FirstOrDefault();

			// Prefab targets open the prefab library instead of an editor. The package id comes
			// from the project's prefab metadata, or else from the ghost back-link with everything
			// from its last '-' dropped, so "abc-def-1" gives "abc-def".
			if(m_isPrefab)
			{
				ResourceBase res = targ as ResourceBase;
				if(res != null)
				{
					PrefabMetadata prefab = res.project?.mPrefabMetadata;

					string pkgId = "";
					if(prefab != null)
					{
						pkgId = prefab.PackageId;
					}
					else
					{
						string idString = res.ResourceGhostInfo.BackLinkSerialiserFileId.PackageIdAndVersionLink;
						pkgId = idString.Remove(idString.LastIndexOf('-'));
					}

					Plugins.Command.execute("open_prefab_library", pkgId, res);
				}
				
				return;
			}

			if (targ != null)
			{
				ResourceBase res = null;
				// An extension can map the target to the resource to edit; without one, the target
				// itself must be a resource.
				if (m_extension != null)
				{
					res = m_extension.EditorResource(targ);
				}
				else
				{
					res = targ as ResourceBase;
				}
				
				if(res != null)
				{
					// A resource that can't be fully edited opens the prefab library with its
					// project's package id instead; the id is null when the project has no prefab
					// metadata.
					if(res.GetInspectableEditKind() != InspectableEditKind.FullEdit)
					{
						PrefabMetadata prefab = res.project?.mPrefabMetadata;
						Plugins.Command.execute("open_prefab_library", prefab?.PackageId, res);
						return;
					}
					
					List<ResourceBase> editors = new List<ResourceBase>() {res};

					// The extension may change the list of editors, and only the first remaining
					// entry is opened.
					m_extension?.OpenResourceEditors(ref editors);

					ResourceBase primary = editors.FirstOrDefault();
					if (primary != null)
					{
						ResourcesHelper.OpenResourceEditor(primary);
					}
				}
			}
		}
		
		private void ShowTagsWindow()
		{
			ResourceBase res = InspectableInvocationTargets.FirstOrDefault() as ResourceBase;
			// Tags are offered only for a resource with its own directory.
			if (res != null && res.HasOwnDirectory())
			{
				new InspectorTagsWindow(new List<ResourceBase>(1) { res }).ActivateAtMouse(null, true);
			}
		}

		public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
		{
			// Rebinding the same inspectable returns early, so the label and buttons are not
			// reset.
			if (BoundInspectable == _inspectable)
			{
				return;
			}

			base.BindInspectable(_inspectable, _recurse);

			object targetObject = BoundInspectable?.InvocationTarget;

			ResourceBase res = targetObject as ResourceBase;
			
			m_isPrefab = res?.IsInPrefabProject() ?? false;

			// Null when the bound inspectable has no invocation target.
			System.Type type = targetObject?.GetType();
			
			IInspectorAssetExt extension = InspectorAssetExtManager.GetExtension(type);
			
			if (extension != null)
			{
				m_icon.FontImagePath = extension.TypeIcon(targetObject);
				m_typeLabel.Caption = extension.TypeName(targetObject);

				// This sets the edit button's disabled state; SetupOpenEditorButton sets its
				// Deactivated state separately later.
				m_editButton.RequestDisabled = !extension.ShowOpenEditor;
			}
			else
			{
				IDEAssetData ideAsset = type != null ? IDEAssetData.GetData(type.Name) : null;
				if (ideAsset != null)
				{
					string iconPath = ideAsset.fontIcon ?? ideAsset.iconPath;
					string singName = ideAsset.singularName;

					// A prefab project itself is labelled as a prefab collection.
					if (m_isPrefab && targetObject is GMProject)
					{
						singName = "RT_Prefab_Collection";
					}
					
					m_icon.FontImagePath = iconPath;
					m_typeLabel.LocalisationCaption = singName;
				}
			}

			// This is assigned after the lookup even when it is null, which clears any extension
			// left by an earlier bind.
			m_extension = extension;

			bool enableTags = res != null && res.HasOwnDirectory();
			m_tagsButton.Deactivated = !enableTags;

			SetupInheritButton();

			if(m_isPrefab)
			{
				// The type caption set above becomes the argument of the prefab label, so this
				// step must follow the icon and caption setup.
				string prevTypeCaption = m_typeLabel.Caption;
				m_typeLabel.LocalisationCaption = @"Inspector_PrefabArg";
				m_typeLabel.LocalisationArguments = new string[] { prevTypeCaption };
				
				// Prefabkind and Prefabinfo (datafiles) can't have their names changed.
				m_nameTextbox.Deactivated = true;
				
				if (m_tagsButton != null)
				{
					m_tagsButton.Deactivated = true;
				}
			}
			
			SetupOpenEditorButton();

			SetupGhostCustomisationIcon();
		}
		
		private void SetupOpenEditorButton()
		{
			if(m_isPrefab)
			{
				m_editButton.RequestDisabled = false;
				m_editButton.LocalisedLabel = @"Inspector_OpenPrefabCollection";
				return;
			}
			
			// The extension may redirect to another resource, and the button is active only when
			// that resource allows full editing.
			object res = InspectableInvocationTargets?.FirstOrDefault();
				
			if(m_extension != null)
			{
				res = m_extension.EditorResource(res);
			}

			bool showButton = false;
			if (res is ResourceBase rb)
			{
				showButton = rb.GetInspectableEditKind() == InspectableEditKind.FullEdit;
			}

			m_editButton.Deactivated = !showButton;
		}

		private void SetupGhostCustomisationIcon()
		{
			if (m_ghostCustomisedIcon == null)
			{
				return;
			}
			
			object target = InspectableInvocationTargets?.FirstOrDefault();
			ResourceBase res = null;
			// Customisation is checked on the referenced resource for room items, on the track's
			// default resource for inspectables whose resource is a track, and on the target
			// itself otherwise.
			if(target is GMRItem rItem)
			{
				res = rItem.GetReferencedResource();
			}
			else if(target is IInspectable baseLayer)
			{
				if (baseLayer.Resource is GMBaseTrack bTrack)
				{
					res = bTrack.adapter<GMTrackAdapter>().getDefaultResource();
				}
			}
			else
			{
				res = target as ResourceBase;
			}

			bool isCustomised = res != null && ExtensionsForResourceBase.IsGhost(res);

			m_ghostCustomisedIcon.RequestDisabled = !isCustomised;
		}

		public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
		{
			base.SetInspectableTargets(_objects, _recurse);
			
			// Targets can change without a rebind, so the type name is refreshed here; for prefabs
			// it becomes the prefab label's argument instead of replacing the caption.
			if (m_extension != null)
			{
				object targ = InspectableInvocationTargets?.FirstOrDefault();
				if (targ != null)
				{
					string type = m_extension.TypeName(targ);
					if(m_isPrefab)
					{
						m_typeLabel.LocalisationArguments = new string[] { type };
					}
					else
					{
						m_typeLabel.Caption = type;
					}
				}
			}

			// Without an extension, the edit button is re-enabled here.
			m_editButton.RequestDisabled = m_extension != null ? !m_extension.ShowOpenEditor : false;

			SetupInheritButton();
			SetupOpenEditorButton();
			SetupGhostCustomisationIcon();
		}

		private void SetupInheritButton()
		{
			if (m_isPrefab)
			{
				return;
			}

			object targ = InspectableInvocationTargets?.FirstOrDefault();
			m_inheritButton = SetupInheritButton(targ, m_inheritButton, m_inheritCell);
		}

		/// <summary>
		/// Creates the inherit button in _parentCell on first need, then restyles and rebinds it
		/// for an item or layer with an inherited source; otherwise it destroys the button. Callers
		/// must keep the returned reference, which is null when no button remains.
		/// </summary>
		internal static RoomEditor_InheritButton SetupInheritButton(object _target, RoomEditor_InheritButton _inheritButton, GUIBase _parentCell)
		{
			GMRItem item = _target as GMRItem;
			GMRLayer layer = _target as GMRLayer;
			
			GMRItem inheritedItem = item?.inheritedItem;
			GMRLayer inheritedLayer = layer?.inheritedLayer;
			
			// An item with an inherited item takes precedence; the layer branch runs only for
			// other targets.
			if(inheritedItem != null)
			{
				if(_inheritButton == null)
				{
					_inheritButton = new RoomEditor_InheritButton();
					
					_parentCell.AddChildGadget(_inheritButton);
				}
				_inheritButton.StyleName = @"ins_inherit_button";
				_inheritButton.BindModelObject(item);
			}
			else if(inheritedLayer != null)
			{
				if (_inheritButton == null)
				{
					_inheritButton = new RoomEditor_InheritButton();
				
					_parentCell.AddChildGadget(_inheritButton);
				}
				_inheritButton.StyleName = @"ins_layer_inherit_button";
				_inheritButton.BindModelObject(layer);
			}
			else
			{
				if (_inheritButton != null)
				{
					_inheritButton.Destroy();
				}
				_inheritButton = null;
			}

			return _inheritButton;
		}

		public bool IsNameGadget(GUIBase _gadget)
		{
			return false;
		}

		public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
		{
			
		}
		
		public void SetNameAndTooltip(string _name, string _tooltip)
		{
			
		}
	}
}
