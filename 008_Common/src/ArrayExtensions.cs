/*
 * Extension helpers for arrays: an index lookup that falls back to a default past the end, and a
 * per-item callback loop.
 */
using System;

namespace Common
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Returns replacer when index is at or past the end (length 2, index 2 gives replacer); a
        /// negative index still throws.
        /// </summary>
        public static T Spoof<T>(this T[] self, int index, T replacer)
            where T : class
        {
            if (index >= self.Length)
            {
                return replacer;
            }
            else
            {
                return self[index];
            }
        }

        public static void ForEach<T>(this T[] self, Action<T> callback)
        {
            foreach (var item in self)
            {
                callback(item);
            }
        }
    }
}
