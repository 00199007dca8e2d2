// Namespaces that using directives of the client import and that hold nothing the client calls.

namespace GarlaTix.Client.Repos
{
    internal static class NamespaceMarker
    {
    }
}

namespace GarlaTix.Client.Pages.Transactions.ManageTransaction
{
    internal static class NamespaceMarker
    {
    }
}
