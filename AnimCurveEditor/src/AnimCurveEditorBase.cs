/*
 * Manages which points are selected in an animation curve editor and raises events when points are
 * selected. SelectPoint and SelectPointRange both record the last selected point, and range
 * selection uses it as its anchor. DeleteSelectedPoints passes the selection to the curve's
 * adapter and then clears it. Subclasses can override the edit permission and cap the number of
 * enabled channels.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.Core;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AnimCurveEditor
{
    public class SRange
    {
        public float min;
        public float max;

        public SRange(float _min, float _max)
        {
            min = _min;
            max = _max;
        }
    }

    public class AnimCurveEditorBase : IAnimCurveEditor
    {
        protected int MaxEnabledChannels { get; set; } = int.MaxValue;

        protected GMAnimCurve m_animCurve;

        protected HashSet<PointIndex> m_selectedPts = new HashSet<PointIndex>();
        /// <summary>
        /// The point index of -1 means nothing has been selected yet, and SelectPointRange falls
        /// back to a single selection in that case.
        /// </summary>
        protected PointIndex m_lastSelectedPt = new PointIndex(-1, -1);

        public HashSet<PointIndex> SelectedPoints => m_selectedPts;

        public WeakEventStruct<Action> OnSelectedPointsChanged = new WeakEventStruct<Action>();
        public WeakEventStruct<Action<PointIndex>> OnPointSelected = new WeakEventStruct<Action<PointIndex>>();

        public float ValueDisplayScale { get; protected set; } = 1;


        /// <summary>
        /// Channels at or past the cap are disabled. For example, with a cap of 2, channels 0 and 1
        /// stay enabled and channel 2 is disabled.
        /// </summary>
        public bool ChannelDisabled(int _channelIx) => _channelIx >= MaxEnabledChannels;

        public virtual bool AllowAddRemoveChannels => true;

        
        public virtual bool AllowEdit() => true;

        public bool SuppressRangeFit
        {
            get;
            set;
        }

        public virtual IProvideIDE ContextModule { get; protected set; }



        public AnimCurveEditorBase()
        {
        }

        public AnimCurveEditorBase(GMAnimCurve _animCurve, IProvideIDE _ownerModule)
        {
            m_animCurve = _animCurve;
            ContextModule = _ownerModule;
        }

        /// <summary>
        /// The chosen point becomes the anchor for later range selection. OnSelectedPointsChanged
        /// fires before OnPointSelected.
        /// </summary>
        public void SelectPoint(PointIndex _ptIndex, bool _bClearSelection = true)
        {
            if (_bClearSelection)
            {
                m_selectedPts.Clear();
            }

            m_selectedPts.Add(_ptIndex);

            m_lastSelectedPt = _ptIndex;

            OnSelectedPointsChanged.Throw();
            OnPointSelected.Throw(_ptIndex);
        }

        public void ShowPointContextMenu(GUIBase _focusParent)
        {
            ContextMenu menu = new ContextMenu();

            string deleteCaption = (SelectedPoints.Count > 1) ? "AnimCurve_DeletePoints" : "AnimCurve_DeletePoint";

            var deleteEntry = menu.AddLocalisedEntry(deleteCaption, () => DeleteSelectedPoints());

            // The delete entry stays active if any selected point has an index above 0, or sits
            // before its channel's last point. A lone point at index 0 in a one-point channel
            // leaves the entry deactivated.
            bool thereAreDeleteablePoints = false;

            foreach (var pt in m_selectedPts)
            {
                if (pt.pointIndex > 0)
                {
                    thereAreDeleteablePoints = true;
                    break;
                }
                else
                {
                    var channel = m_animCurve.GetChannel(pt.channelIndex);
                    if (channel != null && pt.pointIndex < channel.points.Count - 1)
                    {
                        thereAreDeleteablePoints = true;
                        break;
                    }
                }
            }

            deleteEntry.Deactivated = !thereAreDeleteablePoints;

            // The menu destroys itself once it turns inactive, so each call builds a fresh one.
            menu.OnActiveStateChange.DoEveryTime(
                    (bool _active) =>
                    {
                        if (_active == false)
                        {
                            menu.Destroy();
                        }
                    }
                );

            menu.ActivateMenuAtMousePos(_focusParent, false);
        }

        public void DeleteSelectedPoints()
        {
            // When editing is not allowed, the selection is left untouched.
            if (!AllowEdit())
            {
                return;
            }

            // The set is copied to a list before it is handed to the adapter. The selection is
            // cleared only after the delete call returns.
            List<PointIndex> selectedPoints = m_selectedPts.ToList();
            m_animCurve.adapter<GMAnimCurveAdapter>().DeleteCurvePoints(selectedPoints);

            m_selectedPts.Clear();
        }

        public void SelectPointRange(PointIndex _ptIndex)
        {
            int ptIx = _ptIndex.pointIndex;

            // Select from the end of the current selection to the point index
            if (m_selectedPts.Any() && m_lastSelectedPt.pointIndex != -1 && m_lastSelectedPt.channelIndex == _ptIndex.channelIndex)
            {
                int lastSel = m_lastSelectedPt.pointIndex;
                int rangeStart = Math.Min(lastSel, ptIx);
                int rangeEnd = Math.Max(lastSel, ptIx);
                m_selectedPts.Clear();

                for (int i = rangeStart; i <= rangeEnd; ++i)
                {
                    m_selectedPts.Add(new PointIndex(i, _ptIndex.channelIndex));
                }

                m_lastSelectedPt = _ptIndex;

                OnSelectedPointsChanged.Throw();
            }
            else
            {
                // Otherwise this acts as a plain selection and clears any earlier points.
                SelectPoint(_ptIndex);
            }
        }
    }
}
