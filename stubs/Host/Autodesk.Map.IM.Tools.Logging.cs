// Stand-in for the outside namespace Autodesk.Map.IM.Tools.Logging.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Tools.Logging
{
    public class DefaultLogger
    {
        public DefaultLogger()
        {
        }

        public IEnumerable<string> GetAllMessages()
        {
            throw new NotSupportedException();
        }

        public void Log(LogLevel level, string message)
        {
            throw new NotSupportedException();
        }
    }

    public enum LogLevel
    {
        ERROR,
        INFO,
    }
}
