// Stand-in for the engine library: declares the product's own ServiceLib.Satra / ServiceLib.Velrelor namespaces so
// the app's global usings resolve until that code (src/ServiceLib/) lands; delete this file then.
namespace ServiceLib.Satra { internal static class NamespaceMarker { } }
namespace ServiceLib.Velrelor { internal static class NamespaceMarker { } }
