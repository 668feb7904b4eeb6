namespace ZALRELIN.Tasks.Download
{
    /// <summary>
    /// What a download does with a file of the same name in its folder.
    /// </summary>
    public enum DownloadFileExistBehavior
    {
        /// <summary>Replace it once the download is complete.</summary>
        Overwrite,
    }
}
