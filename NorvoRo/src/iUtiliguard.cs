namespace NorvoRo
{
    /// <summary>
    /// Marker for the Utiliguard locator implementation.
    /// </summary>
    public interface iUtiliguard
    {
        void Placeholder();
    }
}
