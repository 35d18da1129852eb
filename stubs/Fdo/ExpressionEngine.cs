// Stand-in for the data-access layer's expression engine: evaluates expressions and filters on one row.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using OSGeo.FDO.Filter;
using OSGeo.FDO.Geometry;

[assembly: InternalsVisibleTo("AddData.Tests")]

namespace OSGeo.FDO.Expression
{
    internal static class ExpressionEngine
    {
        private static readonly ConcurrentDictionary<string, Func<object[], object>> Functions =
            new ConcurrentDictionary<string, Func<object[], object>>(StringComparer.OrdinalIgnoreCase);

        private static readonly ConcurrentDictionary<string, Regex> LikePatterns = new ConcurrentDictionary<string, Regex>();

        // Values are plain CLR values: null, long, double, decimal, string, bool, DateTime, byte[]
        // (geometry as WKB). Rows are keyed without case.
        internal static object Evaluate(Expression expression, IDictionary<string, object> row)
        {
            if (expression is ValueExpression)
            {
                return FromValue((ValueExpression)expression);
            }

            if (expression is Identifier)
            {
                return Lookup(((Identifier)expression).Text, row);
            }

            if (expression is BinaryExpression)
            {
                BinaryExpression binary = (BinaryExpression)expression;
                return Calculate(Evaluate(binary.LeftExpression, row), binary.Operation, Evaluate(binary.RightExpression, row));
            }

            if (expression is UnaryExpression)
            {
                return Calculate(0L, BinaryOperations.BinaryOperations_Subtract, Evaluate(((UnaryExpression)expression).Operand, row));
            }

            Function function = (Function)expression;
            object[] arguments = function.Arguments.Select(argument => Evaluate(argument, row)).ToArray();
            Func<object[], object> body;
            if (Functions.TryGetValue(function.Name, out body))
            {
                return body(arguments);
            }

            if (string.Equals(function.Name, "GeomFromText", StringComparison.OrdinalIgnoreCase) && arguments.Length == 1)
            {
                return arguments[0] == null ? null : Wkb.FromText(Convert.ToString(arguments[0], CultureInfo.InvariantCulture));
            }

            // Only functions added through RegisterFunction, plus GeomFromText with one argument,
            // are known here. Any other name throws. The FDO expression engine also has its own
            // built-in functions, such as Concat, Upper and Abs.
            throw new OSGeo.FDO.Common.Exception("Unknown function '" + function.Name + "'.");
        }

        internal static bool Matches(OSGeo.FDO.Filter.Filter filter, IDictionary<string, object> row)
        {
            return Test(filter, row) == true;
        }

        // Functions that expressions call by name, without case (ToDouble, RangeTable, ...). The
        // function gets its arguments evaluated, as CLR values.
        internal static void RegisterFunction(string name, Func<object[], object> function)
        {
            Functions[name] = function;
        }

        // The FDO value for a CLR value (DataValue subclasses, GeometryValue for WKB).
        internal static ValueExpression ToValue(object value)
        {
            if (value == null || value is DBNull)
            {
                return new StringValue(null);
            }

            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Boolean:
                    return new BooleanValue((bool)value);
                case TypeCode.Byte:
                    return new ByteValue((byte)value);
                case TypeCode.Int16:
                    return new Int16Value((short)value);
                case TypeCode.Int32:
                    return new Int32Value((int)value);
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                    return new Int64Value(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case TypeCode.Single:
                    return new SingleValue((float)value);
                case TypeCode.Double:
                    return new DoubleValue((double)value);
                case TypeCode.Decimal:
                    return new DecimalValue((decimal)value);
                case TypeCode.String:
                    return new StringValue((string)value);
                case TypeCode.DateTime:
                    return new DateTimeValue((DateTime)value);
            }

            if (value is byte[])
            {
                return new GeometryValue((byte[])value);
            }

            throw new OSGeo.FDO.Common.Exception("A value of type " + value.GetType().Name + " has no data-access value.");
        }

        // The CLR value of an FDO value: integers as long, reals as double.
        internal static object FromValue(ValueExpression value)
        {
            if (value is GeometryValue)
            {
                return ((GeometryValue)value).Geometry;
            }

            return Normalize(((DataValue)value).Value);
        }

        private static object Normalize(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }

            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case TypeCode.Single:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        private static object Lookup(string name, IDictionary<string, object> row)
        {
            object value;
            if (row.TryGetValue(name, out value))
            {
                return Normalize(value);
            }

            // A qualified name (CLASS.PROP or Schema:Class.PROP) falls back to its last part.
            int separator = name.LastIndexOfAny(new[] { '.', ':' });
            if (separator >= 0 && separator < name.Length - 1)
            {
                return Lookup(name.Substring(separator + 1), row);
            }

            throw new OSGeo.FDO.Common.Exception("The property '" + name + "' is not in the row.");
        }

