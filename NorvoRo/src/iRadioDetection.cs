namespace NorvoRo
{
    /// <summary>
    /// Marker for the RadioDetection locator implementation.
    /// </summary>
    public interface iRadioDetection
    {
        void Placeholder();
    }
}
