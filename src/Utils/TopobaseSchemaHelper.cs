/*
 * Translates Topobase schema elements into FDO schema objects and flags system properties.
 * CreateFdoProperty turns one attribute into an FDO data or geometric property. For geometry it
 * calls RetrieveGeometryType, which uses ConvertGeometryType to pick the type from the owning
 * feature class. UpdateClassDescription marks the identifier columns of an FDO class definition as
 * system properties, with a separate rule for logical utility feature classes. The public static
 * lists hold class-name postfixes, prefixes and relation-class names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Utilities;
using JetBrains.Annotations;
using OSGeo.FDO.Common;
using OSGeo.FDO.Schema;
using Attribute = Autodesk.Map.IM.Data.Attribute;
using DataType = Autodesk.Map.IM.Data.DataType;
using FdoDataType = OSGeo.FDO.Schema.DataType;
using FeatureClass = Autodesk.Map.IM.Data.FeatureClass;

namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    /// <summary>
    /// TopoBase Schema Helper.
    /// </summary>
    internal static class TopobaseSchemaHelper
    {
        public static readonly string FIDPropertyPrefix = "FID_";

        /// <summary>
        /// Static readonly fixes only the list reference, so the list contents can still change at
        /// run time.
        /// </summary>
        public static readonly List<string> HiddenClassPostfixNames = new List<string> { "_TBL" };

        public static readonly List<string> HiddenClassPrefixNames = new List<string>
        {
            "TB_",
            "PLT_",
            "ORTHO_",
            "ALIGNED_",
            "CONSTRUCT",
            "AUD_",
            "EL_DIMENSION_"
        };

        public static readonly List<string> HiddenRelationClassNames = new List<string>
        {
            "EL_DUCT_DUCT",
            "EL_DUCT_CONDUCTOR",
            "EL_SEGMENT_DUCT",
            "EL_SEGMENT_CONDUCTOR",
            "CO_DUCT_CABLE",
            "CO_SEGMENT_CABLE",
            "EL_SUPPORT_CONDUCTOR",
            "EL_POLE_CONDUCTOR",
            "EL_TOWER_CONDUCTOR",
            "EL_LOCATION",
            "EL_SNAPPOINT",
            "EL_EVENT"
        };

        /// <summary>
        /// Create FDO Property from attribute.
        /// </summary>
        /// <param name="attr">The attribute of FC.</param>
        /// <param name="fc">The FeatureClass which attribute belongs to.</param>
        public static PropertyDefinition CreateFdoProperty(Attribute attr, FeatureClass fc)
        {
            // Stays null for HierarchyID, Image and any type without a case, so callers must
            // handle a null result.
            PropertyDefinition prop = null;

            switch (attr.Type)
            {
                // Binary
                case DataType.Binary:
                    // The attribute name becomes the property name and its caption becomes the
                    // description.
                    DataPropertyDefinition binaryProperty = new DataPropertyDefinition(attr.Name, attr.Caption);
                    binaryProperty.DataType = FdoDataType.DataType_BLOB;
                    prop = binaryProperty;
                    break;

                // Boolean
                case DataType.Boolean:
                    DataPropertyDefinition booleanProperty = new DataPropertyDefinition(attr.Name, attr.Caption);
                    booleanProperty.DataType = FdoDataType.DataType_Boolean;
                    prop = booleanProperty;
                    break;

                // DateTime
                case DataType.DateTime:
                    DataPropertyDefinition dateTimeProperty = new DataPropertyDefinition(attr.Name, attr.Caption);
                    dateTimeProperty.DataType = FdoDataType.DataType_DateTime;
                    prop = dateTimeProperty;
                    break;

                // Geometry
                case DataType.Geometry:
                    GeometricPropertyDefinition geometryProperty = new GeometricPropertyDefinition(attr.Name, attr.Caption);

                    // The geometry type comes from the owning feature class, so a Line class
                    // yields LineString and a null class yields None.
                    geometryProperty.SpecificGeometryTypes = RetrieveGeometryType(fc);

                    // Geometry properties always declare Z values and never declare measures.
                    geometryProperty.HasElevation = true;
                    geometryProperty.HasMeasure = false;
                    prop = geometryProperty;
                    break;

                // Int64
                case DataType.Int64:
                    DataPropertyDefinition int64Property = new DataPropertyDefinition(attr.Name, attr.Caption);
                    int64Property.DataType = FdoDataType.DataType_Int64;
                    prop = int64Property;
                    break;

                // String.
                case DataType.String:
                // All four text-like types map to an FDO string that keeps the attribute's length.
                case DataType.WideChar:
                case DataType.WideString:
                case DataType.Sql:
                    DataPropertyDefinition stringProperty = new DataPropertyDefinition(attr.Name, attr.Caption);
                    stringProperty.Length = attr.Length;
                    stringProperty.DataType = FdoDataType.DataType_String;
                    prop = stringProperty;
                    break;

                // Double.
                case DataType.Double:
                    DataPropertyDefinition doubleProperty = new DataPropertyDefinition(attr.Name, attr.Caption);
                    // Scale and precision are carried over so the FDO double keeps the declared
                    // number format.
                    doubleProperty.Scale = attr.Scale;
                    doubleProperty.Precision = attr.Precision;
                    doubleProperty.DataType = FdoDataType.DataType_Double;
                    prop = doubleProperty;
                    break;

                case DataType.HierarchyID:
                case DataType.Image:
                    break;
            }

            return prop;
        }

        [NotNull]
        public static GeometryType[] RetrieveGeometryType([CanBeNull]FeatureClass featureClass)
        {
            if (featureClass == null)
            {
                // Returning None lets a geometry property still be built when there is no owning
                // class.
                return new GeometryType[] { GeometryType.GeometryType_None };
            }

            return ConvertGeometryType(featureClass.Type);
        }

        /// <summary>
        /// Convert geometry type from TopoBase to FDO.
        /// </summary>
        /// <param name="fcType">The topobase feature class type.</param>
        /// <returns>FDO symbols.</returns>
        [NotNull]
        public static GeometryType[] ConvertGeometryType([NotNull]FeatureClassType fcType)
        {
            switch (fcType)
            {
                // Centroid, Label and Point all map to a single point type.
                case FeatureClassType.Centroid:
                    return new GeometryType[] { GeometryType.GeometryType_Point };
                case FeatureClassType.Collection:
                    return new GeometryType[] { GeometryType.GeometryType_MultiGeometry };
                case FeatureClassType.CompoundLine:
                    return new GeometryType[] { GeometryType.GeometryType_MultiLineString };
                case FeatureClassType.CompoundPolygon:
                    return new GeometryType[] { GeometryType.GeometryType_MultiPolygon };
                case FeatureClassType.Label:
                    return new GeometryType[] { GeometryType.GeometryType_Point };
                case FeatureClassType.Line:
                    return new GeometryType[] { GeometryType.GeometryType_LineString };
                case FeatureClassType.Point:
                    return new GeometryType[] { GeometryType.GeometryType_Point };
                case FeatureClassType.Polygon:
                    return new GeometryType[] { GeometryType.GeometryType_Polygon };
                // Unsupported
                case FeatureClassType.Attribute:
                    return new GeometryType[] { GeometryType.GeometryType_None };
                // Unsupported
                case FeatureClassType.Dimension:
                    return new GeometryType[] { GeometryType.GeometryType_None };
                default:
                    // Any other class type throws NotImplementedException.
                    throw new NotImplementedException(Properties.Resources.UnknownGeometryType);
            }
        }

        /// <summary>
        /// Update description for logical fature class(Utility Feature Class).
        /// </summary>
        /// <param name="msClass">The class of modeling service, as runtime-mapping source.</param>
        /// <param name="classDefinition">The class defintion going to update.</param>
        /// <param name="tbConnection">The TB connection.</param>
        public static void UpdateClassDescription(this Autodesk.Gis.Map.Platform.ModelingService.IMsClass msClass, [NotNull]ClassDefinition classDefinition, [NotNull]TBConnection tbConnection)
        {
            // This is an extension method on a modeling-service class. It throws for a null
            // connection or a null definition before touching either one.
            if (tbConnection == null)
            {
                throw new ArgumentNullException("tbConnection");
            }

            if (classDefinition == null)
            {
                throw new ArgumentNullException("classDefinition");
            }

            // A logical utility feature class combines an attribute class and a geometry class, so
            // its property names must be traced back to their qualified source columns.
            if (msClass.LogicalClass)
            {
                // The utility feature class is looked up by the class definition's name, and the
                // FID names below are built from its attribute and geometry classes.
                var utilityFC = UtilityFeatureClassFactory.GetInstance(tbConnection.FeatureClasses.Get(classDefinition.Name));
                foreach (PropertyDefinition originalProperty in classDefinition.Properties)
                {
                    // Maps the exposed property name back to its qualified source name, such as a
                    // geometry class name followed by .FID.
                    string fieldName = msClass.GetOriginalPropertyName(originalProperty.Name);

                    string attrFid = string.Format("{0}.{1}", utilityFC.AttrFeatureClass.Name, "FID");
                    string geomFid = string.Format("{0}.{1}", utilityFC.GeomFeatureClass.Name, "FID");
                    string geomFidAttr = string.Format("{0}.{1}", utilityFC.GeomFeatureClass.Name, "FID_ATTR");
                    string geomFcAttr = string.Format("{0}.{1}", utilityFC.GeomFeatureClass.Name, "F_CLASS_ID_ATTR");

                    // Qualified names are compared case-sensitively. Matches for the attribute
                    // FID, geometry FID, FID_ATTR and F_CLASS_ID_ATTR become system properties.
                    if (fieldName.Equals(geomFid) ||
                        fieldName.Equals(geomFidAttr) ||
                        fieldName.Equals(geomFcAttr) ||
                        fieldName.Equals(attrFid))
                    {
                        originalProperty.IsSystem = true;
                    }
                }
            }
            else
            {
                // For ordinary classes only the first property named exactly FID, compared
                // case-sensitively, is flagged, and the break stops the loop after it.
                foreach (var originalProperty in from PropertyDefinition originalProperty in classDefinition.Properties
                                                 where originalProperty.Name.Equals("FID")
                                                 select originalProperty)
                {
                    originalProperty.IsSystem = true;
                    break;
                }
            }
        }
    }
}
