/*
 * Holds a cursor's line and column plus two cached horizontal screen offsets, and carries a cursor
 * position and move type as event data. The cached offsets use -1 for not yet computed. Changing
 * the column or copying another cursor resets them, and SetDisplayX refills DisplayX from the
 * document or, when a wrap viewer exists, from that viewer.
 */
using System;
using FendaRen.Text;

namespace FendaRen
{
    public sealed class CursorPos
    {
        private int m_column;
        public int Line;
        private int m_displayX;
        public int StoredDisplayX;

        public int Column
        {
            get { return m_column; }
            set
            {
                m_column = value;
                // Any column change clears the cached offset, so SetDisplayX must run again before
                // DisplayX is read.
                DisplayX = -1;
            }
        }

        public int DisplayX
        {
            get { return m_displayX; }
            set { m_displayX = value; }
        }

        public void SetDisplayX(DocumentView _view)
        {
            if (_view.WrapViewer == null)
            {
            Document doc = _view.GetDocument();
                m_displayX = doc.CharPosToDisplayX(m_column, Line, true);
            }
            else
                m_displayX = _view.WrapViewer.CursorPosToDisplayX(this);
        }

        public FendaRen.Text.TextPos GetPos()
        {
            return new FendaRen.Text.TextPos(Line, m_column);
        }

        public CursorPos()
        {
        }

        public CursorPos(CursorPos _cp)
        {
            Assign(_cp);
        }

        public CursorPos(FendaRen.Text.TextPos _pos)
        {
            Line = _pos.Line;
            SetColumn(_pos.Column);
        }

        public void SetColumn(int _col)
        {
                Column = _col;
            // Unlike the Column setter, this also clears StoredDisplayX; column 5 on a cursor with
            // StoredDisplayX 12 leaves both offsets at -1.
            StoredDisplayX = -1;
        }

        public void Assign(CursorPos _cp)
        {
            // The source's cached offsets are not copied; both are reset, so the copy must
            // recompute them.
            m_column = _cp.Column;
            Line = _cp.Line;
            DisplayX = -1;
            StoredDisplayX = -1;
        }
    }

    public class CursorMovedArgs : EventArgs
    {
        public int Line;
        public int Column;
        public int DisplayX;
        public enum eMoveType
        {
            Default,
            MaintainViewOffset,
            CentreInView,
            ViewTop,
            LineEnd,
            // Moves the IDE's own text boxes and older editor panel tell apart
            Up,
            Home,
            MouseClick,
            CtrlClickGoto,
            FindAndGoto,

        }
        public eMoveType MoveType;

        public CursorMovedArgs(int _line, int _column, int _displayX, eMoveType _moveType)
        {
            Line = _line;
            Column = _column;
            DisplayX = _displayX;
            MoveType = _moveType;
        }
    }
}
