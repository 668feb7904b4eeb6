namespace ZALRELIN.Serialization
{
    /// <summary>
    /// Bytes archived as an NSMutableData object by NSKeyedArchiver.
    /// </summary>
    public class NSMutableData
    {
        private readonly byte[] value;

        public NSMutableData(byte[] value)
        {
            this.value = value;
        }

        public byte[] Value
        {
            get
            {
                return this.value;
            }
        }
    }
}
