// Stand-in for the outside namespace OSGeo.FDO.Expression.
using System;
using System.Collections.Generic;
using OSGeo.FDO.Schema;
using Autodesk.Map.IM.Graphic;

namespace OSGeo.FDO.Expression
{
    public class BinaryExpression : OSGeo.FDO.Expression.Expression
    {
        public BinaryExpression(OSGeo.FDO.Expression.Expression leftExpression, BinaryOperations operation, OSGeo.FDO.Expression.Expression rightExpression)
        {
        }

        public OSGeo.FDO.Expression.Expression LeftExpression { get { throw new NotSupportedException(); } }

        public BinaryOperations Operation { get { throw new NotSupportedException(); } }

        public OSGeo.FDO.Expression.Expression RightExpression { get { throw new NotSupportedException(); } }
    }

    public enum BinaryOperations
    {
        BinaryOperations_Add,
        BinaryOperations_Divide,
        BinaryOperations_Multiply,
        BinaryOperations_Subtract,
    }

    public class BLOBValue : DataValue
    {
        public byte[] Data { get { throw new NotSupportedException(); } }
    }

    public class BooleanValue : DataValue
    {
        public bool Boolean { get { throw new NotSupportedException(); } }
    }

    public class ByteValue : DataValue
    {
        public byte Byte { get { throw new NotSupportedException(); } }
    }

    public class CLOBValue : DataValue
    {
        public byte[] Data { get { throw new NotSupportedException(); } }
    }

    public abstract class DataValue : ValueExpression
    {
        public OSGeo.FDO.Schema.DataType DataType { get { throw new NotSupportedException(); } }

        public bool IsNull()
        {
            throw new NotSupportedException();
        }
    }

    public class DateTimeValue : DataValue
    {
        public DateTime DateTime { get { throw new NotSupportedException(); } }
    }

    public class DecimalValue : DataValue
    {
        public double Decimal { get { throw new NotSupportedException(); } }
    }

    public class DoubleValue : DataValue
    {
        public DoubleValue(DataValue src, bool nullIfIncompatible, bool shift, bool truncate)
        {
        }

        public double Double { get { throw new NotSupportedException(); } }
    }

    public abstract class Expression
    {
        public static OSGeo.FDO.Expression.Expression Parse(string expressionText)
        {
            throw new NotSupportedException();
        }
    }

    public class GeometryValue : ValueExpression, IDisposable
    {
        public byte[] Geometry { get; set; }

        public bool IsNull()
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
        }
    }

    public class Identifier : OSGeo.FDO.Expression.Expression
    {
        public Identifier(string text)
        {
        }

        public string Text { get { throw new NotSupportedException(); } }
    }

    public class Int16Value : DataValue
    {
        public short Int16 { get { throw new NotSupportedException(); } }
    }

    public class Int32Value : DataValue
    {
        public int Int32 { get { throw new NotSupportedException(); } }
    }

    public class Int64Value : DataValue
    {
        public long Int64 { get { throw new NotSupportedException(); } }
    }

    public class SingleValue : DataValue
    {
        public float Single { get { throw new NotSupportedException(); } }
    }

    public class StringValue : DataValue
    {
        public string String { get { throw new NotSupportedException(); } }
    }

    public abstract class ValueExpression : OSGeo.FDO.Expression.Expression
    {

    }
}
