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
        private readonly string resource;

        public MgResourceIdentifier(string resource)
        {
            this.resource = resource;
        }

        // Library://Folder/Name.FeatureSource names Name.
        public string Name
        {
            get
            {
                string name = this.resource.Substring(this.resource.LastIndexOf('/') + 1);
                int dot = name.LastIndexOf('.');
                return dot > 0 ? name.Substring(0, dot) : name;
            }
        }

        public override string ToString()
        {
            return this.resource;
        }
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
        public MgUnclassifiedException()
        {
        }

        internal MgUnclassifiedException(string message)
            : base(message)
        {
        }
    }
}
