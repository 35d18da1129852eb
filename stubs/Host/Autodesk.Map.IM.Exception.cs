// Stand-in for the outside namespace Autodesk.Map.IM.Exception.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Exception
{
    public enum CanHandleExceptionResult
    {
        NotHandled,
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

        // The response the handling must give this exception, if it is fixed.
        protected virtual Response? FixedResponse { get { return null; } }

        internal Response? Response { get { return this.FixedResponse; } }
    }

    public enum Response
    {
        Cancel,
    }
}
