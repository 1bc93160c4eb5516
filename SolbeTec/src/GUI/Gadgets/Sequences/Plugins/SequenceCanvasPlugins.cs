/*
 * Provides two canvas plugins and a style class for the sequence canvas. CurvePathPlugin keeps one
 * MotionPathDisplay for each selected track whose position parameter has an anim curve. A
 * selection change only raises a flag, and the path list is rebuilt at the next render. The
 * mouse-over test picks the active path, and the other mouse and keyboard events are passed to it.
 * TextToolPlugin works only while the canvas text tool is on: a press records the origin, a drag
 * down and right sizes a frame drawn as a box, and the release creates a text track at the press
 * point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.GUI.Gadgets.Sequences.Plugins
{
	class CurvePathPlugin : ISequenceCanvasPlugin, IDisposable
	{
		/// <summary>
		/// Pairs a track with the display that draws its position curve; UpdateSelection matches
		/// entries by track, and also by curve when it checks whether anything changed.
		/// </summary>
		class PathId
		{
			public GMBaseTrack trackId;
			public MotionPathDisplay motionPath;
			public PathId(GMBaseTrack _trackId, MotionPathDisplay _mp) { trackId = _trackId; motionPath = _mp; }
		}
		private List<PathId> m_paths = new List<PathId>();
	
		public string CurrentCursor
		{
			get { return null;	}
		}
		
		public point SelectedPosition
		{
			get { return null; }
		}

		private SequenceCanvas m_canvas;

		private MotionPathDisplay m_lastActivePath;
        private MotionPathDisplay m_activePath;
		/// <summary>
		/// Switching the active path makes the old one lose input focus; m_lastActivePath keeps the
		/// last non-null path, so keyboard shortcuts still reach it after the mouse has left it.
		/// </summary>
		private MotionPathDisplay ActivePath
		{
			get { return m_activePath; }
			set
			{
				if (value != m_activePath)
				{
					if (m_activePath != null) { m_activePath.LoseInputFocus(); }
					m_activePath = value;
					if (m_activePath != null) { m_lastActivePath = m_activePath; }
				}
			}
		}
		/// <summary>
		/// Set in OnMouseOver to the track of the hovered path; OnMouseDown uses it to fetch the
		/// position parameter track for the shared-curve warning.
		/// </summary>
		private GMBaseTrack m_activeTrackId;

		public void CancelAction() { }

		public void Dispose()
		{
			m_canvas.OnSelectionChanged.Remove(SelectionUpdated);

			foreach (PathId pid in m_paths)
			{
				pid.motionPath.Cleanup();
			}
		}

		public void Initialize(SequenceCanvas _canvas)
		{
			m_canvas = _canvas;
			// The handler only sets a flag, so several selection changes before a render cost one
			// rebuild in OnRender.
			_canvas.OnSelectionChanged.DoEveryTime(SelectionUpdated);
		}

		private bool IsEnabled { get { return SequenceExtensionManager.IsGizmoEnabled((int)eBuiltinCanvasGizmo.TranslationPath); } }

		private bool m_bUpdateSelection;
		private void SelectionUpdated()
		{
			m_bUpdateSelection = true;
		}

		/// <summary>
		/// Only tracks whose parent is the sequence itself give a curve: the anim curve of their
		/// "position" parameter track. Other tracks, or a missing parameter or curve, give null.
		/// </summary>
		GMAnimCurve CurveForTrack(GMBaseTrack _track)
		{
			GMAnimCurve ac = null;
			if (_track != null && _track.parent is GMSequence)
			{
				var positionTrack = _track.adapter<GMTrackAdapter>().getParameterByName("position");
				ac = positionTrack?.adapter<GMParameterTrackAdapter>()?.getAnimCurve();
			}
			return ac;
		}

		/// <summary>
		/// The first pass returns early when every selected curve already has a path with the same
		/// track and curve, and the path count equals that match count. Example: two such tracks,
		/// both held, with two paths gives no change; a third path left from a deselected track
		/// makes the counts 2 and 3, so the list is rebuilt.
		/// </summary>
		private void UpdateSelection()
		{
			//See if we need to do anything here
			int matchedCount = 0;
			bool bMismatch = false;
			foreach (CanvasItem citem in m_canvas.SelectedItems)
			{
				GMAnimCurve ac = CurveForTrack(citem.Track);
				if (ac != null)
				{
					GMBaseTrack track = citem.Track;
					if (m_paths.Find(_pid => _pid.trackId == track && _pid.motionPath.AnimCurve == ac) != null) { ++matchedCount; }
					else { bMismatch = true; break; }
				}
			}
			if (bMismatch != true && matchedCount == m_paths.Count) { return; }

			List<PathId> discardedPaths = m_paths;
			m_paths = new List<PathId>();
			// Assigns the fields directly rather than through ActivePath, so LoseInputFocus is not
			// called on the old path.
			m_activePath = m_lastActivePath = null;

			foreach (CanvasItem citem in m_canvas.SelectedItems)
			{
				GMBaseTrack track = citem.Track;
				GMAnimCurve ac = CurveForTrack(track);
				if (ac != null)
				{
					// A display whose track is still selected is reused and given the current
					// curve, not recreated; what is left in discardedPaths afterwards is cleaned
					// up below.
					int idx = discardedPaths.FindIndex(_mp => _mp.trackId == track);
					if (idx != -1)
					{
						var pid = discardedPaths[idx];
						pid.motionPath.AnimCurve = ac;
						m_paths.Add(pid);
						discardedPaths.RemoveAt(idx);
					}
					else
					{
						MotionPathDisplay mpath = new MotionPathDisplay(m_canvas, ac);
						m_paths.Add(new PathId(track, mpath));
						// The newest created path becomes the target of keyboard shortcuts.
						m_lastActivePath = mpath;
					}
				}
			}

			foreach (PathId pid in discardedPaths)
			{
				pid.motionPath.Cleanup();
			}
		}
		
		/// <summary>
		/// While the gizmo is disabled, this clears the active path and reports the event as
		/// unhandled. Otherwise the first path in list order that the mouse is over becomes active.
		/// </summary>
		public bool OnMouseOver(float _mousex, float _mousey)
		{
			if (!IsEnabled) { ActivePath = null; m_activeTrackId = null; return false; }
			
			MotionPathDisplay disp = null;
			m_activeTrackId = null;
			foreach (PathId pid in m_paths)
			{
				MotionPathDisplay motion = pid.motionPath;
				if (motion.MouseOver(_mousex, _mousey, eMouseButtons.None))
				{
					disp = motion;
					m_activeTrackId = pid.trackId;
					break;
				}
			}

			ActivePath = disp;
			bool handle = (ActivePath != null);
			return handle;
		}
		public void OnMouseMove(float _mousex, float _mousey, float _deltax, float _deltay)
		{
			if (ActivePath != null)
			{
				ActivePath.MouseMoveEvent(_mousex, _mousey, eMouseButtons.None);
			}
		}
		public bool OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			bool bHandledEvent = false;
			if (ActivePath != null)
			{
				GMParameterTrack posTrack = m_activeTrackId?.adapter<GMTrackAdapter>()?.getParameterByName("position");
				object result = m_canvas.OnShowSharedAnimCurveWarning.Throw(ActivePath.AnimCurve, posTrack);
				// A true result from the warning consumes the press, so the path never sees it.
				if ((bool)result) { return true; }

				bHandledEvent = ActivePath.MouseDownEvent(_mousex, _mousey, _buttons);
			}
			return bHandledEvent;
		}
		
		public void OnMouseUp(float _mousex, float _mousey)
		{
			if (ActivePath != null)
			{
				ActivePath.MouseUpEvent(_mousex, _mousey, eMouseButtons.None);
			}
		}
		
		public void OnRender(TimeSpan _deltatime)
		{
			// The rebuild runs before drawing so the drawn paths match the current selection.
			if (m_bUpdateSelection) {  UpdateSelection(); m_bUpdateSelection = false; }

			foreach (PathId pid in m_paths) { pid.motionPath.ClientRender(_deltatime, null); }
		}

		public void OnUpdate()
		{
			m_bUpdateSelection = true;
		}

		public bool ConsumeKeyboardShortcut(string _input)
		{
			bool consumed = false;

			// The last active path is used only if it is still in m_paths, since a rebuild may
			// have dropped it. Only "Delete" and "CTRL+A" are acted on.
			MotionPathDisplay mpath = m_lastActivePath;
			if (mpath != null && (m_paths.Find(_pid => _pid.motionPath == mpath)) != null)
			{
				if (_input == "Delete") { consumed = mpath.DeleteSelectedPoints(); }
				else if (_input == "CTRL+A") { consumed = mpath.SelectAllPoints(); }
			}

			return consumed;
		}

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
			return ActivePath != null && ActivePath.MouseDoubleClickEvent();
		}
	}


	class TextToolPlugin : ISequenceCanvasPlugin, IDisposable
	{
		GMSequence Sequence => m_canvas.Sequence;
		bool InsertMode => m_canvas.TextToolActive;

        /// <summary>
        /// Filled from the "sequence_translation_path" style set in Initialize; this is the colour
        /// of the drag box.
        /// </summary>
        [CSS("path_color")]
        public Colour PathColor { get; set; }

        private SequenceCanvas m_canvas;

		private point m_mouseDownPos;
		private point m_mousePos;
		private point m_frameSize;
		private bool m_bDragging;

		public string CurrentCursor
		{
			get
			{
				if (InsertMode) { return "IBar"; }
				else { return null; }
			}

		}

		public point SelectedPosition { get { return null; } }

		public void CancelAction()	{ }

		public bool ConsumeKeyboardShortcut(string _input)
		{
			return false;
		}

		public void Dispose() { }

		public void Initialize(SequenceCanvas _canvas)
		{
			m_canvas = _canvas;
			StyleManager.Set(this, "sequence_translation_path");
		}

		public bool OnDoubleClick() { return false; }

		public bool OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (!InsertMode) { return false; }

			m_mouseDownPos = new point(_mousex, _mousey);
			return true;
		}

		/// <summary>
		/// Picks the font in this order: the canvas default if it is still active (an inactive one
		/// is cleared), then the first project font by name, then a new font resource in the
		/// sequence's parent folder, which is then selected. With no font it returns false.
		/// </summary>
		private bool CreateTextTrack(float _mousex, float _mousey, point _frameSize)
		{
			var font = m_canvas.DefaultTextTrackFont;
			if (font != null && !font.IsActive) { m_canvas.DefaultTextTrackFont = null; font = null; }

			if (font == null)
			{
				var fonts = ProjectInfo.Current.GetResourcesByType<GMFont>();
				if (fonts != null && fonts.Any())
				{
					var orderedFonts = fonts.OrderBy(_f => _f.name);
					font = orderedFonts.First() as GMFont;
				}
				if (font == null)
				{
					IResourceContainer parentFolder = Sequence.parent as IResourceContainer;
					font = ResourcesHelper.CreateNewResource(typeof(GMFont), null, parentFolder, true) as GMFont;
					if (font != null) { Command.execute("select_resource_node", font, false); }
				}
			}
			if (font == null) { return false; }

			GMTextTrack textTrack = null;
			// Receives the created track. When a frame was dragged, the first keyframe is set to
			// wrap, and a frameSize parameter track is added and keyed at the playhead, with x as
			// component 0 and y as component 1. textTrack is read right after Throw, so only a
			// track passed back during that call counts.
			Action<GMResourceTrack> trackCreated = (_resTrack =>
			{
				textTrack = _resTrack as GMTextTrack;
				if (textTrack != null && _frameSize != null)
				{
					var keyframes = textTrack?.keyframes?.GetKeyframes();
					AssetTextKeyframe kf = null;
					if (keyframes != null && keyframes.Count > 0)
					{
						kf = keyframes[0].First() as AssetTextKeyframe;
					}
					if (kf != null) { kf.Wrap = true; }

					var Parameters = SequenceExtensionManager.GetAllParametersForType(font.GetType());
					var textTrackMod = Parameters.FirstOrDefault(_sp => _sp.BuiltInTrackType == eBuiltinTrack.FrameSize);
					if (textTrackMod != null)
					{
						SequenceExtensionManager.AddParameterTrack(textTrack, textTrackMod, false);
						textTrack.adapter<GMTrackAdapter>().setParameter("frameSize", Sequence.headPosition, 0, _frameSize.x, true);
						textTrack.adapter<GMTrackAdapter>().setParameter("frameSize", Sequence.headPosition, 1, _frameSize.y, true);
					}
				}
			});

			m_canvas.OnCreateResourceTrack.Throw(font, _mousex, _mousey, trackCreated);
			if (textTrack == null) { return false; }
			return true;
		}

		public void OnMouseMove(float _mousex, float _mousey, float _deltax, float _deltay)
		{
			m_mousePos = new point(_mousex, _mousey);
			// Dragging starts only once the mouse is right of and below the press point; after
			// that each side is at least 1. Example: a press at 100,50 and the mouse at 160,90
			// give 60×40; moving back to 90,40 gives 1×1.
			if (!m_bDragging && m_mouseDownPos != null && _mousex > m_mouseDownPos.x && _mousey > m_mouseDownPos.y) { m_bDragging = true; }

			if (m_bDragging)
			{
				float x = Math.Max(m_mousePos.x - m_mouseDownPos.x, 1f);
				float y = Math.Max(m_mousePos.y - m_mouseDownPos.y, 1f);
				m_frameSize = new point(x, y);
				m_canvas.RequireRenderEditor = true;
			}
		}

		public bool OnMouseOver(float _mousex, float _mousey)
		{
			return InsertMode;
		}

		public void OnMouseUp(float _mousex, float _mousey)
		{
			// A click without a drag passes a null size, so no frame parameter is added. The tool
			// switches off after every release, whether or not a track was made.
			point frameSize = m_bDragging ? m_frameSize : null;
			CreateTextTrack(m_mouseDownPos.x, m_mouseDownPos.y, frameSize);
			m_canvas.TextToolActive = false;
			m_mouseDownPos = null;
			m_bDragging = false;
		}

		public void OnRender(TimeSpan _deltatime)
		{
			if (m_bDragging && m_frameSize != null)
			{
				// The box starts at the press point; dividing the thickness by the clip scale
				// counters that scale.
				Scene.DrawBox(m_mouseDownPos.x, m_mouseDownPos.y, m_frameSize.x, m_frameSize.y, PathColor, null, 1f / m_canvas.Layout.ClipScale);
			}
		}

		public void OnUpdate() { }

		public bool ShowContextMenu() { return false; }
	}

	/// <summary>
	/// Style values, read by their CSS names, for drawing translation paths: cursors, anchor
	/// textures, sizes and colours, and the dashes of the path line.
	/// </summary>
	class TranslationPathStyling : GUIStyle
    {
        [CSS("cursor")]
        public string Cursor { get; set; }

        [CSS("add_cursor")]
        public string AddCursor { get; set; }

        [CSS("anchor_texture")]
        public string AnchorTextureName { get; set; }

        [CSS("line_texture")]
        public string LineTextureName { get; set; }

        [CSS("anchor_size")]
        public point AnchorSize { get; set; }

        [CSS("parent_anchor_size")]
        public point ParentAnchorSize { get; set; }

        [CSS("anchor_preview_size")]
        public point AnchorPreviewSize { get; set; }

        [CSS("anchor_color")]
        public Colour AnchorColor { get; set; }

        [CSS("parent_anchor_color")]
        public Colour ParentAnchorColor { get; set; }

        [CSS("anchor_preview_color")]
        public Colour AnchorPreviewColor { get; set; }

        [CSS("path_color")]
        public Colour PathColor { get; set; }

        [CSS("dash_length")]
        public int DashLength { get; set; }

        [CSS("dash_thickness")]
        public float DashThickness { get; set; }

    }
}
