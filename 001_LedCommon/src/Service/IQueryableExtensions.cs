using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Led.Common.Service
{
    /// <summary>
    /// Builds Realm string-query filters that match a property against any value in a list.
    /// </summary>
    public static class IQueryableExtensions
    {
        public static IQueryable<T> In<T>(this IQueryable<T> source, string propertyName, List<string> objList) where T : RealmObject
        {
            // Backslashes are escaped before quotes so the quote escapes are not doubled. An empty
            // list matches nothing.
            var predicate = objList.Any() ? String.Join(" OR ", objList.Select(i => propertyName + " == '" + i?.Replace("\\", "\\\\").Replace("'", "\\'") + "'")) : "FALSEPREDICATE";

            return source.Filter(predicate);
        }

        public static IQueryable<T> In<T>(this IQueryable<T> source, string propertyName, List<int> objList) where T : RealmObject
        {
            // For example, the list [1, 2] gives "Id == 1 OR Id == 2"; an empty list matches nothing.
            var predicate = objList.Any() ? String.Join(" OR ", objList.Select(i => $"{propertyName} == {i}")) : "FALSEPREDICATE";

            return source.Filter(predicate);
        }
    }

}
