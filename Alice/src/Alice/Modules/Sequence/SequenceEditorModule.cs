using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

namespace Alice.Modules.Sequence
{
	using GUIBase = SolbeTec.GUI.GUIBase;

	/// <summary>
	/// The sequence editor: one window per sequence, its canvas (bound to the sequence's head)
	/// above its dope sheet. A request for a sequence that already has an editor focuses it.
	/// Params: [0] the resources to open (or a saved layout node), [1] the workspace tab to open in.
	/// </summary>
	[global::CorePlugins.Attributes.Module("Sequence Editor", "Edits a sequence resource")]
	public class SequenceEditorModule : IProvideIDE, IDisposable, IShortcutContext
	{
		private const string LAYOUT_SEQUENCE_ID = "sequenceId";

		private static readonly Dictionary<GMSequence, SequenceEditorModule> ms_openEditors = new Dictionary<GMSequence, SequenceEditorModule>();

		public static SequencePrefs Preferences { get; private set; }

		public ModulePackage Ide { get; private set; }
		public ModulePackage Package => Ide;

		/// <summary>The sequence being edited.</summary>
		public GMSequence Sequence { get; private set; }

		public Window Window { get; private set; }
		public SequenceCanvas Canvas { get; private set; }
		public SequenceDopeSheet DopeSheet { get; private set; }

		private bool m_disposed;
		private ModuleShortcut m_playShortcut;
		private float m_animHead;

		/// <summary>
		/// Registers the sequence preferences; the entry point calls it before any sequence gadget
		/// is made.
		/// </summary>
		public static void PluginInitialised()
		{
			PreferencesManager.Register(typeof(SequencePrefs));
			Preferences = PreferencesManager.Get<SequencePrefs>();
		}

		/// <summary>Closes every open sequence editor and drops the preferences.</summary>
		public static void Unload()
		{
			foreach (var editor in ms_openEditors.Values.ToList())
				editor.CloseThisModule(false);
			PreferencesManager.Unregister(typeof(SequencePrefs));
		}

		public void Initialise(ModulePackage _ide)
		{
			Ide = _ide;

			if (Ide?.Params == null || Ide.Params.Length == 0)
			{
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				return;
			}

			if (Ide.Params[0] is XmlNode layoutNode)
			{
				LoadProjectLayout(layoutNode);
				return;
			}

			TabItem workspace = (Ide.Params.Length > 1 ? Ide.Params[1] as TabItem : null) ?? Ide.WindowManager.ActiveTab;
			if (!OpenResources(Ide.Params[0] as IReadOnlyList<ResourceBase>, workspace))
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
		}

		/// <summary>
		/// Focuses the editors the sequences already have; this module takes the first new one and
		/// the rest go back through open_sequence_editor. False when nothing new was opened.
		/// </summary>
		private bool OpenResources(IReadOnlyList<ResourceBase> _resources, TabItem _workspace)
		{
			if (_resources == null)
				return false;

			var newSequences = new List<GMSequence>();
			foreach (GMSequence sequence in _resources.OfType<GMSequence>())
			{
				if (ms_openEditors.TryGetValue(sequence, out SequenceEditorModule open))
				{
					Ide.WindowManager.SetFocus(open.Window);
					Ide.WindowManager.PanToGadget(open.Window);
				}
				else
				{
					newSequences.Add(sequence);
				}
			}
			if (newSequences.Count == 0)
				return false;

			CreateEditor(newSequences[0], _workspace);
			foreach (var sequence in newSequences.Skip(1))
				Command.execute("open_sequence_editor", new List<ResourceBase> { sequence }, _workspace);
			return true;
		}

