/*
 * Holds, for one active module, its type, its IDE provider and a list of command IDs stored as
 * longs.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.Plugins
{
    // Stores references to active modules
    internal class ModuleContainer
    {
        public List<long> Commands { get; set; } = new List<long>();
        public Type ModuleType { get; set; }
        public IProvideIDE IDEProvider { get; set; }
        public ModuleContainer() 
        {
        }
    }
}
