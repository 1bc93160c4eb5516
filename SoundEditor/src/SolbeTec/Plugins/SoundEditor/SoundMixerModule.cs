/*
 * Runs the sound mixer window: a row of group columns, each a stack of per-sound controls that own
 * a SoundInstance, with a link column between neighbouring groups and an add-group column at the
 * end. Initialise chooses what to open from the IDE parameters (a saved layout node, a bookmark or
 * a list of resources), and OpenSoundMixer builds the window once, after which UpdateMixerLinks
 * keeps a link column between each pair of groups. m_sounds ties each sound id to its controls and
 * playback instances, m_linkedGroups ties each link button to the group gadgets it joins, and
 * m_groupCount sets the window's minimum width. SaveLayout/RestoreLayout and
 * SetBookmark/GetBookmark write and rebuild the same columns-of-sound-names structure, Tick keeps
 * playback sliders moving, and OnDestroyed stops all sounds and unhooks the window and project
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using SolbeTec.Sound;
using SolbeTec.FileAPI;

using Core.CoreOS.FileAPI;

using FileError = Core.CoreOS.FileAPI.FileError;
using yySoundAsset = SolbeTec.Resources.GMSound;   // avoids a class name clash
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.SoundEditor
{
	[global::CorePlugins.Attributes.Module("Sound Mixer", "Allows you to adjust volumes of many sounds at once")]
	internal class SoundMixerModule: IProvideIDE, IDisposable, IResourceEditor
	{
		/// <summary>
		/// Minimum pixel widths used by ResizeMixerWindow; each field starts at its coded default
		/// and is replaced by the entry of the same name in the "soundmixer_minimum_widths" style
		/// dictionary when that entry exists.
		/// </summary>
		private sealed class MinimumWidths
		{
			[CSS("minimum_group_size", "Minimum size of each group")]
			public static int MINIMUM_GROUP_SIZE = 316;

			[CSS("minimum_link_size", "Minimum size of each link segment")]
			public static int MINIMUM_LINK_SIZE = 24;

			[CSS("minimum_add_button_size", "Minimum size of the add button area")]
			public static int MINIMUM_ADD_BUTTON_SIZE = 64;

			[CSS("margin", "Size of margin between each gadget")]
			public static int MARGIN = 12;

			/// <summary>
			/// Runs once, before the first use of any field. Entries with other names are ignored;
			/// each value is cast to string and read with int.Parse, so a value that is not a whole
			/// number makes int.Parse throw and the class fails to initialise.
			/// </summary>
			static MinimumWidths()
			{
				IReadOnlyList<StyleManager.StyleValue> minSizes = StyleManager.GetStyleDictionary("soundmixer_minimum_widths");

				foreach (StyleManager.StyleValue sv in minSizes)
				{
					switch (sv.Name)
					{
						case "minimum_group_size": MINIMUM_GROUP_SIZE = int.Parse((string)sv.Value); break;
						case "minimum_link_size": MINIMUM_LINK_SIZE = int.Parse((string)sv.Value); break;
						case "minimum_add_button_size": MINIMUM_ADD_BUTTON_SIZE = int.Parse((string)sv.Value); break;
						case "margin": MARGIN = int.Parse((string)sv.Value); break;
						default: break;
					}
				}
			}
		}

		/*
		 * Public Members
		 */
		public IReadOnlyList<ResourceBase> GetResourceIds()
		{
			// The mixer edits no single resource, so it reports an empty list of resource ids.
			return new ResourceBase[0];
		}

		public string OpenCommand
		{
			get { return "open_sound_mixer"; }
		}

		public ModulePackage Package
		{
			get
			{
				return m_ide;
			}
		}

		/*
		 * Private Members
		 */
		#region Private Member Functions
		private int m_groupCount;
		/// <summary>
		/// At most one too-many-groups warning is kept: a new one closes the previous one, and the
		/// reference is cleared when the dialog starts closing.
		/// </summary>
		private MessageDialog m_tooManyGroupsWarning;

		/// <summary>
		/// Set by Initialise; window, layout and focus calls go through its WindowManager, and
		/// Package hands it back.
		/// </summary>
		private ModulePackage m_ide;
		/// <summary>The group buttons' shortcuts (RegisterShortcuts), dropped on Dispose.</summary>
		private readonly List<Shortcut> m_shortcuts = new List<Shortcut>();

		/// <summary>
		/// Key of this mixer in OpenSoundMixers, made when the window is built; it is written into
		/// saved layouts and bookmarks so a bookmark can find the mixer that made it.
		/// </summary>
		private Guid m_id;
		private Window m_editorWindow;

		private static MinimumWidths MinWidths;
		private Image m_dropTargetIndicator;

		/// <summary>
		/// Icon paths double as state: the play, mute and expand handlers test whether the current
		/// icon contains one of these file names to decide what a click does.
		/// </summary>
		private static string PlayButtonImage = "SoundEditor/icon_IDE_play.png";
		private static string PauseButtonImage = "SoundEditor/icon_IDE_pause.png";
		private static string VolumeButtonImage = "SoundEditor/icon_IDE_volume.png";
		private static string MuteButtonImage = "SoundEditor/icon_IDE_mute.png";
		private static string ExpandDownButtonImage = "SoundMixer/expand_down.png";
		private static string ExpandUpButtonImage = "SoundMixer/expand_up.png";

		/// <summary>
		/// Style names swapped between the inactive and active looks of control title bars, control
		/// boxes, group boxes and group volume boxes.
		/// </summary>
		private static string InactiveMixerTitle = "soundmixer_control_title_bar";
		private static string ActiveMixerTitle = "soundmixer_control_title_bar_active";

		private static string InactiveMixerControl = "soundmixer_control_group_box";
		private static string ActiveMixerControl = "soundmixer_control_group_box_active";

		private static string InactiveMixerGroup = "soundmixer_group_box";
		private static string ActiveMixerGroup = "soundmixer_group_box_active";

		private static string InactiveMixerGroupBoxVolume = "soundmixer_group_volume_box";
		private static string ActiveMixerGroupBoxVolume = "soundmixer_group_volume_box_active";

		/// <summary>
		/// Cap on groups in one window, checked by the add-group button and by AddSoundsToColumns
		/// before m_groupCount is raised.
		/// </summary>
		private static int MAX_GROUPS_PER_WINDOW = 10;

		/// <summary>
		/// Mixers with a built window, by m_id; OpenSoundMixer adds the entry and OnDestroyed
		/// removes it, and GetBookmark uses it to focus a mixer that is already open instead of
		/// opening a second one.
		/// </summary>
		private static Dictionary<Guid, SoundMixerModule> OpenSoundMixers = new Dictionary<Guid, SoundMixerModule>();

		/// <summary>
		/// One entry per link button between two neighbouring groups, created unlinked and rebuilt
		/// by UpdateMixerLinks whenever the groups on either side change.
		/// </summary>
		private Dictionary<Button, LinkControlInfo> m_linkedGroups = new Dictionary<Button, LinkControlInfo>();
		/// <summary>
		/// Sentinel tags that tell drag sources apart by reference: a control's title bar carries
		/// m_mixerTag and a group's volume box carries m_groupTag, which the column and grid drop
		/// handlers compare against Tag.
		/// </summary>
		private static object m_mixerTag = new object();
		private static object m_groupTag = new object();

		/// <summary>
		/// Shared by every mixer, so a missing audio device raises one warning at a time: while it
		/// is open, further attempts only refocus it, and its destroy handler clears the field so
		/// the next attempt shows a new one.
		/// </summary>
		private static MessageDialog ms_deviceErrorDialog = null;
		private void DisplayDeviceErrorDialog()
		{
			if (ms_deviceErrorDialog != null)
			{
				m_ide.WindowManager.SetFocus(ms_deviceErrorDialog);
				return;
			}

			ms_deviceErrorDialog = MessageDialog.ShowWarning("SoundEditor_NoDeviceWarningTitle", "SoundEditor_NoDeviceWarning", null, true);
			if (ms_deviceErrorDialog != null)
			{
				ms_deviceErrorDialog.OnDestroyed += (GUIBase _g) =>
				{
					ms_deviceErrorDialog = null;
				};
			}
		}

		/// <summary>
		/// The parameters decide what opens: null Params leaves the module idle; an XmlNode defers
		/// opening until the IDE finishes restoring its layout; a SoundMixerBookmark goes through
		/// GetBookmark; any other first parameter must be a list of resources, of which only sounds
		/// are kept. An empty Params array opens the window with one empty group. A TabItem as
		/// third parameter picks the workspace, otherwise the current workspace is used.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;

			if (m_ide.Params == null)
				return;

			List<IdReference> sounds = new List<IdReference>();

			// Built here, before the branches that return early, because the column render
			// handlers draw it and OnDestroyed destroys it.
			List<IGadget> layout = m_ide.WindowManager.CreateLayout("DropTargetIndicator");
			m_dropTargetIndicator = layout[0] as Image;

			if (m_ide.Params.Length > 0)
			{
				// Get Project Layout parameter
				if (m_ide.Params[0] is XmlNode)
				{
					XmlNode layoutNode = m_ide.Params[0] as XmlNode;
					LoadProjectLayout(layoutNode);
					return;
				}
				// Get Bookmark parameter
				else if (m_ide.Params[0] is SoundMixerBookmark)
				{
					SoundMixerBookmark bookmark = m_ide.Params[0] as SoundMixerBookmark;
					GetBookmark(bookmark);
					return;
				}
				else
				{
					// Get Sounds parameter
					// The sound editor and asset menus hand over a list of the sounds themselves.
					IReadOnlyList<ResourceBase> incoming = m_ide.Params[0] as IReadOnlyList<ResourceBase>;
					// A first parameter that is neither a layout node, a bookmark nor a resource
					// list deactivates the module without opening a window.
					if (incoming == null)
					{
						PluginManager.ResourceEditorManager.DeactivateModule(typeof(SoundMixerModule), this);
						return;
					}

					for (int i = 0; i < incoming.Count; i++)
					{
						// Resources other than sounds (yySoundAsset is GMSound) are skipped, so a
						// list with no sounds still opens a mixer with one empty group.
						if (incoming[i] is yySoundAsset)
						{
							sounds.Add(incoming[i].id);
						}
					}
				}
			}

			// Created here for the plain sounds path; the layout path returns above while it is
			// still null, which RestoreLayout needs in order to rebuild.
			if (m_sounds == null)
				m_sounds = new Dictionary<IdReference, List<SoundMixerInfo>>();

            TabItem workspaceTab = m_ide.Params.Length > 2 ? m_ide.Params[2] as TabItem : null;
			if (workspaceTab == null)
			{
				workspaceTab = m_ide.WindowManager.CurrentWorkspace;
			}

            OpenSoundMixer(workspaceTab, sounds);
		}

		/// <summary>
		/// Builds the window only while this module has none; a later call just focuses and pans to
		/// the existing window and returns it. The content comes from the first of _layoutNode,
		/// _bookmark and _sounds that is given, and _chainInfo restores the sound players saved
		/// with a layout.
		/// </summary>
		private Window OpenSoundMixer(TabItem _workspace, List<IdReference> _sounds, WorkspaceChainInfo _chainInfo = null, XmlNode _layoutNode = null, SoundMixerBookmark _bookmark = null)
		{
			if (m_editorWindow == null)
			{
				List<IGadget> layout = m_ide.WindowManager.CreateLayout("SoundMixer");
				// The SoundMixer layout must produce exactly one Window; anything else throws
				// before the mixer is registered in OpenSoundMixers.
				if (layout == null || layout.Count != 1 || !(layout[0] is Window))
					throw new Exception();

				// Registered before any content is added, because the bookmark path below compares
				// bookmark ids with m_id.
				m_id = Guid.NewGuid();
				OpenSoundMixers.Add(m_id, this);

				m_editorWindow = layout[0] as Window;

				if (MinWidths == null)
				{
					MinWidths = new MinimumWidths();
				}

				Grid mixerGrid = SetupMixerGrid();

				if (_layoutNode != null)
				{
					RestoreLayout(_layoutNode);
				}
				else if (_bookmark != null)
				{
					// Stamping the bookmark with this mixer's id makes GetBookmark take its
					// rebuild branch instead of looking for another open mixer.
					_bookmark._mixerId = m_id;
					GetBookmark(_bookmark);
				}
				else if (_sounds != null)
				{
					AddSoundsToColumns(mixerGrid, _sounds);
					ResizeMixerWindow();
				}

				// When nothing above added a group (a layout or bookmark with no columns, or no
				// content given), one empty group is added and counted so the window opens with a
				// group to drop sounds into.
				if (m_groupCount == 0)
				{
					List<IdReference> tempCol = new List<IdReference>();
					AddSoundsToColumns(mixerGrid, tempCol);
					ResizeMixerWindow();
				}

				// The window has to be a chain root before FindParentChain below can find the
				// chain to restore the saved sound players into.
				m_ide.WindowManager.AddChainRoot(m_editorWindow, _workspace);

				// Close begin, close complete and destroy all lead to the same teardown;
				// OnDestroyed unsubscribes all three and nulls the window, so the first one to
				// fire does the work.
				m_editorWindow.OnCloseBegin += OnCloseWindow;
				m_editorWindow.OnCloseComplete += OnCloseWindow;
				m_editorWindow.OnDestroyed += OnDestroyed;

				// Restore all the sound players
				if (_chainInfo != null)
				{
					WorkspaceChain chain = m_ide.WindowManager.FindParentChain(m_editorWindow);
					chain.RestoreWorkspaceChainInfo(_chainInfo);
				}

				Button addGroupButton = m_editorWindow.FindGadget<Button>("add_group");
				// The counter is raised before AddNewGroup, whose ResizeMixerWindow sizes the
				// window from m_groupCount; at the cap a new warning replaces any one already
				// open.
				addGroupButton.OnButtonClick += () =>
				{
					if (m_groupCount < MAX_GROUPS_PER_WINDOW)
					{
						++m_groupCount;
						AddNewGroup();
					}
					else
					{
						if (m_tooManyGroupsWarning != null)
						{
							m_tooManyGroupsWarning.Close(eWindowCloseReason.Cancel);
						}

						m_tooManyGroupsWarning = MessageDialog.ShowWarning("SoundMixer_TooManyGroupsTitle", "SoundMixer_TooManyGroups", null, true);
						m_tooManyGroupsWarning.OnCloseBegin += () =>
						{
							m_tooManyGroupsWarning = null;
						};
					}
				};

				ProjectLayout.RegisterForSave(m_editorWindow, this, SaveLayout, OpenCommand);
				Command.execute("register_bookmark_type", this, "open_sound_mixer");

				GMProject project = ProjectManager.Current;
				if (project != null)
				{
					// Adding or removing an audio group changes the choices of each group's combo
					// box; the handler ignores other resource types.
					project.OnResourceAdded += Project_OnResourceAddedRemoved;
					project.OnResourceRemoved += Project_OnResourceAddedRemoved;
				}
			}

			// Runs on every call, so asking for an already built mixer brings it into view.
			m_ide.WindowManager.SetFocus(m_editorWindow);
			m_ide.WindowManager.PanToGadget(m_editorWindow);

			return m_editorWindow;
		}

		private void Project_OnResourceAddedRemoved(ResourceBase _res)
		{
			if (_res is GMAudioGroup)
			{
				OnAudioGroupsChanged();
			}
		}

		/// <summary>
		/// Makes the mixer grid accept a group dragged by its volume box and move it: the group's
		/// sounds are collected, its column and one neighbouring link column are removed, and a new
		/// group is built at the drop position holding those sounds.
		/// </summary>
		protected Grid SetupMixerGrid()
		{
			Grid mixerGrid = m_editorWindow.FindGadget<Grid>("mixer_grid");
			mixerGrid.SplitterThickness = GUIMeasurement.DpiPixels(2);

			mixerGrid.OnPreviewDropTarget += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				// Only a drag whose first gadget is a group volume box (tagged m_groupTag) targets
				// the grid; sound controls and tree items are left to the column handlers.
				if (_dragGadgets[0] is Group && _dragGadgets[0].Tag == m_groupTag)
				{
					return mixerGrid;
				}

				return null;
			};

			mixerGrid.OnWillAcceptDragGadget += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				if (_dragGadgets[0] is Group && _dragGadgets[0].Tag == m_groupTag)
				{
					return true;
				}

				return false;
			};

			mixerGrid.OnGadgetDropped += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				if (_dragGadgets[0] is Group && _dragGadgets[0].Tag == m_groupTag)
				{
					// The volume box's focus parent is the whole group gadget, which is what the
					// grid cells contain.
					GUIBase draggedObj = _dragGadgets[0].FocusParent;
					int numGridCells = mixerGrid.GridCells.Count;
					int dropIndex = mixerGrid.GridCells.Count;
					// Finds the first group cell whose right edge lies beyond the mouse, and gives
					// up when that is the dragged group itself. Over the add-button cell no group
					// cell matches, so dropIndex stays GridCells.Count, the step below lowers it
					// to Count - 1, and the add-button check refuses the drop.
					for (int i = 0; i < numGridCells; i++)
					{
						GUIBase mixerGroup = mixerGrid.GridCells[i].FindGadget<GUIBase>("soundmixer_group");

						if (mixerGroup != null && _mousex < (mixerGrid.GridCells[i].RelativeContentRect.x + mixerGrid.GridCells[i].RelativeContentRect.w))
						{
							dropIndex = i;

							if (mixerGroup == draggedObj)
							{
								return;
							}

							break;
						}
					}

					if (dropIndex > 0) --dropIndex;

					// Don't allow drop on plus button
					if (dropIndex >= mixerGrid.GridCells.Count - 1)
					{
						return;
					}

					// When we drop in a valid position clear all links the
					// group being moved is part of
					for (int i = 0; i < m_linkedGroups.Count; ++i)
					{
						if (draggedObj == m_linkedGroups.ElementAt(i).Value.leftLinkedGroup || draggedObj == m_linkedGroups.ElementAt(i).Value.rightLinkedGroup)
						{
							RemoveLink(mixerGrid, m_linkedGroups.Keys.ElementAt(i));
							--i; // Decrement this as the above method calls Dictionary::Remove
						}
					}

					// Collect all the sound references in the mix group so we can move them to the new column
					List<IdReference> soundsToMove = new List<IdReference>();
					List<GUIBase> soundControls = new List<GUIBase>();

					// Each sound control is a Grid tagged with its MixerControlInfo; the volume
					// box carries m_groupTag instead, so the as-cast below passes it over.
					draggedObj.FindGadgets(typeof(Grid), soundControls);

					for (int i = 0; i < soundControls.Count; ++i)
					{
						Grid soundControl = soundControls[i] as Grid;
						if (soundControl != null && soundControl.Tag != null)
						{
							MixerControlInfo ctrlInfo = soundControl.Tag as MixerControlInfo;
						    if (ctrlInfo != null)
						        soundsToMove.Add(ctrlInfo.sound);
						}
					}

					numGridCells = mixerGrid.GridCells.Count;
					// Removes the group's column and one link column beside it: the one on its
					// left, or, for the first column, the one that shifts into index i after the
					// first removal. With two cells or fewer (this group and the add button) only
					// the group column goes.
					for (int i = 0; i < numGridCells; i++)
					{
						if (mixerGrid.GridCells[i].ChildGadgets.Contains(draggedObj))
						{
							// Remove the old column
							mixerGrid.RemoveColumn(i);

							// Remove the old split column if needed
							if (i > 0)
							{
								mixerGrid.RemoveColumn(i - 1);
								break;
							}
							else
							{
								// We've got no mixer grid cells left....
								if (numGridCells <= 2)
								{
									break;
								}

								mixerGrid.RemoveColumn(i);
								break;
							}
						}
					}

					// m_groupCount is left as it is, as one group went and one is added; new
					// controls, each with its own new SoundInstance, are built for the collected
					// sounds.
					GUIBase newColumn = AddNewGroup(dropIndex);
					AddSoundsToColumn(newColumn, soundsToMove, -1);
				}
			};

			return mixerGrid;
		}

		private void OnConfigChanging(string _newcfg, string _oldcfg)
		{
		}

		/// <summary>
		/// Adds one group holding _sounds or, at MAX_GROUPS_PER_WINDOW, shows the too-many-groups
		/// warning and adds nothing. RestoreLayout and GetBookmark call it once per saved column,
		/// so columns past the cap are not added.
		/// </summary>
		private void AddSoundsToColumns(Grid _mixerGrid, List<IdReference> _sounds)
		{
			GUIBase mixerGroup = null;
			if (m_groupCount < MAX_GROUPS_PER_WINDOW)
			{
				++m_groupCount;
				mixerGroup = AddNewGroup();
			}
			else
			{
				if (m_tooManyGroupsWarning != null)
				{
					m_tooManyGroupsWarning.Close(eWindowCloseReason.Cancel);
				}

				m_tooManyGroupsWarning = MessageDialog.ShowWarning("SoundMixer_TooManyGroupsTitle", "SoundMixer_TooManyGroups", null, true);
				m_tooManyGroupsWarning.OnCloseBegin += () =>
				{
					m_tooManyGroupsWarning = null;
				};
			}

			if (mixerGroup != null)
			{
				AddSoundsToColumn(mixerGroup, _sounds);
			}
		}

		/*
		 * The audio assets change when a new audiogroup is loaded at runtime. To get
		 * around this we need to listen for the audio groups being changed and reload
		 * the combo box items.
		 */
		private void OnAudioGroupsChanged()
		{
			Grid mixerGrid = m_editorWindow.FindGadget<Grid>("mixer_grid");
			// The last cell is the add button, so it is skipped; link cells have no combo and are
			// passed over.
			for (int i = 0; i < mixerGrid.GridCells.Count - 1; i++)
			{
				ComboBox audioGroupCombo = mixerGrid.GridCells[i].FindGadget<ComboBox>("group_list");
				if (audioGroupCombo != null)
				{
					List<GUIBase> items = audioGroupCombo.SelectionListBox.GadgetSelections;

					// The selection is remembered by its position in the list, found by comparing
					// gadget references, and the same position is selected again after the items
					// are rebuilt; with nothing selected the index stays -1.
					int index = -1;
					if (items.Count > 0)
					{
						int numItems = audioGroupCombo.SelectionListBox.ItemCount;
						for (int j = 0; j < numItems; j++)
						{
							if (items[0] == audioGroupCombo.SelectionListBox.Items[j])
							{
								index = j;
								break;
							}
						}
					}

					audioGroupCombo.SelectionListBox.RemoveAllListItems();

					IReadOnlyList<GMAudioGroup> audioGroups = ProjectManager.Current.AudioGroups;
					foreach (GMAudioGroup group in audioGroups)
					{
						Label item = new Label(group.name);
						item.BindPropertyName = "name";
						item.BindModelObject(group);

						item.Tag = group;
						audioGroupCombo.AddItem(item);
					}

					audioGroupCombo.SelectionListBox.SelectListItem(index, true);
					audioGroupCombo.DirtyLayout();
				}
			}
		}

		/// <summary>
		/// Builds one group column and wires it up: its MixerGroupInfo (stored in the group's Tag)
		/// and shortcuts, the draggable volume box, the link columns, the sound column's drag and
		/// drop, the close button and the audio-group combo. A negative _index puts the column just
		/// before the add-button column. The caller raises m_groupCount; this method does not.
		/// </summary>
		private GUIBase AddNewGroup(int _index = -1)
		{
			Grid mixerGrid = m_editorWindow.FindGadget<Grid>("mixer_grid");

			List<IGadget> layout = m_ide.WindowManager.CreateLayout("SoundMixerGroup");
			GUIBase mixerGroup = layout[0] as GUIBase;

			MixerGroupInfo mixerGroupInfo = new MixerGroupInfo();
			mixerGroupInfo.BindToGroup(mixerGroup);
			// Each group registers its own four shortcuts; they collect in m_shortcuts and are
			// unregistered in Dispose.
			mixerGroupInfo.RegisterShortcuts(this);

			StackPanel mixerColumn = mixerGroup.FindGadget<StackPanel>("mixer_column");

			// Setup drop target script
			GUIBase mixerPanel = mixerGroup.FindGadget("mixer_panel");
			Grid volumeGroupBox = mixerGroup.FindGadget<Grid>("group_volume_box");

			// Dragging a group by its volume box is what the mixer grid's drop handlers look for,
			// through m_groupTag.
			volumeGroupBox.AllowDrag = true;
			volumeGroupBox.Tag = m_groupTag;
			// A group that is one side of an active link keeps the active volume-box style; the
			// test runs over the link entries.
			volumeGroupBox.OnFocus += (bool _hasFocus) =>
			{
				foreach (KeyValuePair<Button, LinkControlInfo> linkInfo in m_linkedGroups)
				{
					if ((mixerGroup == linkInfo.Value.leftLinkedGroup || mixerGroup == linkInfo.Value.rightLinkedGroup) && linkInfo.Value.isLinked ||
						_hasFocus)
					{
						volumeGroupBox.StyleName = ActiveMixerGroupBoxVolume;
						return;
					}
				}

				volumeGroupBox.StyleName = InactiveMixerGroupBoxVolume;
			};

			if (_index < 0)
			{
				// Insert at the end of grid
				_index = mixerGrid.NumColumns - 1;
			}

			// A proportional column of weight 1 lets the groups share the width left after the
			// fixed-pixel link columns.
			mixerGrid.InsertColumn(_index, new GridLayout(1, eGridLayoutMode.RemainderProportion));
			mixerGrid.AddChildGadget(mixerGroup, 0, _index, 1, 1);

			// Run once the column is in the grid, so link columns to the new group's neighbours
			// exist before its drop handlers are set.
			UpdateMixerLinks(mixerGrid);
			SetMixerColumnDelegates(mixerColumn, mixerGroup);

			// Refuses a drop that would put a sound in this column twice: a sound dragged from the
			// resource tree that already has a control here, or a control from elsewhere whose
			// sound is already here. A control dragged within its own column passes, since it
			// matches only itself. A stacked gadget without a MixerControlInfo also makes the
			// handler refuse.
			mixerPanel.OnPreviewDropTarget += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				foreach (GUIBase gadget in _dragGadgets)
				{
					if (gadget.Tag is IdReference)
					{
						foreach (GUIBase gridObject in mixerColumn.StackedGadgets)
						{
							MixerControlInfo controlInfo = gridObject.Tag as MixerControlInfo;
							if (controlInfo == null)
								return null;

							if (controlInfo.sound == (gadget.Tag as IdReference))
							{
								return null;
							}
						}
					}
					else
					{
						if (_dragGadgets[0].Tag == m_mixerTag)
						{
							// The dragged gadget is the control's title bar; two focus parents up
							// is the control grid whose Tag holds its MixerControlInfo.
							MixerControlInfo controlInfo = _dragGadgets[0].FocusParent.FocusParent.Tag as MixerControlInfo;

							if (controlInfo == null)
								return null;

							foreach (GUIBase gridObject in mixerColumn.StackedGadgets)
							{
								MixerControlInfo testingControlInfo = gridObject.Tag as MixerControlInfo;

								if (testingControlInfo == null || controlInfo.sound == testingControlInfo.sound)
								{
									if (controlInfo != testingControlInfo)
										return null;
								}
							}
						}
					}
				}

				return mixerColumn;
			};

			Button closeButton = mixerGroup.FindGadget<Button>("close_group");
			// Removes the group's column together with one link column: for the first group the
			// link on its right, otherwise the link on its left, whose removal shifts the group
			// into i - 1 for the second removal. With [A, L, B, +] and B closed (i = 2), columns 1
			// and then 1 again go, leaving [A, +]. A lone group cannot get here, as
			// UpdateMixerLinks disables its close button.
			closeButton.OnButtonClick += () =>
			{
				int numColumns = mixerGrid.NumColumns;
				for (int i = 0; i < numColumns; i++)
				{
					if (mixerGrid[i, 0].ChildGadgets.Contains(mixerGroup))
					{
						if (i == 0)
						{
							RemoveLink(mixerGrid, mixerGrid[i + 1, 0].FindGadget<Button>("link_button"));
							mixerGrid.RemoveColumn(i + 1);
							mixerGrid.RemoveColumn(i);
						}
						else
						{
							RemoveLink(mixerGrid, mixerGrid[i - 1, 0].FindGadget<Button>("link_button"));
							mixerGrid.RemoveColumn(i - 1);
							mixerGrid.RemoveColumn(i - 1);
						}

						break;
					}
				}

				if (mixerGrid.NumColumns == 0)
				{
					m_editorWindow.Close(eWindowCloseReason.Cancel);
				}

				UpdateMixerLinks(mixerGrid);

				mixerGroup.Destroy();

				// Lowered after the columns are gone so ResizeMixerWindow shrinks the minimum
				// width to the groups left.
				--m_groupCount;
				ResizeMixerWindow();
			};

			ComboBox comboBox = mixerGroup.FindGadget<ComboBox>("group_list");

			// Each label's Tag holds its GMAudioGroup, which the selection handler below reads
			// back.
			IReadOnlyList<GMAudioGroup> audioGroups = ProjectInfo.Current.AudioGroups;
			foreach (GMAudioGroup group in audioGroups)
			{
				Label item = new Label(group.name);

				item.Tag = group;
				comboBox.AddItem(item);
			}

			// Choosing an audio group replaces the column's contents with every project sound in
			// that group. Destroying each control runs its destroy handler, which stops its
			// instance, drops it from m_sounds and unlinks it from the group, before the new
			// controls are built.
			comboBox.OnSelectionChange.DoEveryTime((GUIBase _selection) =>
			{
				var currentGroup = _selection.Tag as GMAudioGroup;

				List<GUIBase> soundControls = new List<GUIBase>();
				mixerColumn.FindGadgets(typeof(Grid), soundControls);

				foreach(GUIBase gObject in soundControls)
				{
					gObject.Destroy();
				}

				mixerColumn.Gadgets.Clear();

				List<IdReference> sounds = ResourcesHelper.RetrieveResourceIdListByType<GMSound>().Where(_snd => _snd.audioGroupId == currentGroup).Select(_snd => _snd.id).ToList();
				AddSoundsToColumn(mixerGroup, sounds.ToList());
			});

			// A new group has no controls yet, so CheckActive deactivates its buttons and volume
			// slider until a control is added.
			mixerGroupInfo.CheckActive();

			ResizeMixerWindow();

			return mixerGroup;
		}

		/// <summary>
		/// The minimum width is one group width plus margin per group, one link width plus margin
		/// for every two groups (integer division), and the add-button area plus margin. With the
		/// defaults and three groups: 3 × (316 + 12) = 984, 3 / 2 = 1 link adds 36, and 64 + 12 =
		/// 76, giving 1096 pixels. The window is then resized to exactly that width, keeping its
		/// height.
		/// </summary>
		private void ResizeMixerWindow()
		{
			float fMinWidth = m_groupCount * (MinimumWidths.MINIMUM_GROUP_SIZE + MinimumWidths.MARGIN);
			fMinWidth += m_groupCount / 2 * (MinimumWidths.MINIMUM_LINK_SIZE + MinimumWidths.MARGIN);
			fMinWidth += MinimumWidths.MINIMUM_ADD_BUTTON_SIZE + MinimumWidths.MARGIN;

			m_editorWindow.SetMinimumSize(new GUIAlignmentInput(fMinWidth, eGUIAlignmentMode.Pixel, true), m_editorWindow.MinHeight);
			m_editorWindow.Resize(new GUIMeasurement[] { m_editorWindow.Left, m_editorWindow.Top, m_editorWindow.Right, m_editorWindow.Bottom }, new GUIAlignmentInput(fMinWidth, eGUIAlignmentMode.Pixel, true), new GUIAlignmentInput(m_editorWindow.Height));
		}

		/// <summary>
		/// Gives one sound column its drag and drop; the closures share this column's drag state:
		/// OnDragOver stores the mouse position, OnRender draws the drop indicator from it, and
		/// OnGadgetDropped adds dropped sounds or moves a dragged control to the computed position.
		/// </summary>
		private void SetMixerColumnDelegates(StackPanel _mixerColumn, GUIBase _mixerGroup)
		{
			List<GUIBase> dragGadgets = null;
			bool dragActionInProgress = false;
			bool dragActionValid = false;
			float dragY = 0.0f;

			// Gets index of column to drop into above where the dragged object is being dropped
			Func<float, int> getDropIndex = (float _mousey) =>
			{
				// Returns the index of the first stacked control whose bottom edge is below
				// _mousey, or -1 when the mouse is below them all. With controls at y 0 and y 110,
				// each 100 high, y = 150 gives 1 and y = 250 gives -1.
				int dropIndex = -1;
				for (int i = 0; i < _mixerColumn.StackedGadgets.Count; ++i)
				{
					float widgetY = _mixerColumn.StackedGadgets[i].RelativeContentRect.y;
					float widgetH = _mixerColumn.StackedGadgets[i].RelativeContentRect.h;

					if (_mousey < (widgetY + widgetH))
					{
						dropIndex = i--;
						break;
					}
				}

				return dropIndex;
			};

			_mixerColumn.OnDragEnter.DoEveryTime((List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				dragActionInProgress = true;
			});

			_mixerColumn.OnWillAcceptDragGadget += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				// Set first and cleared only when the drag is refused, so OnDragOver and OnRender
				// show the indicator just for drags this column takes: items tagged with an
				// IdReference, or a control dragged by its title bar.
				dragActionValid = true;

				foreach (GUIBase gadget in _dragGadgets)
				{
					if (gadget.Tag is IdReference)
					{
						return true;
					}
				}

				if (_dragGadgets[0] is Group && _dragGadgets[0].Tag == m_mixerTag)
				{
					return true;
				}

				dragActionValid = false;
				return false;
			};

			_mixerColumn.OnDragOver += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				float tX, tY;
				// Stored in column-relative coordinates, because getDropIndex compares it with the
				// controls' relative content rects.
				_mixerColumn.Layout.ConvertScreenPositionToRelative(_mousex, _mousey, out tX, out tY);
				dragY = tY;

				if (dragActionValid)
				{
					_mixerColumn.RequireRender = true;
					dragGadgets = _dragGadgets;
				}
			};

			_mixerColumn.OnGadgetDropped += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				dragActionInProgress = false;

				List<IdReference> idsToDrop = new List<IdReference>();
				// Only sounds are taken from the dragged items, each once even when several
				// dragged gadgets carry the same IdReference.
				for (int i = 0; i < _dragGadgets.Count; ++i)
				{
					IdReference gadgetId = _dragGadgets[i].Tag as IdReference;
					if (gadgetId != null && gadgetId.resource is GMSound && !idsToDrop.Contains(gadgetId))
					{
						idsToDrop.Add(gadgetId);
					}
				}

				// Computed before any control is destroyed, so the index refers to the column as
				// it looked during the drag.
				int dropIndex = getDropIndex(_mousey);

				if (_dragGadgets[0] is Group && _dragGadgets[0].Tag == m_mixerTag)
				{
					// A dragged control is rebuilt rather than moved: its instances are stopped,
					// its grid destroyed (whose destroy handler unlinks it from its old group and
					// takes it out of m_sounds), and MoveSoundToColumn makes a new control that
					// takes over the position slider value.
					Grid parentGrid = _dragGadgets[0].FocusParent.FocusParent as Grid;
					if (parentGrid != null)
					{
						MixerControlInfo controlInfo = parentGrid.Tag as MixerControlInfo;
						List<SoundMixerInfo> instances = m_sounds[controlInfo.sound];
						foreach (SoundMixerInfo info in instances)
						{
							if (info.Panel == parentGrid)
							{
								info.Instance.Stop();
							}
						}

						parentGrid.Destroy();

						MoveSoundToColumn(_mixerGroup, controlInfo, dropIndex);
					}
				}

				// For a dragged control idsToDrop is empty, because a title bar carries m_mixerTag
				// rather than an IdReference, so this adds nothing.
				AddSoundsToColumn(_mixerGroup, idsToDrop, dropIndex);
			};

			_mixerColumn.OnDragLeave += (List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				dragActionInProgress = false;
				dragActionValid = false;
				_mixerColumn.RequireRender = true;
			};

			// Draws the drop indicator only during a valid drag, and only where the drop would
			// change something: nothing is drawn when the drop index equals the dragged control's
			// own index.
			_mixerColumn.OnRender += (TimeSpan _dt, rect _contentArea) =>
			{
				if (dragActionInProgress && dragActionValid)
				{
					int dropIndex = getDropIndex(dragY);
					GUIBase mainDraggedGadget = dragGadgets[0].FocusParent.FocusParent;
					int draggedGadgetIndex = _mixerColumn.StackedGadgets.FindIndex(g => g == mainDraggedGadget);

					// If the drop versus the index of the dragged item mean it would result in us moving it
					if (dropIndex == -1 || dropIndex != draggedGadgetIndex)
					{
						// Position the drop target indicator
						GUIBase gadget = null;
						float yPosOfQuad = 0.0f;

						// Both -1 means the mouse is below every control and the dragged item is
						// not a control of this column: the indicator goes under the last control,
						// or at the column's top when the column is empty.
						if (dropIndex == -1 && draggedGadgetIndex == -1)
						{
							if (_mixerColumn.StackedGadgets.Count > 0)
							{
								gadget = _mixerColumn.StackedGadgets[_mixerColumn.StackedGadgets.Count - 1];
								yPosOfQuad = gadget.RelativeContentRect.y + gadget.RelativeContentRect.h;
							}
						}
						else
						{
							// Otherwise a drop below everything is shown at the last control, and
							// the indicator sits at the top of the target control, raised by that
							// control's bottom margin.
							if (dropIndex == -1)
							{
								dropIndex = _mixerColumn.StackedGadgets.Count - 1;
							}

							gadget = dropIndex > 0 ? _mixerColumn.StackedGadgets[dropIndex] : _mixerColumn.StackedGadgets[0];
							yPosOfQuad = gadget.RelativeContentRect.y - (gadget.MarginBottom != null ? gadget.MarginBottom.value : 0);
						}

						rect quad = gadget != null ?
									new rect(gadget.RelativeContentRect.x, yPosOfQuad, gadget.RelativeContentRect.w, m_dropTargetIndicator.Height.value, true)
									: new rect(0, 0, _mixerColumn.RelativeClipRect.w, m_dropTargetIndicator.Height.value, true); 

						// The indicator is drawn by raising its own render event with this frame's
						// time and the computed rectangle, not by placing it in the layout.
						m_dropTargetIndicator.OnRender.Throw(new object[] { _dt, quad });
					}
				}
			};
		}

		/// <summary>
		/// Walks the cells left to right so a link column sits between each pair of neighbouring
		/// groups, keeping m_linkedGroups in step with what each link joins. With [A, B, +], cell 1
		/// has no link button, so a link column is inserted there, giving [A, L, B, +], and the
		/// entry for that button pairs A with B. An entry whose groups still match is kept with its
		/// active styles reapplied; one whose neighbours changed is removed and rebuilt unlinked.
		/// </summary>
		private void UpdateMixerLinks(Grid _mixerGrid)
		{
			if (_mixerGrid == null)
				return;

			for (int i = 0; i < _mixerGrid.GridCells.Count - 1; ++i)
			{
				int linkCell = i + 1;
				// The cell after a group being the add-button cell means there is no right-hand
				// group to link to.
				if (linkCell >= _mixerGrid.GridCells.Count - 1)
					break;

				// Link cells are handled together with the group to their left
				if (_mixerGrid.GridCells[i].FindGadget<Grid>("linker_split") != null)
					continue;

				Grid linkerSplit = _mixerGrid.GridCells[linkCell].FindGadget<Grid>("linker_split");
				if (_mixerGrid.GridCells[linkCell].FindGadget<Button>("link_button") == null)
				{
					// No link between these groups yet, so insert one
					linkerSplit = m_ide.WindowManager.CreateLayout("SoundMixerLink")[0] as Grid;
					// The column is as wide as the link layout plus its left and right margins, in
					// pixels, so it does not share the proportional width with the groups.
					float linkWidth = linkerSplit.Width.value
						+ (linkerSplit.MarginRight != null ? linkerSplit.MarginRight.value : 0.0f)
						+ (linkerSplit.MarginLeft != null ? linkerSplit.MarginLeft.value : 0.0f);

					_mixerGrid.InsertColumn(linkCell, new GridLayout(linkWidth, eGridLayoutMode.Pixel));
					_mixerGrid.AddChildGadget(linkerSplit, 0, linkCell, 1, 1);
				}

				// linkCell now names the right-hand group, one past the link column.
				++linkCell;

				Button link = linkerSplit.FindGadget<Button>("link_button");
				GUIBase leftGroup = _mixerGrid.GridCells[i].FindGadget<GUIBase>("soundmixer_group");
				GUIBase rightGroup = _mixerGrid.GridCells[linkCell].FindGadget<GUIBase>("soundmixer_group");

				LinkControlInfo linkInfo;
				if (m_linkedGroups.TryGetValue(link, out linkInfo))
				{
					if (linkInfo.leftLinkedGroup == leftGroup && linkInfo.rightLinkedGroup == rightGroup)
					{
						// Link is still valid, refresh its styles if active
						if (linkInfo.isLinked)
						{
							linkInfo.leftColumn.StyleName = ActiveMixerGroup;
							linkInfo.rightColumn.StyleName = ActiveMixerGroup;
							linkInfo.leftVolumeGroup.StyleName = ActiveMixerGroupBoxVolume;
							linkInfo.rightVolumeGroup.StyleName = ActiveMixerGroupBoxVolume;
						}

						continue;
					}

					// The groups either side have changed
					RemoveLink(_mixerGrid, link);
				}

				// A new or rebuilt link starts unlinked with its button released; the relay
				// handlers below are only attached by ActivateLink when the link is clicked.
				link.Pressed = false;

				linkInfo = new LinkControlInfo();
				linkInfo.leftLinkedGroup = leftGroup;
				linkInfo.rightLinkedGroup = rightGroup;
				linkInfo.isLinked = false;
				linkInfo.onLinkClicked = () =>
				{
					MixerLinkClicked(link);
				};

				// The left group has a right-hand neighbour, so its close button is enabled again,
				// undoing the disable applied while it was the only group.
				CloseButton leftClose = linkInfo.leftLinkedGroup.FindGadget<CloseButton>("close_group");
				if (leftClose != null)
				{
					leftClose.RequestDisabled = false;
				}

				linkInfo.leftVolume = linkInfo.leftLinkedGroup.FindGadget<Slider>("group_volume");
				linkInfo.rightVolume = linkInfo.rightLinkedGroup.FindGadget<Slider>("group_volume");
				linkInfo.leftPlay = linkInfo.leftLinkedGroup.FindGadget<Button>("group_play");
				linkInfo.rightPlay = linkInfo.rightLinkedGroup.FindGadget<Button>("group_play");
				linkInfo.leftLoop = linkInfo.leftLinkedGroup.FindGadget<Button>("group_loop");
				linkInfo.rightLoop = linkInfo.rightLinkedGroup.FindGadget<Button>("group_loop");
				linkInfo.leftStop = linkInfo.leftLinkedGroup.FindGadget<Button>("group_stop");
				linkInfo.rightStop = linkInfo.rightLinkedGroup.FindGadget<Button>("group_stop");
				linkInfo.leftMute = linkInfo.leftLinkedGroup.FindGadget<Button>("group_mute");
				linkInfo.rightMute = linkInfo.rightLinkedGroup.FindGadget<Button>("group_mute");
				linkInfo.leftColumn = linkInfo.leftLinkedGroup.FindGadget<Group>("mixer_group");
				linkInfo.rightColumn = linkInfo.rightLinkedGroup.FindGadget<Group>("mixer_group");
				linkInfo.leftVolumeGroup = linkInfo.leftLinkedGroup.FindGadget<Grid>("group_volume_box");
				linkInfo.rightVolumeGroup = linkInfo.rightLinkedGroup.FindGadget<Grid>("group_volume_box");

				// Each side's slider, when a change completes, sets the other side's value;
				// ActivateLink attaches these to the complete event only, not to every step.
				linkInfo.updateLeftVolume = (float _value) =>
				{
					linkInfo.leftVolume.SliderValue = _value;
				};
				linkInfo.updateRightVolume = (float _value) =>
				{
					linkInfo.rightVolume.SliderValue = _value;
				};

				// Guards so a relayed click doesn't bounce back to its origin
				bool leftButtonClicked = false;
				bool rightButtonClicked = false;

				// When the left group's play is clicked, the right group's Playing flag is set to
				// the inverse of the left flag as read here, then the right play button is clicked
				// so that the toggle it runs flips the right flag to that value.
				linkInfo.leftPlayClicked = () =>
				{
					if (!rightButtonClicked)
					{
						leftButtonClicked = true;
						MixerGroupInfo leftInfo = MixerGroupInfo.GetGroupFromParent(linkInfo.leftLinkedGroup);
						MixerGroupInfo.GetGroupFromParent(linkInfo.rightLinkedGroup).Playing = !leftInfo.Playing;
						linkInfo.rightPlay.ClickButton(false);
					}

					leftButtonClicked = false;
				};

				// Stop has no state flag to carry, so it is relayed by clicking the partner's stop
				// button alone.
				linkInfo.leftStopClicked = () =>
				{
					if (!rightButtonClicked)
					{
						leftButtonClicked = true;
						linkInfo.rightStop.ClickButton(false);
					}

					leftButtonClicked = false;
				};

				linkInfo.leftLoopClicked = () =>
				{
					if (!rightButtonClicked)
					{
						leftButtonClicked = true;
						MixerGroupInfo leftInfo = MixerGroupInfo.GetGroupFromParent(linkInfo.leftLinkedGroup);
						MixerGroupInfo.GetGroupFromParent(linkInfo.rightLinkedGroup).Looped = !leftInfo.Looped;
						linkInfo.rightLoop.ClickButton(false);
					}

					leftButtonClicked = false;
				};

				linkInfo.leftMuteClicked = () =>
				{
					if (!rightButtonClicked)
					{
						leftButtonClicked = true;
						MixerGroupInfo leftInfo = MixerGroupInfo.GetGroupFromParent(linkInfo.leftLinkedGroup);
						MixerGroupInfo.GetGroupFromParent(linkInfo.rightLinkedGroup).Muted = !leftInfo.Muted;
						linkInfo.rightMute.ClickButton(false);
					}

					leftButtonClicked = false;
				};

				// The right-hand handlers mirror the left ones, with the right group's state
				// driving the left group.
				linkInfo.rightPlayClicked = () =>
				{
					if (!leftButtonClicked)
					{
						rightButtonClicked = true;
						MixerGroupInfo leftInfo = MixerGroupInfo.GetGroupFromParent(linkInfo.leftLinkedGroup);
						MixerGroupInfo rightInfo = MixerGroupInfo.GetGroupFromParent(linkInfo.rightLinkedGroup);
						leftInfo.Playing = !rightInfo.Playing;
						linkInfo.leftPlay.ClickButton(false);
					}

					rightButtonClicked = false;
				};

				linkInfo.rightStopClicked = () =>
				{
					if (!leftButtonClicked)
					{
						rightButtonClicked = true;
						linkInfo.leftStop.ClickButton(false);
					}

					rightButtonClicked = false;
				};

				linkInfo.rightLoopClicked = () =>
				{
					if (!leftButtonClicked)
					{
						rightButtonClicked = true;
						MixerGroupInfo rightInfo = MixerGroupInfo.GetGroupFromParent(linkInfo.rightLinkedGroup);
						MixerGroupInfo.GetGroupFromParent(linkInfo.leftLinkedGroup).Looped = !rightInfo.Looped;
						linkInfo.leftLoop.ClickButton(false);
					}

					rightButtonClicked = false;
				};

				linkInfo.rightMuteClicked = () =>
				{
					if (!leftButtonClicked)
					{
						rightButtonClicked = true;
						MixerGroupInfo rightInfo = MixerGroupInfo.GetGroupFromParent(linkInfo.rightLinkedGroup);
						MixerGroupInfo.GetGroupFromParent(linkInfo.leftLinkedGroup).Muted = !rightInfo.Muted;
						linkInfo.leftMute.ClickButton(false);
					}

					rightButtonClicked = false;
				};

				// Only the link button's own click is hooked here; the entry is keyed by that
				// button, which MixerLinkClicked and RemoveLink look up.
				link.OnButtonClick += linkInfo.onLinkClicked;
				m_linkedGroups.Add(link, linkInfo);
			}

			// A lone group can't be closed
			if (2 == _mixerGrid.GridCells.Count)
			{
				// The sole group is in cell 0, the add button being cell 1.
				CloseButton closeButton = _mixerGrid.GridCells[0].FindGadget<GUIBase>("soundmixer_group").FindGadget<CloseButton>("close_group");
				if (closeButton != null)
				{
					closeButton.RequestDisabled = true;
				}
			}
		}

		/// <summary>
		/// Flips one link between active and inactive, hooking or unhooking the relay handlers,
		/// then refreshes the links of the whole grid. The grid is taken as the button's fourth
		/// focus parent, and UpdateMixerLinks does nothing when that is not a Grid.
		/// </summary>
		private void MixerLinkClicked(Button _link)
		{
			LinkControlInfo linkInfo;
			if (!m_linkedGroups.TryGetValue(_link, out linkInfo))
				return;

			linkInfo.isLinked = !linkInfo.isLinked;
			if (linkInfo.isLinked)
			{
				ActivateLink(linkInfo);
			}
			else
			{
				DeactivateLink(linkInfo);
			}

			m_linkedGroups[_link] = linkInfo;
			UpdateMixerLinks(_link.FocusParent.FocusParent.FocusParent.FocusParent as Grid);
		}

		/// <summary>
		/// Hooks both sides' group buttons and volume sliders to the relay handlers and shows both
		/// groups in the active style; DeactivateLink undoes each hook one for one.
		/// </summary>
		private void ActivateLink(LinkControlInfo _info)
		{
			_info.leftVolume.OnSliderChangeComplete += _info.updateRightVolume;
			_info.rightVolume.OnSliderChangeComplete += _info.updateLeftVolume;

			_info.leftPlay.OnButtonClick += _info.leftPlayClicked;
			_info.leftLoop.OnButtonClick += _info.leftLoopClicked;
			_info.leftStop.OnButtonClick += _info.leftStopClicked;
			_info.leftMute.OnButtonClick += _info.leftMuteClicked;

			_info.rightPlay.OnButtonClick += _info.rightPlayClicked;
			_info.rightLoop.OnButtonClick += _info.rightLoopClicked;
			_info.rightStop.OnButtonClick += _info.rightStopClicked;
			_info.rightMute.OnButtonClick += _info.rightMuteClicked;

			_info.leftColumn.StyleName = ActiveMixerGroup;
			_info.rightColumn.StyleName = ActiveMixerGroup;
			_info.leftVolumeGroup.StyleName = ActiveMixerGroupBoxVolume;
			_info.rightVolumeGroup.StyleName = ActiveMixerGroupBoxVolume;
		}

		private void DeactivateLink(LinkControlInfo _info)
		{
			_info.leftVolume.OnSliderChangeComplete -= _info.updateRightVolume;
			_info.rightVolume.OnSliderChangeComplete -= _info.updateLeftVolume;

			_info.leftPlay.OnButtonClick -= _info.leftPlayClicked;
			_info.leftLoop.OnButtonClick -= _info.leftLoopClicked;
			_info.leftStop.OnButtonClick -= _info.leftStopClicked;
			_info.leftMute.OnButtonClick -= _info.leftMuteClicked;

			_info.rightPlay.OnButtonClick -= _info.rightPlayClicked;
			_info.rightLoop.OnButtonClick -= _info.rightLoopClicked;
			_info.rightStop.OnButtonClick -= _info.rightStopClicked;
			_info.rightMute.OnButtonClick -= _info.rightMuteClicked;

			_info.leftColumn.StyleName = InactiveMixerGroup;
			_info.rightColumn.StyleName = InactiveMixerGroup;
			_info.leftVolumeGroup.StyleName = InactiveMixerGroupBoxVolume;
			_info.rightVolumeGroup.StyleName = InactiveMixerGroupBoxVolume;
		}

		/// <summary>
		/// Buttons without an entry are ignored. The entry is deactivated before it is dropped, so
		/// no relay handler stays on a group's buttons once its link is gone.
		/// </summary>
		private void RemoveLink(Grid _mixerGrid, Button _link)
		{
			LinkControlInfo linkInfo;
			if (!m_linkedGroups.TryGetValue(_link, out linkInfo))
				return;

			DeactivateLink(linkInfo);
			_link.OnButtonClick -= linkInfo.onLinkClicked;
			m_linkedGroups.Remove(_link);
		}

		/// <summary>
		/// Builds one control per sound, adds it to the group's column at index (the same index for
		/// each sound) and attaches it to the group's play, stop and volume controls.
		/// </summary>
		private void AddSoundsToColumn(GUIBase _mixerGroup, List<IdReference> _sounds, int index = -1)
		{
			StackPanel mixerColumn = _mixerGroup.FindGadget<StackPanel>("mixer_column");
			foreach (IdReference sound in _sounds)
			{
				Grid mixerControl = CreateMixerControl(sound);
				mixerColumn.AddGadget(mixerControl, index);
				LinkControlToGroup(mixerControl, _mixerGroup);
			}
		}

		/// <summary>
		/// Used when a control is dragged: the sound gets a new control and SoundInstance in the
		/// target column, and only the position slider value comes over from the old control.
		/// </summary>
		private void MoveSoundToColumn(GUIBase _mixerGroup, MixerControlInfo _info, int index = -1)
		{
			StackPanel mixerColumn = _mixerGroup.FindGadget<StackPanel>("mixer_column");
			Grid mixerControl = CreateMixerControl(_info.sound);
			mixerColumn.AddGadget(mixerControl, index);
			LinkControlToGroup(mixerControl, _mixerGroup);

			// Carry over the playback position of the moved control
			(mixerControl.Tag as MixerControlInfo).positionSlider.SliderValue = _info.positionSlider.SliderValue;
		}

		/// <summary>
		/// One control showing a sound: its grid, the SoundInstance playing it and the sound id it
		/// was made for. m_sounds keeps a list of these per sound, as one sound may have controls
		/// in several groups.
		/// </summary>
		private class SoundMixerInfo
		{
			public Grid Panel;
			public SoundInstance Instance;
			public IdReference Controller;
		}

		// Dictionary to map quickly between the UI and the resource object associated with it.
		// This will give us a unique list of the sounds being used by some form
		// of control, as well as allowing us to manipulate all instances that use
		// a single resource. For example this is used to update instances of a
		// sound if its name is changed.
		private Dictionary<IdReference, List<SoundMixerInfo>> m_sounds;

		/// <summary>
		/// Per-control state stored in the control grid's Tag. CreateMixerControl makes the
		/// handlers and LinkControlToGroup hooks them to the group's controls; the state flags feed
		/// the group's Check methods, which compare all of a group's controls.
		/// </summary>
		private class MixerControlInfo
		{
			public IdReference sound;
			public GUIBase group;
			public StackPanel column;
			public Button groupLoopButton;
			public Button groupPlayButton;

			// Bi-directional pairings

			// Delegate is for when the play button is clicked (in either the group control, or the control itself)
			public ButtonClick onPlayClicked;

			// Delegate is for when the stop button is clicked (in either the group control, or the control itself)
			public ButtonClick onStopClicked;

			// Delegate is for when the mute button is clicked (in either the group control, or the control itself)
			public MuteEvent OnMute;

			// Delegate is for when the loop button is clicked (in either the group control, or the control itself)
			public LoopEvent OnLoop;

			// Delegate is for when the play button is clicked (in either the group control, or the control itself)
			public PlayEvent OnPlay;

			// Delegate is for when the volume slider moves
			public SliderChangedCallback onVolumeChanged;

			// Delegate is for when the volume slider moves
			public SliderChangedCallback onVolumeChangeComplete;

			// Delegate is for when the volume slider moves
			public SliderChangedCallback onGroupVolumeChangeComplete;

			// Delegate is for when the sound position is adjusted
			public SliderChangedCallback onSeekCallback;

			// This is the sound position slider between the window title and play/stop buttons
			public Slider positionSlider;

			// This is a pointer to the duration control so we can update to the legacy style in collapsed mode, and the regular one when expanded
			public Label duration;

			// State booleans
			public bool Playing = false;
			public bool Muted = false;
			public bool Looped = false;
			public bool Disabled = false;

			// Notification callbacks
			public void MuteChanged()
			{
				// The notifications ask the owning group to recompute its shared button from all
				// its controls; group is set by LinkControlToGroup.
				var parent = MixerGroupInfo.GetGroupFromParent(group);
				parent.CheckMuted();
			}

			public void LoopChanged()
			{
				var parent = MixerGroupInfo.GetGroupFromParent(group);
				parent.CheckLooped();
			}

			public void PlayChanged()
			{
				var parent = MixerGroupInfo.GetGroupFromParent(group);
				parent.CheckPlaying();
			}

			public void CheckActive()
			{
				var parent = MixerGroupInfo.GetGroupFromParent(group);
				if (parent != null)
				{
					parent.CheckActive();
				}
			}
		}

		// Group level state and controls, stored in the Tag of the group gadget
		private class MixerGroupInfo
		{
			private GUIBase m_parent;

			// Controls for the mute button group
			private Button MuteButton;
			/// <summary>
			/// The group's controls; AddControl and RemoveControl keep this list and the three
			/// broadcast events in step.
			/// </summary>
			private readonly IList<MixerControlInfo> m_controls = new List<MixerControlInfo>();

			// Controls for the play / pause group
			private Button PlayButton;

			// Controls for the loop group
			private ToggleButton LoopButton;

			// Controls for the stop buttons
			private Button StopButton;

			// Controls for the volume slider
			private Slider VolumeSlider;

			/// <summary>
			/// Broadcasts from the group's toggle buttons to the matching handler of each control
			/// added by AddControl.
			/// </summary>
			public WeakEvent<PlayEvent> OnPlay;
			public WeakEvent<MuteEvent> OnMute;
			public WeakEvent<LoopEvent> OnLoop;

			public bool Playing = false;
			public bool Muted = false;
			public bool Looped = false;
			public bool Disabled = false;

			/// <summary>
			/// Stores this object in the group gadget's Tag, which is how GetGroupFromParent finds
			/// it, and hooks the group's mute, loop and play buttons to the toggles. Stop and
			/// volume are only looked up here; LinkControlToGroup hooks them to each control
			/// directly.
			/// </summary>
			public void BindToGroup(GUIBase _parent)
			{
				m_parent = _parent;

				if (m_parent != null)
				{
					m_parent.Tag = this;

					MuteButton = m_parent.FindGadget<Button>("group_mute");
					MuteButton.OnButtonClick += ToggleMuteAll;

					LoopButton = m_parent.FindGadget<ToggleButton>("group_loop");
					LoopButton.OnButtonClick += ToggleLoopAll;

					PlayButton = m_parent.FindGadget<Button>("group_play");
					PlayButton.OnButtonClick += TogglePlayAll;

					StopButton = m_parent.FindGadget<Button>("group_stop");

					VolumeSlider = m_parent.FindGadget<Slider>("group_volume");
				}
			}

			/// <summary>
			/// Registers one shortcut per group button, each clicking that button as a user would,
			/// and keeps them in the owning module's m_shortcuts so Dispose can unregister them.
			/// BindToGroup must run first, as the buttons are read here.
			/// </summary>
			public void RegisterShortcuts(object owner)
			{
				var module = (SoundMixerModule)owner;
				foreach (var (name, button) in new (string, Button)[] { ("mute_all", MuteButton), ("loop_all", LoopButton), ("play_all", PlayButton), ("rewind_all", StopButton) })
				{
					var shortcut = new ModuleShortcut(name, () => button.ClickButton(false), module);
					KeyboardShortcutManager.RegisterShortcut(shortcut);
					module.m_shortcuts.Add(shortcut);
				}
			}

			public void AddControl(MixerControlInfo _info)
			{
				m_controls.Add(_info);
				OnMute += _info.OnMute;
				OnLoop += _info.OnLoop;
				OnPlay += _info.OnPlay;
			}

			public void RemoveControl(MixerControlInfo _info)
			{
				m_controls.Remove(_info);
				OnMute -= _info.OnMute;
				OnLoop -= _info.OnLoop;
				OnPlay -= _info.OnPlay;
			}

			/// <summary>
			/// The group shows muted only when every control is muted. All is true on an empty
			/// list, so a group with no controls reports muted; CheckPlaying and CheckLooped follow
			/// the same rule.
			/// </summary>
			public void CheckMuted()
			{
				if(m_controls.All(_m => _m.Muted))
				{
					MuteButton.Icon = MuteButtonImage;
					Muted = true;
				}
				else
				{
					MuteButton.Icon = VolumeButtonImage;
					Muted = false;
				}
			}

			public void CheckPlaying()
			{
				if (m_controls.All(_m => _m.Playing))
				{
					PlayButton.Icon = PauseButtonImage;
					Playing = true;
				}
				else
				{
					PlayButton.Icon = PlayButtonImage;
					Playing = false;
				}
			}

			public void CheckLooped()
			{
				if (m_controls.All(_m => _m.Looped))
				{
					LoopButton.Pressed = true;
					Looped = true;
				}
				else
				{
					LoopButton.Pressed = false;
					Looped = false;
				}
			}

			/// <summary>
			/// Disabled when the group has no controls or every control is disabled (closed or with
			/// a missing file); the group's buttons and volume slider follow the flag.
			/// </summary>
			public void CheckActive()
			{
				if (m_controls.All(_m => _m.Disabled) || m_controls.Count == 0)
				{
					Disabled = true;
				}
				else
				{
					Disabled = false;
				}

				LoopButton.Deactivated = Disabled;
				MuteButton.Deactivated = Disabled;
				PlayButton.Deactivated = Disabled;
				StopButton.Deactivated = Disabled;
				VolumeSlider.Deactivated = Disabled;
			}

			/*
			 * private methods / delegate callbacks
			 */
			private void TogglePlayAll()
			{
				// Broadcasts the opposite of the group's current flag to each control's play
				// handler, then flips the flag; those handlers only set each control's Playing,
				// while playback itself runs through each control's onPlayClicked, hooked to the
				// same button.
				if (Playing)
				{
					if (OnPlay != null)
					{
						OnPlay.Throw(new object[] { false });
					}

					PlayButton.Icon = PauseButtonImage;
				}
				else
				{
					if (OnPlay != null)
					{
						OnPlay.Throw(new object[] { true });
					}

					PlayButton.Icon = PlayButtonImage;
				}

				Playing = !Playing;
			}

			private void ToggleMuteAll()
			{
				// Same pattern for mute: each control's handler sets its gain to zero or back to
				// the sound's volume.
				if (Muted)
				{
					if (OnMute != null)
					{
						OnMute.Throw(new object[] { false });
					}

					MuteButton.Icon = VolumeButtonImage;
				}
				else
				{
					if (OnMute != null)
					{
						OnMute.Throw(new object[] { true });
					}

					MuteButton.Icon = MuteButtonImage;
				}

				Muted = !Muted;
			}

			private void ToggleLoopAll()
			{
				// Same pattern for loop: each control's handler sets its loop flag, its instance's
				// looping and its loop button.
				if (Looped)
				{
					if (OnLoop != null)
					{
						OnLoop.Throw(new object[] { false });
					}

					LoopButton.Pressed = false;
				}
				else
				{
					if (OnLoop != null)
					{
						OnLoop.Throw(new object[] { true });
					}

					LoopButton.Pressed = true;
				}

				Looped = !Looped;
			}

			/// <summary>
			/// Returns null when the gadget's Tag does not hold a MixerGroupInfo.
			/// </summary>
			public static MixerGroupInfo GetGroupFromParent(GUIBase _parent)
			{
				return _parent.Tag as MixerGroupInfo;
			}
		}
		#endregion

		/// <summary>
		/// What one link button needs: the two groups it joins, whether it is active, the handlers
		/// ActivateLink hooks on, and both groups' gadgets, found once when the entry is made so
		/// activating and deactivating need no lookups.
		/// </summary>
		private class LinkControlInfo
		{
			public GUIBase leftLinkedGroup;
			public GUIBase rightLinkedGroup;
			public bool isLinked;

			// Link button delegate
			public ButtonClick onLinkClicked;

			// Groups volume sliders updating delegates
			public SliderChangedCallback updateLeftVolume;
			public SliderChangedCallback updateRightVolume;

			// Delegates to relay group buttons to the partner group
			public ButtonClick leftPlayClicked;
			public ButtonClick leftStopClicked;
			public ButtonClick leftLoopClicked;
			public ButtonClick leftMuteClicked;

			public ButtonClick rightPlayClicked;
			public ButtonClick rightStopClicked;
			public ButtonClick rightLoopClicked;
			public ButtonClick rightMuteClicked;

			// Group volume sliders
			public Slider leftVolume;
			public Slider rightVolume;

			// Group play buttons
			public Button leftPlay;
			public Button rightPlay;

			// Group loop buttons
			public Button leftLoop;
			public Button rightLoop;

			// Group stop buttons
			public Button leftStop;
			public Button rightStop;

			// Group mute buttons
			public Button leftMute;
			public Button rightMute;

            // Left and Right mixer groups
            public Group leftColumn;
            public Group rightColumn;

            // Left and Right volume group boxes
            public Grid leftVolumeGroup;
            public Grid rightVolumeGroup;
        }

		// Methods to handle changes within the editor that might affect gameplay settings
		public delegate void PlayEvent(bool _isPlaying);
		public delegate void MuteEvent(bool _mute);
		public delegate void LoopEvent(bool _loop);

        /// <summary>
        /// A bookmark that records which mixer made it, the sound names of each grid column that
        /// has sounds, and the grid column indices whose group is the left side of an active link.
        /// </summary>
        public class SoundMixerBookmark : Bookmark, IEquatable<SoundMixerBookmark>
        {
			public override bool Equals(object obj)
			{
				SoundMixerBookmark _rhs = obj as SoundMixerBookmark;
				if (_rhs == null)
					return false;

				return Equals(_rhs);
			}

			public override int GetHashCode()
			{
				return (_mixerId.GetHashCode() ^ _sounds.GetHashCode() ^ _activeLinks.GetHashCode()).GetHashCode();
			}

			/// <summary>
			/// Equal when both have the same mixer id, the same number of columns and of link
			/// entries, and the same sound names in the same order in every column; the link
			/// indices are compared only by count. The loops walk from the last entry to the first.
			/// </summary>
			public bool Equals(SoundMixerBookmark _rhs)
			{
				// If parameter is null, return false.
				if (_rhs == null)
					return false;

				// Optimization for a common success case.
				if (this == _rhs)
					return true;

				// If the mixer or the sizes differ, return false.
				if (_mixerId != _rhs._mixerId || _sounds.Count != _rhs._sounds.Count || _activeLinks.Count != _rhs._activeLinks.Count)
					return false;

				// Return true if the fields match:
				int numSounds = _sounds.Count;
				for (int a = numSounds; a > 0; --a)
				{
					List<string> groupA = _sounds[a - 1];
					List<string> groupB = _rhs._sounds[a - 1];

					int numCols = groupA.Count;
					if (numCols != groupB.Count)
						return false;

					for (int b = numCols; b > 0; --b)
					{
						if (groupA[b - 1] != groupB[b - 1])
							return false;
					}
				}

				return true;
			}

			public Guid _mixerId = Guid.Empty;
            public List<List<string>> _sounds = new List<List<string>>();
            public List<int> _activeLinks = new List<int>();
        }

		/// <summary>
		/// Reacts to a watched sound's property change on each of its controls. A rename stops
		/// playback and, when Stop returns true, marks the instance so the stop handler runs the
		/// rename cleanup once stopped; the captions then take the new name and the instance is
		/// switched to the renamed asset. A volume change moves the control's own volume slider.
		/// </summary>
		private void OnSoundChange(object _obj, string _property)
		{
			GMSound sound = _obj as GMSound;
			if (sound == null)
				return;

			List<SoundMixerInfo> mixerInfos;
			if (!m_sounds.TryGetValue(sound.id, out mixerInfos))
				return;

			foreach (SoundMixerInfo mixerInfo in mixerInfos)
			{
				SoundInstance instance = mixerInfo.Instance;
				Grid panel = mixerInfo.Panel;
				MixerControlInfo ctrlInfo = panel.Tag as MixerControlInfo;

				if (ctrlInfo != null && sound.id == ctrlInfo.sound)
				{
					if ("name" == _property)
					{
						// The file moves with the rename, so stop playback and tidy up once stopped
						if (instance.Stop())
						{
							instance.PathRenamed = true;
						}

						Label soundName = panel.FindGadget<Label>("sound_name");
						Group titleBar = panel.FindGadget<Group>("titlebar");

						if (soundName != null)
						{
							soundName.Caption = sound.name;
						}

						if (titleBar != null)
						{
							titleBar.ToolTipCaption = sound.name;
						}

						instance.SwapAsset(sound);
					}
					else if ("volume" == _property)
					{
						panel.FindGadget<Slider>("volume_slider").SliderValue = sound.volume;
					}
				}
			}
		}

		/// <summary>
		/// Closes each control of a deleted sound by raising its close-button click; that destroys
		/// the control, and its destroy handler removes it from this list, which is what ends the
		/// loop.
		/// </summary>
		private void OnSoundDelete(object _obj)
		{
			GMSound sound = _obj as GMSound;
			if (sound == null)
				return;

			List<SoundMixerInfo> mixerInfos;
			if (!m_sounds.TryGetValue(sound.id, out mixerInfos))
				return;

			// Closing a control removes it from the list
			while (mixerInfos.Count > 0)
			{
				mixerInfos[0].Panel.FindGadget<Button>("close_button").OnButtonClick.Throw(new object[0]);
			}
		}

		/// <summary>
		/// Stops every instance playing the given sound; a sound with no controls here is ignored.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction("mixer_stop_sound", "stop_sound", "Stop sound in mixer playing", "function")]
		public void StopSound(IdReference _controller)
		{
			List<SoundMixerInfo> mixerInfos;
			if (m_sounds.TryGetValue(_controller, out mixerInfos))
			{
				foreach (SoundMixerInfo info in mixerInfos)
				{
					info.Instance.Stop();
				}
			}
		}

		/// <summary>
		/// Depth-first search of the dragged tree nodes: true as soon as a node, or a childless
		/// child of one, is tagged with an IdReference; children that have children of their own
		/// are pushed and searched in turn.
		/// </summary>
		private bool FindSoundControllerInDropList(List<GUIBase> _gadgets)
		{
			Stack<TreeViewNode> nodes = new Stack<TreeViewNode>();
			for (int i = 0; i < _gadgets.Count; ++i)
			{
				if (_gadgets[i] is TreeViewNode)
				{
					nodes.Push(_gadgets[i] as TreeViewNode);
				}
			}

			while (nodes.Count != 0)
			{
				TreeViewNode node = nodes.Pop();
				if (node.Tag is IdReference)
					return true;

				foreach (TreeViewNode child in node.Nodes)
				{
					TreeViewNode resourceChild = child as TreeViewNode;
					if (child.Nodes.Count == 0)
					{
						if (resourceChild.Tag is IdReference)
							return true;
					}
					else
					{
						nodes.Push(resourceChild);
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Removes OnSoundChange and OnSoundDelete from each sound once, stops every instance and
		/// empties the map, leaving it non-null.
		/// </summary>
		private void StopSounds()
		{
			foreach (KeyValuePair<IdReference, List<SoundMixerInfo>> pair in m_sounds)
			{
				IdReference sound = pair.Key;
				sound.resource.StopWatchingForChange(OnSoundChange, null);
				sound.resource.OnDeleted -= OnSoundDelete;

				foreach (SoundMixerInfo info in pair.Value)
				{
					info.Instance.Stop();
				}
			}

			m_sounds.Clear();
		}

		/// <summary>
		/// Close begin and close complete both end in the full teardown.
		/// </summary>
		private void OnCloseWindow()
		{
			OnDestroyed(null);
		}

		/// <summary>
		/// Tears the mixer down: stops all sounds, unhooks the window events that lead here, leaves
		/// OpenSoundMixers, unhooks the project's resource events, destroys the drop indicator and
		/// deactivates the module. With m_editorWindow nulled, a later OpenSoundMixer on this
		/// module would build a new window.
		/// </summary>
		private void OnDestroyed(GUIBase _sender)
		{
			StopSounds();

			if (m_editorWindow != null)
			{
				m_editorWindow.OnCloseBegin -= OnCloseWindow;
				m_editorWindow.OnCloseComplete -= OnCloseWindow;
				m_editorWindow.OnDestroyed -= OnDestroyed;
			}

			OpenSoundMixers.Remove(m_id);

			GMProject project = ProjectManager.Current;
			if (project != null)
			{
				project.OnResourceAdded -= Project_OnResourceAddedRemoved;
				project.OnResourceRemoved -= Project_OnResourceAddedRemoved;
			}

			m_dropTargetIndicator.Destroy();
			m_editorWindow = null;

			PluginManager.ResourceEditorManager.DeactivateModule(typeof(SoundMixerModule), this);
		}

		/// <summary>
		/// Closing with Cancel fires the close events that lead to OnDestroyed.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction("close_sound_mixer", "close_project_layout", "Close sound mixer", "function")]
		public void close_sound_mixer()
		{
			if (m_editorWindow != null)
			{
				m_editorWindow.Close(eWindowCloseReason.Cancel);
			}
		}

		/// <summary>
		/// Does nothing before m_sounds exists. Writes a SoundMixer element with m_id, one column
		/// element per grid column that has sounds, and the workspace chain. A column records its
		/// grid index, the caption of its selected audio group (empty when none) and linked="true"
		/// when its group is the left side of an active link; sounds are saved by resource name.
		/// With [A, L, B, +], A is saved with index 0 and B with index 2, the link cell having no
		/// mixer column.
		/// </summary>
		private void SaveLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
		{
			if (m_sounds != null)
			{
				XmlElement mixerElement = _xmlDoc.CreateElement("SoundMixer");
				mixerElement.SetAttribute("id", m_id.ToString());

				Grid mixerGrid = m_editorWindow.FindGadget<Grid>("mixer_grid");
				if (mixerGrid == null)
					return;

				// We want a deep save layout, we also want to save each individual
				// sound mixer i.e. Mix group and layout recursively. The layout
				// will then need to be duplicated in the module
				for (int i = 0; i < (mixerGrid.NumColumns - 1); ++i)
				{
					StackPanel mixerPanel = mixerGrid.GridCells[i].FindGadget<StackPanel>("mixer_column");

					// Non-null find result confirms we're in a sound mixer group
					if (mixerPanel != null)
					{
						List<GUIBase> audioGroupSelection = mixerGrid.GridCells[i].FindGadget<ComboBox>("group_list").SelectionListBox.GadgetSelections;
						string resName = audioGroupSelection.Count > 0 ? (audioGroupSelection[0] as Label).Caption : "";

						List<GUIBase> soundControls = new List<GUIBase>();
						XmlElement mixerColumn = _xmlDoc.CreateElement("column");
						mixerColumn.SetAttribute("selected_group", resName);
						mixerColumn.SetAttribute("index", i.ToString());

						GUIBase mixerGroup = mixerGrid.GridCells[i].FindGadget("soundmixer_group");
						for (int j = 0; j < m_linkedGroups.Count; ++j)
						{
							LinkControlInfo linkInfo = m_linkedGroups.ElementAt(j).Value;
							if (linkInfo.isLinked && mixerGroup == linkInfo.leftLinkedGroup)
							{
								mixerColumn.SetAttribute("linked", "true");
							}
						}

                        uint numSounds = 0;
                        // Grids that carry a tag other than a MixerControlInfo, such as the volume
                        // box, append no sound element.
                        mixerGrid.GridCells[i].FindGadgets(typeof(Grid), soundControls);
						for (int j = 0; j < soundControls.Count; ++j)
						{
							Grid soundControl = soundControls[j] as Grid;
							if (soundControl != null && soundControl.Tag != null)
							{
								XmlElement soundElement = _xmlDoc.CreateElement("sound");
                                var ctrlInfo = soundControl.Tag as MixerControlInfo;
								if (ctrlInfo != null) {
									soundElement.SetAttribute("name", ctrlInfo.sound.resource.name);

									mixerColumn.AppendChild(soundElement);
                                    ++numSounds;
								}
							}
						}

                        if (0 < numSounds)
                            mixerElement.AppendChild(mixerColumn);
                    }
                }

				WorkspaceChain chain = m_ide.WindowManager.FindParentChain(m_editorWindow);
				if (chain != null)
				{
					WorkspaceChainInfo chainInfo = new WorkspaceChainInfo(chain, "WorkspaceChain");
					chainInfo.SaveLayout(_xmlDoc, mixerElement);
				}

				_layoutNode.AppendChild(mixerElement);
			}
		}

		/// <summary>
		/// Rebuilds groups from a SoundMixer element, only while m_sounds is still null. Names are
		/// resolved against the current project and unmatched names are dropped, so a column may
		/// come back empty. m_groupCount restarts at 0 and one group is added per saved column;
		/// each saved link index i then clicks the link button in cell i + 1, and the combo
		/// selections are applied in order to the cells that have a combo.
		/// </summary>
		public void RestoreLayout(XmlNode _layoutNode)
		{
			if (m_sounds != null)
				return;

			m_sounds = new Dictionary<IdReference, List<SoundMixerInfo>>();

			List<int> activeLinks = new List<int>();
            List<List<string>> guids = new List<List<string>>();
			List<string> comboSelect = new List<string>();

			XmlElement layoutElement = _layoutNode as XmlElement;
			if (layoutElement != null && layoutElement.LocalName == "SoundMixer")
			{
				for (int i = 0; i < layoutElement.ChildNodes.Count; ++i)
				{
					XmlElement columnNode = layoutElement.ChildNodes[i] as XmlElement;
					if (columnNode != null && "column" == columnNode.LocalName)
					{
						comboSelect.Add(columnNode.HasAttribute("selected_group") ? columnNode.Attributes["selected_group"].Value : "");

						if (columnNode.HasAttribute("index") && columnNode.HasAttribute("linked"))
						{
							// bool.Parse and int.Parse throw on text that is not a boolean or a
							// whole number.
							if (bool.Parse(columnNode.Attributes["linked"].Value))
								activeLinks.Add(int.Parse(columnNode.Attributes["index"].Value));
						}

						List<string> soundNames = new List<string>();
						for (int j = 0; j < columnNode.ChildNodes.Count; ++j)
						{
							XmlElement soundElement = columnNode.ChildNodes[j] as XmlElement;
							if (soundElement != null && "sound" == soundElement.LocalName)
							{
								soundNames.Add(soundElement.GetAttribute("name"));
							}
						}
						guids.Add(soundNames);
					}
				}
			}

            List<List<IdReference>> sounds = new List<List<IdReference>>();
            BuildSoundsFromLayout(guids, ref sounds);

			Grid mixerGrid = m_editorWindow.FindGadget<Grid>("mixer_grid");
			if (mixerGrid == null)
				return;

			m_groupCount = 0;
			foreach (List<IdReference> cols in sounds)
			{
				AddSoundsToColumns(mixerGrid, cols);
			}

			// A saved index is the left group's column in the saved grid; its link is looked up in
			// cell i + 1 of the rebuilt grid, and a cell without a link split is skipped.
			foreach (int linkIndex in activeLinks)
			{
				Grid linkToSplitBetween = mixerGrid.GridCells[linkIndex + 1].FindGadget<Grid>("linker_split");
				if (linkToSplitBetween != null)
				{
					linkToSplitBetween.FindGadget<Button>("link_button").ClickButton(false);
					UpdateMixerLinks(mixerGrid);
				}
			}

			// Restore the selected audio group in each combo
			for (int i = 0, comboSelectIndex = 0; i < mixerGrid.NumColumns && comboSelectIndex < comboSelect.Count; ++i)
			{
				// The n-th saved selection goes to the n-th cell that has a combo, matched by
				// caption text.
				ComboBox combo = mixerGrid.GridCells[i].FindGadget<ComboBox>("group_list");
				if (combo != null)
				{
					combo.SelectionListBox.SelectSingleListItem(comboSelect[comboSelectIndex++]);
				}
			}
		}

		/// <summary>
		/// Defers opening until the IDE reports its layout restore complete, then opens the mixer
		/// from the node along with any saved sound-player chain. Both handlers remove themselves
		/// when they fire, and a project closed first cancels the pending open.
		/// </summary>
		private void LoadProjectLayout(XmlNode _layoutNode)
		{
			XmlElement layoutElement = _layoutNode as XmlElement;
			if (layoutElement != null && layoutElement.LocalName == "SoundMixer")
			{
                TabItem workspaceTab = m_ide.WindowManager.CurrentWorkspace;
                XmlNode chainNode = layoutElement.SelectSingleNode("WorkspaceChain");

				WorkspaceChainInfo chainInfo = null;
				if (chainNode != null)
				{
					// User has an underlying sound player chain so lets restore it
					chainInfo = new WorkspaceChainInfo("WorkspaceChain");
					chainInfo.LoadLayout(chainNode);
				}

                Action onCompleteRestore = null;
                onCompleteRestore = () =>
				{
					IDE.OnCompleteLayoutRestore.RemoveThis();
					OpenSoundMixer(workspaceTab, null, chainInfo, _layoutNode);
					onCompleteRestore = null;
				};
				IDE.OnCompleteLayoutRestore += onCompleteRestore;

				IDE.OnProjectClosed += () =>
				{
					IDE.OnProjectClosed.RemoveThis();
					if (onCompleteRestore != null)
					{
						IDE.OnCompleteLayoutRestore -= onCompleteRestore;
						onCompleteRestore = null;
					}
				};
			}
		}

        /// <summary>
        /// Turns each list of saved names into sound ids by taking the first project sound with
        /// that name; names with no match, or no current project, are left out, but each saved
        /// column still adds a list, so column positions are kept.
        /// </summary>
        private void BuildSoundsFromLayout(List<List<string>> _guids, ref List<List<IdReference>> _sounds)
        {
            foreach (List<string> group in _guids)
            {
                List<IdReference> groupIds = new List<IdReference>();
                foreach (string guid in group)
                {
                    IdReference soundID = ProjectInfo.Current?.GetResourcesByType<GMSound>()?.Find(x => x.name == guid)?.id;
                    if (null != soundID)
                    {
                        groupIds.Add(soundID);
                    }
                }
                _sounds.Add(groupIds);
            }
        }

		/// <summary>
		/// Attaches a new control to its group: the group's play and stop buttons also run the
		/// control's handlers, the group volume slider drives the control's gain while moving and
		/// sets the sound's volume on release, and the control joins the group's mute, loop and
		/// play broadcasts. CreateMixerControl must already have stored the MixerControlInfo in the
		/// control's Tag.
		/// </summary>
		private void LinkControlToGroup(Grid _control, GUIBase _group)
		{
			StackPanel mixerColumn = _group.FindGadget<StackPanel>("mixer_column");
			Slider volume = _group.FindGadget<Slider>("group_volume");
			Button play = _group.FindGadget<Button>("group_play");
			Button loop = _group.FindGadget<Button>("group_loop");
			Button stop = _group.FindGadget<Button>("group_stop");

			MixerControlInfo ctrlInfo = _control.Tag as MixerControlInfo;

			// Link play stop and loop delegates
			play.OnButtonClick += ctrlInfo.onPlayClicked;
			stop.OnButtonClick += ctrlInfo.onStopClicked;

			volume.OnSliderValueChanged += ctrlInfo.onVolumeChanged;
			volume.OnSliderChangeComplete += ctrlInfo.onVolumeChangeComplete;
			volume.OnSliderChangeComplete += ctrlInfo.onGroupVolumeChangeComplete;

			ctrlInfo.group = _group;
			ctrlInfo.column = mixerColumn;
			ctrlInfo.groupLoopButton = loop;
			ctrlInfo.groupPlayButton = play;

			MixerGroupInfo group = MixerGroupInfo.GetGroupFromParent(_group);
			group.AddControl(ctrlInfo);
		}

		/// <summary>
		/// Reverse of LinkControlToGroup, run from the control's destroy handler; each group gadget
		/// is looked up again and skipped when not found.
		/// </summary>
		private void UnlinkControlFromGroup(Grid _control, GUIBase _group)
		{
			Slider volume = _group.FindGadget<Slider>("group_volume");
			Button play = _group.FindGadget<Button>("group_play");
			Button loop = _group.FindGadget<Button>("group_loop");
			Button stop = _group.FindGadget<Button>("group_stop");

			MixerControlInfo ctrlInfo = _control.Tag as MixerControlInfo;

			if (play != null)
			{
				play.OnButtonClick -= ctrlInfo.onPlayClicked;
			}

			if (stop != null)
			{
				stop.OnButtonClick -= ctrlInfo.onStopClicked;
			}

			MixerGroupInfo group = MixerGroupInfo.GetGroupFromParent(_group);
			group.RemoveControl(ctrlInfo);

			if (volume != null)
			{
				volume.OnSliderValueChanged -= ctrlInfo.onVolumeChanged;
				volume.OnSliderChangeComplete -= ctrlInfo.onVolumeChangeComplete;
				volume.OnSliderChangeComplete -= ctrlInfo.onGroupVolumeChangeComplete;
			}
		}

		/// <summary>
		/// Builds one sound's control: a new SoundInstance, the control layout and the handlers
		/// between them, with its MixerControlInfo in the grid's Tag and a SoundMixerInfo added to
		/// m_sounds under the sound id. The returned grid is in no column or group yet; callers add
		/// it and then call LinkControlToGroup.
		/// </summary>
		private Grid CreateMixerControl(IdReference _sound)
		{
			SoundInstance iSound = new SoundInstance(new PlaybackConfiguration { sound = _sound.resource as GMSound });

			// Give the sound a short while to retrieve its properties (e.g. duration)
			for (int i = 0; i < 5; ++i)
			{
				// Waits up to five times 100 ms for the asset handle to stop being -1, blocking
				// the calling thread for at most about half a second; after that the control is
				// built anyway, with whatever Duration the instance reports.
				if (iSound.AssetHandle != -1)
				{
					break;
				}

				System.Threading.Thread.Sleep(100);
			}

			Grid mixerControl = m_ide.WindowManager.CreateLayout("SoundMixerControl")[0] as Grid;

			GMSound sndObj = _sound.resource as GMSound;

			Group windowTitleBar = mixerControl.FindGadget<Group>("titlebar");
			windowTitleBar.AllowDrag = true;
			// m_mixerTag marks this title bar as a draggable control for the column drop handlers,
			// which reach the control grid two focus parents up.
			windowTitleBar.Tag = m_mixerTag;
			windowTitleBar.StyleName = InactiveMixerTitle;
			// The title keeps the active style while the sound plays or the title has focus.
			windowTitleBar.OnFocus += (bool _hasFocus) =>
			{
				if ((SoundInstance.SoundState.Playing == iSound.State) || _hasFocus)
				{
					windowTitleBar.StyleName = ActiveMixerTitle;
				}
				else
				{
					windowTitleBar.StyleName = InactiveMixerTitle;
				}
			};

			mixerControl.BindModelObject(sndObj);
			mixerControl.StyleName = InactiveMixerControl;
			mixerControl.Width = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage, false);

			Button playButton = mixerControl.FindGadget<Button>("play_button");
			ToggleButton loopButton = mixerControl.FindGadget<ToggleButton>("loop_button");
			Button stopButton = mixerControl.FindGadget<Button>("stop_button");

			CloseButton closeButton = mixerControl.FindGadget<CloseButton>("close_button");

			Slider volumeSlider = mixerControl.FindGadget<Slider>("volume_slider");

			Label windowTitle = mixerControl.FindGadget<Label>("sound_name");

			Button expand = mixerControl.FindGadget<Button>("toggle_expanded");

			Slider positionSlider = mixerControl.FindGadget<Slider>("playback_position");
			Label compactDuration = mixerControl.FindGadget<Label>("compact_duration");
			Label expandedDuration = mixerControl.FindGadget<Label>("expanded_duration");

			Button muteButton = mixerControl.FindGadget<Button>("mute_button");

			Group titleGroup = mixerControl.FindGadget<Group>("titlebar");

			windowTitle.Caption = _sound.resource.name;
			titleGroup.ToolTipCaption = _sound.resource.name;

			positionSlider.MinValue = 0;
			// The slider runs from 0 to the Duration known now; UnlockPlayButtons sets the maximum
			// again when a changed file is found.
			positionSlider.MaxValue = iSound.Duration;

			compactDuration.Caption = "";

			MixerControlInfo info = new MixerControlInfo();
			info.sound = _sound;
			// Run by the group play button. With the play icon shown, a missing preferred audio
			// device shows the shared warning; otherwise a sound not already playing starts,
			// resuming at the slider position unless it was stopped, in which case it starts from
			// the beginning. With the pause icon shown the sound pauses.
			info.onPlayClicked = () =>
			{
				// If the state was stopped, start from the beginning once all clicks have been resolved
				float positionToStartFrom = positionSlider.SliderValue;
				if (playButton.Icon.Contains(RalvoVel.GetFileName(PlayButtonImage)))
				{
					if (SoundDeviceManager.PreferredDevice == null)
					{
						DisplayDeviceErrorDialog();
						return;
					}

					if (SoundInstance.SoundState.Playing != iSound.State)
					{
						bool restorePosition = iSound.State != SoundInstance.SoundState.Stopped;

						iSound.Play();
						if (restorePosition)
						{
							iSound.Offset = positionToStartFrom;
						}

						playButton.Icon = PauseButtonImage;
					}
				}
				else
				{
					iSound.Pause();

					playButton.Icon = PlayButtonImage;
				}
			};
			// Group stop is passed on by clicking this control's own stop button, so the stop
			// logic lives in one handler.
			info.onStopClicked = () =>
			{
				stopButton.ClickButton(false);
			};
			info.onSeekCallback = (float _value) =>
			{
				iSound.Offset = _value;
			};
			info.duration = expandedDuration;
			info.positionSlider = positionSlider;
			mixerControl.Tag = info;

			info.duration.LocalisationCaption = "SoundMixer_Duration";
			info.duration.LocalisationArguments = new string[] { (iSound.Offset).ToString("0.00"), (iSound.Duration).ToString("0.00") };

			// The duration label follows the slider, showing position and length to two decimals.
			positionSlider.OnSliderValueChanged += (float _value) =>
			{
				info.duration.LocalisationArguments = new string[] { _value.ToString("0.00"), (iSound.Duration).ToString("0.00") };
			};

			List<GUIBase> flowGadgets = new List<GUIBase>();
			// Gadgets in row 2 that take part in flow are collected once, so collapsing can switch
			// their flow off together.
			for (int i = 0; i < mixerControl.NumColumns; ++i)
				mixerControl[i, 2].FindGadgets(ref flowGadgets, (GUIBase g) => g.AcceptsFlow);

			// Setup the expand/compact functionality
			float controlGridHeight = mixerControl.GridRowLayout[2].value;

			// Sound Toggle Button
			expand.OnButtonClick.DoEveryTime(() =>
			{
				// The expand-down icon means the control is collapsed: expanding restores row 2's
				// saved height and flow and moves the duration text to the expanded label;
				// collapsing sets the row to 0 and moves it to the compact label. The label not in
				// use is blanked.
				if (expand.Icon.Contains(RalvoVel.GetFileName(ExpandDownButtonImage)))
				{
					mixerControl.GridRowLayout[2] = new GridLayout(controlGridHeight, mixerControl.GridRowLayout[2].mode);

					foreach (GUIBase f in flowGadgets)
						f.AcceptsFlow = true;
					
					expand.Icon = ExpandUpButtonImage;

					info.duration = expandedDuration;
					compactDuration.LocalisationCaption = null;
					compactDuration.Caption = "";
				}
				else
				{
					mixerControl.GridRowLayout[2] = new GridLayout(0, mixerControl.GridRowLayout[2].mode);

					foreach (GUIBase f in flowGadgets)
						f.AcceptsFlow = false;

					expand.Icon = ExpandDownButtonImage;

					info.duration = compactDuration;
					expandedDuration.LocalisationCaption = null;
					expandedDuration.Caption = "";
				}

				info.duration.LocalisationCaption = "SoundMixer_Duration";
				info.duration.LocalisationArguments = new string[] { (iSound.Offset).ToString("0.00"), (iSound.Duration).ToString("0.00") };

				mixerControl.DirtyLayout();

				// After the control's next layout the column is marked dirty once, so it re-stacks
				// to the control's new height; the handler removes itself.
				LayoutCallback dirtyCols = (bool _updated, rect _contentArea, rect _clipArea) =>
				{
					mixerControl.OnLayoutUpdate.RemoveThis();
					info.column.DirtyLayout();
				};

				mixerControl.OnLayoutUpdate += dirtyCols;
			});

			// The play button toggles between play and pause
			playButton.OnButtonClick += () =>
			{
				// If the state was stopped, start from the beginning once all clicks have been resolved
				if (playButton.Icon.Contains(RalvoVel.GetFileName(PlayButtonImage)))
				{
					if (SoundDeviceManager.PreferredDevice == null)
					{
						DisplayDeviceErrorDialog();
						return;
					}

					// Read before Play, so a paused sound resumes where the slider stands.
					float positionToStartFrom = positionSlider.SliderValue;
					bool restorePosition = iSound.State != SoundInstance.SoundState.Stopped;

					iSound.Play();
					if (restorePosition)
					{
						iSound.Offset = positionToStartFrom;
					}

					playButton.Icon = PauseButtonImage;
				}
				else
				{
					iSound.Pause();
					playButton.Icon = PlayButtonImage;
				}
			};

			// Stop button
			stopButton.OnButtonClick += () =>
			{
				// Stop puts the slider back to 0 and shows the play icon at once; the OnStop
				// handler does the same after layout.
				iSound.Stop();

				positionSlider.SliderValue = 0;

				playButton.Icon = PlayButtonImage;
			};

			// Close button!
			closeButton.OnButtonClick += () =>
			{
                // Destroying first runs the destroy handler, which takes the control out of its
                // group, so the group's CheckActive then counts only the controls left.
                mixerControl.Destroy();
				info.Disabled = true;
				info.CheckActive();
			};

			// Mute button
			MuteEvent onMute = (bool _mute) =>
			{
				info.Muted = _mute;
				if (_mute)
				{
					iSound.Gain = 0;
					muteButton.Icon = MuteButtonImage;
				}
				else
				{
					iSound.Gain = ((GMSound)_sound.resource).volume;
					muteButton.Icon = VolumeButtonImage;
				}
			};
			info.OnMute += onMute;

			muteButton.OnButtonClick += () =>
			{
				// Mutes when the volume icon shows and unmutes otherwise, then lets the group
				// recompute its mute button.
				onMute(muteButton.Icon.Contains(RalvoVel.GetFileName(VolumeButtonImage)));
				info.MuteChanged();
			};

			PlayEvent playCb = (bool _playing) =>
			{
				info.Playing = _playing;
			};
			info.OnPlay += playCb;

			// Sound Loop Button
			LoopEvent onLoop = (bool _loop) =>
			{
				info.Looped = _loop;
				iSound.Loop = _loop;
				loopButton.Pressed = _loop;
			};
			info.OnLoop += onLoop;

			loopButton.OnButtonClick += () =>
			{
				onLoop(loopButton.Pressed);
				info.LoopChanged();
			};

			// Volume Slider
			info.onVolumeChanged = (float _value) =>
			{
				// Moving the volume while muted clears the mute, so the new gain is heard.
				if (muteButton.Icon.Contains(RalvoVel.GetFileName(MuteButtonImage)))
				{
					muteButton.Icon = VolumeButtonImage;
					info.Muted = false;
					info.MuteChanged();
				}

				iSound.Gain = _value;
			};

			// Releasing the slider records the sound's new volume as one undoable action, skipped
			// while another undo action is current.
			info.onVolumeChangeComplete = (float _value) =>
			{
				if (UndoManager.CurrentAction != null)
					return;

				UndoManager.DoUndoableAction("Volume Changed", _sound.resource as GMSound, () =>
				{
					(_sound.resource as GMSound).volume = _value;
				});
			};

			// Used through the group slider: sets the sound's volume directly, without an undo
			// action, and moves this control's slider to match.
			info.onGroupVolumeChangeComplete = (float _value) =>
			{
				(_sound.resource as GMSound).volume = _value;
				volumeSlider.SliderValue = _value;
			};

			/* Destroy Callback */
			mixerControl.OnDestroyed += (GUIBase _gadget) =>
			{
				// Only the SoundMixerInfo for this grid is removed; the sound's list stays in
				// m_sounds even when it becomes empty.
				iSound.Stop();

				List<SoundMixerInfo> mixerInfos;
				if (m_sounds.TryGetValue(_sound, out mixerInfos))
				{
					foreach (SoundMixerInfo mixerInfo in mixerInfos)
					{
						if (mixerInfo.Panel == mixerControl)
						{
							m_sounds[_sound].Remove(mixerInfo);
							break;
						}
					}
				}

				UnlinkControlFromGroup(mixerControl, info.group);
			};

			/* Resource Events */
			_sound.resource.StartWatchingForChange(OnSoundChange, null);
			// These resource watches are removed by StopSounds when the window goes.
			_sound.resource.OnDeleted += OnSoundDelete;

			/* Sound Events */
			iSound.OnEnableLoop.DoEveryTime(() =>
			{
				// Each UI change from a sound event is deferred to the next post-layout pass
				// through DoOnce.
				WindowManager.OnPostLayout.DoOnce(toggleLoop);
				void toggleLoop()
				{
					loopButton.Pressed = true;
				}
			});

			iSound.OnDisableLoop.DoEveryTime(() =>
			{
				WindowManager.OnPostLayout.DoOnce(toggleLoop);
				void toggleLoop()
				{
					loopButton.Pressed = false;
				}
			});


			iSound.OnPlay.DoEveryTime(() =>
			{
				WindowManager.OnPostLayout.DoOnce(toggleplay);
				void toggleplay()
				{
					windowTitleBar.StyleName = ActiveMixerTitle;
					mixerControl.StyleName = ActiveMixerControl;
					info.Playing = true;
					info.PlayChanged();
				}
			});

			iSound.OnPause.DoEveryTime(() =>
			{
				WindowManager.OnPostLayout.DoOnce(toggleplay);
				void toggleplay()
				{
					if (!windowTitleBar.HasFocus)
					{
						windowTitleBar.StyleName = InactiveMixerTitle;
					}

					mixerControl.StyleName = InactiveMixerControl;
					info.Playing = false;
					info.PlayChanged();
				}
			});

			iSound.OnUnPause.DoEveryTime(() =>
			{
				WindowManager.OnPostLayout.DoOnce(toggleplay);
				void toggleplay()
				{
					windowTitleBar.StyleName = ActiveMixerTitle;

					mixerControl.StyleName = ActiveMixerControl;
					info.Playing = true;
					info.PlayChanged();
				}
			});

			iSound.OnStop.DoEveryTime(() =>
			{
				WindowManager.OnPostLayout.DoOnce(toggleplay);
				void toggleplay()
				{
					// Completes a rename begun in OnSoundChange: once the instance has stopped,
					// the sound adapter's cleanup runs and the mark is cleared.
					if (iSound.PathRenamed)
					{
						_sound?.resource?.adapter<GMSoundAdapter>()?.PostRenameCleanup();
						iSound.PathRenamed = false;
					}

					// The UI is reset only if the control still exists and the instance is still
					// stopped when the deferred call runs.
					if (!playButton.Destroyed && iSound.State == SoundInstance.SoundState.Stopped)
					{
						positionSlider.SliderValue = 0;

						playButton.Icon = PlayButtonImage;

						if (!windowTitleBar.HasFocus)
						{
							windowTitleBar.StyleName = InactiveMixerTitle;
						}

						mixerControl.StyleName = InactiveMixerControl;

						info.Playing = false;
						info.PlayChanged();
					}
				}
			});

			// The slider starts at the sound's saved volume and drives this control only; the
			// group slider's handlers are added later by LinkControlToGroup.
			volumeSlider.SliderValue = (_sound.resource as GMSound).volume;
			volumeSlider.OnSliderValueChanged += info.onVolumeChanged;
			volumeSlider.OnSliderChangeComplete += info.onVolumeChangeComplete;

			/* End Sound Event Handlers */

			SoundMixerInfo sndInfo = new SoundMixerInfo();
			sndInfo.Panel = mixerControl;
			sndInfo.Instance = iSound;

			iSound.Gain = ((GMSound)_sound.resource).volume;
			sndInfo.Controller = _sound;

			List<SoundMixerInfo> list;
			// A sound shown in several columns collects one SoundMixerInfo per control under one
			// key.
			if (!m_sounds.TryGetValue(_sound, out list))
			{
				m_sounds[_sound] = new List<SoundMixerInfo>();
			}

			m_sounds[_sound].Add(sndInfo);
			// The file check completes through a callback; while the file is missing the playback,
			// loop, mute and slider gadgets are deactivated and the control counts as disabled for
			// its group.
			FileSystem.FileExists(((GMSound)_sound.resource).GetFullSoundPath(), (FileOpCompleteCallback)((object _status, object _userData) =>
			{
				if ((FileError)_status != FileError.OK)
				{
					playButton.Deactivated = true;
					stopButton.Deactivated = true;
					loopButton.Deactivated = true;
					volumeSlider.Deactivated = true;
					positionSlider.Deactivated = true;
					muteButton.Deactivated = true;
					info.Disabled = true;
				}
				else
				{
					info.Disabled = false;
				}
			}));

			// Deferred to after layout so CheckActive runs once LinkControlToGroup has set
			// info.group and added the control to its group; the handler removes itself.
			PostLayoutEvent fixupFooter = () =>
			{
				WindowManager.OnPostLayout.RemoveThis();
				info.CheckActive();
			};

			WindowManager.OnPostLayout.DoOnce(fixupFooter);

			return mixerControl;
		}

		/*
		 * This is a command that is sent from the sound editor after a file copy has completed. This could
		 * have been caused from a replace sound file or from a manip. We need to check if the file path that
		 * was overwritten (replace sound file causes this) was a path we are using in this module. If so we
		 * need to check the file exists, as this function is called whether the file copy was a
		 * success or not.
		 */
		[global::CorePlugins.Attributes.PluginFunction("sound_mixer_file_updated", "sound_file_updated", "Sound Editor has updated the file, so we need to check and enable our buttons", "command")]
		public void OnSoundFileChanged(IdReference _resource)
		{
			// Sounds without controls in this mixer are ignored. Each control of the sound
			// switches to the new asset, then has its buttons locked or unlocked depending on
			// whether the file exists.
			List<SoundMixerInfo> mixerInfos;
			if (!m_sounds.TryGetValue(_resource, out mixerInfos))
				return;

			string soundFilePath = ((GMSound)_resource.resource).GetFullSoundPath();
			FileSystem.FileExists(soundFilePath, (FileOpCompleteCallback)((object _status, object _userData) =>
			{
				foreach(SoundMixerInfo info in mixerInfos)
				{
					info.Instance.SwapAsset((GMSound)_resource.resource);

					if ((FileError)_status == FileError.OK)
					{
						UnlockPlayButtons(info);
					}
					else
					{
						LockPlayButtons(info);
					}
				}
			}));
		}

		/// <summary>
		/// Deactivates the control's playback gadgets and marks it disabled, so the group
		/// deactivates too when none of its controls is usable.
		/// </summary>
		private void LockPlayButtons(SoundMixerInfo _info)
		{
			Button playButton = _info.Panel.FindGadget<Button>("play_button");
			ToggleButton loopButton = _info.Panel.FindGadget<ToggleButton>("loop_button");
			Button stopButton = _info.Panel.FindGadget<Button>("stop_button");
			Slider volumeSlider = _info.Panel.FindGadget<Slider>("volume_slider");
			Slider positionSlider = _info.Panel.FindGadget<Slider>("playback_position");
			Button muteButton = _info.Panel.FindGadget<Button>("mute_button");

			playButton.Deactivated = true;
			stopButton.Deactivated = true;
			loopButton.Deactivated = true;
			volumeSlider.Deactivated = true;
			positionSlider.Deactivated = true;
			muteButton.Deactivated = true;

			MixerControlInfo ctrlInfo = _info.Panel.Tag as MixerControlInfo;
			if (ctrlInfo != null)
			{
				ctrlInfo.Disabled = true;
				ctrlInfo.CheckActive();
			}
		}

		/// <summary>
		/// Reactivates the gadgets and, for a tagged control, rereads the instance's duration: the
		/// duration caption is set as plain text, the slider maximum is updated and the position
		/// reset to 0.
		/// </summary>
		private void UnlockPlayButtons(SoundMixerInfo _info)
		{
			Button playButton = _info.Panel.FindGadget<Button>("play_button");
			ToggleButton loopButton = _info.Panel.FindGadget<ToggleButton>("loop_button");
			Button stopButton = _info.Panel.FindGadget<Button>("stop_button");
			Slider volumeSlider = _info.Panel.FindGadget<Slider>("volume_slider");
			Slider positionSlider = _info.Panel.FindGadget<Slider>("playback_position");
			Button muteButton = _info.Panel.FindGadget<Button>("mute_button");
			Label compactDuration = _info.Panel.FindGadget<Label>("compact_duration");
			Label expandedDuration = _info.Panel.FindGadget<Label>("expanded_duration");

			playButton.Deactivated = false;
			stopButton.Deactivated = false;
			loopButton.Deactivated = false;
			volumeSlider.Deactivated = false;
			positionSlider.Deactivated = false;
			muteButton.Deactivated = false;

			MixerControlInfo ctrlInfo = _info.Panel.Tag as MixerControlInfo;
			if (ctrlInfo != null)
			{
				ctrlInfo.Disabled = false;
				ctrlInfo.CheckActive();

				float soundDuration = _info.Instance.Duration;

				ctrlInfo.duration.Caption = _info.Instance.Offset.ToString("0.00") + " / " + soundDuration.ToString("0.00") + "s";
				positionSlider.MaxValue = soundDuration;
				positionSlider.SliderValue = 0.0f;
			}
		}

		/*
		 * Bookmarks
		 */
		[global::CorePlugins.Attributes.PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
		public SoundMixerBookmark SetBookmark()
		{
			// Records the mixer in memory much as SaveLayout does: grid column indices of groups
			// on the left of an active link, and the sound names of each column that has sounds.
			// The bookmark's gadget is the active gadget, or the active window when there is none.
			SoundMixerBookmark bookmark = new SoundMixerBookmark();
			bookmark._gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow;
			bookmark._owner = this;

			bookmark._mixerId = m_id;

			Grid mixerGrid = m_editorWindow.FindGadget<Grid>("mixer_grid");
			if (mixerGrid == null)
				return bookmark;

			for (int i = 0; i < (mixerGrid.NumColumns - 1); ++i)
			{
				List<GUIBase> soundControls = new List<GUIBase>();

				GUIBase mixerGroup = mixerGrid.GridCells[i].FindGadget("soundmixer_group");
				for (int j = 0; j < m_linkedGroups.Count; ++j)
				{
					LinkControlInfo linkInfo = m_linkedGroups.ElementAt(j).Value;
					if (linkInfo.isLinked && mixerGroup == linkInfo.leftLinkedGroup)
					{
						bookmark._activeLinks.Add(i);
					}
				}

				List<string> groupSounds = new List<string>();
				mixerGrid.GridCells[i].FindGadgets(typeof(Grid), soundControls);
				for (int j = 0; j < soundControls.Count; ++j)
				{
					Grid soundControl = soundControls[j] as Grid;
					if (soundControl != null)
					{
						MixerControlInfo ctrlInfo = soundControl.Tag as MixerControlInfo;
						if (ctrlInfo != null)
							groupSounds.Add(ctrlInfo.sound.resource.name);
					}
				}

				// Columns without sounds (link columns, empty groups) add no entry.
				if (0 < groupSounds.Count)
					bookmark._sounds.Add(groupSounds);
			}

			return bookmark;
		}

		/// <summary>
		/// A bookmark made by this mixer rebuilds its groups in place from the recorded names and
		/// links. Any other bookmark focuses the mixer with that id when it is still open and
		/// deactivates this module, or else opens a new window from it, whose id OpenSoundMixer
		/// rewrites to m_id so the rebuild branch runs; the bookmark is then pointed at the shown
		/// window.
		/// </summary>
		public void GetBookmark(SolbeTec.Utils.Bookmark _bookmark)
		{
			SoundMixerBookmark bookmark = _bookmark as SoundMixerBookmark;
			if (bookmark == null)
				return;

            // Was this created from this plugin instance's bookmark?
            if (bookmark._mixerId == m_id)
            {
                m_sounds = new Dictionary<IdReference, List<SoundMixerInfo>>();

                List<List<IdReference>> sounds = new List<List<IdReference>>();
                BuildSoundsFromLayout(bookmark._sounds, ref sounds);

                Grid mixerGrid = m_editorWindow.FindGadget<Grid>("mixer_grid");
                if (mixerGrid == null)
                    return;

                m_groupCount = 0;
                foreach (List<IdReference> cols in sounds)
                {
                    AddSoundsToColumns(mixerGrid, cols);
                }

                foreach (int linkIndex in bookmark._activeLinks)
                {
                    // Each recorded index i clicks the link button in cell i + 1, which activates
                    // that link.
                    mixerGrid.GridCells[linkIndex + 1].FindGadget<Grid>("linker_split").FindGadget<Button>("link_button").ClickButton(false);
                }
            }
            else
            {
                SoundMixerModule module;
                Window openSoundMixer;

                if (OpenSoundMixers.TryGetValue(bookmark._mixerId, out module))
                {
                    openSoundMixer = module.m_editorWindow;
                    m_ide.WindowManager.SetFocus(openSoundMixer);
                    m_ide.WindowManager.PanToGadget(openSoundMixer);
                    PluginManager.ResourceEditorManager.DeactivateModule(this.GetType(), this);
                }
                else
                {
                    TabItem workspaceTab = m_ide.WindowManager.CurrentWorkspace;
                    openSoundMixer = OpenSoundMixer(workspaceTab, null, null, null, bookmark);
                }

                if (openSoundMixer == null)
                    return;

                bookmark._gadget = openSoundMixer;
                bookmark._owner = openSoundMixer.Owner;
                Command.execute("update_bookmark", bookmark);
            }
		}

		/// <summary>
		/// Runs on each IDE tick once m_sounds exists: each playing control whose position thumb is
		/// not held has its slider moved to the instance's offset.
		/// </summary>
		[global::CorePlugins.Attributes.PluginFunction("sound_mixer_tick", "ide_tick", "Tick the module...", "command")]
		public void Tick()
		{
			if (m_sounds == null)
				return;

			foreach (var pair in m_sounds)
			{
				foreach (SoundMixerInfo info in pair.Value)
				{
					MixerControlInfo ctrlInfo = info.Panel.Tag as MixerControlInfo;
					if (ctrlInfo.positionSlider != null)
					{
						// Whilst pressed it's the slider that controls the position, otherwise it's the sound instance
						if (!ctrlInfo.positionSlider.Thumb.Pressed && info.Instance != null)
						{
							if (SoundInstance.SoundState.Playing == info.Instance.State)
							{
								// Need to detach the delegate callback for one frame so we can update the position
								ctrlInfo.positionSlider.OnSliderChangeComplete -= ctrlInfo.onSeekCallback;
								ctrlInfo.positionSlider.SliderValue = info.Instance.Offset;
								ctrlInfo.positionSlider.OnSliderChangeComplete += ctrlInfo.onSeekCallback;
							}
						}
					}
				}
			}
		}
		#region IDisposable Support
		private bool disposed = false;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Unregisters the group shortcuts on an explicit Dispose; the finalizer path only marks
		/// the object disposed, and a second call does nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Dispose of managed resources here.
					foreach (Shortcut shortcut in m_shortcuts)
						KeyboardShortcutManager.UnregisterShortcut(shortcut);
					m_shortcuts.Clear();
				}

				disposed = true;
			}
		}

		~SoundMixerModule()
		{
			Dispose(false);
		}
		#endregion
	}
}
