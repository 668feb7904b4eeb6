namespace ZALRELIN
{
    public enum FileStreamAccess
    {
        Open,
        Create,
        OpenOrCreate,
    }
}
