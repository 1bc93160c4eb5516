/*
 * Shows a sequence's tracks as a tree in a popup and reports which one the user picked. Initialise
 * must run after construction: it loads the layout, finds the buttons and tree, wires the click
 * handlers and fills the tree recursively. OK raises OnTrackSelected with the chosen track, or
 * null when nothing usable is selected. Cancel raises OnCancelled. Both then close the window.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;


namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class SelectTrackDialog : PopupWindow
    {
        Button m_btnOK;
        Button m_btnCancel;
        TreeView m_treeview;
        /// <summary>
        /// Listeners may receive null as well as a track, so they must handle both.
        /// </summary>
        public Core.Utils.WeakEventStruct<TrackCallback> OnTrackSelected = new Core.Utils.WeakEventStruct<TrackCallback>();
        public Core.Utils.WeakEventStruct<EmptyCallback> OnCancelled = new Core.Utils.WeakEventStruct<EmptyCallback>();

        public SelectTrackDialog()
        {
            DestroyOnClose = true;
            StyleName = "track_selection_window";
        }
        public void Initialise(IWindowInterface _interface, GMSequence _sequence, TrackFilterDelegate _filter = null)
        {
            IList<IGadget> newGadgets = _interface.CreateLayout("SelectTrackDialog");
            // The layout must produce exactly one root gadget. Otherwise the method returns early,
            // leaving the buttons unwired and the tree unfilled.
            if (newGadgets == null || newGadgets.Count != 1)
            {
                Core.Utils.YYDebug.MissingLayout("SelectTrackDialog", "Initialise");
                return;
            }

            GUIBase newLayout = (GUIBase)newGadgets[0];

            AddChildGadget(newLayout);

            m_btnOK = this.FindGadget< Button >("btn_ok");
            m_btnCancel = this.FindGadget< Button >("btn_cancel");
            m_treeview= this.FindGadget< TreeView >("treeview");

            AcceptButtonID = m_btnOK.LayoutID.Name;
            CloseButtonID = m_btnCancel.LayoutID.Name;

            // Hiding the root makes each of the sequence's top-level tracks appear as a top-level
            // row.
            m_treeview.ShowRootNode = false;

            m_btnOK.OnButtonClick.DoEveryTime(OKClicked);
            m_btnCancel.OnButtonClick.DoEveryTime(CancelClicked);

            if (_sequence.tracks != null)
            {
                foreach (GMBaseTrack track in _sequence.tracks)
                {
                    AddTrackHierarchy(track, m_treeview.RootNode, _filter);
                }
            }
        }
        private void OKClicked()
        {
            GMBaseTrack track = null;

            TreeViewNode selectedNode = m_treeview.SelectedNode;

            // Null is sent when there is no selection or the selected node is deactivated.
            if (selectedNode == null || selectedNode.Deactivated)
            {
                OnTrackSelected.Throw(track);
            }
            else
            {
                // A node whose track the filter rejected has no Tag, so selecting it also yields
                // null here.
                track = (GMBaseTrack)selectedNode.Tag;
                OnTrackSelected.Throw(track);
            }

            Close(eWindowCloseReason.Cancel);
        }
        private void CancelClicked()
        {
            OnCancelled.Throw();
            Close(eWindowCloseReason.Cancel);
        }

        private void AddTrackHierarchy(GMBaseTrack _track, TreeViewNode _parent, TrackFilterDelegate _filter)
        {
            // The node's caption is the track adapter's display name.
            Label newlabel = new Label(_track.adapter<GMTrackAdapter>().displayName);

            TreeViewNode newNode = m_treeview.AddNode(newlabel, _parent);

            // Give the filter delegate a chance to disable a node

            if (_filter != null)
            {
                // The filter returns a pair: whether the track is allowed, and an optional
                // tooltip. For example, (false, "reason") deactivates the label, shows "reason" as
                // its tooltip and leaves the node's Tag unset.
                Tuple<bool, string> filterInfo = _filter(_track);
                if (filterInfo.Item1 == false)
                {
                    newlabel.Deactivated = true;

                    if (!String.IsNullOrEmpty(filterInfo.Item2))
                    {
                        newlabel.ToolTipLocalisationCaption = filterInfo.Item2;
                    }
                }
                else
                {
                    // Store the track with the node
                    newNode.Tag = _track;
                }
            }
            else
            {
                newNode.Tag = _track;
            }

            // recurse
            if (_track.tracks != null)
            {
                // Children are added under the new node even when this track was rejected, so a
                // disabled track can still have selectable descendants.
                foreach (GMBaseTrack track in _track.tracks)
                {
                    AddTrackHierarchy(track, newNode, _filter);
                }
            }
        }
    }
}
