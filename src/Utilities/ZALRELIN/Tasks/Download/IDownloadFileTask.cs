namespace ZALRELIN.Tasks.Download
{
    /// <summary>
    /// A download of one URL into a file; run it with ExecuteTask, Start or WaitDone.
    /// </summary>
    public interface IDownloadFileTask : IAsyncTask
    {
    }
}
