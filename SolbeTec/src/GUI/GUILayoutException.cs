using System;

namespace SolbeTec.GUI;

// A generic exception type for layout errors.
public class GUILayoutException : Exception {
    /// <summary>
    /// The message is prefixed, so "bad node" becomes "Error: bad node".
    /// </summary>
    public GUILayoutException(string _text) : base(string.Format("Error: {0}", _text)) { }
}
