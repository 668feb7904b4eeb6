namespace ZALRELIN.Serialization
{
    public enum NSPropertyListFormat
    {
        Xml,
        Binary,
    }
}
