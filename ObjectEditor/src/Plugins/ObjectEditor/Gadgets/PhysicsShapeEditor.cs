/*
 * Keeps an object's physics collision shape in sync across three views: the object's list of shape
 * points, a spline editor drawn over the sprite's animation, and a list box with one row per
 * point. Edits made in the spline editor or in a row's labels become a new point list, made
 * clockwise unless the shape is a circle, and are written back to the object. Changes on the
 * object come in through ObjectChanged and are pushed back into the editor and the list. Boolean
 * flags hold off the echo events each side raises while the other is being updated. A read-only
 * dope sheet and canvas show the sprite's frames behind the shape, and keyboard shortcuts are
 * registered at construction and unregistered when the window is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.SplineEd;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ObjectEditor.Gadgets
{
	internal class PhysicsShapeEditor
	{
		private GMSequence m_sequence;
		/// <summary>
		/// Set while the list box selection is copied into the spline editor, so the anchor handler
		/// does not copy it straight back.
		/// </summary>
		private bool m_ignoreAnchors;
		/// <summary>
		/// Set while spline anchors are copied into the list box, so ListboxSelectionChanged does
		/// not copy them back.
		/// </summary>
		private bool m_ignoreListBoxEvent;
		private ComboBox m_comboShape;
		/// <summary>
		/// Re-entry guard while the object's points and the spline are rewritten from each other;
		/// OnSplineChanged and UpdateShapePoints return at once while it is set.
		/// </summary>
		private bool m_ignoreChangeEvent;
		private ListBox m_points;
		private SplineEditor m_splineEditor;

		public SplineEditor SplineEditor
		{
			get { return m_splineEditor; }
		}

		public bool IsSequencePlaying
		{
			get { return m_dopesheet.IsSequencePlaying; }
		}

		/// <summary>
		/// Cast of m_object.physicsShape, refreshed when that property changes; it picks the editor
		/// restraint and decides whether points are made clockwise.
		/// </summary>
		private ColShape m_colShape;
		private readonly IProvideIDE m_module;
		/// <summary>
		/// The open vertex-limit warning; while it is non-null, no second warning is shown.
		/// </summary>
		private MessageDialog m_vertexDialog;
		private GMSprite m_sprite;

		private GMObject m_object;
		private SequenceCanvas m_canvas;
		private SpriteDopeSheet m_dopesheet;
		private DockSplitter m_dopesheetSplitter;
		public readonly Window Window;
		private ToggleButton m_snapGrid;
		private Shortcut[] m_shortcuts;
		public bool ProjectSaving { get; set; }

		/// <summary>
		/// m_sprite and m_sequence must be set before Init, because Init binds the dope sheet and
		/// canvas to m_sequence.
		/// </summary>
		public PhysicsShapeEditor(GMObject _object, IProvideIDE _module, Window _window)
		{
			m_module = _module;
			Window = _window;
			m_object = _object;
			m_sprite = m_object.spriteId;
			// Change notifications from the object are stopped again in the OnDestroyed handler
			// set up in Init.
			m_object.StartWatchingForChange(ObjectChanged);
			if (m_sprite != null)
			{
				m_sequence = m_sprite?.sequence;
			}
			Init();
			if (m_object.physicsShapePoints == null)
			{
				m_object.physicsShapePoints = new ResourceList<Resources.Point>();
			}
		}

		private void Init()
		{
			Window.OnRestoreWindow.DoOnce(() => { m_splineEditor.ResetZoom(); });
			Window.OnDestroyed.DoEveryTime(a =>
			{
				if (m_object != null)
				{
					m_object.StopWatchingForChange(ObjectChanged);
				}
			});
			InitLayout();
			InitSplineEditor();
			GUIBase spr_sequence_container = Window.FindGadget("sprite_frames_container");

			m_dopesheetSplitter = Window.FindGadget<DockSplitter>("splitter");

			// The dope sheet is read-only here and only drives the playhead over the sprite's
			// frames.
			m_dopesheet = new SpriteDopeSheet(m_module);
			m_dopesheet.ReadOnly = true;
			m_dopesheet.BindModelObject(m_sequence);
			m_dopesheet.OnHeaderMouseDown.DoEveryTime(DopeSheet_HeaderMouseDown);
			spr_sequence_container.AddChildGadget(m_dopesheet);

			InitToolbar();
			// The canvas follows the sequence's headPosition and has every interaction turned off,
			// so it just shows the current frame inside the spline editor.
			m_canvas = new SequenceCanvas(true, false, true);
			m_canvas.BindPropertyName = "headPosition";
			m_canvas.BindModelObject(m_sequence);
			m_canvas.ReadOnly = true;
			m_canvas.AllowedInteractions = eUserInteraction.None;
			m_canvas.AllowRenderBackground = false;
			m_canvas.HandleMouseEvents = false;
			m_canvas.OriginEnabled = false;
			m_canvas.BackdropStyleName = null;
			m_canvas.BackdropFitMargin = null;
			m_canvas.CacheInView = false;
			m_canvas.GUIFlags |= eGUIFlags.AffectParentLayout;
			m_splineEditor.AddChildGadget(m_canvas);
			m_dopesheet.InitialiseToolbar(m_canvas);

			// The zoom is reset once, after the first layout, when the editor's size is known.
			m_splineEditor.OnPostLayoutUpdate.DoOnce((_refresh, _pos, _size) => { m_splineEditor.ResetZoom(); });
		    // The registered shortcuts are kept so that the same instances can be unregistered
		    // when the window is destroyed.
		    m_shortcuts = AddShortcuts();
		    Window.OnDestroyed.DoOnce((_gadget) =>
		    {
		        RemoveShortcuts(m_shortcuts);
		        m_shortcuts = null;
		    });
		}

		/// <summary>
		/// Wires the point list and the shape combo box. A combo change is written to the object
		/// through an undoable action, and the combo row is then selected from the object's current
		/// shape.
		/// </summary>
		private void InitLayout()
		{
			m_points = Window.FindGadget<ListBox>("listbox_points");
			m_points.OnValueChanged.DoEveryTime(_t => ListboxSelectionChanged());

			m_colShape = (ColShape) m_object.physicsShape;
			m_comboShape = Window.FindGadget<ComboBox>("select_physics_shape");
			if (m_comboShape != null)
			{
				m_comboShape.OnSelectionChange.DoEveryTime(_item =>
				{
					if (m_comboShape == null || m_comboShape.Destroyed || m_comboShape.SelectionListBox == null || m_comboShape.SelectionListBox.Destroyed)
					{
						return;
					}
					int index = m_comboShape.SelectionListBox.GetListItemIndex(_item);
					// A pick of the shape already in use, or an item not found (index -1), changes
					// nothing and records no undo step.
					if (index == m_object.physicsShape || m_object == null || index < 0)
					{
						return;
					}
					UndoManager.DoUndoableAction("Changed physics shape", m_object,
						() => { m_object.physicsShape = m_comboShape.SelectionListBox.GetListItemIndex(_item); }
					);
				});
				UpdateShapeComboBox();
			}
		}

		/// <summary>
		/// The editor is capped at 32 points, and going past the cap raises the vertex-limit
		/// warning. The initial load runs with m_ignoreChangeEvent set, so putting the object's
		/// points into the editor writes nothing back.
		/// </summary>
		private void InitSplineEditor()
		{
			m_splineEditor = new SplineEditor {ShowRulers = false, SnapToGrid = false};
            m_splineEditor.GridSettingsKey = m_object.name;
			m_splineEditor.Curve.isClosed = true;

			m_splineEditor.SelectedAnchors.CollectionChanged += SelectedAnchorsOnCollectionChanged;

			m_splineEditor.OnSplineChanged.DoEveryTime(OnSplineChanged);
			m_splineEditor.OnEscape.DoEveryTime(OnEscapePressed);
			m_splineEditor.OnTryExceedPointsLimit.DoEveryTime(ShowVertexLimitWarning);
			m_splineEditor.MaxPoints = 32;

			m_ignoreChangeEvent = true;

			// The restraint is applied before the points are loaded, so the editor already knows
			// the shape type when it receives them.
			ApplyShapeRestraint();
			GetShapeFromObject();
			UpdatePointsListBox();

			m_ignoreChangeEvent = false;

			GUIBase sprite_panel = Window.FindGadget("spline_panel");
			if (sprite_panel != null)
			{
				sprite_panel.AddGadget(m_splineEditor);
			}
		}

        
		/// <summary>
		/// Moves the playhead to the clicked key; when the key was not clamped, mouse events go on
		/// to the head pin so the user can keep dragging it.
		/// </summary>
		private void DopeSheet_HeaderMouseDown(float _key, bool _clamped)
		{
			// move the head pin as close to the given key as possible
			if (m_sequence == null)
			{
				return;
			}
			m_dopesheet.SetSequenceHead(_key);
			if (!_clamped)
			{
				m_module.Package.WindowManager.TransferGadgetMouseEvents(m_dopesheet.HeadPin);
			}
		}

		public void PlaySequence()
		{
			if (!IsSequencePlaying)
			{
				m_dopesheet.PlaySequence();
			}
		}
		public void StopSequence()
		{
			if (IsSequencePlaying)
			{
				m_dopesheet.StopSequence();
			}
		}
		private void JumpToStart()
		{
			m_dopesheet.RewindSequence();
		}

		private void JumpToEnd()
		{
			m_dopesheet.FastfowardSequence();
		}

		/// <summary>
		/// Each toolbar control is optional; each one takes its first state from the spline editor
		/// and then pushes later changes into it.
		/// </summary>
		private void InitToolbar()
		{
			GUIBase toolbarPanel = Window.FindGadget("toolbar_panel");

			ToggleButton gridToggle = toolbarPanel.FindGadget<ToggleButton>("btn_togglegrid");
			if (gridToggle != null)
			{
				gridToggle.Pressed = m_splineEditor.ShowGrid;
				gridToggle.OnButtonStateChange.DoEveryTime(_state => m_splineEditor.ShowGrid = _state);
			}

			m_snapGrid = toolbarPanel.FindGadget<ToggleButton>("btn_snaptogrid");
			if (m_snapGrid != null)
			{
				m_snapGrid.Pressed = m_splineEditor.SnapToGrid;
				m_snapGrid.OnButtonStateChange.DoEveryTime(_state => m_splineEditor.SnapToGrid = _state);
			}

			NumericTextBox gridX = toolbarPanel.FindGadget<NumericTextBox>("textbox_gridx");
			if (gridX != null)
			{
				gridX.Text = m_splineEditor.GridX.ToString(CultureInfo.InvariantCulture);
				// The value is truncated to an int, so 16.7 becomes a grid width of 16.
				gridX.OnUpdate.DoEveryTime(() => m_splineEditor.GridX = (int) gridX.Value);
			}

			NumericTextBox gridY = toolbarPanel.FindGadget<NumericTextBox>("textbox_gridy");
			if (gridY != null)
			{
				gridY.Text = m_splineEditor.GridY.ToString(CultureInfo.InvariantCulture);
				gridY.OnUpdate.DoEveryTime(() => m_splineEditor.GridY = (int) gridY.Value);
			}
		}

		/// <summary>
		/// Shows at most one warning at a time. If ShowWarning returns null, nothing is stored, and
		/// the next attempt to pass the cap tries again.
		/// </summary>
		private void ShowVertexLimitWarning()
		{
			if (m_vertexDialog != null)
			{
				return;
			}
			m_vertexDialog =
				MessageDialog.ShowWarning("VertexLimitWarning_Title", "VertexLimitWarning",
					new string[] {m_splineEditor.MaxPoints.ToString()}, true, "machine.Object Editor.Confirm Dialogs.vertexLimitWarning");
			if (m_vertexDialog == null)
			{
				return;
			}
			// Clearing the field on close lets a later attempt show the warning again.
			m_vertexDialog.OnCloseBegin.DoEveryTime(() => m_vertexDialog = null);
		}

		private void UpdateShapeComboBox()
		{
			if (m_comboShape == null || m_comboShape.Destroyed || m_comboShape.SelectionListBox == null ||
				m_comboShape.SelectionListBox.Destroyed || m_object == null)
			{
				return;
			}
			m_comboShape.SelectionListBox.SelectListItem(m_object.physicsShape);
		}

		/// <summary>
		/// Copies the spline's selected anchors into the list box: -1 clears the selection, then
		/// each anchor index is added without clearing. UpdatePointsListBox also calls this with
		/// null arguments.
		/// </summary>
		private void SelectedAnchorsOnCollectionChanged(object _sender, NotifyCollectionChangedEventArgs _notifyCollectionChangedEventArgs)
		{
			if (m_ignoreAnchors)
			{
				return;
			}
			m_ignoreListBoxEvent = true;
			m_points.SelectListItem(-1);
			foreach (int anchor in m_splineEditor.SelectedAnchors)
			{
				m_points.SelectListItem(anchor, false);
			}
			m_ignoreListBoxEvent = false;
		}

		/// <summary>
		/// The callbacks give each shape's default points. With a 64x48 sprite, a circle starts as
		/// (32,24) twice and a box as the corners (0,0), (64,0), (64,48), (0,48). Without a sprite,
		/// fixed 32-unit values are used; a convex shape has no defaults.
		/// </summary>
		private void ApplyShapeRestraint()
		{
			switch (m_colShape)
			{
				case ColShape.Circle:
					m_splineEditor?.SetShape(SplineEditor.ShapeRestraint.Circle, () =>
					{
						if (m_sprite == null)
						{
							return new List<point>() {new point(32f, 32f), new point(64f, 32f)};
						}
						return new List<point>() {new point(m_sprite.width / 2, m_sprite.height / 2), new point(m_sprite.width / 2, m_sprite.height / 2)};
					});
					break;
				case ColShape.Box:
					m_splineEditor?.SetShape(SplineEditor.ShapeRestraint.Rectangle, () =>
					{
						if (m_sprite == null)
						{
							return new List<point>()
							{
								new point(0f, 0f), new point(32f, 0f), new point(32f, 32f), new point(0f, 32f)
							};
						}
						return new List<point>()
						{
							new point(0f, 0f), new point(m_sprite.width, 0f), new point(m_sprite.width, m_sprite.height), new point(0f, m_sprite.height)
						};
					});
					break;
				case ColShape.Convex:
					m_splineEditor?.SetShape(SplineEditor.ShapeRestraint.Convex, null);
					break;
			}
		}

		/// <summary>
		/// Copies the list box selection into the spline editor by row index.
		/// </summary>
		private void ListboxSelectionChanged()
		{
			if (m_ignoreListBoxEvent)
			{
				return;
			}
			m_ignoreAnchors = true;
			m_splineEditor.SelectedAnchors.Clear();
			foreach (int selectedIndex in m_points.GadgetSelections.Select(_gadget => m_points.GetListItemIndex(_gadget)))
			{
				m_splineEditor.SelectPoint(selectedIndex);
			}
			m_ignoreAnchors = false;
		}

		/// <summary>
		/// The point list is recreated if missing, so every branch below can read it.
		/// </summary>
		private void ObjectChanged(object _sender, string _propertyname)
		{
			if (m_object == null)
			{
				return;
			}
			if (m_object.physicsShapePoints == null)
			{
				m_object.physicsShapePoints = new ResourceList<Resources.Point>();
			}
			
			switch (_propertyname)
			{
				// When the sprite is removed, the frame views are unbound and their sequence
				// buttons are disabled; a new sprite rebinds both views to its sequence.
				case "spriteId":
					m_sprite = m_object.spriteId;
					if (m_sprite == null)
					{
						m_dopesheet.EnableSequenceButtons(false);
						m_dopesheet.UnbindModelObject();

						m_canvas.UnbindModelObject();
					}
					else
					{
						
						m_sequence = m_sprite?.sequence;
						m_dopesheet.EnableSequenceButtons(m_sequence != null);
						m_dopesheet.BindModelObject(m_sequence);

						m_canvas.BindModelObject(m_sequence);
					}
					break;
				case "physicsShapePoints":
					UpdateShapePoints();
					break;
				case "physicsShape":
					UpdateShapeComboBox();
					m_colShape = (ColShape) m_object.physicsShape;
					ApplyShapeRestraint();
					break;
			}
		}

		private void FrameWasUpdated(ImageRef _sender)
		{
			Window.RequireRender = true;
		}

		/// <summary>
		/// Takes the object's points into the editor, reads back the editor's control points, makes
		/// them clockwise unless the shape is a circle, and writes them to the object. The flag
		/// makes any change event raised by these writes return early.
		/// </summary>
		private void UpdateShapePoints()
		{
			if (m_ignoreChangeEvent)
			{
				return;
			}
			m_ignoreChangeEvent = true;
			if (m_object.physicsShapePoints == null)
			{
				m_object.physicsShapePoints = new ResourceList<Resources.Point>();
			}
			else
			{
				m_splineEditor.UpdateSpline(m_object.physicsShapePoints.Select(_p => new point(_p.x, _p.y)).ToList(), false);
				IList<point> controlPoints = new List<point>(m_splineEditor.Curve.ControlPoints);
				if (m_colShape != ColShape.Circle)
				{
					m_splineEditor.MakeClockwise(ref controlPoints);
				}
				m_object.physicsShapePoints = controlPoints.Select((_p) => CreatePoint(_p.x, _p.y)).ToResourceList();
			}
			UpdatePointsListBox();
			m_ignoreChangeEvent = false;
		}

		/// <summary>
		/// If the object has no points, it is first given the editor's current control points, such
		/// as a restraint's defaults. Each point then gets a row: an existing row is reused when
		/// its Tag is the same Point instance, and otherwise a new row is made.
		/// </summary>
		private void UpdatePointsListBox()
		{
			if (m_object == null || m_object.physicsShapePoints == null)
			{
				return;
			}
			if (m_object.physicsShapePoints.Count == 0)
			{
				m_ignoreChangeEvent = true;
				if (m_splineEditor.Curve.ControlPoints == null)
				{
					m_object.physicsShapePoints = new ResourceList<Resources.Point>();
				}
				else
				{
					m_object.physicsShapePoints = m_splineEditor.Curve.ControlPoints.Select(_p => CreatePoint(_p.x, _p.y)).ToResourceList();
				}
				m_ignoreChangeEvent = false;
			}

			m_points.RemoveAllListItems(false);
			List<GUIBase> allItems = new List<GUIBase>();
			foreach (Resources.Point point in m_object.physicsShapePoints)
			{
				GUIBase guiBase = m_points.Items.FirstOrDefault(_i => _i.Tag == point);
				if (guiBase == null)
				{
					guiBase = CreateNewListBoxItem(point);
					m_points.AddListItem(guiBase, -1);
					// The row index is looked up at click time, so a double-click still scrolls to
					// the right anchor after rows above it are removed.
					Action scrollTo = () => { m_splineEditor.ScrollToAnchor(m_points.GetListItemIndex(guiBase)); };
					GUIBase item_x = guiBase.FindGadget("pointitem_editable_x");
					GUIBase item_y = guiBase.FindGadget("pointitem_editable_y");
					item_x.OnMouseLeftDoubleClick.DoEveryTime((a, b, c) => scrollTo());
					item_y.OnMouseLeftDoubleClick.DoEveryTime((a, b, c) => scrollTo());
				}
				allItems.Add(guiBase);
			}
			// One list item is a filler rather than a point. For example, 4 points against 6 items
			// (5 rows plus the filler) gives 4 < 5, so the spare rows are removed.
			if (allItems.Count < m_points.ItemCount - 1) // -1 because of the filler
			{
				foreach (GUIBase spare in m_points.Items.Where(_i => !allItems.Contains(_i)))
				{
					m_points.RemoveListItem(spare);
				}
			}
			// Restores the list selection from the spline's anchors after the rows are rebuilt.
			SelectedAnchorsOnCollectionChanged(m_splineEditor, null);
		}

		/// <summary>
		/// Builds a row from a layout and binds it to the point. After an edit to either label, the
		/// spline is reloaded from the object's points and then written back through
		/// OnSplineChanged.
		/// </summary>
		private GUIBase CreateNewListBoxItem(Resources.Point _point)
		{
			GUIBase newItem = (GUIBase) m_module.Package.WindowManager.CreateLayout("ObjectEditor_PhysicsShape_ListItem")[0];
			newItem.Tag = _point;
			newItem.BindModelObject(_point);
			Label x = newItem.FindGadget<Label>("pointitem_editable_x");
			Label y = newItem.FindGadget<Label>("pointitem_editable_y");
			// Lets clicks on the labels act on the row they belong to.
			m_points.AttachSubGadgetMouseEvents(x, newItem);
			m_points.AttachSubGadgetMouseEvents(y, newItem);
            x.OnValueChanged.DoEveryTime((_input) =>
            {
                GetShapeFromObject();
                OnSplineChanged();
            });
            y.OnValueChanged.DoEveryTime((_input) =>
            {
                GetShapeFromObject();
                OnSplineChanged();
            });
			return newItem;
		}

		/// <summary>
		/// Writes the spline's control points to the object, clockwise unless the shape is a
		/// circle. If an undo action is already under way, the write joins it; otherwise a new
		/// "Modified physics body" action is opened. Null control points give an empty list.
		/// </summary>
		private void OnSplineChanged()
		{
			if (m_ignoreChangeEvent)
			{
				return;
			}
			if (m_object == null)
			{
				return;
			}

			m_ignoreChangeEvent = true;

			if (UndoManager.CurrentAction == null)
			{
				UndoManager.DoUndoableAction("Modified physics body", m_object, () =>
				{
					if (m_splineEditor.Curve.ControlPoints == null)
					{
						m_object.physicsShapePoints = new ResourceList<Resources.Point>();
						return;
					}
					IList<point> controlPoints = new List<point>(m_splineEditor.Curve.ControlPoints);
					if (m_colShape != ColShape.Circle)
					{
						m_splineEditor.MakeClockwise(ref controlPoints);
					}
					m_object.physicsShapePoints = controlPoints.Select((_p) => CreatePoint(_p.x, _p.y)).ToResourceList();
				});
			}
			else
			{
				if (m_splineEditor.Curve.ControlPoints == null)
				{
					m_object.physicsShapePoints = new ResourceList<Resources.Point>();
				}
				else
				{
					IList<point> controlPoints = new List<point>(m_splineEditor.Curve.ControlPoints);
					if (m_colShape != ColShape.Circle)
					{
						m_splineEditor.MakeClockwise(ref controlPoints);
					}
					m_object.physicsShapePoints = controlPoints.Select((_p) => CreatePoint(_p.x, _p.y)).ToResourceList();
				}
			}

			UpdatePointsListBox();
			m_ignoreChangeEvent = false;
		}

		/// <summary>
		/// With _removeLastPoint set, the last undoable action is undone; otherwise the editor is
		/// reloaded from the object's points.
		/// </summary>
		private void OnEscapePressed(bool _removeLastPoint)
		{
			if (m_object != null)
			{
				if (_removeLastPoint)
				{
					UndoManager.UndoLastAction();
				}
				else
				{
					UpdateShapePoints();
				}
			}
		}

		/// <summary>
		/// Only a circle with exactly two points is checked. If the second point's x is below the
		/// editor's minimum radius, it is raised to that minimum (2 becomes 4 when the minimum is
		/// 4), and the list is reassigned to itself with change events held off.
		/// </summary>
		private void VerifyValidity()
		{
			if (m_object == null)
			{
				return;
			}
			if (m_object.physicsShapePoints == null)
			{
				return;
			}
			if (m_colShape == ColShape.Circle)
			{
				if (m_object.physicsShapePoints.Count != 2)
				{
					return;
				}
				if(m_object.physicsShapePoints[1].x < m_splineEditor.CircleMinRadius)
				{
					m_ignoreChangeEvent = true;
					m_object.physicsShapePoints[1].x = m_splineEditor.CircleMinRadius;
					m_object.physicsShapePoints = m_object.physicsShapePoints;
					m_ignoreChangeEvent = false;
				}
			}
		}

		/// <summary>
		/// Loads the object's points into the spline one way, creating an empty list if needed and
		/// checking the circle's minimum first.
		/// </summary>
		private void GetShapeFromObject()
		{
			if (m_object == null)
			{
				return;
			}
			if (m_object.physicsShapePoints == null)
			{
				m_object.physicsShapePoints = new ResourceList<Resources.Point>();
			}
			VerifyValidity();
			m_splineEditor.UpdateSpline(m_object.physicsShapePoints.Select(_p => new point(_p.x, _p.y)).ToList(), false);
		}

		private Resources.Point CreatePoint(float _x, float _y)
		{
			return new Resources.Point(_x, _y);
		}
        /// <summary>
        /// Delete and Backspace both run DeletePressed.
        /// </summary>
        private Shortcut[] AddShortcuts()
        {
            var shortcuts = new List<Shortcut>
            {
                CreateShortcut("Toggle Grid", ToggleGrid),
                CreateShortcut("Toggle Snap to Grid", ToggleGridSnap),
                CreateShortcut("ObjectEditor.Play", TogglePlay),
                CreateShortcut("ObjectEditor.JumpToStart", JumpToStart),
                CreateShortcut("ObjectEditor.JumpToEnd", JumpToEnd),
                CreateShortcut("Delete", DeletePressed),
                CreateShortcut("Backspace", DeletePressed),
            };
            shortcuts.RemoveAll((shortcut => shortcut == null));
            return shortcuts.ToArray();
        }

        private void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if (shortcuts == null)
            {
                return;
            }
            shortcuts.ForEach(shortcut =>
            {
                KeyboardShortcutManager.UnregisterShortcut(shortcut);
            });

        }
        
        #region Shortcuts

        
        
        public void ToggleGrid()
        {
            SplineEditor.ShowGrid = !SplineEditor.ShowGrid;
        }
        
        /// <summary>
        /// The press goes through the toggle button, so its state and the editor's SnapToGrid
        /// change together; without the button, nothing happens.
        /// </summary>
        public void ToggleGridSnap()
        {
            m_snapGrid?.ClickButton();
        }
        
        public void TogglePlay()
        {
            if (!IsSequencePlaying)
            {
                PlaySequence();
            }
            else
            {
                StopSequence();
            }
        }
        /// <summary>
        /// Removes the selected points and selects the point before the returned index: 3 selects
        /// 2, while 0 gives -1 and leaves nothing selected.
        /// </summary>
        public void DeletePressed()
        {
            if (SplineEditor != null)
            {
                var selectedIndex = SplineEditor.DeleteSelected();

                selectedIndex--;
                if (selectedIndex >= 0)
                {
                    SplineEditor.SelectPoint(selectedIndex);
                }
            }
        }
        #endregion
        #region "Shortcut creation"

        /// <summary>
        /// Registers the shortcut at once and returns it, so RemoveShortcuts can unregister the
        /// same instance.
        /// </summary>
        private Shortcut CreateShortcut(string hotkeyName, Action action)
        {
            var shortcut = new GadgetShortcut(hotkeyName, action, Window, m_module);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }
        #endregion
    }
}
