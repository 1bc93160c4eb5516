/*
 * A popup that shows a sequence's tracks, including nested child tracks, in a tree. It reports the
 * chosen track through OnTrackSelected, or a cancel through OnCancelled, and then closes.
 * Initialise must be called after construction to load the layout and fill the tree. An optional
 * filter can mark tracks as unselectable and attach a tooltip with the reason. Each selectable
 * node carries its track in Tag.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;


namespace SolbeTec.GUI.Gadgets.Sequences
{
// --------------------------------------------------------------------------------------------------------

	public class SelectTrackDialog : PopupWindow
	{
		public WeakEventStruct<TrackCallback> OnTrackSelected = new();
		public WeakEventStruct<EmptyCallback> OnCancelled = new();

        // --

        private Button m_btnOK;
		private Button m_btnCancel;
		private TreeView m_treeview;

		// ---

		public SelectTrackDialog() : base()
		{
			DestroyOnClose = true;
			StyleName = "track_selection_window";
		}

		// ---

		public void Initialise( IWindowInterface _interface, GMSequence _sequence, [AllowNull] TrackFilterDelegate _filter = null )
		{
			IList<IGadget> layout = _interface.CreateLayout("SelectTrackDialog");

			if (layout == null || layout.Count != 1)
			{
				YYDebug.MissingLayout("SelectTrackDialog", "Initialise", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceDopeSheet\\SelectTrackDialog.cs", 41);
				return;
			}
			var dlgBase = (GUIBase)layout[0];

			AddChildGadget(dlgBase, true);
			m_btnOK = FindGadget<Button>("btn_ok");
			m_btnCancel = FindGadget<Button>("btn_cancel");
			m_treeview = FindGadget<TreeView>("treeview");

            // Tying the accept and close IDs to these buttons lets the popup's own accept/close
            // handling use them.
            AcceptButtonID = m_btnOK.LayoutID.Name;
            CloseButtonID = m_btnCancel.LayoutID.Name;
            m_treeview.ShowRootNode = false;

            m_btnOK.OnButtonClick.DoEveryTime(OKClicked);
            m_btnCancel.OnButtonClick.DoEveryTime(CancelClicked);

            // Top-level tracks go under the hidden root, and their children are added recursively.
            if ( _sequence.tracks != null )
				foreach ( GMBaseTrack track in _sequence.tracks )
					AddTrackHierarchy(track, m_treeview.RootNode, _filter);
		}

		// ---

		private void OKClicked()
		{
			GMBaseTrack track = null;

			TreeViewNode node = m_treeview.SelectedNode;
			if ( node == null || node.Deactivated )
				OnTrackSelected.Throw(track); // This gives null to callback (allowed to mean create a new one)
			else {
				// The Tag is set only for tracks the filter allowed, so the cast reads the track
				// stored by AddTrackHierarchy.
				track = (GMBaseTrack)node.Tag;
				OnTrackSelected.Throw(track);
			}

			Close();
		}

		// ---

		private void CancelClicked()
		{
			OnCancelled.Throw();
			Close();
		}

		// ---

		private void AddTrackHierarchy( GMBaseTrack _track, TreeViewNode _parent, TrackFilterDelegate _filter )
		{
			Label trackLabel = new(_track.adapter<GMTrackAdapter>().displayName);
			TreeViewNode treeNode = m_treeview.AddNode(trackLabel, _parent);

			if ( _filter != null ) {
				// The filter returns (selectable, tooltip caption). A rejected track stays visible
				// but greyed out and has no Tag.
				var result = _filter( _track );
				if (!result.Item1)
				{
					trackLabel.Deactivated = true;
					if ( !string.IsNullOrEmpty(result.Item2) )
						trackLabel.ToolTipLocalisationCaption = result.Item2;
				}
				else {
					// Can select this track
					treeNode.Tag = _track;
				}
			}
			else {
				// Can select this track
				treeNode.Tag = _track;
			}

			// ---

			ResourceList<GMBaseTrack> tracks = _track.tracks;
			// Child tracks are walked depth-first, so the tree mirrors the track nesting, and the
			// filter applies at every level.
			if ( tracks != null )
				foreach ( GMBaseTrack t in tracks )
					AddTrackHierarchy(t, treeNode, _filter);
		}
    }
}
