using ZALRELIN.Transfers;

namespace ZALRELIN.Tasks.Download
{
    /// <summary>
    /// The download service: its Tasks make download tasks.
    /// </summary>
    public class DownloadServices
    {
        private static readonly DownloadServices instance = new DownloadServices();

        private readonly DownloadTaskCollection tasks = new DownloadTaskCollection();

        private DownloadServices()
        {
        }

        public static DownloadServices Instance
        {
            get { return instance; }
        }

        public DownloadTaskCollection Tasks
        {
            get { return this.tasks; }
        }
    }
}
