/*
 * Holds the six float values of one curve point: x, y, th0, tv0, th1 and tv1. Each is marked
 * DataMember for data-contract serialization. The empty constructor leaves all six at zero, and
 * the other constructor sets every value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AnimCurveEditor
{
    /// <summary>
    /// Internal to the assembly.
    /// </summary>
    internal class LibCurvePoint
    {
        [DataMember]
        public float x { get; set; }
        [DataMember]
        public float y { get; set; }

        [DataMember]
        public float th0 { get; set; }
        [DataMember]
        public float tv0 { get; set; }

        [DataMember]
        public float th1 { get; set; }
        [DataMember]
        public float tv1 { get; set; }

        public LibCurvePoint( )
        {
        }

        /// <summary>
        /// Takes its arguments in the same order as the properties it sets.
        /// </summary>
        public LibCurvePoint( float _x, float _y, float _th0, float _tv0, float _th1, float _tv1 )
        {
            x = _x;
            y = _y;

            th0 = _th0;
            tv0 = _tv0;

            th1 = _th1;
            tv1 = _tv1;
        }
    }
}
