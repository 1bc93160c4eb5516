/*
 * Parent-object reference inspector. It tracks the single inspected GMObject only to decide
 * whether the resource picker gets an ignore list; that list holds every inspected object and its
 * children, so none of them can be chosen as a parent. Before a new parent is applied,
 * ApplyToBoundInspectable checks each target for a parent loop and refuses the whole assignment if
 * any target would form one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector;

public class InspectorObjectParentRef : InspectorAssetRefNew
{
    private GMObject m_object;

    /// <summary>
    /// The setter only stores the value; unlike the mask inspector, no change watch is attached.
    /// </summary>
    private GMObject Object
    {
        get
        {
            return m_object;
        }
        set
        {
            if (value != m_object)
            {
                m_object = value;
            }
        }
    }

    public InspectorObjectParentRef()
    {
        base.StyleName = "inspector_asset_ref_icon";
    }

    public override void Destroy()
    {
        Object = null;
        base.Destroy();
    }

    private void SetObject()
    {
        GMObject object1 = ((this.InspectableInvocationTargets != null && this.InspectableInvocationTargets.Count == 1) ? (this.InspectableInvocationTargets[0] as GMObject) : null);
        this.Object = object1;
    }

    public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
    {
        base.BindInspectable(_inspectable, _recurse);
        this.SetObject();
        // The ignore list is installed only when a single GMObject is bound; when it is invoked,
        // it reads all the current targets.
        if (this.Object != null)
        {
            this.m_resourceButton.ProvideIgnoreList = new Func<List<ResourceBase>>(this.GetParentIgnoreList);
        }
    }

    public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
    {
        base.SetInspectableTargets(_objects, _recurse);
        this.SetObject();
    }

    public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
    {
        base.CoalesceInspectables(_objects, _recurse);
        this.SetObject();
    }

    /// <summary>
    /// This will stop parent changes if they would cause a cyclic reference.
    /// </summary>
    protected override object ApplyToBoundInspectable(object _newvalue = null)
    {
        // m_res holds the candidate parent; when it is not a GMObject, for example when the parent
        // is cleared, the loop check is skipped.
        GMObject GMParent = this.m_res as GMObject;
        bool cyclicParentFound = false;
        if (GMParent != null)
        {
            foreach (object target in InspectableInvocationTargets)
            {
                var GMChild = target as GMObject;
                // The results accumulate with |=; the loop stops at the first target that would
                // form a loop and writes both names to the console.
                cyclicParentFound |= GMParent != null && GMChild.adapter<GMObjectAdapter>().CyclicParentCheck(GMParent);
                if (cyclicParentFound)
                {
                    Console.WriteLine("Assigning parent {0} to object {1} will create a loop in parents", GMParent.name, GMChild.name);
                    break;
                }
            }
        }

        // Returning null skips the base apply, so no target's parent changes when any loop is
        // found.
        return cyclicParentFound ? null : base.ApplyToBoundInspectable(_newvalue);
    }

    /// <summary>
    /// Get a list of objects that should be ignored from the parent list. This list should
    /// contain the child tree of the inspectable target(s).
    /// </summary>
    private List<ResourceBase> GetParentIgnoreList()
    {
        List<GMObject> ignores = [];
        if (InspectableInvocationTargets != null)
        {
            foreach (object target in InspectableInvocationTargets)
            {
                if (target is GMObject targetObj)
                {
                    ignores.Add(targetObj);
                    // The children are fetched with true passed to RetrieveChildren and are added
                    // after the target itself.
                    var children = targetObj.adapter<GMObjectAdapter>().RetrieveChildren(true);
                    ignores.AddRange(children);
                }
            }
        }
        // Distinct removes duplicates that appear when the targets share descendants, for example
        // when a parent and its child are inspected together; the items are then upcast to
        // ResourceBase.
        return ignores.Distinct().Select(_obj => _obj as ResourceBase).ToList();
    }
}
