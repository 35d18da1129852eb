// Stand-in for the outside namespace Autodesk.Map.IM.Tools.Logging.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Tools.Logging
{
    // Keeps the logged messages of every level in order, each as written.
    public class DefaultLogger
    {
        private readonly List<string> messages = new List<string>();

        public DefaultLogger()
        {
        }

        public IEnumerable<string> GetAllMessages()
        {
            return this.messages.ToArray();
        }

        public void Log(LogLevel level, string message)
        {
            this.messages.Add(message);
        }
    }

    public enum LogLevel
    {
        ERROR,
        INFO,
    }
}
