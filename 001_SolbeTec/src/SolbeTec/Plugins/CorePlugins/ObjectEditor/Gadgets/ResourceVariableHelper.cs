/*
 * Keeps a resource-selection gadget's filter in step with an object property's resourceFilter, and
 * switches the gadget tree's Deactivated flag as the property is overridden or revoked. Setup must
 * run first, since Override and Revoke use the root it stores.
 */
using System.Collections.Generic;

using SolbeTec.Storage;

using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Resources;
using SolbeTec.GUI;

using SolbeTec.Plugins;
using SolbeTec.Plugins.CorePlugins.Creator;
using SolbeTec.Plugins.CorePlugins.Creator__Templates__General_Purpose__Object_Editor_;
using SolbeTec.Plugins.CorePlugins.ObjectEditor;

using SolbeTec.DnD.Arguments;
using SolbeTec.Plugins.CorePlugins.AssetViewer;
using SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets;			

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
	class ResourceVariableHelper : IVariableHelper
	{
		GMObjectProperty_Controller m_baseProperty;
		GMOverriddenProperty_Controller m_actualProperty;
		DnDResourceSelection m_resource;
		GUIBase m_root;
		
		public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty_Controller _baseProperty)
		{
			m_root = _root;
			
			m_baseProperty = _baseProperty;
			m_baseProperty.OnChange += PropertyChanged;
			
			// Unsubscribes both controllers when the gadget is destroyed, so they stop calling
			// into this helper.
			m_root.OnDestroyed += (a) => { if (m_baseProperty != null) m_baseProperty.OnChange -= PropertyChanged; if (m_actualProperty != null) m_actualProperty.OnChange -= PropertyChanged; };
			
			// The root itself may be the selector; otherwise a descendant named "input" is used.
			m_resource = _root as DnDResourceSelection;
			if (m_resource == null)
				m_resource = _root.FindGadget<DnDResourceSelection>("input", true);
			m_resource.ResourceFilter = m_baseProperty.resourceFilter;
		}
		
		void PropertyChanged(object _sender, string _propertyname)
		{
			// The filter is read from the base property even when the override raised the event.
			if (_propertyname == "resourceFilter")
			{
				m_resource.ResourceFilter = m_baseProperty.resourceFilter;
			}
		}
		
		public void Override(GMOverriddenProperty_Controller _override)
		{
			// Detaching the previous override first avoids a doubled handler; passing null just
			// clears it.
			if (m_actualProperty != null)
				m_actualProperty.OnChange -= PropertyChanged;
			m_actualProperty = _override;
			if (m_actualProperty != null)
				m_actualProperty.OnChange += PropertyChanged;

			List<GUIBase> widgets = new List<GUIBase>();
			m_root.FindGadgets(typeof(GUIBase), widgets, true, true);
			// The root is added so it is toggled too.
			widgets.Add(m_root);
			
			foreach (GUIBase w in widgets)
				w.Deactivated = false;
		}
		
		public void Revoke()
		{
			if (m_actualProperty != null)
			{
				m_actualProperty.OnChange -= PropertyChanged;
				m_actualProperty = null;
			}
			
			List<GUIBase> widgets = new List<GUIBase>();
			m_root.FindGadgets(typeof(GUIBase), widgets, true, true);
			widgets.Add(m_root);
			
			foreach (GUIBase w in widgets)
				w.Deactivated = true;
		}
	}

}
