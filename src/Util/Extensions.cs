/*
 * Extension helpers: a JSON parse that reports failure through its return value instead of
 * throwing, and a lazy depth-first tree flattening.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telletra.Util
{
    public static class Extensions
    {
        public static bool TryParseJson<T>(this string @this, out T result)
        {
            bool success = true;
            // Any deserialization error is marked handled and sets success to false, including a
            // JSON property with no member on T. Result may then be partial or default, so check
            // the return value first.
            var settings = new JsonSerializerSettings
            {
                Error = (sender, args) => { success = false; args.ErrorContext.Handled = true; },
                MissingMemberHandling = MissingMemberHandling.Error
            };
            result = JsonConvert.DeserializeObject<T>(@this, settings);
            return success;
        }

        /// <summary>
        /// Flattens a tree depth-first: each item, then the items below it.
        /// </summary>
        public static IEnumerable<T> Traverse<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> childSelector)
        {
            foreach (var item in items)
            {
                yield return item;
                // Children are requested lazily; the selector must return a sequence, empty for
                // leaves. With A over B and C, and B over D, the order is A, B, D, C.
                foreach (var child in childSelector(item).Traverse(childSelector))
                {
                    yield return child;
                }
            }
        }
    }
}
