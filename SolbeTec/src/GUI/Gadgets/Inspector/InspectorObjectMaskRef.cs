/*
 * Collision-mask reference inspector that adds a "same as sprite" choice to the resource list. It
 * tracks the single inspected GMObject and watches its "spriteId", so the button's image and label
 * are redrawn when the sprite changes. When no mask is set, editing falls back to the object's
 * sprite. Each bind or target change recomputes the tracked object through SetObject.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector;

public class InspectorObjectMaskRef : InspectorAssetRefNew
{
	private GMObject m_object;

	/// <summary>
	/// The setter swaps the "spriteId" watch from the old object to the new one; assigning the same
	/// object does nothing.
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
				if (m_object != null)
				{
					m_object.StopWatchingForChange(ObjectSpriteIdChanged, "spriteId");
				}
				m_object = value;
				if (m_object != null)
				{
					m_object.StartWatchingForChange(ObjectSpriteIdChanged, "spriteId");
				}
			}
		}
	}

	private void ObjectSpriteIdChanged(object _sender, string _property)
	{
		if (_sender == Object)
		{
			SetImageAndLabel(m_res);
		}
	}

	public InspectorObjectMaskRef()
	{
		base.StyleName = "inspector_objectmask_ref";
	}

	public override void Destroy()
	{
		Object = null;
		base.Destroy();
	}

	private void SetObject()
	{
		// Only a single GMObject target is tracked; zero or several targets give null.
		GMObject gMObject = ((InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1) ? (InspectableInvocationTargets[0] as GMObject) : null);
		if (gMObject != Object)
		{
			Object = gMObject;
			// The image and label are redrawn only when the tracked object changes, and are
			// cleared when it becomes null.
			SetImageAndLabel((gMObject != null) ? m_res : null);
		}
	}

	public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
	{
		m_resourceButton.DefaultLocalisationCaption = "ObjectEditor_SameMask";
		base.BindInspectable(_inspectable, _recurse);
		m_resourceButton.HasDefault = false;
		SetObject();
		// The extra list items are supplied through ProvideListItems and are produced by
		// ExtraListItems each time they are requested.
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

	private List<ListViewItem> ExtraListItems()
	{
		// With no tracked object, the entry's resource is null.
		ListViewItem item = new ListViewItem(Object?.spriteId, "ObjectEditor_MaskSameAsSprite");
		return new List<ListViewItem> { item };
	}

	protected override ResourceBase GetEditResourceId()
	{
		// With no mask set and exactly one GMObject inspected, the object's sprite is returned;
		// for example, an unset mask on an object that has a sprite opens that sprite for editing.
		return m_res ?? ((InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1) ? (InspectableInvocationTargets[0] as GMObject)?.spriteId : null);
	}
}
