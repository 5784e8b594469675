/*
 * Adds a Sum for byte lists that adds every byte into an int and returns 0 for an empty list.
 */
using System.Collections.Generic;

namespace Calvoro.PT.Core
{
    public static class ListExtensions
    {
        public static int Sum(this List<byte> list)
        {
            var sum = 0;
            foreach (var element in list)
            {
                sum += element;
            }
            return sum;
        }
    }
}
