using System;
using Autodesk.Map.IM.CommandRegistry.API;
using Autodesk.Map.IM.CommandRegistry.API.Util;
using Autodesk.Map.IM.Exchange.AddData.Properties;
using Autodesk.Map.IM.Forms;
using OSGeo.MapGuide;
using Autodesk.Map.IM.ModelEnabling;
using Autodesk.Map.IM.ExceptionDialog;
using Autodesk.Map.IM.Exception;

namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>	
    /// This class defines the Add Data MapCommands.
    /// </summary>
    public class MapCommands : DocumentMapCommands
    {
        public const string MapCommandUnitTests = "AddDataLoadUnitTests";

        /// <summary>	
        /// Constructor for the MapCommands class.	
        /// </summary>	
        /// <param name="industryModel"> The calling document.</param>	
        public MapCommands(Document industryModel)
            : base(industryModel)
        {
        }

        /// <summary>
        /// Release build only: called when an unhandled exception propagates out of command processing
        /// (Debug: this handler is ignored and the exception will be caught in the debugger)
        /// </summary>
        protected override void UnhandledException(Autodesk.Map.IM.CommandRegistry.API.UnhandledExceptionEventArgs args)
        {
            // Once an earlier handler has marked the exception handled, it is not shown a second
            // time.
            if (args.Handled == true)
            {
                return;
            }

            // The shared handler is tried first, with the custom handler below as a callback for
            // exception types it does not cover itself.
            if (Autodesk.Map.IM.Forms.Extensions.HandleException(args.Exception, args.Document, Resources.AddData, CustomExceptionHandler))
            {
                args.Handled = true;
            }
        }

        /// <summary>
        /// Returns true only when a message was actually shown; returning false leaves the
        /// exception unhandled for the caller.
        /// </summary>
        static bool CustomExceptionHandler(System.Exception ex, Autodesk.Map.IM.Exception.CanHandleExceptionResult result, Autodesk.Map.IM.Exception.Response action, string title)
        {
            bool retVal = false;

            // Unclassified platform exceptions get the full exception dialog, not just a message
            // box.
            if (ex is MgUnclassifiedException)
            {
                Dialog.ShowExceptionDialog(null, ex, false, true);
                retVal = true;
            }
            else if ((ex is ModelEnablerInitializationFailedException) || 
                     (ex is AddDataException))
            {
                Autodesk.Map.IM.Forms.Application app = Autodesk.Map.IM.Forms.Application.Active;
                // With no active application there is nowhere to show the message, so the
                // exception stays unhandled.
                if (app != null)
                {
                    app.ShowErrorMessage(ex, null, ex.Message);
                    retVal = true;
                }
            }

            return retVal;
        }
    }

    public class DocumentPlugIn : Autodesk.Map.IM.Forms.DocumentPlugIn
    {
        public override void OnLoad(object sender, EventArgs e)
        {
            base.OnLoad(sender, e);
            
            // Runs on every document load; ApplicationInit itself guards against registering the
            // user functions twice.
            ApplicationInit.Initialize();
        }
    }
}