		private void CreateEditor(GMSequence _sequence, TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
		{
			Sequence = _sequence;
			ms_openEditors.Add(Sequence, this);
			Sequence.OnDeleted += Sequence_OnDeleted;
			Sequence.StartWatchingForChange(Sequence_OnChange);

			Window = new Window(Sequence.name, 0, 0, 960, 640, eWindowFlags.Default, this);

			var grid = new Grid(1, 2, "grid_container");
			grid.GridRowLayout[0] = new GridLayout(1, eGridLayoutMode.RemainderProportion);
			grid.GridRowLayout[1] = new GridLayout(1, eGridLayoutMode.RemainderProportion);

			Canvas = new SequenceCanvas(true, true, true, Ide.WindowManager);
			Canvas.BindPropertyName = "headPosition";
			Canvas.BindModelObject(Sequence);
			grid.AddChildGadget(Canvas, 0, 0);

			DopeSheet = new SequenceDopeSheet(this);
			// bound through the sequence's tracks, as the sprite editor's dope sheet is
			DopeSheet.BindPropertyName = "tracks";
			DopeSheet.BindModelObject(Sequence);
			grid.AddChildGadget(DopeSheet, 1, 0);

			// the canvas and the dope sheet colour new tracks from one randomizer
			Canvas.TrackColourRandomizer = DopeSheet.TrackColourRandomizer = new HSVColourRandomizer();
			// a move, scale or turn ended on the canvas is recorded by its items: with auto-record into keys, else as
			// pending changes, which the dope sheet's parameter rows show and new keys take; a row's change (or its
			// reset once keyed) moves the canvas item back
			Canvas.OnApplyAutoRecord.DoEveryTime(() => { Canvas.OnPreRecordSequenceState.Throw(); Canvas.OnRecordSequenceState.Throw(Canvas.AutoRecord); Canvas.OnPostRecordSequenceState.Throw(); });
			Canvas.OnCanvasItemDeltasChanged.DoEveryTime((_item, _parameter, _channel, _value) => DopeSheet.CanvasItemParameterDeltasUpdated(_item.Track, _parameter, _channel, _value));
			DopeSheet.OnTrackDeltaUpdated.DoEveryTime((_track, _parameter, _channel, _value) => Canvas.TrackParameterDeltasUpdated(_track, _parameter, _channel, _value, Canvas.AutoRecord));
			Window.ClientPanel.AddChildGadget(grid);

			Ide.WindowManager.AddChainRoot(Window, _workspace);
			Ide.WindowManager.SetFocus(Window);
			Ide.WindowManager.PanToGadget(Window);
			if (_chainInfo != null)
				Ide.WindowManager.FindParentChain(Window)?.RestoreWorkspaceChainInfo(_chainInfo);

			Window.OnDestroyed.DoEveryTime(_ =>
			{
				// Cleared first so CloseThisModule deactivates rather than closing the window again.
				Window = null;
				CloseThisModule(true);
			});

			ProjectLayout.RegisterForSave(Window, this, SaveProjectLayout, "open_sequence_editor");

			// playback: the play hotkey starts and stops the head, which moves on each frame
			m_playShortcut = new ModuleShortcut(Alice.Hotkeys.HotkeyNames.Play, TogglePlay, this);
			KeyboardShortcutManager.RegisterShortcut(m_playShortcut);
			DopeSheet.OnRequestStopPlayback.DoEveryTime(() => Canvas.IsSequencePlaying = false);
			WindowManager.OnProcess.DoEveryTime(Tick);
		}

		/// <summary>The tracks last copied or cut in a sequence editor; keys go to the dope sheet's own clipboard.</summary>
		private static List<GMBaseTrack> ms_copiedTracks = new List<GMBaseTrack>();
		private static bool ms_keysCopied;

		private List<GMBaseTrack> SelectedTracks => DopeSheet.SelectedTracks?.Select(m => m.Resource as GMBaseTrack).ToList() ?? new List<GMBaseTrack>();

		/// <summary>The edit commands of the dope sheet's menus act on the focused editor: its selected keys, or else its selected tracks.</summary>
		[global::CorePlugins.Attributes.PluginFunction("sequence_editor_copy", "", "Copies the selected keys or tracks", "command")]
		public void Copy()
		{
			if (Ide.WindowManager.ActiveWindow != Window)
				return;
			ms_keysCopied = DopeSheet.SelectedKeys.Count > 0;
			if (ms_keysCopied)
				DopeSheet.CopySelectedKeys();
			else
				ms_copiedTracks = SelectedTracks;
		}

		[global::CorePlugins.Attributes.PluginFunction("sequence_editor_cut", "", "Cuts the selected keys or tracks", "command")]
		public void Cut()
		{
			if (Ide.WindowManager.ActiveWindow != Window)
				return;
			Copy();
			if (ms_keysCopied)
				DopeSheet.DeleteSelectedKeys();
			else
				DopeSheet.DeleteSelectedTracks();
		}

		[global::CorePlugins.Attributes.PluginFunction("sequence_editor_paste", "", "Pastes the copied keys at the head, or the copied tracks", "command")]
		public void Paste()
		{
			if (Ide.WindowManager.ActiveWindow != Window)
				return;
			if (ms_keysCopied)
				DopeSheet.PasteKeys(Sequence.headPosition);
			else
				UndoManager.DoUndoableAction("Paste tracks", new List<ResourceBase> { Sequence }, () => DopeSheet.PasteTracks(ms_copiedTracks, SelectedTracks));
		}

		[global::CorePlugins.Attributes.PluginFunction("sequence_editor_duplicate", "", "Duplicates the selected tracks", "command")]
		public void Duplicate()
		{
			if (Ide.WindowManager.ActiveWindow == Window)
				DopeSheet.DuplicateSelectedTracks();
		}

		[global::CorePlugins.Attributes.PluginFunction("sequence_editor_group_selected", "", "Groups the selected tracks", "command")]
		public void GroupSelected()
		{
			if (Ide.WindowManager.ActiveWindow == Window)
				Canvas.GroupSelected(Canvas.GetSelected().FilterOutChildren(new GenericTrackIterator<CanvasItem>(ci => ci.Track)).ToArray());
		}

		/// <summary>Starts the head from where it stands, or stops it.</summary>
		public void TogglePlay()
		{
			m_animHead = Sequence.headPosition;
			Canvas.IsSequencePlaying = !Canvas.IsSequencePlaying;
		}

		/// <summary>Moves a playing head on by the frame's time at the sequence's speed, as its playback mode folds it; a head that stays at the end of a one-shot sequence stops.</summary>
		private void Tick(TimeSpan _delta)
		{
			if (Sequence == null || Canvas?.IsSequencePlaying != true)
				return;
			m_animHead += Sequence.adapter<GMSequenceAdapter>().actualSpeed * (float)_delta.TotalSeconds;
			float head = SequencePlayback.GetHead(Sequence, m_animHead);
			if (head == Sequence.headPosition && Sequence.playback == eSequencePlayback.Normal)
				Canvas.IsSequencePlaying = false;
			Sequence.headPosition = head;
		}

		private void Sequence_OnChange(object _sender, string _propertyName)
		{
			if (_propertyName == nameof(GMSequence.name) && Window != null)
				Window.Title = Sequence.name;
		}

		private void Sequence_OnDeleted(object _sender)
		{
			CloseThisModule(false);
		}

		private void CloseThisModule(bool _save)
		{
			if (m_disposed)
				return;

			if (_save && Sequence != null && Sequence.isDirty)
				IDE.SaveSelectedResources(new List<ResourceBase> { Sequence });

			// Closing the window comes back here through OnDestroyed, with the window cleared.
			if (Window != null)
				Window.Close(eWindowCloseReason.Cancel);
			else
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
		}

		private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
		{
			if (Sequence == null)
				return;
			XmlElement node = _xmlDoc.CreateElement("SequenceEditorModule");
			_layoutNode.AppendChild(node);
			node.SetAttribute(LAYOUT_SEQUENCE_ID, Sequence.name);

			var parentChain = Ide.WindowManager.FindParentChain(Window);
			if (parentChain != null)
				new WorkspaceChainInfo(parentChain, "WorkspaceChain").SaveLayout(_xmlDoc, node);
		}

		private void LoadProjectLayout(XmlNode _node)
		{
			string name = _node.Attributes?[LAYOUT_SEQUENCE_ID]?.Value;
			GMSequence sequence = name == null ? null : ProjectInfo.Current?.FindResourceByName(name, typeof(GMSequence)) as GMSequence;
			TabItem workspace = Ide.WindowManager.ActiveTab;

			WorkspaceChainInfo chainInfo = null;
			var chainNode = _node.SelectSingleNode("WorkspaceChain");
			if (chainNode != null)
			{
				chainInfo = new WorkspaceChainInfo("WorkspaceChain");
				chainInfo.LoadLayout(chainNode);
			}

			// The editor opens once the project layout has been restored.
			IDE.OnCompleteLayoutRestoreDo(() =>
			{
				if (sequence != null && !ms_openEditors.ContainsKey(sequence))
					CreateEditor(sequence, workspace, chainInfo);
				else
					PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
			});
		}

		public void Dispose()
		{
			if (m_disposed)
				return;
			m_disposed = true;
			WindowManager.OnProcess.Remove(Tick);
			if (m_playShortcut != null)
				KeyboardShortcutManager.UnregisterShortcut(m_playShortcut);
			if (Sequence != null)
			{
				ms_openEditors.Remove(Sequence);
				Sequence.OnDeleted -= Sequence_OnDeleted;
				Sequence.StopWatchingForChange(Sequence_OnChange);
			}
			GC.SuppressFinalize(this);
		}
	}
}
