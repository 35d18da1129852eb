// Stand-in for the outside namespace Autodesk.Gis.Map.SpatialReferenceMgd.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using OSGeo.MapGuide;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace Autodesk.Gis.Map.SpatialReferenceMgd
{
    public class AcMapCoordinateSystemLoadFailedException : System.Exception
    {
        internal AcMapCoordinateSystemLoadFailedException(string message)
            : base(message)
        {
        }
    }

    public class AcMapCoordinateSystemTransformation
    {
        // Null when both systems are the same: points are then given back as they are.
        private readonly MathTransform transform;

        private AcMapCoordinateSystemTransformation(MathTransform transform)
        {
            this.transform = transform;
        }

        // Null when both systems are the same.
        internal MathTransform MathTransform
        {
            get { return this.transform; }
        }

        public void Dispose()
        {
        }

        // Each system is a dictionary code, an EPSG number ("EPSG:4326" or "4326") or WKT.
        public static AcMapCoordinateSystemTransformation Load(string fromCs, string toCs)
        {
            return new AcMapCoordinateSystemTransformation(CoordinateSystemDictionary.CreateTransform(fromCs, toCs));
        }

        public MgCoordinate Transform(double x, double y)
        {
            double[] point = CoordinateSystemDictionary.Transform(this.transform, x, y);
            return new MgCoordinate(point[0], point[1]);
        }
    }

    public class AcMapCoordinateSystemTransformationFailedException : System.Exception
    {
        internal AcMapCoordinateSystemTransformationFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public static class CoordinateSystemUtility
    {
        // Reprojects a WKB geometry with a loaded transformation. The exchange engine calls it
        // when the source's and the target's systems differ, with the transformation it loaded
        // once for the class. A transformation between equal systems leaves the geometry as it
        // is; a point that cannot be transformed raises
        // AcMapCoordinateSystemTransformationFailedException.
        internal static byte[] TransformGeometry(byte[] wkb, AcMapCoordinateSystemTransformation transformation)
        {
            MathTransform transform = transformation.MathTransform;
            if (wkb == null || transform == null)
            {
                return wkb;
            }
            NetTopologySuite.Geometries.Geometry geometry = new WKBReader().Read(wkb);
            ReprojectFilter filter = new ReprojectFilter(transform);
            geometry.Apply(filter);
            return new WKBWriter(ByteOrder.LittleEndian, false, filter.HasZ, filter.HasM).Write(geometry);
        }

        // An unknown code cannot be loaded: it raises AcMapCoordinateSystemLoadFailedException.
        public static string AdskIdToWkt(string adskId)
        {
            CoordinateSystemEntry entry = CoordinateSystemDictionary.FindByCode(adskId);
            if (entry == null)
            {
                throw CoordinateSystemDictionary.LoadFailed(adskId);
            }
            return entry.Wkt;
        }

        // An unknown number gives an empty string.
        public static string EpsgIdToWkt(int epsgCode)
        {
            CoordinateSystemEntry entry = CoordinateSystemDictionary.FindByEpsg(epsgCode);
            return entry == null ? string.Empty : entry.Wkt;
        }

        public static bool IsAdskIdExists(string adskId)
        {
            return CoordinateSystemDictionary.FindByCode(adskId) != null;
        }

        // Maps another identifier of a system (an EPSG number, WKT or the system's name) to its
        // code; gives an empty string when none fits. A code itself is not mapped: IsAdskIdExists
        // tells whether it is one.
        public static string ToAdskId(string coordinateSystem)
        {
            if (string.IsNullOrWhiteSpace(coordinateSystem))
            {
                return string.Empty;
            }
            CoordinateSystemEntry entry;
            int epsg;
            if (CoordinateSystemDictionary.TryParseEpsg(coordinateSystem, out epsg))
            {
                entry = CoordinateSystemDictionary.FindByEpsg(epsg);
            }
            else if (CoordinateSystemDictionary.Parse(coordinateSystem) != null)
            {
                return WktToAdskId(coordinateSystem);
            }
            else
            {
                entry = CoordinateSystemDictionary.FindByName(coordinateSystem.Trim());
            }
            return entry == null ? string.Empty : entry.Code;
        }

        // The code of the dictionary system that the WKT names by its EPSG authority code, or else
        // that has the same definition; an empty string for unknown or unreadable WKT.
        public static string WktToAdskId(string wkt)
        {
            CoordinateSystem system = CoordinateSystemDictionary.Parse(wkt);
            CoordinateSystemEntry entry = system == null ? null : CoordinateSystemDictionary.FindBySystem(system);
            return entry == null ? string.Empty : entry.Code;
        }

        private sealed class ReprojectFilter : ICoordinateSequenceFilter
        {
            private readonly MathTransform transform;

            public ReprojectFilter(MathTransform transform)
            {
                this.transform = transform;
            }

            public bool HasZ { get; private set; }

            public bool HasM { get; private set; }

            public bool Done
            {
                get { return false; }
            }

            public bool GeometryChanged
            {
                get { return true; }
            }

            public void Filter(CoordinateSequence seq, int i)
            {
                this.HasZ |= seq.HasZ;
                this.HasM |= seq.HasM;
                double[] point = CoordinateSystemDictionary.Transform(this.transform, seq.GetX(i), seq.GetY(i));
                seq.SetX(i, point[0]);
                seq.SetY(i, point[1]);
            }
        }
    }

    internal sealed class CoordinateSystemEntry
    {
        public string Code;

        public int Epsg;

        public string Wkt;

        public CoordinateSystem Definition;
    }

    // The dictionary file CoordinateSystems.txt (embedded): one system a line, code, EPSG number
    // and WKT separated by tabs; lines starting with # are comments.
    internal static class CoordinateSystemDictionary
    {
        private const string EpsgPrefix = "EPSG:";

        private static readonly CoordinateSystemFactory Factory = new CoordinateSystemFactory();

        private static readonly Lazy<List<CoordinateSystemEntry>> Entries = new Lazy<List<CoordinateSystemEntry>>(ReadEntries);

        // Parsed WKT by its text; null for text that is no WKT ProjNET reads.
        private static readonly ConcurrentDictionary<string, CoordinateSystem> Parsed = new ConcurrentDictionary<string, CoordinateSystem>(StringComparer.Ordinal);

        public static CoordinateSystemEntry FindByCode(string code)
        {
            return string.IsNullOrEmpty(code) ? null : Entries.Value.Find(e => string.Equals(e.Code, code, StringComparison.Ordinal));
        }

        public static CoordinateSystemEntry FindByEpsg(int epsg)
        {
            return Entries.Value.Find(e => e.Epsg == epsg);
        }

        public static CoordinateSystemEntry FindByName(string name)
        {
            return Entries.Value.Find(e => string.Equals(e.Definition.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static CoordinateSystemEntry FindBySystem(CoordinateSystem system)
        {
            if (string.Equals(system.Authority, "EPSG", StringComparison.OrdinalIgnoreCase) && system.AuthorityCode > 0)
            {
                return FindByEpsg((int)system.AuthorityCode);
            }
            return Entries.Value.Find(e => e.Definition.EqualParams(system));
        }

        public static bool TryParseEpsg(string text, out int epsg)
        {
            string number = text.Trim();
            if (number.StartsWith(EpsgPrefix, StringComparison.OrdinalIgnoreCase))
            {
                number = number.Substring(EpsgPrefix.Length);
            }
            return int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out epsg);
        }

        public static CoordinateSystem Parse(string wkt)
        {
            if (string.IsNullOrWhiteSpace(wkt))
            {
                return null;
            }
            return Parsed.GetOrAdd(wkt, text =>
            {
                try
                {
                    return Factory.CreateFromWkt(text);
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        // A code, an EPSG number of the dictionary, or WKT.
        public static CoordinateSystem Load(string cs)
        {
            CoordinateSystemEntry entry = FindByCode(cs);
            int epsg;
            if (entry == null && !string.IsNullOrEmpty(cs) && TryParseEpsg(cs, out epsg))
            {
                entry = FindByEpsg(epsg);
            }
            CoordinateSystem system = entry != null ? entry.Definition : Parse(cs);
            if (system == null)
            {
                throw LoadFailed(cs);
            }
            return system;
        }

        public static AcMapCoordinateSystemLoadFailedException LoadFailed(string cs)
        {
            return new AcMapCoordinateSystemLoadFailedException(string.Format(CultureInfo.InvariantCulture, "The coordinate system '{0}' cannot be loaded.", cs));
        }

        // The transform between two systems; null when they are the same.
        public static MathTransform CreateTransform(string fromCs, string toCs)
        {
            CoordinateSystem from = Load(fromCs);
            CoordinateSystem to = Load(toCs);
            if (ReferenceEquals(from, to) || from.EqualParams(to))
            {
                return null;
            }
            try
            {
                return new CoordinateTransformationFactory().CreateFromCoordinateSystems(from, to).MathTransform;
            }
            catch (Exception e)
            {
                throw new AcMapCoordinateSystemLoadFailedException(string.Format(CultureInfo.InvariantCulture, "No transformation from '{0}' to '{1}': {2}", from.Name, to.Name, e.Message));
            }
        }

        public static double[] Transform(MathTransform transform, double x, double y)
        {
            if (transform == null)
            {
                return new[] { x, y };
            }
            double tx;
            double ty;
            try
            {
                (tx, ty) = transform.Transform(x, y);
            }
            catch (Exception e)
            {
                throw new AcMapCoordinateSystemTransformationFailedException(string.Format(CultureInfo.InvariantCulture, "The point ({0}, {1}) cannot be transformed.", x, y), e);
            }
            if (!double.IsFinite(tx) || !double.IsFinite(ty))
            {
                throw new AcMapCoordinateSystemTransformationFailedException(string.Format(CultureInfo.InvariantCulture, "The point ({0}, {1}) cannot be transformed.", x, y), null);
            }
            return new[] { tx, ty };
        }

        private static List<CoordinateSystemEntry> ReadEntries()
        {
            List<CoordinateSystemEntry> entries = new List<CoordinateSystemEntry>();
            using (Stream stream = typeof(CoordinateSystemDictionary).Assembly.GetManifestResourceStream("CoordinateSystems.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string[] parts = line.Split('\t');
                    CoordinateSystemEntry entry = new CoordinateSystemEntry();
                    entry.Code = parts[0];
                    entry.Epsg = int.Parse(parts[1], CultureInfo.InvariantCulture);
                    entry.Wkt = parts[2];
                    entry.Definition = Factory.CreateFromWkt(entry.Wkt);
                    entries.Add(entry);
                }
            }
            return entries;
        }
    }
}
