using System.Collections.Generic;
using OSGeo.FDO.Expression;

namespace Autodesk.Map.IM.Exchange.AddData.ExchangeFormats.FDO
{
    /// <summary>
    /// Expression helpers for the FDO based data sources.
    /// </summary>
    public static class ExpressionExtensions
    {
        /// <summary>
        /// Gets the first term that is of the requested expression type.
        /// </summary>
        /// <typeparam name="T">The expression type looked for.</typeparam>
        /// <param name="source">The data source that parses the expression.</param>
        /// <param name="terms">The terms of the expression.</param>
        /// <returns>The first term that is a T, else null.</returns>
        public static T GetSubExpression<T>(this AddDataSourceBase source, List<Expression> terms) where T : Expression
        {
            foreach (Expression term in terms)
            {
                T found = term as T;
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
