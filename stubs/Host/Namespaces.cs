// Stand-in for outside namespaces that the plug-in imports but takes no type from: Autodesk.Map.Platform Autodesk.Map.IM.Schema Autodesk.Map.IM.CommandRegistry.API.Util Autodesk.Map.IM.Data.MetaData Autodesk.Map.IM.Data.Util.

namespace Autodesk.Map.Platform
{
    internal static class NamespaceMarker
    {
    }
}

namespace Autodesk.Map.IM.Schema
{
    internal static class NamespaceMarker
    {
    }
}

namespace Autodesk.Map.IM.CommandRegistry.API.Util
{
    internal static class NamespaceMarker
    {
    }
}

namespace Autodesk.Map.IM.Data.MetaData
{
    internal static class NamespaceMarker
    {
    }
}

namespace Autodesk.Map.IM.Data.Util
{
    internal static class NamespaceMarker
    {
    }
}
