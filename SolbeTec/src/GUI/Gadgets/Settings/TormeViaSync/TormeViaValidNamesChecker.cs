/*
 * Checks that a game name is not blank and uses only letters, decimal digits, spaces and the
 * punctuation ! ? : . , ( ) ' & -.
 */
using System.Text.RegularExpressions;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync;

public sealed class TormeViaValidNamesChecker
{
    private string regexPattern = "^[\\p{L}\\p{Nd}!? :.,()'&\\-]*$";

    public bool IsValid(string gameName)
    {
        if (string.IsNullOrWhiteSpace(value: gameName))
            return false;
        return Regex.Match(input: gameName, pattern: regexPattern).Success;
    }
}
