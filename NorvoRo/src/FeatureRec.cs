namespace NorvoRo
{
    /// <summary>
    /// A feature's record: where its geometry lies (tile and offset) and its field values,
    /// joined by 0x1F with the fid in slot 0.
    /// </summary>
    public class FeatureRec
    {
        public string tileName;
        public int tileOffset;
        public string ftrData;

        /// <summary>
        /// The fid in slot 0; 0 when there is no data.
        /// </summary>
        public int getFid()
        {
            return Tools.atoi(getFieldText(0));
        }

        /// <summary>
        /// The value in the slot, or "" when the slot does not exist.
        /// </summary>
        public string getFieldText(int index)
        {
            string[] vals = getFieldVals();
            if (index < 0 || index >= vals.Length)
                return "";
            return vals[index];
        }

        /// <summary>
        /// All slot values; empty when there is no data.
        /// </summary>
        public string[] getFieldVals()
        {
            if (ftrData == null)
                return new string[0];
            return ftrData.Split((char)0x1f);
        }
    }
}
