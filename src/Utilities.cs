namespace ESPU
{
    /// <summary>
    /// Helpers shared by the pages.
    /// </summary>
    public static class Utilities
    {
    }
}
