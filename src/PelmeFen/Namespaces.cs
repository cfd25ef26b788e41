// The generated workspace view imports these two namespaces; no type of theirs is used yet, but a
// namespace exists only while it holds one.
namespace PelmeFen.Authorization { internal static class NamespaceMarker; }
namespace PelmeFen.Models.ViewModels { internal static class NamespaceMarker; }
