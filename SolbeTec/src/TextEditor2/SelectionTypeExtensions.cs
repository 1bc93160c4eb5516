/*
 * Treats Column and MultiEditColumn as column selections; every other selection type gives false.
 */
namespace SolbeTec.TextEditor2
{
    public static class SelectionTypeExtensions
    {
        public static bool IsColumnSelection(this eSelectionType _selType)
        {
            return _selType == eSelectionType.Column || _selType == eSelectionType.MultiEditColumn;
        }
    }
}
