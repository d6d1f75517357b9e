namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    public static class ListExtensions
    {
        /// <summary>
        /// The index of the first item that matches, or -1.
        /// </summary>
        public static Int32 IndexOf<T>(this IReadOnlyList<T> list, Func<T, Boolean> predicate)
        {
            for (var i = 0; i < list.Count; i++)
            {
                if (predicate(list[i]))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
