/*
 * Treats two hotkeys as equal when they are the same reference, or share a runtime type and Name,
 * so sets and dictionaries keyed by it keep one entry per name.
 */
using System.Collections.Generic;

namespace SolbeTec.KeyboardShortcuts
{
    public class HotkeyNameEqualityComparer : IEqualityComparer<Hotkey>
    {
        public bool Equals( Hotkey x , Hotkey y )
        {
            if ( ReferenceEquals( x , y ) )
            {
                return true;
            }

            if ( ReferenceEquals( x , null ) )
            {
                return false;
            }

            if ( ReferenceEquals( y , null ) )
            {
                return false;
            }

            // A subclass and its base never match, even with equal names.
            if ( x.GetType( ) != y.GetType( ) )
            {
                return false;
            }

            return x.Name == y.Name;
        }

        public int GetHashCode( Hotkey obj )
        {
            // Hashes Name only, matching Equals; obj and its Name must be non-null.
            return obj.Name.GetHashCode( );
        }
    }
}
