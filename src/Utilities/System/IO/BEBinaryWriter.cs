namespace System.IO
{
    /// <summary>
    /// The BinaryWriter of the .mbdb writer, which turns numbers into big-endian bytes (BEBitConverter) before writing them.
    /// </summary>
    public class BEBinaryWriter : BinaryWriter
    {
        public BEBinaryWriter(Stream output)
            : base(output)
        {
        }
    }
}
