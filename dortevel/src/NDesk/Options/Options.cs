namespace NDesk.Options
{
    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);

    /// <summary>
    /// Describes whether an option takes a value after its name.
    /// </summary>
    public enum OptionValueType
    {
        /// <summary>
        /// The option takes no value.
        /// </summary>
        None,

        /// <summary>
        /// An optional argument may or may not
        /// appear after the option or switch name.  
        /// </summary>
        Optional,

        /// <summary>
        /// A required argument must appear after
        /// an option or switch name, but may be 
        /// separated by whitespace.  
        /// </summary>
        Required,
    }
}
