// Stand-in for the outside namespace OSGeo.FDO.Filter.
using System.Collections.Generic;
using OSGeo.FDO.Expression;

namespace OSGeo.FDO.Filter
{
    public class BinaryLogicalOperator : OSGeo.FDO.Filter.Filter
    {
        internal BinaryLogicalOperator(OSGeo.FDO.Filter.Filter leftOperand, BinaryLogicalOperations operation, OSGeo.FDO.Filter.Filter rightOperand)
        {
            this.LeftOperand = leftOperand;
            this.Operation = operation;
            this.RightOperand = rightOperand;
        }

        public OSGeo.FDO.Filter.Filter LeftOperand { get; }

        internal BinaryLogicalOperations Operation { get; }

        public OSGeo.FDO.Filter.Filter RightOperand { get; }

        internal override int Precedence { get { return this.Operation == BinaryLogicalOperations.And ? 2 : 1; } }

        public override string ToString()
        {
            // Operators group from the left, so a right operand of the same rank keeps its parentheses.
            return OSGeo.FDO.Expression.Expression.Wrap(this.LeftOperand, this.LeftOperand.Precedence < this.Precedence)
                + (this.Operation == BinaryLogicalOperations.And ? " AND " : " OR ")
                + OSGeo.FDO.Expression.Expression.Wrap(this.RightOperand, this.RightOperand.Precedence <= this.Precedence);
        }
    }

    internal enum BinaryLogicalOperations
    {
        And,
        Or,
    }

    // left = right, <>, <, <=, >, >= and LIKE.
    internal class ComparisonCondition : OSGeo.FDO.Filter.Filter
    {
        internal ComparisonCondition(OSGeo.FDO.Expression.Expression leftExpression, ComparisonOperations operation, OSGeo.FDO.Expression.Expression rightExpression)
        {
            this.LeftExpression = leftExpression;
            this.Operation = operation;
            this.RightExpression = rightExpression;
        }

        internal OSGeo.FDO.Expression.Expression LeftExpression { get; }

        internal ComparisonOperations Operation { get; }

        internal OSGeo.FDO.Expression.Expression RightExpression { get; }

        public override string ToString()
        {
            return this.LeftExpression + " " + ExpressionParser.ComparisonSymbol(this.Operation) + " " + this.RightExpression;
        }
    }

    internal enum ComparisonOperations
    {
        EqualTo,
        NotEqualTo,
        LessThan,
        LessThanOrEqualTo,
        GreaterThan,
        GreaterThanOrEqualTo,
        Like,
    }

    public abstract class Filter
    {
        /// <summary>
        /// The empty body here frees nothing, unlike the FDO filter classes, whose Dispose releases
        /// the native object each wraps.
        /// </summary>
        public void Dispose()
        {
        }

        // Reads the text that ToString writes.
        public static OSGeo.FDO.Filter.Filter Parse(string filterText)
        {
            return ExpressionParser.ParseFilter(filterText);
        }

        // The binding strength when written: 1 for OR, 2 for AND, 3 for the rest.
        internal virtual int Precedence { get { return 3; } }
    }

    // value IN (v1, v2, ...).
    internal class InCondition : OSGeo.FDO.Filter.Filter
    {
        internal InCondition(OSGeo.FDO.Expression.Expression expression, IList<OSGeo.FDO.Expression.Expression> values)
        {
            this.Expression = expression;
            this.Values = new List<OSGeo.FDO.Expression.Expression>(values);
        }

        internal OSGeo.FDO.Expression.Expression Expression { get; }

        internal List<OSGeo.FDO.Expression.Expression> Values { get; }

        public override string ToString()
        {
            return this.Expression + " IN (" + string.Join(", ", this.Values) + ")";
        }
    }

    public class NullCondition : OSGeo.FDO.Filter.Filter
    {
        public NullCondition(Identifier propertyName)
        {
            this.PropertyName = propertyName;
        }

        internal Identifier PropertyName { get; }

        public override string ToString()
        {
            return this.PropertyName + " IS NULL";
        }
    }

    public class SpatialCondition : OSGeo.FDO.Filter.Filter
    {
        internal SpatialCondition(Identifier propertyName, SpatialOperations operation, OSGeo.FDO.Expression.Expression geometry)
        {
            this.PropertyName = propertyName;
            this.Operation = operation;
            this.Geometry = geometry;
        }

        internal Identifier PropertyName { get; }

        internal SpatialOperations Operation { get; }

        public OSGeo.FDO.Expression.Expression Geometry { get; }

        public override string ToString()
        {
            return this.PropertyName + " " + ExpressionParser.SpatialWord(this.Operation) + " " + this.Geometry;
        }
    }

    public enum SpatialOperations
    {
        SpatialOperations_Contains,
        SpatialOperations_Crosses,
        SpatialOperations_Disjoint,
        SpatialOperations_Equals,
        SpatialOperations_Intersects,
        SpatialOperations_Overlaps,
        SpatialOperations_Touches,
        SpatialOperations_Within,
        SpatialOperations_CoveredBy,
        SpatialOperations_Inside,
        SpatialOperations_EnvelopeIntersects,
    }

    public enum UnaryLogicalOperations
    {
        UnaryLogicalOperations_Not,
    }

    public class UnaryLogicalOperator : OSGeo.FDO.Filter.Filter
    {
        // NOT is the one operation there is.
        public UnaryLogicalOperator(OSGeo.FDO.Filter.Filter operand, UnaryLogicalOperations operation)
        {
            // This stub drops the operation argument and offers no Operation property to read it
            // back, unlike the FDO class, which keeps it.
            this.Operand = operand;
        }

        public OSGeo.FDO.Filter.Filter Operand { get; }

        public override string ToString()
        {
            return "NOT (" + this.Operand + ")";
        }
    }
}
