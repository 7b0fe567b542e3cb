/*
 * Dials out to a remote server for each session instead of listening for one. prepareSession opens
 * a new socket and connects, then sends a 13-byte command whose last eight bytes are the
 * invitation passed to Start, and pauses 1 s before the shared loop in DiagServerWorker takes
 * over. A checker stops the worker and reports a text error through onConnectionError if the
 * shared deadline passes while disconnected.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace VrdClassLib
{
	public class DiagRemoteServerWorker : DiagServerWorker
    {
        public event ConnectionErrorDel onConnectionError;

        private string remote_ip;
        private int remote_port;
        private byte[] invitation;

        /// <summary>
        /// The five head bytes are fixed; bytes 5–12 are overwritten from the invitation at every
        /// session.
        /// </summary>
        private byte[] INVITATION_CMD = new byte[13] { 0x99, 0x09, 0x80, 0x22, 0xAA,
            0, 0, 0, 0, 0, 0, 0, 0 };

        public void Start(string remote_ip, int remote_port, DiagComportWorker comportWorker, byte[] invitation)
        {
            // invitation.Length should be 8 bytes

            this.remote_ip = remote_ip;
            this.remote_port = remote_port;
            this.invitation = invitation;

            start(comportWorker);

            StartTimeoutConnectionCheckerAsync();
        }

        protected override void prepareSession()
        {
            var ipAddr = IPAddress.Parse(remote_ip);
            var ep = new IPEndPoint(ipAddr, remote_port);
            // A new socket is made per session; a failed Connect throws into the base loop, which
            // closes it and retries after 250 ms.
            tcpClient = new Socket(ipAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            
            tcpClient.NoDelay = true;
            tcpClient.ReceiveBufferSize = 128000;
            tcpClient.SendBufferSize = 128000;
            tcpClient.SendTimeout = 3000;
            tcpClient.ReceiveTimeout = 3000;
            
            tcpClient.Connect(ep);

            // Array.Copy throws ArgumentException when the invitation has fewer than 8 bytes,
            // which fails the session in the same way.
            Array.Copy(invitation, 0, INVITATION_CMD, 5, 8);

            tcpClient.Send(INVITATION_CMD, 0, INVITATION_CMD.Length, SocketFlags.None);

            // The shared loop starts receiving and sending only after this pause.
            System.Threading.Thread.Sleep(1000);
        }

        private async void StartTimeoutConnectionCheckerAsync()
        {
            await System.Threading.Tasks.Task.Run(() => timeoutConnectionChecker());
        }

        /// <summary>
        /// Polls every 50 ms, acts only while disconnected, and returns after reporting once.
        /// </summary>
        private void timeoutConnectionChecker()
        {
            while (!cancelToken)
            {
                if (!isConnected)
                {
                    var time = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                    if (time >= conenctionTimeout)
                    {
                        Stop();
                        onConnectionError?.Invoke("Connection to RemoteServer Timeout");

                        return;
                    }
                }

                System.Threading.Thread.Sleep(50);
            }
        }

        public delegate void ConnectionErrorDel(string error_message);
    }
}
