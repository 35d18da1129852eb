using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Map.IM.Collections.Generic;
using JetBrains.Annotations;
using Properties = Autodesk.Map.IM.Exchange.AddData.Properties;

namespace Autodesk.Map.IM.Exchange.AddData.Framework
{
    /// <summary>
    /// This class describes a profile for use with Add Data Interoperability:
    /// its connection, mapping schemas and coordinate system overrides.
    /// </summary>
    public class AddDataProfileSchema
    {
        /// <summary>
        /// Starts as true, so a new profile is the default merge selection until a caller clears
        /// it.
        /// </summary>
        private bool _isReverseMappingDefault = true;



        #region Constructors


        /// <summary>
        /// Initializes a new instance of the <see cref="AddDataProfileSchema"/> class.
        /// </summary>
        public AddDataProfileSchema(string profileName, string connectionId, MappingSchema schema, HashMap<string, string> csOverrides = null, string safeConnectionString = null)
        {
            ConnectionId = connectionId;
            MappingSchema = schema;
            ProfileName = profileName;
            // This map is always created empty here, so it is never null after construction, even
            // though the property allows null.
            ConnectionDictionary = new HashMap<string, string>();
            // This stays null when no overrides are passed, so readers must check for null before
            // looking anything up.
            CsOverrides = csOverrides;
            SafeConnectionString = safeConnectionString;
        }

        #endregion

        #region Properties

        public string ProfileName { get; private set; }
        public MappingSchema MappingSchema { get; private set; }

        /// <summary>
        /// Gets or sets the reverse mapping schema.
        /// </summary>
        public MappingSchema ReverseMappingSchema { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is the default selection when merging.
        /// </summary>
        public bool IsReverseMappingDefault
        {
            get { return _isReverseMappingDefault; }
            set { _isReverseMappingDefault = value; }
        }

        public string ConnectionId { get; private set; }
        [CanBeNull]
        public HashMap<string, string> ConnectionDictionary { get; private set; }
        [CanBeNull]
        public HashMap<string, string> CsOverrides { get; private set; }
        public string SafeConnectionString { get; set; }
        public string ProviderName { get; set; }
        [CanBeNull]
        public string Identifier { get; set; }
        public string DataSource { get; set; }
        public bool IsMergeBackSource { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// The LoadSource method will return the IAddDataSource associated
        /// with this schema. If the optional factory is not specified, the default AddData factory is used.
        /// </summary>
        public IAddDataSource LoadSource(IDataSourceFactory dataSourceFactory = null)
        {
            // With no factory given, each call builds a new DataSourceFactory.
            if (dataSourceFactory == null)
            {
                dataSourceFactory = new DataSourceFactory();
            }
            // The whole profile goes to the factory, so set any properties it reads before calling
            // this.
            IAddDataSource source = dataSourceFactory.CreateDataSource(this);
            // A null source becomes an AddDataException, so this method never returns null.
            if (source == null)
            {
                throw new AddDataException(string.Format(Properties.Resources.DataSourceLoadFailed));
            }
            return source;
        }


        #endregion
    }
}
