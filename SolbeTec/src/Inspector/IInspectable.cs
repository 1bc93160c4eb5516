/*
 * Describes an inspected item: validity, display name, singular or plural type name, icon paths,
 * objects for undo, and its backing resource.
 */
using System.Collections.Generic;
using SolbeTec.Resources;

namespace SolbeTec.Inspector
{
    public interface IInspectable
    {
        bool IsValid { get; }
        string GetTypeName(bool _plural);
        string Name { get; }
        string TypeIcon { get; }
        string IconPath { get; }
        IEnumerable<object> UndoObjects { get; }
        ResourceBase Resource { get; }
    }
}
