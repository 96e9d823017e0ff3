// Stand-in for the engine library: declares its namespaces so the app's global usings resolve
// while the library's types are being filled in.
namespace ServiceLib { internal static class NamespaceMarker { } }
namespace ServiceLib.Common { internal static class NamespaceMarker { } }
namespace ServiceLib.Enums { internal static class NamespaceMarker { } }
namespace ServiceLib.Handler { internal static class NamespaceMarker { } }
namespace ServiceLib.Manager { internal static class NamespaceMarker { } }
namespace ServiceLib.Models.Dto { internal static class NamespaceMarker { } }
namespace ServiceLib.Models.Entities { internal static class NamespaceMarker { } }
namespace ServiceLib.Satra { internal static class NamespaceMarker { } }
namespace ServiceLib.Velrelor { internal static class NamespaceMarker { } }
