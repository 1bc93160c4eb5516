/*
 * Builds a polygon one vertex per click and draws it into the editor's preview image as an
 * outline, a scanline fill, or both. A press starts a rubber-band vertex, MouseInputOver moves it,
 * and the release hands it to AddPoint. AddPoint also pushes a copy of the previous vertex list
 * onto local undo and redo stacks and registers a matching UndoManager action. OnRender redraws
 * the whole shape each frame and joins the moving vertex to both the first and the last stored
 * vertex. Commit, reached from CommitChanges, DiscardChanges or Deactivate, drops those undo
 * actions, writes the shape through the selection mask if asked, ends the preview and empties the
 * vertex list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools
{
    [ImageTool(90, ImageToolAttribute.eCategory.PRIMITIVES, null)]
    class PolygonTool : BaseTool
    {
        /// <summary>
        /// True between a press and its release. While it is set, m_CurrentPoint is the live vertex
        /// under the cursor and is not yet in m_Points.
        /// </summary>
        bool m_BrushDown = false;
        /// <summary>
        /// Set when AddPoint opens the editor preview. Commit uses it to end that preview even
        /// after undo has emptied the vertex list.
        /// </summary>
        bool m_PreviewOpen = false;
        /// <summary>
        /// Live vertex, moved in place by MouseInputOver. AddPoint stores a copy of it, so later
        /// moves never alter vertices already stored.
        /// </summary>
        ipoint m_CurrentPoint = null;

        irect m_EditRect = null;

        BitmapBrush m_CurrentBrush = null;
        private BitmapBrush m_PreviewBrush = null;

        private int m_HalfBrushWidth = 0;
        private int m_HalfBrushHeight = 0;
        /// <summary>
        /// Flag pairs: outline only is (false, true), fill only is (true, false), and the third
        /// radio option sets both. SetupBrushes, OnRender and Commit read them.
        /// </summary>
        private bool m_bFill = false;
        private bool m_bOutline = false;
        /// <summary>
        /// Colour for DoFill spans and, through m_outlineBitmap, for the edge lines of the filled
        /// shape.
        /// </summary>
        private Colour m_fillColour = null;
        /// <summary>
        /// Button last used to press or to pick a colour, so that brush and colour updates rebuild
        /// with the same colour pairing. It is -1 until one arrives.
        /// </summary>
        private int m_buttonIndex = -1;

        List<ipoint> m_Points = new List<ipoint>();

        /// <summary>
        /// Each entry is a full copy of the vertex list as it stood before one vertex was added.
        /// PerformUndo and PerformRedo swap the live list with these snapshots.
        /// </summary>
        Stack<List<ipoint>> m_Undo = new Stack<List<ipoint>>();
        Stack<List<ipoint>> m_Redo = new Stack<List<ipoint>>();

        /// <summary>
        /// One-pixel stamp cleared to m_fillColour. It is used as the line brush for the edges of
        /// the filled shape, so those edges take the fill colour rather than the outline brush.
        /// </summary>
        private Bitmap32 m_outlineBitmap = new Bitmap32(1, 1);

        /// <summary>
        /// Ids of the UndoManager actions registered for each vertex. Commit discards them all
        /// whether or not the shape is written.
        /// </summary>
        List<Guid> m_undoActions = new List<Guid>();


        protected override string HotkeyName => "Select Polygon Tool - Outline";
        protected override string AltHotkeyName => "Select Polygon Tool - Filled";
        public override string LocalisedName => "ImageEditor_Tool_Polygon";
        public override string IconFile => @"icon_IE_polygon.png";
        public override string GetInfoMessage(ref string[] _retLocArgs) => "ImageEditor_PolyTool_Info";
        public override string LocalisedToolTip => "ImageEditor_Tool_PolygonOutline";
        public override string SplitToolTip => "ImageEditor_Tool_PolygonFilled";
        public override string ToolCursor => "NEW_polygon";
        public override bool AllowEraserSwitch => false;
        public override bool StopAnimOnEdit => true;
        public override bool DisablePinchToZoomOnUse => true;

        private RadioGroup m_fillModeRadioGroup = null;

        public override bool Activate(int _mode)
        {
            // Mode 1 selects fill only and any other value selects outline only. The value is
            // mirrored into the radio group once its gadget exists.
            m_bFill = _mode == 1;
            m_bOutline = !m_bFill;

            if(m_fillModeRadioGroup != null)
            {
                m_fillModeRadioGroup.SelectedIndex = _mode;
            }
            
            // White is assumed as the fill colour until SetupBrushes picks one from the editor.
            if(null == m_fillColour)
            {
                m_fillColour = new Colour(Colour.White);
            }    
            m_outlineBitmap.ClearToColour(m_fillColour);

            return false;
        }

        public override GUIBase GetSettingsGadget(ModulePackage _modulePackage)
        {
            var tg = _modulePackage.WindowManager.CreateLayout("Tool_Settings_Shape")[0] as GUIBase;
            var rg = tg.FindGadget<RadioGroup>("fill_radio_group", true);
            m_fillModeRadioGroup = rg;
            rg.SelectedIndex = m_bOutline ? 0 : 1;
            rg.OnValueChanged.DoEveryTime(delegate (string _strVal)
            {
                var index = rg.SelectedIndex;
                // Index 0 is outline only, 1 is fill only and 2 is both. Brushes are rebuilt
                // because SetupBrushes swaps the colour pair in fill-only mode.
                switch (index)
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
                SetupBrushes(m_buttonIndex);
                m_editor.ToolSplitModeChanged(rg.SelectedIndex);
            });
            return tg;
        }

        public override bool CommitWaiting()
        {
            // A single stored vertex already counts as pending work.
            return 0 < m_Points.Count;
        }

        public override void CommitChanges()
        {
            // A press still held at commit time adds its live vertex before the shape is written.
            if (m_BrushDown == true)
            {
                // last point?
                AddPoint(m_CurrentPoint);
                m_BrushDown = false;
                m_CurrentPoint = null;
            }

            ApplyChanges(true);
        }

        public override void DiscardChanges()
        {
            ApplyChanges(false);
        }

        void ApplyChanges(bool _bApply)
        {
            Commit(_bApply);

            // Commit resets the live vertex only when vertices are stored. Clearing it here also
            // covers the empty case.
            m_CurrentPoint = null;
        }

        public override EditResult Deactivate(bool _writeChanges)
        {
            Commit(_writeChanges);

            // Same reasoning as in ApplyChanges: with no stored vertices, Commit returns before
            // resetting the live vertex.
            m_CurrentPoint = null;

            return null;
        }

        public override void OnBrushUpdated()
        {
            SetupBrushes(m_buttonIndex);
        }

        public override void OnColourUpdated(Colour _colour, int _index)
        {
            m_buttonIndex = _index;
            SetupBrushes(m_buttonIndex);
        }

        public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
        {
            // A second press while one is held is ignored, so at most one live vertex exists.
            if (-1 == _buttonIndex || m_BrushDown == true)
            {
                return null;
            }

            m_buttonIndex = _buttonIndex;
            SetupBrushes(_buttonIndex);
            m_editor.SetBrushDisplayColourIndex(_buttonIndex);

            ipoint key = new ipoint((int)Math.Floor(_px) - m_HalfBrushWidth, (int)Math.Floor(_py) - m_HalfBrushHeight);
            // Seeded only on the first press of a shape; Commit sets it back to null.
            if (m_EditRect == null)
            {
                m_EditRect = new irect(key.x, key.y, m_HalfBrushWidth, m_HalfBrushHeight, true);
            }

            // Unlike key, the live vertex is not offset by the half brush size.
            m_CurrentPoint = new ipoint((int)Math.Floor(_px), (int)Math.Floor(_py));
            m_BrushDown = true;

            OnBeginUse(this);

            return null;
        }

        /// <summary>
        /// Chooses which of the two draw colours outlines and which fills. Button 0 maps to colour
        /// 0 and any other button to colour 1, and fill-only mode flips that so the pressed
        /// button's colour becomes the fill. Example with button 0: outline mode gives outline 0
        /// and fill 1, fill-only gives outline 1 and fill 0, and both-mode gives outline 0 and fill
        /// 1.
        /// </summary>
        private void SetupBrushes(int _buttonIndex)
        {
            // split flip
            int colourIndex = _buttonIndex == 0 ? 0 : 1;
            if (m_bFill && !m_bOutline)
            {
                colourIndex = colourIndex ^ 1;
            }
            int fillIndex = colourIndex ^ 1;

            m_CurrentBrush = m_editor.GetBrush(colourIndex);
            m_HalfBrushWidth = m_CurrentBrush.Width / 2;
            m_HalfBrushHeight = m_CurrentBrush.Height / 2;

            Bitmap32 temp = new Bitmap32(m_CurrentBrush.Width, m_CurrentBrush.Height);
            m_fillColour = new Colour(m_editor.GetDrawColour(fillIndex));
            m_outlineBitmap.ClearToColour(m_fillColour);

            // The outline colour's alpha minus one, held to the range 0..128. Alpha 255 gives 128,
            // alpha 40 gives 39, and alpha 0 gives 0.
            int s_MinAlpha = Math.Max(0, Math.Min(m_editor.GetDrawColour(colourIndex).alpha - 1, 128));
            temp.CopyFrom(m_CurrentBrush.Bitmap);
            temp.SetAlpha(255, s_MinAlpha);
            temp.Invert(true);
            temp.SetAlpha(255, s_MinAlpha);
            temp.Invert(true);

            m_PreviewBrush = new BitmapBrush(m_CurrentBrush.Width, m_CurrentBrush.Height, temp.Data);
        }

        public override EditResult MouseInputOver( float _px, float _py, object _params = null )
        {
            int x = (int)Math.Floor( _px );
            int y = (int)Math.Floor( _py );

            // Only the live vertex moves here; the shape is drawn in OnRender.
            if (null != m_CurrentPoint && m_BrushDown == true )
            {
                m_CurrentPoint.x = x;
                m_CurrentPoint.y = y;
            }

            return null;
        }

        public override EditResult MouseInputUp( float _px, float _py, int _buttonIndex, object _params = null )
        {
            // we don't drag, so ignore up events on mouse buttons that haven't been pressed
            if ( -1 == _buttonIndex )
            {
                return null;
            }

            // The vertex is stored at the position last set by a press or a move. The release
            // coordinates are not read.
            if ( m_BrushDown == true )
            {
                AddPoint(m_CurrentPoint);
                m_BrushDown = false;
                m_CurrentPoint = null;
            }

            OnEndUse( this );

            return null;
        }



        public override void OnRender( rect _contentArea )
        {
            // Each render redraws the whole shape from m_Points between PreviewUpdateBegin and
            // PreviewUpdateEnd. Fill goes first, so in both-mode the outline is drawn over it.
            m_editor.PreviewUpdateBegin( true );

            Bitmap32 preview = m_editor.PreviewImage;

            if (m_bFill == true )
            {
                for (int i = 0; i < m_Points.Count - 1; i++ )
                {
                    // Edges of the filled shape use the one-pixel fill-coloured stamp, not the
                    // outline brush.
                    preview.DrawLine(m_Points[i], m_Points[i + 1], m_outlineBitmap, null, null, true );
                }

                if (0 < m_Points.Count)
                {
                    // While a vertex is being dragged, it is joined to both the first and the last
                    // stored vertex so the preview shows a closed shape. Otherwise the last stored
                    // vertex closes back to the first.
                    if (m_CurrentPoint != null )
                    {
                        preview.DrawLine( m_CurrentPoint, m_Points[0], m_outlineBitmap, null, null, true );
                        preview.DrawLine(m_CurrentPoint, m_Points.Last(), m_outlineBitmap, null, null, true);
                    }
                    else
                    {
                        preview.DrawLine(m_Points[m_Points.Count - 1], m_Points[0], m_outlineBitmap, null, null, true);
                    }
                }

                // No mask is passed here, whereas Commit clips the fill to the selection.
                DoFill(preview, false);
            }

            if (m_bOutline == true )
            {
                for (int i = 0; i < m_Points.Count - 1; i++)
                {
                    preview.DrawLine(m_Points[i], m_Points[i + 1], m_CurrentBrush.Bitmap, null, null, true);
                }

                if (0 < m_Points.Count)
                {
                    if (m_CurrentPoint != null)
                    {
                        preview.DrawLine(m_CurrentPoint, m_Points[0], m_CurrentBrush.Bitmap, null, null, true);
                        preview.DrawLine(m_CurrentPoint, m_Points.Last(), m_CurrentBrush.Bitmap, null, null, true);
                    }
                    else
                    {
                        preview.DrawLine(m_Points[m_Points.Count - 1], m_Points[0], m_CurrentBrush.Bitmap, null, null, true);
                    }
                }
            }

            // The refresh area covers every vertex, the live one included, padded by the half
            // brush size.
            irect refreshRect = CalcPolyBounds();
            m_editor.PreviewUpdateEnd(refreshRect);
        }





        /// <summary>
        /// With no vertices nothing is written; a preview left open by undone points is ended
        /// without writing.
        /// </summary>
        public void Commit( bool _writeChanges = true )
        {
            if ( m_Points.Count <= 0 )
            {
                if ( m_PreviewOpen )
                {
                    UndoManager.DiscardActions( m_undoActions );
                    m_undoActions.Clear();
                    m_editor.PreviewEnd( false );
                    m_PreviewOpen = false;
                }
                return;
            }

            // The per-vertex undo actions are dropped whether or not the shape is written, since
            // the vertex list is replaced below.
            UndoManager.DiscardActions( m_undoActions );
            m_undoActions.Clear();

            m_editor.PreviewUpdateBegin( true );

            Bitmap32 preview = m_editor.PreviewImage;
            irect  bounds;
            
            // When not writing, nothing is drawn and PreviewEnd(false) closes the preview.
            if ( _writeChanges == true )
            {
                if(m_bFill)
                {
                    // Here the fill is laid down before its edge lines, the reverse of OnRender,
                    // and both are clipped to the selection mask. DoFill still includes
                    // m_CurrentPoint if it is set.
                    DoFill(preview, true);

                    for (int i = 0; i < m_Points.Count - 1; i++)
                    {
                        preview.DrawLine(m_Points[i], m_Points[i + 1], m_outlineBitmap, null, m_editor.SelectionMask, true);
                    }
                    // This explicitly closes the last vertex back to the first. No edge is drawn
                    // to the live vertex.
                    preview.DrawLine(m_Points[m_Points.Count - 1], m_Points[0], m_outlineBitmap, null, m_editor.SelectionMask, true);
                }

                if(m_bOutline)
                {
                    for (int i = 0; i < m_Points.Count - 1; i++)
                    {
                        preview.DrawLine(m_Points[i], m_Points[i + 1], m_CurrentBrush.Bitmap, null, m_editor.SelectionMask, true);
                    }
                    preview.DrawLine(m_Points[m_Points.Count - 1], m_Points[0], m_CurrentBrush.Bitmap, null, m_editor.SelectionMask, true);
                }           
            }

            bounds = CalcPolyBounds();
            m_editor.PreviewUpdateEnd( bounds );
            // The preview ends with the write flag. Only a written shape goes to CommitBitmapEdit,
            // using the padded vertex bounds.
            m_editor.PreviewEnd( _writeChanges );
            m_PreviewOpen = false;

            if ( _writeChanges == true )
            {
                m_editor.CommitBitmapEdit( bounds );
            }

            // Resets the shape state for the next polygon. The local undo and redo stacks are left
            // as they are.
            m_Points = new List<ipoint>();
            m_CurrentPoint = null;
            m_EditRect = null;
        }

        /// <summary>
        /// Returns the union of one brush-sized box per vertex, the live vertex included. Example:
        /// vertex (10,20) with half sizes 2 and 2 gives a box from (8,18) to (13,23), where the +1
        /// makes the far side exclusive as in DoFill's span rects. With no vertices, a default
        /// irect is returned.
        /// </summary>
        private irect CalcPolyBounds()
        {
            irect totalBounds = null;

            var points = new List<ipoint>(m_Points);
            if (null != m_CurrentPoint)
            {
                points.Add(m_CurrentPoint);
            }

            foreach (ipoint p in points)
            {
                int startX = p.x - m_HalfBrushWidth;
                int startY = p.y - m_HalfBrushHeight;
                int endX = p.x + m_HalfBrushWidth + 1;
                int endY = p.y + m_HalfBrushHeight + 1;
                irect newRect = new irect(startX, startY, endX, endY, false);
                totalBounds = totalBounds == null ? newRect : ImageUtils.MergeRects(totalBounds, newRect);
            }

            if (null == totalBounds)
            {
                totalBounds = new irect();
            }

            return totalBounds;
        }

        /// <summary>
        /// Scanline fill over the stored vertices plus the live one. Each row collects the x
        /// positions where edges cross it, sorts them and fills between successive pairs.
        /// </summary>
        private void DoFill(Bitmap32 _target, bool _commit)
        {
            List<ipoint> points = new List<ipoint>();
            foreach (ipoint p in m_Points)
            {
                points.Add(new ipoint(p));
            }

            if (null != m_CurrentPoint)
            {
                points.Add(m_CurrentPoint);
            }

            // Fewer than three vertices enclose no area, so nothing is filled. The live vertex
            // counts toward the three.
            if (points.Count < 3)
            {
                return;
            }

            Bitmap8 mask = null;
            // Only a committing fill is clipped to the selection mask.
            if(_commit)
            {
                mask = m_editor.SelectionMask;
            }

            // find minY and maxY
            int minY = int.MaxValue;
            int maxY = int.MinValue;
            foreach (ipoint p in points)
            {
                minY = Math.Min(minY, p.y);
                maxY = Math.Max(maxY, p.y);
            }

            int count = points.Count;

            // hope it's never more than this 
            List<int> intersections = new List<int>(count + 1);

            // Rows run from minY up to, but not including, maxY.
            for (int i = minY; i < maxY; ++i)
            {
                // jPrev starts at the last vertex, so the first edge tested is the closing edge
                // from the last vertex to the first.
                int jPrev = count - 1;
                for (int j = 0; j < count; ++j)
                {
                    ipoint pj = points[j];
                    ipoint pjp = points[jPrev];

                    // Half-open test: an edge counts on row i only when exactly one endpoint has y
                    // below i. Horizontal edges never count, a shared vertex is counted once, and
                    // the two y values always differ, so the division is never by zero. Example,
                    // triangle (0,0),(10,0),(0,10) on row 5: edge (0,10)-(0,0) crosses at x 0,
                    // edge (10,0)-(0,10) crosses at x 5, and the top edge is skipped.
                    if ((pj.y < i && pjp.y >= i) || (pjp.y < i && pj.y >= i))
                    {
                        float intersection = (float)pj.x + ((float)(i - pj.y) / (float)(pjp.y - pj.y)) * (float)(pjp.x - pj.x);
                        // Math.Round rounds midpoints to even by default, so 2.5 becomes 2.
                        intersections.Add((int)Math.Round(intersection));
                    }

                    jPrev = j;
                }

                intersections.Sort();

                // Sorted crossings pair into inside spans, which gives an even-odd fill where the
                // shape crosses itself. A closed ring crosses each row an even number of times, so
                // nodeIter + 1 stays in range.
                for (int nodeIter = 0; nodeIter < intersections.Count; nodeIter += 2)
                {
                    int startX = intersections[nodeIter];
                    // The +1 makes the span include its right crossing. In the triangle example,
                    // row 5 fills x 0 through 5.
                    int endX = intersections[nodeIter + 1] + 1;

                    irect fillRect = new irect(startX, i, endX, i + 1, false);
                    _target.ClearToColour( m_fillColour, fillRect, mask);
                }

                intersections.Clear();
            }            
        }

        private void AddPoint(ipoint _point)
        {
            // Commit paths pass a null live vertex when no press is held; that adds nothing.
            if (null == _point)
            {
                return;
            }

            List<ipoint> current = new List<ipoint>();
            foreach (ipoint p in m_Points)
            {
                current.Add(new ipoint(p));
            }

            // The snapshot is taken before the append, so undo restores the list without this
            // vertex. A new vertex clears the redo history.
            m_Undo.Push(current);
            m_Redo.Clear();
            Guid existing = UndoManager.UndoableAction("Polygon point added", PerformUndo, PerformRedo);
            m_undoActions.Add(existing);

            // The preview is opened by the first vertex of a shape and stays open until Commit.
            if (!m_PreviewOpen)
            {
                m_editor.PreviewBegin(false);
                m_PreviewOpen = true;
            }

            // A copy is stored so later in-place moves of the live vertex cannot alter it.
            m_Points.Add(new ipoint(_point));
        }

        private void PerformUndo()
        {
            // An empty stack does nothing. Only the lists are swapped; the change shows on the
            // next OnRender.
            if (0 < m_Undo.Count)
            {
                List<ipoint> current = new List<ipoint>();
                foreach (ipoint p in m_Points)
                {
                    current.Add(new ipoint(p));
                }

                m_Redo.Push(current);
                m_Points = m_Undo.Pop();
            }
        }

        private void PerformRedo()
        {
            // Mirror of PerformUndo: the current list goes to the undo stack and the redo snapshot
            // becomes live.
            if (0 < m_Redo.Count)
            {
                List<ipoint> current = new List<ipoint>();
                foreach (ipoint p in m_Points)
                {
                    current.Add(new ipoint(p));
                }

                m_Undo.Push(current);
                m_Points = m_Redo.Pop();
            }
        }
    }
}
