/*
 * Converts module lists to and from one semicolon-separated string, the format used for the saved
 * preference.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.GUI;

internal static class ModulesSelectionConverter
{
    private const char Separator = ';';

    public static string ToString(IEnumerable<string> modules)
    {
        return string.Join(Separator, modules);
    }

    public static List<string> ToList(string modules)
    {
        // An empty string yields a list holding one empty entry.
        return modules.Split(Separator).ToList();
    }

    public static string Add(string modules, string newModule)
    {
        // Adding to an empty string gives a leading separator, e.g. Add("", "x") is ";x".
        return modules + Separator + newModule;
    }
}
