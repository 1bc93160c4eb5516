/*
 * Option-parsing callback taking a key and a value, and an option's value requirement.
 */
namespace NDesk.Options
{
    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

    public enum OptionValueType : int
    {
        None = 0,
        Optional = 1,
        Required = 2,
    }
}
