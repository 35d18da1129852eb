/*
 * Builds a model database in SQL with classes for several prefixes, a domain table, a model-name
 * table, a view and classes meant to stay hidden. Target and source copies differ only in their
 * material rows, and the source also has pipes. The target is opened as the host's document and
 * read through CurrentTBDatabaseTarget. The source is opened as a separate TBConnection and
 * wrapped in TopobaseSource, which is disposed or closed by each test. The checks cover model
 * grouping by prefix, hiding rules, domains and model names, the range-table expression built from
 * the two domains, and an exchange that applies it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.Forms;
using OSGeo.FDO.Schema;
using Xunit;
using static Autodesk.Map.IM.Exchange.AddData.Tests.HostFixture;

namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    /// <summary>
    /// The industry-model database as target and as source: data models, domains, model names,
    /// range tables between two databases, and TopobaseSource.
    /// </summary>
    [Collection("Host")]
    public class IndustryModelTests
    {
        // A model file: a class per prefix, a domain, a model class, and the classes that stay hidden.
        private static readonly string ModelSql = SystemSql(4326) +
            "CREATE TABLE WA_MATERIAL_TBL (ID INTEGER PRIMARY KEY, VALUE VARCHAR(40), ACTIVE INTEGER);" +
            "CREATE TABLE WA_PIPE (FID INTEGER PRIMARY KEY, NAME VARCHAR(40), MATERIAL INTEGER REFERENCES WA_MATERIAL_TBL (ID), FID_VALVE INTEGER, GEOM LINESTRING);" +
            "CREATE TABLE WA_PIPE_MODEL (ID INTEGER PRIMARY KEY, MODEL_NAME VARCHAR(40));" +
            "INSERT INTO WA_PIPE_MODEL (MODEL_NAME) VALUES ('Standard'), ('Custom');" +
            "CREATE TABLE EL_CABLE (FID INTEGER PRIMARY KEY, NAME TEXT, GEOM LINESTRING);" +
            "CREATE TABLE WW_MANHOLE (FID INTEGER PRIMARY KEY, GEOM POINT);" +
            "CREATE TABLE GA_VALVE (FID INTEGER PRIMARY KEY, GEOM POINT);" +
            "CREATE TABLE LM_PARCEL (FID INTEGER PRIMARY KEY, GEOM POLYGON);" +
            "CREATE TABLE TB_SUR_POINT (FID INTEGER PRIMARY KEY, GEOM POINT);" +
            "CREATE TABLE EL_DUCT_DUCT (FID INTEGER PRIMARY KEY);" +
            "CREATE VIEW WA_PIPE_VIEW AS SELECT FID, NAME FROM WA_PIPE;";

        // The target's materials, matched by name (without case) against the source's.
        private static readonly string TargetSql = ModelSql +
            "INSERT INTO WA_MATERIAL_TBL VALUES (10, 'pvc', 1), (20, 'STEEL', 1), (30, 'Cast iron', NULL), (40, 'Lead', 0);";

        // The source's materials: Cast iron is inactive, Copper has no match.
        private static readonly string SourceSql = ModelSql +
            "INSERT INTO WA_MATERIAL_TBL VALUES (1, 'Steel', 1), (2, 'PVC', 1), (3, 'Cast iron', 0), (4, 'Copper', 1);" +
            "INSERT INTO WA_PIPE (NAME, MATERIAL, GEOM) VALUES " +
            "('A', 1, " + Wkb("LINESTRING (0 0, 1 1)") + "), ('B', 2, " + Wkb("LINESTRING (1 1, 2 0)") + ")," +
            "('C', 3, " + Wkb("LINESTRING (2 0, 3 3)") + "), ('D', 4, NULL);";

        /// <summary>
        /// The expression GetRangeTableExpression builds from the two material tables: source Steel
        /// 1 maps to target STEEL 20, and PVC 2 maps to pvc 10. Cast iron 3 and Copper 4 get no
        /// pair, and the last argument, NULL, is the default.
        /// </summary>
        private const string RangeTable = "RangeTable(ToDouble(MATERIAL),ToDouble('1'),ToDouble('20'),ToDouble('2'),ToDouble('10'),NULL)";

        private readonly HostFixture host;

        public IndustryModelTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void DataModels_GroupTheVisibleClassesByPrefix()
        {
            // The model of the open document is what CurrentTBDatabaseTarget reads.
            this.host.OpenDocument(TargetSql);

            TBDataModelCollection models = new CurrentTBDatabaseTarget().DataModels;

            // There is one model per prefix in use (EL, GA, WW, WA), plus Other, which holds
            // LM_PARCEL, plus AllModels.
            Assert.Equal(new[] { "AllModels", "Electric", "Gas", "Other", "WasteWater", "Water" }, models.DataModels.Values.Select(m => m.DataModelFdoName).OrderBy(n => n));
            // AllModels holds only the visible feature classes: the domain table, the model table,
            // the view, TB_SUR_POINT and EL_DUCT_DUCT are absent.
            Assert.Equal(new[] { "EL_CABLE", "GA_VALVE", "LM_PARCEL", "WA_PIPE", "WW_MANHOLE" }, models.GetDataModelByFdoName("AllModels").FeatureClasses.Keys.OrderBy(n => n));
            TBDataModel water = models.GetDataModelByFdoName("Water");
            Assert.Same(water, models.GetDataModelByDescription(water.DataModelName));
            Assert.Equal(new[] { "WA_PIPE" }, water.FeatureClasses.Keys);
            // The plain list leaves out FID_VALVE and the FID key, while the WithFid list keeps
            // FID_VALVE.
            Assert.Equal(new[] { "NAME", "MATERIAL", "GEOM" }, Properties(models.FdoSchemaList, "Water", "WA_PIPE"));
            Assert.Equal(new[] { "NAME", "MATERIAL", "FID_VALVE", "GEOM" }, Properties(models.FdoSchemaListWithFid, "Water", "WA_PIPE"));
            // There is one schema for each of the six models.
            Assert.Equal(6, models.FdoSchemaList.Count);
            // The all-in-one schema still contains the domain table that the models hide.
            Assert.True(models.FdoSchemaAllInOne.Classes.Contains("WA_MATERIAL_TBL"));
        }

        // With one model beside All Models, the schema list keeps just one of the two: the single
        // model, or All Models when the one model is All Others.
        [Theory]
        [InlineData("WA_PIPE", "Water")]
        [InlineData("LM_PARCEL", "AllModels")]
        public void FdoSchemaList_OfOneModelHoldsOneSchema(string className, string schemaName)
        {
            this.host.OpenDocument("CREATE TABLE " + className + " (FID INTEGER PRIMARY KEY, NAME TEXT);");

            TBDataModelCollection models = new CurrentTBDatabaseTarget().DataModels;

            Assert.Equal(new[] { schemaName }, models.FdoSchemaList.Select(s => s.Name));
        }

        // A hidden prefix of TopobaseSchemaHelper (TB_, which also hides the Survey model's TB_SUR_
        // classes), its postfix and relation names, model classes and views are hidden both in the
        // target's data models and in a TopobaseSource's schema.
        [Theory]
        [InlineData("WA_PIPE", true)]
        [InlineData("TB_SUR_POINT", false)]
        [InlineData("EL_DUCT_DUCT", false)]
        [InlineData("WA_MATERIAL_TBL", false)]
        [InlineData("WA_PIPE_MODEL", false)]
        [InlineData("WA_PIPE_VIEW", false)]
        public void HiddenClasses_AreLeftOutOfModelsAndSourceSchema(string className, bool visible)
        {
            this.host.OpenDocument(TargetSql);
            TBDataModelCollection models = new CurrentTBDatabaseTarget().DataModels;
            // The source opens its own copy of the model, with its own rows, and is disposed by
            // the using block.
            using (var source = new TopobaseSource(this.host.OpenDatabase(SourceSql)))
            {
                Assert.Equal(visible, models.GetDataModelByFdoName("AllModels").FeatureClasses.ContainsKey(className));
                // A TopobaseSource exposes its classes under the schema name IndustryModelSchema.
                Assert.Equal(visible, source.GetSchemaList()["IndustryModelSchema"].Classes.Contains(className));
            }
        }

        [Fact]
        public void Target_GivesAttributeDomainsAndModelNames()
        {
            this.host.OpenDocument(TargetSql);
            var target = new CurrentTBDatabaseTarget();

            Domain domain = target.GetAttributeValueDomain("WA_PIPE", "MATERIAL");

            // Entries follow the target's rows. Cast iron's NULL ACTIVE is read as active, and
            // only Lead's 0 is inactive.
            Assert.Equal(new[] { "10 pvc True", "20 STEEL True", "30 Cast iron True", "40 Lead False" }, domain.Entries.Select(e => e.ID + " " + e.Value + " " + e.Active));
            // NAME has no domain table behind it, so the lookup gives null.
            Assert.Null(target.GetAttributeValueDomain("WA_PIPE", "NAME"));
            // Model names come from WA_PIPE_MODEL in row order. EL_CABLE has no model table, so it
            // gives null.
            Assert.Equal(new[] { "Standard", "Custom" }, target.GetModelNames("WA_PIPE"));
            Assert.Null(target.GetModelNames("EL_CABLE"));
        }

        [Fact]
        public void RangeTable_MatchesTwoDatabasesDomainsByName()
        {
            Document document = this.host.OpenDocument(TargetSql);
            TBConnection source = this.host.OpenDatabase(SourceSql);
            try
            {
                // The source connection comes first, then the target connection; values are
                // matched by name without regard to case.
                string expression = TopobaseDomainTableHelper.GetRangeTableExpression(source, document.Connection, "WA_PIPE", "MATERIAL");

                Assert.Equal(RangeTable, expression);
                var util = new RangeTableUtil();
                Assert.True(util.ReadExpression(expression));
                Assert.Equal("MATERIAL", util.PropertyName);
                // Read back, the pairs hold long values: 1 maps to 20 and 2 maps to 10.
                Assert.Equal(new object[] { 1L, 20L, 2L, 10L }, util.ValueMapping.SelectMany(p => new[] { p.Source, p.Target }));
                Assert.Null(TopobaseDomainTableHelper.GetRangeTableExpression(source, document.Connection, "WA_PIPE", "NAME"));
            }
            finally
            {
                // The source database is closed in finally, so a failed assertion does not leave
                // it open.
                source.Close();
            }
        }

        [Fact]
        public void TopobaseSource_DescribesTheOtherDatabase()
        {
            TBConnection database = this.host.OpenDatabase(SourceSql);
            var source = new TopobaseSource(database);
            // The FDO connection is captured before Dispose so its state can still be checked
            // afterwards.
            OSGeo.FDO.Connections.IConnection connection = source.ConnectionInfo.Connection;

            ClassDefinition pipe = source.GetSchemaList()["IndustryModelSchema"].Classes["WA_PIPE"];

            // Description is the file name taken from the database's connection string.
            Assert.Equal(Path.GetFileName(database.Identifier.SafeConnectionString), source.Description);
            Assert.True(pipe.Properties["FID"].IsSystem);
            Assert.False(pipe.Properties["NAME"].IsSystem);
            Assert.Equal(new[] { "Steel", "PVC", "Cast iron", "Copper" }, source.GetAttributeValueDomain("WA_PIPE", "MATERIAL").Entries.Select(e => e.Value));
            // Disposing the source closes both the TBConnection and the FDO connection.
            source.Dispose();
            Assert.False(database.IsOpen);
            Assert.Equal(OSGeo.FDO.Connections.ConnectionState.ConnectionState_Closed, connection.ConnectionState);
        }

        [Theory]
        [InlineData("OSGeo.SQLite", null)]
        [InlineData("OSGeo.SDF", "The provider name 'OSGeo.SDF' is not the SQLite provider.")]
        [InlineData(null, "Cannot retrieve the Topobase provider name.")]
        public void TopobaseSource_FromProfileNeedsTheSQLiteProvider(string provider, string error)
        {
            // The profile maps WA_PIPE to itself over a new file made from SourceSql; only the
            // provider name varies between cases.
            var profile = new AddDataProfileSchema("model", "model", MapSchema("IndustryModelSchema", MapClass("WA_PIPE", "WA_PIPE", null)))
            {
                ProviderName = provider,
                SafeConnectionString = "File=" + this.host.CreateFile(SourceSql),
            };

            TopobaseSource source = null;
            // When the constructor throws, source stays null and the exception is kept for the
            // checks below.
            System.Exception thrown = Record.Exception(() => source = new TopobaseSource(profile));

            if (error != null)
            {
                Assert.IsType<AddDataException>(thrown);
                Assert.Equal(error, thrown.Message);
                return;
            }

            using (source)
            {
                Assert.Null(thrown);
                // The source takes its schema mapping from the profile.
                Assert.Equal("WA_PIPE", source.SchemaMapping.MappingClasses.Single().SourceClassName);
                Assert.True(source.GetSchemaList()["IndustryModelSchema"].Classes.Contains("WA_PIPE"));
            }
        }

        [Fact]
        public void Exchange_FromTopobaseSourceTranslatesDomainValues()
        {
            Document document = this.host.OpenDocument(TargetSql);
            using (var source = new TopobaseSource(this.host.OpenDatabase(SourceSql)))
            {
                // MATERIAL is written through the range-table expression, not copied as a raw ID.
                source.SchemaMapping = MapSchema("IndustryModelSchema", MapClass("WA_PIPE", "WA_PIPE", null, P("NAME", "NAME"), P("GEOM", "GEOM"), E("MATERIAL", RangeTable)));

                Assert.True(Manager(source).Exchange());
            }

            // A 1 becomes 20 and B 2 becomes 10. C 3 and D 4 have no pair, so they get the NULL
            // default. D has no geometry, so its last field is 0.
            Assert.Equal(
                new object[] { "A|20|1", "B|10|1", "C||1", "D||0" },
                Rows(document, "SELECT NAME || '|' || IFNULL(MATERIAL, '') || '|' || (GEOM IS NOT NULL) FROM WA_PIPE ORDER BY NAME"));
        }

        private static IEnumerable<string> Properties(List<FeatureSchema> schemas, string schemaName, string className)
        {
            // Single throws unless exactly one schema has the given name.
            return schemas.Single(s => s.Name == schemaName).Classes[className].Properties.Select(p => p.Name);
        }
    }
}
