/*
 * Module that only stores the package passed to Initialise; disposing does nothing.
 */
using System;

using SolbeTec.Plugins;

namespace WindowsAdapters
{
	internal class NullModule : IModule, IDisposable
	{
		public ModulePackage Package { get; private set; }

		/// <summary>
		/// Each call replaces the stored package; null is kept as given.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			Package = _ide;
		}

		public void Dispose()
		{
		}
	}
}
