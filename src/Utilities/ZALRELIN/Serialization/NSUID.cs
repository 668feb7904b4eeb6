namespace ZALRELIN.Serialization
{
    /// <summary>
    /// A keyed-archiver object reference (a plist UID).
    /// </summary>
    public class NSUID
    {
        private readonly int value;

        public NSUID(int value)
        {
            this.value = value;
        }

        internal int Value
        {
            get
            {
                return this.value;
            }
        }

        public override bool Equals(object obj)
        {
            NSUID other = obj as NSUID;
            return other != null && other.value == this.value;
        }

        public override int GetHashCode()
        {
            return this.value;
        }

        public override string ToString()
        {
            return "UID(" + this.value + ")";
        }
    }
}
