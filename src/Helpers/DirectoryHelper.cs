using System.IO;

namespace SolreVio.GA.Uploader.Helpers
{
    public static class DirectoryHelper
    {
        /// <summary>
        /// Creates the folder that holds path, with any missing parents.
        /// </summary>
        public static void EnsureParentDirectory(string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
