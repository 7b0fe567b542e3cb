/*
 * Finds and opens a configurator device on a serial port, and accepts a port only when the device
 * on it answers the get-serial request. Connect blocks until it finishes. With a named port it
 * makes one attempt. With "AUTO" it keeps scanning every listed port until one answers, or until
 * CancelConnection, called from another thread, sets the flag Connect polls. Disconnect closes the
 * port and clears ConnectedPort.
 */
using System;

namespace VrdClassLib
{
    public class ConfiguratorComportWorker : DeviceComportWorker
    {
        private bool cancelTocken = false;
        public string ConnectedPort { get; private set; }

        public bool Connect(string Comport)
        {
            if (string.IsNullOrEmpty(Comport))
                return false;
            // Cleared on each call, so a cancel left over from an earlier attempt does not end
            // this one.
            cancelTocken = false;
            
            if (Comport != "AUTO")
            {
                if (ConnectDevice(Comport) && GetSerial())
                {
                    ConnectedPort = Comport;
                    return true;
                }
                else return false;
            }
            while (true)
            {
                string[] comports = SerialPortWorker.GetComportList();
                if (comports.Length == 0) 
                {
                    // With no ports listed, waits 250 ms in 5 ms steps so a cancel is seen
                    // quickly, then lists the ports again.
                    long msWait = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + 250;
                    while (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond < msWait)
                    {
                        if (cancelTocken)
                            return false;
                        System.Threading.Thread.Sleep(5);
                    }
                }
                for (int i = 0; i < comports.Length; i++)
                {
                    if (cancelTocken)
                        return false;

                    if (ConnectDevice(comports[i], 2048) && GetSerial())
                    {
                        ConnectedPort = comports[i];
                        return true;
                    }
                    // A port that did not answer is closed before the next one is tried.
                    DisconnectPort();
                    long msWait = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + 250;
                    while (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond < msWait)
                    {
                        if (cancelTocken)
                            return false;
                        System.Threading.Thread.Sleep(5);
                    }
                }

                if (cancelTocken)
                    return false;
            }
        }

        public void Disconnect()
        {
            DisconnectPort();
            ConnectedPort = "";
        }

        public void CancelConnection()
        {
            cancelTocken = true;
        }
    }
}
