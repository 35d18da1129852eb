namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    using System.Text.RegularExpressions;
    using Autodesk.Map.IM.Exchange.AddData.Utils;
    using Xunit;

    public class CoordinateSystemTests
    {
        [Theory]
        [InlineData("EPSG:4326", null, 4326)]
        [InlineData("32632", "", 32632)]
        [InlineData("EPSG:4326", "GEOGCS[\"WGS 84\"]", null)]
        [InlineData("EPSG:x", null, null)]
        [InlineData("LL84", null, null)]
        [InlineData("", null, null)]
        public void TryGetEPSGCodeReadsTheNumberOnlyWithoutWkt(string cs, string wkt, int? expected)
        {
            Assert.Equal(expected, CoordSysUtil.TryGetEPSGCode(cs, wkt));
        }

        // The WKT is matched first (by authority code, or by definition when it has none), then
        // the name: an EPSG number, the system's name, and at last a code of the dictionary.
        [Theory]
        [InlineData("UTM84-32N", "", "UTM84-32N")]
        [InlineData("UTM84-32N*", "", "UTM84-32N")]
        [InlineData("GEOGCS[", "EPSG:32633", "UTM84-33N")]
        [InlineData(null, "WGS 84 / Pseudo-Mercator", "WGS84.PseudoMercator")]
        [InlineData(null, "LL84", "LL84")]
        [InlineData(null, "LL27", "")]
        [InlineData(null, null, "")]
        public void GetCoordinateSystemCodeMatchesWktThenName(string wktOf, string cs, string expected)
        {
            string wkt = wktOf;
            if (wktOf != null && wktOf.StartsWith("UTM"))
            {
                wkt = CoordSysUtil.ConvertCoordinateSystemCodeToWkt(wktOf.TrimEnd('*'));
                if (wktOf.EndsWith("*"))
                {
                    wkt = Regex.Replace(wkt, ",AUTHORITY\\[\"EPSG\",\"\\d+\"\\]", string.Empty);
                }
            }

            Assert.Equal(expected, CoordSysUtil.GetCoordinateSystemCode(wkt, cs));
        }

        [Theory]
        [InlineData("UTM84-32N", 32632)]
        [InlineData("LL84", 4326)]
        [InlineData("", 27700)]
        public void CodeAndEpsgNumberGiveTheDictionaryWkt(string code, int epsg)
        {
            string byCode = CoordSysUtil.ConvertCoordinateSystemCodeToWkt(code);
            string byEpsg = CoordSysUtil.ConvertEpsgCodeToWkt(epsg);

            Assert.Equal(byCode, byEpsg);
            Assert.Equal(code, CoordSysUtil.GetCoordinateSystemCode(byEpsg, null));
            Assert.Equal(code.Length > 0, byEpsg.Contains("AUTHORITY[\"EPSG\",\"" + epsg + "\"]]"));
        }
    }
}
