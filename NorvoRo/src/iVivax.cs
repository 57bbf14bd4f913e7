namespace NorvoRo
{
    /// <summary>
    /// Marker for the Vivax locator implementation.
    /// </summary>
    public interface iVivax
    {
        void Placeholder();
    }
}
