// Stand-in for the VRD adapter, a device: it answers the adapter's command frames on a serial
// port, keeps a 132-byte config, takes firmware parts, and in diag mode sends relayed frames back.
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace VrdDevice
{
    public class VrdDeviceStub
    {
        private const byte FRAME_START = 0x99;
        private const byte SYSTEM_FRAME = 0x80;

        private readonly byte[] serial;
        private readonly byte[] config = new byte[132];
        private SerialPort serialPort;
        private bool diagMode;

        public VrdDeviceStub(string serial)
        {
            this.serial = Encoding.ASCII.GetBytes(serial);
            config[0] = 3; // conn_type
        }

        public Action<string> Log { get; set; }

        public void Start(string port)
        {
            serialPort = new SerialPort(port, 921600, Parity.None, 8, StopBits.One);
            serialPort.Open();
            Task.Run(run);
        }

        public void Stop()
        {
            serialPort.Close();
        }

        private void run()
        {
            try
            {
                while (true)
                {
                    if (readByte() != FRAME_START)
                    {
                        continue;
                    }
                    byte length = readByte();
                    byte type = readByte();
                    byte checksum = readByte();
                    if (checksum != (byte)(FRAME_START + length + type))
                    {
                        continue;
                    }
                    byte[] payload = readBytes(length);
                    handleFrame(length, type, checksum, payload);
                }
            }
            catch
            {
                // The port was closed.
            }
        }

        private void handleFrame(byte length, byte type, byte checksum, byte[] payload)
        {
            if (diagMode)
            {
                if (type != SYSTEM_FRAME)
                {
                    write(new byte[] { FRAME_START, length, type, checksum });
                    write(payload);
                }
                else if (payload[0] == 0x0C)
                {
                    Log?.Invoke("STOP_DIAG");
                    diagMode = false;
                }
                return;
            }

            Log?.Invoke("command 0x" + payload[0].ToString("X2"));
            switch (payload[0])
            {
                case 0x01: // GET_SERIAL
                    answerWithData(0x01, serial);
                    break;
                case 0x09: // GET_FW_VER
                    answer(0x09, 1, 2, 0, 0);
                    break;
                case 0x05: // GET_INFO: connection type, signal quality, ping 300 ms, online
                    answer(0x05, config[0], 20, 0x2C, 0x01, 1);
                    break;
                case 0x03: // GET_CONFIG
                    answerWithData(0x03, config);
                    break;
                case 0x04: // SET_CONFIG
                    Array.Copy(payload, 1, config, 0, config.Length);
                    answer(0x04, 0x01);
                    break;
                case 0x06: // UPDATE_FW: part and length, then that many raw bytes
                    int partLength = payload[3] + (payload[4] << 8);
                    answer(0x06, 0x01);
                    readBytes(partLength);
                    answer(0x06, 0x01);
                    break;
                case 0x0B: // START_DIAG_USB
                    answer(0x0B, 0x01);
                    diagMode = true;
                    break;
            }
        }

        private void answerWithData(byte command, byte[] data)
        {
            var payload = new byte[1 + data.Length];
            payload[0] = command;
            Array.Copy(data, 0, payload, 1, data.Length);
            answer(payload);
        }

        private void answer(params byte[] payload)
        {
            byte length = (byte)payload.Length;
            write(new byte[] { FRAME_START, length, SYSTEM_FRAME, (byte)(FRAME_START + length + SYSTEM_FRAME) });
            write(payload);
        }

        private void write(byte[] data)
        {
            serialPort.Write(data, 0, data.Length);
        }

        private byte readByte()
        {
            return (byte)serialPort.ReadByte();
        }

        private byte[] readBytes(int count)
        {
            var data = new byte[count];
            int read = 0;
            while (read < count)
            {
                read += serialPort.Read(data, read, count - read);
            }
            return data;
        }
    }
}
