// Stand-in for the NuGet package MR.Gestures (not served here): an image and a label that raise
// Tapped, which the host raises for a tap on them.
namespace MR.Gestures
{
    public class TapEventArgs : EventArgs
    {
    }

    public class Image : Microsoft.Maui.Controls.Image
    {
        public event EventHandler<TapEventArgs> Tapped;

        public void RaiseTapped()
        {
            Tapped?.Invoke(this, new TapEventArgs());
        }
    }

    public class Label : Microsoft.Maui.Controls.Label
    {
        public event EventHandler<TapEventArgs> Tapped;

        public void RaiseTapped()
        {
            Tapped?.Invoke(this, new TapEventArgs());
        }
    }
}
