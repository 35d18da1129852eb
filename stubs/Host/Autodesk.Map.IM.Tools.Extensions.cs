// Stand-in for the outside namespace Autodesk.Map.IM.Tools.Extensions.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Tools.Extensions
{
    public static class CollectionExtensions
    {
        public static void Put<T>(this ICollection<T> collection, T item)
        {
            throw new NotSupportedException();
        }
    }
}
