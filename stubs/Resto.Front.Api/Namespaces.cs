// Stands in for the host SDK Resto.Front.Api: namespaces the plug-in imports without naming a type from them.
// A namespace exists in a referenced assembly only through a type, hence one internal marker in each.
namespace Resto.Front.Api.Data.Common { internal static class NamespaceMarker { } }
namespace Resto.Front.Api.Data.Cheques { internal static class NamespaceMarker { } }
namespace Resto.Front.Api.Data.Barcodes { internal static class NamespaceMarker { } }
namespace Resto.Front.Api.Services { internal static class NamespaceMarker { } }
namespace Resto.Front.Api.Attributes.JetBrains { internal static class NamespaceMarker { } }
