/*
 * Exception whose message inserts the given text into the localized "_Error" format string.
 */
using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Cursors
{
    public class CursorManagerException : Exception
    {
        public CursorManagerException(string _text)
            : base(string.Format(Language.GetString("_Error"), _text))
        {
        }
    }
}
