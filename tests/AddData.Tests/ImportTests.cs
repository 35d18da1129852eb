/*
 * Tests of importing GIS file data into the host's active document through AddDataManager. Each
 * test opens a document built from ModelSql through the shared HostFixture. It then builds sources
 * over new files made from SourceSql, each with class and property mappings from the fixture's
 * MapClass, P, E and D helpers, and runs Exchange. The results are checked through SQL queries on
 * the document, the target's counts and bounding cube, the manager's log, and what the StageStart
 * and Progress handlers recorded. Failure, cancel, commit and skip cases check that Exchange
 * returns false and that rolled-back rows stay out of the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.FeatureRules;
using Autodesk.Map.IM.Forms;
using OSGeo.FDO.Filter;
using OSGeo.MapGuide;
using Xunit;
using static Autodesk.Map.IM.Exchange.AddData.Tests.HostFixture;
using Stage = Autodesk.Map.IM.Exchange.AddData.AddDataManager.StageEventArgs.Stage;

namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    /// <summary>
    /// Every test class in the "Host" collection shares one HostFixture, and xUnit runs the tests
    /// of a collection one after another, never in parallel.
    /// </summary>
    [Collection("Host")]
    public class ImportTests
    {
        /// <summary>
        /// WA_VALVE.NAME is NOT NULL, so the unnamed valve in SourceSql cannot be inserted; the
        /// failing-source test relies on this.
        /// </summary>
        private const string ModelSql =
            "CREATE TABLE WA_PIPE (FID INTEGER PRIMARY KEY, NAME VARCHAR(40), DIAMETER DOUBLE, MATERIAL INTEGER, STATUS TEXT, GEOM LINESTRING);" +
            "CREATE TABLE WA_VALVE (FID INTEGER PRIMARY KEY, NAME VARCHAR(40) NOT NULL, GEOM POINT);";

        /// <summary>
        /// Values the tests trace: P1 has DIAM 0.1 and MAT 1, P2 has DIAM 0.2 and MAT 2, P3 has
        /// DIAM 0.02 and MAT 7. P2 is the only pipe whose envelope lies outside x 0..5. The second
        /// valve has a NULL label.
        /// </summary>
        private static readonly string SourceSql =
            "CREATE TABLE PIPES (ID INTEGER PRIMARY KEY, LABEL TEXT, DIAM REAL, MAT INTEGER, GEOM LINESTRING);" +
            "INSERT INTO PIPES (LABEL, DIAM, MAT, GEOM) VALUES " +
            "('P1', 0.1, 1, " + Wkb("LINESTRING (0 0, 10 5)") + ")," +
            "('P2', 0.2, 2, " + Wkb("LINESTRING (10 5, 20 -3)") + ")," +
            "('P3', 0.02, 7, " + Wkb("LINESTRING (1 1, 2 2)") + ");" +
            "CREATE TABLE MAINS (ID INTEGER PRIMARY KEY, LABEL TEXT, GEOM LINESTRING);" +
            "INSERT INTO MAINS (LABEL, GEOM) VALUES ('M1', " + Wkb("LINESTRING (-4 2, 0 0)") + ");" +
            "CREATE TABLE VALVES (ID INTEGER PRIMARY KEY, LABEL TEXT, GEOM POINT);" +
            "INSERT INTO VALVES (LABEL, GEOM) VALUES ('V1', " + Wkb("POINT (3 3)") + "), (NULL, " + Wkb("POINT (4 4)") + ");";

        private readonly HostFixture host;

        public ImportTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void PlugInLoadedIntoTwoDocuments_RangeTableExpressionEvaluatesDuringImport()
        {
            // Opening the model twice loads the plug-in into two documents; the rows are then read
            // from the second document.
            this.host.OpenDocument(ModelSql);
            Document document = this.host.OpenDocument(ModelSql);
            // MAT 7 has no pair, so P3 gets DefaultTargetValue 0. MAT 1 maps to 10 and MAT 2 maps
            // to 20.
            var rangeTable = new RangeTableUtil { PropertyName = "MAT", DefaultTargetValue = 0L };
            rangeTable.ValueMapping.Add(new DataPair { Source = 1L, Target = 10L });
            rangeTable.ValueMapping.Add(new DataPair { Source = 2L, Target = 20L });

            // The MATERIAL target is filled from the expression the range table writes, not from a
            // direct property copy.
            AddDataManager manager = Manager(this.Source(MapClass("PIPES", "WA_PIPE", null, P("NAME", "LABEL"), E("MATERIAL", rangeTable.WriteExpression()))));

            Assert.True(manager.Exchange());
            Assert.Equal(new object[] { "P1:10", "P2:20", "P3:0" }, Rows(document, "SELECT NAME || ':' || MATERIAL FROM WA_PIPE ORDER BY NAME"));
        }

        /// <summary>
        /// AddDataException and MgUnclassifiedException are caught by RunCommand and reported on
        /// standard error. Any other exception escapes the command unchanged.
        /// </summary>
        [Theory]
        [InlineData("AddDataException", true, "no source")]
        [InlineData("MgUnclassifiedException", true, "Exception dialog")]
        [InlineData("InvalidOperationException", false, null)]
        public void CommandError_IsShownAndHandledWhenThePlugInKnowsIt(string kind, bool handled, string shown)
        {
            Document document = this.host.OpenDocument(ModelSql);
            System.Exception error = kind == "AddDataException" ? new AddDataException("no source")
                : kind == "MgUnclassifiedException" ? new MgUnclassifiedException()
                : (System.Exception)new InvalidOperationException("unknown");
            // Console.Error is redirected to catch the report. The finally block puts the previous
            // writer back, so later tests still write to the real stream.
            var standardError = new StringWriter();
            TextWriter previous = Console.Error;
            Console.SetError(standardError);
            try
            {
                // Record.Exception returns null when nothing escapes the command.
                System.Exception escaped = Record.Exception(() => document.RunCommand(() => { throw error; }));

                Assert.Equal(handled ? null : error, escaped);
                if (shown != null)
                {
                    Assert.Contains(shown, standardError.ToString());
                }
            }
            finally
            {
                Console.SetError(previous);
            }
        }

        [Fact]
        public void Import_CopiesTheMappedClassesIntoTheActiveDocument()
        {
            Document document = this.host.OpenDocument(ModelSql);
            var target = new CurrentTBDatabaseTarget();
            // Two mapping classes feed WA_PIPE. The filter DIAM > 0.05 drops P3 (0.02), and DIAM *
            // 1000 turns 0.1 into 100.0. MAINS has no DIAM, so its DIAMETER stays NULL. D sets a
            // fixed STATUS for each class.
            AddDataManager manager = Manager(target, this.Source(
                MapClass("PIPES", "WA_PIPE", "DIAM > 0.05", P("NAME", "LABEL"), E("DIAMETER", "DIAM * 1000"), D("STATUS", "new"), P("GEOM", "GEOM")),
                MapClass("MAINS", "WA_PIPE", null, P("NAME", "LABEL"), D("STATUS", "main"), P("GEOM", "GEOM"))));

            Assert.True(manager.Exchange());

            // IFNULL turns M1's NULL diameter into an empty field, giving "M1||main".
            Assert.Equal(
                new object[] { "M1||main", "P1|100.0|new", "P2|200.0|new" },
                Rows(document, "SELECT NAME || '|' || IFNULL(DIAMETER, '') || '|' || STATUS FROM WA_PIPE ORDER BY NAME"));
            // The three rows are P1, P2 and M1.
            Assert.Equal(3, target.InsertedFeatureCount);
            // The cube spans the three lines: the smallest x is -4 (M1), the smallest y is -3
            // (P2), the largest x is 20 (P2) and the largest y is 5 (P1 and P2).
            Assert.Equal(new[] { -4.0, -3.0, 20.0, 5.0 }, new[] { target.BoundingCube.MinX, target.BoundingCube.MinY, target.BoundingCube.MaxX, target.BoundingCube.MaxY });
            // WA_PIPE is listed once, although two mapping classes wrote to it.
            Assert.Equal(new[] { "WA_PIPE" }, manager.FeatureClassesWithInsertedFeatures);
            string[] log = manager.Logger.Messages.ToArray();
            // The two mapped classes give two insert messages between them.
            Assert.Equal(2, log.Count(m => m == Text("MultipleFeaturesAreInserted") || m == Text("SingleFeatureIsInserted")));
            // The start, end, summary and total messages appear once each, in this order.
            Assert.Equal(new[] { Text("StartImportingFeature"), Text("ImportingFeatureEnded"), Text("Summary"), Text("TotalImportedFeatures") },
                log.Where(m => m == Text("StartImportingFeature") || m == Text("ImportingFeatureEnded") || m == Text("Summary") || m == Text("TotalImportedFeatures")));
        }

        [Fact]
        public void Import_RaisesStagesAndProgressWhileTheRulesAreDetached()
        {
            Document document = this.host.OpenDocument(ModelSql);
            var rule = new Rule();
            RuleEngine rules = Autodesk.Map.IM.Forms.Extensions.GetFeatureRulesPlugInHandler(document.Connection).Engine;
            rules.AttachRule(rule);
            AddDataManager manager = Manager(this.Source(MapClass("PIPES", "WA_PIPE", null, P("NAME", "LABEL"))));
            var stages = new List<Stage>();
            var rulesDuringImport = new List<int>();
            int progress = 0;
            // At each stage start, the handler records the stage and how many rules the engine
            // holds at that moment.
            manager.StageStart += args =>
            {
                stages.Add(args.CurrentStage);
                rulesDuringImport.Add(rules.GetRules().Count);
            };
            manager.Progress += args => progress++;

            Assert.True(manager.Exchange());

            Assert.Equal(new[] { Stage.BeforeImport, Stage.ImportData, Stage.StartSource, Stage.BeforeExchangeSource, Stage.AfterImport }, stages);
            // The rule is attached only at BeforeImport. It is detached from ImportData through
            // AfterImport and is back once Exchange returns.
            Assert.Equal(new[] { 1, 0, 0, 0, 0 }, rulesDuringImport);
            // There is one Progress call per PIPES row; the mapping has no filter, so all three
            // rows count.
            Assert.Equal(3, progress);
            Assert.Equal(new IRuleEntity[] { rule }, rules.GetRules());
        }

        // Called without a manager, the target still puts the rules back after the exchange.
        [Fact]
        public void TargetWithoutManager_RestoresTheRules()
        {
            Document document = this.host.OpenDocument(ModelSql);
            var rule = new Rule();
            RuleEngine rules = Autodesk.Map.IM.Forms.Extensions.GetFeatureRulesPlugInHandler(document.Connection).Engine;
            rules.AttachRule(rule);
            var target = new CurrentTBDatabaseTarget();

            target.PreExchange();
            target.PostExchange(true);

            Assert.Equal(new IRuleEntity[] { rule }, rules.GetRules());
            // Besides the rule list, the server-side feature rules state is switched back on.
            Assert.True(document.Connection.GetServerSideFeatureRulesState());
        }

        [Fact]
        public void FailingSource_StopsTheLoopAndRollsItsFeaturesBack()
        {
            Document document = this.host.OpenDocument(ModelSql);
            IAddDataSource failing = this.Source(MapClass("VALVES", "WA_VALVE", null, P("NAME", "LABEL")));
            IAddDataSource skipped = this.Source(MapClass("MAINS", "WA_PIPE", null, P("NAME", "LABEL")));
            // The sources run in order PIPES, VALVES, MAINS. VALVES fails on the NULL name, so
            // MAINS is never started.
            AddDataManager manager = Manager(this.Source(MapClass("PIPES", "WA_PIPE", null, P("NAME", "LABEL"))), failing, skipped);
            var started = new List<IAddDataSource>();
            manager.StageStart += args => { if (args.CurrentStage == Stage.StartSource) started.Add(args.Source); };

            Assert.False(manager.Exchange());

            // PIPES rows stay in the document. The valve V1 is rolled back together with the
            // failing row, so WA_VALVE stays empty.
            Assert.Equal(new object[] { "P1", "P2", "P3" }, Rows(document, "SELECT NAME FROM WA_PIPE ORDER BY NAME"));
            Assert.Empty(Rows(document, "SELECT NAME FROM WA_VALVE"));
            Assert.DoesNotContain(skipped, started);
            // The failure message names the failing source by its Description.
            Assert.Contains(manager.Logger.Messages, m => m.EndsWith("($" + failing.Description + ")."));
            Assert.Contains(Text("ImportCanceled"), manager.Logger.Messages);
        }

        [Fact]
        public void SourceWithoutMapping_IsSkipped()
        {
            Document document = this.host.OpenDocument(ModelSql);
            // The first source has no class mappings, so it never reaches StartSource; only
            // DataSources[1] starts.
            AddDataManager manager = Manager(this.Source(), this.Source(MapClass("MAINS", "WA_PIPE", null, P("NAME", "LABEL"))));
            var started = new List<IAddDataSource>();
            manager.StageStart += args => { if (args.CurrentStage == Stage.StartSource) started.Add(args.Source); };

            Assert.True(manager.Exchange());

            Assert.Equal(new[] { manager.DataSources[1] }, started);
            Assert.Equal(new object[] { "M1" }, Rows(document, "SELECT NAME FROM WA_PIPE"));
        }

        [Fact]
        public void ImportWithoutTarget_ReturnsFalseAndWritesNothing()
        {
            Document document = this.host.OpenDocument(ModelSql);
            // The manager is created directly, with a source but no target, so Exchange has
            // nowhere to write.
            var manager = new AddDataManager();
            manager.DataSources.Add(this.Source(MapClass("PIPES", "WA_PIPE", null, P("NAME", "LABEL"))));

            Assert.False(manager.Exchange());

            Assert.Empty(Rows(document, "SELECT NAME FROM WA_PIPE"));
        }

        // The deferred foreign key fails the commit: the features are rolled back and not counted.
        [Fact]
        public void FailedCommit_CountsNoFeatures()
        {
            // WA_MATERIAL_TBL is left empty, so every MAT value (1, 2, 7) references a missing ID.
            // Because the key is deferred, the inserts succeed and only the commit fails.
            Document document = this.host.OpenDocument("CREATE TABLE WA_MATERIAL_TBL (ID INTEGER PRIMARY KEY, VALUE TEXT);" +
                "CREATE TABLE WA_PIPE (FID INTEGER PRIMARY KEY, NAME TEXT, MATERIAL INTEGER REFERENCES WA_MATERIAL_TBL (ID) DEFERRABLE INITIALLY DEFERRED);");
            var target = new CurrentTBDatabaseTarget();
            AddDataManager manager = Manager(target, this.Source(MapClass("PIPES", "WA_PIPE", null, P("NAME", "LABEL"), P("MATERIAL", "MAT"))));

            // The return value is not checked; only the count and the rows are.
            manager.Exchange();

            Assert.Equal(0, target.InsertedFeatureCount);
            Assert.Empty(Rows(document, "SELECT NAME FROM WA_PIPE"));
        }

        [Fact]
        public void CancelDuringASource_RollsThatSourceBack()
        {
            Document document = this.host.OpenDocument(ModelSql);
            AddDataManager manager = Manager(
                this.Source(MapClass("PIPES", "WA_PIPE", null, P("NAME", "LABEL"))),
                this.Source(MapClass("MAINS", "WA_PIPE", null, P("NAME", "LABEL"))));
            var stages = new List<Stage>();
            manager.StageStart += args => stages.Add(args.CurrentStage);
            // Every Progress call cancels, so the first feature of the first source triggers the
            // cancel.
            manager.Progress += args => manager.CancelExchange();

            Assert.False(manager.Exchange());

            Assert.True(manager.IsCancelled);
            Assert.Empty(Rows(document, "SELECT NAME FROM WA_PIPE"));
            // The stages end with Cancelled right after the first source's BeforeExchangeSource.
            // The second source never starts, and AfterImport is not raised.
            Assert.Equal(new[] { Stage.BeforeImport, Stage.ImportData, Stage.StartSource, Stage.BeforeExchangeSource, Stage.Cancelled }, stages);
        }

        [Fact]
        public void Import_CopiesOnlyTheFeaturesThatMeetTheSchemasSpatialFilter()
        {
            Document document = this.host.OpenDocument(ModelSql);
            IAddDataSource source = this.Source(MapClass("PIPES", "WA_PIPE", null, P("NAME", "LABEL")));
            // Envelope test against x and y from -1 to 5: P1's envelope (0..10, 0..5) and P3's
            // (1..2, 1..2) intersect it, while P2's (10..20, -3..5) does not.
            source.SchemaMapping.SetSpatialFilter(SpatialOperations.SpatialOperations_EnvelopeIntersects, "POLYGON ((-1 -1, 5 -1, 5 5, -1 5, -1 -1))");

            Assert.True(Manager(source).Exchange());

            Assert.Equal(new object[] { "P1", "P3" }, Rows(document, "SELECT NAME FROM WA_PIPE ORDER BY NAME"));
        }

        [Fact]
        public void Import_ReprojectsGeometryWhenTheSourceAndTargetSystemsDiffer()
        {
            // Target and source declare different coordinate systems through SystemSql. The
            // asserted coordinates check that the point was transformed, not copied as (9, 0).
            Document document = this.host.OpenDocument(SystemSql(32632) + "CREATE TABLE WA_VALVE (FID INTEGER PRIMARY KEY, NAME TEXT, GEOM POINT);");
            string sourceSql = SystemSql(4326) + "CREATE TABLE VALVES (ID INTEGER PRIMARY KEY, GEOM POINT); INSERT INTO VALVES (GEOM) VALUES (" + Wkb("POINT (9 0)") + ");";
            AddDataManager manager = Manager(this.host.GisFile(sourceSql, MapClass("VALVES", "WA_VALVE", null, P("GEOM", "GEOM"))));

            Assert.True(manager.Exchange());

            // The stored geometry is read back from WKB as a point, and the values are compared to
            // three decimal places.
            var point = (NetTopologySuite.Geometries.Point)OSGeo.FDO.Geometry.Wkb.Read((byte[])Rows(document, "SELECT GEOM FROM WA_VALVE")[0]);
            Assert.Equal(500000.0, point.X, 3);
            Assert.Equal(0.0, point.Y, 3);
        }

        // A GIS file source over a new file of the source's classes, with the class mappings.
        private IAddDataSource Source(params MappingClass[] classes)
        {
            return this.host.GisFile(SourceSql, classes);
        }

        /// <summary>
        /// An empty rule, used only to be attached to the engine and compared by reference.
        /// </summary>
        private class Rule : IRuleEntity
        {
        }
    }
}
