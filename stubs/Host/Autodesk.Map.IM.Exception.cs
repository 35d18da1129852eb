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
            : base(message)
        {
        }

        public IndustryModelException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        // The response the host takes without asking the user; none unless a subclass fixes one.
        protected virtual Response? FixedResponse { get { return null; } }
    }

    public enum Response
    {
        Cancel,
    }
}
