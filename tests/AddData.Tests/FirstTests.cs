/*
 * Tests RangeTableUtil writing a RangeTable expression and reading it back into pairs, type flags
 * and a default, and its refusal of malformed text. Also tests GisFileSource's coordinate system
 * description after overrides, and DataSourceFactory rejecting a type that is not a data source.
 * None of these tests needs the host fixture.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.Map.IM.Exchange.AddData.Context;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using Xunit;

namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    public class FirstTests
    {
        [Fact]
        public void RangeTableIsWrittenAndReadBack()
        {
            // The third pair maps 3 to 0, which equals the default, and the written text leaves
            // that pair out; the default is written last.
            RangeTableUtil numbers = new RangeTableUtil() { PropertyName = "CLASS_ID", DefaultTargetValue = 0L };
            numbers.SetSourceList(new object[] { 1L, 2L, 3L });
            numbers.ValueMapping[0].Target = 10L;
            numbers.ValueMapping[1].Target = 20L;
            numbers.ValueMapping[2].Target = 0L;
            string written = numbers.WriteExpression();
            Assert.Equal("RangeTable(ToDouble(CLASS_ID),ToDouble('1'),ToDouble('10'),ToDouble('2'),ToDouble('20'),ToDouble('0'))", written);

            RangeTableUtil read = new RangeTableUtil();
            Assert.True(read.ReadExpression(written));
            Assert.Equal("CLASS_ID", read.PropertyName);
            Assert.True(read.SourceIsDigital);
            Assert.Equal(new object[] { 1L, 2L }, read.ValueMapping.Select(pair => pair.Source));
            Assert.Equal(new object[] { 10L, 20L }, read.ValueMapping.Select(pair => pair.Target));
            Assert.Equal(0L, read.DefaultTargetValue);

            RangeTableUtil strings = new RangeTableUtil() { PropertyName = "KIND", SourceIsDigital = false, TargetIsDigital = false, DefaultTargetValue = "other" };
            strings.SetSourceList(new object[] { "a,b", "c" });
            strings.ValueMapping[0].Target = "x";
            strings.ValueMapping[1].Target = "y";
            written = strings.WriteExpression();
            Assert.Equal("RangeTable(KIND,'a,b','x','c','y','other')", written);

            read = new RangeTableUtil();
            Assert.True(read.ReadExpression(written));
            Assert.False(read.SourceIsDigital);
            Assert.False(read.TargetIsDigital);
            Assert.Equal(new object[] { "a,b", "c" }, read.ValueMapping.Select(pair => pair.Source));
            Assert.Equal("other", read.DefaultTargetValue);

            // Numbers are written with invariant decimals and read back so in any culture.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes 1,5, so this proves that the invariant '1.5' is still read as
            // 1.5. The finally block restores the culture for the tests that follow.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                read = new RangeTableUtil();
                Assert.True(read.ReadExpression("RangeTable(ToDouble(D),ToDouble('1.5'),'thin','thick')"));
                Assert.Equal(1.5, read.ValueMapping[0].Source);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Each text is refused. The first uses a function other than RangeTable. The second has
        /// three arguments, an odd count, where a property plus pairs plus a default always makes
        /// an even one. The third has three single quotes, so one string never closes.
        /// </summary>
        [Theory]
        [InlineData("Table(ToDouble(A),ToDouble('1'),ToDouble('2'),NULL)")]
        [InlineData("RangeTable(A,'1','2')")]
        [InlineData("RangeTable(A,'open,ToDouble('2'),NULL)")]
        public void MalformedRangeTableIsRefused(string text)
        {
            Assert.False(new RangeTableUtil().ReadExpression(text));
        }

        [Fact]
        public void CoordinateSystemDescriptionFollowsTheEffectiveCodes()
        {
            GisFileSource source = new GisFileSource();
            CSOverridingContextList contexts = new CSOverridingContextList();
            contexts.Add(new CSOverridingContext() { OriginalCSCode = "UTM84-32N" });
            contexts.Add(new CSOverridingContext() { OriginalCSCode = "LL84", OverridingCSCode = "UTM84-32N" });
            // Both contexts end at UTM84-32N, the first by its original code and the second by its
            // override, so one code is reported.
            source.UpdateCoordinateSystemOverriding(contexts);
            Assert.Equal("UTM84-32N", source.CoordinateSystemDescription);

            // An empty override counts as none, which leaves LL84 and UTM84-32N, so the
            // multiple-systems message appears.
            contexts[1].OverridingCSCode = string.Empty;
            source.UpdateCoordinateSystemOverriding(contexts);
            Assert.Equal("Multiple Coordinate Systems.", source.CoordinateSystemDescription);
        }

        [Fact]
        public void FactoryRefusesATypeThatIsNotADataSource()
        {
            // A type that is not a data source stops construction with an exception rather than
            // being skipped.
            AddDataException error = Assert.Throws<AddDataException>(() => new DataSourceFactory(new Type[] { typeof(string) }, true));
            Assert.Equal("Type is not data source.", error.Message);
        }
    }
}
