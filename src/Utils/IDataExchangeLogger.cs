/*
 * Declares a logger contract that takes information and error messages, exposes a Messages
 * sequence, and offers a Cleanup call.
 */
using System.Collections.Generic;

namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    public interface IDataExchangeLogger
    {
        void Cleanup();
        void LogInformation(string message);
        void LogError(string errorMessage);
        IEnumerable<string> Messages { get; }
    }
}
