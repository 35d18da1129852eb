// Stand-in for the outside namespace Autodesk.Map.IM.Tools.Extensions.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Tools.Extensions
{
    public static class CollectionExtensions
    {
        // Adds the item unless the collection holds it already.
        public static void Put<T>(this ICollection<T> collection, T item)
        {
            if (!collection.Contains(item))
            {
                collection.Add(item);
            }
        }
    }
}
