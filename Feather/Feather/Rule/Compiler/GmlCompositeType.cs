/*
 * An ordered list of GmlType values standing for a type that may be any of them. Implicit
 * conversions let a single GmlType or eGmlType be used wherever a composite is expected. Queries
 * compare members with ==, and FromString builds one from a separated list of type names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalroMex.Feather.Rule.Compiler
{
    public sealed class GmlCompositeType
    {
        public IReadOnlyList<GmlType> Types { get; }
        public GmlType this[int i] => this.Types[i];
        public int Count => this.Types.Count;
        /// <summary>One type only: no choice between types.</summary>
        public bool IsConcrete => this.Types.Count == 1;

        /// <summary>
        /// A one-member list holding Unset, so Count is 1 and IsConcrete is true. This is distinct
        /// from an empty list.
        /// </summary>
        public static readonly GmlCompositeType Unset = eGmlType.Unset;

        /// <summary>
        /// The array is stored as given, with no null check, unlike the List overload.
        /// </summary>
        public GmlCompositeType(params GmlType[] types)
        {
            this.Types = types;
        }

        public GmlCompositeType(List<GmlType> types)
        {
            this.Types = types ?? throw new ArgumentNullException(nameof(types));
        }

        public static implicit operator GmlCompositeType(GmlType type) => new GmlCompositeType(type);
        public static implicit operator GmlCompositeType(eGmlType type) => new GmlCompositeType(type);

        public GmlType AsSingleOrDefault(GmlType @default)
        {
            return this.Types.Count switch
            {
                0 => eGmlType.Unset,
                1 => this.Types[0],
                _ => @default
            };
        }

        public bool Any(GmlType type)
        {
            for (int i = 0; i < this.Types.Count; ++i)
            {
                if (this.Types[i] == type)
                    return true;
            }

            return false;
        }

        public bool Any(eGmlType type)
        {
            for (int i = 0; i < this.Types.Count; ++i)
            {
                if (this.Types[i] == type)
                    return true;
            }

            return false;
        }

        public bool IsOnly(GmlType type)
        {
            return this.Types.Count == 1 && this.Types[0] == type;
        }

        public bool IsOnly(eGmlType type)
        {
            return this.Types.Count == 1 && this.Types[0] == type;
        }

        /// <summary>
        /// Returns the first member whose Type matches. The out value is null when none does.
        /// </summary>
        public bool TryGetType(eGmlType etype, out GmlType type)
        {
            for (int i = 0; i < this.Types.Count; ++i)
            {
                var curr = this.Types[i];
                if (curr.Type == etype)
                {
                    type = curr;
                    return true;
                }
            }

            type = null;
            return false;
        }

        public override string ToString()
        {
            return string.Join(", ", this.Types);
        }

        public static GmlCompositeType FromString(string typeNames, FeatherProject project = null)
        {
            if (typeNames is null)
            {
                throw new ArgumentNullException(nameof(typeNames));
            }

            // Splits on ',' or '|', so "real|string" gives two members. Pieces are not trimmed
            // here, so "real, string" passes " string" to GmlType.FromString.
            return new GmlCompositeType(typeNames.Split(',', '|').Select(x => GmlType.FromString(x, project)).ToList());
        }
    }
}
