namespace NorvoRo
{
    /// <summary>
    /// Takes a location picked on the map.
    /// </summary>
    public interface iPointPickConsumer
    {
        // Called when a point pick operation completes.
        // If the form doesn't know what to do with the position, it doesn't need to do anything.
        // If the form does know what to do, it closes the form, if needed, and consumes the position.
        // Returns true, if the position is consumed.

        // Positions are in degrees.
        bool PointPicked(double lat, double lon);
    }
}
