/*
 * Runs a background loop that drains two byte rings from a DiagDataBuffers object, the
 * vehicle-side stream and the VCI-side stream. Each stream has its own read index and its own
 * byte-by-byte state machine. Each state machine frames packets as 0x99, a length byte, a type
 * byte, a checksum byte and then the payload. Valid packets raise the Tx or Rx events, and system
 * packets from the vehicle side can also raise ignition, stop-command and ping events. When
 * NeedToLog is on, payloads are formatted by parseData and passed to the logger. StartParsing
 * resets the stop flag and starts the loop; Stop ends it, after which the logger is stopped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace VrdClassLib
{
    public class DiagDataParser
    {
        /// <summary>
        /// Gates logger start, payload collection and every AppendLog call; with it off, TX packets
        /// other than system packets go back to state 0 right after the checksum, so their payload
        /// bytes are scanned like any other bytes for a start byte.
        /// </summary>
        private bool NeedToLog = true;

        public event NewDataRx OnNewRxData;
        public event NewDataTx OnNewTxData;
        public event NewPingData OnNewPingData;
        public event IgnStateChanged OnIgnStateChanged;
        public event StopDiagCmd stopDiagCmdReceived;

        /// <summary>
        /// Payload scratch arrays reused for every packet, one slot per possible value of a length
        /// byte; they are fields, so the TX and RX machines each own one and keep it across loop
        /// passes.
        /// </summary>
        private byte[] dataArrTx = new byte[256];
        private byte[] dataArrRx = new byte[256];

        private IDiagDataLogger diagDataLogger = null;
        /// <summary>
        /// Plain flag polled once per loop pass; Stop sets it and StartParsing clears it.
        /// </summary>
        private bool cancelToken;


        /// <summary>
        /// Display names keyed by type; only the eight K-line, two CAN and J1708 members have
        /// entries, so K_LINE_INIT and SYSTEM are not in it.
        /// </summary>
        public static Dictionary<PACK_TYPE, string> PackTypeDict = new Dictionary<PACK_TYPE, string>
        {
            {PACK_TYPE.K_LINE_1, "K-LINE_1"},
            {PACK_TYPE.K_LINE_2, "K-LINE_2"},
            {PACK_TYPE.K_LINE_3, "K-LINE_3"},
            {PACK_TYPE.K_LINE_4, "K-LINE_4"},
            {PACK_TYPE.K_LINE_5, "K-LINE_5"},
            {PACK_TYPE.K_LINE_6, "K-LINE_6"},
            {PACK_TYPE.K_LINE_7, "K-LINE_7"},
            {PACK_TYPE.K_LINE_8, "K-LINE_8"},
            {PACK_TYPE.CAN_1, "CAN_1"},
            {PACK_TYPE.CAN_2, "CAN_2"},
            {PACK_TYPE.J1708, "J1708"},
        };

        /// <summary>
        /// Only raises the flag; the loop sees it at its next pass, leaves, and then stops the
        /// logger.
        /// </summary>
        public void Stop() => cancelToken = true;

        /// <summary>
        /// The logger is stored before the task starts, so the loop and its closing Stop call use
        /// this same logger; the method returns to its caller once the task is running.
        /// </summary>
        public async void StartParsing(DiagDataBuffers diagComportWorker, IDiagDataLogger diagDataLogger)
        {
            cancelToken = false;
            this.diagDataLogger = diagDataLogger;
            await Task.Run(() => parse(diagComportWorker));
        }

        /// <summary>
        /// The producer advances DataFromVehPointer and DataFromVciPointer; each pass consumes at
        /// most one byte from each stream, so a packet spread over many passes keeps its state in
        /// the locals below.
        /// </summary>
        private void parse(DiagDataBuffers diagComportWorker)
        {
            if (NeedToLog)
            {
                diagDataLogger?.Start();
            }

            // The buffer references are taken once, while the producer pointers are read again on
            // every pass.
            byte[] bufferFromVeh = diagComportWorker.DataFromVehBuffer;
            byte[] bufferFromVci = diagComportWorker.DataFromVciBuffer;

            // Both read indices start at 0, so parsing begins at the start of each ring rather
            // than at the producer's current position.
            int dataVehToPtr = 0;
            int dataVciToPtr = 0;

            byte parseStepTx = 0; // step of tx data parse
            byte parseStepRx = 0; // step of rx data parse

            // txDataLen counts payload bytes down, while dataLenTx keeps the full length for
            // parseData and for the ping length check.
            byte txDataLen = 0;
            byte tx_rw = 0;
            byte rxDataLen = 0;
            byte rx_rw = 0;

            int dataTxPtr = 0;
            int dataRxPtr = 0;

            int dataLenTx = 0;
            int dataLenRx = 0;

            // Ring of the last 10 ping values with a running sum, used for the sliding average
            // below.
            int[] pingArr = new int[10];
            int pingPointer = 0;
            int pingCounter = 0;
            int pingAccumulator = 0;

            // time_ping is the earliest time in milliseconds at which the next ping event may
            // fire; starting at 0 lets the first ping fire at once.
            long time_now = 0;
            long time_ping = 0;

            while (!cancelToken)
            {
                if (diagComportWorker.DataFromVehPointer != dataVehToPtr)
                {
                    switch (parseStepTx)
                    {
                        case 0: // waiting for a start byte of data packet
                            // In state 0, any byte other than 0x99 is dropped.
                            if (bufferFromVeh[dataVehToPtr] == 0x99) parseStepTx = 1;
                            break;

                        case 1: // data len
                            txDataLen = bufferFromVeh[dataVehToPtr];
                            dataLenTx = txDataLen;
                            parseStepTx = 2;
                            break;

                        case 2: // r_w
                            tx_rw = bufferFromVeh[dataVehToPtr];
                            parseStepTx = 3;
                            break;

                        case 3: // check summ
                            // The checksum is the low byte of length + type + 0x99; for example,
                            // length 0x05 with type 0x10 gives 0x05+0x10+0x99 = 0xAE.
                            if ((byte)(txDataLen + tx_rw + 0x99) == bufferFromVeh[dataVehToPtr])
                            {
                                // Resetting here means system-packet bytes collected in state 7
                                // also start at index 0.
                                dataTxPtr = 0;

                                // A type byte of 0x80 (SYSTEM) raises no Tx event; its first
                                // payload byte is a subcommand handled in state 5.
                                if (tx_rw == 0x80)
                                {
                                    parseStepTx = 5;
                                    break;
                                }
                                else
                                {
                                    // When bit 0x08 is set, only the low three bits are reported:
                                    // 0x0B becomes 0x03, while 0x10 has bit 0x08 clear and is
                                    // passed as 0x10.
                                    OnNewTxData?.Invoke((byte)((tx_rw & 0x08) == 0 ? tx_rw : tx_rw & 0x07));

                                    if (NeedToLog)
                                    {
                                        parseStepTx = 4;
                                        break;
                                    }
                                }
                            }

                            // This line is reached on a checksum mismatch, or on a valid packet
                            // while logging is off.
                            parseStepTx = 0;

                            break;

                        case 4: // collect tx data-----------------
                            dataArrTx[dataTxPtr++] = bufferFromVeh[dataVehToPtr];
                            // When the counter reaches zero, the whole payload is in
                            // dataArrTx[0..dataLenTx-1].
                            if (--txDataLen == 0)
                            {
                                if (NeedToLog)
                                {
                                    var Type = (byte)((tx_rw & 0x08) == 0 ? tx_rw : tx_rw & 0x07);
                                    parseData(tx_rw, dataLenTx, dataArrTx, out string packInterface, out string packData);
                                    diagDataLogger?.AppendLog(PACK_SENDER.veh, Type, packInterface, packData);
                                }
                                parseStepTx = 0;
                            }

                            break;

                        // 0x0D starts a ping only when the packet length is 6, meaning one
                        // subcommand byte plus five time bytes; with any other length the state
                        // stays 5, so the next byte is read as a subcommand again.
                        case 5:
                            if (bufferFromVeh[dataVehToPtr] == 0x0D)
                            {
                                if (dataLenTx == 6)
                                {
                                    // dataLenTx now counts the five time bytes that remain for
                                    // state 7.
                                    --dataLenTx;
                                    parseStepTx = 7;
                                }
                            }
                            else if (bufferFromVeh[dataVehToPtr] == 0x0E)
                            {
                                parseStepTx = 6;
                            }
                            else if (bufferFromVeh[dataVehToPtr] == 0x0C)
                            {
                                stopDiagCmdReceived?.Invoke();
                                parseStepTx = 0;
                            }
                            else
                            {
                                parseStepTx = 0;
                            }

                            break;

                        case 6: // driver ign-state
                            // Only 0x01 means on; every other value is reported as off.
                            bool ign_state = bufferFromVeh[dataVehToPtr] == 0x01;

                            OnIgnStateChanged?.Invoke(ign_state);

                            if (NeedToLog)
                            {
                                diagDataLogger?.AppendLog(PACK_SENDER.veh, (byte)PACK_TYPE.SYSTEM, "+IGNI", ign_state ? "ON" : "OFF");
                            }

                            parseStepTx = 0;
                            break;

                        case 7: // PING
                            // The five bytes are hours, minutes, seconds, and a 16-bit millisecond
                            // value sent low byte first.
                            dataArrTx[dataTxPtr++] = bufferFromVeh[dataVehToPtr];
                            if (--dataLenTx == 0)
                            {
                                var dtNow = DateTime.Now;

                                // The clock is read once, so the hour, minute, second and
                                // millisecond all come from the same instant.
                                DateTime dtTx = new DateTime(1, 1, 1, dtNow.Hour, dtNow.Minute, dtNow.Second, dtNow.Millisecond);

                                // For example, bytes 10, 20, 30, 0xF4, 0x01 give (10*3600 + 20*60
                                // + 30) * 1000 + 500 = 37,230,500 ms since midnight.
                                int timeTx = ((dataArrTx[0] * 3600) + (dataArrTx[1] * 60) + dataArrTx[2]) * 1000 + (dataArrTx[3] + (dataArrTx[4] << 8));

                                int timeRx = dtTx.Millisecond + (dtTx.Second * 1000) + (dtTx.Minute * 60 * 1000);
                                // Midnight rollover: a sender stamp of 23:59:59.900 (86,399,900
                                // ms) received at local 00:00:00.100 counts the local time as
                                // 86,400,100 ms, so the difference is 200 rather than a large
                                // negative number.
                                if (dtTx.Hour == 0 && dtTx.Hour != dataArrTx[0])
                                {
                                    timeRx += 24 * 3600 * 1000;
                                }
                                else
                                {
                                    timeRx += dtTx.Hour * 3600 * 1000;
                                }

                                // The result is local receipt time minus sender stamp, so it holds
                                // the transit delay plus any clock offset between the two sides.
                                long timeDiff = timeRx - timeTx;

                                if (NeedToLog)
                                {
                                    diagDataLogger?.AppendLog(PACK_SENDER.veh, (byte)PACK_TYPE.SYSTEM, "+PING", timeDiff.ToString());
                                }

                                // For the first ten samples the raw value is reported; after that,
                                // timeDiff is replaced by the integer mean of the last ten
                                // samples.
                                if (pingCounter < 10)
                                {
                                    pingCounter++;
                                    pingArr[pingPointer] = (int)timeDiff;
                                    pingAccumulator += (int)timeDiff;
                                    if (++pingPointer == 10)
                                        pingPointer = 0;
                                }
                                else
                                {
                                    // Once the ring is full, pingPointer indexes the oldest
                                    // sample, which is removed from the sum before the new one
                                    // takes its place.
                                    pingAccumulator -= pingArr[pingPointer];
                                    pingArr[pingPointer] = (int)timeDiff;
                                    pingAccumulator += (int)timeDiff;
                                    if (++pingPointer == 10)
                                        pingPointer = 0;
                                    timeDiff = pingAccumulator / 10;
                                }

                                time_now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                                // Every ping is logged, but the event fires at most once per 1000
                                // ms.
                                if (time_now >= time_ping)
                                {
                                    OnNewPingData?.Invoke((int)timeDiff);
                                    time_ping = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + 1000;
                                }

                                parseStepTx = 0;
                            }

                            break;
                    }

                    // The read index wraps at BufLen, matching the producer's ring.
                    if (++dataVehToPtr == diagComportWorker.BufLen)
                        dataVehToPtr = 0;
                }

                // The VCI side uses the same framing, but an Rx event fires for every packet with
                // a valid checksum, system packets included, and system payloads are never
                // collected.
                if (diagComportWorker.DataFromVciPointer != dataVciToPtr)
                {
                    switch (parseStepRx)
                    {
                        case 0: // waiting for a start byte of data packet
                            if (bufferFromVci[dataVciToPtr] == 0x99) parseStepRx = 1;
                            break;

                        case 1: // data len
                            rxDataLen = bufferFromVci[dataVciToPtr];
                            dataLenRx = rxDataLen;
                            parseStepRx = 2;
                            break;

                        case 2: // r_w
                            rx_rw = bufferFromVci[dataVciToPtr];
                            parseStepRx = 3;
                            break;

                        case 3: // check summ
                            // A checksum failure sends the parser back to hunting for 0x99, as on
                            // the TX side.
                            if ((byte)(rxDataLen + rx_rw + 0x99) == bufferFromVci[dataVciToPtr])
                            {
                                var Type = (byte)((rx_rw & 0x08) == 0 ? rx_rw : rx_rw & 0x07);
                                OnNewRxData?.Invoke(Type);
                            }
                            else
                            {
                                parseStepRx = 0;
                                break;
                            }

                            // For system packets, or when logging is off, the payload bytes are
                            // not collected; state 0 then scans them for a start byte.
                            if (rx_rw != 0x80 && NeedToLog)
                            {
                                parseStepRx = 4;
                                dataRxPtr = 0;
                            }
                            else
                            {
                                parseStepRx = 0;
                            }

                            break;

                        case 4: // collect rx data
                            dataArrRx[dataRxPtr++] = bufferFromVci[dataVciToPtr];
                            if (--rxDataLen == 0)
                            {
                                var Type = (byte)((rx_rw & 0x08) == 0 ? rx_rw : rx_rw & 0x07);
                                parseData(rx_rw, dataLenRx, dataArrRx, out string packInterface, out string packData);
                                diagDataLogger?.AppendLog(PACK_SENDER.vci, Type, packInterface, packData);
                                parseStepRx = 0;
                            }

                            break;
                    }

                    if (++dataVciToPtr == diagComportWorker.BufLen)
                        dataVciToPtr = 0;
                }

                // The loop sleeps only when both streams are caught up, so a busy stream is
                // drained with no delay.
                if (diagComportWorker.DataFromVehPointer == dataVehToPtr && diagComportWorker.DataFromVciPointer == dataVciToPtr)
                {
                    System.Threading.Thread.Sleep(5);
                }
            }

            // Stop is called on the logger whenever the loop ends, whether or not NeedToLog was
            // on.
            diagDataLogger?.Stop();
        }

        /// <summary>
        /// Builds an interface label and a text rendering of a payload from its type byte; type
        /// bytes outside the K-line, CAN and J1708 branches leave both strings empty.
        /// </summary>
        private void parseData(byte packType, int len, byte[] buffer, out string packInterface, out string packData)
        {
            packInterface = "";
            var buf = new StringBuilder(256);

            // A K-line packet is any type byte up to 0x0F, or any byte with both bits 0x48 set;
            // the line number is the low three bits plus one, so 0x03 gives "KLN_4" and 0x0A gives
            // "KLN_3".
            if ((packType <= 0x0F) || ((packType & 0x48) == 0x48))
            {
                packInterface = "KLN_";
                packInterface += ((packType & 0x07) + 1).ToString();

                if ((packType & 0x48) == 0x48)
                {
                    // This branch reads buffer[0] and buffer[1] and prints them in decimal,
                    // whatever len is.
                    buf.Append("5BAUD_INIT:");
                    buf.Append(" bit#" + buffer[0]);
                    buf.Append(" val=" + buffer[1]);
                }
                else
                {
                    // The length is written in decimal and each byte in hex followed by a space;
                    // len 3 with bytes 01 02 FF gives "3 = 01 02 FF ".
                    if ((packType & 0x08) == 0x08) buf.Append("FAST_INIT:");
                    buf.Append(len);
                    buf.Append(" = ");
                    for (int i = 0; i < len; i++)
                    {
                        buf.Append(buffer[i].ToString("X2") + " ");
                    }
                }
            }
            else if (packType == 0x10 || packType == 0x20)
            {
                packInterface = "CAN_";
                packInterface += packType == 0x10 ? "1" : "2";

                // A CAN payload has a 4-byte identifier header before its data.
                if (len < 4)
                {
                    buf.Append("ERROR len < 4");
                    packData = buf.ToString();
                    return;
                }

                string addr;
                uint address;
                // Bit 0x04 of the first byte selects the four-byte form: bytes 0–3 read
                // little-endian and shifted right by 3, printed as 8 hex digits, so 0x08,0,0,0
                // gives "00000001".
                if ((buffer[0] & 0x04) == 0x04)
                {
                    address = (uint)((buffer[0] << 0) + (buffer[1] << 8) + (buffer[2] << 16) + (buffer[3] << 24));
                    address = address >> 3;
                    addr = ((address >> 24) & 0xFF).ToString("X2") +
                           ((address >> 16) & 0xFF).ToString("X2") +
                           ((address >> 8) & 0xFF).ToString("X2") +
                           ((address >> 0) & 0xFF).ToString("X2");
                }
                else
                {
                    // The short form uses only bytes 2–3, little-endian and shifted right by 5,
                    // which yields at most 0x7FF; bytes 0x00,0xFE give 0xFE00 >> 5 = 0x7F0,
                    // printed "7F0".
                    address = (uint)((buffer[2] << 0) + (buffer[3] << 8)) >> 5;
                    addr = ((address >> 8) & 0xFF).ToString("X") + ((address >> 0) & 0xFF).ToString("X2");
                }
                buf.Append(addr);
                buf.Append(":");

                // The data length after the header is printed in hex, then the data bytes follow
                // with no separator; a 12-byte payload prints "08:" and 16 hex digits.
                len -= 4;
                buf.Append(len.ToString("X2"));
                buf.Append(":");
                for (int i = 0; i < len; i++)
                {
                    buf.Append(buffer[i + 4].ToString("X2"));
                }
            }
            else if (packType == 0x40)
            {
                // For J1708, the " = " separator is part of the interface string, and packData
                // holds only the spaced hex bytes.
                packInterface = "J1708 = ";
                for (int i = 0; i < len; i++)
                {
                    buf.Append(buffer[i].ToString("X2") + " ");
                }
            }

            packData = buf.ToString();
        }

        /// <summary>
        /// Marks which stream a logged packet came from: veh for the DataFromVeh ring, vci for the
        /// DataFromVci ring.
        /// </summary>
        public enum PACK_SENDER : byte
        {
            veh = 0,
            vci = 1
        }

        /// <summary>
        /// These values match the type bytes tested by the state machines and parseData; SYSTEM
        /// (0x80) marks system packets and tags the ignition and ping log lines.
        /// </summary>
        public enum PACK_TYPE : byte
        {
            K_LINE_1 = 0,
            K_LINE_2 = 1,
            K_LINE_3 = 2,
            K_LINE_4 = 3,
            K_LINE_5 = 4,
            K_LINE_6 = 5,
            K_LINE_7 = 6,
            K_LINE_8 = 7,
            K_LINE_INIT = 8,

            CAN_1 = 0x10,
            CAN_2 = 0x20,
            J1708 = 0x40,

            SYSTEM = 0x80
        }

        /// <summary>
        /// Receives the type byte with bit 0x08 folded away, as computed at the checksum step.
        /// </summary>
        public delegate void NewDataRx(byte rx_type);
        public delegate void NewDataTx(byte tx_type);
        public delegate void NewPingData(int ping);

        public delegate void IgnStateChanged(bool ign_state);
        public delegate void StopDiagCmd();
    }


}
