// Stand-in for outside namespaces that the plug-in imports but takes no type from: Autodesk.Gis.Map.ImportExport Autodesk.Gis.Map.Platform.Internal Autodesk.Gis.Map.Constants Autodesk.Gis.Map.Project OSGeo.MapGuide.Foundation.

namespace Autodesk.Gis.Map.ImportExport
{
    internal static class NamespaceMarker
    {
    }
}

namespace Autodesk.Gis.Map.Platform.Internal
{
    internal static class NamespaceMarker
    {
    }
}

namespace Autodesk.Gis.Map.Constants
{
    internal static class NamespaceMarker
    {
    }
}

namespace Autodesk.Gis.Map.Project
{
    internal static class NamespaceMarker
    {
    }
}

namespace OSGeo.MapGuide.Foundation
{
    internal static class NamespaceMarker
    {
    }
}
