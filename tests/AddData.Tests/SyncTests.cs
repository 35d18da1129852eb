/*
 * Tests the round trip between an industry-model source and the document: Extract copies the rows
 * of a merge-back source into the model through the forward mapping, and Synchronize writes edits
 * made in the document back into the source file through a reverse mapping derived from it.
 * Topobase builds a source over a new PIPE file, whose default mapping doubles the diameter and
 * turns material codes into names through a range table, and GisFile adds a source that cannot
 * merge back. Each test opens its own document from the shared fixture before building its
 * sources, and rows changed on both sides are reported as conflicts and left alone.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Gis.Map.Platform.DataExchange;
using Autodesk.Gis.Map.Platform.SyncService;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Autodesk.Map.IM.Forms;
using Xunit;
using static Autodesk.Map.IM.Exchange.AddData.Tests.HostFixture;

namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    [Collection("Host")]
    public class SyncTests
    {
        /// <summary>
        /// WA_PIPE takes the mapped pipes; WA_VALVE only receives rows from the GIS file source.
        /// </summary>
        private const string ModelSql =
            "CREATE TABLE WA_PIPE (FID INTEGER PRIMARY KEY, NAME VARCHAR(40), DIAMETER DOUBLE, MATERIAL TEXT);" +
            "CREATE TABLE WA_VALVE (FID INTEGER PRIMARY KEY, NAME VARCHAR(40));";

        // The industry-model file that is extracted and merged back into.
        private const string SourceSql =
            "CREATE TABLE PIPE (FID INTEGER PRIMARY KEY, NAME VARCHAR(40), DIAM DOUBLE, MAT INTEGER);" +
            "INSERT INTO PIPE (NAME, DIAM, MAT) VALUES ('P1', 10, 1), ('P2', 20, 2);";

        /// <summary>
        /// Material code 1 becomes PE, 2 becomes PVC and any other value OTHER.
        /// </summary>
        private const string RangeTable = "RangeTable(ToDouble(MAT),ToDouble('1'),'PE',ToDouble('2'),'PVC','OTHER')";

        private readonly HostFixture host;

        public SyncTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void Extract_CopiesAndRecordsTheFeaturesOfAMergeBackSourceOnly()
        {
            Document document = this.host.OpenDocument(ModelSql);
            AddDataManager manager = Manager(this.Topobase(), this.GisFile());

            Assert.True(manager.Extract());

            // P1 (DIAM 10, MAT 1) arrives as 20.0 and PE, P2 (20, 2) as 40.0 and PVC, both through
            // the default mapping.
            Assert.Equal(new object[] { "P1|20.0|PE", "P2|40.0|PVC" }, Rows(document, "SELECT NAME || '|' || DIAMETER || '|' || MATERIAL FROM WA_PIPE ORDER BY NAME"));
            Assert.Equal(new object[] { "V1" }, Rows(document, "SELECT NAME FROM WA_VALVE"));
            // V1 is copied too, but only the two pipes from the merge-back source are recorded as
            // extracted.
            Assert.Equal(2, Count(manager.ExtractedFeatures));
        }

        [Fact]
        public void Synchronize_WritesTheChangedRowsBackThroughTheReverseMapping()
        {
            Document document = this.host.OpenDocument(ModelSql);
            TopobaseSource source = this.Topobase();
            AddDataManager manager = Manager(source, this.GisFile());
            Assert.True(manager.Extract());
            // Edits made directly in the document's file after extraction: P1 is updated and P3
            // inserted, giving one update and one insert.
            Execute(FilePath(document.Connection), "UPDATE WA_PIPE SET NAME = 'P1b', DIAMETER = 30, MATERIAL = 'PVC' WHERE NAME = 'P1';" +
                "INSERT INTO WA_PIPE (NAME, DIAMETER, MATERIAL) VALUES ('P3', 8, 'PE');");
            var operations = new List<SynchronizationType>();
            manager.FeatureToBeSynchronized += args => operations.Add(args.Operation);

            Assert.Equal(2, Count(manager.ModifiedFeatures));
            Assert.True(manager.Synchronize());

            Assert.Equal(new[] { SynchronizationType.Update, SynchronizationType.Insert }, operations);
            // Going back, DIAMETER is halved and MATERIAL turned into its code: P1b's 30 gives
            // 15.0 and PVC gives 2, P3's 8 gives 4.0 and PE gives 1, while P2 is untouched.
            Assert.Equal(new object[] { "P1b|15.0|2", "P2|20.0|2", "P3|4.0|1" }, Rows(FilePath(source.TBConnection), "SELECT NAME || '|' || DIAM || '|' || MAT FROM PIPE ORDER BY NAME"));
            // The GIS file source cannot merge back, so it is logged as skipped rather than
            // failing the synchronization.
            Assert.Contains(Text("SkippedMergeBack"), manager.Logger.Messages);
            Assert.Equal(0, Count(manager.ModifiedFeatures));
        }

        [Fact]
        public void Synchronize_WritesNothingWhenTheSourceRowChangedToo()
        {
            Document document = this.host.OpenDocument(ModelSql);
            TopobaseSource source = this.Topobase();
            AddDataManager manager = Manager(source);
            Assert.True(manager.Extract());
            // Both pipes are edited in the document, but P1 is also changed in the source file
            // after extraction, so only P1 is in conflict.
            Execute(FilePath(document.Connection), "UPDATE WA_PIPE SET DIAMETER = 50 WHERE NAME IN ('P1', 'P2');");
            Execute(FilePath(source.TBConnection), "UPDATE PIPE SET DIAM = 11 WHERE NAME = 'P1';");

            ISyncFeatureReader modified = manager.ModifiedFeatures;
            var conflicts = new List<bool>();
            while (modified.ReadNext())
            {
                conflicts.Add(modified.IsConflicted);
            }

            // The reader returns P1 first, then P2, so the flags follow that order.
            Assert.Equal(new[] { true, false }, conflicts);
            manager.Synchronize();
            // Nothing is written: P1 keeps the source's 11, and P2, though not in conflict, stays
            // at 20 instead of 50 halved.
            Assert.Equal(new object[] { 11.0, 20.0 }, Rows(FilePath(source.TBConnection), "SELECT DIAM FROM PIPE ORDER BY NAME"));
        }

        // The reverse mapping leaves out a class the source does not have, the range-table pairs
        // whose target is ambiguous, and a multiplication by zero.
        [Theory]
        [InlineData("DIAM * 2", "DIAMETER / 2")]
        [InlineData("DIAM * 0", null)]
        public void ReverseMapping_DropsWhatCannotGoBack(string diameter, string reversed)
        {
            this.host.OpenDocument(ModelSql);
            // MATERIAL's range table maps codes 1 and 2 both to A and 3 to B, and GONE names a
            // class the source file does not have.
            TopobaseSource source = this.Topobase(
                MapClass("PIPE", "WA_PIPE", null, P("NAME", "NAME"), E("DIAMETER", diameter),
                    E("MATERIAL", "RangeTable(ToDouble(MAT),ToDouble('1'),'A',ToDouble('2'),'A',ToDouble('3'),'B','C')")),
                MapClass("GONE", "WA_VALVE", null, P("NAME", "NAME")));

            // Only the PIPE class is reversed, now reading from WA_PIPE; the GONE class is
            // dropped.
            MappingClass reverse = Assert.Single(source.ReverseSchemaMapping.MappingClasses);

            Assert.Equal("WA_PIPE", reverse.SourceClassName);
            MappingProperty[] properties = reverse.MappingProperties.ToArray();
            // DIAM * 2 reverses to DIAMETER / 2, but a product with zero cannot be inverted, so
            // DIAM is left out and only NAME and MAT remain.
            Assert.Equal(reversed == null ? new[] { "NAME", "MAT" } : new[] { "NAME", "DIAM", "MAT" }, properties.Select(p => p.TargetPropertyName));
            Assert.Equal(reversed, properties.Where(p => p.TargetPropertyName == "DIAM").Select(p => p.Expression.ToString()).SingleOrDefault());
            var rangeTable = new RangeTableUtil();
            // Of the range-table pairs only B to 3 is kept, since A maps back to two codes; the
            // code comes back as a long.
            Assert.True(rangeTable.ReadExpression(properties.Last().Expression.ToString()));
            DataPair pair = Assert.Single(rangeTable.ValueMapping);
            Assert.Equal(new object[] { "B", 3L }, new[] { pair.Source, pair.Target });
        }

        // A profile whose reverse mapping is the default turns an assigned one back into the default.
        [Fact]
        public void LoadProfile_TakesTheProfilesDefaultReverseMapping()
        {
            this.host.OpenDocument(ModelSql);
            TopobaseSource source = this.Topobase();
            // Taken while the reverse mapping is still the default.
            AddDataProfileSchema profile = source.GetProfile();
            // Assigning the reverse mapping to itself is enough to make it count as assigned
            // rather than default.
            source.ReverseSchemaMapping = source.ReverseSchemaMapping;

            Assert.True(source.LoadProfile(profile));

            Assert.True(source.IsReverseMappingDefault);
        }

        // A source over a new industry-model file; by default PIPE goes to WA_PIPE with the name as
        // it is, the diameter doubled and the material through a range table.
        private TopobaseSource Topobase(params MappingClass[] classes)
        {
            // With no classes given, the default PIPE to WA_PIPE mapping is used.
            if (classes.Length == 0)
            {
                classes = new[] { MapClass("PIPE", "WA_PIPE", null, P("NAME", "NAME"), E("DIAMETER", "DIAM * 2"), E("MATERIAL", RangeTable)) };
            }

            // Each call opens a new database over SourceSql, so sources never share rows.
            return new TopobaseSource(this.host.OpenDatabase(SourceSql)) { SchemaMapping = MapSchema("IndustryModelSchema", classes) };
        }

        // A source that cannot merge back: a GIS file whose VALVES go to WA_VALVE.
        private IAddDataSource GisFile()
        {
            // One valve, V1, whose LABEL becomes the WA_VALVE name.
            return this.host.GisFile("CREATE TABLE VALVES (ID INTEGER PRIMARY KEY, LABEL TEXT); INSERT INTO VALVES (LABEL) VALUES ('V1');",
                MapClass("VALVES", "WA_VALVE", null, P("NAME", "LABEL")));
        }
    }
}
