namespace SolbeTec.Inspector
{
    /// <summary>
    /// SingleSelect is zero, the default when no type is set.
    /// </summary>
    public enum eInspectorSelectionType
    {
        SingleSelect,        //can not select different types, or multi-set
        MultiSelect,         //select multiple elements of the same type, no mixed types, clone is the go
        MultiSingle          //binding is it for each
    };
}
