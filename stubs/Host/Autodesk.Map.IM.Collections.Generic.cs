// Stand-in for the outside namespace Autodesk.Map.IM.Collections.Generic.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Collections.Generic
{
    public class HashMap<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public HashMap()
        {
        }
    }
}
