using System;
using System.Collections.Generic;
using System.Linq;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Helpers for dictionaries (and protobuf maps).
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// A new dictionary with the same keys, each value mapped by <paramref name="selector"/>.
        /// </summary>
        public static Dictionary<TKey, TResult> MapValues<TKey, TValue, TResult>(
            this IDictionary<TKey, TValue> source, Func<TValue, TResult> selector)
            where TKey : notnull =>
            source.ToDictionary(entry => entry.Key, entry => selector(entry.Value));
    }
}
