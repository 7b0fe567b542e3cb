/*
 * Bridges a TCP peer and a DiagComportWorker for as long as the worker runs. Bytes that appear in
 * DataFromVciBuffer are sent to the socket in chunks. Bytes received from the socket are framed as
 * 0x99, length, type, checksum and payload, then copied into DataFromVehBuffer, and
 * DataFromVehPointer is published only when a whole packet is in. One background loop runs each
 * session: the subclass's prepareSession yields a connected tcpClient, then the loop waits on
 * wakeUpEvent and issues asynchronous data sends and keep-alives, while receive callbacks re-post
 * themselves. A failure closes the session through CloseClientOnException, and the loop retries
 * after 250 ms until Stop.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VrdClassLib
{
	public abstract class DiagServerWorker
    {
        private bool NEED_TO_LOG = false;
        /// <summary>
        /// PING_TIME is the minimum gap in milliseconds between ping commands, and ZERO_TIME is the
        /// gap between keep-alive sends.
        /// </summary>
        protected const int PING_TIME = 500;
        /// <summary>
        /// The number of milliseconds allowed to get connected after start or after a loss; the
        /// local listener also uses it as its ReceiveTimeout.
        /// </summary>
        protected const int CONNECTION_TIMEOUT = 15000;

        protected DiagComportWorker comportWorker;

        protected bool cancelToken;
        protected bool isConnected; // device/remote-server is connected/not

        protected const int ZERO_TIME = 25;

        /// <summary>
        /// The socket receives into the ring at rxPointer, and parseRxData reads it at
        /// rxReadPointer.
        /// </summary>
        private byte[] rxBuffer = new byte[DiagComportWorker.Buflen];
        private int rxPointer;
        private int rxReadPointer;

        /// <summary>
        /// The parser state lives in fields, so a packet split across several receives is
        /// reassembled.
        /// </summary>
        private int parseStep;
        /// <summary>
        /// This is the private write position in DataFromVehBuffer; the comport sees it only when a
        /// packet completes.
        /// </summary>
        private int comportTxTempPointer;
        private int checkSumm;
        private int dataLen;

        /// <summary>
        /// Marks how much of DataFromVciBuffer has already been sent to the socket.
        /// </summary>
        private int comportRxReadPointer;

        /// <summary>
        /// At most one data send and one keep-alive are outstanding at a time; each callback clears
        /// its own flag.
        /// </summary>
        private bool isSendInProcess;
        private long pingTime, sendPingTime;
        private bool pingFlag;

        /// <summary>
        /// Static, so this one event is shared by every instance, and a Set from any of them wakes
        /// all their loops.
        /// </summary>
        private static ManualResetEvent wakeUpEvent = new ManualResetEvent(false);
        private Timer wakeUpTimer;

        /// <summary>
        /// An absolute time in milliseconds; the subclasses' checkers compare the clock against it.
        /// </summary>
        protected long conenctionTimeout;
        /// <summary>
        /// The time when pending comport data was first noticed, with 0 meaning nothing is pending.
        /// </summary>
        private long TimeNewData;

        public delegate void ConnectionStatusChangedDel(bool status);
        public event ConnectionStatusChangedDel onConnectionStatusChanged;

        protected Socket tcpClient = null;
        protected abstract void prepareSession();

        public bool IsConencted => isConnected;

        /// <summary>
        /// Stop does not close the socket itself; the woken loop leaves its inner loop and closes
        /// it.
        /// </summary>
        public virtual void Stop()
        {
            if (comportWorker != null)
                comportWorker.OnNewDataAvailable -= NewDataFromComport;

            cancelToken = true;
            isConnected = false;
            wakeUpEvent.Set();
        }

        /// <summary>
        /// Order: subscribe, set the deadline, start a 5 ms wake timer, then launch the loop on a
        /// thread-pool thread.
        /// </summary>
        protected void start(DiagComportWorker comportWorker)
        {
            cancelToken = false;
            this.comportWorker = comportWorker;
            comportWorker.OnNewDataAvailable += NewDataFromComport;
            conenctionTimeout = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + CONNECTION_TIMEOUT;

            wakeUpTimer = new Timer(WakeUpTimer_Tick, null, 0, 5);

            if (NEED_TO_LOG)
            {
                try
                {
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\VRDControl\logs";
                    Directory.CreateDirectory(path);

                    path += @"\logg_" + DateTime.Now.Hour.ToString("00") + "-" + DateTime.Now.Minute.ToString("00") + "-" + DateTime.Now.Second.ToString("00") + "." + DateTime.Now.Millisecond.ToString("000") + ".txt";
                    logfile = new FileStream(path, FileMode.Create);
                    swriter = new StreamWriter(logfile);
                }
                catch
                {
                }
            }

            diagServerWorkAsync();
        }

        /// <summary>
        /// Called from the loop and from the callbacks, so a single loss can raise the false status
        /// more than once.
        /// </summary>
        protected void CloseClientOnException(Socket tcpClient)
        {
            tcpClient?.Close();
            tcpClient = null;
            // The deadline restarts before the loss shows in isConnected, which the timeout
            // checkers poll.
            conenctionTimeout = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + CONNECTION_TIMEOUT;
            isConnected = false;
            wakeUpEvent.Set();

            onConnectionStatusChanged?.Invoke(false);
        }

        private FileStream logfile;
        private StreamWriter swriter;

        private async void WriteLogAsync(string logstr)
        {
            try
            {
                await swriter.WriteLineAsync(
                    DateTime.Now.Hour.ToString("00") + "." +
                    DateTime.Now.Minute.ToString("00") + "." +
                    DateTime.Now.Second.ToString("00") + "." +
                    DateTime.Now.Millisecond.ToString("000") + " > " +
                    logstr);
            }
            catch
            {
            }
        }

        private async void diagServerWorkAsync()
        {
            await Task.Run(() => diagServerWork());
        }

        /// <summary>
        /// Each pass of the outer loop is one session, whether it ends by Stop, by a loss or by an
        /// exception.
        /// </summary>
        private void diagServerWork()
        {
            while (!cancelToken)
            {
                try
                {
                    prepareSession();

                    // The first keep-alive and the first ping are due 2.5 s after connecting.
                    pingTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + 2500;
                    sendPingTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + 2500;
                    // A send or keep-alive lost with the last peer is not waited for.
                    isSendInProcess = pingFlag = false;
                    isConnected = true;

                    onConnectionStatusChanged?.Invoke(true);

                    // Only one receive is posted here; ReceiveCallback posts each one after it.
                    tcpClient.BeginReceive(rxBuffer, rxPointer, DiagComportWorker.Buflen - rxPointer, SocketFlags.None, new AsyncCallback(ReceiveCallback), tcpClient);

                    while (!cancelToken && isConnected)
                    {
                        // The event is reset before the checks, so a Set that arrives during them
                        // makes WaitOne return at once.
                        wakeUpEvent.Reset();

                        if (!isSendInProcess && comportRxReadPointer != comportWorker.DataFromVciPointer)
                        {
                            int comportRxPointer = comportWorker.DataFromVciPointer;

                            int sendSize = 0;
                            int timeout = 0;

                            // When the producer has wrapped, only the bytes up to the ring's end
                            // are sent, and the next pass sends the rest from 0.
                            if (comportRxPointer > comportRxReadPointer)
                            {
                                sendSize = comportRxPointer - comportRxReadPointer;
                                timeout = sendSize;
                            }
                            else
                            {
                                sendSize = DiagComportWorker.Buflen - comportRxReadPointer;
                                timeout = 64;
                            }

                            if (TimeNewData == 0)
                                TimeNewData = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                            // A chunk goes out at once if it is 64 bytes or more, or at a wrap; a
                            // smaller chunk goes out once 5 ms have passed since its data was
                            // first seen.
                            if (timeout >= 64 || DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond >= TimeNewData + 5)
                            {
                                isSendInProcess = true;
                                tcpClient.BeginSend(comportWorker.DataFromVciBuffer, comportRxReadPointer, sendSize, SocketFlags.None, new AsyncCallback(SendCallback), tcpClient);

                                TimeNewData = 0;
                            }
                        }

                        // Every 25 ms, with no keep-alive pending, the loop sends a ping command
                        // if 500 ms have passed since the last one, and a single zero byte
                        // otherwise.
                        if (!pingFlag)
                        {
                            var time = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                            if (time >= pingTime)
                            {
                                pingFlag = true;

                                if (time >= sendPingTime)
                                {
                                    var pingCmd = DeviceCMD.Get_CMD_PING_Array(DateTime.Now);
                                    tcpClient.BeginSend(pingCmd, 0, pingCmd.Length, SocketFlags.None, new AsyncCallback(SendPingCallback), tcpClient);
                                    sendPingTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + PING_TIME;
                                }
                                else
                                {
                                    byte[] zero = new byte[1] { 0 };
                                    tcpClient.BeginSend(zero, 0, 1, SocketFlags.None, new AsyncCallback(SendPingCallback), tcpClient);
                                }

                                pingTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + ZERO_TIME;
                            }
                        }

                        wakeUpEvent.WaitOne();
                    }

                    // After a loss these sends throw, and the catch below absorbs the exception.
                    for (int i = 0; i < 3; i++)
                        tcpClient.Send(DeviceCMD.CMD_STOP_DIAG, 0, DeviceCMD.CMD_STOP_DIAG.Length, SocketFlags.None);

                    tcpClient.Shutdown(SocketShutdown.Both);
                    tcpClient.Close();
                    tcpClient = null;

                    System.Threading.Thread.Sleep(1000);
                }
                catch
                {
                }

                // When not cancelled, the client is closed, the session is marked lost, and the
                // loop waits 250 ms in 10 ms steps, returning early if Stop arrives.
                if (!cancelToken)
                {
                    CloseClientOnException(tcpClient);

                    var postTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + 250;

                    while (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond < postTime)
                    {
                        if (cancelToken) return;
                        System.Threading.Thread.Sleep(10);
                    }
                }
            }

            try
            {
                swriter?.Flush();
                swriter?.Close();
                logfile?.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A read of 0 bytes means the peer closed and is handled as a failure.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            Socket tcpClient = (Socket)ar.AsyncState;
            int bytesRead = 0;

            try
            {
                bytesRead = tcpClient.EndReceive(ar);
                if (bytesRead == 0) throw new Exception();
            }
            catch
            {
                CloseClientOnException(tcpClient);
                return;
            }

            if (cancelToken) return;

            if (NEED_TO_LOG)
            {
                WriteLogAsync("bytesRead = " + bytesRead.ToString());
            }

            rxPointer += bytesRead;

            // Each receive asks for at most the space left before the ring's end, so rxPointer can
            // reach the end exactly and wrap to 0 but never pass it.
            if (rxPointer >= DiagComportWorker.Buflen) rxPointer = 0;

            parseRxData();

            int len = DiagComportWorker.Buflen - rxPointer;

            try
            {
                tcpClient.BeginReceive(rxBuffer, rxPointer, len, SocketFlags.None, new AsyncCallback(ReceiveCallback), tcpClient);
            }
            catch
            {
                CloseClientOnException(tcpClient);
                return;
            }

            // Called after parseRxData has published any complete packets.
            comportWorker.NewDataToSend();
        }

        private void SendCallback(IAsyncResult ar)
        {
            Socket tcpClient = (Socket)ar.AsyncState;
            int bytesSent = 0;

            try
            {
                bytesSent = tcpClient.EndSend(ar);
                if (bytesSent == 0) throw new Exception();
            }
            catch
            {
                CloseClientOnException(tcpClient);
                return;
            }

            if (cancelToken) return;

            // A partial send simply advances the pointer, and the next chunk resumes from there.
            comportRxReadPointer += bytesSent;

            if (comportRxReadPointer >= DiagComportWorker.Buflen)
                comportRxReadPointer = 0;

            isSendInProcess = false;
            // Wakes the loop so it can send the next chunk at once.
            wakeUpEvent.Set();
        }

        private void SendPingCallback(IAsyncResult ar)
        {
            Socket tcpClient = (Socket)ar.AsyncState;

            try
            {
                var bytesSent = tcpClient.EndSend(ar);
                if (bytesSent == 0) throw new Exception();
            }
            catch
            {
                CloseClientOnException(tcpClient);
                return;
            }

            // Allows the next keep-alive on the loop's following 25 ms check.
            pingFlag = false;
        }

        /// <summary>
        /// Wakes the loop and stamps the first arrival time used by the 5 ms batching.
        /// </summary>
        private void NewDataFromComport()
        {
            wakeUpEvent.Set();

            if (TimeNewData == 0)
            {
                TimeNewData = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            }
        }

        private void WakeUpTimer_Tick(object obj)
        {
            if (cancelToken)
            {
                // Once cancelled, the timer disables itself.
                wakeUpTimer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }

            wakeUpEvent.Set();
        }

        /// <summary>
        /// A bad checksum or a zero length drops the partial copy: DataFromVehPointer is not moved,
        /// so those bytes are later overwritten; the checksum is the low byte of 0x99 + length +
        /// type.
        /// </summary>
        private void parseRxData()
        {
            while (rxPointer != rxReadPointer)
            {
                switch (parseStep)
                {
                    case 0: // waiting the first byte of rx-packet
                        if (rxBuffer[rxReadPointer] == 0x99)
                        {
                            parseStep = 1;
                            // Each packet starts copying at the currently published write
                            // position.
                            comportTxTempPointer = comportWorker.DataFromVehPointer;

                            comportWorker.DataFromVehBuffer[comportTxTempPointer] = 0x99;
                            if (++comportTxTempPointer == DiagComportWorker.Buflen)
                                comportTxTempPointer = 0;

                            checkSumm = 0x99;
                        }
                        break;

                    case 1: // rx-packet len
                        parseStep = 2;
                        comportWorker.DataFromVehBuffer[comportTxTempPointer] = rxBuffer[rxReadPointer];
                        if (++comportTxTempPointer == DiagComportWorker.Buflen)
                            comportTxTempPointer = 0;
                        checkSumm += rxBuffer[rxReadPointer];
                        dataLen = rxBuffer[rxReadPointer];
                        if (dataLen == 0)
                            parseStep = 0;
                        break;

                    case 2: // type of pack
                        parseStep = 3;
                        comportWorker.DataFromVehBuffer[comportTxTempPointer] = rxBuffer[rxReadPointer];
                        if (++comportTxTempPointer == DiagComportWorker.Buflen)
                            comportTxTempPointer = 0;
                        checkSumm += rxBuffer[rxReadPointer];
                        break;

                    case 3: // check-summ
                        if ((byte)(checkSumm & 0xFF) == rxBuffer[rxReadPointer])
                        {
                            comportWorker.DataFromVehBuffer[comportTxTempPointer] = rxBuffer[rxReadPointer];
                            if (++comportTxTempPointer == DiagComportWorker.Buflen)
                                comportTxTempPointer = 0;
                            parseStep = 4;
                        }
                        else
                            parseStep = 0;
                        break;

                    case 4: // the rest of the packet
                        comportWorker.DataFromVehBuffer[comportTxTempPointer] = rxBuffer[rxReadPointer];
                        if (++comportTxTempPointer == DiagComportWorker.Buflen)
                            comportTxTempPointer = 0;
                        if (--dataLen <= 0)
                        {
                            // Publishing only here means the comport side never sees half a
                            // packet.
                            comportWorker.DataFromVehPointer = comportTxTempPointer;

                            parseStep = 0;
                        }
                        break;
                }

                if (++rxReadPointer == rxBuffer.Length)
                    rxReadPointer = 0;
            }
        }
    }
}
