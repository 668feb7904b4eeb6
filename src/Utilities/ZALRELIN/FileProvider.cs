namespace ZALRELIN
{
    /// <summary>
    /// A local file to read from.
    /// </summary>
    public class FileProvider : MutableFileInfo, IFileProvider
    {
        public FileProvider(string fileName)
            : base(fileName)
        {
        }
    }
}
