namespace ZALRELIN
{
    public enum FileLinkType
    {
        Hard,
        Symbol,
    }
}
