using System;
using Autodesk.Map.IM.Exception;
using Autodesk.Map.IM.Exchange.AddData.Properties;

namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// Base clase for all exceptions raised from Add Data.
    /// </summary>
    [Serializable()]
    public class AddDataException : IndustryModelException
    {
        /// <summary>        
        /// Internal constructor to prevent inappropriate use of an empty exception.
        /// </summary>
        internal AddDataException()
            : base()
        {
        }

        /// <summary>
        /// Constructor providing an Exception message.
        /// </summary>
        /// <param name="message">A description of the exception</param>
        public AddDataException(string message)
            : base(message)
        {
        }

        /// <summary>        
        /// Constructor providing an exception message and inner exception.
        /// </summary>
        /// <param name="message">A description of the exception.</param>
        /// <param name="innerException">The exception to embed.</param>
        public AddDataException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Add Data exceptions always report Cancel as their fixed response, so the generic
        /// handling never offers retry or ignore for them.
        /// </summary>
        protected override Response? FixedResponse { get { return Response.Cancel; } }
    }
}
