/*
 * Keeps a VRD device connected on a chosen serial port and, during a diagnostic session, relays
 * bytes both ways through the two ring buffers of DiagDataBuffers. The constructor starts
 * comportWorker on a pool thread, which loops for the object's life: it connects, checks every 2 s
 * that the device still answers, and starts a session on request. In a session, bytes that other
 * code puts in DataFromVehBuffer are written to the device. Meanwhile ReadDataFromDeviceAsync
 * fills DataFromVciBuffer and raises OnNewDataAvailable. Other threads steer the loop through
 * plain fields and the newData event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VrdClassLib
{
    //VRD device comport worker
    public class DiagComportWorker : DiagDataBuffers
    {
        /// <summary>
        /// Size of both ring buffers, and the port buffer size passed to ConnectDevice.
        /// </summary>
        public static int Buflen = 128000; 

        private DeviceComportWorker deviceComportWorker;

        /// <summary>
        /// Static, so every instance shares this one event. It wakes the send loop when data is
        /// queued or written, or when the session stops.
        /// </summary>
        private static ManualResetEvent newData = new ManualResetEvent(false);
        private string comportToConnect;
        private string connectedPort;
        private string serial;

        private bool startSessionFlag;
        private int comportTxSentPointer = 0;

        /// <summary>
        /// Also static and replaced at each session start; StopDiagSession and closePort cancel the
        /// pending read through it.
        /// </summary>
        private static CancellationTokenSource cancelTokenSource;
        private static CancellationToken cancellationToken;

        public string ConnectedPort { get => connectedPort; }

        public delegate void CPStatusChanged(bool connectionStatus);
        public event CPStatusChanged OnConnectionStatusChanged;
        public bool IsConnected { get; private set; }

        public delegate void NewDataAvailable();
        public event NewDataAvailable OnNewDataAvailable;

        public delegate void LogMesDel(string message);
        /// <summary>
        /// Optional sink for the messages that logMessage prefixes.
        /// </summary>
        public LogMesDel LogMes;

        private byte[] startDiagEncryptedCmd;


        public DiagComportWorker() : base(Buflen)
        {
            deviceComportWorker = new DeviceComportWorker();
            Task.Run(() =>
            {
                comportWorker();
            });
        }

        public void SetComport(string Comport)
        {
            if (string.IsNullOrEmpty(Comport))
            {
                comportToConnect = "";
            }
            else
            {
                comportToConnect = Comport;
            }
            // Ends any session so the worker loop can reach the port-change check and reconnect.
            StopDiagSession();
        }

        public void StartDiagSessionUsb(byte[] startDiagEncryptedCmd)
        {
            if (startDiagEncryptedCmd != null)
            {
                // The first 16 bytes of the argument are wrapped into a 21-byte START_DIAG_USB
                // frame, so the argument must hold at least 16 bytes. A null argument keeps the
                // frame from the previous call.
                this.startDiagEncryptedCmd = DeviceCMD.GetCMDArray(DeviceCMD.CMD.START_DIAG_USB, startDiagEncryptedCmd, 16);
            }
            // Only requests the session; the worker loop starts it once connected.
            startSessionFlag = true;
        }

        public void StopDiagSession()
        {
            startSessionFlag = false;
            cancelTokenSource?.Cancel();
            // Wakes the send loop so it sees the cleared flag and leaves.
            newData.Set();
        }

        public string GetDeviceSerial()
        {
            return serial;
        }

        public void NewDataToSend()
        {
            // Call after advancing DataFromVehPointer so the send loop writes the new bytes.
            newData.Set();
        }

        private void comportWorker()
        {
            long checkAliveTime = 0;
            bool sessionStarted = false;

            while (true)
            {
                if (!IsConnected)
                {
                    if (!string.IsNullOrEmpty(comportToConnect))
                    {
                        string foundPort = comportToConnect;
                        logMessage("Try to connect to " + foundPort);
                        string serialnum;
                        if (deviceComportWorker.ConnectDevice(foundPort, Buflen) && deviceComportWorker.GetSerial(out serialnum))
                        {
                            serial = serialnum;
                            DeviceConfig config;
                            // The port is kept only if the device gives its serial and a config
                            // whose conn_type is 3 or more. Otherwise the port is closed and tried
                            // again after 1 s.
                            if (deviceComportWorker.GetConfig(out config) && (config.conn_type >= 3))
                            {
                                connectedPort = foundPort;
                                IsConnected = true;
                                startSessionFlag = false;
                                OnConnectionStatusChanged?.Invoke(true);
                                // The first liveness check comes 1 s after connecting, and later
                                // ones every 2 s.
                                checkAliveTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + 1000;

                                continue;
                            }
                        }
                        deviceComportWorker.DisconnectPort();
                        serial = "";
                        //do next cycle after delay
                    }
                    Thread.Sleep(1000);

                    continue;
                }
                // A changed port choice drops the connection, and the next pass connects to the
                // new port.
                if (comportToConnect != connectedPort)
                {
                    logMessage("port changed > " + comportToConnect + " != " + connectedPort);
                    if (IsConnected)
                    {
                        closePort();
                    }
                    continue;
                }

                //chech if device is alive
                if (checkAliveTime <= (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond))
                {
                    // Liveness is checked only between sessions, since the session loop below does
                    // not come back here until the flag is cleared.
                    checkAliveTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + 2000;
                    if (!deviceComportWorker.GetSerial())
                    {
                        logMessage("CheckAlive Error");
                        closePort();
                        continue;
                    }
                }

                //start session if needed
                if (startSessionFlag)
                {
                    if (!sessionStarted)
                    {
						cancelTokenSource = new CancellationTokenSource();
						cancellationToken = cancelTokenSource.Token;
                        sessionStarted = true;
                        if (!deviceComportWorker.StartDiagSessionUsb(startDiagEncryptedCmd) ||
                             !deviceComportWorker.DiscardSerialPortBuffers())
                        {
                            logMessage("StartDiagSessionUsb Error");
                            closePort();
                            continue;
                        }
                        // Both rings restart at 0, so data from before the session is neither sent
                        // nor reported.
                        DataFromVehPointer = 0;
                        comportTxSentPointer = 0;
                        DataFromVciPointer = 0;

                        Thread.Sleep(10);
                        ReadDataFromDeviceAsync();
                    }
                    while (startSessionFlag)
                    {
                        // Reset comes before the pointer is read, so a Set from NewDataToSend
                        // after this point still wakes WaitOne and no queued bytes are missed.
                        newData.Reset();
                        int dataAvailableLen = DataFromVehPointer;
                        if (comportTxSentPointer != dataAvailableLen)
                        {
                            int dataToWriteLen;
                            if (comportTxSentPointer < dataAvailableLen)
                            {
                                dataToWriteLen = dataAvailableLen - comportTxSentPointer;
                            }
                            else
                            {
                                // When the producer has wrapped, only the bytes up to the buffer
                                // end are sent now. E.g. with 128000-byte buffers, sent at 127000
                                // and available at 500: 1000 bytes go first, the pointer wraps to
                                // 0, and the next pass sends 500.
                                dataToWriteLen = BufLen - comportTxSentPointer;
                            }
                            WriteDataToDevice(dataToWriteLen);
                        }

                        newData.WaitOne();
                    }

                }
                if (sessionStarted)
                {
                    sessionStarted = false;
                    // The stop frames are sent three times, but nothing checks for an answer. A port
                    // that is closed, or closes on a failed write, gets no more.
                    for (int i = 0; i < 3 && IsConnected; i++)
                    {
                        if (!deviceComportWorker.Write(DeviceCMD.CMD_IGNITION_OFF, 0, DeviceCMD.CMD_IGNITION_OFF.Length) ||
                        !deviceComportWorker.Write(DeviceCMD.CMD_STOP_DIAG, 0, DeviceCMD.CMD_STOP_DIAG.Length))
                        {
                            logMessage("CMD_STOP_DIAG Error");
                            closePort();
                        }

                    }
                    DataFromVehPointer = 0;
                    comportTxSentPointer = 0;
                    DataFromVciPointer = 0;

                    // The next liveness check comes 2 s after the session ends.
                    checkAliveTime = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + 2000);
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Cancels the read, ends any session, closes the port and reports the disconnect; the
        /// worker loop then tries to reconnect.
        /// </summary>
        private void closePort()
        {
            logMessage("closePort()");
            cancelTokenSource?.Cancel();
            startSessionFlag = false;
            deviceComportWorker.DisconnectPort();
            IsConnected = false;
            serial = "";
            OnConnectionStatusChanged?.Invoke(false);
        }

        private async void ReadDataFromDeviceAsync()
        {
            while (startSessionFlag)
            {
                int dataRecevied;
                // Reads at most up to the buffer end, so one read never wraps; the pointer wraps
                // to 0 only after the last byte is filled.
                int dataToReadLen = BufLen - DataFromVciPointer;
                try
                {
                    dataRecevied = await deviceComportWorker.ReadAsync(DataFromVciBuffer, DataFromVciPointer, dataToReadLen, cancellationToken);
                }
                catch 
                {
                    // A cancelled read, from StopDiagSession or closePort, ends the loop without
                    // logging or closing.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        logMessage("ReadAsync Error");
                        closePort();
                    }
                    break;
                }
                DataFromVciPointer += dataRecevied;
                
                if (DataFromVciPointer >= BufLen)
                {
                    DataFromVciPointer = 0;
                }

                // Raised after each read; handlers find the new bytes just before
                // DataFromVciPointer.
                OnNewDataAvailable?.Invoke();
            }
        }

        private void WriteDataToDevice(int dataToWriteLen)
        {
            if (!deviceComportWorker.Write(DataFromVehBuffer, comportTxSentPointer, dataToWriteLen))
            {
                logMessage("Write Error");
                closePort();
                return;
            }
            comportTxSentPointer += dataToWriteLen; //count of written to sum
            if (comportTxSentPointer >= BufLen)
            {
                comportTxSentPointer = 0;
            }
            // Sets the event so the send loop runs again at once, e.g. to send the rest after a
            // wrap.
            newData.Set();
        }

        private void logMessage(string message)
        {
            LogMes?.Invoke("Copmport > " + message);
        }
    }
}
