/*
 * Finds optional components in DLL files and starts them through reflection. CheckAssemblies skips
 * each path already loaded in the current domain, reads the rest as bytes, loads them through a
 * separate domain and takes the name from the first type marked with OptionalComponent.
 * InitialiseOptionalComponent then scans the current domain's assemblies for marked types with
 * that name, creates each one that has a method marked OptionalComponentInit, keeps it in
 * OptionalComponentList and calls that method. The separate domain is unloaded after all paths are
 * handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;

namespace SolbeTec;

static class OptionalComponents
{
    /// <summary>
    /// Instances are added before their init method runs, so one stays listed even if that call
    /// throws.
    /// </summary>
    static List<object> OptionalComponentList = new List<object>();
        
    internal static void Initialise()
    {
        string sIDELocation = RalvoVel.GetDirectoryName(Assembly.GetEntryAssembly().Location);
    }
    
    private static void CheckAssemblies(string[] _dllEntries)
    {
        Assembly[] appAssemblies = AppDomain.CurrentDomain.GetAssemblies();

        AppDomain appDomain = AppDomain.CreateDomain("Optional Component Sandbox");
        foreach (var entry in _dllEntries)
        {
			//check to see if the assembly is already loaded
			if (appAssemblies.FirstOrDefault(a =>
				{
					try
					{
						if(a.IsDynamic) return false;
						return a.Location == entry;
					}
					catch (Exception e)
					{
						return false;
					}
                }) == null)
			{
				string name = "";
				byte[] bin = null;
				// A file that can't be read or loaded leaves name empty and is skipped without
				// error.
				try
				{
					bin = File.ReadAllBytes(entry);
					name = GetOptionalComponentName(appDomain.Load(bin));
				}
				catch (Exception _e)
				{
				}
				if (!string.IsNullOrEmpty(name))
				{
					// Component types are looked up among the assemblies loaded now, by matching
					// the component name.
					InitialiseOptionalComponent(name, AppDomain.CurrentDomain.GetAssemblies());
				}
            }
        }
        
        AppDomain.Unload(appDomain);
    }

	private static string GetOptionalComponentName(Assembly _assembly)
	{
		TypeInfo componentClass = _assembly.DefinedTypes.FirstOrDefault((TypeInfo t) => t.GetCustomAttributesData().FirstOrDefault(
			(a) => {return a.AttributeType == typeof(OptionalComponent);}) != null);
        
		if (componentClass != null)
		{
			OptionalComponent _ocAttribute = componentClass.GetCustomAttribute(typeof(OptionalComponent)) as OptionalComponent;
			return _ocAttribute.ComponentName;
		}

		return null;
	}
	private static void InitialiseOptionalComponent(string _componentIdentifier, Assembly[] _assemblies)
	{
		foreach (Assembly assembly in _assemblies)
		{
			List<TypeInfo> types = new List<TypeInfo>();
			try
			{
				types.AddRange(assembly.DefinedTypes.Where((TypeInfo t) => t.GetCustomAttributesData().FirstOrDefault(
					(attr) => {return attr.AttributeType == typeof(OptionalComponent);}) != null)
					.Select((t) => t.GetTypeInfo()).ToList());
			}
			catch (Exception _e)
			{
				// Skip this assembly.
			}

			foreach (TypeInfo type in types)
			{
				OptionalComponent _ocAttribute = type.GetCustomAttribute(typeof(OptionalComponent)) as OptionalComponent;

				if (_ocAttribute.ComponentName == _componentIdentifier)
				{
					// Searches static and instance methods of any visibility; a type without a
					// marked method is not instantiated.
					MethodInfo _initMethod = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic).FirstOrDefault(
						(m) => {return m.GetCustomAttributesData().FirstOrDefault(
							(attr) => {return attr.AttributeType == typeof(OptionalComponentInit);}) != null;});
					
					if (_initMethod != null)
					{
						// Needs a public parameterless constructor; for a static init method
						// Invoke ignores the instance.
						object _instance = Activator.CreateInstance(type);
						OptionalComponentList.Add(_instance);
						_initMethod.Invoke(_instance, null);
					}
				}
			}
		}
	}
}
