/*
 * Exercises the add-data sources that read from the map: feature sources registered with the map's
 * feature service, drawing files, and sources rebuilt from saved profiles by the factory and by
 * the manager's profile loading. Each test gets a fresh document from the shared host fixture in
 * its constructor. MapSource creates a SQLite file of pipes, registers it as a library feature
 * source and records its resource id, while every source or clone a test opens is collected in a
 * list. Dispose closes the collected sources first and then unregisters every recorded resource,
 * so registrations do not leak into later tests of the Host collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Gis.Map.Platform;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Map.IM.Exchange.AddData.Context;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Map.IM.Forms;
using OSGeo.FDO.Connections;
using OSGeo.MapGuide;
using Xunit;
using static Autodesk.Map.IM.Exchange.AddData.Tests.HostFixture;

namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    /// <summary>
    /// The map's feature sources, drawings, and the sources made from profiles.
    /// </summary>
    [Collection("Host")]
    public class SourceTests : IDisposable
    {
        /// <summary>
        /// The target model: each test's document has this WA_PIPE table, the only class that
        /// Mapping writes into.
        /// </summary>
        private const string ModelSql = "CREATE TABLE WA_PIPE (FID INTEGER PRIMARY KEY, NAME VARCHAR(40), GEOM LINESTRING);";

        /// <summary>
        /// Two pipes, one with a line geometry given as WKB and one with a NULL geometry; the tests
        /// that expect rows P1 and P2 rely on both being copied.
        /// </summary>
        private static readonly string PipesSql =
            "CREATE TABLE PIPES (ID INTEGER PRIMARY KEY, LABEL TEXT, GEOM LINESTRING);" +
            "INSERT INTO PIPES (LABEL, GEOM) VALUES ('P1', " + Wkb("LINESTRING (0 0, 1 1)") + "), ('P2', NULL);";

        // A drawing here: a SQLite file with a table per layer.
        private static readonly string DrawingSql =
            "CREATE TABLE ROADS (ID INTEGER PRIMARY KEY, LABEL TEXT, GEOM LINESTRING);" +
            "INSERT INTO ROADS (LABEL, GEOM) VALUES ('R1', " + Wkb("LINESTRING (0 0, 5 0)") + ");" +
            "CREATE TABLE PIPES (ID INTEGER PRIMARY KEY, LABEL TEXT, GEOM LINESTRING);";

        /// <summary>
        /// Shared by every test class in the Host collection, so it outlives this instance.
        /// </summary>
        private readonly HostFixture host;

        // The plug-in runs in the active document, as the host loads it.
        private readonly Document document;

        /// <summary>
        /// Sources and clones a test creates; Dispose closes each one in the order it was added.
        /// </summary>
        private readonly List<IDisposable> opened = new List<IDisposable>();

        /// <summary>
        /// Resource ids registered by MapSource, unregistered in Dispose only after the sources are
        /// closed.
        /// </summary>
        private readonly List<string> registered = new List<string>();

        /// <summary>
        /// xUnit injects the collection fixture, so every test in the class works against the same
        /// host.
        /// </summary>
        public SourceTests(HostFixture host)
        {
            this.host = host;
            // Each test instance opens its own document over a new WA_PIPE model, so rows written
            // by one test are not seen by another.
            this.document = host.OpenDocument(ModelSql);
        }

        [Fact]
        public void ImportFdoConnectionContext_ListsTheMapsOpenSourcesButNotOpenDocuments()
        {
            // Three registered sources; closing the third one's connection makes it a source that
            // is registered but no longer open.
            MgResourceIdentifier first = this.MapSource(), second = this.MapSource(), closed = this.MapSource();
            Service().GetFdoConnection(closed).Close();

            var context = new ImportFdoConnectionContext();

            string[] listed = context.ConnectionSources.Select(c => c.Identifier.ToString()).ToArray();
            Assert.Contains(first.ToString(), listed);
            Assert.Contains(second.ToString(), listed);
            Assert.DoesNotContain(closed.ToString(), listed);
            // The document's own feature source is left out even though its connection is open.
            Assert.DoesNotContain(this.document.Connection.FeatureSource.ToString(), listed);
            ImportFdoConnectionContext.ConnectionInformation info = context.ConnectionSources.Single(c => c.Identifier.ToString() == second.ToString());
            Assert.Equal(second.Name, info.Name);
            // Nothing is selected until an entry's IsSelected is set; setting it on one entry
            // makes SelectedConnectionSources yield exactly that identifier.
            Assert.Empty(context.SelectedConnectionSources);
            info.IsSelected = true;
            Assert.Equal(new[] { second.ToString() }, context.SelectedConnectionSources.Select(i => i.ToString()));
        }

        [Fact]
        public void FdoFeatureSource_FromIdentifier_DescribesTheSourceClonesAndSavesItsIdentifier()
        {
            MgResourceIdentifier identifier = this.MapSource();

            // Setting only the identifier is enough: the provider, the schema list and the saved
            // profile all come from the registered resource.
            var source = new FdoFeatureSource { Identifier = identifier, SchemaMapping = Mapping() };

            Assert.Equal("OSGeo.SQLite", source.ConnectionInfo.ProviderName);
            Assert.Contains("PIPES", source.GetSchemaList()["Default"].Classes.Select(c => c.Name));
            Assert.Equal(identifier.ToString(), source.GetProfile().Identifier);
            // The clone shares the identifier and connection info instances instead of copying
            // them.
            var clone = (FdoFeatureSource)source.Clone();
            Assert.Same(identifier, clone.Identifier);
            Assert.Same(source.ConnectionInfo, clone.ConnectionInfo);
        }

        // The identifier is checked against the connection string when both are given; without an
        // identifier the source is found by its connection string.
        [Theory]
        [InlineData(true, true)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        [InlineData(false, false)]
        public void FdoFeatureSource_FromProfile_ByIdentifierOrConnectionString(bool byIdentifier, bool sameFile)
        {
            string path;
            MgResourceIdentifier identifier = this.MapSource(out path);
            // With sameFile false the connection string names a different new file; with
            // byIdentifier false the identifier is null, so the source can only be found by its
            // connection string.
            var profile = new AddDataProfileSchema("map", null, Mapping())
            {
                Identifier = byIdentifier ? identifier.ToString() : null,
                SafeConnectionString = "File=" + (sameFile ? path : this.host.CreateFile(PipesSql)),
            };

            FdoFeatureSource source = null;
            // Record.Exception captures a constructor failure instead of failing the test, so both
            // outcomes can be checked.
            System.Exception thrown = Record.Exception(() => source = new FdoFeatureSource(profile));

            // A connection string for another file fails either way: with an identifier it does
            // not match it, and without one no registered source has that file.
            if (!sameFile)
            {
                Assert.IsType<AddDataException>(thrown);
                Assert.Equal(Text("FDOConnectionNotValid"), thrown.Message);
                return;
            }

            Assert.Null(thrown);
            // On success the identifier and the description come from the registered resource,
            // however it was found, and the profile's mapping schema instance is kept.
            Assert.Equal(identifier.ToString(), source.Identifier.ToString());
            Assert.Equal(identifier.Name, source.Description);
            Assert.Same(profile.MappingSchema, source.SchemaMapping);
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 4128)]
        public void Exchange_FromAMapFeatureSource_CopiesItsFeaturesWithTheClosedSetOptions(bool closedSet, int options)
        {
            var source = new FdoFeatureSource { Identifier = this.MapSource(), SchemaMapping = Mapping() };
            AddDataManager manager = Manager(source);
            manager.ClosedSetForFdoFeatureSource = closedSet;

            // Both pipes reach WA_PIPE whatever the closed-set setting; only the options the
            // source reports differ.
            Assert.True(manager.Exchange());

            Assert.Equal(new object[] { "P1", "P2" }, Rows(this.document, "SELECT NAME FROM WA_PIPE ORDER BY NAME"));
            // The expected value comes from InlineData and must match for both exchange and merge
            // options.
            Assert.Equal(options, source.GetExchangeOptions());
            Assert.Equal(options, source.GetMergeOptions());
        }

        [Fact]
        public void Extract_FromAMapFeatureSource_RecordsTheExtractedFeatures()
        {
            // IsMergeBackSource makes the source take part in Extract, which copies the rows and
            // records what it copied.
            var source = new FdoFeatureSource { Identifier = this.MapSource(), SchemaMapping = Mapping(), IsMergeBackSource = true };
            AddDataManager manager = Manager(source);

            Assert.True(manager.Extract());

            Assert.Equal(new object[] { "P1", "P2" }, Rows(this.document, "SELECT NAME FROM WA_PIPE ORDER BY NAME"));
            // Two extracted features, one per pipe, P2 included even though its geometry is NULL.
            Assert.Equal(2, Count(manager.ExtractedFeatures));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DwgFileSource_FromProfile_ByTypeNameOrByProbing(bool byTypeName)
        {
            // A SQLite file with the .dwg extension serves as a drawing whose layers are ROADS and
            // PIPES.
            string path = this.host.CreateFile(DrawingSql, ".dwg");
            var profile = new AddDataProfileSchema("drawing", null, Mapping())
            {
                SafeConnectionString = "File=" + path + ";ReadOnly=TRUE",
                DataSource = byTypeName ? typeof(DwgFileSource).FullName : null,
            };

            // With DataSource naming the type the factory builds that type; with it null the
            // factory has to probe the types until one accepts the file.
            var source = Assert.IsType<DwgFileSource>(new DataSourceFactory().CreateDataSource(profile));
            this.opened.Add(source);

            Assert.Equal(path, source.FilePath);
            // Only the provider prefix is checked, so any provider name that begins with it
            // passes.
            Assert.StartsWith("Autodesk.DesignService", source.CreateOpenSourceConnection().ConnectionInfo.ProviderName);
            Assert.Same(profile.MappingSchema, source.SchemaMapping);
        }

        [Fact]
        public void DwgFileSource_ServesItsLayersSavesItsProviderAndClonesWithItsOwnConnection()
        {
            var source = new DwgFileSource();
            this.opened.Add(source);
            // ValidateAndInitialize takes the file and provider name and returns whether the
            // source accepted them; the layers then come from the file's tables in their order.
            Assert.True(source.ValidateAndInitialize(this.host.CreateFile(DrawingSql, ".dwg"), "Autodesk.DesignService"));
            source.SchemaMapping = Mapping();

            Assert.Equal(new[] { "ROADS", "PIPES" }, source.GetSchemaList()["Default"].Classes.Select(c => c.Name));
            Assert.Equal("Autodesk.DesignService", source.GetProfile().ProviderName);
            var clone = (DwgFileSource)source.Clone();
            this.opened.Add(clone);
            IConnection connection = clone.CreateOpenSourceConnection();
            // The clone opens its own connection, a different object from the original's, and
            // returns it already open.
            Assert.NotSame(source.CreateOpenSourceConnection(), connection);
            Assert.Equal(ConnectionState.ConnectionState_Open, connection.ConnectionState);
            Assert.Equal(source.FilePath, clone.FilePath);
        }

        // Types are probed in the factory's order: the drawing source declines a SQLite file, and of
        // the two that accept a map source's file the first one wins.
        [Theory]
        [InlineData(typeof(GisFileSource), typeof(FdoFeatureSource))]
        [InlineData(typeof(FdoFeatureSource), typeof(GisFileSource))]
        public void DataSourceFactory_Probing_GivesTheFirstTypeWhoseCreateAccepts(Type first, Type second)
        {
            string path;
            this.MapSource(out path);
            var profile = new AddDataProfileSchema("file", null, Mapping()) { SafeConnectionString = "File=" + path };

            // The drawing type comes first and declines the SQLite file, so the result is decided
            // by which of the two map-file types is listed next.
            IAddDataSource source = new DataSourceFactory(new[] { typeof(DwgFileSource), first, second }, true).CreateDataSource(profile);
            this.opened.Add(source);

            Assert.IsType(first, source);
        }

        [Theory]
        [InlineData("Autodesk.Map.IM.Exchange.AddData.AddDataSourceBase", null, "DataSourceNoConstructor")]
        [InlineData("No.Such.Source", null, "DataSourceUnknownClass")]
        [InlineData(null, "Library://Data/Missing.FeatureSource", "FDOConnectionNotValid")]
        public void DataSourceFactory_Errors(string dataSource, string identifier, string error)
        {
            var profile = new AddDataProfileSchema("bad", null, Mapping()) { DataSource = dataSource, Identifier = identifier };

            var thrown = Assert.Throws<AddDataException>(() => new DataSourceFactory().CreateDataSource(profile));

            // Text(error) is formatted with the data source name, so the expected message follows
            // whatever placeholder that resource text has.
            Assert.Equal(string.Format(Text(error), dataSource), thrown.Message);
        }

        // The first entry goes to the source the manager has; the others are created by their
        // type, and the one whose file is gone is reported under its index in the saved profile.
        [Fact]
        public void LoadProfile_CreatesEverySourceTypeFromOneSavedProfile()
        {
            // A file that exists only while the profile is written; it is deleted before loading
            // so that its entry fails.
            string gone = this.host.CreateFile(PipesSql);
            var gisFile = this.host.GisFile(PipesSql);
            var drawing = new DwgFileSource();
            Assert.True(drawing.ValidateAndInitialize(this.host.CreateFile(DrawingSql, ".dwg"), "Autodesk.DesignService"));
            var map = new FdoFeatureSource { Identifier = this.MapSource() };
            var model = new TopobaseSource(this.host.OpenDatabase(PipesSql));
            var missing = new GisFileSource();
            Assert.True(missing.ValidateAndInitialize(gone));
            // One source of each type, the missing one last so its entry lands at index 4 of the
            // saved profile.
            var sources = new IAddDataSource[] { gisFile, drawing, map, model, missing };
            this.opened.AddRange(sources);
            foreach (IAddDataSource source in sources)
            {
                // The model source maps from IndustryModelSchema, all the others from Default.
                source.SchemaMapping = Mapping(source == model ? "IndustryModelSchema" : "Default");
            }
            // The XML is taken while every file still exists; the missing source is disposed
            // before its file is deleted so the delete is not blocked.
            string xml = Manager(sources).GetProfile().GetXmlAsString();
            missing.Dispose();
            File.Delete(gone);
            var saved = new AddDataProfile();
            saved.ReadXml("saved", xml);
            // The manager starts with a clone of the GIS file source, which takes the first entry
            // instead of a new source being created for it.
            AddDataManager manager = Manager((IAddDataSource)gisFile.Clone());
            var invalid = new Dictionary<int, string>();

            // Entries that cannot be loaded go into invalid keyed by their saved index; the four
            // that load keep the saved order.
            manager.LoadProfile(saved, true, invalid);

            this.opened.AddRange(manager.DataSources);
            Assert.Equal(new[] { typeof(GisFileSource), typeof(DwgFileSource), typeof(FdoFeatureSource), typeof(TopobaseSource) }, manager.DataSources.Select(s => s.GetType()));
            Assert.All(manager.DataSources, s => Assert.NotNull(s.SchemaMapping));
            Assert.Equal(map.Identifier.ToString(), ((FdoFeatureSource)manager.DataSources[2]).Identifier.ToString());
            Assert.Equal(new[] { 4 }, invalid.Keys);
        }

        [Fact]
        public void LoadProfile_GivesAnEntryToTheMapSourceWithItsIdentifierAndCreatesNothing()
        {
            MgResourceIdentifier identifier = this.MapSource();
            // The single entry carries the identifier of the source the manager already has, under
            // another name.
            var profile = new AddDataProfile { new AddDataProfileSchema("map", "other", Mapping()) { Identifier = identifier.ToString() } };
            var source = new FdoFeatureSource { Identifier = identifier };
            AddDataManager manager = Manager(source);

            // The entry is matched to the existing source by identifier, so no second source is
            // created and the entry's mapping schema instance is handed to it.
            manager.LoadProfile(profile, true);

            Assert.Same(source, Assert.Single(manager.DataSources));
            Assert.Same(profile[0].MappingSchema, source.SchemaMapping);
        }

        [Fact]
        public void LoadSources_ByDelegate_KeepsTheSourcesAndReportsTheRefusedEntriesByIndex()
        {
            var profile = new AddDataProfile();
            profile.AddRange(new[] { "a", "b", "c" }.Select(name => new AddDataProfileSchema(name, name, Mapping())));
            var sources = new List<IAddDataSource>();
            var invalid = new Dictionary<int, string>();

            // The delegate returns a source, or null with a reason through its out parameter; a
            // refused entry is recorded under its index and the later entries still load.
            bool loaded = profile.LoadSources((AddDataProfileSchema schema, out string error) =>
            {
                error = schema.ProfileName == "b" ? "no b" : null;
                return error == null ? new GisFileSource { Description = schema.ProfileName } : null;
            }, sources, invalid);

            // LoadSources reports false as soon as any entry was refused.
            Assert.False(loaded);
            Assert.Equal(new[] { "a", "c" }, sources.Select(s => s.Description));
            Assert.Equal(new Dictionary<int, string> { { 1, "no b" } }, invalid);
        }

        public void Dispose()
        {
            // Sources are closed before their feature sources are unregistered.
            foreach (IDisposable source in this.opened)
            {
                source.Dispose();
            }
            foreach (string resourceId in this.registered)
            {
                AcMapFeatureService.UnregisterFeatureSource(resourceId);
            }
        }

        // A map feature source over a new SQLite file of pipes, registered as the host does.
        private MgResourceIdentifier MapSource()
        {
            string path;
            return this.MapSource(out path);
        }

        private MgResourceIdentifier MapSource(out string path)
        {
            path = this.host.CreateFile(PipesSql);
            // The id is built from the new file's name, so every call gets its own library path.
            string resourceId = "Library://Data/" + Path.GetFileNameWithoutExtension(path) + ".FeatureSource";
            // Recorded before registering, so Dispose tries to unregister it even if registration
            // throws.
            this.registered.Add(resourceId);
            return AcMapFeatureService.RegisterFeatureSource(resourceId, "OSGeo.SQLite", "File=" + path);
        }

        private static AcMapFeatureService Service()
        {
            // The factory returns the general service type; the cast gives access to
            // GetFdoConnection.
            return (AcMapFeatureService)AcMapServiceFactory.GetService(MgServiceType.FeatureService);
        }

        // PIPES' labels go to WA_PIPE's names.
        private static MappingSchema Mapping(string sourceSchema = "Default")
        {
            // One class mapping: PIPES rows to WA_PIPE, with LABEL written into NAME.
            return MapSchema(sourceSchema, MapClass("PIPES", "WA_PIPE", null, P("NAME", "LABEL")));
        }
    }
}
