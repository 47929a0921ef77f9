/*
 * Holds ClearFolder, which empties a folder in two sweeps, first its files and then each subfolder
 * recursively, logging and skipping any item it cannot delete.
 */
using System;
using System.IO;
using Serilog;

namespace ELTENOR.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Removes every file and folder below folderPath, leaving the folder itself.
        /// </summary>
        public static void ClearFolder(string folderPath)
        {
            Log.Information("Clearing directory > {0} <", folderPath);
            var directory = new DirectoryInfo(folderPath);
            // A missing folder makes GetFiles throw to the caller, because only the failures of
            // single items are caught below.
            foreach (var file in directory.GetFiles())
            {
                try
                {
                    // The read-only flag is cleared first because deleting a read-only file fails
                    // with an access error.
                    file.IsReadOnly = false;
                    file.Delete();
                }
                catch (Exception e)
                {
                    Log.Warning("Unable to delete file > {0} < - {1}", file.FullName, e.Message);
                }
            }
            foreach (var subFolder in directory.GetDirectories())
            {
                try
                {
                    // The recursive delete removes each subfolder with its contents; a failure
                    // skips only that subfolder.
                    subFolder.Delete(true);
                }
                catch (Exception e)
                {
                    Log.Warning("Unable to delete directory > {0} < - {1}", subFolder.FullName, e.Message);
                }
            }
        }
    }
}
