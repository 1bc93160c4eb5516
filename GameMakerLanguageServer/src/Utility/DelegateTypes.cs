/*
 * Callback signatures for colour changes, carrying Colour or HSV values.
 */
using SolbeTec.Core.Utils;

namespace GameMakerLanguageServer.Utility
{
    public delegate void ColourChanged(Colour _newColour);


    public delegate void HSVChanged(HSV _newHSV);
}
