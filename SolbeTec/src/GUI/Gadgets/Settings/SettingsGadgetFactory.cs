/*
 * Maps preferences to the gadget types that edit them. RegisterGadget files each type by its
 * SettingsGadgetAttribute, either under a class name or under a preference type. FindGadgetType
 * picks a type from those two tables. CreateGadget then creates the chosen type, attaches the
 * caller's handlers and initialises the gadget.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;


namespace SolbeTec.GUI.Gadgets.Settings
{
	public static class SettingsGadgetFactory
	{
		private static Dictionary< String, Type > m_classGadgets = new Dictionary< string, Type >();
		private static Dictionary< ePrefType, Type > m_prefGadgets = new Dictionary< ePrefType, Type >();

		public static void RegisterGadget( Type _type)
		{
			// Types without the attribute are ignored, and so is a children gadget with no
			// ClassType. Dictionary.Add throws ArgumentException if a second type is registered
			// under the same key.
			SettingsGadgetAttribute attribute = _type.GetCustomAttribute< SettingsGadgetAttribute >();
			if ( attribute != null )
			{
				if ( attribute.GadgetType == ePrefType.children  )
				{
					if ( attribute.ClassType != null )
					{
						// Keyed by the simple class Name, so classes with the same name in
						// different namespaces share one entry.
						m_classGadgets.Add( attribute.ClassType.Name, _type );
					}
				}
				else
				{
					m_prefGadgets.Add( attribute.GadgetType, _type );
				}
			}
		}

		public static Type FindGadgetType( Preference _pref )
		{
			Type type = null;
			// A preference with no Attributes gets no gadget type.
			if ( _pref.Attributes != null )
			{
				var prefType = _pref.Attributes.GadgetType;
				// A preference of a class that has its own gadget (a BuildVersion) takes it, whatever its type.
				if ( prefType == ePrefType.children || ( _pref.Attributes.ReturnType != null && m_classGadgets.ContainsKey( _pref.Attributes.ReturnType.Name ) ) )
				{
					Type classType = _pref.Attributes.ReturnType;
					m_classGadgets.TryGetValue( classType.Name, out type );
				}
				else
				{
					// When nothing matches, type stays null and no gadget is created.
					m_prefGadgets.TryGetValue( prefType, out type );
				}
			}
			return type;
		}

		//------------------------------------------------
		//! \param   _pref           The passed preference.
		//! \return  ISettingsGadget 
		//------------------------------------------------
		public static ISettingsGadget CreateGadget( GMOptionsBase _optionsResource, Preference _pref, InputValueChanged _valueChanged = null, InputValueChanged _forceSave = null)
		{
			ISettingsGadget gadget = null;

			Type type = FindGadgetType( _pref );
			if ( type != null )
			{
				gadget = EvdaRenActivator.CreateInstance(type) as ISettingsGadget;
				// A created object that does not implement ISettingsGadget results in null.
				if ( gadget != null )
				{
					// Handlers are attached before Initialise, so changes raised while the gadget
					// sets itself up already reach them.
					if ( _valueChanged != null )
					{
						gadget.OnValueChanged.DoEveryTime( _valueChanged );
					}
					if ( _forceSave != null )
					{
						gadget.OnForceSave.DoEveryTime( _forceSave );
					}
					gadget.Initialise( _pref, _optionsResource );
				}
			}

			return gadget;
		}
	}

}
