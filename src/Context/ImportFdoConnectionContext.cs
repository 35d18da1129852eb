/*
 * Builds, when constructed, the list of feature sources from the resource service that can be
 * offered for import, and tracks which of them are selected. LoadConnectedSources enumerates
 * FeatureSource resources under the library root and parses the returned XML for resource ids. It
 * keeps each id that IsValidConnection accepts, wrapping it in a ConnectionInformation.
 * IsValidConnection drops sources that have no open FDO connection and those whose connection
 * properties match an open document's connection. Callers toggle IsSelected on the entries and
 * read SelectedConnectionSources to get the chosen identifiers.
 */
using System;
using System.Collections.Generic;
using Autodesk.Gis.Map.ImportExport;
using Autodesk.Gis.Map.Platform;
using Autodesk.Gis.Map.Platform.Internal;
using OSGeo.FDO.Common;
using OSGeo.FDO.Connections;
using OSGeo.MapGuide;

namespace Autodesk.Map.IM.Exchange.AddData.Context
{
    public class ImportFdoConnectionContext : ContextBase
    {
        private List<ConnectionInformation> _featureSources;

        public ImportFdoConnectionContext()
        {
            // The list must exist before LoadConnectedSources adds to it. If no resource service
            // is available, the list stays empty.
            _featureSources = new List<ConnectionInformation>();
            LoadConnectedSources();
            IsSingleMode = false;
        }

        /// <summary>
        /// Exposes the live list, so these are the same entries whose IsSelected flags feed
        /// SelectedConnectionSources.
        /// </summary>
        public IEnumerable<ConnectionInformation> ConnectionSources
        {
            get
            {
                return _featureSources;
            }
        }

        /// <summary>
        /// Evaluated lazily on each enumeration, so it reflects IsSelected at the moment it is
        /// iterated, in list order.
        /// </summary>
        public IEnumerable<MgResourceIdentifier> SelectedConnectionSources
        {
            get
            {
                foreach (var connection in _featureSources)
                {
                    if (connection.IsSelected)
                    {
                        yield return connection.Identifier;
                    }
                }
            }
        }

        public bool IsSingleMode { get; set; }

        private void LoadConnectedSources()
        {
            MgResourceService resourceService = AcMapServiceFactory.GetService(MgServiceType.ResourceService) as MgResourceService;
            if (resourceService == null)
                return;

            MgResourceIdentifier resId = new MgResourceIdentifier("Library://");

            MgByteReader reader = resourceService.EnumerateResources(resId, 0, "FeatureSource", true);
            // The whole response is read into one buffer sized by the reader's length. If nothing
            // is read, no sources are added.
            Byte[] reponseData = new Byte[reader.GetLength()];
            if (reader.Read(reponseData, (Int32)reader.GetLength()) > 0)
            {
                String sListResource = System.Text.Encoding.UTF8.GetString(reponseData);

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(sListResource);

                // The text of each ResourceDocument's ResourceId becomes an identifier, and resId
                // is reused for each of them.
                System.Xml.XmlNodeList ndListResources = doc.SelectNodes("/ResourceList/ResourceDocument");
                foreach (System.Xml.XmlNode ndResource in ndListResources)
                {
                    System.Xml.XmlNode ndResourceId = ndResource.SelectSingleNode("./ResourceId");
                    resId = new MgResourceIdentifier(ndResourceId.InnerText);
                    if (IsValidConnection(resId))
                    {
                        _featureSources.Add(new ConnectionInformation(resId));
                    }
                }
            }
        }

        private Boolean IsValidConnection(MgResourceIdentifier resId)
        {
            AcMapFeatureService featureService = AcMapServiceFactory.GetService(MgServiceType.FeatureService) as AcMapFeatureService;
            if (featureService == null)
                return false;

            IConnection connection = featureService.GetFdoConnection(resId);
            if (connection == null)
                return false;

            // A source whose FDO connection is closed is not offered.
            if (connection.ConnectionState == ConnectionState.ConnectionState_Closed)
                return false;

            // With no connection properties to compare, the source cannot match a document and is
            // accepted.
            if (connection.ConnectionInfo == null || connection.ConnectionInfo.ConnectionProperties == null)
                return true;

            String[] propertyNames = connection.ConnectionInfo.ConnectionProperties.PropertyNames;
            if (propertyNames == null || propertyNames.Length == 0)
                return true;

            // Every property value is compared, ignoring case, with each open document's safe
            // connection string. A single match excludes the source: a value that differs from a
            // document's string only in letter case still returns false.
            foreach (Autodesk.Map.IM.Forms.Document document in Autodesk.Map.IM.Forms.Application.Active.Documents)
            {
                foreach (String name in propertyNames)
                {
                    String propertyValue = connection.ConnectionInfo.ConnectionProperties.GetProperty(name);
                    if (propertyValue != null && String.Compare(propertyValue, document.Connection.Identifier.SafeConnectionString, true) == 0)
                    {
                        // This connection is the same as the source... return false since it's already known...
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps one feature source identifier with a selection flag that starts as false. Setting
        /// IsSelected raises no change notification.
        /// </summary>
        public class ConnectionInformation
        {
            private MgResourceIdentifier _identifier;
            private Boolean _isSelected;

            public ConnectionInformation(MgResourceIdentifier identifier)
            {
                _identifier = identifier;
                _isSelected = false;
            }

            public String Name
            {
                get
                {
                    // Name is looked up from the services on every read and is empty when either
                    // service is unavailable.
                    String posibleName = String.Empty;
                    MgResourceService resourceService = AcMapServiceFactory.GetService(MgServiceType.ResourceService) as MgResourceService;
                    MgFeatureService featureService = (AcMapServiceFactory.GetService(MgServiceType.FeatureService) as MgFeatureService);
                    if (resourceService != null && featureService != null)
                    {
                        posibleName = featureService.GetConnectionName(resourceService, _identifier);
                    }
                    return posibleName;
                }
            }
            public MgResourceIdentifier Identifier { get { return _identifier; } }
            public Boolean IsSelected { get { return _isSelected; } set { _isSelected = value; } }
        }
    }
}
