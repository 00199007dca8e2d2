namespace GarlaTix.Client.Shared
{
    /// <summary>
    /// Helpers for the pages; ViewTransaction imports it statically.
    /// </summary>
    public static class Util
    {
    }
}
