/*
 * Attribute that describes one plugin function: its name, command and description, an operation
 * that defaults to "command", and an optional payload. CommandID is a settable property that stays
 * zero until it is assigned.
 */
using System;

namespace CorePlugins.Attributes
{
    public class PluginFunction : Attribute
    {
        public string name;
        public string command;
        public string description;
        public string operation;
        public object payload;
        
		public long CommandID { get; set; }

		public PluginFunction(string _name, string _command, string _description, string _operation = "command", object _payload = null)
        {
            name = _name;
            command = _command;
            operation = _operation;
            description = _description;
            payload = _payload;
         }
    }
}
