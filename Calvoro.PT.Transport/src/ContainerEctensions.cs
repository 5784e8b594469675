/*
 * Gives Dictionary and List a First() that reads the first entry directly, through the enumerator
 * or index 0.
 */
using System.Collections.Generic;

namespace Calvoro.PT.Transport
{
    internal static class ContainerEctensions
    {
        public static KeyValuePair<TKey, TValue> First<TKey, TValue>(this Dictionary<TKey, TValue> dict)
        {
            var enumerator = dict.GetEnumerator();
            enumerator.MoveNext();
            return enumerator.Current;
        }

        public static T First<T>(this List<T> list)
        {
            // On an empty list the indexer throws ArgumentOutOfRangeException.
            return list[0];
        }
    }
}
