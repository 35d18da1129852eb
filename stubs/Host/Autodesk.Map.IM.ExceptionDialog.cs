// Stand-in for the outside namespace Autodesk.Map.IM.ExceptionDialog.
using System;
using System.Collections.Generic;

namespace Autodesk.Map.IM.ExceptionDialog
{
    public static class Dialog
    {
        public static void ShowExceptionDialog(object owner, System.Exception exception, bool flag1, bool flag2)
        {
            throw new NotSupportedException();
        }
    }
}
