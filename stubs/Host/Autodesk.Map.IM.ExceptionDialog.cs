// Stand-in for the outside namespace Autodesk.Map.IM.ExceptionDialog.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.ExceptionDialog
{
    public static class Dialog
    {
        // The dialog shows the exception in full; here it goes to standard error.
        public static void ShowExceptionDialog(object owner, System.Exception exception, bool flag1, bool flag2)
        {
            Console.Error.WriteLine("Exception dialog: {0}", exception);
        }
    }
}
