// Stand-in for the outside namespace OSGeo.FDO.Expression.
using System;
using System.Collections.Generic;
using System.Globalization;
using OSGeo.FDO.Geometry;
using OSGeo.FDO.Schema;

namespace OSGeo.FDO.Expression
{
    public class BinaryExpression : OSGeo.FDO.Expression.Expression
    {
        public BinaryExpression(OSGeo.FDO.Expression.Expression leftExpression, BinaryOperations operation, OSGeo.FDO.Expression.Expression rightExpression)
        {
            this.LeftExpression = leftExpression;
            this.Operation = operation;
            this.RightExpression = rightExpression;
        }

        public OSGeo.FDO.Expression.Expression LeftExpression { get; }

        public BinaryOperations Operation { get; }

        public OSGeo.FDO.Expression.Expression RightExpression { get; }

        internal override int Precedence
        {
            get
            {
                return this.Operation == BinaryOperations.BinaryOperations_Add || this.Operation == BinaryOperations.BinaryOperations_Subtract ? 1 : 2;
            }
        }

        public override string ToString()
        {
            string symbol;
            switch (this.Operation)
            {
                case BinaryOperations.BinaryOperations_Add:
                    symbol = " + ";
                    break;
                case BinaryOperations.BinaryOperations_Subtract:
                    symbol = " - ";
                    break;
                case BinaryOperations.BinaryOperations_Multiply:
                    symbol = " * ";
                    break;
                default:
                    symbol = " / ";
                    break;
            }

            // Operators group from the left, so a right operand of the same rank keeps its parentheses.
            return Wrap(this.LeftExpression, this.LeftExpression.Precedence < this.Precedence) + symbol
                + Wrap(this.RightExpression, this.RightExpression.Precedence <= this.Precedence);
        }
    }

    public enum BinaryOperations
    {
        BinaryOperations_Add,
        BinaryOperations_Divide,
        BinaryOperations_Multiply,
        BinaryOperations_Subtract,
    }

    // A minus sign before an expression that is no number literal.
    internal class UnaryExpression : OSGeo.FDO.Expression.Expression
    {
        internal UnaryExpression(OSGeo.FDO.Expression.Expression operand)
        {
            this.Operand = operand;
        }

        internal OSGeo.FDO.Expression.Expression Operand { get; }

        internal override int Precedence { get { return 3; } }

        public override string ToString()
        {
            return "-" + Wrap(this.Operand, this.Operand.Precedence < 3);
        }
    }

    // A call of a function from the registry of ExpressionEngine (ToDouble, RangeTable, ...).
    internal class Function : OSGeo.FDO.Expression.Expression
    {
        internal Function(string name, IList<OSGeo.FDO.Expression.Expression> arguments)
        {
            this.Name = name;
            this.Arguments = new List<OSGeo.FDO.Expression.Expression>(arguments);
        }

        internal string Name { get; }

        internal List<OSGeo.FDO.Expression.Expression> Arguments { get; }

        public override string ToString()
        {
            return this.Name + "(" + string.Join(", ", this.Arguments) + ")";
        }
    }

    public class BLOBValue : DataValue
    {
        internal BLOBValue(byte[] data)
        {
            this.Data = data;
        }

        public byte[] Data { get; }

        public override DataType DataType { get { return DataType.DataType_BLOB; } }

        internal override object Value { get { return this.Data; } }

        internal override string WriteValue()
        {
            throw new NotSupportedException("A BLOB value has no text form.");
        }
    }

    public class BooleanValue : DataValue
    {
        private readonly bool? value;

        internal BooleanValue(bool? value)
        {
            this.value = value;
        }

        public bool Boolean { get { return Get(this.value); } }

        public override DataType DataType { get { return DataType.DataType_Boolean; } }

        internal override object Value { get { return this.value; } }

        internal override string WriteValue()
        {
            return this.value.Value ? "TRUE" : "FALSE";
        }
    }

    public class ByteValue : DataValue
    {
        private readonly byte? value;

        internal ByteValue(byte? value)
        {
            this.value = value;
        }

        public byte Byte { get { return Get(this.value); } }

        public override DataType DataType { get { return DataType.DataType_Byte; } }

        internal override object Value { get { return this.value; } }

