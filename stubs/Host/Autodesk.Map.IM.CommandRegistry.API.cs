// Stand-in for the outside namespace Autodesk.Map.IM.CommandRegistry.API.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Forms;

namespace Autodesk.Map.IM.CommandRegistry.API
{
    public class DocumentMapCommands
    {
        private readonly Document document;

        public DocumentMapCommands(Document document)
        {
            this.document = document;
        }

        protected virtual void UnhandledException(Autodesk.Map.IM.CommandRegistry.API.UnhandledExceptionEventArgs args)
        {
        }

        // Runs one command; an exception that escapes it goes to UnhandledException, and one that
        // stays unhandled there goes on to the host.
        internal void Run(Action command)
        {
            try
            {
                command();
            }
            catch (System.Exception exception)
            {
                var args = new UnhandledExceptionEventArgs(exception, this.document);
                this.UnhandledException(args);
                if (!args.Handled)
                {
                    throw;
                }
            }
        }
    }

    public class UnhandledExceptionEventArgs : EventArgs
    {
        internal UnhandledExceptionEventArgs(System.Exception exception, Document document)
        {
            this.Exception = exception;
            this.Document = document;
        }

        public Document Document { get; private set; }

        public System.Exception Exception { get; private set; }

        public bool Handled { get; set; }
    }
}
