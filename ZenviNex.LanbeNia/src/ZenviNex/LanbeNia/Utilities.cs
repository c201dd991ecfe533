/*
 * Array helper that fills every element with a single value.
 */
using System.Collections.Concurrent;

namespace ZenviNex.LanbeNia
{
    public static class Utilities
    {
        /// <summary>
        /// Extension method. A null array throws when arr.Length is read, and an empty array is
        /// left unchanged.
        /// </summary>
        public static void Populate<T>(this T[] arr, T value)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = value;
            }
        }
    }
}
