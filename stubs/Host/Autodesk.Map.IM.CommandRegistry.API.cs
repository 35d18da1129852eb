// Stand-in for the outside namespace Autodesk.Map.IM.CommandRegistry.API.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Forms;
using OSGeo.FDO.Common;

namespace Autodesk.Map.IM.CommandRegistry.API
{
    public class DocumentMapCommands
    {
        public DocumentMapCommands(Document document)
        {
        }

        protected virtual void UnhandledException(Autodesk.Map.IM.CommandRegistry.API.UnhandledExceptionEventArgs args)
        {
            throw new NotSupportedException();
        }
    }

    public class UnhandledExceptionEventArgs : EventArgs
    {
        public Document Document { get { throw new NotSupportedException(); } }

        public System.Exception Exception { get { throw new NotSupportedException(); } }

        public bool Handled { get; set; }
    }
}
