/*
 * Builds a polygon one vertex at a time: each press and release adds one point, and that point
 * follows the cursor while the button is held. OnRender redraws the whole shape into the editor's
 * preview every frame, with rubber-band edges to the point being placed. Each added point is
 * snapshotted onto m_Undo and registered with UndoManager, whose undo and redo callbacks swap
 * point lists between the two stacks. Commit, reached through CommitChanges, DiscardChanges or
 * Deactivate, draws the final shape with the selection mask when writing, ends the preview,
 * commits the bounds and clears the points. DoFill fills with a scanline pass, and SetupBrushes
 * picks the outline brush and fill colour from the button index and the fill mode.
 */
using System.Collections.Generic;
using System.Linq;

using Core.CoreOS.Input;

using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Utils;
using SolbeTec.Plugins.Attributes;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Radio;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
	[ImageTool(90, ImageToolAttribute.eCategory.PRIMITIVES, null)]    
    class PolygonTool : BaseTool
    {
        /// <summary>
        /// Placed vertices; each entry is a copy, so m_CurrentPoint can be moved in place without
        /// changing them.
        /// </summary>
        private List<ipoint> m_Points = new List<ipoint>();
        /// <summary>
        /// Snapshots of m_Points taken before each added point; undo and redo move whole lists
        /// between the two stacks.
        /// </summary>
        Stack<List<ipoint>> m_Undo = new Stack<List<ipoint>>();
		Stack<List<ipoint>> m_Redo = new Stack<List<ipoint>>();
        bool m_BrushDown;
        /// <summary>
        /// True from the first AddPoint until Commit ends the preview.
        /// </summary>
        bool m_PreviewOpen;
        /// <summary>
        /// The point being placed while a button is held, or null; MouseInputUp turns it into a
        /// vertex.
        /// </summary>
        ipoint m_CurrentPoint;
        /// <summary>
        /// Set on the first press of a polygon and cleared by Commit.
        /// </summary>
        irect m_EditRect;
        /// <summary>
        /// A 1x1 pen bitmap cleared to the fill colour, used for the edges drawn in fill mode.
        /// </summary>
        Bitmap32 m_outlineBitmap = new Bitmap32(1, 1, (uint[])null);
        /// <summary>
        /// Undo entries that AddPoint registers for the current polygon; Commit discards them
        /// together.
        /// </summary>
        List<System.Guid> m_undoActions = new List<System.Guid>();
        BitmapBrush m_CurrentBrush;
        BitmapBrush m_PreviewBrush;
        int m_HalfBrushWidth;
        int m_HalfBrushHeight;

        /// <summary>
        /// Both flags stay false until Activate or the radio group sets a mode.
        /// </summary>
        bool m_bFill = false;
		bool m_bOutline = false;

        Colour m_fillColour = null;
        public override ToolKeybinding[] DefaultKeyBindings
        {
            get
            {
                // Mode 0 (P) is outline only and mode 1 (SHIFT+P) is fill only, as Activate reads
                // them.
                return new ToolKeybinding[] { new ToolKeybinding("P", 0), new ToolKeybinding("SHIFT+P", 1) };
            }
        }
        public override string LocalisedName
        {
            get { return "ImageEditor_Tool_Polygon"; }
        }

        public override string IconFile
        {
            get { return "icon_IE_polygon.png"; }
        }
        
		public override string GetInfoMessage(ref string[] _retLocArgs)
        {
            return "ImageEditor_PolyTool_Info";
        }
        
        public override string LocalisedToolTip
        {
            get { return "ImageEditor_Tool_PolygonOutline"; }
        }

        public override string SplitToolTip
        {
            get { return "ImageEditor_Tool_PolygonFilled"; }
        }

        public override string ToolCursor
        {
            get { return "NEW_polygon"; }
        }

        public override bool AllowEraserSwitch { get { return false; } }
        public override bool StopAnimOnEdit { get { return true; } }
        
        public override bool Activate(int _mode)
        {
            m_bFill = (_mode == 1);
            m_bOutline = !m_bFill;
            
            // The radio group is synced if it has been built; the fill colour defaults to white
            // until SetupBrushes picks one, and the pen bitmap is cleared to it.
            if (m_fillModeRadioGroup != null)
            {
                m_fillModeRadioGroup.SelectedIndex = _mode;
            }

            if (null == m_fillColour )
            {
                m_fillColour = new Colour(Colour.White);
            }
            m_outlineBitmap.ClearToColour(m_fillColour, null, null);
            return false;
        }

		private RadioGroup m_fillModeRadioGroup;
		public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
        {
            GUIBase settingsGadget = _modulePackage.WindowManager.CreateLayout("Tool_Settings_Shape")[0] as GUIBase;

            RadioGroup rg = settingsGadget.FindGadget<RadioGroup>("fill_radio_group", true);
			m_fillModeRadioGroup = rg;
            rg.SelectedIndex = m_bOutline ? 0 : 1;
            rg.OnValueChanged += delegate(string _strVal)
            {
                int value = rg.SelectedIndex;
                switch (value)
                {
                    case 0:
                        m_bFill = false;
                        m_bOutline = true;
                        break;
                    case 1:
                        m_bFill = true;
                        m_bOutline = false;
                        break;
                    case 2:
                        m_bFill = m_bOutline = true;
                        break;
                }
                // Changing mode re-runs SetupBrushes because fill-only mode swaps which colour
                // index the brush and the fill use.
                SetupBrushes(m_buttonIndex);
                m_editor.ToolSplitModeChanged(rg.SelectedIndex);
            };
            return settingsGadget;
        }

        public override bool CommitWaiting()
		{
			// Any placed vertex counts as a pending commit.
			return ( 0 < m_Points.Count );
		}

        public override void CommitChanges()
        {
            // A point still held under the button is added before committing, so a commit during a
            // press keeps it.
            if (m_BrushDown)
            {
                AddPoint(m_CurrentPoint);
                m_BrushDown = false;
                m_CurrentPoint = null;
            }
            ApplyChanges(true);
        }

        public override void DiscardChanges()
        {
            // Discarding still goes through Commit, which ends the preview and drops the points
            // and undo entries without writing.
            ApplyChanges(false);
        }

        private void ApplyChanges(bool _bApply)
        {
            Commit(_bApply);
            m_CurrentPoint = null;
        }

        public override EditResult Deactivate(bool _writeChanges)
        {
            // Unlike CommitChanges, this does not first add a point that is still held under the
            // button.
            Commit(_writeChanges);
            m_CurrentPoint = null;
            return null;
        }

        public override void OnBrushUpdated()
        {
            SetupBrushes(m_buttonIndex);
        }
        
        int m_buttonIndex = 0;
        public override void OnColourUpdated(Colour _colour, int _index)
        {
            // The index is kept so later brush or mode changes rebuild the brushes for the same
            // button.
            m_buttonIndex = _index;
            SetupBrushes(m_buttonIndex);
        }

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex)
                return (null);
            // A second button pressed during a press is ignored until the first one is released.
            if (m_BrushDown)
                return (null);

            m_buttonIndex = _buttonIndex;
            SetupBrushes(_buttonIndex);
            m_editor.SetBrushDisplayColourIndex(_buttonIndex);

            ipoint Start = new ipoint((int)System.Math.Floor(_px) - m_HalfBrushWidth, (int)System.Math.Floor(_py) - m_HalfBrushHeight);
            if (null == m_EditRect)
            {
                m_EditRect = new irect(Start.x, Start.y, m_HalfBrushWidth, m_HalfBrushHeight, true);
            }

            // This point is not a vertex yet: MouseInputMove moves it and MouseInputUp adds it.
            m_CurrentPoint = new ipoint((int)System.Math.Floor(_px),(int)System.Math.Floor(_py));
            
            m_BrushDown = true;

            return null;
        }

        void SetupBrushes(int _buttonIndex)
        {
            // Any button other than 0 maps to index 1. Fill-only mode swaps the indexes, so a left
            // press gives primary 1 and secondary 0 and the fill colour comes from index 0.
            int primary_index = (_buttonIndex == 0) ? 0 : 1;
            if (m_bFill && !m_bOutline)
            {
                primary_index ^= 1;
            }
            int secondary_index = primary_index ^ 1;

            m_CurrentBrush = m_editor.GetBrush(primary_index);
            m_HalfBrushWidth = m_CurrentBrush.Width / 2;
            m_HalfBrushHeight = m_CurrentBrush.Height / 2;
			
            Bitmap32 pixelatedOverlay = new Bitmap32(m_CurrentBrush.Width, m_CurrentBrush.Height, (uint[])null);

            Colour colour = (Colour)m_editor.GetDrawColour(secondary_index);
            m_fillColour = new Colour(colour);
            m_outlineBitmap.ClearToColour(m_fillColour, null, null);

            // The alpha is the primary colour's alpha minus one, clamped to 0..128: 255 gives 128
            // and 0 gives 0.
            int alpha = System.Math.Max(0, System.Math.Min((m_editor.GetDrawColour(primary_index).alpha - 1), 128));

            // The work is done on a separate bitmap of the brush size, whose data becomes
            // m_PreviewBrush; the current brush is only read.
            pixelatedOverlay.CopyFrom(m_CurrentBrush.Bitmap);
            pixelatedOverlay.SetAlpha(255, alpha);
            pixelatedOverlay.Invert(true);
            pixelatedOverlay.SetAlpha(255, alpha);
            pixelatedOverlay.Invert(true);
			
			m_PreviewBrush = new BitmapBrush(m_CurrentBrush.Width, m_CurrentBrush.Height, pixelatedOverlay.Data);
        }

		public override EditResult MouseInputMove(float _px, float _py, object _params = null)
		{
            int x = (int)System.Math.Floor(_px);
            int y = (int)System.Math.Floor(_py);

            // Moves only update m_CurrentPoint in place; OnRender does the drawing.
            if (null != m_CurrentPoint && m_BrushDown)
            {
                m_CurrentPoint.x = x;
                m_CurrentPoint.y = y;
            }

            return null;
		}

        public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
        {
            if (-1 == _buttonIndex)
            {
                return null;
            }

            if (m_BrushDown)
            {
                AddPoint(m_CurrentPoint);
                m_BrushDown = false;
                m_CurrentPoint = null;
            }

            return null;
        }

		public override void OnRender(rect _contentArea)
		{
            m_editor.PreviewUpdateBegin(true);
			Bitmap32 PreviewImage = m_editor.PreviewImage;

			if (m_bFill)				
			{
				// Fill mode first draws the open chain of edges with the fill-colour pen.
				for (int Index = 0 ; Index < (m_Points.Count - 1) ; ++Index)
	            {
					PreviewImage.DrawLine(m_Points[Index], m_Points[Index + 1], m_outlineBitmap, null, null, true);
	            }

				if (0 < m_Points.Count)
				{
					// While a point is being placed, it is joined to both the first and the last
					// vertex so the preview shows the closed shape it would make; otherwise the
					// last vertex closes to the first.
					if ( null != m_CurrentPoint )
					{
						PreviewImage.DrawLine(m_CurrentPoint, m_Points[0], m_outlineBitmap, null, null, true);
						PreviewImage.DrawLine(m_CurrentPoint, m_Points.Last(), m_outlineBitmap, null, null, true); 
					}
					else
					{
						PreviewImage.DrawLine(m_Points[m_Points.Count - 1], m_Points[0], m_outlineBitmap, null, null, true); 
					}
				}

                // The preview fill passes no selection mask; only the committed fill uses one.
                DoFill(PreviewImage, false);
			}

			// The outline pass comes after the fill, so the brush edges lie on top.
			if (m_bOutline)
			{
				for (int Index = 0 ; Index < (m_Points.Count - 1) ; ++Index)
	            {
					PreviewImage.DrawLine(m_Points[Index], m_Points[Index + 1], m_CurrentBrush.Bitmap, null, null, true);
	            }

				if (0 < m_Points.Count)
				{
					if ( null != m_CurrentPoint )
					{
						PreviewImage.DrawLine(m_CurrentPoint, m_Points[0], m_CurrentBrush.Bitmap, null, null, true);
						PreviewImage.DrawLine(m_CurrentPoint, m_Points.Last(), m_CurrentBrush.Bitmap, null, null, true);
					}
					else
					{
						PreviewImage.DrawLine(m_Points[m_Points.Count - 1], m_Points[0], m_CurrentBrush.Bitmap, null, null, true);
					}
				}
			}


			// The update rectangle covers every vertex and the point being placed, padded by the
			// brush.
			irect polybounds = CalcPolyBounds();
			m_editor.PreviewUpdateEnd(polybounds);
        }

		public void Commit(bool _writeChanges=true)
		{
            // With no points there is nothing to write; a preview left open by undone points is
            // ended without writing.
            if (m_Points.Count <= 0)
            {
                if (m_PreviewOpen)
                {
                    UndoManager.DiscardActions(m_undoActions);
                    m_undoActions.Clear();
                    m_editor.PreviewEnd(false);
                    m_PreviewOpen = false;
                }
                return;
            }

			// The per-vertex undo entries are discarded whether or not the shape is written.
			UndoManager.DiscardActions(m_undoActions);
			m_undoActions.Clear();

			m_editor.PreviewUpdateBegin(true);
			Bitmap32 PreviewImage = m_editor.PreviewImage;

            // When writing, the shape is filled first, then the closed edge loop is drawn in the
            // fill colour, then the outline with the brush, each clipped by the selection mask.
            if (_writeChanges)
            {
                if (m_bFill)
                {
                    DoFill(PreviewImage, true);

                    //draw outline
                    for (int Index = 0 ; Index < (m_Points.Count - 1) ; ++Index)
                    {
                        PreviewImage.DrawLine(m_Points[Index], m_Points[Index + 1], m_outlineBitmap, null, m_editor.SelectionMask, true);
                    }
                    PreviewImage.DrawLine(m_Points[m_Points.Count - 1], m_Points[0], m_outlineBitmap, null, m_editor.SelectionMask, true);
                }

                if (m_bOutline)
                {
                    //draw edges
                    for (int Index = 0 ; Index < (m_Points.Count - 1) ; ++Index)
                    {
                        PreviewImage.DrawLine(m_Points[Index], m_Points[Index + 1], m_CurrentBrush.Bitmap, null, m_editor.SelectionMask, true);
                    }
                    PreviewImage.DrawLine(m_Points[m_Points.Count - 1], m_Points[0], m_CurrentBrush.Bitmap, null, m_editor.SelectionMask, true);
                }
            }
			
            irect polybounds = CalcPolyBounds();
			m_editor.PreviewUpdateEnd(polybounds);
			// The preview is ended, writing only when asked, before the bounds are committed; the
			// points, current point and edit rectangle are then reset for the next polygon.
			m_editor.PreviewEnd(_writeChanges);
			m_PreviewOpen = false;

			if (_writeChanges)
			{
				m_editor.CommitBitmapEdit(polybounds);
			}
			m_Points = new List<ipoint>();
            m_CurrentPoint = null;
			m_EditRect = null;
		}

        private irect CalcPolyBounds()
        {
            irect ret = null;

            // A copy is used so the current point can be counted without changing m_Points.
            List<ipoint> tmp_list = new List<ipoint>(m_Points);

            if (null != m_CurrentPoint)
            {
                tmp_list.Add(m_CurrentPoint);
            }

            foreach (ipoint p in tmp_list)
            {
                // Each point adds a brush-sized box that is one pixel wider on the right and
                // bottom: with a 3x3 brush, (5,5) gives (4,4)-(7,7).
                int left = p.x - m_HalfBrushWidth;
                int top = p.y - m_HalfBrushHeight;
                int right = p.x + m_HalfBrushWidth + 1;
                int bottom = p.y + m_HalfBrushHeight + 1;
                irect z = new irect(left, top, right, bottom, false);
                ret = (null == ret) ? z : ImageUtils.MergeRects((irect)ret, z);
            }

            // With no points at all the result is a default irect.
            if (null == ret)
            {
				ret = new irect();
            }

            return ret;
        }

        void DoFill(Bitmap32 _target, bool _commit)
        {
            // The vertex copies plus the point being placed form the polygon to fill.
            List<ipoint> vert = new List<ipoint>();
            foreach (ipoint p in m_Points)
            {
                vert.Add(new ipoint(p));
            }
            if ( null != m_CurrentPoint )
			{
				vert.Add(m_CurrentPoint);
			}


            // Fewer than three vertices enclose no area, so nothing is filled.
            if(vert.Count < 3)
                return;

            // The selection mask applies only when committing.
            Bitmap8 mask = null;
            if (_commit)
            {
                mask = m_editor.SelectionMask;
            }

            int miny=int.MaxValue, maxy=int.MinValue;
            foreach (ipoint p in vert)
            {
                miny = System.Math.Min(miny, p.y);
                maxy = System.Math.Max(maxy, p.y);
            }

            // Rows run from the lowest y up to, but not including, the highest y.
            int n = vert.Count;
            List<int> nodeX = new List<int>(n + 1);

            //  Loop through the rows of the image.
            for (int pixelY = miny; pixelY<maxy; pixelY++) {
                //  Build a list of nodes.
                int j = n - 1;

                for (int i = 0; i < n; i++) {
					ipoint p0 = vert[i];
					ipoint p1 = vert[j];
					// An edge counts for a row when one end is above the row and the other is at
					// or below it. This counts a shared vertex once and skips horizontal edges,
					// which also keeps the division below from dividing by zero.
					if (((p0.y < pixelY) && (p1.y >= pixelY)) || (p1.y < pixelY) && (p0.y >= pixelY)) {
						// For the triangle (0,0), (10,0), (0,10) on row 5, the edge from (0,10) to
						// (10,0) gives x = 0 + (5 - 10) / (0 - 10) * 10 = 5, and the edge back to
						// (0,0) gives 0.
						float x = p0.x + (float)(pixelY - p0.y) / (p1.y - p0.y) * (p1.x - p0.x);
						nodeX.Add((int)System.Math.Round(x));                         
					}					
					
					j = i; 
				}

                //  Sort the nodes.
                nodeX.Sort();
                
                //  Fill the pixels between node pairs.
                for (int i=0; i<nodeX.Count; i+= 2) {
                    // The sorted crossings pair up as span start and end, since a closed outline
                    // crosses a row an even number of times. The right end is inclusive, so nodes
                    // 0 and 5 fill x 0 to 5 on row 5.
                    int left = nodeX[i];
                    int right = nodeX[i+1]+1;
					irect r  = new irect(left, pixelY, right, pixelY+1, false);
                    _target.ClearToColour(m_fillColour, r , mask);
                }

                // The list is reused for every row, so it is cleared each time.
                nodeX.Clear();
            }
        }

		private void AddPoint(ipoint _point)
		{
			// A null point, as when no press is in progress, adds nothing and registers no undo
			// entry.
			if (null == _point)
			{
				return;
			}

			// The list before the new point is snapshotted for undo, and any redo history is
			// cleared because a new point starts a new branch.
			List<ipoint> tmplist = new List<ipoint>();
			foreach (ipoint p in m_Points)
			{
				tmplist.Add(new ipoint(p));
			}
			m_Undo.Push(tmplist);
			m_Redo.Clear();

			// The returned id is kept so Commit can discard the entry once the polygon is
			// finished.
			System.Guid actionGuid = UndoManager.UndoableAction("Polygon point added", 
				new System.Action(PerformUndo), new System.Action(PerformRedo), 
				null);

			m_undoActions.Add(actionGuid);

			// The first point opens the preview, and later points reuse it.
			if (!m_PreviewOpen)
			{
				m_editor.PreviewBegin(false);
				m_PreviewOpen = true;
			}
			// A copy is stored so later moves of the passed point do not change the vertex.
			m_Points.Add(new ipoint(_point));
		}

		private void PerformUndo()
		{
			// Undo saves the current list for redo and restores the previous snapshot; undoing the
			// first point leaves an empty list.
			if ( 0 < m_Undo.Count )
			{
				List<ipoint> tmplist = new List<ipoint>();
				foreach (ipoint p in m_Points)
				{
					tmplist.Add(new ipoint(p));
				}
				m_Redo.Push(tmplist);

				m_Points = m_Undo.Pop();
			}
		}

		private void PerformRedo()
		{
			// Redo mirrors undo and saves the current list back onto m_Undo.
			if (0 < m_Redo.Count)
			{
				List<ipoint> tmplist = new List<ipoint>();
				foreach (ipoint p in m_Points)
				{
					tmplist.Add(new ipoint(p));
				}
				m_Undo.Push(tmplist);

				m_Points = m_Redo.Pop();
			}
		}
    }
}
