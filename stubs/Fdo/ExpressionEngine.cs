// Stand-in for the data-access layer's expression engine: evaluates expressions and filters on one row.
using System;
using System.Collections.Generic;

namespace OSGeo.FDO.Expression
{
    internal static class ExpressionEngine
    {
        // Values are plain CLR values: null, long, double, decimal, string, bool, DateTime, byte[]
        // (geometry as WKB). Row keys are matched without case.
        internal static object Evaluate(Expression expression, IDictionary<string, object> row)
        {
            throw new NotSupportedException();
        }

        internal static bool Matches(OSGeo.FDO.Filter.Filter filter, IDictionary<string, object> row)
        {
            throw new NotSupportedException();
        }

        // Functions that expressions call by name, without case (ToDouble, RangeTable, ...).
        internal static void RegisterFunction(string name, Func<object[], object> function)
        {
            throw new NotSupportedException();
        }

        // The FDO value for a CLR value (DataValue subclasses, GeometryValue for WKB).
        internal static ValueExpression ToValue(object value)
        {
            throw new NotSupportedException();
        }

        // The CLR value of an FDO value.
        internal static object FromValue(ValueExpression value)
        {
            throw new NotSupportedException();
        }
    }
}
