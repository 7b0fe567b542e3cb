using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using PriteTor;
using SoftwareUpdaterLib;
using UpdateServer;
using Xunit;

namespace Tests
{
    // Model reads Control under the current directory, the tests' temp folder, once.
    public class PriteTorTests
    {
        static readonly string controlDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Control");
        const string controlProgram = "JALRALIA_Control.exe";

        // Control with its config (the server on this machine) and a control program that leaves a mark.
        static void prepareControl()
        {
            // Control is deleted and rebuilt so each test starts from the same files.
            if (Directory.Exists(controlDirectory))
            {
                Directory.Delete(controlDirectory, true);
            }
            Directory.CreateDirectory(controlDirectory);
            File.WriteAllText(Path.Combine(controlDirectory, "config.txt"), "SERVER_IP=127.0.0.1\r\n");
            var program = Path.Combine(controlDirectory, controlProgram);
            File.WriteAllText(program, "#!/bin/sh\necho ran > \"$(dirname \"$0\")/mark\"\n");
            // The script needs the execute bit before the process start can run it through its
            // shebang line.
            Process.Start("chmod", "+x " + program).WaitForExit();
        }

        static UpdateFileServer startServer(string folder)
        {
            var server = new UpdateFileServer(folder);
            // The server listens on IP_ADRESSES.ServerPort, the port the Model connects to.
            server.Start("127.0.0.1", IP_ADRESSES.ServerPort);
            return server;
        }

        [Fact]
        public void UpdatesControlAndStartsTheControlProgram()
        {
            prepareControl();
            File.WriteAllText(Path.Combine(controlDirectory, "changed.dll"), "old");
            var serverFolder = Path.Combine(Directory.GetCurrentDirectory(), "server-files");
            Directory.CreateDirectory(serverFolder);
            File.WriteAllText(Path.Combine(serverFolder, "changed.dll"), "new version");
            File.WriteAllText(Path.Combine(serverFolder, "missing.dll"), "added");
            File.WriteAllText(Path.Combine(serverFolder, "empty.dat"), "");
            // changed.dll differs, missing.dll is absent locally, empty.dat is zero length, and
            // the control program is an identical copy. The asserts expect the first three
            // installed and the copy left untouched, since its write time must not change.
            File.Copy(Path.Combine(controlDirectory, controlProgram), Path.Combine(serverFolder, controlProgram), true);
            var programWritten = File.GetLastWriteTimeUtc(Path.Combine(controlDirectory, controlProgram));
            var server = startServer(serverFolder);
            try
            {
                // The calls must come in this order: CheckFiles, then CheckForUpdates (true when
                // something differs), UpdateFiles, StartProcess and StopServer.
                var model = new Model();
                model.CheckFiles();
                Assert.True(model.CheckForUpdates());
                Assert.True(model.UpdateFiles());
                model.StartProcess();
                model.StopServer();
            }
            finally
            {
                server.Stop();
            }

            Assert.Equal("new version", File.ReadAllText(Path.Combine(controlDirectory, "changed.dll")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(controlDirectory, "missing.dll")));
            Assert.Equal(0, new FileInfo(Path.Combine(controlDirectory, "empty.dat")).Length);
            Assert.Equal(programWritten, File.GetLastWriteTimeUtc(Path.Combine(controlDirectory, controlProgram)));
            // The temp folder used while downloading must be gone afterwards, and the mark shows
            // the control program ran.
            Assert.False(Directory.Exists(Path.Combine(controlDirectory, "temp")));
            Assert.Equal("ran\n", File.ReadAllText(Path.Combine(controlDirectory, "mark")));
        }

        [Fact]
        public void FileNotMatchingItsListedHashIsNotInstalled()
        {
            prepareControl();
            File.WriteAllText(Path.Combine(controlDirectory, "changed.dll"), "old");
            // A server whose file came in other than it listed it.
            var listed = new FileHandler { FileName = "changed.dll", FileActualSize = 11, Hash = MD5.HashData(Encoding.ASCII.GetBytes("new version")) };
            var listener = new TcpListener(IPAddress.Loopback, IP_ADRESSES.ServerPort);
            listener.Start();
            // The fake server answers the first request line with the file list and the second
            // with the raw file bytes.
            Task.Run(() =>
            {
                using var client = listener.AcceptSocket();
                var reader = new StreamReader(new NetworkStream(client));
                reader.ReadLine();
                client.Send(MessageConverter.SerializeMessage(new MessageFromServer { FileHandlerArr = new[] { listed } }));
                reader.ReadLine();
                client.Send(Encoding.ASCII.GetBytes("new versioN"));
            });
            try
            {
                var model = new Model();
                model.CheckFiles();
                Assert.True(model.CheckForUpdates());
                Assert.Throws<InvalidDataException>(() => model.UpdateFiles());
                model.StopServer();
            }
            finally
            {
                listener.Stop();
            }

            // After the hash mismatch the local file keeps its old content.
            Assert.Equal("old", File.ReadAllText(Path.Combine(controlDirectory, "changed.dll")));
        }

        [Fact]
        public void NoUpdateWithNobodyListeningOrNothingDifferent()
        {
            prepareControl();
            var model = new Model();
            model.CheckFiles();
            // With nothing listening on the server port, CheckForUpdates gives false.
            Assert.False(model.CheckForUpdates());
            model.StopServer();

            // Serving the Control folder itself makes every listed file match the local one, so
            // again there is nothing to update.
            var server = startServer(controlDirectory);
            try
            {
                Assert.False(model.CheckForUpdates());
                model.StopServer();
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ConfigWithoutServerIpKeepsTheAddress()
        {
            var folder = Path.Combine(Directory.GetCurrentDirectory(), "other-config");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "config.txt"), "SERVER=127.0.0.2\r\n");
            // IP_ADRESSES.ServerIp is static and shared with the other tests, so it is set here
            // first. A config with SERVER instead of SERVER_IP must leave it unchanged.
            IP_ADRESSES.ServerIp = "127.0.0.1";

            new ConfigReader().FillConfiguration(folder);

            Assert.Equal("127.0.0.1", IP_ADRESSES.ServerIp);
        }

        [Fact]
        public void TempFileNamePointingOutsideIsRefused()
        {
            prepareControl();
            var temp = Directory.CreateDirectory(Path.Combine(controlDirectory, "temp")).FullName;

            // A file name with "../" would land outside the temp folder. It must throw
            // ArgumentException, and no file may be written.
            Assert.Throws<ArgumentException>(() => new FilesWorker(controlDirectory)
                .WriteFileToTempFolder(temp, new FileHandler { FileName = "../x" }, new byte[] { 1 }));
            Assert.False(File.Exists(Path.Combine(controlDirectory, "x")));
        }

        [Fact]
        public void CleanDeletesOnlyFilesTheListDoesNotHold()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "clean")).FullName;
            File.WriteAllText(Path.Combine(folder, "kept.dll"), "1");
            File.WriteAllText(Path.Combine(folder, "stale.dll"), "2");

            // Clean deletes the files in the folder whose names the list does not hold, and keeps
            // those it does.
            new FilesWorker(folder).Clean(new[] { new FileHandler { FileName = "kept.dll" } }, folder);

            Assert.Equal(new[] { "kept.dll" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }
    }
}
