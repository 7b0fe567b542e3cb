using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VrdClassLib
{
    /// <summary>
    /// Base for a TCP client that sends a Tmts as one JSON line and reads back a Tmfs, with each
    /// message ended by CR LF.
    /// </summary>
    public abstract class ClientServerBase<Tmts, Tmfs>
    {
        protected byte[] InBuff = new byte[BUF_LEN];
        /// <summary>
        /// Also used as the socket receive buffer size; a single reply longer than this cannot be
        /// framed.
        /// </summary>
        protected const int BUF_LEN = 256000;
        protected int bufPointer;
        protected int readLength;
        Socket? socket;

        /// <summary>
        /// Connect to the server
        /// </summary>
        /// <param name="ipAdress">server IP address</param>
        /// <param name="port">server port</param>
        /// <returns>true if connected</returns>
        protected bool openSocket(string ipAdress, int port)
        {
            IPAddress ipAddress = IPAddress.Parse(ipAdress);
            IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, port);

            try
            {
                // Any earlier connection is dropped before reconnecting; errors from closing are
                // ignored.
                socket?.Close();
            }
            catch
            {
            }

            try
            {
                // Create a TCP/IP  socket.  
                socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.NoDelay = true;
                socket.ReceiveBufferSize = BUF_LEN;
                socket.SendBufferSize = 4096;

                socket.SendTimeout = 5000;
                socket.ReceiveTimeout = 5000;

                // Connect the socket to the remote endpoint. Catch any errors.  
                socket.Connect(ipEndPoint);

            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends a Message to the Server and reads the answer
        /// </summary>
        /// <param name="mts">The Message</param>
        /// <param name="mfs">The answer</param>
        protected bool sendRead(Tmts mts, out Tmfs mfs)
        {
            mfs = default;

            //prepare the message
            string? message = JsonMessageSerializer.Serialize(mts);

            if (string.IsNullOrEmpty(message))
            { return false; }

            //send the message to the server
            if (!sendMessageToServer(message))
            { return false; }

            //wait for answer
            if (!readMessageFromServer(out message))
            { return false; }

            if (JsonMessageSerializer.Deserialize(message, out mfs))
            { return true; }

            return false;
        }

        /// <summary>
        /// Sends a Message to the Server
        /// </summary>
        /// <param name="Message">The Message</param>
        protected bool sendMessageToServer(string Message)
        {
            // The CR LF suffix is the frame end that readMessageFromServer scans for; ASCII turns
            // non-ASCII characters into '?'.
            byte[] msg = Encoding.ASCII.GetBytes(Message + "\r\n");     // Encode the data string into a byte array.

            try
            {
                // A short send is treated as failure, and the message is not retried.
                if (socket.Send(msg) != msg.Length)
                    throw new Exception();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends a Message to the Server
        /// </summary>
        /// <param name="mts">The Message</param>
        protected bool sendMessageToServer(Tmts mts)
        {
            //prepare the message
            string? message = JsonMessageSerializer.Serialize(mts);

            if (string.IsNullOrEmpty(message))
            { return false; }

            //send the message to the server
            if (!sendMessageToServer(message))
            { return false; }

            return true;
        }


        /// <summary>
        /// Reads data from the server
        /// </summary>
        protected bool readMessageFromServer(out string? Message)
        {
            Message = null;

            readLength = 0;
            bufPointer = 0;

            int state = 0;

            try
            {
                // Deadline in milliseconds: +10000 allows 10 s overall. It is only checked between
                // Receive calls, each of which can block up to ReceiveTimeout (5 s).
                long dt = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + 10000;

                do
                {
                    if (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond >= dt)
                        throw new Exception();

                    // Data buffer
                    readLength += socket.Receive(InBuff, readLength, BUF_LEN - readLength, SocketFlags.None);

                    // State 0 looks for CR, state 1 expects LF, and state 2 means the terminator
                    // was found. A CR not followed by LF resets the state to 0, and the byte after
                    // it is consumed, not checked again for CR.
                    while (state != 2 && bufPointer < readLength)
                    {
                        if (state == 0 && InBuff[bufPointer++] == '\r')
                        {
                            state = 1;
                            continue;
                        }
                        else if (state == 1 && InBuff[bufPointer++] == '\n')
                        {
                            state = 2;
                            break;
                        }

                        // Any byte other than an expected CR or LF restarts the search.
                        state = 0;
                    }


                } while (state != 2);
            }
            catch
            {
                return false;
            }

            try
            {
                // Get the data and convert it into a string
                Message = Encoding.ASCII.GetString(InBuff, 0, bufPointer);
            }
            catch
            {
                return false;
            }

            return true;
        }

        protected bool readMessageFromServer(out Tmfs mfs)
        {
            mfs = default;

            //wait for answer
            if (!readMessageFromServer(out string? message))
            { return false; }

            if (JsonMessageSerializer.Deserialize(message, out mfs))
            { return true; }

            return false;
        }

        /// <summary>
        /// Raw receive for callers that bypass line framing; len is the offset into buffer.
        /// </summary>
        protected int receiveData(byte[] buffer, int len, int size)
        {
            return socket.Receive(buffer, len, size, SocketFlags.None);
        }

        protected int socketDataAvailable()
        {
            return socket.Available;
        }

        /// <summary>
        /// Closes the Socket connection and releases all resources
        /// </summary>
        protected void closeSocket()
        {
            try
            {
                socket.Close();
            }
            catch
            {
            }
        }
    }
}
