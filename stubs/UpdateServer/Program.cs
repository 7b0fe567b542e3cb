// Stand-in for the maker's update server: dotnet run -- <folder> [<ip> [<port>]]
using System;

namespace UpdateServer
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: UpdateServer <folder> [<ip> [<port>]]");
                return;
            }
            string ip = args.Length > 1 ? args[1] : "127.0.0.1";
            int port = args.Length > 2 ? int.Parse(args[2]) : 23336;

            var server = new UpdateFileServer(args[0]);
            server.Start(ip, port);
            Console.WriteLine("Serving " + args[0] + " on " + ip + ":" + port + ", Enter stops");
            Console.ReadLine();
            server.Stop();
        }
    }
}
