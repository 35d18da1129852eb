using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Filter;
using OSGeo.FDO.Geometry;
using OSGeo.FDO.Schema;
using Xunit;

namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    public class ExpressionTests
    {
        private const string Square = "POLYGON ((0 0, 10 0, 10 10, 0 10, 0 0))";

        [Fact]
        public void RangeTableWrittenByThePlugInParsesAndReadsBack()
        {
            RangeTableUtil table = new RangeTableUtil { PropertyName = "PIPE_TYPE", SourceIsDigital = true, TargetIsDigital = false, DefaultTargetValue = "Other" };
            table.ValueMapping.Add(new DataPair { Source = 1L, Target = "Steel" });
            table.ValueMapping.Add(new DataPair { Source = 2.5, Target = "Cast, iron" });
            string written = table.WriteExpression();

            string text = Expression.Parse(written).ToString();
            Assert.Equal("RangeTable(ToDouble(PIPE_TYPE), ToDouble('1'), 'Steel', ToDouble('2.5'), 'Cast, iron', 'Other')", text);
            Assert.Equal(text, Expression.Parse(text).ToString());

            RangeTableUtil read = new RangeTableUtil();
            Assert.True(read.ReadExpression(text));
            Assert.Equal("PIPE_TYPE", read.PropertyName);
            Assert.Equal("Other", read.DefaultTargetValue);
            Assert.Equal(new object[] { 1L, 2.5 }, new[] { read.ValueMapping[0].Source, read.ValueMapping[1].Source });
            Assert.Equal(new object[] { "Steel", "Cast, iron" }, new[] { read.ValueMapping[0].Target, read.ValueMapping[1].Target });
        }

        [Theory]
        [InlineData("X * 2")]
        [InlineData("(A + B) * 2.5 - -3 / \"MY COL\"")]
        [InlineData("A - (B - C)")]
        [InlineData("Concat(Default:PIPE.NAME, 'it''s', NULL, TRUE)")]
        public void ExpressionTextRoundTrips(string text)
        {
            Assert.Equal(text, Expression.Parse(text).ToString());
        }

        [Theory]
        [InlineData("NAME LIKE 'a%' AND NOT (CODE IS NULL) OR TYPE IN (1, 2.5, 'x''y')")]
        [InlineData("(A = 1 OR B <> 2) AND C >= TIMESTAMP '2024-05-01 10:30:00' AND D <= -0.5")]
        [InlineData("GEOM INTERSECTS GeomFromText('" + Square + "') AND NOT (GEOM TOUCHES GeomFromText('POINT (1 2)'))")]
        [InlineData("\"WITHIN\" > 1 OR GEOM ENVELOPEINTERSECTS GeomFromText('LINESTRING (0 0, 5 5)')")]
        public void FilterTextRoundTrips(string text)
        {
            Assert.Equal(text, Filter.Parse(text).ToString());
        }

        [Fact]
        public void FilterTreeHoldsTheSpatialConditionsGeometry()
        {
            BinaryLogicalOperator and = Assert.IsType<BinaryLogicalOperator>(Filter.Parse("A IS NOT NULL AND GEOM WITHIN GeomFromText('" + Square + "')"));
            Assert.IsType<NullCondition>(Assert.IsType<UnaryLogicalOperator>(and.LeftOperand).Operand);
            GeometryValue value = Assert.IsType<GeometryValue>(Assert.IsType<SpatialCondition>(and.RightOperand).Geometry);

            // The condition writes the geometry it holds, as CoordSysUtil replaces it.
            using (FgfGeometryFactory factory = new FgfGeometryFactory())
            {
                IPolygon polygon = Assert.IsAssignableFrom<IPolygon>(factory.CreateGeometryFromFgf(value.Geometry));
                DirectPositionCollection moved = new DirectPositionCollection();
                for (int i = 0; i < polygon.ExteriorRing.Positions.Count; i++)
                {
                    moved.Add(factory.CreatePositionXY(polygon.ExteriorRing.Positions[i].X + 100, polygon.ExteriorRing.Positions[i].Y));
                }

                value.Geometry = factory.GetFgf(factory.CreatePolygon(factory.CreateLinearRing(moved), null));
            }

            Assert.Equal("NOT (A IS NULL) AND GEOM WITHIN GeomFromText('POLYGON ((100 0, 110 0, 110 10, 100 10, 100 0))')", and.ToString());
        }

        [Theory]
        [InlineData("5", DataType.DataType_Int32)]
        [InlineData("-5000000000", DataType.DataType_Int64)]
        [InlineData("2.0", DataType.DataType_Double)]
        [InlineData("1E-07", DataType.DataType_Double)]
        [InlineData("'5'", DataType.DataType_String)]
        public void NumbersParseToTheirDataType(string text, DataType type)
        {
            DataValue value = Assert.IsAssignableFrom<DataValue>(Expression.Parse(text));
            Assert.Equal(type, value.DataType);
            DoubleValue converted = new DoubleValue(value, true, true, false);
            Assert.Equal(type == DataType.DataType_String, converted.IsNull());
            Assert.Equal(text, value.ToString());
        }

        [Theory]
        [InlineData("")]
        [InlineData("X = ")]
        [InlineData("X = 'open")]
        [InlineData("(X = 1")]
        [InlineData("X + 1 IS NULL")]
        [InlineData("GEOM WITHIN GeomFromText('POLYGON ((0 0')")]
        public void MalformedFilterFails(string text)
        {
            Assert.Throws<OSGeo.FDO.Common.Exception>(() => Filter.Parse(text));
        }

        [Theory]
        [InlineData("A = 1 OR B = 2 AND C = 3", true)]
        [InlineData("(A = 1 OR B = 2) AND C = 3", false)]
        [InlineData("N = NULL OR NOT (N = 1)", false)]
        [InlineData("N IS NULL AND NOT (A IS NULL)", true)]
        [InlineData("NOT (N IN (1, 2)) OR A IN (NULL, 1)", true)]
        [InlineData("name LIKE 'st_el%' AND NAME NOT LIKE '%x%'", true)]
        [InlineData("B = 2.0 AND A < '10' AND NAME > 'Steak' AND R = 2.5", true)]
        [InlineData("WHEN > TIMESTAMP '2024-01-01 00:00:00' AND WHEN < DATE '2024-03-01'", true)]
        [InlineData("GEOM WITHIN GeomFromText('" + Square + "') AND GEOM INSIDE GeomFromText('" + Square + "')", true)]
        [InlineData("GEOM INTERSECTS GeomFromText('POINT (10 5)') OR GEOM TOUCHES GeomFromText('POINT (10 5)')", false)]
        [InlineData("GEOM ENVELOPEINTERSECTS GeomFromText('LINESTRING (5 0, 20 3)') AND GEOM DISJOINT GeomFromText('LINESTRING (5 0, 20 3)')", true)]
        public void FilterMatchesRow(string filter, bool expected)
        {
            Assert.Equal(expected, ExpressionEngine.Matches(Filter.Parse(filter), Row()));
        }

        [Theory]
        [InlineData("A * 2 + B / 4", 2.5)]
        [InlineData("-(B - 5) * 2", 6L)]
        [InlineData("A + N", null)]
        [InlineData("A / 0", null)]
        [InlineData("twice(B + 1) - twice(N)", 5L)]
        public void ExpressionEvaluatesOnRow(string text, object expected)
        {
            ExpressionEngine.RegisterFunction("TWICE", args => args[0] == null ? 1L : (long)args[0] * 2);
            Assert.Equal(expected, ExpressionEngine.Evaluate(Expression.Parse(text), Row()));
        }

        [Fact]
        public void UnknownPropertyOrFunctionFails()
        {
            Assert.Throws<OSGeo.FDO.Common.Exception>(() => ExpressionEngine.Matches(Filter.Parse("MISSING = 1"), Row()));
            Assert.Throws<OSGeo.FDO.Common.Exception>(() => ExpressionEngine.Evaluate(Expression.Parse("NoSuch(A)"), Row()));
        }

        private static Dictionary<string, object> Row()
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "A", 1L },
                { "C", 0L },
                { "B", 2 },
                { "R", 2.5m },
                { "N", null },
                { "NAME", "Steel pipe" },
                { "WHEN", new DateTime(2024, 2, 1) },
                { "GEOM", Wkb.FromText("LINESTRING (1 1, 9 9)") },
            };
        }
    }
}
