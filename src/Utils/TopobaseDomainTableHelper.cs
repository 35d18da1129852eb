/*
 * Builds a RangeTable expression that translates the coded values of one attribute between two
 * connections whose domains share entry text. GetRangeTableDomain finds the domain behind an
 * attribute through the feature class's parent relations. The expression overloads match active
 * source and target entries by value, ignoring case, and hand the resulting ID pairs to
 * RangeTableUtil. The connection overload returns null when either side has no such domain, while
 * the domain overload returns an empty string when there is nothing to map.
 */
using Autodesk.Map.IM.Data;
using JetBrains.Annotations;

namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    public static class TopobaseDomainTableHelper
    {
        /// <summary>
        /// Get the FDO exrepssion for the property for range table.
        /// </summary>
        /// <param name="sourceConnection">The runtime-mapping source connection.</param>
        /// <param name="targetConnection">The target connection.</param>
        /// <param name="className">The FC.</param>
        /// <param name="propertyName">The attribute.</param>
        /// <returns>range table expreesion.</returns>
        [CanBeNull]
        public static string GetRangeTableExpression([NotNull] TBConnection sourceConnection, [NotNull] TBConnection targetConnection, [NotNull] string className, [NotNull] string propertyName)
        {
            Domain sourceDomain = GetRangeTableDomain(sourceConnection, className, propertyName);
            if (sourceDomain == null)
            {
                return null;
            }

            Domain targetDomain = GetRangeTableDomain(targetConnection, className, propertyName);
            if (targetDomain == null)
            {
                return null;
            }

            return GetRangeTableExpression(sourceDomain, targetDomain, propertyName);
        }

        [CanBeNull]
        public static Domain GetRangeTableDomain([NotNull] TBConnection connection, [NotNull] string className, [NotNull] string propertyName)
        {
            // Both the class and the attribute must exist in this connection, and any missing link
            // yields null.
            if (!connection.FeatureClasses.Contains(className))
            {
                return null;
            }

            FeatureClass fc = connection.FeatureClasses[className];
            if (fc == null)
            {
                return null;
            }

            if (!fc.Attributes.Contains(propertyName))
            {
                return null;
            }

            Attribute attribute = fc.Attributes[propertyName];
            if (attribute == null)
            {
                return null;
            }

            foreach (Relation relation in fc.ParentRelations)
            {
                // Takes the first parent relation that carries a domain, has the ID column as its
                // parent column, and feeds this attribute of this class.
                if (relation.ChildColumnName == attribute.Name && relation.ParentDomain != null && relation.ParentColumnName == "ID" && relation.ChildTableName == fc.Name)
                {
                    return relation.ParentDomain;
                }
            }

            return null;
        }

        /// <summary>
        /// Get the FDO exrepssion for the property for range table.
        /// </summary>
        /// <param name="sourceDomain">The source domain.</param>
        /// <param name="targetDomain">The target domain.</param>
        /// <param name="propertyName">The attribute.</param>
        /// <returns>range table expreesion.</returns>
        [CanBeNull]
        public static string GetRangeTableExpression([NotNull] Domain sourceDomain, [NotNull] Domain targetDomain,[NotNull] string propertyName)
        {
            DomainEntries sourceEntries = sourceDomain.Entries;
            if (sourceEntries.Count == 0)
            {
                return string.Empty;
            }

            DomainEntries targetEntries = targetDomain.Entries;
            if (targetEntries.Count == 0)
            {
                return string.Empty;
            }

            // The default target stays null, so any source ID whose text has no match in the
            // target falls to NULL in the expression.
            RangeTableUtil util = new RangeTableUtil();
            util.PropertyName = propertyName;
            util.SourceIsDigital = true;
            util.TargetIsDigital = true;
            util.DefaultTargetValue = null;

            var valueMapping = util.ValueMapping;
            foreach (DomainEntry sourceEntry in sourceEntries)
            {
                if (!sourceEntry.Active)
                {
                    continue;
                }

                long sourceValue = sourceEntry.ID;
                string sourceName = sourceEntry.Value;
                if (string.IsNullOrEmpty(sourceName))
                {
                    continue;
                }

                // The first active target with equal text wins, ignoring case. For example, source
                // 1 'Steel' and target 7 'STEEL' give the pair 1→7.
                foreach (DomainEntry targetEntry in targetEntries)
                {
                    if (!targetEntry.Active)
                    {
                        continue;
                    }

                    long targetValue = targetEntry.ID;
                    string targetName = targetEntry.Value;
                    if (string.IsNullOrEmpty(targetName))
                    {
                        continue;
                    }

                    if (string.Compare(sourceName, targetName, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        DataPair pair = new DataPair();
                        pair.Source = sourceValue;
                        pair.Target = targetValue;
                        valueMapping.Add(pair);
                        break;
                    }
                }
            }

            if (valueMapping.Count == 0)
            {
                return string.Empty;
            }

            return util.WriteExpression();
        }
    }
}