        // SQL-like: any null operand gives null, as does a division by zero.
        private static object Calculate(object left, BinaryOperations operation, object right)
        {
            left = ToNumber(left);
            right = ToNumber(right);
            if (left == null || right == null)
            {
                return null;
            }

            if (left is long && right is long && operation != BinaryOperations.BinaryOperations_Divide)
            {
                long a = (long)left;
                long b = (long)right;
                try
                {
                    checked
                    {
                        switch (operation)
                        {
                            case BinaryOperations.BinaryOperations_Add:
                                return a + b;
                            case BinaryOperations.BinaryOperations_Subtract:
                                return a - b;
                            default:
                                return a * b;
                        }
                    }
                }
                catch (OverflowException)
                {
                    // Falls through to real numbers.
                }
            }

            if (!(left is double) && !(right is double))
            {
                decimal a = Convert.ToDecimal(left, CultureInfo.InvariantCulture);
                decimal b = Convert.ToDecimal(right, CultureInfo.InvariantCulture);
                try
                {
                    switch (operation)
                    {
                        case BinaryOperations.BinaryOperations_Add:
                            return a + b;
                        case BinaryOperations.BinaryOperations_Subtract:
                            return a - b;
                        case BinaryOperations.BinaryOperations_Multiply:
                            return a * b;
                        default:
                            if (b == 0)
                            {
                                return null;
                            }

                            // Integers divide to a real number, decimals stay decimal.
                            return left is decimal || right is decimal ? (object)(a / b) : (double)a / (double)b;
                    }
                }
                catch (OverflowException)
                {
                    // Falls through to real numbers.
                }
            }

            double x = Convert.ToDouble(left, CultureInfo.InvariantCulture);
            double y = Convert.ToDouble(right, CultureInfo.InvariantCulture);
            switch (operation)
            {
                case BinaryOperations.BinaryOperations_Add:
                    return x + y;
                case BinaryOperations.BinaryOperations_Subtract:
                    return x - y;
                case BinaryOperations.BinaryOperations_Multiply:
                    return x * y;
                default:
                    return y == 0 ? null : (object)(x / y);
            }
        }

        // A number as long, double or decimal; numeric text is read as a number.
        private static object ToNumber(object value)
        {
            value = Normalize(value);
            object number = TryNumber(value);
            if (value != null && number == null)
            {
                throw new OSGeo.FDO.Common.Exception("'" + value + "' is no number.");
            }

            return number;
        }

        // Three-valued: null when a null value makes the outcome unknown.
        private static bool? Test(OSGeo.FDO.Filter.Filter filter, IDictionary<string, object> row)
        {
            if (filter is BinaryLogicalOperator)
            {
                BinaryLogicalOperator logical = (BinaryLogicalOperator)filter;
                bool? left = Test(logical.LeftOperand, row);
                if (logical.Operation == BinaryLogicalOperations.And)
                {
                    return left == false ? false : And(left, Test(logical.RightOperand, row));
                }

                return left == true ? true : Or(left, Test(logical.RightOperand, row));
            }

            if (filter is UnaryLogicalOperator)
            {
                bool? operand = Test(((UnaryLogicalOperator)filter).Operand, row);
                return operand == null ? (bool?)null : !operand.Value;
            }

            if (filter is NullCondition)
            {
                return Lookup(((NullCondition)filter).PropertyName.Text, row) == null;
            }

            if (filter is ComparisonCondition)
            {
                ComparisonCondition comparison = (ComparisonCondition)filter;
                object left = Evaluate(comparison.LeftExpression, row);
                object right = Evaluate(comparison.RightExpression, row);
                if (left == null || right == null)
                {
                    return null;
                }

                if (comparison.Operation == ComparisonOperations.Like)
                {
                    return Like(left, right);
                }

                int order = Compare(left, right);
                switch (comparison.Operation)
                {
                    case ComparisonOperations.EqualTo:
                        return order == 0;
                    case ComparisonOperations.NotEqualTo:
                        return order != 0;
                    case ComparisonOperations.LessThan:
                        return order < 0;
                    case ComparisonOperations.LessThanOrEqualTo:
                        return order <= 0;
                    case ComparisonOperations.GreaterThan:
                        return order > 0;
                    default:
                        return order >= 0;
                }
            }

            if (filter is InCondition)
            {
                InCondition condition = (InCondition)filter;
                object value = Evaluate(condition.Expression, row);
                if (value == null)
                {
                    return null;
                }

                bool unknown = false;
                foreach (Expression item in condition.Values)
                {
                    object candidate = Evaluate(item, row);
                    if (candidate == null)
                    {
                        unknown = true;
                    }
                    else if (Compare(value, candidate) == 0)
                    {
                        return true;
                    }
                }

                return unknown ? (bool?)null : false;
            }

            SpatialCondition spatial = (SpatialCondition)filter;
            byte[] geometry = Lookup(spatial.PropertyName.Text, row) as byte[];
            byte[] other = Evaluate(spatial.Geometry, row) as byte[];
            if (geometry == null || other == null)
            {
                return null;
            }

            return Relate(Wkb.Read(geometry), spatial.Operation, Wkb.Read(other));
        }

