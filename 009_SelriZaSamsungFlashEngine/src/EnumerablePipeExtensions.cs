/*
 * Lets a whole-sequence transform run inline in a LINQ method chain and returns exactly what that
 * transform returns.
 */
using System;
using System.Collections.Generic;

namespace SelriZa.SamsungFlashEngine
{
    internal static class EnumerablePipeExtensions
    {
        public static IEnumerable<T> Pipe<T>(this IEnumerable<T> source, Func<IEnumerable<T>, IEnumerable<T>> transform)
        {
            return transform(source);
        }
    }
}
