/*
 * Method attribute holding a command's name, command string, description, operation kind, optional
 * payload and bound method container. Every instance takes a new ID from one shared counter. Clone
 * copies the texts and payload, and copies the container through its own Clone.
 */
using System;
using System.Threading;


namespace SolbeTec.Plugins.Attributes
{
	[Serializable]
	[AttributeUsage( AttributeTargets.Method )]
	public class Function : Attribute, ICloneable
	{
		/// <summary>
		/// Shared by all instances. It only increases, so IDs are never reused within a process.
		/// </summary>
		private static long ms_GlobalFunctionID = 0;

		internal  long						ID;
		internal  long						ReferenceCount;
		public    string					name;
		public    string					command;
		public    string					description;
		public    string					operation;
		public    object					payload;
		public	  MethodContainer			method;

		// The named form (name, documentation: ...) the document window registers its tab commands with.
		public Function( string _name, string documentation ) : this( _name, _name, documentation ) { }

		public Function( string _name, string _command, string _description, string _operation = "command", object _payload = null )
		{
			// Interlocked.Increment returns the new value, so the first ID is 1 and concurrent
			// constructors never share an ID.
			ID					= Interlocked.Increment( ref ms_GlobalFunctionID );
			ReferenceCount		= 0;
			name 				= _name;
			command 			= _command;
			operation 			= _operation;
			description 		= _description;
			payload				= _payload;
            method				= null;
		}


		public Function Clone()
		{
			// Built through the constructor, so the clone gets a fresh ID and a ReferenceCount of
			// zero.
			Function clone = new Function( name, command, description, operation, payload );
			
			if( method != null )
				clone.method = method.Clone();

			return clone;
		}

        object ICloneable.Clone()
        {
            return Clone();
        }
	}

}
