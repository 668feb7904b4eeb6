using System.IO;
using System.IO.Compression;

namespace ZALRELIN.Common
{
    public static class ZipHelper
    {
        /// <summary>
        /// Extracts the zip file into the folder that holds it, overwriting files of the same name.
        /// </summary>
        public static void UnZipFile(string zipFileName)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(zipFileName));
            ZipFile.ExtractToDirectory(zipFileName, directory, true);
        }
    }
}
