/*
 * Converts messages to bytes and back. Each message is a UTF-8 JSON object followed by CRLF, and
 * deserialization expects a byte range that excludes that terminator. Both message kinds share the
 * Token field, which names the request.
 */
using System.Text;
using Newtonsoft.Json;

namespace SoftwareUpdaterLib
{
    /// <summary>
    /// Json.NET writes enums as numbers by default, so the order of these members fixes their
    /// values on the wire.
    /// </summary>
    public enum MesssageToken : byte
    {
        GetFileHandlersList,
        RequestFile
    }

    public static class MessageConverter
    {
        public static TMes DeserializeMessage<TMes>(byte[] buf, int index, int count)
        {
            var jsonString = Encoding.UTF8.GetString(buf, index, count);
            return JsonConvert.DeserializeObject<TMes>(jsonString);
        }
        public static byte[] SerializeMessage<TMes>(TMes mesObj)
        {
            string jsonMessage = JsonConvert.SerializeObject(mesObj) + "\r\n";
            byte[] bytesArray = Encoding.UTF8.GetBytes(jsonMessage);
            return bytesArray;

        }
    }
    public class Message
    {
        public MesssageToken Token { get; set; }
    }
    public class MessageToServer : Message
    {
        public FileHandler FileHandler { get; set; }
    }

    public class MessageFromServer : Message
    {
        public FileHandler[] FileHandlerArr { get; set; }
    }
}
