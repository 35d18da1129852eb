/*
 * Builds the list of coordinate-system overriding contexts for an add-data source. First, the
 * geometry properties of every schema class are grouped by their spatial context association name,
 * and each one is labelled "schema -> class : property". Next, the provider's spatial contexts are
 * read over a connection opened from the source, and a context is kept only when some geometry
 * property refers to it. Any group left without a provider context gets a placeholder entry. The
 * finished list goes back to the source through UpdateCoordinateSystemOverriding, but if the
 * source, connection, command or reader is null, the method returns before that call.
 */
namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    using Autodesk.Map.IM.Exchange.AddData.Context;
    using Exchanger = Autodesk.Gis.Map.Platform.DataExchange;
    using OSGeo.FDO.Commands.SpatialContext;
    using OSGeo.FDO.Schema;
    using System.Collections.Generic;
    using Resources = Autodesk.Map.IM.Exchange.AddData.Properties.Resources;

    public static class CSOverridingUtil
    {
        /// <summary>
        /// Localized label used as the grouping key for geometry properties that have no spatial
        /// context association, so those properties still end up under a placeholder context.
        /// </summary>
        private static readonly string noCoordSysKey = Resources.NotAssigned;

        public static void InitializeSpatialContextInfo(IAddDataSource source)
        {
            if (source == null)
            {
                return;
            }
            OSGeo.FDO.Connections.IConnection connection = source.CreateOpenSourceConnection();
            if (null == connection)
            {
                return;
            }
            // Grouping must happen before reading the provider contexts, because each provider
            // context is kept only if its name is a key in this dictionary.
            Dictionary<string, List<string>> propertiesGroupedByCS = GroupFeatureClassesByCS(source);
            using (OSGeo.FDO.Commands.ICommand selectSpatialContext = connection.CreateCommand(OSGeo.FDO.Commands.CommandType.CommandType_GetSpatialContexts))
            {
                IGetSpatialContexts activeSelectSpatialContext = selectSpatialContext as IGetSpatialContexts;

                if (activeSelectSpatialContext == null)
                {
                    return;
                }

                // Requests every spatial context rather than only the active one, so any context a
                // geometry property refers to can be matched.
                activeSelectSpatialContext.ActiveOnly = false;
                using (ISpatialContextReader reader = activeSelectSpatialContext.Execute())
                {
                    if (reader == null)
                    {
                        return;
                    }

                    // newList collects the result. spatialContextNames holds only the names
                    // actually kept, while spatialContextNamesRead holds every name seen, so a
                    // provider reporting the same name twice yields one entry, from its first row.
                    CSOverridingContextList newList = new CSOverridingContextList();
                    List<string> spatialContextNames = new List<string>();
                    List<string> spatialContextNamesRead = new List<string>();
                    while (reader.ReadNext())
                    {
                        string readerName = reader.GetName();
                        if (!spatialContextNamesRead.Contains(readerName))
                        {
                            spatialContextNamesRead.Add(readerName);
                            // Reads the reader's current row, so it has to run before the next
                            // ReadNext call.
                            CSOverridingContext info = CreateCSOverridingContext(reader);
                            // only add if it was able to completely create it
                            if (SetFeatureClassesCSDescription(propertiesGroupedByCS, info))
                            {
                                newList.Add(info);
                                spatialContextNames.Add(info.SpatialContextName);
                            }
                        }
                    }

                    // Every group key with no kept provider context gets a placeholder, including
                    // the noCoordSysKey group. For example, a property associated with "SC1" when
                    // the provider only returns "Default" produces a placeholder named "SC1".
                    foreach (KeyValuePair<string, List<string>> kvp in propertiesGroupedByCS)
                    {
                        if (!spatialContextNames.Contains(kvp.Key))
                        {
                            CSOverridingContext info = new CSOverridingContext();
                            info.SpatialContextName = kvp.Key;
                            info.OriginalCSCode = string.Empty;
                            // Placeholders are marked active and carry an empty CS code, name and
                            // WKT, because there is no provider data to fill them.
                            info.IsActive = true;
                            info.Description = "Invalid spatial context (not returned by provider)";
                            info.CoordinateSystem = string.Empty;
                            info.CoordinateSystemWKT = string.Empty;
                            // The return value is ignored because the name comes from the
                            // dictionary keys, so this lookup always succeeds.
                            SetFeatureClassesCSDescription(propertiesGroupedByCS, info);
                            newList.Add(info);
                        }
                    }

                    source.UpdateCoordinateSystemOverriding(newList);
                }
            }
        }

        /// <summary>
        /// Builds a context from the reader's current row. When the provider gives no WKT but its
        /// CS name parses as an EPSG code, the WKT is generated from that code before the CS code
        /// is derived. For example, "EPSG:4326" with an empty WKT gives 4326, then the WKT for
        /// 4326, and OriginalCSCode is then looked up from that WKT.
        /// </summary>
        private static CSOverridingContext CreateCSOverridingContext(ISpatialContextReader reader)
        {
            string wkt = reader.GetCoordinateSystemWkt();
            string cs = reader.GetCoordinateSystem();
            int? epsgCode = CoordSysUtil.TryGetEPSGCode(cs, wkt);
            if (epsgCode != null)
            {
                wkt = CoordSysUtil.ConvertEpsgCodeToWkt(epsgCode.Value);
            }
            CSOverridingContext context = new CSOverridingContext();
            context.SpatialContextName = reader.GetName();
            context.OriginalCSCode = CoordSysUtil.GetCoordinateSystemCode(wkt, cs);
            context.IsActive = reader.IsActive();
            context.Description = reader.GetDescription();
            context.CoordinateSystem = cs;
            context.CoordinateSystemWKT = wkt;
            return context;
        }

        /// <summary>
        /// Resets info.RelatedFeatureClassList, creating it if it is null and clearing it
        /// otherwise, then fills it with the labels grouped under info.SpatialContextName. Returns
        /// true only when that name is a key; otherwise the list stays empty and the method returns
        /// false. The name must not be null, because Dictionary.ContainsKey throws on a null key.
        /// </summary>
        public static bool SetFeatureClassesCSDescription(Dictionary<string, List<string>> featClassesGroupedByCS, CSOverridingContext info)
        {
            if (info.RelatedFeatureClassList == null)
            {
                info.RelatedFeatureClassList = new System.Collections.ObjectModel.ObservableCollection<string>();
            }
            else if (info.RelatedFeatureClassList.Count > 0)
            {
                info.RelatedFeatureClassList.Clear();
            }

            if (featClassesGroupedByCS.ContainsKey(info.SpatialContextName))
            {
                foreach (string item in featClassesGroupedByCS[info.SpatialContextName])
                {
                    info.RelatedFeatureClassList.Add(item);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null for a null source and an empty dictionary when the schema list is null.
        /// Keys are spatial context association names and values are property labels. A feature
        /// class's main geometry property is grouped first, then each other geometric property of
        /// any class.
        /// </summary>
        public static Dictionary<string, List<string>> GroupFeatureClassesByCS(IAddDataSource source)
        {
            if (source == null)
            {
                return null;
            }

            Dictionary<string, List<string>> propertiesGroupedByCS = new Dictionary<string, List<string>>();

            FeatureSchemaCollection allSchemaList = source.GetSchemaList();
            if (null != allSchemaList)
            {
                foreach (FeatureSchema schema in allSchemaList)
                {
                    foreach (ClassDefinition classDef in schema.Classes)
                    {
                        GeometricPropertyDefinition gpd = null;
                        if (classDef is FeatureClass)
                        {
                            FeatureClass curFeatClass = classDef as FeatureClass;
                            if (null != curFeatClass.GeometryProperty)
                            {
                                gpd = curFeatClass.GeometryProperty;
                                GroupGeomPropertyByCoordSys(propertiesGroupedByCS, schema.Name, curFeatClass, curFeatClass.GeometryProperty);
                            }
                        }
                        if (null == classDef.Properties)
                        {
                            continue;
                        }
                        foreach (PropertyDefinition propDef in classDef.Properties)
                        {
                            // Skips the main geometry property that was already grouped above. gpd
                            // stays null for classes that are not feature classes, so all of their
                            // geometric properties are grouped here.
                            if (propDef == gpd)
                            {
                                continue;
                            }
                            GeometricPropertyDefinition geomPropDef = propDef as GeometricPropertyDefinition;
                            if (null == geomPropDef)
                            {
                                continue;
                            }
                            GroupGeomPropertyByCoordSys(propertiesGroupedByCS, schema.Name, classDef, geomPropDef);
                        }
                    }
                }

            }
            return propertiesGroupedByCS;
        }

        /// <summary>
        /// Groups the geometry properties by its coordinate system
        /// </summary>
        /// <param name="propertyIDsByCS">Dictionary to organize the properties by coord sys.</param>
        /// <param name="schemaName">The containing schema name.</param>
        /// <param name="classDef">The containing class definition.</param>
        /// <param name="propDef">The geometry property.</param>
        private static void GroupGeomPropertyByCoordSys(Dictionary<string, List<string>> propertyIDsByCS, string schemaName, ClassDefinition classDef, GeometricPropertyDefinition propDef)
        {
            string cs = string.Empty;

            // A null association falls back to noCoordSysKey, while an empty string is kept as its
            // own key.
            if (propDef.SpatialContextAssociation == null)
            {
                cs = noCoordSysKey;
            }
            else
            {
                cs = propDef.SpatialContextAssociation;
            }

            if (!propertyIDsByCS.ContainsKey(cs))
            {
                propertyIDsByCS.Add(cs, new List<string>());
            }

            // For example, schema "S", class "Parcels" and property "Geom" give "S -> Parcels :
            // Geom". A label already present in the group is not added again.
            string id = string.Format("{0} -> {1} : {2}", schemaName, classDef.Name, propDef.Name);
            if (!propertyIDsByCS[cs].Contains(id))
            {
                propertyIDsByCS[cs].Add(id);
            }
        }
    }
}
