// Stand-in for the outside namespace OSGeo.MapGuide.
using System;
using System.Text;
using System.Xml.Linq;
using Autodesk.Gis.Map.Platform;

namespace OSGeo.MapGuide
{
    public class MgByteReader
    {
        private readonly byte[] content;

        private int position;

        internal MgByteReader(byte[] content)
        {
            this.content = content;
        }

        // The number of bytes not read yet.
        public long GetLength()
        {
            return this.content.Length - this.position;
        }

        // Reads up to length bytes into the buffer and gives how many were read (0 at the end).
        public int Read(byte[] buffer, int length)
        {
            int count = Math.Min(Math.Min(length, buffer.Length), this.content.Length - this.position);
            Array.Copy(this.content, this.position, buffer, 0, count);
            this.position += count;
            return count;
        }
    }

    public class MgCoordinate
    {
        private readonly double x;

        private readonly double y;

        internal MgCoordinate(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public double GetX()
        {
            return this.x;
        }

        public double GetY()
        {
            return this.y;
        }
    }

    public class MgFeatureService : MgService
    {
        // A registered feature source's connection is named after its resource; an unknown one has none.
        public string GetConnectionName(MgResourceService resourceService, MgResourceIdentifier resource)
        {
            return resourceService.FindFeatureSource(resource) == null ? null : resource.Name;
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
        // Lists the map's feature sources under the resource (a folder such as Library://) as a
        // ResourceList document; type, when given, is the resource type the ids end with.
        public MgByteReader EnumerateResources(MgResourceIdentifier resource, int depth, string type, bool computeChildren)
        {
            string folder = resource.ToString();
            XElement list = new XElement("ResourceList");
            lock (AcMapFeatureService.Registrations)
            {
                foreach (FeatureSourceRegistration registration in AcMapFeatureService.Registrations)
                {
                    if (registration.ResourceId.StartsWith(folder, StringComparison.Ordinal)
                        && (string.IsNullOrEmpty(type) || registration.ResourceId.EndsWith("." + type, StringComparison.Ordinal)))
                    {
                        list.Add(new XElement("ResourceDocument", new XElement("ResourceId", registration.ResourceId)));
                    }
                }
            }
            return ToReader(list);
        }

        // The FeatureSource document of a registered feature source (its provider), or null for an
        // unknown resource.
        public MgByteReader GetResourceContent(MgResourceIdentifier resource)
        {
            FeatureSourceRegistration registration = this.FindFeatureSource(resource);
            if (registration == null)
            {
                return null;
            }
            return ToReader(new XElement("FeatureSource", new XElement("Provider", registration.ProviderName)));
        }

        internal FeatureSourceRegistration FindFeatureSource(MgResourceIdentifier resource)
        {
            return AcMapFeatureService.FindRegistration(resource.ToString());
        }

        private static MgByteReader ToReader(XElement root)
        {
            return new MgByteReader(Encoding.UTF8.GetBytes(new XDocument(root).ToString()));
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
