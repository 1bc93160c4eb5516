using System;
using System.Collections.Generic;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Inspector
{
    /// <summary>
    /// An extension applies to objects of SupportedType, but most members take that object as plain
    /// object, so implementations must cast it and cope with several targets arriving through the
    /// list parameters. ExtraAttributes are placed ahead of the type's own attributes, which is how
    /// they override what is displayed. OpenResourceEditors takes its list by ref, so an
    /// implementation may replace the list object and the caller then holds the new one; items
    /// added to or removed from the existing list are seen as well. ShowOpenEditor decides whether
    /// OpenResourceEditors is invoked at all. SetTargets runs once per target set, while Update
    /// runs on every inspector update.
    /// </summary>
    public interface IInspectorAssetExt
    {
        /// <summary>
        /// What this extension supports
        /// </summary>
        Type SupportedType { get; }


        /// <summary>
        /// Type icon for this extension
        /// </summary>
        /// <param name="_item"> The asset </param>
        string TypeIcon(object _item);

        /// <summary>
        /// Type name for this extension
        /// </summary>
        /// <param name="_item"> The asset </param>
        string TypeName(object _item);

        /// <summary>
        /// Get extra attributes for the inspector (will be added to the front of the list). Use this to override what is displayed
        /// </summary>
        IEnumerable<InspectableAttribute> ExtraAttributes { get; }


        /// <summary>
        /// Whether or not the type has a custom preview gadget
        /// </summary>
        bool HasPreviewGadget { get; }

        /// <summary>
        /// Fetch the preview gadget for the given asset
        /// </summary>
        /// <param name="_item"> The asset </param>
        /// <param name="_module"> The module </param>
        IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module);


        /// <summary>
        /// Align the given items
        /// </summary>
        /// <param name="_targetItems"> The items to align </param>
        /// <param name="_axis"> The axis to align to </param>
        /// <param name="_alignOp"> The operation (left center right etc) </param>
        void AlignItems(List<object> _targetItems, eAlignAxis _axis, eAlignOp _alignOp);

        /// <summary>
        /// Flip the items (basically just 'Mirror Horizontal' and 'Mirror Vertical')
        /// </summary>
        /// <param name="_targetItems"> The items to flip </param>
        /// <param name="_axis"> The axis to flip on </param>
        void FlipItems(List<object> _targetItems, eAlignAxis _axis);

        /// <summary>
        /// If true then OpenResourceEditors will be invoked and will open the resource editor of an optional resource that surfaces from the asset object
        /// </summary>
        bool ShowOpenEditor { get; } 

        /// <summary>
        /// If this asset type has an associated resource editor, return the associated resource
        /// NOTE: This will once again be removed once we fully flatten this into editors
        /// </summary>
        /// <param name="_target"> The target asset </param>
        ResourceBase EditorResource(object _target);

        /// <summary>
        /// Open the relevant resource editors provided by this extension
        /// </summary>
        /// <param name="_resources"> The resources to open (inspector module provides these) </param>
        void OpenResourceEditors(ref List<ResourceBase> _resources);


        /// <summary>
        /// Invoke a custom method on the passed object (optionoally provides inspector module)
        /// </summary>
        object InvokeMethod(string _methodName, object _target, IProvideIDE _module);

        /// <summary>
        /// Called whenever the inspector updates
        /// </summary>
        /// <param name="_module"> The module (supplies layout, etc) </param>
        /// <param name="_targets"> The target assets </param>
        void Update(IInspectorModule _module, IList<object> _targets);
        

        /// <summary>
        /// Called once per inspector target set
        /// </summary>
        /// <param name="_module"> The module (supplies layout, etc) </param>
        /// <param name="_targets"> The target assets </param>
        void SetTargets(IInspectorModule _module, IList<object> _targets);

        /// <summary>
        /// Some properties are deep and relative to a particular inner asset. Override this function to return
        /// the relevant asset for undo purposes
        /// </summary>
        /// <param name="_target"> The root target asset </param>
        /// <param name="_propertyName"> The current property or method selected </param>
        IEnumerable<object> GetExtraUndoObjects(object _target, string _propertyName);
    }
}
