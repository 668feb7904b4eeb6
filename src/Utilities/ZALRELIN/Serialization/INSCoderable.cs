namespace ZALRELIN.Serialization
{
    /// <summary>
    /// An object NSKeyedArchiver can archive and NSKeyedUnarchiver can restore
    /// (the latter needs a public parameterless constructor).
    /// </summary>
    public interface INSCoderable
    {
        string ClassName { get; }

        void EncodeWithCoder(INSCoder coder);

        void InitWithCoder(INSCoder decoder);
    }
}
