namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Defines a changed property on a resource node.
	/// Used when performing undo/redo - IDE navigation operations
	/// </summary>
	internal class PropertyAction
    {

        /// <summary>
        /// Resource and Property are set only in the constructor. Resource is typed as object so
        /// any kind of node can be recorded.
        /// </summary>
        internal object  Resource { get; private set; }


        internal string  Property { get; private set; }

        internal SolbeTec.MVC.ModelBase MVCModel => Resource as SolbeTec.MVC.ModelBase;

        internal PropertyAction(object _resource, string _property)
		{
            Resource = _resource;
            Property = _property;
        }
    }
}
