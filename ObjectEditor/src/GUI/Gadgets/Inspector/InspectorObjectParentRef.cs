/*
 * Edits the parent reference of inspected GMObjects and refuses assignments that would create a
 * parent loop. When a single GMObject is inspected, the picker hides every target and the children
 * RetrieveChildren reports for it. On apply, each target is checked with CyclicParentCheck against
 * the chosen parent, and any hit cancels the whole assignment. The single target is re-resolved on
 * every bind, set or coalesce.
 */
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.Inspector;
using SolbeTec.Resources.IDE;
using SolbeTec.Resources;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.GUI.Gadgets.Inspector {

    /// <summary>
    /// Inspector widget for editing a object's parent to another
    /// </summary>

    public class InspectorObjectParentRef : InspectorAssetRefNew
    {
        GMObject m_object;

        /// <summary>
        /// A plain store with no change watching; it only records the single inspected object.
        /// </summary>
        GMObject Object
        {
            get { return m_object; }
            set
            {
                if (value != m_object)
                {
                    m_object = value;
                }
            }
        }

        public InspectorObjectParentRef() : base()
        {
            this.StyleName = "inspector_asset_ref_icon";
        }

        public override void Destroy()
        {
            Object = null;
            base.Destroy();
        }

        /// <summary>
        /// Resolves to the target only when exactly one exists; otherwise Object is null.
        /// </summary>
        void SetObject()
        {
            GMObject o = null;
            if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
            {
                o = InspectableInvocationTargets[0] as GMObject;
            }
            Object = o;
        }

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            base.BindInspectable(_inspectable, _recurse);

            SetObject();

            // The ignore list is installed only when a single GMObject is inspected;
            // multi-selection keeps whatever the base binding set.
            if (Object != null) m_resourceButton.ProvideIgnoreList = GetParentIgnoreList;
        }

        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
        {
            base.SetInspectableTargets(_objects, _recurse);
            SetObject();
        }

        public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
        {
            base.CoalesceInspectables(_objects, _recurse);
            SetObject();
        }

        /// <summary>
        /// A non-GMObject selection skips the loop and applies directly. Otherwise the loop stops
        /// at the first target for which the chosen parent would close a loop.
        /// </summary>
        protected override object ApplyToBoundInspectable(object _newvalue = null)
        {
            GMObject go = m_res as GMObject;
            bool cyclic = false;
            if (go != null)
            {
                foreach (object obj in InspectableInvocationTargets)
                {
                    GMObject o = obj as GMObject;
                    cyclic |= (go != null && o.adapter<GMObjectAdapter>().CyclicParentCheck(go));
                    if (cyclic)
                    {
                        System.Console.WriteLine("Assigning parent {0} to object {1} will create a loop in parents", go.name, o.name);
                        break;
                    }
                }
            }

            // Returning null without calling the base leaves every target's parent unchanged when
            // any cycle was found.
            return cyclic ? null : base.ApplyToBoundInspectable(_newvalue);
        }

        /// <summary>
        /// Collects each GMObject target together with the objects returned by
        /// RetrieveChildren(true). Distinct removes repeats, so if targets X and Y both list Z,
        /// then Z appears once in the returned list.
        /// </summary>
        List<ResourceBase> GetParentIgnoreList()
        {
            List<GMObject> ignoredObjs = new List<GMObject>();
            if (InspectableInvocationTargets != null)
            {
                foreach (object obj in InspectableInvocationTargets)
                {
                    GMObject o = obj as GMObject;
                    if (o != null)
                    {
                        ignoredObjs.Add(o);
                        List<GMObject> children = o.adapter<GMObjectAdapter>().RetrieveChildren(true);
                        ignoredObjs.AddRange(children);
                    }
                }
            }
            return ignoredObjs.Distinct().Select(_obj => (ResourceBase)_obj).ToList();
        }
    }
}
