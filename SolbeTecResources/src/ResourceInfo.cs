/*
 * Fills the serialisation metadata registry from every loaded assembly. Each assembly is asked for
 * a type whose full name is ResourceProvider or ResourceAdapterProvider, with no namespace. If
 * that type implements the matching interface, what it supplies is registered. FindAllResources
 * resets the registry first, so it has to run before FindAllResourceAdapters, which only attaches
 * adapter types to metadata already registered under the adapted type's short name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SolbeTec.Resources
{
	public class ResourceInfo : SerialiseInfo
	{
		// hack to try and call the CTOR of every resource type
		public static void FindAllResources()
		{
			Infos = new Dictionary< string, SerialiseMetaData >();

			foreach( Assembly ass in AppDomain.CurrentDomain.GetAssemblies() )
			{
				try
				{
					// Assembly.CreateInstance returns null when the assembly has no such type, so
					// such an assembly adds nothing.
					var obj = ass.CreateInstance( "ResourceProvider" );
					var tt = obj as IProvideResources;
					var providedResources = tt?.ProvidedResources()?.ToList();
					if( providedResources != null )
						foreach( var provider in providedResources )
							AddMetaData( provider );
				}
				catch( Exception ex )
				{
					// An assembly that throws is skipped after breaking into an attached debugger.
					if( System.Diagnostics.Debugger.IsAttached )
						System.Diagnostics.Debugger.Break();
					Console.WriteLine( "FindAllResources", ex );
				}
			}
		}

		public static void FindAllResourceAdapters()
		{
			foreach( Assembly ass in AppDomain.CurrentDomain.GetAssemblies() )
			{
				try
				{
					var obj = ass.CreateInstance( "ResourceAdapterProvider" );
					var tt = obj as IProvideResourceAdapters;
					var providedResourceAdapters = tt?.ProvidedResourceAdapters();
					if( providedResourceAdapters != null )
						foreach( var resourceAdapter in providedResourceAdapters )
						{
							( GetMetaData( resourceAdapter.Item1.Name ) as ResourceMetaData )?.SetAdapterType( resourceAdapter.Item2 );
						}
				}
				catch( Exception ex )
				{
					if( System.Diagnostics.Debugger.IsAttached )
						System.Diagnostics.Debugger.Break();
					Console.WriteLine( "FindAllResourceAdapters", ex );
				}
			}
		}
	}
}
