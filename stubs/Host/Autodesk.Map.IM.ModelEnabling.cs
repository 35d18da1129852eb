// Stand-in for the outside namespace Autodesk.Map.IM.ModelEnabling.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Gis.Map.Platform.ModelingService;
using Autodesk.Map.IM.Data;

namespace Autodesk.Map.IM.ModelEnabling
{
    public class ModelEnabler
    {
        private readonly TBConnection connection;

        private readonly OSGeo.FDO.Connections.IConnection fdoConnection;

        public ModelEnabler(TBConnection connection, OSGeo.FDO.Connections.IConnection fdoConnection)
        {
            this.connection = connection;
            this.fdoConnection = fdoConnection;
        }

        // Registers with the modeling service a connection over the data-access connection whose
        // schema IndustryModelSchema holds the database's classes. It needs an open database and
        // an open data-access connection.
        public void InitializeModelingService()
        {
            if (this.connection == null || !this.connection.IsOpen)
            {
                throw new ModelEnablerInitializationFailedException("The industry model database is not open.");
            }

            if (this.fdoConnection == null || this.fdoConnection.ConnectionState != OSGeo.FDO.Connections.ConnectionState.ConnectionState_Open)
            {
                throw new ModelEnablerInitializationFailedException("The data connection of the industry model is not open.");
            }

            ModelingService service = (ModelingService)ClassFactory.GetModelingServiceInstance();
            // A data-access connection that is already registered is left as it is, so a second
            // call adds nothing.
            if (service.FindConnection(this.fdoConnection) != null)
            {
                return;
            }

            IEnumerable<KeyValuePair<string, string[]>> classColumns = this.connection.FeatureClasses.Select(
                featureClass => new KeyValuePair<string, string[]>(featureClass.Name, featureClass.Attributes.Select(attribute => attribute.Name).ToArray()));
            service.AddConnection(new ModelingConnection(this.fdoConnection, classColumns));
        }
    }

    public class ModelEnablerInitializationFailedException : System.Exception
    {
        internal ModelEnablerInitializationFailedException(string message)
            : base(message)
        {
        }
    }
}
