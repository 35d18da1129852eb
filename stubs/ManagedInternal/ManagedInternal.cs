// Stand-in for the outside namespace ManagedInternal.
using System;
using System.Collections.Generic;

namespace ManagedInternal
{
    public static class DwgEnablerHelper
    {


        public static class DwgEnabler
        {
            public static long CreateFdoConnection()
            {
                throw new NotSupportedException();
            }
        }
    }

    public static class UserDefinedFunctionsHelper
    {


        public static class UserFunctions
        {
            public static void RegisterFunctions()
            {
                throw new NotSupportedException();
            }
        }
    }
}
