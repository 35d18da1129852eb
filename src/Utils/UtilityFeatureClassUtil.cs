using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.MetaData;
using Autodesk.Map.IM.Utilities;
using System.Collections.Generic;

namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    /// <summary>
    /// The Utility Feature Class util.
    /// </summary>
    public class UtilityFeatureClassUtil
    {
        /// <summary>
        /// The utility names.
        /// </summary>
        /// <param name="connection">The TB connection.</param>
        /// <returns>The logical class names for later use.</returns>
        public static HashSet<string> GetUtlityFeatureClassNames(TBConnection connection, bool retrieveAttrFc = true)
        {
            if (connection == null)
            {
                return null;
            }

            UtilityDictionary dict = connection.UtilityDictionary;
            if (dict == null)
            {
                return null;
            }

            HashSet<string> utilityFCNames = new HashSet<string>();
            foreach (UtilityEntity entity in dict)
            {
                // Only line utility entities are included.
                if (entity.GeometryType == FeatureClassType.Line)
                {
                    // FID attribut class is the id of UF.
                    string utilityFCName = retrieveAttrFc ? entity.AttrFeatureClass.Name : entity.GeomFeatureClass.Name;
                    if (!utilityFCNames.Contains(utilityFCName))
                    {
                        utilityFCNames.Add(utilityFCName);
                    }
                }
            }

            return utilityFCNames;
        }
    }
}
