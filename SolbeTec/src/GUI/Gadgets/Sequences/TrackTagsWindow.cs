/*
 * Shows a popup of one sequence track's modifiers as toggle buttons, and lets the user add a
 * modifier from a context menu or remove the toggled ones after a yes/no confirmation, with each
 * change going through UndoManager. Initialise must follow construction to build the layout, wire
 * the buttons and start watching the track. After that, a "modifiers" change on the track rebuilds
 * the buttons and clears the selection. m_tagsMenu and m_removingTags keep the window open while
 * the menu or the dialog is up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class TrackTagsWindow : PopupWindow
{
	private GMBaseTrack m_track;

	private IWindowInterface m_interface;

	private readonly List<IModifier> m_selectedTags = new List<IModifier>(4);

	private ContextMenu m_tagsMenu;

	private Button m_btnAdd;

	private Button m_btnRemove;

	private ConfirmDialog m_dialog;

	/// <summary>
	/// Set while a removal confirmation is pending, and cleared when its dialog is destroyed.
	/// </summary>
	private bool m_removingTags;

	public TrackTagsWindow()
	{
		DestroyOnClose = true;
		StyleName = "track_tags_window";
		CloseOnFocusLost = false;
		// Refuses to close while the add menu or a confirmation is pending, so the window outlives
		// the popups that call back into it.
		TestCanClose = delegate
		{
			if (m_tagsMenu != null)
			{
				return false;
			}
			return (!m_removingTags) ? true : false;
		};
		// Unsubscribes from the track so TrackOnChange cannot reach a destroyed window.
		OnDestroyed.DoEveryTime(delegate
		{
			if (m_track != null)
			{
				m_track.StopWatchingForChange(TrackOnChange);
			}
			if ((m_dialog != null) && !m_dialog.Destroyed)
			{
				m_dialog.Close();
			}
		});
	}

	public void Initialise(IWindowInterface _interface, GMBaseTrack _track)
	{
		m_interface = _interface;
		m_track = _track;
		IList<IGadget> list = _interface.CreateLayout("TrackTagsList");
		// Without exactly one root gadget nothing below runs: no buttons are wired and the track
		// is not watched.
		if (list == null || list.Count != 1)
		{
			YYDebug.MissingLayout("TrackTagsList", "Initialise", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Core\\IDE\\GUI\\Gadgets\\Sequences\\SequenceDopeSheet\\TrackTagsWindow.cs", 43);
			return;
		}
		AddChildGadget((GUIBase)list[0], true);
		// Runs before m_btnRemove is assigned, which is why AddTagButtons checks it for null.
		AddTagButtons(_interface, _track);
		m_btnAdd = FindGadget<Button>("btn_add");
		m_btnAdd.OnButtonClick.DoEveryTime(ShowAllTags);
		m_btnRemove = FindGadget<Button>("btn_remove");
		m_btnRemove.OnButtonClick.DoEveryTime(RemoveSelectedTags);
		m_btnRemove.Deactivated = true;
		_track.StartWatchingForChange(TrackOnChange);
	}

	private void TrackOnChange(object _sender, string _propertyname)
	{
		if (!Destroyed && (_propertyname == "modifiers"))
		{
			AddTagButtons(m_interface, m_track);
		}
	}

	private void ShowAllTags()
	{
		ISequenceExtension extensionForTrackType = SequenceExtensionManager.GetExtensionForTrackType(m_track.GetType());
		m_tagsMenu = new ContextMenu();
		foreach (IModifierExtension modifierExtension in SequenceExtensionManager.GetModifiers())
		{
			IModifier tag = modifierExtension.QueryModifierType();
			if (!extensionForTrackType.SupportsModifier(tag))
			{
				continue;
			}
			MenuEntry menuEntry = m_tagsMenu.AddLocalisedEntry(tag.LocalisedName, tag.Icon, null, delegate
			{
				GMBaseTrack[] trackList = new GMBaseTrack[1] { m_track };
				// On completion, a deep clone of the extension's template is added, so the track
				// never holds the shared instance. Because addModifier is generic, it is closed
				// over the clone's runtime type and invoked by reflection.
				modifierExtension.BeginEdit(m_interface, trackList, tag, delegate
				{
					IModifier clone = tag.DeepClone();
					Type cloneType = clone.GetType();
					MethodInfo add = typeof(GMTrackAdapter).GetMethod("addModifier").MakeGenericMethod(cloneType);
					UndoManager.DoUndoableAction("Add tag", m_track, delegate
					{
						add.Invoke(m_track.adapter<GMTrackAdapter>(), new object[1] { clone });
					});
				});
			});
			Type type = tag.GetType();
			// Modifiers are keyed by Type, so a track holds one of each kind, and the entry for a
			// type the track already has is disabled.
			if ((bool)typeof(GMTrackAdapter).GetMethod("hasModifier").MakeGenericMethod(type).Invoke(m_track.adapter<GMTrackAdapter>(), null))
			{
				menuEntry.Active = false;
				menuEntry.ToolTipLocalisationCaption = "SequenceTooltip_TagAlreadyExists";
			}
			else
			{
				menuEntry.ToolTipLocalisationCaption = tag.LocalisedDescription;
			}
		}
		// Opens at the add button's bottom-right corner: a button at x 100, y 50 with size 20 by
		// 16 places the menu at (120, 66).
		m_tagsMenu.ActivateMenuAtDesktopPos((int)(m_btnAdd.AbsoluteContentRect.x + m_btnAdd.AbsoluteContentRect.w), (int)(m_btnAdd.AbsoluteContentRect.y + m_btnAdd.AbsoluteContentRect.h), m_btnAdd);
		m_tagsMenu.OnActiveStateChange.DoEveryTime(delegate(bool active)
		{
			// Destroying the menu and clearing the field lets TestCanClose pass again.
			if (!active)
			{
				if (!m_tagsMenu.Destroyed)
				{
					m_tagsMenu.Destroy();
				}
				m_tagsMenu = null;
				if (!Destroyed && !Closing)
				{
					m_interface.SetFocus(this, true, false, false);
				}
			}
		});
	}

	private void RemoveSelectedTags()
	{
		if ((m_dialog != null) && !m_dialog.Destroyed)
		{
			m_dialog.Close();
		}
		if (m_selectedTags.Count == 0)
		{
			return;
		}
		m_removingTags = true;
		// The message argument is the localised name of a single tag, or, for two tags A and B,
		// the text GetString(A) + ", " + GetString(B).
		m_dialog = ConfirmDialog.ShowDialog("YesNoDialog", delegate(ConfirmDialog.eResult _result)
		{
			if (_result == ConfirmDialog.eResult.Yes)
			{
				UndoManager.DoUndoableAction("Remove tags", m_track, delegate
				{
					ResourceDictionary<Type, IModifier> modifiers = m_track.modifiers;
					foreach (IModifier selectedTag in m_selectedTags)
					{
						// Removal is by Type key, matching how the modifiers are stored.
						Type key = selectedTag.GetType();
						modifiers.Remove(key);
					}
					m_track.modifiers = modifiers;
				});
			}
		}, "SequenceMessage_DeleteTagMsg", "Dialog_AreYouSure", "machine.Sequences.Delete Tag Dialog", true, -1, new string[] { (m_selectedTags.Count == 1) ? Language.GetString(m_selectedTags[0].LocalisedName) : m_selectedTags.Select((IModifier t) => t.LocalisedName).Aggregate((string c, string n) => Language.GetString(c) + ", " + Language.GetString(n)) });
		// If no dialog appeared, the flag is cleared at once; otherwise it is cleared when the
		// dialog is destroyed.
		if (m_dialog != null)
		{
			m_interface.SetOwner(m_dialog);
			m_dialog.OnDestroyed.DoEveryTime(delegate
			{
				m_removingTags = false;
				if (!Destroyed && !Closing)
				{
					m_interface.SetFocus(this, true, false, false);
				}
			});
		}
		else
		{
			m_removingTags = false;
		}
	}

	private void AddTagButtons(IWindowInterface _interface, GMBaseTrack _track)
	{
		ResourceDictionary<Type, IModifier> modifiers = _track.modifiers;
		if (modifiers == null)
		{
			return;
		}
		StackPanel stack = FindGadget<StackPanel>("panel");
		// The old buttons are discarded, so their selection is cleared and Remove is disabled
		// again.
		stack.RemoveStackedGadgets();
		m_selectedTags.Clear();
		if (m_btnRemove != null)
			m_btnRemove.Deactivated = true;
		using IEnumerator<IModifier> enumerator = modifiers.Values.GetEnumerator();
		while (enumerator.MoveNext())
		{
			IModifier tag = enumerator.Current;
			IList<IGadget> list = _interface.CreateLayout("TrackTagButton");
			if (list == null || list.Count != 1)
			{
				YYDebug.MissingLayout("TrackTagButton", "AddTagButtons", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Core\\IDE\\GUI\\Gadgets\\Sequences\\SequenceDopeSheet\\TrackTagsWindow.cs", 182);
				break;
			}
			ToggleButton toggleButton = (ToggleButton)list[0];
			toggleButton.Icon = tag.Icon;
			toggleButton.ToolTipLocalisationCaption = tag.LocalisedName;
			toggleButton.ToolTipLocalisationDescription = tag.LocalisedDescription;
			// Each closure captures its own tag, declared inside the loop, and Remove stays
			// enabled only while at least one tag is selected.
			toggleButton.OnButtonStateChange.DoEveryTime(delegate(bool _state)
			{
				if (_state)
				{
					m_selectedTags.Add(tag);
				}
				else
				{
					m_selectedTags.Remove(tag);
				}
				m_btnRemove.Deactivated = m_selectedTags.Count == 0;
			});
			stack.AddChildGadget(toggleButton);
		}
	}
}
