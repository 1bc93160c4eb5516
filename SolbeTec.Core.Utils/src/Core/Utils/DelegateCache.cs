/*
 * Holds one process-wide static map from 64-bit keys to evdaren_generic_delegate values.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
    public class DelegateCache
    {
        public static Dictionary<UInt64, evdaren_generic_delegate> s_delegates = new Dictionary<UInt64, evdaren_generic_delegate> ();
    }

}
