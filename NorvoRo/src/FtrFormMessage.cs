namespace NorvoRo
{
    /// <summary>
    /// Sent by a feature form to its caller when it exits: added is true when a new feature was
    /// applied, and ent is its geometry.
    /// </summary>
    public class FtrFormMessage
    {
        public string callerId;
        public bool added;
        public Ent ent;

        public FtrFormMessage(bool added, Layer layer, Ent ent, string callerId)
        {
            this.added = added;
            this.ent = ent;
            this.callerId = callerId;
        }

        /// <summary>
        /// A form closed without applying.
        /// </summary>
        public FtrFormMessage(Layer layer, string callerId)
            : this(false, layer, null, callerId)
        {
        }
    }
}
