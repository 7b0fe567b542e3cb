/*
 * Keeps an in-memory snapshot of the top-level files in one folder, built at construction: the
 * name, size, MD5 hash and contents of each file. The snapshot is compared with a server list to
 * find files to fetch. Downloads are written into a temp folder and then moved over the originals,
 * and Clean removes files the server does not list. The snapshot is not refreshed when files
 * change on disk.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace SoftwareUpdaterLib
{
    public class FilesWorker : IFilesProvider
    {
        /// <summary>
        /// Keyed by file name. Each file is read here a second time, after it was already read for
        /// hashing.
        /// </summary>
        Dictionary<string, byte[]> filesCashedDict = new Dictionary<string, byte[]>();

        public FilesWorker(string path)
        {
            FileHandlerArray = getFileHandlersFromFolder(path);
            foreach (var fh in FileHandlerArray)
            {
                filesCashedDict.Add(fh.FileName, ReadFileToArray(path, fh));
            }
        }
        public FileHandler[] FileHandlerArray { get; }

        


        public byte[] GetFileBytes(FileHandler fh)
        {
            return filesCashedDict[fh.FileName];
        }
        /// <summary>
        /// Returns the server entries that need downloading: those missing locally or differing in
        /// size or hash. Local files absent from the server list are not reported. For example, if
        /// the server lists a (same), b (hash differs) and c (absent), the result is [b, c]. Names
        /// are matched with ==, which is ordinal and case-sensitive.
        /// </summary>
        public List<FileHandler> GetDifferences(FileHandler[] fhServer)
        {
            var resFhArr = new List<FileHandler>();
            foreach (var fhs in fhServer)
            {
                int i;
                for (i = 0; i < FileHandlerArray.Length; ++i)
                {
                    var fh = FileHandlerArray[i];
                    if (fh.FileName == fhs.FileName)
                    {
                        if (fh.FileActualSize == fhs.FileActualSize
                        && fh.Hash.SequenceEqual(fhs.Hash))
                        {
                            break;
                        }
                        else
                        {
                            resFhArr.Add(fhs);
                            break;
                        }

                    }
                }
                // The inner loop ends with i equal to the length only when no name matched,
                // because every match breaks out earlier.
                if (i == FileHandlerArray.Length)
                {
                    resFhArr.Add(fhs);
                }
            }
            return resFhArr;

        }

        public void WriteFileToTempFolder(string directory, FileHandler fh, byte[] fileArr)
        {
            // The trailing separator stops a sibling folder such as temp2 from passing the prefix
            // test for temp.
            var basePath = Path.GetFullPath(directory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            var tmpPath = Path.GetFullPath(Path.Combine(directory, fh.FileName));
            // A name such as ..\x resolves outside the folder, so it is rejected before anything
            // is written.
            if (!tmpPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("File name points outside of the target directory.", nameof(fh));
            }

            File.WriteAllBytes(tmpPath, fileArr);
        }

        public void ReplaceFilesFromTemp(string tempDir, string destDir)
        {
          
            // Only top-level files are moved. The non-recursive Directory.Delete at the end throws
            // if anything else remains.
            string[] files = Directory.GetFiles(tempDir);

            // Move the files and overwrite destination files if they already exist.
            foreach (string s in files)
            {
                // Use static Path methods to extract only the file name from the path.
                string fileName = Path.GetFileName(s);
                string destFile = Path.Combine(destDir, fileName);
                // The destination is deleted first because File.Move without an overwrite flag
                // throws when the destination exists.
                if (File.Exists(destFile))
                {
                    File.Delete(destFile);
                }
                File.Move(s, destFile);
            }
            Directory.Delete(tempDir);
        }

        public void Clean(FileHandler[] fhFromServer, string mainDirectory)
        {
            foreach (string s in Directory.GetFiles(mainDirectory))
            {
                string fileName = Path.GetFileName(s);
                // Deletes every top-level file whose exact name is missing from the server list,
                // whoever put that file there.
                if (!fhFromServer.Any(fh => fh.FileName == fileName))
                {
                    File.Delete(s);
                }
            }
        }


            static FileHandler[] getFileHandlersFromFolder(string path)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                var fiArr = dirInfo.GetFiles();
                var fhs = new FileHandler[fiArr.Length];
                for (int i = 0; i < fiArr.Length; ++i)
                {
                    var fi = fiArr[i];
                    var fh = new FileHandler();
                    fh.FileName = fi.Name;
                    fh.FileActualSize = fi.Length;

                    // The whole file is hashed in memory. This must stay the same hash algorithm
                    // that UpdateFiles uses to check downloads.
                    using (var md5 = MD5.Create())
                    {
                        byte[] bytes = File.ReadAllBytes(fi.FullName);
                        fh.Hash = md5.ComputeHash(bytes);
                    }
                    fhs[i] = fh;
                }
                return fhs;
            }
            static byte[] ReadFileToArray(string path, FileHandler fh)
            {
                return File.ReadAllBytes(Path.Combine(path, fh.FileName));
            }
        }
    }
