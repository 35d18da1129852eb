/*
 * Checks how coordinate systems travel through the plug-in. GisFileSource reads the spatial
 * contexts of a SQLite file from its spatial_ref_sys and geometry_columns tables. A user's
 * override is saved in the profile, restored into a fresh source, and then decides how the import
 * reprojects. CoordSysUtil converts between codes, WKT and EPSG numbers, and reprojects filter
 * polygons and bounding boxes. Every file is built from an SQL script through the shared Host
 * fixture, so each case creates only the tables it needs.
 */
namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    using System.Linq;
    using Autodesk.Map.IM.Exchange.AddData.Context;
    using Autodesk.Map.IM.Exchange.AddData.Framework;
    using Autodesk.Map.IM.Exchange.AddData.Utils;
    using Autodesk.Map.IM.Forms;
    using BoundingCube = Autodesk.Map.IM.Graphic.BoundingCube;
    using NetTopologySuite.Geometries;
    using OSGeo.FDO.Expression;
    using OSGeo.FDO.Filter;
    using Xunit;
    using static Autodesk.Map.IM.Exchange.AddData.Tests.HostFixture;

    /// <summary>
    /// Coordinate systems: each source's list and description from its spatial contexts, the
    /// overrides kept in profiles and applied at import, and CoordSysUtil.
    /// </summary>
    [Collection("Host")]
    public class CoordinateSystemTests
    {
        /// <summary>
        /// This is a filter over a one-degree square, 9 to 10 east and 0 to 1 north when read as
        /// LL84. Its first vertex lies on the equator at the central meridian of UTM zone 32N, so
        /// in UTM84-32N it must become easting 500000, northing 0.
        /// </summary>
        private const string Square = "GEOM INTERSECTS GeomFromText('POLYGON ((9 0, 10 0, 10 1, 9 1, 9 0))')";

        private readonly HostFixture host;

        /// <summary>
        /// xUnit passes in the one HostFixture that every class in the Host collection shares.
        /// Files made here land in its single temp folder, and open documents are closed only when
        /// the collection ends.
        /// </summary>
        public CoordinateSystemTests(HostFixture host)
        {
            this.host = host;
        }

        // A context with WKT, one with only an EPSG number, an unused one (left out) and a
        // geometry column tied to none (listed under the NotAssigned text).
        [Fact]
        public void InitializeCoordinateSystems_ListsEachSpatialContextWithCodeWktAndClasses()
        {
            // Srid 3857 is in spatial_ref_sys but in no geometry_columns row, so it must not be
            // listed. 32633 has NULL srtext, so its WKT has to come from the EPSG number. NOTES
            // has a geometry column but no geometry_columns row.
            string path = this.host.CreateFile(
                "CREATE TABLE spatial_ref_sys (srid INTEGER PRIMARY KEY, srtext TEXT);" +
                "INSERT INTO spatial_ref_sys VALUES (4326, '" + CoordSysUtil.ConvertCoordinateSystemCodeToWkt("LL84") + "'), (32633, NULL), (3857, NULL);" +
                "CREATE TABLE geometry_columns (f_table_name TEXT, f_geometry_column TEXT, srid INTEGER);" +
                "INSERT INTO geometry_columns VALUES ('VALVES', 'GEOM', 4326), ('PIPES', 'GEOM', 32633), ('MAINS', 'GEOM', 32633);" +
                "CREATE TABLE VALVES (ID INTEGER PRIMARY KEY, GEOM POINT);" +
                "CREATE TABLE PIPES (ID INTEGER PRIMARY KEY, GEOM LINESTRING);" +
                "CREATE TABLE MAINS (ID INTEGER PRIMARY KEY, GEOM LINESTRING);" +
                "CREATE TABLE NOTES (ID INTEGER PRIMARY KEY, GEOM POINT);");
            var source = new GisFileSource();

            Assert.True(source.ValidateAndInitialize(path));

            // Each context is flattened to its name, original code, whether it has WKT, and its
            // classes as schema -> class : column. The name is the srid, and the two classes that
            // share 32633 fall under one context.
            Assert.Equal(
                new[]
                {
                    "4326|LL84|True|Default -> VALVES : GEOM",
                    "32633|UTM84-33N|True|Default -> PIPES : GEOM,Default -> MAINS : GEOM",
                    Text("NotAssigned") + "||False|Default -> NOTES : GEOM",
                },
                source.CoordinateSystemList.Select(c => string.Join("|", c.SpatialContextName, c.OriginalCSCode, c.CoordinateSystemWKT.Length > 0, string.Join(",", c.RelatedFeatureClassList))));
            Assert.Equal(CoordSysUtil.ConvertEpsgCodeToWkt(32633), source.CoordinateSystemList[1].CoordinateSystemWKT);
            // Two distinct systems plus one unassigned column give the multiple-systems message,
            // not a single code.
            Assert.Equal(Text("MULTIPLE_CS"), source.CoordinateSystemDescription);
        }

        // The file says UTM 33N, the user knows the data are longitude/latitude: the override
        // goes through the profile to a new source and the import reprojects from it into the
        // document's system. An unknown code fails the import rather than copy as it is.
        [Theory]
        [InlineData("LL84", true)]
        [InlineData("LL27", false)]
        public void Override_KeptInProfile_ReprojectsImportIntoTheDocumentSystem(string code, bool known)
        {
            // The document is in zone 32N, and the file declares 32633 with one valve at (9 0).
            // Read as LL84 instead, that point is 9 east on the equator, which in zone 32N
            // projects to easting 500000, northing 0, the values checked below.
            Document document = this.host.OpenDocument(SystemSql(32632) + "CREATE TABLE WA_VALVE (FID INTEGER PRIMARY KEY, GEOM POINT);");
            GisFileSource source = this.host.GisFile(SystemSql(32633) +
                "CREATE TABLE geometry_columns (f_table_name TEXT, f_geometry_column TEXT, srid INTEGER); INSERT INTO geometry_columns VALUES ('VALVES', 'GEOM', 32633);" +
                "CREATE TABLE VALVES (ID INTEGER PRIMARY KEY, GEOM POINT); INSERT INTO VALVES (GEOM) VALUES (" + Wkb("POINT (9 0)") + ");",
                MapClass("VALVES", "WA_VALVE", null, P("GEOM", "GEOM")));
            // The file has one context, so index 0 is the 32633 one. The edited list is handed
            // back to the source before the profile is taken.
            CSOverridingContextList list = source.CoordinateSystemList;
            list[0].OverridingCSCode = code;
            source.UpdateCoordinateSystemOverriding(list);

            AddDataProfileSchema profile = source.GetProfile();
            // The second source is built from the profile alone, so the assertions on it show that
            // the override survives without the first source.
            var loaded = new GisFileSource(profile);

            // Overrides are keyed by the context name, here the srid as text.
            Assert.Equal(code, profile.CsOverrides["32633"]);
            Assert.Equal(code, loaded.CoordinateSystemList[0].OverridingCSCode);
            // With a single context, the description is that context's effective code, which is
            // the override.
            Assert.Equal(code, loaded.CoordinateSystemDescription);
            // LL27 is unknown in every test here (see the GetCoordinateSystemCode and transform
            // cases), so the import must report failure.
            Assert.Equal(known, Manager(loaded).Exchange());
            object[] geometries = Rows(document, "SELECT GEOM FROM WA_VALVE");
            // A failed import leaves WA_VALVE empty rather than holding an unprojected copy of the
            // valve.
            Assert.Equal(known ? 1 : 0, geometries.Length);
            if (known)
            {
                var point = (Point)OSGeo.FDO.Geometry.Wkb.Read((byte[])geometries[0]);
                Assert.Equal(500000.0, point.X, 3);
                Assert.Equal(0.0, point.Y, 3);
            }
        }

        /// <summary>
        /// An EPSG number is read only when no WKT is given, and an empty WKT counts as none.
        /// "EPSG:4326" and the bare "32632" give their numbers. The same text next to a WKT gives
        /// null, and so do a non-numeric suffix, a dictionary code and an empty string.
        /// </summary>
        [Theory]
        [InlineData("EPSG:4326", null, 4326)]
        [InlineData("32632", "", 32632)]
        [InlineData("EPSG:4326", "GEOGCS[\"WGS 84\"]", null)]
        [InlineData("EPSG:x", null, null)]
        [InlineData("LL84", null, null)]
        [InlineData("", null, null)]
        public void TryGetEPSGCode_ReadsTheNumberOnlyWithoutWkt(string cs, string wkt, int? expected)
        {
            Assert.Equal(expected, CoordSysUtil.TryGetEPSGCode(cs, wkt));
        }

        // The WKT is matched first, then the name: mapped to a code (an EPSG number here), or at
        // last a code of the dictionary itself.
        [Theory]
        [InlineData("UTM84-32N", "", "UTM84-32N")]
        [InlineData("GEOGCS[", "EPSG:32633", "UTM84-33N")]
        [InlineData(null, "LL84", "LL84")]
        [InlineData(null, "LL27", "")]
        [InlineData(null, null, "")]
        public void GetCoordinateSystemCode_MatchesWktThenName(string wktOf, string cs, string expected)
        {
            // Only a value starting with UTM is turned into that code's dictionary WKT. "GEOGCS["
            // stays as a WKT that matches nothing, which forces the lookup by name, and null means
            // no WKT at all.
            string wkt = wktOf != null && wktOf.StartsWith("UTM") ? CoordSysUtil.ConvertCoordinateSystemCodeToWkt(wktOf) : wktOf;

            // EPSG:32633 maps to UTM84-33N, and LL84 is itself a dictionary code. LL27 is not a
            // dictionary code, and having nothing at all gives an empty code rather than null.
            Assert.Equal(expected, CoordSysUtil.GetCoordinateSystemCode(wkt, cs));
        }

        /// <summary>
        /// A code and its EPSG number must give the same WKT, which maps back to the code and ends
        /// with the EPSG authority clause. 27700 pairs with the empty code, so its two conversions
        /// must agree and carry no such clause.
        /// </summary>
        [Theory]
        [InlineData("UTM84-32N", 32632)]
        [InlineData("", 27700)]
        public void CodeAndEpsgNumber_GiveTheDictionaryWkt(string code, int epsg)
        {
            string byCode = CoordSysUtil.ConvertCoordinateSystemCodeToWkt(code);
            string byEpsg = CoordSysUtil.ConvertEpsgCodeToWkt(epsg);

            Assert.Equal(byCode, byEpsg);
            Assert.Equal(code, CoordSysUtil.GetCoordinateSystemCode(byEpsg, null));
            Assert.Equal(code.Length > 0, byEpsg.Contains("AUTHORITY[\"EPSG\",\"" + epsg + "\"]]"));
        }

        // Systems as WKT or as a code; the polygon inside a logical operator is found.
        [Fact]
        public void TransformExpression_ReprojectsThePolygonOfASpatialCondition()
        {
            string result = CoordSysUtil.TransformExpression("NAME = 'x' AND " + Square, CoordSysUtil.ConvertCoordinateSystemCodeToWkt("LL84"), "UTM84-32N");

            // The AND must survive with the spatial condition still as its right operand; only the
            // polygon inside it changes.
            var condition = (SpatialCondition)((BinaryLogicalOperator)Filter.Parse(result)).RightOperand;
            var polygon = (Polygon)OSGeo.FDO.Geometry.Wkb.Read(((GeometryValue)condition.Geometry).Geometry);
            // The closed ring keeps all five of its vertices.
            Assert.Equal(5, polygon.NumPoints);
            Assert.Equal(500000.0, polygon.Coordinates[0].X, 3);
            Assert.Equal(0.0, polygon.Coordinates[0].Y, 3);
            // The corner at 10 east lies about 111 km east of the central meridian, and the one at
            // 1 north about 110 km north of the equator. That is why loose lower bounds are enough
            // here.
            Assert.True(polygon.Coordinates[1].X > 611000 && polygon.Coordinates[2].Y > 110000);
        }

        // No spatial condition, no system, an unknown system, no polygon, a vertex that cannot
        // be transformed (a pole in Mercator): the expression comes back as it was.
        [Theory]
        [InlineData("NAME = 'x'", "LL84", "UTM84-32N")]
        [InlineData(Square, "", "UTM84-32N")]
        [InlineData(Square, "LL84", "LL27")]
        [InlineData("GEOM INTERSECTS GeomFromText('POINT (9 0)')", "LL84", "UTM84-32N")]
        [InlineData("GEOM INTERSECTS GeomFromText('POLYGON ((9 0, 10 0, 10 90, 9 0))')", "LL84", "WGS84.PseudoMercator")]
        public void TransformExpression_WithNothingToTransform_GivesTheExpressionUnchanged(string expression, string fromCs, string toCs)
        {
            // Assert.Same demands the very input string instance back, not an equal text rebuilt
            // from a parse.
            Assert.Same(expression, CoordSysUtil.TransformExpression(expression, fromCs, toCs));
        }

        [Fact]
        public void TransformBound_TransformsTheCorners()
        {
            // This is the same square as a box, so its corners follow the numbers traced for the
            // polygon above.
            BoundingCube bounds = CoordSysUtil.TransformBound(new BoundingCube(9, 0, 10, 1), "LL84", "UTM84-32N");

            Assert.Equal(500000.0, bounds.MinX, 3);
            Assert.Equal(0.0, bounds.MinY, 3);
            Assert.True(bounds.MaxX > 611000 && bounds.MaxY > 110000);
        }

        /// <summary>
        /// Each case must leave the box alone: an empty source system, a box of zero width (9 to
        /// 9), the unknown LL27, and a corner at 90 north, which Mercator cannot project.
        /// </summary>
        [Theory]
        [InlineData(9, 0, 10, 1, "", "UTM84-32N")]
        [InlineData(9, 0, 9, 1, "LL84", "UTM84-32N")]
        [InlineData(9, 0, 10, 1, "LL84", "LL27")]
        [InlineData(9, 0, 10, 90, "LL84", "WGS84.PseudoMercator")]
        public void TransformBound_WhenItCannotTransform_GivesTheBoundsUnchanged(double minX, double minY, double maxX, double maxY, string fromCs, string toCs)
        {
            var bounds = new BoundingCube(minX, minY, maxX, maxY);

            // Again the same object is expected back, not a copy with equal values.
            Assert.Same(bounds, CoordSysUtil.TransformBound(bounds, fromCs, toCs));
        }
    }
}
