/*
 * Edits a GMObject's mask reference. It adds an extra list entry that points at the object's
 * sprite, meaning the mask matches the sprite. With exactly one GMObject inspected, it watches
 * that object's spriteId and redraws the button image and label when the sprite changes. Binding,
 * setting or coalescing targets all re-resolve the object through SetObject. When no mask is set,
 * the resource offered for editing falls back to the sprite.
 */
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Serialisation;
using System.Collections.Generic;
using static SolbeTec.GUI.Gadgets.ResourceButton;

namespace SolbeTec.GUI.Gadgets.Inspector {
    /// <summary>
    /// Inspector widget for releasing an object mask to
    /// adopt the same graphic as the object's sprite
    /// </summary>

    public class InspectorObjectMaskRef : InspectorAssetRefNew
    {
        GMObject m_object;

        GMObject Object
        {
            get { return m_object; }
            // Moves the spriteId watch from the previous object to the new one; null detaches
            // without attaching.
            set
            {
                if (value != m_object)
                {
                    if (m_object != null)
                    {
                        m_object.StopWatchingForChange(this.ObjectSpriteIdChanged, nameof(GMObject.spriteId));
                    }
                    m_object = value;
                    if (m_object != null)
                    {
                        m_object.StartWatchingForChange(this.ObjectSpriteIdChanged, nameof(GMObject.spriteId));
                    }
                }
            }
        }

        /// <summary>
        /// Notifications from anything but the current object are ignored. The redraw reuses the
        /// current mask value m_res, so the display tracks the sprite without changing the mask.
        /// </summary>
        void ObjectSpriteIdChanged(object _sender, string _property)
        {
            if (_sender != Object) return;
            SetImageAndLabel(m_res, false);
        }

        public InspectorObjectMaskRef() : base()
        {
            this.StyleName = "inspector_objectmask_ref"; // overrides bg picture for asset ref
        }

        public override void Destroy()
        {
            Object = null;
            base.Destroy();
        }

        /// <summary>
        /// Acts only when the resolved object changes. Without a single GMObject target, it passes
        /// null to clear the image and label.
        /// </summary>
        void SetObject()
        {
            GMObject o = null;

            if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
            {
                o = InspectableInvocationTargets[0] as GMObject;
            }
            if (o != Object)
            {
                Object = o;
                SetImageAndLabel(o != null ? m_res : null, false);
            }
        }

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // These placeholder strings are used to locate the 'default' when selecting sprite
            m_resourceButton.DefaultLocalisationCaption = nameof(SR.ObjectEditor_SameMask);

            // The default caption is set before the base binding, and HasDefault is switched off
            // after it, so the value set here is what remains.
            base.BindInspectable(_inspectable, _recurse);
            m_resourceButton.HasDefault = false;

            SetObject();
            // The extra list items are supplied only after SetObject, because ExtraListItems reads
            // Object.
            m_resourceButton.ProvideListItems = ExtraListItems;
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
        /// Returns one entry whose resource is the object's sprite, labelled as
        /// mask-same-as-sprite. With no object, that entry's resource is null.
        /// </summary>
        List<ListViewItem> ExtraListItems()
        {
            ListViewItem ext = new ListViewItem(Object?.spriteId,
                nameof(SR.ObjectEditor_MaskSameAsSprite));
            return new List<ListViewItem> { ext };
        }
        protected override ResourceBase GetEditResourceId()
        {
            // Uses the explicit mask when one is set, otherwise the sprite of the single inspected
            // GMObject. With zero or several targets and no mask, it returns null.
            return m_res ?? (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1 ?
                (InspectableInvocationTargets[0] as GMObject)?.spriteId : null);
        }
    }
}
