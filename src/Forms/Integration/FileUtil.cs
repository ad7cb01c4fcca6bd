/*
 * Deletes a file if it exists. A null path or a missing file counts as nothing to do, and I/O and
 * access-denied errors are swallowed so cleanup code can call it without handling them.
 */
namespace BralaNor.Forms.Integration
{
    using System;
    using System.IO;

    public class FileUtil
    {
        private FileUtil()
        {
        }

        public static void TryDeleteFile(string pFullPath)
        {
            if (pFullPath == null || !File.Exists(pFullPath))
                return;
            try
            {
                File.Delete(pFullPath);
            }
            catch (IOException)
            {
                // ignore
            }
            catch (UnauthorizedAccessException)
            {
                // ignore
            }
        }

    }
}
