/*
 * Registers user-defined functions once, through the private constructor of a single lazily
 * created instance, then turns on global thread locking for data exchange.
 */
using ManagedInternal;
using Autodesk.Gis.Map.Platform.DataExchange;

namespace Autodesk.Map.IM.Exchange.AddData
{
    public class ApplicationInit
    {
        public static void Initialize()
        {
            if (_instance == null)
            {
                _instance = new ApplicationInit();
            }

            // Runs on every call, even when the instance already exists.
            DataExchangeService.EnableGlobalThreadLocking(true);
        }

        private ApplicationInit()
        {
            UserDefinedFunctionsHelper.UserFunctions.RegisterFunctions();
        }

        private static ApplicationInit _instance;
    }
}
