using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// An equality comparer made of two functions: whether two items are equal, and their hash
    /// (equal items must hash alike).
    /// </summary>
    public class LambdaEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> equals;
        private readonly Func<T, int> hash;

        public LambdaEqualityComparer(Func<T, T, bool> equals, Func<T, int> hash)
        {
            this.equals = equals;
            this.hash = hash;
        }

        public bool Equals(T x, T y)
        {
            return equals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return hash(obj);
        }
    }
}
