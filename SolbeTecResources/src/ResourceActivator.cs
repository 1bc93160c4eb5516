/*
 * Creates instances through compiled constructor lambdas cached by full type name. A non-abstract
 * type with a parameterless constructor uses that constructor. Otherwise a constructor taking one
 * ResourceBase is used, and _args must then hold that single argument. When neither constructor
 * exists, null is cached and every later call for that name returns null.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace SolbeTec.Resources
{
	public static class ResourceActivator
	{
		/// <summary>
		/// An empty signature selects the parameterless constructor.
		/// </summary>
		private static readonly Type[] mResourceTypes       = { };
		private static readonly Type[] mAdapterTypes        = { typeof( ResourceBase ) };
		private static readonly ParameterExpression[] mAdapterExpressions = { Expression.Parameter(typeof( ResourceBase ) ) };

		private static readonly ConcurrentDictionary< string, Delegate > mStore = new ConcurrentDictionary< string, Delegate >();

		public static object CreateInstance( Type _type, object[] _args = null )
		{
			return mStore.GetOrAdd( _type.FullName, ( string key ) =>
			{
				var pCtor = ( _type.Attributes & TypeAttributes.Abstract ) == 0 ? _type.GetConstructor( BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, mResourceTypes, null ) : null;
				var cCtor = _type.GetConstructor( BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, mAdapterTypes, null );

				// This won't clear up any nulls in the dictionary which were present before calling!

				if( null == pCtor )
					return null == cCtor ? null : Expression.Lambda( Expression.New( cCtor, mAdapterExpressions ), mAdapterExpressions ).Compile();

				return Expression.Lambda( Expression.New( pCtor ) ).Compile();

			} )?.DynamicInvoke( _args );
		}
	}
}
