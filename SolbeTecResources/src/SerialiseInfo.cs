/*
 * Holds the process-wide registry of serialisation metadata keyed by name. AddMetaData keeps the
 * first entry for a name and returns false for a duplicate. GetMetaData returns null for a blank
 * or unknown name, and the generic form looks up the type's short Name.
 */
using System.Collections.Generic;

namespace SolbeTec.Resources
{
	public class SerialiseInfo
	{
		internal static Dictionary< string, SerialiseMetaData > Infos = new Dictionary< string, SerialiseMetaData >();

		public static IEnumerator< string > Types()
		{
			return Infos.Keys.GetEnumerator();
		}

		public static IEnumerable< SerialiseMetaData > MetaData()
		{
			return Infos.Values;
		}

		public static SerialiseMetaData GetMetaData( string _type )
		{
			SerialiseMetaData info = null;
			if( !string.IsNullOrWhiteSpace( _type ) )
				Infos.TryGetValue( _type, out info );
			return info;
		}

		public static SerialiseMetaData GetMetaData< T >()
		{
			return GetMetaData( typeof( T ).Name );
		}

		public static bool AddMetaData( SerialiseMetaData _md )
		{
			if( Infos.ContainsKey( _md.name ) )
				return false;

			Infos.Add( _md.name, _md );
			return true;
		}
	}

}
