// Stand-in for the outside namespace Autodesk.Map.IM.ModelEnabling.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Data;

namespace Autodesk.Map.IM.ModelEnabling
{
    public class ModelEnabler
    {
        public ModelEnabler(TBConnection connection, OSGeo.FDO.Connections.IConnection fdoConnection)
        {
        }

        public void InitializeModelingService()
        {
            throw new NotSupportedException();
        }
    }

    public class ModelEnablerInitializationFailedException : System.Exception
    {

    }
}