        internal override string WriteValue()
        {
            return this.value.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class CLOBValue : DataValue
    {
        internal CLOBValue(byte[] data)
        {
            this.Data = data;
        }

        public byte[] Data { get; }

        public override DataType DataType { get { return DataType.DataType_CLOB; } }

        internal override object Value { get { return this.Data; } }

        internal override string WriteValue()
        {
            throw new NotSupportedException("A CLOB value has no text form.");
        }
    }

    public abstract class DataValue : ValueExpression
    {
        public abstract OSGeo.FDO.Schema.DataType DataType { get; }

        // The CLR value, null when the value is null.
        internal abstract object Value { get; }

        public bool IsNull()
        {
            return this.Value == null;
        }

        public override string ToString()
        {
            return this.IsNull() ? "NULL" : this.WriteValue();
        }

        internal abstract string WriteValue();

        internal static T Get<T>(T? value) where T : struct
        {
            if (value == null)
            {
                throw new OSGeo.FDO.Common.Exception("The value is null.");
            }

            return value.Value;
        }
    }

    public class DateTimeValue : DataValue
    {
        // The text form of a date and time, which Text writes and the parser reads.
        internal const string TextFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

        private readonly DateTime? value;

        internal DateTimeValue(DateTime? value)
        {
            this.value = value;
        }

        public DateTime DateTime { get { return Get(this.value); } }

        public override DataType DataType { get { return DataType.DataType_DateTime; } }

        internal override object Value { get { return this.value; } }

        internal override string WriteValue()
        {
            return "TIMESTAMP '" + Text(this.value.Value) + "'";
        }

        // The fraction of a second is written only as far as it is not zero.
        internal static string Text(DateTime value)
        {
            return value.ToString(TextFormat, CultureInfo.InvariantCulture).TrimEnd('.');
        }
    }

    public class DecimalValue : DataValue
    {
        private readonly decimal? value;

        internal DecimalValue(decimal? value)
        {
            this.value = value;
        }

        public double Decimal { get { return (double)Get(this.value); } }

        public override DataType DataType { get { return DataType.DataType_Decimal; } }

        internal override object Value { get { return this.value; } }

        internal override string WriteValue()
        {
            return this.value.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class DoubleValue : DataValue
    {
        private readonly double? value;

        internal DoubleValue(double? value)
        {
            this.value = value;
        }

        // Converts a number of any type; every number fits a double, so shift and truncate
        // (for values out of range) never apply. Other types are incompatible.
        public DoubleValue(DataValue src, bool nullIfIncompatible, bool shift, bool truncate)
        {
            if (src == null || src.IsNull())
            {
                return;
            }

            switch (src.DataType)
            {
                case DataType.DataType_Byte:
                case DataType.DataType_Int16:
                case DataType.DataType_Int32:
                case DataType.DataType_Int64:
                case DataType.DataType_Single:
                case DataType.DataType_Double:
                case DataType.DataType_Decimal:
                    this.value = Convert.ToDouble(src.Value, CultureInfo.InvariantCulture);
                    break;
                default:
                    if (!nullIfIncompatible)
                    {
                        throw new OSGeo.FDO.Common.Exception("A " + src.DataType + " value cannot be converted to a double.");
                    }

                    break;
            }
        }

        public double Double { get { return Get(this.value); } }

        public override DataType DataType { get { return DataType.DataType_Double; } }

        internal override object Value { get { return this.value; } }

        internal override string WriteValue()
        {
            return WriteReal(this.value.Value.ToString("R", CultureInfo.InvariantCulture));
        }

        // Keeps a point or exponent so that the text reads back as a real number.
        internal static string WriteReal(string text)
        {
            return text.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? text + ".0" : text;
        }
    }

    public abstract class Expression
    {
        // Reads the text that ToString writes.
        public static OSGeo.FDO.Expression.Expression Parse(string expressionText)
        {
            return ExpressionParser.ParseExpression(expressionText);
        }

        // The binding strength when written: 1 for + -, 2 for * /, 3 for a minus sign, 4 for operands.
        internal virtual int Precedence { get { return 4; } }

        internal static string Wrap(object part, bool parentheses)
        {
            return parentheses ? "(" + part + ")" : part.ToString();
        }
    }

    public class GeometryValue : ValueExpression, IDisposable
    {
        internal GeometryValue(byte[] geometry)
        {
            this.Geometry = geometry;
        }

        // WKB.
        public byte[] Geometry { get; set; }

        public bool IsNull()
        {
            return this.Geometry == null;
        }

        public override string ToString()
        {
            return this.IsNull() ? "NULL" : "GeomFromText(" + StringValue.Quote(Wkb.ToText(this.Geometry)) + ")";
        }

        /// <summary>
        /// The empty body here frees nothing, unlike the FDO class, whose Dispose releases the
        /// native geometry value it wraps.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Identifier : OSGeo.FDO.Expression.Expression
    {
        public Identifier(string text)
        {
            this.Text = text;
        }

        // The name as given, qualified names included (CLASS.PROP, Schema:Class).
        public string Text { get; }

        public override string ToString()
        {
            return ExpressionParser.IsPlainName(this.Text) ? this.Text : OSGeo.FDO.Connections.SqliteStore.Quote(this.Text);
        }
    }

    public class Int16Value : DataValue
    {
        private readonly short? value;

        internal Int16Value(short? value)
        {
            this.value = value;
        }

        public short Int16 { get { return Get(this.value); } }

        public override DataType DataType { get { return DataType.DataType_Int16; } }

        internal override object Value { get { return this.value; } }

        internal override string WriteValue()
        {
            return this.value.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class Int32Value : DataValue
    {
        private readonly int? value;

        internal Int32Value(int? value)
        {
            this.value = value;
        }

        public int Int32 { get { return Get(this.value); } }

        public override DataType DataType { get { return DataType.DataType_Int32; } }

        internal override object Value { get { return this.value; } }

        internal override string WriteValue()
        {
            return this.value.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class Int64Value : DataValue
    {
        private readonly long? value;

        internal Int64Value(long? value)
        {
            this.value = value;
        }

        public long Int64 { get { return Get(this.value); } }

        public override DataType DataType { get { return DataType.DataType_Int64; } }

        internal override object Value { get { return this.value; } }

        internal override string WriteValue()
        {
            return this.value.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class SingleValue : DataValue
    {
        private readonly float? value;

        internal SingleValue(float? value)
        {
            this.value = value;
        }

        public float Single { get { return Get(this.value); } }

        public override DataType DataType { get { return DataType.DataType_Single; } }

        internal override object Value { get { return this.value; } }

        internal override string WriteValue()
        {
            return DoubleValue.WriteReal(this.value.Value.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    public class StringValue : DataValue
    {
        internal StringValue(string value)
        {
            this.String = value;
        }

        public string String { get; }

        public override DataType DataType { get { return DataType.DataType_String; } }

        internal override object Value { get { return this.String; } }

        internal override string WriteValue()
        {
            return Quote(this.String);
        }

        internal static string Quote(string text)
        {
            return "'" + text.Replace("'", "''") + "'";
        }
    }

    public abstract class ValueExpression : OSGeo.FDO.Expression.Expression
    {

    }
}
