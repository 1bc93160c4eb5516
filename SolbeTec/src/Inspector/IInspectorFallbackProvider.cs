using System;

namespace SolbeTec.Inspector
{
    /// <summary>
    /// An inspector layout fallback provider can override the layout created when an
    /// appropriate XML layout can't be located.
    /// </summary>
    public interface IInspectorFallbackProvider
    {
        /// <summary>
        /// Return true if there's a layout present for a particular type. Used to indicate
        /// the easiset place for inspector aggregation to find where layout XML should
        /// come from, when the target's class hierarchy is visited.
        /// </summary>
        /// <param name="_target">The object being inspected</param>
        /// <param name="_type">The source type being inspected: could be a base
        ///     or interface, which would mean the property and the method case are
        ///     represented by different types.</param>
        /// <param name="_ismethod">True if the type is intended for a method.</param>
        bool HasLayoutForType(object _target, Type _type, bool _ismethod);

        /// <summary>
        /// The layout content to use in place of the actual layout content
        /// </summary>
        /// <returns>The layout file content.</returns>
        /// <param name="_target">The object being inspected</param>
        /// <param name="_type">The source type being inspected: could be a base
        ///     or interface, which would mean the property and the method case are
        ///     represented by different types.</param>
        /// <param name="_ismethod">True if the type is intended for a method.</param>
        string GetLayout(object _target, Type _type, bool _ismethod);
    }
}
