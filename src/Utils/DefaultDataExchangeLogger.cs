using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Tools.Logging;

namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    /// <summary>
    /// default data exchange logger
    /// </summary>
    public class DefaultDataExchangeLogger : IDataExchangeLogger
    {
        private DefaultLogger _logger;

        public DefaultDataExchangeLogger()
        {
            _logger = new DefaultLogger();
        }

        /// <summary>
        /// performs any cleanup necessary
        /// </summary>
        public virtual void Cleanup()
        {
            // Cleanup discards every logged message by replacing the logger rather than clearing
            // it.
            _logger = new DefaultLogger();
        }

        /// <summary>
        /// logs any messages from the import including passes and failures
        /// </summary>
        /// <param name="msg">msg to log</param>
        public virtual void LogInformation(string msg)
        {
            // Empty information messages are skipped, but error messages are logged even when they
            // are empty or null.
            if (!String.IsNullOrEmpty(msg))
            {
                _logger.Log(LogLevel.INFO, msg);
            }
        }

        /// <summary>
        /// raises an error for a specific property on a feature class
        /// </summary>
        public virtual void LogError(string errorMessage)
        {
            _logger.Log(LogLevel.ERROR, errorMessage);
        }


        public IEnumerable<string> Messages
        {
            get { return _logger.GetAllMessages(); }
        }
    }
}
