/*
 * Maps an options type to its resource file name and folder name. OptionsListPathFinder builds a
 * finder for each type and passes it to ResourceBase.FindPathFor to get a list of paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources
{
	public sealed class OptionsPathFinder : IResourcePathSource
	{
		public const string UnexpandedPrefix = "${options_dir}";
		public const string BaseUnexpandedPrefix = "${base_options_dir}";
		private readonly Type optionsType;

		internal OptionsPathFinder( Type optionsType )
		{
			this.optionsType = optionsType;
		}

		public string GetPath()
		{
			var optionsName = OptionsName;
			return $"options_{optionsName}.yy";
		}

		public string GetDirectory()
		{
			var optionsName = OptionsName;
			return FileIO.PathCombine( "options", optionsName );
		}

		internal string OptionsName
		{
			// Removes every "GM" and every "Options", then lower-cases the rest. GMWindowsOptions
			// gives "windows", which yields file options_windows.yy and folder options/windows.
			get { return optionsType.Name.Replace( "GM", "" ).Replace( "Options", "" ).ToLower(); }
		}
	}

	public sealed class OptionsListPathFinder
	{
		public IList<string> FindOptionsPathsFor( IEnumerable<Type> optionsTypes )
		{
			return optionsTypes.Select( type => new OptionsPathFinder( type ) ).Select( ResourceBase.FindPathFor ).ToList();
		}
	}

}
