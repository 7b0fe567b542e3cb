// Stand-in for the VRD adapter: dotnet run -- <port> <serial>
using System;
using System.Threading;

namespace VrdDevice
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: VrdDevice <port> <serial, 8 characters>");
                return;
            }
            var device = new VrdDeviceStub(args[1]);
            device.Log = Console.WriteLine;
            device.Start(args[0]);
            Console.WriteLine("VrdDevice " + args[1] + " on " + args[0] + ", Ctrl+C stops");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
