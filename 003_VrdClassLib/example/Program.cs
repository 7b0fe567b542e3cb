// Example: dotnet run -- <port> <ip> <tcp port> <peer serial> <start command, 16 bytes in hex>
using System;
using VrdClassLib;

namespace VrdClassLibExample
{
    class Program
    {
        static void Main(string[] args)
        {
            // Five arguments are needed: the serial port, the listen address, the TCP port, the
            // peer serial and the start command as hex text, which is turned into bytes further
            // down.
            if (args.Length < 5)
            {
                Console.WriteLine("usage: VrdClassLibExample <port> <ip> <tcp port> <peer serial> <start command, 16 bytes in hex>");
                return;
            }
            string port = args[0];

            // The configurator reads serial, firmware, GSM state and config over the port. It is
            // disconnected before the same port name is given to the diag worker through
            // SetComport.
            var configurator = new ConfiguratorComportWorker();
            if (!configurator.Connect(port))
            {
                Console.WriteLine("No adapter on " + port);
                return;
            }
            configurator.GetSerial(out string serial);
            configurator.GetFwVer(out string fwVer);
            configurator.GetGsmInfo(out bool isOnline, out int signalQuality, out int connectionType, out int pingTime);
            configurator.GetConfig(out DeviceConfig config);
            configurator.Disconnect();
            Console.WriteLine("Serial: " + serial + ", firmware " + fwVer);
            Console.WriteLine("GSM: online " + isOnline + ", signal " + signalQuality + ", connection " + connectionType + ", ping " + pingTime + " ms");
            // server_ip is a byte array joined with dots, so the bytes 127, 0, 0, 1 print as
            // 127.0.0.1.
            Console.WriteLine("Config: conn_type " + config.conn_type + ", APN " + config.apn_name + ", Wi-Fi " + config.wifi_ssid + ", server " + string.Join(".", config.server_ip) + ":" + config.port);

            var comportWorker = new DiagComportWorker();
            comportWorker.LogMes = Console.WriteLine;
            // Convert.FromHexString throws on text of odd length or with non-hex characters,
            // before anything is relayed. The handler below uses the bytes it returns.
            byte[] startCommand = Convert.FromHexString(args[4]);
            // The handler is attached before SetComport, so the first change to connected already
            // starts the USB diag session with that command.
            comportWorker.OnConnectionStatusChanged += status =>
            {
                Console.WriteLine("Adapter connected: " + status);
                // The session starts once the adapter is connected.
                if (status)
                {
                    comportWorker.StartDiagSessionUsb(startCommand);
                }
            };

            var parser = new DiagDataParser();
            parser.OnNewPingData += ping => Console.WriteLine("Ping: " + ping + " ms");
            parser.OnIgnStateChanged += ignition => Console.WriteLine("Ignition: " + (ignition ? "ON" : "OFF"));
            // The parser is started on the diag worker before the port is set, with a
            // LogWriterToFile that receives the decoded packets.
            parser.StartParsing(comportWorker, new LogWriterToFile());

            var server = new DiagLocalServerWorker();
            server.onConnectionStatusChanged += status => Console.WriteLine("Peer connected: " + status);
            server.onRemoteDeviceConnectionTimeout += () => Console.WriteLine("No peer came in time");

            comportWorker.SetComport(port);
            // int.Parse throws if the TCP port is not a number. args[3] is the peer serial passed
            // to the server along with the diag worker.
            if (!server.Start(args[1], int.Parse(args[2]), comportWorker, args[3]))
            {
                Console.WriteLine("Cannot listen on " + args[1] + ":" + args[2]);
                return;
            }
            Console.WriteLine("Relaying, Enter stops");
            Console.ReadLine();

            // Shutdown stops the server, then the diag session, then the parser. It then pauses
            // 1.5 s before Main returns, giving work started by these objects time to end.
            server.Stop();
            comportWorker.StopDiagSession();
            parser.Stop();
            System.Threading.Thread.Sleep(1500);
        }
    }
}
