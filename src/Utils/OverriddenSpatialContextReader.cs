/*
 * Serves a fixed list of coordinate-system override entries through the FDO spatial context reader
 * interface, one entry per ReadNext call. The cursor starts before the first entry, so callers
 * must call ReadNext first and read the getters only while it returns true. The name, the active
 * flag and the coordinate system come from the current entry, while the extent, the tolerances and
 * the extent type are constants.
 */
using System.Collections.Generic;
using Autodesk.Map.IM.Exchange.AddData.Context;
using OSGeo.FDO.Commands.SpatialContext;

namespace Autodesk.Map.IM.Exchange.AddData.Utils
{
    public class OverriddenSpatialContextReader : ISpatialContextReader
    {
        /// <summary>
        /// Entries are served in list order. When the list is null, the guarded getters return an
        /// empty string or false.
        /// </summary>
        private List<CSOverridingContext> csOverridingInfo;

        /// <summary>
        /// Index of the current entry. It is -1 until the first ReadNext and equals Count once
        /// reading has finished.
        /// </summary>
        private int currentPos;

        public OverriddenSpatialContextReader(List<CSOverridingContext> csOverridingInfo)
        {
            this.csOverridingInfo = csOverridingInfo;
            currentPos = -1;
        }

        public string GetCoordinateSystem()
        {
            return GetCoordinateSystemWkt();
        }

        public string GetCoordinateSystemWkt()
        {
            if (csOverridingInfo == null)
            {
                return string.Empty;
            }

            // Past the end of the list the getter returns an empty string instead of reading out
            // of range.
            if (currentPos < csOverridingInfo.Count)
            {
                string cs = null;
                // A null or empty override keeps the original code: original A with override B
                // yields B, and original A with an empty override yields A.
                if (string.IsNullOrEmpty(csOverridingInfo[currentPos].OverridingCSCode))
                {
                    cs = csOverridingInfo[currentPos].OriginalCSCode;
                }
                else
                {
                    cs = csOverridingInfo[currentPos].OverridingCSCode;
                }

                // GetDescription returns the raw code, but this method converts the code to WKT.
                return CoordSysUtil.ConvertCoordinateSystemCodeToWkt(cs);
            }

            return string.Empty;
        }

        public string GetDescription()
        {
            if (csOverridingInfo != null)
            {
                if (currentPos < csOverridingInfo.Count)
                {
                    string cs = null;
                    if (string.IsNullOrEmpty(csOverridingInfo[currentPos].OverridingCSCode))
                    {
                        cs = csOverridingInfo[currentPos].OriginalCSCode;
                    }
                    else
                    {
                        cs = csOverridingInfo[currentPos].OverridingCSCode;
                    }

                    return cs;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// No extent is supplied, so consumers receive null.
        /// </summary>
        public byte[] GetExtent()
        {
            return null;
        }

        public SpatialContextExtentType GetExtentType()
        {
            return SpatialContextExtentType.SpatialContextExtentType_Static;
        }

        public string GetName()
        {
            if (csOverridingInfo != null)
            {
                if (currentPos < csOverridingInfo.Count)
                {
                    return csOverridingInfo[currentPos].SpatialContextName;
                }
            }

            return string.Empty;
        }

        public double GetXYTolerance()
        {
            return 0.0;
        }

        public double GetZTolerance()
        {
            return 0.0;
        }

        public bool IsActive()
        {
            if (csOverridingInfo != null)
            {
                if (currentPos < csOverridingInfo.Count)
                {
                    return csOverridingInfo[currentPos].IsActive;
                }
            }

            return false;
        }

        public bool ReadNext()
        {
            // The cursor advances before the check, so the first call moves it from -1 to 0. With
            // two entries the calls return true, true, then false.
            currentPos++;
            if (currentPos >= csOverridingInfo.Count)
            {
                return false;
            }

            return true;
        }

        public void Dispose()
        {
        }
    }
}
