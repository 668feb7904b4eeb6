namespace ZALRELIN
{
    /// <summary>
    /// A local file to write to.
    /// </summary>
    public class FileConsumer : MutableFileInfo, IFileConsumer
    {
        public FileConsumer(string fileName)
            : base(fileName)
        {
        }
    }
}
