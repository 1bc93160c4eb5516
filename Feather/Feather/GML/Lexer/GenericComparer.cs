/*
 * Wraps a comparison delegate as an IComparer<T> so it can go to APIs that take a comparer. Each
 * Compare call forwards straight to the stored delegate.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using JetBrains.Annotations;

#endregion

namespace DalroMex.Feather.GML.Lexer
{
    public sealed class GenericComparer<T> : IComparer<T>
    {
        [NotNull]
        private readonly Func<T, T, int> comparer;

        #region Constructors

        public GenericComparer([NotNull] Func<T, T, int> comparer)
        {
            this.comparer = comparer;
        }

        #endregion

        /// <inheritdoc />
        public int Compare(T x, T y)
        {
            return this.comparer.Invoke(x, y);
        }
    }
}
