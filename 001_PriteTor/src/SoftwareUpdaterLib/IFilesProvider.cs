/*
 * Defines the local file operations the updater needs: listing local files with their hashes,
 * comparing them against a server list, staging downloads and moving them into place.
 */
using System.Collections.Generic;

namespace SoftwareUpdaterLib
{
    public interface IFilesProvider
    {
        FileHandler[] FileHandlerArray { get; }
        byte[] GetFileBytes(FileHandler fh);
        List<FileHandler> GetDifferences(FileHandler[] fhServer);
        void WriteFileToTempFolder(string directory, FileHandler fh, byte[] fileArr);
        void ReplaceFilesFromTemp(string tempDir, string destDir);
        void Clean(FileHandler[] fhFromServer, string mainDirectory);


    }
}
