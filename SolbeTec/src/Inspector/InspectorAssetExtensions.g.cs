using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CorePlugins;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Inspector
{
	public sealed class DefaultInspectorFallbacks : IInspectorFallbackProvider
	{
		bool m_lastCheckWasArrayList;

		public bool HasLayoutForType(object _target, Type _type, bool _ismethod)
		{
			if (_ismethod) return false;
			if (_type.IsEnum)
				return true;
			m_lastCheckWasArrayList = InspectorArrayList.IsValidArrayListType(_type);
			return true;
		}

		public string GetLayout(object _target, Type _type, bool _ismethod)
		{
			if (_type.IsEnum)
				return "InspectorFallback_Enum";
			return m_lastCheckWasArrayList ? "InspectorFallback_ArrayList" : "InspectorFallback_Object";
		}
	}


   public abstract class BaseInspectorAssetExt : IInspectorAssetExt
   {
      protected IProvideIDE m_module;

      public virtual Type SupportedType => null;

		public virtual string TypeIcon(object _item)
      {
         return null;
      }

      public virtual string TypeName(object _item)
      {
         return null;
      }

      public virtual IEnumerable<InspectableAttribute> ExtraAttributes => null;

		public virtual bool HasPreviewGadget => false;

		public virtual IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
		{
			return null;
		}

		public virtual void AlignItems(List<object> _targetItems, eAlignAxis _axis, eAlignOp _alignOp)
		{
			return;
		}

		public virtual void FlipItems(List<object> _targetItems, eAlignAxis _axis)
		{
			return;
		}

		public virtual bool ShowOpenEditor => true;

		public virtual ResourceBase EditorResource(object _targets)
		{
			return _targets as ResourceBase;
		}

      public virtual void OpenResourceEditors(ref List<ResourceBase> _resources)
      {
         return;
      }

      public object InvokeMethod(string _methodName, object _target, IProvideIDE _module)
      {
         object retval = null;

         m_module = _module;

         try
         {
            retval = this.GetType().GetMethod(_methodName).Invoke(this, new object[] { _target });
         }
         catch (Exception e)
         {
            Console.WriteLine("InspectorAssetExt:InvokeMethod exception:");
            Console.WriteLine(e.Message);
         }

         _module = null;

         return retval;
      }


      public virtual void Update(IInspectorModule _module, IList<object> _targets)
      {
         return;
      }

      public virtual void SetTargets(IInspectorModule _module, IList<object> _targets)
      {
         Update(_module, _targets);
      }

      public virtual IEnumerable<object> GetExtraUndoObjects(object _target, string _propertyName)
      {
	      return null;
      }
   }

   public abstract class InspectorResourceExt : BaseInspectorAssetExt
   {

		public override string TypeIcon(object _item)
      {
         Type objType = (_item as ResourceBase)?.GetType();

         IDEAssetData data = objType != null ? IDEAssetData.GetData(objType.Name) : null;

         if (data == null)
         {
            return null;
         }
         else
         {
			 return data.fontIcon ?? data.iconPath;
         }
      }

      public override string TypeName(object _item)
      {
         Type objType = (_item as ResourceBase)?.GetType();

			 IDEAssetData data = objType != null
				 ? IDEAssetData.GetData(objType.Name)
				 : null;

			 return Language.GetString(data?.singularName);
      }
   }

   public static class InspectorAssetExtManager
   {
      private static IList<IInspectorAssetExt> ms_extensions = new List<IInspectorAssetExt>();
      private static Dictionary<Type, IInspectorAssetExt> ms_extensionCache = new Dictionary<Type, IInspectorAssetExt>();


      public static void Initialise()
      {
         long cid = 0;

         cid = Command.add(
            delegate ()
            {
               LoadExtensions();
               Command.remove(cid);
            },
            "LoadAssetExtensions",
            "ide_loaded",
            ""
         );

         PluginManager.OnBundleUnloaded.DoEveryTime(UnloadExtensionsFromBundle);
      }

      static void LoadExtensions()
      {
         // Load extensions from the IDE assembly
         Assembly app = Assembly.GetCallingAssembly();
         LoadExtensions(app);

         // Load extensions from all currently loaded plugins
         Assembly[] rarest = PluginManager.LoadedPlugins
            .Where(p => string.Compare(p.Type, "library", StringComparison.InvariantCultureIgnoreCase) != 0)
            .SelectMany(p => p.RequiredAssemblies)
            .Select(a => a.Assembly)
            .ToArray();
         foreach (Assembly a in rarest)
         {
            LoadExtensions(a);
         }
      }

      static void LoadExtensions(Assembly _app)
      {
         // Find all concrete classes in the assembly that implement IInspectorAssetExt
         IEnumerable<TypeInfo> types = _app.DefinedTypes
            .Where(t => t != null && t.IsClass && !t.IsAbstract && typeof(IInspectorAssetExt).IsAssignableFrom(t))
            .Select(_x => _x.GetTypeInfo())
            .ToList();

         // Instantiate them, add their instances to the list of extensions
         foreach (TypeInfo type in types)
         {
            object obj = Activator.CreateInstance(type);
            ms_extensions.Add(obj as IInspectorAssetExt);
         }
      }

		static void UnloadExtensionsFromBundle(CorePlugins.GMPluginBundle bundle)
		{
			foreach (var plugin in bundle.Plugins)
			{
				foreach (var gmAssembly in plugin.RequiredAssemblies)
				{
					UnloadExtensions(gmAssembly.Assembly);
				}
			}
		}

      static void UnloadExtensions(Assembly _app)
      {
         // Find all concrete classes in the assembly that implement IInspectorAssetExt
         IEnumerable<TypeInfo> types = _app.DefinedTypes
            .Where(t => t != null && t.IsClass && !t.IsAbstract && typeof(IInspectorAssetExt).IsAssignableFrom(t))
            .Select(_x => _x.GetTypeInfo())
            .ToList();

         foreach (TypeInfo extType in types)
         {
	         ms_extensions.Remove(null);
	         ms_extensions.Remove(ms_extensions.Where(_ext => _ext.GetType() == extType.AsType()).FirstOrDefault());
         }

         ms_extensionCache.Clear();
      }

      public static IInspectorAssetExt GetExtension(Type _type)
      {
	      if (_type == null)
	      {
		      return null;
	      }

	      if (ms_extensionCache.TryGetValue(_type, out var cachedExtension))
	      {
		      return cachedExtension;
	      }

         foreach (var item in ms_extensions)
         {
            if (DefaultTypeSupportCheck(item.SupportedType, _type))
            {
	            ms_extensionCache[_type] = item;
               return item;
            }
         }

         foreach (var item in ms_extensions)
         {
            if (item.SupportedType != null && item.SupportedType.IsAssignableFrom(_type))
            {
			      ms_extensionCache[_type] = item;
	            return item;
            }
         }

	      ms_extensionCache[_type] = null;
         return null;
      }

      public static bool DefaultTypeSupportCheck(Type _supportedType, Type _actualType)
      {
	      bool retVal;

			  if (_supportedType != null)
			  {
			  	if (_supportedType == _actualType)
			  	{
			  		retVal = true;
			  	}
			  	else
			  	{
			  		retVal = false;
			  	}
			  }
			  else
			  {
			  	retVal = false;
			  }
			  
			  return retVal;
      }
   }
}
