/*
 * Draws and edits the position curves of the selected canvas items, with one motion path for each
 * track whose position parameter has an animation curve. Selection changes and updates only set a
 * flag, and the path list is rebuilt in the next OnRender. Tracks that stay selected keep their
 * paths, and the rest are cleaned up. Mouse-over makes the hovered path active, and later mouse,
 * context menu and double-click events go to that path. Keyboard shortcuts act on the last path
 * that became active, if it is still shown.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Math;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Actions;
using SolbeTec.YYShared;

namespace SolbeTec.GUI.Gadgets.Sequences.Plugins
{
    internal class CurvePathPlugin : ISequenceCanvasPlugin, IDisposable
    {
        /// <summary>
        /// Pairs a motion path with the track whose curve it shows, so paths can be matched back to
        /// tracks when the selection changes.
        /// </summary>
        private class PathId
        {
            public GMBaseTrack trackId;
            public MotionPathDisplay motionPath;

            public PathId(GMBaseTrack _trackId, MotionPathDisplay _mp)
            {
                this.trackId = _trackId;
                this.motionPath = _mp;
            }
        }

        private SequenceCanvas m_canvas = null;
        private List<PathId> m_paths = new List<PathId>();
        /// <summary>
        /// m_lastActivePath keeps the latest non-null active path, or the newest path created in
        /// UpdateSelection, so shortcuts still have a target after the mouse leaves the path.
        /// </summary>
        private MotionPathDisplay m_lastActivePath = null;
        private MotionPathDisplay m_activePath = null;
        private GMBaseTrack m_activeTrackId = null;
        private bool m_bUpdateSelection = false;

        /// <summary>
        /// The setter takes input focus off the previous path before switching and records non-null
        /// values in m_lastActivePath. Setting null leaves m_lastActivePath as it was.
        /// </summary>
        private MotionPathDisplay ActivePath
        {
            get { return m_activePath; }
            set
            {
                if (value != m_activePath)
                {
                    m_activePath?.LoseInputFocus();

                    m_activePath = value;
                    if (m_activePath != null)
                    {
                        m_lastActivePath = m_activePath;
                    }
                }
            }
        }

        public string CurrentCursor => null;
        public point SelectedPosition => null;


        public void CancelAction() { }

        /**************************************************************************/
        /* ISequenceCanvasPlugin */

        public void Dispose()
        {
            // Uses m_canvas, so Initialize must have run first. Stops listening to selection
            // changes and cleans up every path still held.
            m_canvas.OnSelectionChanged.Remove(this.SelectionUpdated);
            foreach (PathId pid in m_paths)
            {
                pid.motionPath.Cleanup();
            }
        }

        public void Initialize(SequenceCanvas _canvas)
        {
            m_canvas = _canvas;
            _canvas.OnSelectionChanged.DoEveryTime(this.SelectionUpdated);
        }

        private bool IsEnabled
        {
            get { return SequenceExtensionManager.IsGizmoEnabled(eCanvasGizmos.PathTraak); }
        }

        private void SelectionUpdated()
        {
            m_bUpdateSelection = true;
        }

        /// <summary>
        /// Gives the curve of the track's "position" parameter. Returns null when the track is
        /// null, its parent is not a GMSequence, or the parameter or curve is missing.
        /// </summary>
        private GMAnimCurve CurveForTrack(GMBaseTrack _track)
        {
            GMAnimCurve curve = null;
            if (_track != null && _track.parent is GMSequence)
            {
                curve = _track.adapter<GMTrackAdapter>().getParameterByName("position")?.adapter<GMParameterTrackAdapter>()?.getAnimCurve();
            }
            return curve;
        }

        private void UpdateSelection()
        {
            // check to see if the relevent tracks have changed
            int nmatch = 0;
            bool bChange = false;

            foreach (CanvasItem citem in m_canvas.SelectedItems)
            {
                GMAnimCurve ac = CurveForTrack(citem.Track);
                if (ac != null)
                {
                    GMBaseTrack t = citem.Track;
                    if (m_paths.Find((_pid) => _pid.trackId == t && _pid.motionPath.AnimCurve == ac) == null)
                    {
                        bChange = true;
                        break;
                    }
                    nmatch++;
                }
            }

            // done if unchanged
            if (!bChange && (nmatch == m_paths.Count))
            {
                return;
            }

            // The rebuild resets the active paths and looks up old paths by track. A matched path
            // gets the current curve and is moved over, so each old path is reused at most once.
            List<PathId> oldpaths = m_paths;
            m_paths = new List<PathId>();
            m_activePath = m_lastActivePath = null;

            // update the list to match the selection
            foreach (CanvasItem citem in m_canvas.SelectedItems)
            {
                GMBaseTrack track = citem.Track;
                GMAnimCurve ac = CurveForTrack(track);
                if (ac != null)
                {
                    int index = oldpaths.FindIndex((_mp) => _mp.trackId == track);
                    if (index != -1)
                    {
                        PathId pid = oldpaths[index];
                        pid.motionPath.AnimCurve = ac;
                        m_paths.Add(pid);
                        oldpaths.RemoveAt(index);
                    }
                    else
                    {
                        MotionPathDisplay motionpath = new MotionPathDisplay(m_canvas, ac);
                        m_paths.Add(new PathId(track, motionpath));
                        // A newly created path becomes the last active one, so shortcuts target
                        // it.
                        m_lastActivePath = motionpath;
                    }
                }
            }

            // eliminate any unused old curves
            foreach (PathId pid in oldpaths)
            {
                pid.motionPath.Cleanup();
            }
        }

        /// <summary>
        /// With the gizmo disabled, clears the active path and reports the event as not handled.
        /// Otherwise the first path in list order that reports the mouse over it becomes active,
        /// and the method returns true if there is one.
        /// </summary>
        public bool OnMouseOver(float _mousex, float _mousey)
        {
            if (!IsEnabled)
            {
                ActivePath = null;
                m_activeTrackId = null;
                return false;
            }

            MotionPathDisplay newpath = null;
            GMBaseTrack track = null;

            foreach (PathId pid in m_paths)
            {
                MotionPathDisplay mp = pid.motionPath;
                if (mp.MouseOver(_mousex, _mousey))
                {
                    newpath = mp;
                    track = pid.trackId;
                    break;
                }
            }

            m_activeTrackId = track;

            // change selected path
            ActivePath = newpath;

            return ActivePath != null;
        }

        public void OnMouseMove(float _mousex, float _mousey, float _deltax, float _deltay)
        {
            if (ActivePath != null)
            {
                ActivePath.MouseMoveEvent(_mousex, _mousey);
            }
        }

        public bool OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            bool handled = false;

            if (ActivePath != null)
            {
                GMParameterTrack param_track = m_activeTrackId?.adapter<GMTrackAdapter>()?.getParameterByName("position");
                // Raises the canvas's shared-curve warning with the curve and its position
                // parameter; a true result ends the press before the path sees it.
                if ((m_canvas.OnShowSharedAnimCurveWarning.Throw(ActivePath.AnimCurve, param_track) as bool?).Value)
                {
                    return true; //Always consume to avoid possible confliting dragging
                }

                handled = ActivePath.MouseDownEvent(_mousex, _mousey, _buttons);
            }

            return handled;
        }

        public void OnMouseUp(float _mousex, float _mousey)
        {
            if (ActivePath != null)
            {
                ActivePath.MouseUpEvent(_mousex, _mousey);
            }
        }

        /// <summary>
        /// Pending selection work runs before drawing, so the paths drawn match the current
        /// selection.
        /// </summary>
        public void OnRender(TimeSpan _deltatime)
        {
            if (m_bUpdateSelection)
            {
                this.UpdateSelection();
                m_bUpdateSelection = false;
            }

            foreach (PathId pid in m_paths)
            {
                pid.motionPath.ClientRender(_deltatime, null);
            }
        }

        /// <summary>
        /// Defers the rebuild to the next OnRender, the same as a selection change.
        /// </summary>
        public void OnUpdate()
        {
            m_bUpdateSelection = true;
        }

        /// <summary>
        /// Acts only if the last active path is still in m_paths, since UpdateSelection may have
        /// cleaned it up. Returns what the path reports for "Delete" or "CTRL+A", and false for any
        /// other input.
        /// </summary>
        public bool ConsumeKeyboardShortcut(string _input)
        {
            bool ret = false;

            MotionPathDisplay mpath = m_lastActivePath;
            if (mpath != null && m_paths.Find((_pid) => _pid.motionPath == mpath) != null)
            {
                if (_input == "Delete")
                {
                    ret = mpath.DeleteSelectedPoints();
                }
                else if (_input == "CTRL+A")
                {
                    ret = mpath.SelectAllPoints();
                }
            }

            return ret;
        }

        /// <summary>
        /// Opens the active path's menu and claims the event; returns false when no path is active.
        /// </summary>
        public bool ShowContextMenu()
        {
            if (ActivePath != null)
            {
                ActivePath.ShowContextMenu(m_canvas);
                return true;
            }
            return false;
        }

        public bool OnDoubleClick()
        {
            return ActivePath?.MouseDoubleClickEvent() ?? false;
        }
    }
}
