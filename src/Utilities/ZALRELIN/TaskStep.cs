namespace ZALRELIN
{
    public enum TaskStep
    {
        Start,
        Confirm,
        Unlock,
        Replug,
        Auth,
    }
}
