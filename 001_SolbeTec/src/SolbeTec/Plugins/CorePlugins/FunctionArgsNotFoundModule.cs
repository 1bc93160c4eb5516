using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins
{
	/// <summary>
	/// Supplies code-editor argument hints for functions defined in extensions.
	/// </summary>
	[ModuleName("Function arguments not found Module", "Checks extensions for missing function arguments")]
	class FunctionArgsNotFoundModule : IModule
	{
		bool m_disposed;

		public ModulePackage Package { get; private set; }

		public void Initialise(ModulePackage _ide)
		{
			Package = _ide;
			// The handler is removed only in Dispose(true). The finalizer path leaves the
			// subscription in place.
			SolbeTec.TextEditor.TextEditorManager.CodeDef.OnFunctionArgsNotFound += OnFunctionArgsNotFound;
		}

		//Return a string containing the arguments which we want to use.
		public string OnFunctionArgsNotFound(string _functionName)
		{
			//Check all the extensions for the function name
			foreach (GMExtension extension in ResourcesHelper.RetrieveResourceListByType<GMExtension>())
			{
				foreach (GMExtensionFile file in extension.files)
				{
					// Names match case-insensitively, and the first match across extensions and
					// files wins. Null is returned when no extension defines the function.
					GMExtensionFunction function = file.functions.Find(f => f.name.Equals(_functionName,System.StringComparison.OrdinalIgnoreCase) );
					if(function != null)
					{
						//We found it, so return the result
						return function.adapter<GMExtensionFunctionAdapter>().GetArgsString();
					}
				}
			}

			//Don't have anything for it
			return null;
		}

		#region IDisposable implementation
		public void Dispose()
		{
			Dispose( true );
			System.GC.SuppressFinalize( this );
		}

		protected virtual void Dispose( bool disposing )
		{
			if(!m_disposed)
			{
				if(disposing)
				{
					SolbeTec.TextEditor.TextEditorManager.CodeDef.OnFunctionArgsNotFound -= OnFunctionArgsNotFound;
				}
				m_disposed = true;
			}
		}

		~FunctionArgsNotFoundModule()
		{
			Dispose( false );
		}
		#endregion
	}
}
