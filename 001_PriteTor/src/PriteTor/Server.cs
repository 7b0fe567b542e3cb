/*
 * Talks to the update server over a single TCP connection. A request is a JSON message ending in
 * CRLF. A list reply is read up to its first CRLF, and a file reply is read as exactly the
 * announced number of raw bytes. Start must be called first. Later calls reuse the socket in
 * strict request-reply order, so they must not overlap.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SoftwareUpdaterLib;

namespace PriteTor
{
    class Server
    {
        Socket socket;

        public void Start(string ip, int port)
        {
            var ipAdress = IPAddress.Parse(ip);
            IPEndPoint ipPoint = new IPEndPoint(ipAdress, port);
            // Calling Start again drops the earlier socket before opening a new one.
            socket?.Close();
            socket = new Socket(ipAdress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true;
            // Timeouts are in milliseconds. A stalled Send or Receive throws after 3 s, and
            // callers treat that as a failure.
            socket.SendTimeout = 3000;
            socket.ReceiveTimeout = 3000;

            socket.Connect(ipPoint);
        }
        public FileHandler[] GetFilesHandlers()
        {
            var mesToServer = new MessageToServer();
            mesToServer.Token = MesssageToken.GetFileHandlersList;
            sendMts(mesToServer);
            var mesFromServer = getMfs();
            return mesFromServer.FileHandlerArr;
        }
        public byte[] DownloadFileFromServer(FileHandler fh)
        {
            var mesToServer = new MessageToServer();
            mesToServer.Token = MesssageToken.RequestFile;
            mesToServer.FileHandler = fh;
            sendMts(mesToServer);

            // The file bytes follow the request directly with no framing, so the size in the
            // handler decides how much is read.
            return downloadFile(fh.FileActualSize);
        }
        public void Stop()
        {
            socket?.Close();
        }
        void sendMts(MessageToServer mts)
        {
            var dataToSend = MessageConverter.SerializeMessage(mts);
            sendDataToServer(dataToSend);
        }
        void sendDataToServer(byte[] dataToSend)
        {
            socket.Send(dataToSend);
        }
        MessageFromServer getMfs()
        {
            // A reply, including its CRLF, must fit in fewer than 65536 bytes. Any bytes received
            // after the CRLF are discarded.
            byte[] rcvArr = new byte[65536];

            int bytesRead;
            int totalRead = 0;
            int newlineIndex;

            while (true)
            {
                bytesRead = socket.Receive(rcvArr, totalRead, rcvArr.Length - totalRead, SocketFlags.None);

                // A read of zero bytes means the peer closed the connection before a full line
                // arrived.
                if (bytesRead == 0)
                {
                    throw new Exception();
                }

                totalRead += bytesRead;

                if (totalRead >= rcvArr.Length)
                {
                    throw new Exception();
                }

                // The whole buffer is rescanned after each read, so a CRLF split across two reads
                // is still found.
                newlineIndex = findNewlineInBuf(rcvArr, totalRead);
                if (newlineIndex >= 0)
                {
                    break;
                }
            }
            // newlineIndex is the position of the CR, which equals the length of the JSON, so the
            // terminator is left out.
            var mfs = MessageConverter.DeserializeMessage<MessageFromServer>(rcvArr, 0, newlineIndex);
            return mfs;
        }
        byte[] downloadFile(long fileLength)
        {
            var fileArr = new byte[fileLength];
            int bytesRead;
            int totalRead = 0;

            while (totalRead < fileArr.Length)
            {
                // Receive may return fewer bytes than requested, so the loop keeps reading until
                // the array is full.
                bytesRead = socket.Receive(fileArr, totalRead, fileArr.Length - totalRead, SocketFlags.None);

                if (bytesRead == 0)
                {
                    throw new Exception();
                }

                totalRead += bytesRead;
            }

            if (totalRead > fileArr.Length)
            {
                throw new Exception();
            }
            return fileArr;

        }



        int findNewlineInBuf(byte[] rcvArr, int bytesRead)
        {
            // State 1 means the previous byte was a CR. For example, with the bytes {"a":1}
            // followed by CRLF, the CR sits at index 7, so 7 is returned when the LF at index 8 is
            // seen. A return of -1 means no CRLF has arrived yet.
            int state = 0;
            for (int a = 0; a < bytesRead; ++a)
            {
                switch (state)
                {
                    case 0:
                        if (rcvArr[a] == 13) state = 1;
                        break;
                    case 1:
                        if (rcvArr[a] == 10) return a - 1;
                        state = 0;
                        break;
                }
            }
            return -1;
        }

    }
}
