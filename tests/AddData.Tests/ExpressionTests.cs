/*
 * Tests the OSGeo.FDO expression and filter parsers by printing parsed text back and comparing it
 * with the input or with a second parse. Also tests ExpressionEngine by matching filters and
 * evaluating expressions against the one row that Row() builds.
 */
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Exchange.AddData.Utils;
using OSGeo.FDO.Expression;
using OSGeo.FDO.Filter;
using OSGeo.FDO.Geometry;
using Xunit;

namespace Autodesk.Map.IM.Exchange.AddData.Tests
{
    public class ExpressionTests
    {
        private const string Square = "POLYGON ((0 0, 10 0, 10 10, 0 10, 0 0))";

        // The forms the plug-in writes: a range table of ToDouble terms, and the arithmetic that
        // the reverse mapping turns around.
        [Fact]
        public void ExpressionsThePlugInWritesRoundTrip()
        {
            RangeTableUtil table = new RangeTableUtil { PropertyName = "PIPE_TYPE", SourceIsDigital = true, TargetIsDigital = false, DefaultTargetValue = "Other" };
            table.ValueMapping.Add(new DataPair { Source = 1L, Target = "Steel" });
            table.ValueMapping.Add(new DataPair { Source = 2.5, Target = "Cast, iron" });
            string written = table.WriteExpression();

            // The written text can be compact; printing its parse gives the spaced form, and a
            // second parse must reproduce that form.
            string text = Expression.Parse(written).ToString();
            Assert.Equal("RangeTable(ToDouble(PIPE_TYPE), ToDouble('1'), 'Steel', ToDouble('2.5'), 'Cast, iron', 'Other')", text);
            Assert.Equal(text, Expression.Parse(text).ToString());
            Assert.Equal("X * 2", Expression.Parse("X * 2").ToString());
        }

        [Theory]
        [InlineData("NAME LIKE 'a%' AND NOT (CODE IS NULL) OR TYPE IN (1, 2.5, 'x''y')")]
        [InlineData("GEOM INTERSECTS GeomFromText('" + Square + "') AND NOT (GEOM TOUCHES GeomFromText('POINT (1 2)'))")]
        public void FilterTextRoundTrips(string text)
        {
            Assert.Equal(text, Filter.Parse(text).ToString());
        }

        /// <summary>
        /// The row holds A=1, C=0 and N=null. AND binds tighter, so the first case is true from
        /// A=1, while the bracketed one fails on C=0. A comparison with null is not true, and
        /// neither is its NOT. The row's line from (1 1) to (9 9) lies inside the square and misses
        /// the point (10 5). It meets the other line only by envelope.
        /// </summary>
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

        /// <summary>
        /// With A=1 and B=2, 1*2 + 2/4 is 2.5, so dividing whole numbers keeps the fraction, and
        /// -(2-5)*2 is 6 as a long. A null operand or a division by zero gives null. twice(B+1) is
        /// 6 and twice(N) is 1, leaving 5.
        /// </summary>
        [Theory]
        [InlineData("A * 2 + B / 4", 2.5)]
        [InlineData("-(B - 5) * 2", 6L)]
        [InlineData("A + N", null)]
        [InlineData("A / 0", null)]
        [InlineData("twice(B + 1) - twice(N)", 5L)]
        public void ExpressionEvaluatesOnRow(string text, object expected)
        {
            // This runs once per case, so registering the same name again must be accepted. The
            // call written as twice reaches TWICE.
            ExpressionEngine.RegisterFunction("TWICE", args => args[0] == null ? 1L : (long)args[0] * 2);
            Assert.Equal(expected, ExpressionEngine.Evaluate(Expression.Parse(text), Row()));
        }

        /// <summary>
        /// The keys ignore case, which is why "name" in a filter finds NAME.
        /// </summary>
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
