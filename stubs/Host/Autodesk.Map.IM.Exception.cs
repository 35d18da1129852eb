// Stand-in for the outside namespace Autodesk.Map.IM.Exception.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Exception
{
    public enum CanHandleExceptionResult
    {
    }

    public class IndustryModelException : System.Exception
    {
        public IndustryModelException()
        {
        }

        public IndustryModelException(string message)
        {
        }

        public IndustryModelException(string message, System.Exception innerException)
        {
        }

        protected virtual Response? FixedResponse { get { throw new NotSupportedException(); } }
    }

    public enum Response
    {
        Cancel,
    }
}
