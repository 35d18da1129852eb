using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Map.IM.Collections.Generic;
using OSGeo.FDO.Common;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Filter;

namespace Autodesk.Map.IM.Exchange.AddData.Framework
{
    /// <summary>
    /// Ordered list of per-source schemas plus the profile-wide exchange options. The index of each
    /// entry is the key used in the invalidSources dictionaries of LoadSources, so the order must
    /// be kept stable between loading and reporting.
    /// </summary>
    public class AddDataProfile : List<AddDataProfileSchema>
    {
        #region Public properties
        /// <summary>
        /// Reinitialize topology after data exchange
        /// </summary>
        public bool ReinitializeTopology { get; set; }

        /// <summary>
        /// Keep schematic geometry if it's available.
        /// </summary>
        public bool KeepSchematicGeometry { get; set; }

        /// <summary>
        /// Validate rules before need to be validated.
        /// </summary>
        public bool Validate { get; set; }

        /// <summary>
        /// Preview the extracted result before saving it.
        /// </summary>
        public bool PreviewForExtract { get; set; }

        /// <summary>
        /// True means all FDO sources are exchanged, where false means that only
        /// the objects available in the Autodesk.Gis.Map.Project are exchanged.
        /// </summary>
        public bool ClosedSetForFdoFeatureSource { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the AddDataProfile class.
        /// </summary>
        public AddDataProfile()
        {
        }

        #endregion

        #region Public methods

        #region Read/Write
        /// <summary>
        /// Returns the built source, or null together with a message in errorMsg to mark the schema
        /// as invalid.
        /// </summary>
        public delegate IAddDataSource GetDataSourceFromXMLDelegate(AddDataProfileSchema profileSchema, out string errorMsg);

        /// <summary>
        /// Perform validation on the data, and return a list of sources that were not valid and a reason why not.
        /// Returns true if all AddDataProfileSchemas in this profile are successfully loaded and constructed.
        /// </summary>
        /// <param name="getDataSourceDel">A delegate that should return a IAddDataSource or null if the connection is not valid</param>
        /// <param name="sources">The valid sources</param>
        /// <param name="invalidSources">A Dictionary of invalid sources where the key of the dictionary is the index of the profileSchema in this profile that was invalid, and the reason why is the value</param>
        public bool LoadSources(GetDataSourceFromXMLDelegate getDataSourceDel, IList<IAddDataSource> sources, IDictionary<Int32, String> invalidSources)
        {
            if (getDataSourceDel == null)
                throw new ArgumentNullException("getDataSourceDel");
            if (sources == null)
                throw new ArgumentNullException("sources");
            if (invalidSources == null)
                throw new ArgumentNullException("invalidSources");
            // A failure does not stop the loop; every schema is tried and the result is true only
            // if none failed.
            bool isSuccess = true;
            for (Int32 i = 0; i < this.Count; i++)
            {
                AddDataProfileSchema profile = this[i];

                String error = String.Empty;
                IAddDataSource source = getDataSourceDel.Invoke(profile, out error);

                if (source == null)
                {
                    // The key is the index in this profile, not in sources, since sources only
                    // receives the valid entries. Add throws if the caller's dictionary already
                    // holds that index.
                    invalidSources.Add(i, error);
                    isSuccess = false;
                }

                else
                    sources.Add(source);
            }
            return isSuccess;
        }

        /// <summary>
        /// Returns a list of valid data source from current profile (filling invalidSources with error message if something goes wrong)
        /// </summary>
        /// <param name="sources">The valid sources</param>
        /// <param name="invalidSources">A Dictionary of invalid sources where the key of the dictionary is the index of the profileSchema in this profile that was invalid, and the reason why is the value</param>
        /// <returns>true is all sources are valid</returns>
        public bool LoadSources(IList<IAddDataSource> sources, IDictionary<Int32, String> invalidSources, IDataSourceFactory dataSourceFactory = null)
        {
            if (sources == null)
            {
                throw new ArgumentNullException("sources");
            }
            if (invalidSources == null)
            {
                throw new ArgumentNullException("invalidSources");
            }
            // Without a factory, a default DataSourceFactory is used.
            if (dataSourceFactory == null)
            {
                dataSourceFactory = new DataSourceFactory();
            }
            Boolean isSuccess = true;
            for (int i = 0; i < this.Count; i++)
            {
                AddDataProfileSchema profile = this[i];
                IAddDataSource source = null;
                // An exception from LoadSource marks the schema invalid with its message. A null
                // result without an exception is skipped and does not clear isSuccess.
                try
                {
                    source = profile.LoadSource(dataSourceFactory);
                }
                catch (System.Exception ex)
                {
                    invalidSources.Add(i, ex.Message);
                    isSuccess = false;
                    source = null;
                }
                if (source != null)
                {
                    sources.Add(source);
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Read a XML profile file
        /// </summary>
        /// <param name="path">Path to profile file</param>
        /// <param name="allowDuplicate">If false, remove XML data source with same ConnectionId</param>
        public void ReadXml(String path, bool allowDuplicate = false)
        {
            Stream stream = null;
            using (stream = File.OpenRead(path))
            {
                ReadXml(stream, path, allowDuplicate);
            }
        }

        /// <summary>
        /// Read a XML profile file directly from its content
        /// </summary>
        /// <param name="profileName">The profile's name</param>
        /// <param name="content">The XML content</param>
        public void ReadXml(String profileName, String content)
        {
            // The text is encoded as UTF-8, the XML reader's default, before parsing. Entries
            // matching an already loaded schema are always replaced here.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(content);
            using (MemoryStream stream = new MemoryStream(data))
            {
                ReadXml(stream, profileName, false);
            }
        }

        /// <summary>
        /// Write data to profile
        /// </summary>
        /// <param name="path">Path to profile file</param>
        public void WriteXml(String path)
        {
            XElement element = GetAsXMLElement();
            if (element != null)
                element.Save(path);
        }

        /// <summary>
        /// Get a string with the XML document
        /// </summary>
        /// <returns>The XML document</returns>
        public String GetXmlAsString()
        {
            XElement element = GetAsXMLElement();
            String retval = String.Empty;
            using (MemoryStream stream = new MemoryStream())
            {
                if (element != null)
                {
                    element.Save(stream);
                    // need to rewind to read...
                    stream.Seek(0, SeekOrigin.Begin);
                    // Disposing the reader also disposes the memory stream; the outer using
                    // disposing it again is harmless.
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        retval = reader.ReadToEnd();
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Helper to get a string value from [attributeName] of [element]
        /// </summary>
        /// <returns>Specified attribute's value, or null if the specified attribute does not exist</returns>
        private String StringAttribute(XElement element, String attributeName)
        {
            String retVal = null;
            XAttribute attrib = element.Attribute(attributeName);
            if (attrib != null)
                retVal = attrib.Value;

            return retVal;
        }

        /// <summary>
        /// Helper to get a boolean value from [attributeName] of [element]
        /// </summary>
        /// <returns>Specified attribute's value, or false if the specified attribute does not exist</returns>
        private Boolean BooleanAttribute(XElement element, String attributeName)
        {
            Boolean retVal = false;
            XAttribute attrib = element.Attribute(attributeName);
            if (attrib != null)
                retVal = Boolean.Parse(attrib.Value);

            return retVal;
        }

        /// <summary>
        /// Gets the current instance of this object as XML element.
        /// </summary>
        private XElement GetAsXMLElement()
        {
            // Options are written only when true. The reader treats a missing attribute as false,
            // so options round-trip.
            XElement xProfile = new XElement("AddData");

            if (Validate)
                xProfile.Add(new XAttribute("Validate", "true"));

            if (PreviewForExtract)
                xProfile.Add(new XAttribute("PreviewForExtract", "true"));

            if (ClosedSetForFdoFeatureSource)
                xProfile.Add(new XAttribute("ClosedSetForFdoFeatureSource", "true"));

            if (ReinitializeTopology)
                xProfile.Add(new XAttribute("ReinitializeTopology", "true"));

            if (KeepSchematicGeometry)
                xProfile.Add(new XAttribute("KeepSchematicGeometry", "true"));

            foreach (AddDataProfileSchema aProf in this)
            {
                if (aProf != null)
                {
                    // Attach schema id
                    XElement xSchema = null;
                    if (!String.IsNullOrEmpty(aProf.Identifier))
                        xSchema = new XElement("Schema", new XAttribute("ResourceId", aProf.Identifier));
                    else
                        xSchema = new XElement("Schema");

                    // Add schema information 
                    if (aProf.MappingSchema != null)
                    {
                        if (!String.IsNullOrEmpty(aProf.MappingSchema.SourceSchemaName))
                            xSchema.Add(new XAttribute("SourceSchemaName", aProf.MappingSchema.SourceSchemaName));
                        if (!String.IsNullOrEmpty(aProf.MappingSchema.TargetSchemaName))
                            xSchema.Add(new XAttribute("TargetSchemaName", aProf.MappingSchema.TargetSchemaName));
                    }

                    // Add other attribute...
                    if (!String.IsNullOrEmpty(aProf.ProviderName))
                    {
                        String providerName = aProf.ProviderName;
                        // Keeps only the first two dot-separated parts, so "OSGeo.SDF.3.3" is
                        // saved as "OSGeo.SDF". A name with two or fewer parts is written
                        // unchanged.
                        StringCollection tokens = new StringCollection(aProf.ProviderName, ".");
                        if (tokens.Count > 2)
                        {
                            providerName = tokens[0].String + "." + tokens[1].String;
                        }
                        xSchema.Add(new XAttribute("Provider", providerName));
                    }

                    // This value comes back as both the connection string and the connection id on
                    // read, and takes part in duplicate detection.
                    if (!String.IsNullOrEmpty(aProf.SafeConnectionString))
                    {
                        xSchema.Add(new XAttribute("ConnectionString", aProf.SafeConnectionString));
                    }

                    if (!String.IsNullOrEmpty(aProf.DataSource))
                    {
                        xSchema.Add(new XAttribute("DataSource", aProf.DataSource));
                    }

                    // Entries with empty values are dropped. If every value is empty, an empty
                    // ConnectionDictionary element is still written.
                    if (aProf.ConnectionDictionary != null && aProf.ConnectionDictionary.Count > 0)
                    {
                        XElement connDict = new XElement("ConnectionDictionary");
                        foreach (KeyValuePair<String, String> kvParam in aProf.ConnectionDictionary)
                        {
                            // Skip element with empty values...
                            if (!String.IsNullOrEmpty(kvParam.Value))
                                connDict.Add(new XElement("ConnectionParm", new XAttribute("Name", kvParam.Key), new XAttribute("Value", kvParam.Value)));
                        }
                        xSchema.Add(connDict);
                    }

                    if (aProf.CsOverrides != null && aProf.CsOverrides.Count > 0)
                    {
                        XElement csOverrides = new XElement("CsOverrides");
                        foreach (KeyValuePair<String, String> kv in aProf.CsOverrides)
                        {
                            //Skip element with empty values...
                            if (!String.IsNullOrEmpty(kv.Value))
                                csOverrides.Add(new XElement("CsOverride", new XAttribute("SpatialContextName", kv.Key), new XAttribute("CsOverrideCode", kv.Value)));
                        }
                        xSchema.Add(csOverrides);
                    }

                    // A ReverseSchema element is written only for merge-back sources. On read, its
                    // presence alone sets IsMergeBackSource.
                    if (aProf.IsMergeBackSource && aProf.ReverseMappingSchema != null)
                    {
                        // Add reverse mapping class
                        XElement xReverseSchema = new XElement("ReverseSchema",
                            new XAttribute("SourceSchemaName", aProf.ReverseMappingSchema.SourceSchemaName),
                            new XAttribute("TargetSchemaName", aProf.ReverseMappingSchema.TargetSchemaName),
                            new XAttribute("IsDefault", aProf.IsReverseMappingDefault ? "true" : "false"));

                        ClassesToXml(aProf.ReverseMappingSchema, xReverseSchema);

                        xSchema.Add(xReverseSchema);
                    }

                    // Add current mapping class
                    if (aProf.MappingSchema != null)
                        ClassesToXml(aProf.MappingSchema, xSchema);
                    // Schema elements follow the list order, which keeps LoadSources indices
                    // consistent after a round-trip.
                    xProfile.Add(xSchema);
                }
            }
            return xProfile;
        }

        /// <summary>
        /// Classes without a target name are not saved. SourceClassName must be non-null for the
        /// ones that are.
        /// </summary>
        private void ClassesToXml(MappingSchema mappingSchema, XElement schemaNode)
        {
            foreach (MappingClass mappingClass in mappingSchema.MappingClasses)
            {
                if (!String.IsNullOrEmpty(mappingClass.TargetClassName))
                {
                    XElement xml = new XElement("Class", new XAttribute("SourceClassName", mappingClass.SourceClassName), new XAttribute("TargetClassName", mappingClass.TargetClassName));

                    if (mappingClass.Filter != null)
                    {
                        // Stored as text and parsed back with Filter.Parse on read.
                        xml.SetAttributeValue("Filter", mappingClass.Filter.ToString());
                    }

                    foreach (MappingProperty mappingProperty in mappingClass.MappingProperties)
                    {
                        // Do not save empty property mappings
                        if (!String.IsNullOrEmpty(mappingProperty.TargetPropertyName) && (mappingProperty.Expression != null || mappingProperty.TargetExpression == null))
                        {
                            XElement xmlProperty = new XElement("Property");
                            if (mappingProperty.SourcePropertyName != null && mappingProperty.SourcePropertyName.Length > 0)
                            {
                                xmlProperty.SetAttributeValue("SourcePropertyName", mappingProperty.SourcePropertyName);
                            }
                            xmlProperty.SetAttributeValue("TargetPropertyName", mappingProperty.TargetPropertyName);

                            if (mappingProperty.Expression != null)
                            {
                                xmlProperty.SetAttributeValue("Expression", mappingProperty.Expression.ToString());
                            }
                            xml.Add(xmlProperty);
                        }
                    }
                    schemaNode.Add(xml);
                }
            }
        }

        /// <summary>
        /// Read XML from stream
        /// </summary>
        /// <param name="stream">Stream to read XML from</param>
        /// <param name="profileName">Name of profile</param>
        private void ReadXml(Stream stream, String profileName, bool allowDuplicate)
        {
            // Options are overwritten, but schemas are appended to the current list rather than
            // replacing it.
            XElement xProfile = XElement.Load(stream);

            String validateStr = StringAttribute(xProfile, "Validate");
            // Only a case-insensitive "true" sets an option; a missing attribute or any other text
            // gives false.
            if (!String.IsNullOrEmpty(validateStr) && String.Compare(validateStr, "true", true) == 0)
                Validate = true;
            else
                Validate = false;

            String previewStr = StringAttribute(xProfile, "PreviewForExtract");
            if (!String.IsNullOrEmpty(previewStr) && String.Compare(previewStr, "true", true) == 0)
                PreviewForExtract = true;
            else
                PreviewForExtract = false;

            String reinitializeTopologyStr = StringAttribute(xProfile, "ReinitializeTopology");
            if (!String.IsNullOrEmpty(reinitializeTopologyStr) && String.Compare(reinitializeTopologyStr, "true", true) == 0)
                ReinitializeTopology = true;
            else
                ReinitializeTopology = false;

            String keepSchematicGeometry = StringAttribute(xProfile, "KeepSchematicGeometry");
            // String.Compare(null, "true") is negative, so a missing attribute still yields false
            // here.
            if (!String.IsNullOrEmpty(keepSchematicGeometry) & String.Compare(keepSchematicGeometry, "true", true) == 0)
                KeepSchematicGeometry = true;
            else
                KeepSchematicGeometry = false;


            String closedSetForFdoFeatureSource = StringAttribute(xProfile, "ClosedSetForFdoFeatureSource");
            if (!String.IsNullOrEmpty(closedSetForFdoFeatureSource) && String.Compare(closedSetForFdoFeatureSource, "true", true) == 0)
                ClosedSetForFdoFeatureSource = true;
            else
                ClosedSetForFdoFeatureSource = false;

            if (xProfile.HasElements)
            {
                // Every child element is read as a schema, whatever its name.
                foreach (XElement xSchema in xProfile.Elements())
                {
                    // Read for each element
                    // connectionString, ResourceId, provider, DataSource, SourceSchemaName, TargetSchemaName
                    String connectionString = StringAttribute(xSchema, "ConnectionString");
                    String resourceId = StringAttribute(xSchema, "ResourceId");
                    String providerName = StringAttribute(xSchema, "Provider");
                    String dataSource = StringAttribute(xSchema, "DataSource");
                    Boolean isMergeBack = false;
                    MappingSchema mappingSchema = new MappingSchema();
                    MappingSchema reverseSchema = null;
                    Boolean reverseMappingDefault = true;
                    mappingSchema.SourceSchemaName = StringAttribute(xSchema, "SourceSchemaName");
                    mappingSchema.TargetSchemaName = StringAttribute(xSchema, "TargetSchemaName");
                    HashMap<String, String> connParams = new HashMap<string, string>();

                    XElement xConnParams = xSchema.Element("ConnectionDictionary");
                    if (xConnParams != null)
                    {
                        foreach (XElement xCurParm in xConnParams.Elements())
                        {
                            // Both Name and Value attributes are required; a missing one throws
                            // and stops the read.
                            connParams.Add(xCurParm.Attribute("Name").Value, xCurParm.Attribute("Value").Value);
                        }
                    }

                    // BUILD CS Override dictionary
                    HashMap<String, String> csOverrides = new HashMap<string, string>();
                    XElement xCsOverrides = xSchema.Element("CsOverrides");
                    if (xCsOverrides != null)
                    {
                        foreach (XElement xCurCsOverride in xCsOverrides.Elements())
                        {
                            csOverrides.Add(xCurCsOverride.Attribute("SpatialContextName").Value,
                                            xCurCsOverride.Attribute("CsOverrideCode").Value);
                        }
                    }

                    // Load reverse mapping info...
                    XElement xReverseSchema = xSchema.Element("ReverseSchema");
                    if (xReverseSchema != null)
                    {
                        // Read reverse mapping schema...
                        reverseSchema = new MappingSchema();
                        reverseSchema.SourceSchemaName = xReverseSchema.Attribute("SourceSchemaName").Value;
                        reverseSchema.TargetSchemaName = xReverseSchema.Attribute("TargetSchemaName").Value;
                        String defaultReverseMappingAttrStr = StringAttribute(xReverseSchema, "IsDefault");
                        // Unlike the profile options, IsDefault is true unless the attribute is
                        // explicitly "false".
                        if (!String.IsNullOrEmpty(defaultReverseMappingAttrStr) && String.Compare(defaultReverseMappingAttrStr, "false", true) == 0)
                            reverseMappingDefault = false;
                        else
                            reverseMappingDefault = true;
                        // Only the direct Class children of ReverseSchema are read here, so
                        // reverse classes never mix into the forward mapping.
                        XmlToClasses(xReverseSchema, reverseSchema);
                        isMergeBack = true;
                    }
                    XmlToClasses(xSchema, mappingSchema);

                    // Remove duplicate connectionIds
                    if (!allowDuplicate)
                    {
                        // A match needs the same profile name, connection id and source and target
                        // schema names, compared case-sensitively. Only the first match is
                        // removed, and the replacement is appended at the end. Existing entries
                        // must have a MappingSchema.
                        foreach (AddDataProfileSchema aData in this)
                        {
                            if (aData != null && String.Compare(aData.ProfileName, profileName) == 0 && String.Compare(aData.ConnectionId, connectionString) == 0
                                && String.Compare(aData.MappingSchema.SourceSchemaName, mappingSchema.SourceSchemaName) == 0 && String.Compare(aData.MappingSchema.TargetSchemaName, mappingSchema.TargetSchemaName) == 0)
                            {
                                Remove(aData);
                                // Breaking right after Remove keeps the foreach from continuing
                                // over the modified list, which would throw.
                                break;
                            }
                        }
                    }


                    AddDataProfileSchema schemaData = new AddDataProfileSchema(profileName, connectionString, mappingSchema, csOverrides, connectionString);
                    schemaData.Identifier = resourceId;
                    schemaData.ProviderName = providerName;
                    schemaData.DataSource = dataSource;
                    schemaData.ReverseMappingSchema = reverseSchema;
                    schemaData.IsReverseMappingDefault = reverseMappingDefault;
                    schemaData.IsMergeBackSource = isMergeBack;

                    foreach (KeyValuePair<String, String> kvParam in connParams)
                    {
                        schemaData.ConnectionDictionary.Add(kvParam.Key, kvParam.Value);
                    }

                    this.Add(schemaData);

                }
            } // Else ignore since there's nothing to exchange...
        }

        private void XmlToClasses(XElement xSchema, MappingSchema schema)
        {
            foreach (XElement xClass in xSchema.Elements("Class"))
            {
                MappingClass mappingClass = new MappingClass();

                mappingClass.SourceClassName = xClass.Attribute("SourceClassName").Value;
                mappingClass.TargetClassName = xClass.Attribute("TargetClassName").Value;
                XAttribute filterAttr = xClass.Attribute("Filter");
                if (filterAttr != null)
                {
                    try
                    {
                        // An unparsable filter is dropped, and the class then loads without a
                        // filter.
                        mappingClass.Filter = Filter.Parse(filterAttr.Value);
                    }
                    catch
                    {
                        mappingClass.Filter = null;
                    }
                }

                // Every child of Class is read as a property, and each one must have
                // TargetPropertyName.
                foreach (XElement xProp in xClass.Elements())
                {
                    MappingProperty mappingProperty = new MappingProperty();

                    XAttribute sourcePropAttr = xProp.Attribute("SourcePropertyName");
                    if (sourcePropAttr != null)
                    {
                        mappingProperty.SourcePropertyName = sourcePropAttr.Value;
                    }
                    mappingProperty.TargetPropertyName = xProp.Attribute("TargetPropertyName").Value;
                    XAttribute exprAttr = xProp.Attribute("Expression");
                    if (exprAttr != null)
                    {
                        // Not caught: an unparsable expression aborts the whole read, leaving any
                        // schemas already appended in the list.
                        mappingProperty.Expression = Expression.Parse(exprAttr.Value);
                    }
                    mappingClass.MappingProperties.Add(mappingProperty);
                }
                schema.MappingClasses.Add(mappingClass);
            }
        }

        #endregion

        #endregion
    }
}
