using System;
using System.Collections.Generic;
using CorePlugins.Attributes;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins
{
	/// <summary>
	/// This module looks for co-compiled i.e. Extensions in the project to
	/// look for the function args for the auto function args
	/// </summary>
	[global::CorePlugins.Attributes.Module("Function arguments not found Module", "Checks extensions for missing function arguments")]
	class FunctionArgsNotFoundModule : IProvideIDE, IShortcutContext, IDisposable
	{
		#region Members
		private bool m_disposed = false;
		#endregion

		public ModulePackage Package { get; private set; }

		public void Initialise(ModulePackage _ide)
		{
			Package = _ide;
			// This handler stays registered until Dispose(true) removes it.
			TextEditorManager.CodeDef.OnFunctionArgsNotFound.DoEveryTime(OnFunctionArgsNotFound);
		}

		/// <summary>
		/// The name match ignores case and the first match wins, in resource-list then file order.
		/// Returns null when no extension declares the function.
		/// </summary>
		public string OnFunctionArgsNotFound( string _functionName )
		{
			// Look through all the extensions to find the args for this function
			var extensions = ResourcesHelper.RetrieveResourceListByType<GMExtension>();
			foreach (var extension in extensions)
			{
				foreach (var file in extension.files)
				{
					var func = file.functions.Find(f => f.name.Equals(_functionName, StringComparison.OrdinalIgnoreCase));
					if (func != null)
					{
						return func.adapter<GMExtensionFunctionAdapter>().GetArgsString();
					}
				}
			}

			return null;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose( bool disposing )
		{
			if ( !m_disposed )
			{
				// Only an explicit Dispose unsubscribes; the finalizer path does not.
				if ( disposing )
				{
					TextEditorManager.CodeDef.OnFunctionArgsNotFound.Remove(OnFunctionArgsNotFound);
				}
				m_disposed = true;
			}
		}
		~ FunctionArgsNotFoundModule()
		{
			Dispose(false);
		}
	}
}
