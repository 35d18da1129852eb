// Stand-in for the outside namespace OSGeo.FDO.Filter.
using System;
using System.Collections.Generic;
using Autodesk.Map.IM.Graphic;
using OSGeo.FDO.Expression;

namespace OSGeo.FDO.Filter
{
    public class BinaryLogicalOperator : OSGeo.FDO.Filter.Filter
    {
        public OSGeo.FDO.Filter.Filter LeftOperand { get { throw new NotSupportedException(); } }

        public OSGeo.FDO.Filter.Filter RightOperand { get { throw new NotSupportedException(); } }
    }

    public abstract class Filter
    {
        public void Dispose()
        {
        }

        public static OSGeo.FDO.Filter.Filter Parse(string filterText)
        {
            throw new NotSupportedException();
        }
    }

    public class NullCondition : OSGeo.FDO.Filter.Filter
    {
        public NullCondition(Identifier propertyName)
        {
        }
    }

    public class SpatialCondition : OSGeo.FDO.Filter.Filter
    {
        public OSGeo.FDO.Expression.Expression Geometry { get { throw new NotSupportedException(); } }
    }

    public enum SpatialOperations
    {
        SpatialOperations_EnvelopeIntersects,
    }

    public enum UnaryLogicalOperations
    {
        UnaryLogicalOperations_Not,
    }

    public class UnaryLogicalOperator : OSGeo.FDO.Filter.Filter
    {
        public UnaryLogicalOperator(OSGeo.FDO.Filter.Filter operand, UnaryLogicalOperations operation)
        {
        }

        public OSGeo.FDO.Filter.Filter Operand { get { throw new NotSupportedException(); } }
    }
}
