using System.Collections.Generic;
using System.Linq;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Doc.Topologies;
using Autodesk.Map.IM.Forms;
using Autodesk.Map.IM.TopologyExplorer.Area;
using Autodesk.Map.IM.TopologyExplorer.Logical;
using Xunit;
using static Autodesk.Map.IM.Exchange.AddData.Tests.HostFixture;

namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    /// <summary>
    /// Validation after an import: the topologies that received features are initialized and
    /// checked, and the ones with errors (features without geometry) are reported.
    /// </summary>
    [Collection("Host")]
    public class TopologyTests
    {
        // WA_PIPE defines an area and a logical topology; WA_ZONE, which already holds a feature
        // without geometry, defines a logical topology that the import does not touch.
        private const string ModelSql =
            "CREATE TABLE WA_PIPE (FID INTEGER PRIMARY KEY, NAME VARCHAR(40) NOT NULL, GEOM LINESTRING);" +
            "CREATE TABLE WA_ZONE (FID INTEGER PRIMARY KEY, NAME TEXT, GEOM POLYGON);" +
            "INSERT INTO WA_ZONE (NAME, GEOM) VALUES ('Z1', NULL);" +
            "CREATE TABLE TB_TOPOLOGY (NAME TEXT, TYPE TEXT, FEATURE_CLASS TEXT);" +
            "INSERT INTO TB_TOPOLOGY VALUES ('PIPE_AREAS', 'AREA', 'WA_PIPE'), ('NETWORK', 'LOGICAL', 'WA_PIPE'), ('ZONES', 'LOGICAL', 'WA_ZONE');";

        private static readonly string SourceSql =
            "CREATE TABLE PIPES (ID INTEGER PRIMARY KEY, LABEL TEXT, GEOM LINESTRING);" +
            "INSERT INTO PIPES (LABEL, GEOM) VALUES ('P1', " + Wkb("LINESTRING (0 0, 10 5)") + "), ('P2', NULL);";

        private readonly HostFixture host;

        public TopologyTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void ValidatedImport_InitializesAndReportsTheTouchedTopologiesWithErrors()
        {
            Document document = this.host.OpenDocument(ModelSql);
            var target = new CurrentTBDatabaseTarget();
            AddDataManager manager = Manager(target, this.Pipes(null));
            manager.ValidateExchange = true;
            var areaEvents = new List<AreaTopologyCheckerData>();
            var logicalEvents = new List<LogicalTopologyCheckerData>();
            target.AreaTopologyErrors += args => areaEvents.Add(args.TopologyCheckerData);
            target.LogicalTopologyErrors += args => logicalEvents.Add(args.TopologyCheckerData);

            Assert.True(manager.Exchange());

            Topology[] topologies = document.Connection.Topologies.ToArray();
            Assert.Equal(new[] { true, true, false }, topologies.Select(t => t.IsInitialized));
            AreaTopologyCheckerData area = Assert.Single(target.AreaTopologiesWithErrors);
            Assert.Same(topologies[0], area.Topology);
            Assert.Equal(new[] { area }, areaEvents);
            LogicalTopologyCheckerData logical = Assert.Single(target.LogicalTopologiesWithErrors);
            Assert.Same(topologies[1], logical.Topology);
            Assert.Equal(new[] { logical }, logicalEvents);
            var category = (LogicalTopologyErrorCategory)Assert.Single(logical.Categories);
            Assert.Equal(new object[] { "P2" }, category.Features.Select(f => f["NAME"]));
        }

        // Either flag runs the validation; a topology whose features all have geometry is
        // initialized but not reported. No validation without a flag, after a failed import
        // (a second source whose feature breaks NOT NULL), or when an industry-model source took part.
        // Without the logical checker only the area topology is reported.
        [Theory]
        [InlineData("reinitialize", true, 1)]
        [InlineData("no logical checker", true, 1)]
        [InlineData("clean", true, 0)]
        [InlineData("no flag", false, -1)]
        [InlineData("failed import", false, -1)]
        [InlineData("model source", false, -1)]
        public void Validation_RunsOnlyAfterASuccessfulFlaggedImportWithoutModelSource(string setup, bool initialized, int errors)
        {
            Document document = this.host.OpenDocument(ModelSql);
            var target = new CurrentTBDatabaseTarget();
            AddDataManager manager = Manager(target, this.Pipes(setup == "clean" ? "GEOM IS NOT NULL" : null));
            manager.ValidateExchange = setup != "reinitialize" && setup != "no flag";
            manager.ReinitializeTopology = setup == "reinitialize";
            if (setup == "no logical checker")
            {
                document.PlugIns.RemoveAll(plugIn => plugIn is Autodesk.Map.IM.TopologyExplorer.Logical.DocumentPlugIn);
            }
            else if (setup == "failed import")
            {
                manager.DataSources.Add(this.host.GisFile("CREATE TABLE PIPES (ID INTEGER PRIMARY KEY, LABEL TEXT); INSERT INTO PIPES (LABEL) VALUES (NULL);",
                    MapClass("PIPES", "WA_PIPE", null, P("NAME", "LABEL"))));
            }
            else if (setup == "model source")
            {
                TBConnection model = this.host.OpenDatabase("CREATE TABLE PIPES (FID INTEGER PRIMARY KEY, LABEL TEXT); INSERT INTO PIPES (LABEL) VALUES ('M1');");
                manager.DataSources.Add(new TopobaseSource(model) { SchemaMapping = MapSchema("IndustryModelSchema", MapClass("PIPES", "WA_PIPE", null, P("NAME", "LABEL"))) });
            }

            Assert.Equal(setup != "failed import", manager.Exchange());

            Assert.Equal(new[] { initialized, initialized, false }, document.Connection.Topologies.Select(t => t.IsInitialized));
            Assert.Equal(errors, target.AreaTopologiesWithErrors == null ? -1 : target.AreaTopologiesWithErrors.Count);
            Assert.Equal(setup == "no logical checker" ? 0 : errors, target.LogicalTopologiesWithErrors == null ? -1 : target.LogicalTopologiesWithErrors.Count);
        }

        // A GIS file source whose PIPES go to WA_PIPE with their geometry, those without one too
        // unless the filter leaves them out.
        private IAddDataSource Pipes(string filter)
        {
            return this.host.GisFile(SourceSql, MapClass("PIPES", "WA_PIPE", filter, P("NAME", "LABEL"), P("GEOM", "GEOM")));
        }
    }
}
