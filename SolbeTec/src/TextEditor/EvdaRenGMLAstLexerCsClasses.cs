/*
 * Defines a position inside source text and an exception that carries lexer errors. YYLexPos is a
 * value type that holds the data, a name, a line, a column and a character index. YYLexError
 * stores the error type, a copied position, a message and its arguments. When documentation
 * entries are given, it takes the Value of the first DnDHash entry and the first DnDAction entry
 * into DnDHash and DnDName.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.TextEditor
{
    public struct YYLexPos
    {
        public string m_pData;
        public string m_pName;
        public int m_line;
        public int m_column;
        public int m_index;

        public YYLexPos(string _pData, string _pName, int _line, int _column, int _index)
        {
            this.m_pData = _pData;
            this.m_pName = _pName;
            this.m_line = _line;
            this.m_column = _column;
            this.m_index = _index;
        }

        /// <summary>
        /// Copies field by field; the string fields still refer to the same string objects.
        /// </summary>
        public YYLexPos(YYLexPos _other)
        {
            this.m_pData = _other.m_pData;
            this.m_pName = _other.m_pName;
            this.m_line = _other.m_line;
            this.m_column = _other.m_column;
            this.m_index = _other.m_index;
        }

    }


    sealed class YYLexError : SystemException
    {
        internal String mType;
        internal YYLexPos mPos;
        internal String mMessage;
        internal String[] mArgs;

        /// <summary>
        /// Stays an empty string unless entries are passed to the constructor.
        /// </summary>
        internal String DnDHash = String.Empty;
        internal String DnDName = String.Empty;
        readonly IList<GMLLexer.YYDocEntry> m_dndAction = null;

        public YYLexError(String type, YYLexPos pos, String message, String[] args, IList<GMLLexer.YYDocEntry> _dndAction = null)
        {
            this.mType = type;
            this.mPos = new YYLexPos(pos);
            this.mMessage = message;
            this.mArgs = args;
            this.m_dndAction = _dndAction;
            if (this.m_dndAction != null)
            {
                this.DnDHash = this.m_dndAction.FirstOrDefault(_yy => _yy.Type == GMLLexer.EDocTypes.DnDHash).Value;
                this.DnDName = this.m_dndAction.FirstOrDefault(_yy => _yy.Type == GMLLexer.EDocTypes.DnDAction).Value;
            }
        }
    }

}
