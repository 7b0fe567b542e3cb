/*
 * Wraps System.Text.Json so that failures give null or false instead of exceptions.
 */
using System.Text.Json;

namespace VrdClassLib
{
    public static class JsonMessageSerializer
    {
        public static string Serialize<T>(T mts)
        {
            string message = null;
            try
            {
                // Null properties are left out of the JSON.
                message = JsonSerializer.Serialize<T>(mts, new JsonSerializerOptions { IgnoreNullValues = true });
            }
            catch (System.Exception e)
            {
            }
            return message;
        }
        public static bool Deserialize<T>(string message, out T mfs)
        {
            mfs = default;
            try
            {
                mfs = JsonSerializer.Deserialize<T>(message);
            }
            catch (System.Exception e)
            {
                // On a parse error or a null message, mfs stays at default.
                return false;
            }
            return true;
        }
    }
}
