/*
 * Exception raised for layout errors; its message is the given text prefixed with "Error: ".
 */
using System;
using System.Security.Cryptography;

using SolbeTec.Core;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Utils;

using SolbeTec.Graphics;
using System.Runtime.CompilerServices;

namespace SolbeTec.GUI.Layout;

public class LayoutManagerException : Exception
{
    public LayoutManagerException(string _text) : base(String.Format("Error: {0}", _text))
    {
    }
}
