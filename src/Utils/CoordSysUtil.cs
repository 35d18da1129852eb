/*
 * Turns provider spatial context data into coordinate system codes and WKT, copies coordinate
 * system settings between data sources, and reprojects filters and bounds. The lookups are
 * delegated to CoordinateSystemUtility: parsing EPSG names, resolving codes from WKT or names, and
 * converting codes back to WKT. TransformExpression and TransformBound load an
 * AcMapCoordinateSystemTransformation between two WKT strings and move points through it. Each of
 * them hands back its input unchanged when arguments are empty or loading or transforming fails.
 * Two private recursive helpers walk a parsed filter's logical operator tree to detect and collect
 * spatial conditions for TransformExpression.
 */
namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    using Autodesk.Gis.Map.SpatialReferenceMgd;
    using Autodesk.Map.IM.Exchange.AddData.Context;
    using Autodesk.Map.IM.Graphic;
    using OSGeo.FDO.Expression;
    using OSGeo.FDO.Filter;
    using OSGeo.FDO.Geometry;
    using OSGeo.MapGuide;
    using System;
    using System.Collections.Generic;
    using Exchanger = Autodesk.Gis.Map.Platform.DataExchange;
    using ManagedInternal.ErrorStackWrapper;

    /// <summary>
    /// Most of the coordinate system is implemented in Map Platform.
    /// We should   call Map Platform to support it.
    /// </summary>
    public class CoordSysUtil
    {
        /// <summary>
        /// StartsWith matching is case-sensitive, so "epsg:4326" misses the prefix branch, also
        /// fails the bare-integer parse, and yields null.
        /// </summary>
        private const string EPSGPrefix = "EPSG:";
        /// <summary>
        /// get the numberic part of EPSG coordinate system
        /// </summary>
        /// <param name="coordinateSystem">EPSG coordinate system</param>
        /// <returns>epsg code</returns>
        public static int? TryGetEPSGCode(string coordinateSystem, string coordinateSystemWkt)
        {
            if (!string.IsNullOrEmpty(coordinateSystemWkt))
            {
                return null;
            }
            if (string.IsNullOrEmpty(coordinateSystem))
            {
                return null;
            }
            int code;
            if (coordinateSystem.StartsWith(EPSGPrefix))
            {
                // Strips the "EPSG:" prefix, e.g. "EPSG:4326" becomes "4326" and parses to 4326.
                string epsgCS = coordinateSystem.Remove(0, EPSGPrefix.Length);

                if (int.TryParse(epsgCS, out code))
                {
                    return code;
                }
            }
            else if (int.TryParse(coordinateSystem, out code))
            {
                return code;
            }
            return null;
        }

        /// <summary>
        /// Caculate the coordinate system code according to coordinate system WKT and coordinate system
        /// </summary>
        /// <param name="coordinateSystemWkt">coordinate system WKT</param>
        /// <param name="coordinateSystem">coordinate system</param>
        /// <returns>code</returns>
        public static string GetCoordinateSystemCode(string coordinateSystemWkt, string coordinateSystem)
        {
            string result = string.Empty;

            //search by WKT
            string adskId = string.IsNullOrEmpty(coordinateSystemWkt) ? null : CoordinateSystemUtility.WktToAdskId(coordinateSystemWkt);
            if (!string.IsNullOrEmpty(adskId))
            {
                return adskId;
            }

            if (string.IsNullOrEmpty(coordinateSystem))
            {
                return result;
            }

            //search mentor code
            adskId = CoordinateSystemUtility.ToAdskId(coordinateSystem);
            if (!string.IsNullOrEmpty(adskId))
            {
                return adskId;
            }

            if (CoordinateSystemUtility.IsAdskIdExists(coordinateSystem))
            {
                return coordinateSystem;
            }

            return result;
        }

        /// <summary>
        /// convert the code to wkt
        /// </summary>
        /// <returns>wkt</returns>
        public static string ConvertCoordinateSystemCodeToWkt(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return string.Empty;
            }

            return CoordinateSystemUtility.AdskIdToWkt(code);
        }

        /// <summary>
        /// There is no guard here, so any int is passed straight to EpsgIdToWkt.
        /// CreateCSOverridingContext calls this when the provider gives only an EPSG name.
        /// </summary>
        public static string ConvertEpsgCodeToWkt(int code)
        {
            return CoordinateSystemUtility.EpsgIdToWkt(code);
        }

        /// <summary>
        /// copy the coordinate system information
        /// </summary>
        /// <param name="source">Schema source</param>
        /// <param name="target">Schema target</param>
        public static void CopyCoordinateSystem(AddDataSourceBase source, AddDataSourceBase target)
        {
            if (!string.IsNullOrEmpty(source.CoordinateSystemDescription))
            {
                target.CoordinateSystemDescription = source.CoordinateSystemDescription;
            }

            if (source.CoordinateSystemList != null)
            {
                target.CoordinateSystemList = new CSOverridingContextList();
                foreach (CSOverridingContext context in source.CoordinateSystemList)
                {
                    target.CoordinateSystemList.Add(new CSOverridingContext(context));
                }
            }
        }

        /// <summary>
        /// Check the filter has spatial condition or not
        /// </summary>
        /// <param name="filter">filter</param>
        /// <returns>true if the filter has spatial condition, otherwise false</returns>
        private static bool FilterHasSpatialCondition(Filter filter)
        {
            if (filter is SpatialCondition)
            {
                return true;
            }
            if (filter is BinaryLogicalOperator)
            {
                BinaryLogicalOperator binaryOp = (BinaryLogicalOperator)filter;
                if (FilterHasSpatialCondition(binaryOp.LeftOperand))
                {
                    return true;
                }
                return FilterHasSpatialCondition(binaryOp.RightOperand);
            }
            if (filter is UnaryLogicalOperator)
            {
                UnaryLogicalOperator unaryOp = (UnaryLogicalOperator)filter;
                return FilterHasSpatialCondition(unaryOp.Operand);
            }
            return false;
        }

        /// <summary>
        /// Search all spatial condition exists in the filter
        /// </summary>
        /// <param name="filter">filter</param>
        /// <param name="spatialConditions">list to store spatial conditions</param>
        private static void GetSpatialConditionList(Filter filter, List<SpatialCondition> spatialConditions)
        {
            if (filter is SpatialCondition)
            {
                spatialConditions.Add((SpatialCondition)filter);
            }
            if (filter is BinaryLogicalOperator)
            {
                BinaryLogicalOperator binaryOp = (BinaryLogicalOperator)filter;
                GetSpatialConditionList(binaryOp.LeftOperand, spatialConditions);
                GetSpatialConditionList(binaryOp.RightOperand, spatialConditions);
            }
            if (filter is UnaryLogicalOperator)
            {
                UnaryLogicalOperator unaryOp = (UnaryLogicalOperator)filter;
                GetSpatialConditionList(unaryOp.Operand, spatialConditions);
            }
        }

        /// <summary>
        /// Transform the geometries in the expression from fromCS to toCS
        /// </summary>
        /// <param name="expression">the filter expression</param>
        /// <param name="fromCS">Original CS in WKT format</param>
        /// <param name="toCS">Target CS in WKT format</param>
        /// <returns>filter expression with transformed geometries</returns>
        public static string TransformExpression(string expression, string fromCS, string toCS)
        {
            if (string.IsNullOrEmpty(fromCS) || string.IsNullOrEmpty(toCS) || string.IsNullOrEmpty(expression))
            {
                return expression;
            }
            // Parsing runs outside the try block, so an exception thrown while parsing propagates
            // to the caller instead of producing the original text.
            Filter exp = Filter.Parse(expression);
            if (!FilterHasSpatialCondition(exp))// no spatial condition, do not need to be transformed
            {
                return expression;
            }
            FgfGeometryFactory fact = null;
            IGeometry geom = null;
            DirectPositionCollection outRingPoints = null;
            ILinearRing outRing = null;
            IPolygon newPolygon = null;
            AcMapCoordinateSystemTransformation trans = null;
            try
            {
                // A null result, or an AcMapCoordinateSystemLoadFailedException caught below, both
                // return the original text.
                trans = AcMapCoordinateSystemTransformation.Load(fromCS, toCS);
                if (trans == null)
                {
                    return expression;
                }
                List<SpatialCondition> spatialConds = new List<SpatialCondition>();
                GetSpatialConditionList(exp, spatialConds);
                foreach (SpatialCondition cond in spatialConds)
                {
                    GeometryValue geomValue = cond.Geometry as GeometryValue;
                    if (null == geomValue)
                    {
                        return expression;
                    }
                    byte[] geomBytes = geomValue.Geometry;
                    fact = new FgfGeometryFactory();
                    geom = fact.CreateGeometryFromFgf(geomBytes);
                    IPolygon poly = geom as IPolygon;
                    if (poly == null)
                    {
                        return expression;
                    }
                    outRingPoints = new DirectPositionCollection();
                    for (int index = 0; index < poly.ExteriorRing.Positions.Count; index++)
                    {
                        IDirectPosition curPos = poly.ExteriorRing.Positions[index];
                        try
                        {
                            MgCoordinate point = trans.Transform(curPos.X, curPos.Y);
                            outRingPoints.Add(fact.CreatePositionXY(point.GetX(), point.GetY()));
                        }
                        catch (AcMapCoordinateSystemTransformationFailedException)
                        {
                            return expression;
                        }
                    }
                    outRing = fact.CreateLinearRing(outRingPoints);
                    // Passing null builds the polygon from the exterior ring alone.
                    newPolygon = fact.CreatePolygon(outRing, null);
                    byte[] fgf = fact.GetFgf(newPolygon);//transformed geometry in bytes
                    // Replaces the bytes inside the parsed tree, which is why exp.ToString
                    // reflects the transformed geometry.
                    geomValue.Geometry = fgf;
                }
                return exp.ToString();
            }
            catch (AcMapCoordinateSystemLoadFailedException)
            {
                return expression;
            }
            catch (Exception e)
            {
                // For any other exception, a non-blank message is pushed onto ErrorStack, and
                // control then falls through to return the original expression after the finally
                // block.
                if (!string.IsNullOrWhiteSpace(e.Message))
                {
                    ErrorStack.Push(e.Message);
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns, and disposes each native
                // object that was assigned. exp is disposed only after ToString has produced the
                // returned string.
                if (newPolygon != null)
                {
                    newPolygon.Dispose();
                }
                if (outRing != null)
                {
                    outRing.Dispose();
                }
                if (outRingPoints != null)
                {
                    outRingPoints.Dispose();
                }
                if (trans != null)
                {
                    trans.Dispose();
                }
                if (geom != null)
                {
                    geom.Dispose();
                }
                if (fact != null)
                {
                    fact.Dispose();
                }
                if (null != exp)
                {
                    exp.Dispose();
                }
            }

            return expression;
        }

        /// <summary>
        /// Transform the bound from source to target coordinate system
        /// </summary>
        /// <param name="bounds">target bound</param>
        /// <param name="fromCS">Original CS in WKT format</param>
        /// <param name="toCS">Target CS in WKT format</param>
        /// <returns>BoundingCube with transformed geometries</returns>
        public static BoundingCube TransformBound(BoundingCube bounds, string fromCS, string toCS)
        {
            if (string.IsNullOrEmpty(fromCS) || string.IsNullOrEmpty(toCS) || bounds == null || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return bounds;
            }
            FgfGeometryFactory fact = new FgfGeometryFactory();
            IDirectPosition newLowerPos = null;
            IDirectPosition newUpperPos = null;
            AcMapCoordinateSystemTransformation trans = null;
            try
            {
                trans = AcMapCoordinateSystemTransformation.Load(fromCS, toCS);
                if (trans == null)
                {
                    return bounds;//maybe it has not been transformed due to CoordSysTrans is null
                }

                MgCoordinate newLowerPoint = trans.Transform(bounds.MinX, bounds.MinY);
                newLowerPos = fact.CreatePositionXY(newLowerPoint.GetX(), newLowerPoint.GetY());
                MgCoordinate newUpperPoint = trans.Transform(bounds.MaxX, bounds.MaxY);
                newUpperPos = fact.CreatePositionXY(newUpperPoint.GetX(), newUpperPoint.GetY());
                return new BoundingCube(newLowerPos.X, newLowerPos.Y, newUpperPos.X, newUpperPos.Y);
            }
            catch (AcMapCoordinateSystemLoadFailedException)
            {
                // Load and transformation failures return the input bounds. Any other exception
                // propagates once the finally block has disposed the objects.
                return bounds;//maybe the coordinate system can not be loaded
            }
            catch (AcMapCoordinateSystemTransformationFailedException)
            {
                return bounds;//maybe the transformation failed
            }
            finally
            {
                if (trans != null)
                {
                    trans.Dispose();
                }
                if (newLowerPos != null)
                {
                    newLowerPos.Dispose();
                }
                if (newUpperPos != null)
                {
                    newUpperPos.Dispose();
                }
                if (fact != null)
                {
                    fact.Dispose();
                }
            }
        }
    }
}
