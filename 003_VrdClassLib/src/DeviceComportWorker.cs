/*
 * Talks to the device over one serial port using request and reply frames. SendReadCmd writes a
 * frame and getAnswer reads the reply, checks its header and checksum, and hands back the reply
 * body, whose first byte echoes the command. The typed methods then check the body's length and
 * leading bytes and pick out their fields. A failed write, a read error or a timed-out reply
 * closes the port, so callers must reconnect with ConnectDevice. Write and ReadAsync pass raw
 * bytes through for streaming, and UpdateFirmware sends the image in fixed parts with a handshake
 * for each part.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VrdClassLib  
{
    public class DeviceComportWorker
    {
        private SerialPortWorker serialPortWorker;
        /// <summary>
        /// Milliseconds a request waits for its whole reply frame.
        /// </summary>
        private const int READ_TIME_OUT = 1000;

        public DeviceComportWorker()
        {
            serialPortWorker = new SerialPortWorker();
        }

        public static string[] GetComportList()
        {
            return SerialPortWorker.GetComportList();
        }

        public bool ConnectDevice (string comport, int buflen=8192)
        {
            return serialPortWorker.OpenPort(comport, buflen);
        }

        public void DisconnectPort()
        {
            closeDevicePort();
        }

        /// <summary>
        /// Any exception while discarding closes the port and returns false.
        /// </summary>
        public bool DiscardSerialPortBuffers()
        {
            try
            {
                serialPortWorker.DiscardSerialPortBuffers();
            }
            catch
            {
                closeDevicePort();
                return false;
            }
            return true;
        }

        //gets serial from device
        public bool GetSerial(out string Serial)
        {
            Serial = string.Empty;

            byte[] answer;
            bool getAnswer = SendReadCmd(READ_TIME_OUT, DeviceCMD.CMD_GET_SERIAL, out answer);
            // The reply body must be exactly 9 bytes and start with the GET_SERIAL code.
            if (!getAnswer || !checkDeviceAnswer(answer, 9, (byte)DeviceCMD.CMD.GET_SERIAL)) return false;

            try
            {
                Serial = Encoding.ASCII.GetString(answer, 1, 8);//first byte is CMD for response (get serial = 0x01), next bytes are Serial
            }
            catch
            {
                closeDevicePort();
                return false;
            }
            return true;
        }

        //gets serial from device
        public bool GetSerial()
        {
            // Same request and checks as the overload above, without decoding the serial; callers
            // use it to see whether the device still answers.
            byte[] answer;
            bool getAnswer = SendReadCmd(READ_TIME_OUT, DeviceCMD.CMD_GET_SERIAL, out answer);
            if (!getAnswer || !checkDeviceAnswer(answer, 9, (byte)DeviceCMD.CMD.GET_SERIAL)) return false;
            return true;
        }

        //gets device firmware version such as XX.XX
        public bool GetFwVer(out string FWVer)
        {
            FWVer = null;

            byte[] answer;
            bool getAnswer = SendReadCmd(READ_TIME_OUT, DeviceCMD.CMD_GET_FWVER, out answer);
            // The body must be 5 bytes. Bytes 1 and 2 become the version, e.g. 1 and 23 give
            // "1.23", and bytes 3 and 4 are not read.
            if (!getAnswer || !checkDeviceAnswer(answer, 5, (byte)DeviceCMD.CMD.GET_FW_VER)) return false;

            FWVer = answer[1].ToString() + "." + answer[2].ToString();

            return true;
        }

        //gets device info
        public bool GetGsmInfo(out bool isOnline, out int signal_quality, out int connection_type, out int ping_time)
        {
            isOnline = false;
            signal_quality = 0;
            connection_type = 0;
            ping_time = 0;

            byte[] answer;
            bool getAnswer = SendReadCmd(READ_TIME_OUT, DeviceCMD.CMD_GET_INFO, out answer);
            // The body must be 6 bytes: connection type, signal quality, a little-endian ping time
            // and an online flag.
            if (!getAnswer || !checkDeviceAnswer(answer, 6, (byte)DeviceCMD.CMD.GET_INFO)) return false;

            connection_type = answer[1];
            signal_quality = answer[2];//sigq
            // Low byte first, e.g. byte 3 = 0xF4 and byte 4 = 0x01 give 500 ms.
            ping_time = (answer[4] << 8) + answer[3];//time ms
            isOnline = answer[5] == 1;//isOnline

            return true;
        }

        //gets device config
        public bool GetConfig(out DeviceConfig config)
        {
            config = null;
            byte[] answer;
            bool getAnswer = SendReadCmd(READ_TIME_OUT, DeviceCMD.CMD_GET_CONFIG, out answer);
            // Only the echo is checked here, and CreateConfigFromAnswerArray checks the 133-byte
            // length. A true from SendReadCmd means the body has at least one byte, so answer[0]
            // exists.
            if (!getAnswer || answer[0] != (byte)DeviceCMD.CMD.GET_CONFIG) return false;

            return DeviceConfig.CreateConfigFromAnswerArray(answer, out config);
        }

        //writes device config
        public bool SetConfig(DeviceConfig config)
        {
            byte[] sendCmdConfigArray;
            if(!DeviceConfig.CreateConfigArray(config, out sendCmdConfigArray))
            {
                return false;
            }
            byte[] answer;
            bool getAnswer = SendReadCmd(READ_TIME_OUT, sendCmdConfigArray, out answer);
            // Success is reported only when the answer's first byte is the SET_CONFIG echo.
            if (!getAnswer || answer[0] != (byte)DeviceCMD.CMD.SET_CONFIG) return false;
            return true;
        }

        //start diag session in alt mode via USB
        public bool StartDiagSessionUsb(byte[] startDiagEncryptedCmd)
        {
            byte[] answer;
            if (SendReadCmd(READ_TIME_OUT, startDiagEncryptedCmd, out answer))
            {
                // Success needs the START_DIAG_USB echo followed by 0x01.
                if ((answer[0] == (byte)DeviceCMD.CMD.START_DIAG_USB) && (answer[1] == 0x01))
                    return true;
                else return false;
            }
            else
                return false;
        }

        /// <summary>
        /// A write that throws closes the port, so false here means the caller has to reconnect.
        /// </summary>
        public bool Write(byte[] buffer, int offset, int count)
        {
            try
            {
                serialPortWorker.Write(buffer, offset, count);
            }
            catch
            {
                closeDevicePort();
                return false;
            }
            return true;           
        }

        /// <summary>
        /// There is no try here: errors and cancellation reach the awaiting caller, as in
        /// DiagComportWorker.ReadDataFromDeviceAsync.
        /// </summary>
        public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return serialPortWorker.ReadAsync(buffer, offset, count, cancellationToken);
        }

        public event FirmwareUpdateProgress fwUpdateProgressChanged;
        public delegate void FirmwareUpdateProgress(int progress);

        //update firmware for configuration device
        public bool UpdateFirmware(byte[] FwArrByte)
        {
            // Sends 56 parts of 2048 bytes, 114,688 bytes in all, so FwArrByte must hold at least
            // that many bytes.
            int count_part = 56;
            int indexPart = 0;
            int progress_procent = 0;

            while (count_part > 0)
            {
                byte[] answer;
                //send fw packet
                if (SendReadCmd(READ_TIME_OUT, DeviceCMD.Get_CMD_UPDATE_FW_Array(indexPart, 2048), out answer) == false)
                    return false;
                // The device must answer [UPDATE_FW, 0x01] to the part header before the raw part
                // bytes are written.
                if (checkDeviceAnswer(answer, 2, (byte)DeviceCMD.CMD.UPDATE_FW, 0x01) == false)
                    return false;

                Write(FwArrByte, indexPart * 2048, 2048);
                getAnswer(5000, out answer);//wait for device get and flash this packet
                // The same two-byte acknowledgement confirms the part; up to 5000 ms is allowed
                // for it.
                if (checkDeviceAnswer(answer, 2, (byte)DeviceCMD.CMD.UPDATE_FW, 0x01) == false)
                    return false;

                count_part--;
                indexPart++;
                // Progress is the share of parts done, e.g. after 28 parts 28 * 100 / 56 = 50.
                progress_procent = (indexPart * 100) / 56;
                fwUpdateProgressChanged?.Invoke(progress_procent);
            }
            return true;
        }

        //waits answer for timeoutms and returns answer by argument answer
        protected bool SendReadCmd(int timeoutms, byte[] cmd, out byte[] answer)
        {
            answer = null;
            if(!Write(cmd, 0, cmd.Length))
            {
                closeDevicePort();
                return false;
            }
            return getAnswer(timeoutms, out answer);
        }

        private void closeDevicePort()
        {
            serialPortWorker.ClosePort();
        }

        private bool getAnswer(int timeoutms, out byte[] answer)
        {
            answer = null;
            // The deadline covers the whole frame, not each byte: every byte must arrive within
            // timeoutms of the call.
            long tTimeOut = timeoutms + DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            try
            {
                // recvState walks the frame: 0 waits for 0x99, 1 takes the length, 2 takes the
                // third header byte, 3 checks the checksum and 4 collects the body.
                int recvState = 0;
                int indexAnswer = 0;
                int dataLen = 0;
                int dataLenRev = 0;
                while (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond < tTimeOut)
                {
                    if (serialPortWorker.IsDataAvailable() > 0)
                    {
                        byte newData = serialPortWorker.ReadByte();
                        switch (recvState)
                        {
                            case 0:
                                {
                                    if (newData == 0x99) recvState = 1;
                                }; break;
                            case 1:
                                {
                                    // A zero length ends the read at once with false and, unlike a
                                    // timeout, leaves the port open.
                                    if (newData != 0x00)
                                    {
                                        dataLen = newData;
                                        recvState = 2;
                                    }
                                    else
                                        return false;
                                }; break;
                            case 2:
                                {
                                    dataLenRev = newData;
                                    recvState = 3;
                                }; break;
                            default://receive data
                                {
                                    if (recvState == 3)
                                    {
                                        // The checksum is the low byte of start + length + third
                                        // byte, the same sum GetCMDArray writes. E.g. a 9-byte
                                        // GET_SERIAL reply gives 0x99 + 0x09 + 0x80 = 0x122, so
                                        // 0x22.
                                        byte sumControl = (byte)(0x99 + dataLen + dataLenRev);//checksum
                                        if (sumControl == newData)
                                        {//checksum correct
                                            recvState = 4;
                                            answer = new byte[dataLen];
                                            continue;
                                        }
                                        else
                                        {//checksum incorrect
                                            // On a bad checksum the byte is dropped, and the
                                            // search for 0x99 starts again with the next byte
                                            // under the same deadline.
                                            recvState = 0;
                                            continue;
                                        }
                                    }

                                    answer[indexAnswer] = newData;
                                    indexAnswer++;
                                    dataLen--;
                                    // dataLen counts down the body bytes still expected, and the
                                    // method returns as soon as the last one is stored.
                                    if (dataLen != 0) continue;
                                    return true;
                                }
                        }
                    }
                    else Thread.Sleep(5);
                }
            }
            catch { }
            // Reached on timeout or on any exception while reading; both close the port.
            closeDevicePort();
            return false;
        }

        /// <summary>
        /// The answer must have exactly length bytes and start with the given values, e.g. length 2
        /// with UPDATE_FW, 0x01 accepts only [0x06, 0x01].
        /// </summary>
        private bool checkDeviceAnswer(byte[] answer, int length, params byte[] answArrayValues)
        {
            if (answer == null) return false;
            if ((answer.Length != length) || answArrayValues == null) return false;
            for (int i = 0; i < answArrayValues.Length; i++)
            {
                if (answer[i] != answArrayValues[i])
                    return false;
            }
            return true;
        }
    }
}
