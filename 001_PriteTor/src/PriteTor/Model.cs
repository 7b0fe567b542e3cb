/*
 * Runs one update pass over the Control folder under the working directory. It scans the local
 * files, asks the server for its list, downloads what differs, checks each download's hash, stages
 * the files in a temp folder and then swaps them in. The calls must come in the order CheckFiles,
 * CheckForUpdates, UpdateFiles, because each one uses fields the previous one sets. StartProcess
 * then launches the program, and StopServer closes the connection.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SoftwareUpdaterLib;

namespace PriteTor
{
    class Model
    {
        IFilesProvider filesProvider;
        FileHandler[] fhFromServer;
        System.Collections.Generic.List<FileHandler> fhDiffArr;
        Server server;
        /// <summary>
        /// This path is resolved once, when the type is first used, from the current directory at
        /// that moment.
        /// </summary>
        static string controlDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Control");
        public void CheckFiles()
        {
           filesProvider = new FilesWorker(controlDirectory);
        }
        public bool CheckForUpdates()
        {
            server = new Server();
            var configReader = new ConfigReader();
            // The config is read before connecting, so the configured address is used instead of
            // the default.
            configReader.FillConfiguration(controlDirectory);
            try
            {
                server.Start(IP_ADRESSES.ServerIp, IP_ADRESSES.ServerPort);
                fhFromServer = server.GetFilesHandlers();
                fhDiffArr = filesProvider.GetDifferences(fhFromServer);
                // Connection, protocol or scan errors fall through to false, which looks the same
                // as having nothing to update.
                if (fhDiffArr.Count != 0) return true;
            }
            catch
            {
            }
            return false;
        }
        public bool UpdateFiles()
        {
            var pathToTemp = Path.Combine(controlDirectory, "temp");
           
            Directory.CreateDirectory(pathToTemp);
            foreach (var fh in fhDiffArr)
            {
                var fileBytes = server.DownloadFileFromServer(fh);
                // A file whose bytes differ from the hash the server announced is not installed.
                if (!MD5.HashData(fileBytes).SequenceEqual(fh.Hash))
                {
                    throw new InvalidDataException(fh.FileName);
                }
                filesProvider.WriteFileToTempFolder(pathToTemp, fh, fileBytes);
            }
            // Files are swapped only after every file has downloaded and passed its hash check, so
            // a mismatch leaves the Control folder unchanged.
            filesProvider.ReplaceFilesFromTemp(pathToTemp, controlDirectory);
            return true;

        }
        public void StartProcess()
        {
            try
            {
                var proc = new Process { StartInfo = { FileName = Path.Combine(controlDirectory, "JALRALIA_Control.exe") } };
                proc.Start();
                // This blocks until the launched program exits. Any failure to start the program
                // is swallowed.
                proc.WaitForExit();
            }
            catch
            {

            }
        }
        public void StopServer()
        {
            server?.Stop();
        }
    }
}
