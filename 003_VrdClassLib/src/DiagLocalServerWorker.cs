/*
 * Accepts one device at a time on a local TCP endpoint and plugs it into the session loop of
 * DiagServerWorker. Start binds and listens before starting that loop and a deadline checker. Each
 * session's prepareSession blocks in Accept and then requires a 13-byte greeting whose bytes 5–12,
 * read as ASCII, equal the serial given to Start; any other greeting fails the session. The
 * checker stops the worker and raises onRemoteDeviceConnectionTimeout if no device is connected
 * when the shared deadline passes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VrdClassLib
{
	public class DiagLocalServerWorker : DiagServerWorker
    {
        public event DeviceConnectionTimeoutDel onRemoteDeviceConnectionTimeout;

        private Socket tcpListener;
        private string diag_serial;

        /// <summary>
        /// Returns false when the address cannot be parsed or binding or listening fails; in that
        /// case no session loop or checker is started.
        /// </summary>
        public bool Start(string local_ip, int local_port, DiagComportWorker comportWorker, string device_serial)
        {
            try
            {
                var ipAddr = IPAddress.Parse(local_ip);
                var ep = new IPEndPoint(ipAddr, local_port);

                tcpListener = new Socket(ipAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                tcpListener.ReceiveTimeout = CONNECTION_TIMEOUT;

                tcpListener.Bind(ep);
                // A backlog of one, since the loop serves a single device at a time.
                tcpListener.Listen(1);
            }
            catch
            {
                tcpListener?.Close();
                tcpListener = null;

                return false;
            }

            // The serial is set before start, so the first session compares against it.
            diag_serial = device_serial;

            start(comportWorker);

            StartTimeoutConnectionCheckerAsync();

            return true;
        }

        public override void Stop()
        {
            // The base Stop cancels the loop first; closing the listener then makes a blocked
            // Accept throw.
            base.Stop();

            try
            {
                tcpListener?.Close();
            }
            catch
            {
            }
        }

        protected override void prepareSession()
        {
            try
            {
                // Blocks until a device connects or the listener is closed.
                tcpClient = tcpListener.Accept();
            }
            catch
            {
                tcpClient?.Close();
                Stop();
                // The session loop ends here, as Stop has cancelled it.
                throw;
            }

            tcpClient.ReceiveTimeout = 10000;
            tcpClient.SendTimeout = 3000;
            tcpClient.ReceiveBufferSize = 128000;
            tcpClient.SendBufferSize = 128000;
            tcpClient.NoDelay = true;

            // The greeting is staged at offset 0 of the comport's vehicle buffer, and
            // DataFromVehPointer is not moved.
            int toRecieve = 13;
            int recieved = 0;

            while (recieved < toRecieve)
            {
                // If the peer closes, Receive returns 0: the peer is lost, and the session loop
                // closes it and waits for the next connection.
                int count = tcpClient.Receive(comportWorker.DataFromVehBuffer, recieved, toRecieve - recieved, SocketFlags.None);
                if (count == 0)
                    throw new Exception();
                recieved += count;
            }

            // This matches the layout DiagRemoteServerWorker sends: a fixed 5-byte head and an
            // 8-byte tail at offset 5.
            var ser = Encoding.ASCII.GetString(comportWorker.DataFromVehBuffer, 5, 8);

            if (diag_serial != ser)
            {
                throw new Exception();
            }
        }

        private async void StartTimeoutConnectionCheckerAsync()
        {
            await Task.Run(() => timeoutConnectionChecker());
        }

        /// <summary>
        /// Polls every 50 ms and acts only while disconnected; each loss moves conenctionTimeout
        /// forward by CONNECTION_TIMEOUT, and the checker ends after firing once.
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
                        onRemoteDeviceConnectionTimeout?.Invoke();

                        return;
                    }
                }

                System.Threading.Thread.Sleep(50);
            }
        }

        public delegate void DeviceConnectionTimeoutDel();
    }
}
