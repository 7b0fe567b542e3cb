// Stand-in for the maker's update server, a separate program that is not in this repository.
// It serves the files of one folder to PriteTor: the file list as one JSON line, each file raw.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SoftwareUpdaterLib;

namespace UpdateServer
{
    public class UpdateFileServer
    {
        private readonly FilesWorker filesWorker;
        private TcpListener listener;

        public UpdateFileServer(string folder)
        {
            filesWorker = new FilesWorker(folder);
        }

        public void Start(string ip, int port)
        {
            listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            Task.Run(acceptClients);
        }

        public void Stop()
        {
            listener.Stop();
        }

        private async Task acceptClients()
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = await listener.AcceptSocketAsync();
                }
                catch
                {
                    return;
                }
                _ = Task.Run(() => serveClient(client));
            }
        }

        // Answers each request line of one client until it goes away.
        private void serveClient(Socket client)
        {
            var buf = new byte[65536];
            int length = 0;
            try
            {
                while (true)
                {
                    int lineEnd = findLineEnd(buf, length);
                    if (lineEnd < 0)
                    {
                        int read = client.Receive(buf, length, buf.Length - length, SocketFlags.None);
                        if (read == 0)
                        {
                            break;
                        }
                        length += read;
                        continue;
                    }
                    var mts = MessageConverter.DeserializeMessage<MessageToServer>(buf, 0, lineEnd);
                    length -= lineEnd + 2;
                    Array.Copy(buf, lineEnd + 2, buf, 0, length);
                    answer(client, mts);
                }
            }
            catch
            {
            }
            client.Close();
        }

        private void answer(Socket client, MessageToServer mts)
        {
            if (mts.Token == MesssageToken.GetFileHandlersList)
            {
                var mfs = new MessageFromServer { Token = mts.Token, FileHandlerArr = filesWorker.FileHandlerArray };
                client.Send(MessageConverter.SerializeMessage(mfs));
            }
            else if (mts.Token == MesssageToken.RequestFile)
            {
                client.Send(filesWorker.GetFileBytes(mts.FileHandler));
            }
        }

        private static int findLineEnd(byte[] buf, int length)
        {
            for (int i = 0; i + 1 < length; i++)
            {
                if (buf[i] == '\r' && buf[i + 1] == '\n')
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