        private static bool? And(bool? left, bool? right)
        {
            if (left == false || right == false)
            {
                return false;
            }

            return left == true && right == true ? true : (bool?)null;
        }

        private static bool? Or(bool? left, bool? right)
        {
            if (left == true || right == true)
            {
                return true;
            }

            return left == false && right == false ? false : (bool?)null;
        }

        // The feature's geometry against the condition's one, e.g. "GEOM WITHIN area": GEOM lies in area.
        private static bool Relate(NetTopologySuite.Geometries.Geometry geometry, SpatialOperations operation, NetTopologySuite.Geometries.Geometry other)
        {
            switch (operation)
            {
                case SpatialOperations.SpatialOperations_Contains:
                    return geometry.Contains(other);
                case SpatialOperations.SpatialOperations_Crosses:
                    return geometry.Crosses(other);
                case SpatialOperations.SpatialOperations_Disjoint:
                    return geometry.Disjoint(other);
                case SpatialOperations.SpatialOperations_Equals:
                    return geometry.EqualsTopologically(other);
                case SpatialOperations.SpatialOperations_Intersects:
                    return geometry.Intersects(other);
                case SpatialOperations.SpatialOperations_Overlaps:
                    return geometry.Overlaps(other);
                case SpatialOperations.SpatialOperations_Touches:
                    return geometry.Touches(other);
                case SpatialOperations.SpatialOperations_Within:
                    return geometry.Within(other);
                case SpatialOperations.SpatialOperations_CoveredBy:
                    return geometry.CoveredBy(other);
                case SpatialOperations.SpatialOperations_Inside:
                    // In the other's interior, touching its boundary nowhere.
                    return geometry.Relate(other, "TFF*FF***");
                default:
                    return geometry.EnvelopeInternal.Intersects(other.EnvelopeInternal);
            }
        }

        // LIKE with % (any run) and _ (one character), without case as the SQLite store does.
        private static bool Like(object value, object pattern)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            Regex regex = LikePatterns.GetOrAdd(Convert.ToString(pattern, CultureInfo.InvariantCulture), key =>
            {
                StringBuilder expression = new StringBuilder("^");
                foreach (char c in key)
                {
                    expression.Append(c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()));
                }

                return new Regex(expression.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            });
            return regex.IsMatch(text);
        }

        // Numbers of any width compare by value; a number and a text compare as numbers when the
        // text is numeric, else as texts. Texts compare by ordinal, as SQLite does.
        private static int Compare(object left, object right)
        {
            left = Normalize(left);
            right = Normalize(right);
            if (left is bool)
            {
                left = (bool)left ? 1L : 0L;
            }

            if (right is bool)
            {
                right = (bool)right ? 1L : 0L;
            }

            if (IsNumber(left) || IsNumber(right))
            {
                object a = TryNumber(left);
                object b = TryNumber(right);
                if (a != null && b != null)
                {
                    if (a is double || b is double)
                    {
                        return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
                    }

                    return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
                }
            }

            if (left is DateTime || right is DateTime)
            {
                DateTime a;
                DateTime b;
                if (ToDateTime(left, out a) && ToDateTime(right, out b))
                {
                    return a.CompareTo(b);
                }
            }

            if (left is byte[] && right is byte[])
            {
                return ((System.Collections.IStructuralComparable)left).CompareTo(right, Comparer<byte>.Default);
            }

            return string.CompareOrdinal(Text(left), Text(right));
        }

        private static bool IsNumber(object value)
        {
            return value is long || value is double || value is decimal;
        }

        // A number (long, double or decimal) as it is, numeric text as a long or else a double;
        // null for anything else.
        private static object TryNumber(object value)
        {
            if (IsNumber(value))
            {
                return value;
            }

            string text = value as string;
            long integer;
            double real;
            if (text != null && long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
            {
                return integer;
            }

            if (text != null && double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out real))
            {
                return real;
            }

            return null;
        }

        private static bool ToDateTime(object value, out DateTime result)
        {
            if (value is DateTime)
            {
                result = (DateTime)value;
                return true;
            }

            return DateTime.TryParse(value as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
        }

        private static string Text(object value)
        {
            if (value is DateTime)
            {
                return DateTimeValue.Text((DateTime)value);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
