// Stand-in for the outside namespace OSGeo.MapGuide.
using System;
using System.Collections.Generic;

namespace OSGeo.MapGuide
{
    public class MgByteReader
    {
        public long GetLength()
        {
            throw new NotSupportedException();
        }

        public int Read(byte[] buffer, int length)
        {
            throw new NotSupportedException();
        }
    }

    public class MgCoordinate
    {
        public double GetX()
        {
            throw new NotSupportedException();
        }

        public double GetY()
        {
            throw new NotSupportedException();
        }
    }

    public class MgFeatureService : MgService
    {
        public string GetConnectionName(MgResourceService resourceService, MgResourceIdentifier resource)
        {
            throw new NotSupportedException();
        }
    }

    public class MgResourceIdentifier
    {
        public MgResourceIdentifier(string resource)
        {
        }

        public string Name { get { throw new NotSupportedException(); } }
    }

    public class MgResourceService : MgService
    {
        public MgByteReader EnumerateResources(MgResourceIdentifier resource, int depth, string type, bool computeChildren)
        {
            throw new NotSupportedException();
        }

        public MgByteReader GetResourceContent(MgResourceIdentifier resource)
        {
            throw new NotSupportedException();
        }
    }

    public class MgService
    {

    }

    public static class MgServiceType
    {
        public const int FeatureService = 1;

        public const int ResourceService = 2;
    }

    public class MgUnclassifiedException : System.Exception
    {

    }
}
