/*
 * Reads the server address from the first line of config.txt in a given folder and overwrites the
 * static default that the connection code reads afterwards. Any failure while reading keeps the
 * default.
 */
using System;
using System.IO;
using System.Linq;

namespace PriteTor
{
    static class IP_ADRESSES
    {
        public static string ServerIp = "203.0.113.10";
        public static int ServerPort = 23336;
        public static bool DataserverIp = true;
    }

    interface IConfigurationProvider
    {
        void FillConfiguration(string configPath);
    }
    class ConfigReader : IConfigurationProvider
    {
        public void FillConfiguration(string configPath)
        {
            FileStream fileStream = null;
            StreamReader streamReader = null;
            try
            {
                // FileMode.Open throws if config.txt is absent, and the empty catch then leaves
                // ServerIp at its default.
                fileStream = new FileStream(Path.Combine(configPath, "config.txt"), FileMode.Open);
                streamReader = new StreamReader(fileStream);
                var str = streamReader.ReadLine();
                // The key may appear anywhere on the line. An empty file makes ReadLine return
                // null, so this call throws and the default is likewise kept.
                if (!str.Contains("SERVER_IP="))
                {
                    throw new Exception();
                }
                // Everything after the first '=' is kept as is, so "SERVER_IP=abc" yields "abc".
                IP_ADRESSES.ServerIp = str.Substring(str.IndexOf("=") + 1);
            }
            catch
            {
            }
            // These run after the catch, so the streams are closed on both the success path and
            // the failure path.
            if (streamReader != null)
            {
                streamReader.Close();
            }
            if (fileStream != null)
            {
                fileStream.Close();
            }
        }
    }
}
