/*
 * Lets the user edit a prefab export's display name, description, thumbnail image and dependency
 * list in a dialog built from the "prefab_export_metadata_editor" layout. Export fills the
 * controls from the metadata. Edits stay in the controls until Apply writes them back and copies
 * any newly chosen image over the original thumbnail file. ChangesMade compares the controls with
 * the metadata to tell whether there is anything to apply. ReadOnlyMode locks the text fields and
 * image button and removes the dependency widgets for good.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Xml;

using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Gadgets.Explorer;

using static SolbeTec.Graphics.Scene;

namespace SolbeTec.GUI.Gadgets.Prefabs
{
	public class PrefabExportMetadataEditorGadget : BasePrefabDialogGadget, IGadget
	{
		private bool m_readOnlyMode = false;
		
		
		/// <summary>
		/// Thumbnail path as last assigned. Apply copies a newly picked image onto this path and
		/// compares the shown image against it to tell whether a new one was picked.
		/// </summary>
		private string m_initialIconPath;
		private string m_thumbnailImageFilePath;
		
		private PrefabExportMetadata m_prefabExportMetadata;
		private TextBox m_textbox_display_name;
		private TextBox m_textbox_description;
		private CachedResourceImage m_cachedimage_icon;
		private Button m_change_image_button;
		
		private Label m_dependency_label;
		private TableListBox m_listbox_dependencies;
		private Button m_dependency_add;
		private Button m_dependency_remove;
		private Grid m_grid;
		
		/// <summary>
		/// Set when a row is added or removed. Apply rewrites Dependencies only when it is set, and
		/// ChangesMade reports it.
		/// </summary>
		private bool m_dependencies_changed;

		public PrefabExportMetadataEditorGadget()
		{
			var content = LayoutManager.CreateLayout("prefab_export_metadata_editor")[0] as GUIBase;
			m_textbox_display_name = content.FindGadget<TextBox>("textbox_display_name");
			m_textbox_description = content.FindGadget<TextBox>("textbox_description");
			m_cachedimage_icon = content.FindGadget<CachedResourceImage>("cachedimage_icon");
			m_change_image_button = content.FindGadget<Button>("change_image_button");
			
			m_listbox_dependencies = content.FindGadget<TableListBox>("listbox_dependencies");
			m_dependency_add = content.FindGadget<Button>("dependency_add");
			m_dependency_remove = content.FindGadget<Button>("dependency_remove");
			m_dependency_label= content.FindGadget<Label>("dependencies_label");

			m_grid = content.FindGadget<Grid>("grid");
			
			ButtonOK = content.FindGadget<Button>("ok_button");
			ButtonCancel = content.FindGadget<Button>("cancel_button");

			// The dependency buttons are hooked up with null-conditional calls, so a layout
			// without them still loads.
			m_change_image_button.OnButtonClick.DoEveryTime(ChangeIconUnlessReadOnly);
			m_dependency_add?.OnButtonClick.DoEveryTime(AddDependency);
			m_dependency_remove?.OnButtonClick.DoEveryTime(RemoveDependency);

			m_cachedimage_icon.IconPathGetter = null;
			m_cachedimage_icon.ImageFlags = eImageStretchAndAlignment.CentrePreservingAspect;
			// Clicking the image itself opens the same picker as the button.
			m_cachedimage_icon.OnMouseDown.DoEveryTime((x, y, b) => { ChangeIconUnlessReadOnly(); });
			
			AddChildGadget(content);
		}

		/// <summary>
		/// A null value is stored but leaves the controls showing their previous contents.
		/// Dependency rows are rebuilt from scratch, one full-width label per name, and skipped
		/// once read-only mode has destroyed the list box.
		/// </summary>
		public PrefabExportMetadata Export
		{
			get => m_prefabExportMetadata;
			set
			{
				m_prefabExportMetadata = value;
				
				if (m_prefabExportMetadata != null)
				{
					m_textbox_display_name.Text = m_prefabExportMetadata.DisplayName;
					m_textbox_description.Text = m_prefabExportMetadata.Description;

					if (m_listbox_dependencies != null)
					{
						m_listbox_dependencies.MultiSelect = true;
						m_listbox_dependencies.RemoveAllListItems(false);
						
						if (m_prefabExportMetadata.Dependencies != null)
						{
							foreach (var item in m_prefabExportMetadata.Dependencies)
							{
								var label = new Label(item);
								
								GUIBase[] gadgetRow = { label };
								GridLayout[] gadgetRowLayout = { new GridLayout(100, eGridLayoutMode.Percentage) };
								m_listbox_dependencies.AddRow(gadgetRow, gadgetRowLayout);
							}	
						}
					}
					
					UpdateImageOrIconFromProperties();
				}
			}
		}

		/// <summary>
		/// Setting this also resets the copy destination used by Apply, so it must be set before
		/// the user picks a new image.
		/// </summary>
		public string ThumbnailImageFilePath
		{
			get => m_thumbnailImageFilePath;
			set
			{
				m_thumbnailImageFilePath = value;
				m_initialIconPath = m_thumbnailImageFilePath;
				UpdateImageOrIconFromProperties();
			}
		}

		/// <summary>
		/// Order of preference: an existing thumbnail file, then the font icon for the export's
		/// resource type, then an empty image. A path that is set but missing on disk falls through
		/// to the icon.
		/// </summary>
		private void UpdateImageOrIconFromProperties()
		{
			if (!string.IsNullOrWhiteSpace(m_thumbnailImageFilePath) && FileIO.CheckFileExists(m_thumbnailImageFilePath))
			{
				m_cachedimage_icon.ShowFileImage(m_thumbnailImageFilePath);
			}
			else if (m_prefabExportMetadata != null)
			{
				var assetData = m_prefabExportMetadata.ResourceType != null ? IDEAssetData.GetData(m_prefabExportMetadata.ResourceType) : null;

				if (assetData != null)
				{
					m_cachedimage_icon.ShowIcon(assetData.fontIcon);
				}
				else
				{
					m_cachedimage_icon.Clear();
				}
			}
			else
			{
				m_cachedimage_icon.Clear();
			}
		}
		
		public string FileBrowserDefaultLocation { get; set; }

		/// <summary>
		/// Only the switch to true tears anything down: the dependency widgets are destroyed, their
		/// fields are nulled and grid row 3 collapses to zero pixels. Switching back to false
		/// re-enables the text fields and image button but does not restore the dependency section.
		/// </summary>
		public bool ReadOnlyMode
		{
			get => m_readOnlyMode;
			set
			{
				if (value != m_readOnlyMode)
				{
					m_readOnlyMode = value;
					
					m_textbox_display_name.ReadOnly = value;
					m_textbox_description.ReadOnly = value;
					m_change_image_button.Deactivated = value;

					if (value)
					{
						if (m_dependency_add != null)
						{
							m_dependency_add.Destroy();
							m_dependency_add = null;
						}
						if (m_dependency_remove != null)
						{
							m_dependency_remove.Destroy();
							m_dependency_remove = null;
						}
						if (m_listbox_dependencies != null)
						{
							m_listbox_dependencies.Destroy();
							m_listbox_dependencies = null;
						}
						if (m_dependency_label != null)
						{
							m_dependency_label.Destroy();
							m_dependency_label = null;
						}

						if (m_grid != null)
						{
							m_grid.GridRowLayout[3] = new GridLayout(0, eGridLayoutMode.Pixel);
						}

					}
				}
			}
		}


		/// <summary>
		/// Requires Export to be set, since it dereferences it. The image check compares the stored
		/// image file name with the file the image control now shows.
		/// </summary>
		public override bool ChangesMade()
		{
			return m_prefabExportMetadata.DisplayName != m_textbox_display_name.Text
				    || m_prefabExportMetadata.Description != m_textbox_description.Text
				    || m_prefabExportMetadata.ImageFileName != m_cachedimage_icon.ImageFilePath
				    || m_dependencies_changed;
		}


		/// <summary>
		/// Read-only mode writes nothing. Dependencies are rebuilt from each row's label caption,
		/// in row order. The image copy runs even when Export is null, with the project file
		/// watcher paused around it. On success the cached texture for that path is ejected unless
		/// pinned; on failure an error dialog is shown.
		/// </summary>
		public override void Apply()
		{
			if (m_readOnlyMode)
			{
				return;
			}
			
			if (m_prefabExportMetadata != null)
			{
				m_prefabExportMetadata.DisplayName = m_textbox_display_name.Text;
				m_prefabExportMetadata.Description = m_textbox_description.Text;

				if (m_dependencies_changed)
				{
					m_prefabExportMetadata.Dependencies = m_listbox_dependencies.Items
						.Select(_x => ((_x as TableRow).GetGadget(0) as Label).Caption).ToList();
				}
			}

			if (!string.IsNullOrEmpty(m_cachedimage_icon.ImageFilePath) && m_cachedimage_icon.ImageFilePath != m_initialIconPath)
			{
				ProjectInfo.PauseFileWatcherAndDo(() =>
				{
					if (FileIO.CopyFile(m_cachedimage_icon.ImageFilePath, m_initialIconPath))
					{
						CachedTextureManager.EjectIfNotPinned(m_initialIconPath);
					}
					else
					{
						MessageDialog.ShowError("PrefabMetadataEditor_ImageFileCopyFailed");
					}
				});
			}
		}

		private string ImageFilePath => m_cachedimage_icon.ImageFilePath;

		/// <summary>
		/// Does nothing unless FileBrowserDefaultLocation is set. The dialog opens in that folder
		/// after macro expansion and accepts one .png file. The chosen file must exist and
		/// TelvoTia.FromFilename must return non-null before it is shown, and the layout is dirtied
		/// once after the next layout pass. Dialog errors are ignored. The image is only displayed
		/// here; Apply does the copy.
		/// </summary>
		private void ChangeIconUnlessReadOnly()
		{
			if (m_readOnlyMode)
			{
				return;
			}

			if (!string.IsNullOrEmpty(FileBrowserDefaultLocation))
			{
				var fileDialog = FileSystem.OpenFileDialog();
				var fileMask = Language.GetString("PrefabMetadataEditor_FileMask");

				fileDialog.SelectFolder = false;
				fileDialog.Filters.Add(new System.Tuple<string, string>(fileMask, "*.png"));
				fileDialog.MultiSelect = false;
				fileDialog.InitialDirectory = FileSystem.PlatformSafePath(MacroExpansion.Expand(FileBrowserDefaultLocation));
				fileDialog.AppsAsFolder = false;

				fileDialog.ShowDialog( (_fileResult, _state) =>
				{
					string fileResult = _fileResult as string;
				
					if (FileIO.CheckFileExists(fileResult))
					{
						var newImage = TelvoTia.FromFilename(fileResult);
					
						if (newImage != null)
						{
							m_cachedimage_icon.ShowFileImage(fileResult);
							WindowManager.OnPostLayout.DoOnce(() =>
							{
								DirtyLayout();
							});
						}
						else
						{
							MessageDialog.ShowError("PrefabMetadataEditor_BadImageFile");
						}
					}
					else
					{
						MessageDialog.ShowError("FileError_NotFound");
					}
				},
				(_error, _message, _state) =>
				{
					// No-op
				});
			}
		}
		
		/// <summary>
		/// Opens an asset explorer at the pointer listing resources of the types below, with no New
		/// or None entries. A picked resource is added by name unless a row with that caption
		/// already exists. A duplicate pick is ignored and does not mark the list changed.
		/// </summary>
		private void AddDependency()
		{
			if (m_readOnlyMode)
			{
				return;
			}
			
			var assetExplorer = new AssetExplorer(null, "PrefabMetadataEditor_AddDependency", null, null);
			assetExplorer.FocusParent = this;
			assetExplorer.OnItemSelected.DoEveryTime((ListViewItem _item) =>
			{
				string resName = (_item.Tag as ResourceBase).name;
				var existingLabel = m_listbox_dependencies.Items.FirstOrDefault(_x => ((_x as TableRow).GetGadget(0) as Label).Caption == resName);

				if (existingLabel == null)
				{
					var label = new Label(resName);

					GUIBase[] gadgetRow = { label };
					GridLayout[] gadgetRowLayout = { new GridLayout(100, eGridLayoutMode.Percentage) };
					m_listbox_dependencies.AddRow(gadgetRow, gadgetRowLayout);
				
					m_dependencies_changed = true;	
				}
				
			});
			var addDependenciesResourceListViewParams = new ResourceListViewParams(
				null, 
				new[] { typeof(GMAnimCurve), typeof(GMExtension), typeof(GMFont), typeof(GMNotes), typeof(GMObject), typeof(GMIncludedFile), typeof(GMParticleSystem), typeof(GMPath),
					typeof(GMRoom), typeof(GMScript), typeof(GMSequence), typeof(GMShader), typeof(GMSound), typeof(GMSprite), typeof(GMTileSet), typeof(GMTimeline) })
			{
				AddNew = false,
				AddNone = false
			};
			var items = ResourcesHelper.BuildResourceListView(addDependenciesResourceListViewParams, null);

			foreach (var item in items)
			{
				assetExplorer.AddChildGadget(item);
			}	
			
			assetExplorer.ActivateAtMouse();
		}
		
		/// <summary>
		/// Marks the list changed only when selected rows were actually removed.
		/// </summary>
		private void RemoveDependency()
		{
			if (m_readOnlyMode)
			{
				return;
			}
			
			if (m_listbox_dependencies.GadgetSelections.Any())
			{
				m_listbox_dependencies.RemoveSelectedRows();
				m_dependencies_changed = true;
			}
		}
		
		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad<PrefabExportMetadataEditorGadget>(this, _node);
		}

		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout<PrefabExportMetadataEditorGadget>(this, _node, _instance);
		}

		/// <summary>
		/// Writes this gadget's own node first, then its contents under that node, and returns the
		/// node.
		/// </summary>
		public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			XmlElement node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
			LayoutManager.SaveContents(this, node, _parentDocument);
			return node;
		}
	}
}
