/*
 * Holds one FDO connection together with its feature schema collection. Both properties start as
 * null, and callers fill them in through the public setters.
 */
using Autodesk.Map.IM.Data.Provider;
using OSGeo.FDO.Connections;
using OSGeo.FDO.Schema;
using System.Xml.Serialization;
using Autodesk.Map.IM.Utilities;

namespace Autodesk.Map.IM.Exchange.AddData
{
    class ConnectionCache
    {
        public ConnectionCache()
        {
            this.Connection = null;
            this.Schemas = null;
        }
        public IConnection Connection
        {
            get;
            set;
        }
        public FeatureSchemaCollection Schemas
        {
            get;
            set;
        }
    }
}
