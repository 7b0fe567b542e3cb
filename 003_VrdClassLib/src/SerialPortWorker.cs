using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace VrdClassLib
{
    /// <summary>
    /// Wraps one SerialPort at a fixed 921600 baud, 8N1; only one port is held at a time.
    /// </summary>
    internal class SerialPortWorker
    {
        private SerialPort? serialPort;
        private const int BAUDRATE = 921600;

        /// <summary>
        /// Finalizer swallows Close errors because exceptions must not escape a finalizer.
        /// </summary>
        ~SerialPortWorker()
        {
            try
            {
                serialPort?.Close();
            }
            catch
            {
            }
            serialPort = null;
        }

        /// <summary>
        /// Returns a list of available serial ports
        /// </summary>
        public static string[] GetComportList()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// method to open a serial port
        /// </summary>
        /// <param name="comport">comport name </param>
        /// <param name="buflen">read and write buffer size</param>
        /// <returns>true if success</returns>
        public bool OpenPort(string comport, int buflen)
        {
            // Closing first lets OpenPort be called again without leaking the previous port.
            ClosePort();

            serialPort = new SerialPort(comport, BAUDRATE, Parity.None, 8, StopBits.One);
            serialPort.ReadTimeout = 500;
            serialPort.WriteTimeout = 500;
            // Buffers are sized by the caller, so high-rate reads have room before they are
            // drained.
            serialPort.ReadBufferSize = buflen;
            serialPort.WriteBufferSize = buflen;
            try
            {
                serialPort.Open();
            }
            catch
            {
                // On a failed Open the port is disposed and set to null, so later calls like
                // ReadByte will throw rather than use a half-open port.
                ClosePort();
                return false;
            }
            return true;
        }

        /// <summary>
        /// method to close the serial port 
        /// </summary>
        public void ClosePort()
        {
            try
            {
                serialPort?.Dispose();
                serialPort = null;

                GC.Collect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The method to read data from the serial port 
        /// </summary>
        public byte ReadByte()
        {
            // Throws TimeoutException when no byte arrives within the 500 ms ReadTimeout.
            return (byte)serialPort.ReadByte();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            serialPort.Write(buffer, offset, count);
        }

        public int IsDataAvailable()
        {
            return serialPort.BytesToRead;
        }

        public void DiscardSerialPortBuffers()
        {
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();
        }

        public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return serialPort.BaseStream.ReadAsync(buffer, offset, count, cancellationToken);
        }
    }
}
