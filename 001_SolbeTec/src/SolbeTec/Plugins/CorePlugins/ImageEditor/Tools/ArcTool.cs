using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.IDE.Extensions;
using SolbeTec.Utils;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.CorePlugins.ImageEditor;
using SolbeTec.Core.Graphics;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
	/// <summary>
	/// An image editor tool for drawing a curved path.
	/// </summary>
	[FrameBasedInputDefault("CTRL", "Arc Move Control Point A", "Image Editor", "")]
	[FrameBasedInputDefault("ALT", "Arc Move Control Point B", "Image Editor", "")]
	[FrameBasedInputDefault("SHIFT", "Arc Snap", "Image Editor", "")]
	[ImageTool(100, ImageToolAttribute.eCategory.PRIMITIVES)]
	public sealed class ArcTool : BaseTool
	{
		/// <summary>
		/// Class containing the preferences for this tool so they can be edited from the editor's preferences menu.
		/// </summary>
		public class ArcToolSettings
		{
			/// <summary>
			/// Use to communicate changes in the settings to the tool.
			/// </summary>
			public delegate void SettingsChanged();
			/// <summary>
			/// Pref keys all contain "Image Editor.Tools.Arc", which is the substring the OnChange
			/// handler in SetupPreferences matches to reload these settings.
			/// </summary>
			[Prefs("cloud.Image Editor.Tools.Arc.knotcolour", "Colour of Knots", "arctool_colourofknots", ePrefType.colour)]
			public Colour KnotColour { get; set; }
			[Prefs("cloud.Image Editor.Tools.Arc.controlpointcolour", "Colour of Control Points", "arctool_colourofcontrolpoints", ePrefType.colour)]
			public Colour ControlPointColour { get; set; }
			[Prefs("cloud.Image Editor.Tools.Arc.controllinecolour", "Colour of Control Lines", "arctool_colourofcontrollines", ePrefType.colour)]
			public Colour ControlLineColour { get; set; }
			[Prefs("cloud.Image Editor.Tools.Arc.selectioncolour", "Colour of Selected Points", "arctool_colourofselectedpoints", ePrefType.colour)]
			public Colour SelectedColour { get; set; }
			/// <summary>
			/// Point size is limited to the range 1 to 256 in the preferences menu. OnGuiRender
			/// halves it to get the hit-test radius.
			/// </summary>
			[Prefs("cloud.Image Editor.Tools.Arc.knotsize", "Size of Points", "arctool_sizeofpoints", ePrefType.text_int, 1, 256)]
			public int PointSize { get; set; }
			/// <summary>
			/// A delegate for triggering when a preference changes while the tool is running.
			/// </summary>
			public WeakEvent<SettingsChanged> OnChange { get; set; }

			/// <summary>
			/// Constructor, sets default preferences.
			/// </summary>
			public ArcToolSettings()
			{
				KnotColour = new Colour(Colour.Red);
				ControlPointColour = new Colour(Colour.Red);
				ControlLineColour = new Colour(Colour.Cyan);
				SelectedColour = new Colour(Colour.Green);
				PointSize = 10;
			}
		}

		/// <summary>
		/// The curve is rebuilt from m_anchors on every edit, and m_points holds its sampled output
		/// for drawing. Anchors are the only editable state, and everything else is derived from
		/// them.
		/// </summary>
		private Curve m_curve = new Curve();
		private List<point> m_points = new List<point>();
		private List<Anchor> m_anchors = new List<Anchor>();
		/// <summary>
		/// Each undo or redo entry is a full deep copy of the anchor list taken before an edit, not
		/// a single change.
		/// </summary>
		private Stack<List<Anchor>> m_anchorUndo = new Stack<List<Anchor>>();
		private Stack<List<Anchor>> m_anchorRedo = new Stack<List<Anchor>>();
		private ipoint m_lastMousePos = new ipoint();
		private ipoint m_clickDownPos = new ipoint();
		private bool m_isCtrlDown;
		private bool m_isShiftDown;
		private bool m_isAltDown;
		private const string ArcMoveControlPointA = "Arc Move Control Point A";
		private const string ArcSnap = "Arc Snap";
		private const string ArcMoveControlPointB = "Arc Move Control Point B";
		private bool m_isClosed;
		private bool m_mouseDown;
		private int m_brushIndex;
		private Point m_point;
		private bool m_isNewAnchor;
		private bool m_beginMove;
		/// <summary>
		/// This is the sample count passed to Curve.ComputePoints. The quality slider sets it and
		/// never lets it fall below 1.
		/// </summary>
		private int m_iterations = 10;
		private Anchor m_anchorCopy;
		private Anchor m_currentAnchor;
		private BitmapBrush m_outlineBrush;
		private BitmapBrush m_previewBrush;
		private int m_halfBrushWidth;
		private int m_halfBrushHeight;
		private ipoint m_selectedPoint;
		private bool m_updated;
		private List<Guid> m_undoActions = new List<Guid>();
		private ContextMenu m_contextMenu;

		/// <summary>
		/// This is static, so every instance of the tool shares one settings object, and it is
		/// registered with the preferences manager only once.
		/// </summary>
		static private ArcToolSettings m_PrefSettings;

		/// <summary>
		/// Set up default keybindings, returns an array of one member.
		/// </summary>
		public override ToolKeybinding[] DefaultKeyBindings { get { return MakeKeyBinding("A"); } }

		/// <summary>
		/// Gets the name of the tool.
		/// </summary>
		public override string LocalisedName { get { return "ImageEditor_Tool_Arc"; } }

		/// <summary>
		/// Gets the icon to use for the tool.
		/// </summary>
		public override string IconFile
		{
			get { return "icon_IE_arc.png"; }
		}

		/// <summary>
		/// Gets the description of the tool to appear in the Image Editor.
		/// </summary>
		public override string GetInfoMessage(ref string[] _retLocArgs)
		{
			_retLocArgs = new string[] { KeyboardShortcutManager.GetShortcut(ArcMoveControlPointA), KeyboardShortcutManager.GetShortcut(ArcSnap) };
			return "ImageEditor_ArcTool_Info";
		}

		/// <summary>
		/// Gets the cursor to use once the mouse is over the editor window.
		/// </summary>
		public override string ToolCursor { get { return "NEW_arc"; } }

		/// <summary>
		/// Gets whether or not this class uses a brush - in this case it does.
		/// </summary>
		public override bool UsesBrush { get { return true; } }

		/// <summary>
		/// Gets whether or not a secondary tool can be held down at the same time as this one.
		/// </summary>
		public override bool AllowSecondaryTool { get { return false; } }

		/// <summary>
		/// Gets whether or not animation needs to be paused while this tool is in use.
		/// </summary>
		public override bool StopAnimOnEdit { get { return true; } }

		/// <summary>
		/// Sets up the tool's preferences by creating a new ArcToolSettings object. 
		/// </summary>
		public override void SetupPreferences()
		{
			// The null guard makes sure Register runs and the OnChange handler is attached only
			// the first time any instance sets up preferences.
			if (m_PrefSettings == null)
			{
				PreferencesManager.Register(typeof(ArcToolSettings));
				m_PrefSettings = PreferencesManager.Get<ArcToolSettings>();

				PreferencesManager.OnChange += new PreferencesManager.PreferenceChangeEvent(delegate(List<string> _changes)
				{
					// Settings are reloaded only when a changed key belongs to this tool.
					if (_changes.Any((string _pref) => _pref.Contains("Image Editor.Tools.Arc")))
					{
						m_PrefSettings = PreferencesManager.Get<ArcToolSettings>();
					}
				});
			}
		}

		/// <summary>
		/// Gets the settings gadget to use when this tool is selected as the primary one.
		/// </summary>
		public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
		{
			return CreateSettingsPanel(_modulePackage);
		}

		/// <summary>
		/// Creates a settings panel for the tool.
		/// </summary>
		/// <param name="_package">The module package used to create the settings panel.</param>
		/// <returns>The settings gadget to use for this tool.</returns>
		private GUIBase CreateSettingsPanel(ModulePackage _package)
		{
			GUIBase settingsPanel = _package.WindowManager.CreateLayout("Tool_Settings_ArcTool")[0] as GUIBase;

			Slider slider = settingsPanel.FindGadget<Slider>("quality_slider");
			slider.SliderValue = m_iterations;
			slider.OnSliderChangeComplete += delegate(float _newVal)
			{
				// The slider value is truncated to an int and then raised to at least 1, so 0.7
				// becomes 1.
				m_iterations = (int)_newVal;
				if (m_iterations < 1)
				{
					m_iterations = 1;
				}
				// The curve is resampled at once so the preview matches the new quality.
				ConvertAnchorsToPoints();
				m_points = m_curve.ComputePoints(m_iterations, true);
			};

			return settingsPanel;
		}

		/// <summary>
		/// Activate the tool. Sets up the curve and the context menu.
		/// </summary>
		/// <param name="_mode">0 for returning to the editor, 1 for switching to the tool.</param>
		/// <returns>Success or fail.</returns>
		public override bool Activate(int _mode)
		{
			m_curve.SetType(CurveType.Bezier);
			m_contextMenu = new ContextMenu();
			m_contextMenu.AddLocalisedEntry("SplineEditor_DeletePoints", string.Empty, "(Ctrl+Shift+Click)", DeletePointUnderMouse);
			return false;
		}

		/// <summary>
		/// Triggered when the brush is changed, but more importantly is required so that the .Index 
		/// member of the new brush is correct. 
		/// </summary>
		public override void OnBrushUpdated()
		{
			CreateBrush();
			m_updated = true;
		}

		/// <summary>
		/// Triggered when the colours are changed. 
		/// </summary>
		/// <param name="_colour">The new colour.</param>
		/// <param name="_index">The updated index, one of 0, 1, 2 (for using with ctrl/alt/shift).</param>
		public override void OnColourUpdated(Colour _colour, int _index)
		{
			m_brushIndex = _index;
			CreateBrush();
			m_updated = true;
		}

		/// <summary>
		/// Check if this tool has changes ready to commit to the bitmap. 
		/// </summary>
		/// <returns>Whether or not the tool has changes to save.</returns>
		public override bool CommitWaiting()
		{
			// The tool has something to commit as soon as the curve holds any control point, even
			// if only one anchor has been placed.
			return 0 < m_curve.Count;
		}

		/// <summary>
		/// Commit the tool's changes to the bitmap.
		/// </summary>
		public override void CommitChanges()
		{
			ApplyChanges(true);
		}

		/// <summary>
		/// Discard any unsaved changes.
		/// </summary>
		public override void DiscardChanges()
		{
			ApplyChanges(false);
		}

		/// <summary>
		/// Actual operations to commit or discard changes.
		/// </summary>
		/// <param name="_bApply">True if we are committing the changes, false if we are discarding.</param>
		private void ApplyChanges(bool _bApply)
		{
			Commit(_bApply);
		}

		/// <summary>
		/// Deactivates the tool. Calls commit if there are pending changes. 
		/// </summary>
		/// <param name="_writeChanges">Whether or not changes should be saved - eg if called by commit or discard.</param>
		/// <returns>Success or fail.</returns>
		public override EditResult Deactivate(bool _writeChanges)
		{
			// Any pending curve is drawn or dropped before the context menu is destroyed, because
			// Commit does not use the menu.
			Commit(_writeChanges);
			m_contextMenu.Destroy();
			m_contextMenu = null;
			m_isAltDown = false;
			m_isCtrlDown = false;
			m_isShiftDown = false;
			m_outlineBrush = null;
			return null;
		}

		/// <summary>
		/// Adds a new anchor at the given point and selects it.
		/// </summary>
		/// <param name="_point">The position of the new anchor.</param>
		private void AddPoint(ipoint _point)
		{
			Anchor newAnchor = new Anchor(_point);
			AddUndo("Arc anchor added");
			m_anchors.Add(newAnchor);
			m_currentAnchor = newAnchor;
			// A new anchor has all three points at the click, so SelectPoint returns its knot and
			// sets m_point to POINT_KNOT. The first drag after this then pulls out both handles.
			m_selectedPoint = newAnchor.SelectPoint(_point, out m_point);
			m_updated = true;
		}

		/// <summary>
		/// Convert the stored anchors to points - ready for sampling.
		/// </summary>
		private void ConvertAnchorsToPoints()
		{
			// Each cubic segment takes four points: knot and cpB of one anchor, then cpA and knot
			// of the next. The first anchor adds knot and cpB, each middle anchor adds cpA, knot,
			// knot and cpB, and the last adds cpA and knot. For 3 anchors that is 2 + 4 + 2 = 8
			// points, which makes two segments. A single anchor adds only knot and cpB.
			List<ipoint> liPoints = new List<ipoint>();
			int numAnchors = m_anchors.Count;

			m_curve.Clear();
			for (int i = 0; i < numAnchors; i++)
			{
				if (i == 0)
				{
					liPoints.Add(m_anchors[i].m_knot);
					liPoints.Add(m_anchors[i].m_cpB);
				}
				else
				{
					if (numAnchors > i + 1)
					{
						liPoints.Add(m_anchors[i].m_cpA);
						liPoints.Add(m_anchors[i].m_knot);
						liPoints.Add(m_anchors[i].m_knot);
						liPoints.Add(m_anchors[i].m_cpB);
					}
					else
					{
						liPoints.Add(m_anchors[i].m_cpA);
						liPoints.Add(m_anchors[i].m_knot);
					}	
				}
				// The curve is cleared and refilled with the whole list built so far on each pass,
				// so after the loop it holds every point exactly once.
				m_curve.Clear();
				m_curve.AddPoints(liPoints);
			}
			m_updated = true;
		}

		/// <summary>
		/// Find the anchor that matches the click location.
		/// </summary>
		/// <param name="_point">The point to test.</param>
		/// <returns>The anchor that the point selects.</returns>
		private Anchor FindAnchor(ipoint _point, out ipoint _selected)
		{
			// The first anchor in list order that contains the point wins. As side effects, this
			// sets m_currentAnchor and the type of the hit point in m_point.
			_selected = null;
			foreach (Anchor tempAnchor in m_anchors)
			{
				_selected = tempAnchor.SelectPoint(_point, out m_point);
				if (_selected != null)
				{
					m_currentAnchor = tempAnchor;
					return tempAnchor;
				}
			}
			return null;
		}

		/// <summary>
		/// Find the anchor that matches another anchor.
		/// </summary>
		/// <param name="_anchor">The anchor to find.</param>
		/// <returns>The found anchor - or null if not found.</returns>
		private Anchor FindAnchor(Anchor _anchor)
		{
			// Anchors are matched by the values of all three points, not by reference.
			foreach (Anchor tempAnchor in m_anchors)
			{
				if(tempAnchor.m_cpA == _anchor.m_cpA && tempAnchor.m_knot == _anchor.m_knot && tempAnchor.m_cpB == _anchor.m_cpB)
				{
					return tempAnchor;
				}
			}
			return null;
		}

		/// <summary>
		/// Deletes a point from the current anchor.
		/// </summary>
		/// <param name="_point">The point to delete.</param>
		private void DeletePoint(ipoint _point)
		{
			// This also updates m_currentAnchor, m_point and m_selectedPoint through FindAnchor.
			Anchor temp = FindAnchor(_point, out m_selectedPoint);
			if (m_selectedPoint == null)
			{
				return;
			}
			// The snapshot is taken before the anchor or the anchor list is changed.
			AddUndo("Arc anchor deleted");
			int i = 0;
			// Deleting a control handle moves it back onto its knot and keeps the anchor. Deleting
			// a knot returns true, and the whole anchor is then removed from the list.
			if (temp.DeletePoint(m_selectedPoint, m_points))
			{
				i = 0;
				while (i < m_anchors.Count)
				{
					if (m_anchors[i] == temp)
					{
						m_anchors.Remove(temp);
						break;
					}
					i++;
				}
			}
			ConvertAnchorsToPoints();
			// The curve is resampled so the preview drops the deleted part.
			m_points = m_curve.ComputePoints(m_iterations, true);
		}

		/// <summary>
		/// Find the anchor that matches passed point.
		/// </summary>
		/// <param name="_point">The point to test.</param>
		/// <returns>The anchor that the point selects.</returns>
		private ipoint SelectPoint(ipoint _point)
		{
			m_currentAnchor = FindAnchor(_point, out m_selectedPoint);
			return m_selectedPoint;
		}

		/// <summary>
		/// Use the currently selected point as the point to delete.
		/// </summary>
		public void DeletePointUnderMouse()
		{
			// The selection comes from the last hover or click. Without one there is nothing to
			// delete.
			if (m_selectedPoint != null)
			{
				DeletePoint(m_selectedPoint);
			}
		}

		/// <summary>
		/// Checks the current state of control keys.
		/// </summary>
		private void CheckControlKeys()
		{
			// Each flag follows the key's current state on every call, so releasing a key mid-drag
			// takes effect on the next mouse event.
			if (KeyboardShortcutManager.IsActionDown(m_editor, ArcMoveControlPointA))
			{
				m_isCtrlDown = true;
			}
			else if (!KeyboardShortcutManager.IsActionDown(m_editor, ArcMoveControlPointA))
			{
				m_isCtrlDown = false;
			}
			if(KeyboardShortcutManager.IsActionDown(m_editor, ArcSnap))
			{
				m_isShiftDown = true;
			}
			else if (!KeyboardShortcutManager.IsActionDown(m_editor, ArcSnap))
			{
				m_isShiftDown = false;
			}
			if (KeyboardShortcutManager.IsActionDown(m_editor, ArcMoveControlPointB))
			{
				m_isAltDown = true;
			}
			else if (!KeyboardShortcutManager.IsActionDown(m_editor, ArcMoveControlPointB))
			{
				m_isAltDown = false;
			}
		}

		/// <summary>
		/// Function to snap a vector to the 4 axes. 
		/// </summary>
		/// <param name="_vec">The vector to snap.</param>
		/// <param name="_point">The original point with velocity unweighted.</param>
		/// <returns>The snapped 2D vector.</returns>
		private ipoint SnapVector(Vector2 _vec, ipoint _point)
		{
			ipoint result = new ipoint();
			// When the drag is mostly vertical, x is rebuilt as |dy| in the sign of dx, giving a
			// 45-degree diagonal. Otherwise y is rebuilt the same way from |dx|.
			if (System.Math.Abs(_vec.X) < System.Math.Abs(_vec.Y))
			{
				_point.x = (int)System.Math.Floor(m_clickDownPos.x + System.Math.Sign(_vec.X) * System.Math.Abs(_vec.Y));
			}
			else
			{
				_point.y = (int)System.Math.Floor(m_clickDownPos.y + System.Math.Sign(_vec.Y) * System.Math.Abs(_vec.X));
			}
			// An axis that is small next to half the diagonal offset is collapsed onto the click
			// position, which snaps to a pure horizontal or vertical.
			if (System.Math.Abs(_vec.X) < System.Math.Abs(_point.x - m_clickDownPos.x) / 2)
			{
				_point.x = m_clickDownPos.x;
			}
			if (System.Math.Abs(_vec.Y) < System.Math.Abs(_point.y - m_clickDownPos.y) / 2)
			{
				_point.y = m_clickDownPos.y;
			}
			// The result is the snapped offset from the click position, not an absolute point. For
			// a click at (0,0) and a mouse at (10,2), y first becomes 10, then collapses to 0
			// because 2 < 10/2, giving (10,0).
			_vec.X = _point.x - m_clickDownPos.x;
			_vec.Y = _point.y - m_clickDownPos.y;
			result.x = (int)System.Math.Floor(_vec.X);
			result.y = (int)System.Math.Floor(_vec.Y);
			return result;
		}

		/// <summary>
		/// Triggered when the left mouse button is pressed - commences drawing of the curve.
		/// </summary>
		/// <param name="_px">Non-integer x coord.</param>
		/// <param name="_py">Non-integer y coord.</param>
		/// <param name="_buttonIndex">Are ctrl and alt down. Index is 0, 1 or 2 and corresponds to which colour is being drawn.</param>
		/// <param name="_params">Additional parameters, not used by this tool.</param>
		/// <returns>Success or failure.</returns>
		public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
		{
			CheckControlKeys();
			ipoint pos = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));

			// New anchors are added only when nothing is under the cursor, Alt is not held, and
			// the path has not been closed.
			if (m_selectedPoint == null && !m_isAltDown && !m_isClosed)
			{
				// Ctrl-clicking the first anchor's point closes the path. After that, clicks only
				// select points and never add anchors.
				if (m_isCtrlDown && 0 < m_anchors.Count && m_anchors.First() == FindAnchor(pos, out m_selectedPoint))
				{
					pos = m_selectedPoint;
					m_isClosed = true;
				}
				else
				{
					if (!m_isCtrlDown)
					{
						AddPoint(pos);
						m_isNewAnchor = true;
					}
					else
					{
						SelectPoint(pos);
						m_isNewAnchor = false;
					}
				}
			}
			else
			{
				SelectPoint(pos);
				// A right click (button index 1) on a point opens the delete menu instead of
				// starting a drag.
				if (m_selectedPoint != null && 1 == _buttonIndex)
				{
					m_editor.ShowContextMenu(m_contextMenu);
					return null;
				}
				m_isNewAnchor = false;
			}

			m_mouseDown = true;
			// The click position is the reference for snapping and for deciding whether a drag has
			// really started.
			m_clickDownPos = new ipoint(pos);
			// The copy constructor accepts null, so this works when the click hit no anchor.
			m_anchorCopy = new Anchor(m_currentAnchor);
			m_brushIndex = _buttonIndex;
			m_editor.PreviewBegin(false);
			CreateBrush();
			return null;
		}

		/// <summary>
		/// Update the brush whenever the primary brush is updated. 
		/// </summary>
		private void CreateBrush()
		{
			m_outlineBrush = m_editor.GetBrush(m_brushIndex);
			Bitmap32 brushCopy = new Bitmap32(m_outlineBrush.Width, m_outlineBrush.Height, null);
			// Preview alpha is the draw colour's alpha minus one, clamped to the range 0 to 128.
			// An alpha of 255 gives 128, and an alpha of 0 gives 0.
			int previewAlpha = System.Math.Max(0, System.Math.Min(m_editor.GetDrawColour(m_brushIndex).alpha - 1, 128));
			brushCopy.CopyFrom(m_outlineBrush.Bitmap);
			brushCopy.SetAlpha(255, previewAlpha);
			brushCopy.Invert(true);
			brushCopy.SetAlpha(255, previewAlpha);
			brushCopy.Invert(true);
			m_previewBrush = new BitmapBrush(m_outlineBrush.Width, m_outlineBrush.Height, brushCopy.Data);
			// Integer halving: a brush 11 pixels wide gives 5. CalcArcBounds uses this to pad each
			// sampled point.
			m_halfBrushWidth = m_outlineBrush.Width / 2;
			m_halfBrushHeight = m_outlineBrush.Height / 2;
		}

		/// <summary>
		/// Called whenever the mouse is moved - if currently drawing, updates the curve and its points and triggers a re-draw.
		/// </summary>
		/// <param name="_px">Non-integer x coord.</param>
		/// <param name="_py">Non-integer y coord.</param>
		/// <param name="_params">Additional parameters, not used by this tool.</param>
		/// <returns>Success or failure.</returns>
		public override EditResult MouseInputMove(float _px, float _py, object _params = null)
		{
			int px = (int)System.Math.Floor(_px);
			int py = (int)System.Math.Floor(_py);
			CheckControlKeys();

			ipoint thisMousePos = new ipoint(px, py);
			if (m_mouseDown && m_selectedPoint != null)
			{
				// Ctrl and Shift held together during a drag delete the selected point instead of
				// moving it.
				if (m_isCtrlDown && m_isShiftDown)
				{
					DeletePointUnderMouse();
					return null;
				}
				// Shift-dragging from an existing knot collapses both handles onto the knot and
				// switches to new-anchor mode, so the handles are pulled out again from scratch.
				if (!m_isNewAnchor && m_isShiftDown)
				{
					Point oldPoint;
					ipoint foundPoint = m_currentAnchor.SelectPoint(thisMousePos, out oldPoint, Point.POINT_KNOT);
					if(foundPoint == m_selectedPoint)
					{
						m_isNewAnchor = true;
						m_clickDownPos = new ipoint(foundPoint);
						m_point = Point.POINT_KNOT;
						m_selectedPoint = new ipoint(m_currentAnchor.m_knot);
						m_currentAnchor.CPAMove(new ipoint(m_currentAnchor.m_knot));
						m_currentAnchor.CPBMove(new ipoint(m_currentAnchor.m_knot));
					}
			
				}
				// In new-anchor mode the handles mirror each other around the knot. For a knot at
				// (10,10) and a mouse at (14,12), the offset is (4,2), so cpA goes to (6,8) and
				// cpB to (14,12).
				if (m_isNewAnchor)
				{
					if (Point.POINT_KNOT == m_point)
					{
						Vector2 offset = new Vector2(thisMousePos.x - m_selectedPoint.x, thisMousePos.y - m_selectedPoint.y);
						ipoint result = new ipoint((int)System.Math.Floor(offset.X), (int)System.Math.Floor(offset.Y));
						// The undo snapshot is taken once per drag, on the first real movement.
						// m_beginMove blocks any further snapshots until mouse up.
						if (0 < offset.Length && !m_beginMove)
						{
							if (m_clickDownPos.x != m_lastMousePos.x || m_clickDownPos.y != m_lastMousePos.y)
							{
								AddUndo("Arc point moved");
								m_beginMove = true;
							}
						}
						// Snapping measures from the click position, which the Shift-to-reset path
						// sets to the knot.
						if (m_isShiftDown)
						{
							result = SnapVector(offset, thisMousePos);
						}
						m_currentAnchor.CPAMove(new ipoint(m_selectedPoint - result));
						m_currentAnchor.CPBMove(new ipoint(m_selectedPoint + result));
						ConvertAnchorsToPoints();
						m_points = m_curve.ComputePoints(m_iterations, true);
					}
				}
				else
				{
					// Existing points move by the change since the last mouse event, not since the
					// click, so the offset is added step by step.
					Vector2 offset = new Vector2(thisMousePos.x - m_lastMousePos.x, thisMousePos.y - m_lastMousePos.y);
					ipoint result = new ipoint((int)System.Math.Floor(offset.X), (int)System.Math.Floor(offset.Y));
					if (0 < offset.Length && !m_beginMove)
					{
						AddUndo("Arc point moved");
						m_beginMove = true;
					}
					if (Point.POINT_KNOT == m_point)
					{
						// When Alt is held on a knot, cpB is tried before cpA. With Ctrl held, cpA
						// is tried first. When the handle overlaps the knot, this lets either
						// modifier pull out a particular handle.
						if (m_isAltDown)
						{
							if (null != m_currentAnchor.SelectPoint(m_lastMousePos, out m_point, Point.POINT_CP_B))
							{
								m_currentAnchor.CPBMove(m_selectedPoint + result);
								m_selectedPoint = m_currentAnchor.m_cpB;
							}
							else if (null != m_currentAnchor.SelectPoint(m_lastMousePos, out m_point, Point.POINT_CP_A))
							{
								m_currentAnchor.CPAMove(m_selectedPoint + result);
								m_selectedPoint = m_currentAnchor.m_cpA;
							}
							else
							{
								// If no handle is under the last mouse position, the drag stops
								// moving anything until the next click.
								m_selectedPoint = null;
							}
						}
						else
						{
							if (m_isCtrlDown)
							{
								if (null != m_currentAnchor.SelectPoint(m_lastMousePos, out m_point, Point.POINT_CP_A))
								{
									m_currentAnchor.CPAMove(m_selectedPoint + result);
									m_selectedPoint = m_currentAnchor.m_cpA;
								}
								else if (null != m_currentAnchor.SelectPoint(m_lastMousePos, out m_point, Point.POINT_CP_B))
								{
									m_currentAnchor.CPBMove(m_selectedPoint + result);
									m_selectedPoint = m_currentAnchor.m_cpB;
								}
								else
								{
									m_selectedPoint = null;
								}
							}
							else
							{
								// Without modifiers, dragging a knot moves it and both of its
								// handles by the same floored offset.
								m_currentAnchor.KnotMove(offset);
								m_selectedPoint = m_currentAnchor.m_knot;
							}
						}
					}
					else if (Point.POINT_CP_A == m_point)
					{
						m_currentAnchor.CPAMove(m_selectedPoint + result);
						m_selectedPoint = m_currentAnchor.m_cpA;
					}
					else if (Point.POINT_CP_B == m_point)
					{
						m_currentAnchor.CPBMove(m_selectedPoint + result);
						m_selectedPoint = m_currentAnchor.m_cpB;
					}
					ConvertAnchorsToPoints();
					m_points = m_curve.ComputePoints(m_iterations, true);
				}
			}
			else
			{
				// Hovering updates the selection only while the context menu is closed, so the
				// point chosen for deletion stays fixed while the menu is shown.
				if (!m_contextMenu.HasFocus)
				{
					SelectPoint(thisMousePos);
				}
			}
			m_lastMousePos = new ipoint(thisMousePos);
			return null;
		}

		/// <summary>
		/// Called when the left mouse button is released - signifying the current line is complete.
		/// </summary>
		/// <param name="_px">Non-integer x coord.</param>
		/// <param name="_py">Non-integer y coord.</param>
		/// <param name="_buttonIndex">Are ctrl and alt down. Index is 0, 1 or 2 and corresponds to which colour is being drawn.</param>
		/// <param name="_params">Additional parameters, not used by this tool.</param>
		/// <returns>Success or failure.</returns>
		public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
		{
			// Releasing the mouse over the open context menu keeps the selection so the menu
			// action can use it.
			if (m_contextMenu.HasFocus) return null;

			m_updated = true;
			m_selectedPoint = null;
			m_mouseDown = false;
			m_beginMove = false;
			return null;
		}

		/// <summary>
		/// Does the rendering of arc, if there are changes waiting.
		/// </summary>
		/// <param name="_contentArea">The area to draw in.</param>
		public override void OnRender(rect _contentArea)
		{
			// Rendering is skipped until something marks the tool as updated, and until both
			// brushes exist.
			if (!m_updated || m_previewBrush == null || m_outlineBrush == null)
			{
				return;
			}
			Bitmap32 currentBrush = m_previewBrush.Bitmap;
			currentBrush = m_outlineBrush.Bitmap;
			m_editor.PreviewUpdateBegin(true);
			// Lines join each pair of consecutive sampled points, so fewer than two points draw
			// nothing.
			for (int i = 0; i < m_points.Count - 1; i++)
			{
				m_editor.PreviewImage.DrawLine(new SolbeTec.Core.Utils.ipoint(m_points[i]), new SolbeTec.Core.Utils.ipoint(m_points[i + 1]), currentBrush, null, null, true);
			}
			irect changed = CalcArcBounds();
			m_editor.PreviewUpdateEnd(changed);
			m_updated = false;
		}

		/// <summary>
		/// Calculates the area of the brush around each point.
		/// </summary>
		/// <returns>The area to render.</returns>
		private irect CalcArcBounds()
		{
			int brushLeft = m_halfBrushWidth;
			int brushTop = m_halfBrushHeight;

			irect bounds = null;
			foreach (point p in m_points)
			{
				// Each point adds a box that extends by half the brush size on each side. The
				// right and bottom edges are exclusive, hence the +1. For a half-width of 5 at x =
				// 20, the box covers 15 up to 26.
				irect temp = new irect((int)p.x - brushLeft, (int)p.y - brushTop, (int)p.x + brushLeft + 1, (int)p.y + brushTop + 1, false);
				bounds = bounds == null ? temp : ImageUtils.MergeRects(bounds, temp);
			}

			// If there are no points, the result is an empty rect rather than null.
			if (bounds == null)
			{
				bounds = new irect();
			}
			return bounds;
		}

		/// <summary>
		/// Called when drawing the menu gui - updates the point sizes. 
		/// </summary>
		/// <param name="_deltatime">Unused.</param>
		/// <param name="_contentArea">Unused.</param>
		/// <param name="_scale">What to scale to correct the point size for zooming.</param>
		public override void OnGuiRender(TimeSpan _deltatime, rect _contentArea, float _scale)
		{
			// Hit radius in image pixels is half the point size divided by zoom, rounded up. A
			// size of 10 at scale 1 gives 5. A size of 9 also gives 5, because 4.5 rounds up.
			Anchor.m_pointSize = (int)Math.Ceiling(m_PrefSettings.PointSize / 2f / _scale);
			// The offset is 1 only when twice the radius equals the point size exactly, for
			// example 10 at scale 1. This widens the hit box on the right and bottom edges.
			Anchor.m_offset = Anchor.m_pointSize * 2 == m_PrefSettings.PointSize ? 1 : 0;

			foreach (Anchor temp in m_anchors)
			{
				List<ipoint> anchorPoints = temp.GetPoints();
				// GetPoints returns cpA, knot and cpB in that order. Selection is compared by
				// reference to the stored points.
				DrawControlPoint(anchorPoints[0], m_selectedPoint == anchorPoints[0], _scale);
				DrawControlPoint(anchorPoints[2], m_selectedPoint == anchorPoints[2], _scale);
				DrawKnot(anchorPoints[1], m_selectedPoint == anchorPoints[1], _scale);
				DrawControlLine(anchorPoints[0], anchorPoints[1]);
				DrawControlLine(anchorPoints[2], anchorPoints[1]);
			}
		}

		/// <summary>
		/// Resets the actions/anchors and draws the rendered arc onto the bitmap. 
		/// </summary>
		/// <param name="_writeChanges">Whether or not to save when committing changes.</param>
		public void Commit(bool _writeChanges = true)
		{
			// Once committed or discarded, the anchors are gone, so all undo entries for this
			// curve are removed from the IDE and the local stacks are cleared.
			UndoManager.DiscardActions(m_undoActions);
			m_undoActions.Clear();
			m_anchorUndo.Clear();
			m_anchorRedo.Clear();
			irect changed = new irect();

			// The bounds are taken before the point list is cleared, so the same region is
			// refreshed and then committed.
			changed = CalcArcBounds();
			m_editor.PreviewUpdateEnd(changed);
			if (_writeChanges)
			{
				m_editor.PreviewUpdateBegin(true);
				for (int i = 0; i < m_points.Count - 1; i++)
				{
					// The final stroke uses the full outline brush and is clipped to the editor's
					// selection mask.
					m_editor.PreviewImage.DrawLine(new ipoint(m_points[i]), new ipoint(m_points[i + 1]), m_outlineBrush.Bitmap, null, m_editor.SelectionMask, true);
				}
				m_editor.PreviewUpdateEnd(changed);
				m_editor.CommitBitmapEdit(changed);
			}
			// The preview is always ended, whether the curve was written or dropped. Only after
			// that are the anchors and samples cleared.
			m_editor.PreviewEnd(_writeChanges);
			m_isClosed = false;
			m_curve.Clear();
			m_anchors.Clear();
			m_points.Clear();
		}

		/// <summary>
		/// Draws a control line using the immediate mode graphics api.
		/// </summary>
		/// <param name="a">The start point.</param>
		/// <param name="b">The end point.</param>
		private void DrawControlLine(ipoint a, ipoint b)
		{
			Colour col = m_PrefSettings.ControlLineColour;
			PrimitiveBuilder builder = new PrimitiveBuilder(ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, 2, "ArcTool::DrawControlLine");
			// The half-pixel offset centres the line on the pixel the point refers to.
			float offset = 0.5f;
			builder.Position(a.x + offset, a.y + offset);
			builder.Colour(col);
			builder.Position(b.x + offset, b.y + offset);
			builder.Colour(col);
			builder.End();
		}

		/// <summary>
		/// Draws a control point using a primitive builder.
		/// </summary>
		/// <param name="point">The position of the control point. Half width and height are added to the x/y values.</param>
		/// <param name="isSelected">Whether or not the control point is currently selected.</param>
		/// <param name="_scale">What to scale to correct the point size for zooming.</param>
		private void DrawControlPoint(ipoint point, bool isSelected = false, float _scale = 1.0f)
		{
			PrimitiveBuilder builder = new PrimitiveBuilder(ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, 6, "ArcTool::DrawControlPoint");
			Colour col = isSelected ? m_PrefSettings.SelectedColour : m_PrefSettings.ControlPointColour;
			// Box size is the point size divided by zoom, with a minimum of 1 so it stays visible
			// when zoomed far out. The offset centres the box on the pixel.
			float half = m_PrefSettings.PointSize / _scale;
			// A point size of 10 at scale 2 gives a side of 5. At scale 20 it gives 0.5, which is
			// raised to 1.
			half = Math.Max(1, half);
			float offset = 0.5f - half / 2;
			// Four line segments, one pair of vertices per edge, outline the square.
			builder.Position(point.x + offset, point.y + offset);
			builder.Colour(col);
			builder.Position(point.x + offset + half, point.y + offset);
			builder.Colour(col);
			builder.Position(point.x + offset + half, point.y + offset);
			builder.Colour(col);
			builder.Position(point.x + offset + half, point.y + offset + half);
			builder.Colour(col);
			builder.Position(point.x + offset + half, point.y + offset + half);
			builder.Colour(col);
			builder.Position(point.x + offset, point.y + offset + half);
			builder.Colour(col);
			builder.Position(point.x + offset, point.y + offset + half);
			builder.Colour(col);
			builder.Position(point.x + offset, point.y + offset);
			builder.Colour(col);
			builder.End();
		}

		/// <summary>
		/// Draws a knot using the immediate mode graphics APi.
		/// </summary>
		/// <param name="point">The position of the knot. Half width and height are added to the x/y values.</param>
		/// <param name="isSelected">Whether or not the control point is currently selected.</param>
		/// <param name="_scale">What to scale to correct the point size for zooming.</param>
		private void DrawKnot(ipoint point, bool isSelected = false, float _scale = 1.0f)
		{
			Colour col = isSelected ? m_PrefSettings.SelectedColour : m_PrefSettings.KnotColour;
			float half = m_PrefSettings.PointSize / _scale;
			half = Math.Max(1, half);
			float offset = 0.5f - half / 2;
			Scene.DrawQuad(point.x + offset, point.y + offset, half, half, col, null);
		}

		/// <summary>
		/// Adds an action and anchors to two different undo stacks.
		/// </summary>
		/// <param name="_reason">Used as the action name in the IDE for the Edit->Undo option.</param>
		private void AddUndo(string _reason)
		{
			// The snapshot copies every anchor, so later edits to the live anchors do not change
			// it.
			List<Anchor> tempAnch = new List<Anchor>();
			foreach (Anchor temp in m_anchors)
			{
				tempAnch.Add(new Anchor(temp));
			}
			m_anchorUndo.Push(tempAnch);
			// Any new edit makes the redo history invalid.
			m_anchorRedo.Clear();
			// The same undo and redo handlers serve every entry. Each call restores whatever
			// snapshot is on top of the stacks.
			Guid action = UndoManager.UndoableAction(_reason, PerformUndo, PerformRedo, null);
			m_undoActions.Add(action);
		}

		/// <summary>
		/// The action to perform when undo is called.
		/// </summary>
		private void PerformUndo()
		{
			// The current state is copied onto the redo stack before the previous snapshot
			// replaces it. The stack entry is taken over as-is, not copied.
			if (m_anchorUndo.Count > 0)
			{
				// The selection is cleared because it may refer to a point in the list being
				// replaced.
				m_selectedPoint = null;
				List<Anchor> tempAnch = new List<Anchor>();
				foreach (Anchor temp in m_anchors)
				{
					tempAnch.Add(new Anchor(temp));
				}
				m_anchorRedo.Push(tempAnch);
				m_anchors = m_anchorUndo.Pop();
				ConvertAnchorsToPoints();
				m_points = m_curve.ComputePoints(m_iterations, true);
				m_updated = true;
			}
		}

		/// <summary>
		/// The action to perform when redo is called.
		/// </summary>
		private void PerformRedo()
		{
			// This mirrors PerformUndo: the current state goes onto the undo stack and the redo
			// snapshot becomes live.
			if (m_anchorRedo.Count > 0)
			{
				m_selectedPoint = null;
				List<Anchor> tempAnch = new List<Anchor>();
				foreach (Anchor temp in m_anchors)
				{
					tempAnch.Add(new Anchor(temp));
				}
				m_anchorUndo.Push(tempAnch);
				m_anchors = m_anchorRedo.Pop();	
				ConvertAnchorsToPoints();
				m_points = m_curve.ComputePoints(m_iterations, true);
				m_updated = true;
			}
		}

		/// <summary>
		/// Enum for states of stages.
		/// </summary>
		enum Stage
		{
			STAGE_NONE,
			STAGE_PATH,
			STAGE_MOVE
		}

		/// <summary>
		/// Enum for points in a curve.
		/// </summary>
		public enum Point
		{
			POINT_NONE,
			POINT_CP_A,
			POINT_CP_B,
			POINT_KNOT
		}

		/// <summary>
		/// Sub class for storing a point and the CP points around it in the editor.
		/// </summary>
		private class Anchor
		{
			public ipoint m_cpA;
			public ipoint m_knot;
			public ipoint m_cpB;
			public static int m_pointSize;
			public static int m_offset;

			/// <summary>
			/// Constructor. Replicates points for CPA, Knot and CPB.
			/// </summary>
			/// <param name="_point">The point to store.</param>
			public Anchor(ipoint _point)
			{
				// Separate copies are kept so that moving one point never moves another.
				m_cpA = new ipoint(_point);
				m_knot = new ipoint(_point);
				m_cpB = new ipoint(_point);
			}

			/// <summary>
			/// Copy constructor.
			/// </summary>
			/// <param name="_rhs">The right hand side (right thing to construct from).</param> 
			public Anchor(Anchor _rhs)
			{
				// A null source leaves all three points null.
				if (_rhs == null)
				{
					return;
				}
				this.m_cpA = new ipoint(_rhs.m_cpA);
				this.m_knot = new ipoint(_rhs.m_knot);
				this.m_cpB = new ipoint(_rhs.m_cpB);
			}

			/// <summary>
			/// Gets the 3 points in a list.
			/// </summary>
			public List<ipoint> GetPoints()
			{
				return new List<ipoint> { m_cpA, m_knot, m_cpB };
			}

			/// <summary>
			/// Test for if a point falls proximate to another.
			/// </summary>
			/// <param name="_a">The main point.</param>
			/// <param name="_b">The test point.</param>
			/// <returns>Whether or not point b is within a certain distance from point a.</returns>
			private bool IsPointAInPointB(ipoint _a, ipoint _b)
			{
				// smallestY is replaced only when the second point lies above and to the left of
				// the first on both axes.
				ipoint smallestY = _a;
				if (_b.x < _a.x && _b.y < _a.y)
				{
					smallestY = _b;
				}
				// The hit box extends m_pointSize on each side of the first point, and m_offset
				// more on the right and bottom. Bounds are exclusive.
				if (_a.x - Anchor.m_pointSize < _b.x && _a.x + Anchor.m_pointSize + Anchor.m_offset > _b.x && _a.y - Anchor.m_pointSize < _b.y && smallestY.y + Anchor.m_pointSize + Anchor.m_offset > _b.y)
				{
					return true;
				}
				return false;
			}

			/// <summary>
			/// Used to locate a point somewhere in the anchor.
			/// </summary>
			/// <param name="_point">The point to find.</param>
			/// <param name="_type">What type of point was selected (knot, cp_a or cp_b).</param>
			/// <returns>The point that was selected.</returns>
			public ipoint SelectPoint(ipoint _point, out Point _type, Point _wanted = Point.POINT_NONE)
			{
				// With no wanted type, the knot is tested first, then cpA, then cpB. When all
				// three overlap, as on a new anchor, the knot is chosen.
				_type = _wanted;
				if (Point.POINT_NONE == _wanted)
				{
					if (IsPointAInPointB(_point, m_knot))
					{
						_type = Point.POINT_KNOT;
						return m_knot;
					}
					if (IsPointAInPointB(_point, m_cpA))
					{
						_type = Point.POINT_CP_A;
						return m_cpA;
					}
					if (IsPointAInPointB(_point, m_cpB))
					{
						_type = Point.POINT_CP_B;
						return m_cpB;
					}
					_type = Point.POINT_NONE;
					return null;
				}
				else
				{
					// With a wanted type, only that point is tested. On a miss the type stays set
					// to the wanted value but null is returned.
					switch (_wanted)
					{
						case Point.POINT_KNOT:
							if (IsPointAInPointB(_point, m_knot))
							{
								_type = Point.POINT_KNOT;
								return m_knot;
							}
							break;
						case Point.POINT_CP_A:
							if (IsPointAInPointB(_point, m_cpA))
							{
								_type = Point.POINT_CP_A;
								return m_cpA;
							}
							break;
						case Point.POINT_CP_B:
							if (IsPointAInPointB(_point, m_cpB))
							{
								_type = Point.POINT_CP_B;
								return m_cpB;
							}
							break;
					}
				}
				return null;
			}

			/// <summary>
			/// Find a point in the anchor and delete it.
			/// </summary>
			/// <param name="_point">The point to delete. Is selected first.</param>
			/// <param name="_list">The list of points to update once deleted.</param>
			/// <returns>TRUE if the anchor's knot was deleted, FALSE otherwise if a control point.</returns>
			public bool DeletePoint(ipoint _point, List<point> _list)
			{
				Point type;
				SelectPoint(_point, out type);
				if (Point.POINT_CP_A == type)
				{
					// A deleted handle is moved back onto the knot, which leaves the anchor with
					// no bend on that side.
					m_cpA.x = m_knot.x;
					m_cpA.y = m_knot.y;
					return false;
				}
				if (Point.POINT_CP_B == type)
				{
					m_cpB.x = m_knot.x;
					m_cpB.y = m_knot.y;
					return false;
				}
				if (Point.POINT_KNOT == type)
				{
					// These points are removed from the sampled list passed in, which does not
					// change the anchor list.
					if (_list.Count > 0)
					{
						_list.Remove(m_cpA);
						_list.Remove(m_knot);
						_list.Remove(m_cpB);
					}
					return true;
				}
				return false;
			}

			/// <summary>
			/// Move all points in the anchor.
			/// </summary>
			/// <param name="_vec">The offset to move.</param>
			/// <returns>The previous anchor's points.</returns>
			public ipoint KnotMove(Vector2 _vec)
			{
				ipoint oldPoint = new ipoint(m_knot);
				// The offset is floored toward negative infinity, so -0.5 becomes -1.
				ipoint newPoint = new ipoint((int)System.Math.Floor(_vec.X), (int)System.Math.Floor(_vec.Y));
				m_cpA += newPoint;
				m_knot += newPoint;
				m_cpB += newPoint;
				return oldPoint;
			}

			/// <summary>
			/// Move the control point A.
			/// </summary>
			/// <param name="_point">The new location.</param>
			/// <returns>The old location.</returns>
			public ipoint CPAMove(ipoint _point)
			{
				ipoint oldPoint = new ipoint(m_cpA);
				// The handle stores the given instance directly, without copying it.
				m_cpA = _point;
				return oldPoint;
			}

			/// <summary>
			/// Move the control point B.
			/// </summary>
			/// <param name="_point">The new location.</param>
			/// <returns>The old location.</returns>
			public ipoint CPBMove(ipoint _point)
			{
				ipoint oldPoint = new ipoint(m_cpB);
				m_cpB = _point;
				return oldPoint;
			}
		}	
	}
}
