/*
 * Binds key inputs to commands: AddKeyMapData merges mappings into a dictionary keyed by each
 * input's identifier and rebuilds an array snapshot. FindMapping reads the dictionary, and the
 * command search reads the snapshot.
 */
using System.Collections.Generic;
using FendaRen.Commands;
using System.Linq;
using Core.CoreOS.Input;
using FendaRen.Input;

namespace FendaRen.Config
{
    public struct KeyMapping
    {
        public KeyInput   KeyInput;
        public eCommand   Command;

        public KeyMapping(
            Key _code,
            KeyModifiers _modifiers,
            eCommand _cmd
            )
        {
            KeyInput = new KeyInput();

            KeyInput.KeyCode   = _code        ;
            KeyInput.Modifiers = _modifiers   ;
            Command            = _cmd         ;
        }
    }

    public class KeyBindings
    {
        private Dictionary<string, KeyMapping>   m_keyMappings;
        private KeyMapping[]                     m_keymapData;

        public KeyBindings()
        {
            m_keyMappings = new Dictionary<string, KeyMapping>();
        }

        internal void AddKeyMapData(KeyMapping[] _keymappings)
        {
            foreach(var c in _keymappings)
            {
                // A later entry with the same identifier replaces an earlier one, from this call
                // or a previous one.
                m_keyMappings[ c.KeyInput.KeyInputIdentifier ] = c;
            }

            // Rebuilt after every merge, so it holds all mappings added so far.
            m_keymapData = m_keyMappings.Values.ToArray();
        }

        internal KeyMapping[] GetKeyMapData()
        {
            return m_keymapData;
        }

        public bool FindMapping( string _keyCode, out KeyMapping _mapping )
        {
            return m_keyMappings.TryGetValue( _keyCode, out _mapping );
        }

        public string GetMappingDescription( eCommand _cmd )
        {
            // Needs AddKeyMapData to have run first. If several keys share the command, the first
            // in the snapshot's order is used.
            foreach(var c in m_keymapData)
            {
                if ( c.Command == _cmd )
                {
                    return c.KeyInput.Description;
                }
            }

            return null;
        }
    }
}
