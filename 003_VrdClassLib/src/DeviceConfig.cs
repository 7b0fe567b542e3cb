/*
 * Maps the device configuration to and from a fixed 132-byte block. CreateConfigFromAnswerArray
 * takes a GET_CONFIG reply body, checks its length and echo, and reads each field from its offset.
 * CreateConfigArray writes the properties into a fresh block and wraps it in a SET_CONFIG frame
 * through DeviceCMD.GetCMDArray. Text fields are ASCII ended by 0x0A inside fields of fixed size.
 * The server address is four raw bytes and the port is a 16-bit little-endian value.
 */
using System;
using System.Text;

namespace VrdClassLib
{
    public class DeviceConfig
    {
        public const int conn_type_size = 1;
        public const int apn_auto_size = 1;
        public const int apn_name_size = 32;
        public const int apn_login_size = 20;
        public const int apn_pass_size = 20;
        public const int wifi_ssid_size = 32;
        public const int wifi_pass_size = 20;
        public const int server_ip_size = 4;
        public const int server_port_size = 2;
        /// <summary>
        /// Sum of the field sizes: 1 + 1 + 32 + 20 + 20 + 32 + 20 + 4 + 2 = 132.
        /// </summary>
        private const int CONFIG_LENGTH = 132;

        /// <summary>
        /// Each offset is the previous offset plus that field's size, e.g. apn_login at 2 + 32 = 34
        /// and server_port at 126 + 4 = 130. Changing a size means shifting every later offset.
        /// </summary>
        public enum Offset : int
        {
            conn_type = 0,
            apn_auto = 1,
            apn_name = 2,
            apn_login = 34,
            apn_pass = 54,
            wifi_ssid = 74,
            wifi_pass = 106,
            server_ip = 126,
            server_port = 130
        }

        public byte conn_type { get; set; }
        public bool apn_auto { get; set; }
        public string apn_name { get; set; }
        public string apn_login { get; set; }
        public string apn_pass { get; set; }
        public string wifi_ssid { get; set; }
        public string wifi_pass { get; set; }
        public byte[] server_ip { get; set; }
        /// <summary>
        /// Only the low 16 bits go to the device.
        /// </summary>
        public int port { get; set; }

        //parses device answer [CMD | config data], strings are terminated by 0x0A
        public static bool CreateConfigFromAnswerArray(byte[] array, out DeviceConfig config)
        {
            config = null;
            // The array holds the echo byte plus the 132-byte block, so it must be 133 bytes long.
            if (array.Length != CONFIG_LENGTH + 1 || array[0] != (byte)DeviceCMD.CMD.GET_CONFIG)
                return false;

            byte[] data = new byte[CONFIG_LENGTH];
            Array.Copy(array, 1, data, 0, CONFIG_LENGTH);

            config = new DeviceConfig();
            config.conn_type = data[(int)Offset.conn_type];
            config.apn_auto = data[(int)Offset.apn_auto] == 1;

            int len = 0;
            config.apn_name = "";
            // Scans at most the field size for the 0x0A. If none is found the field stays "", and
            // a terminator in the first byte also gives "".
            for (int i = 0; i < apn_name_size; i++)
            {
                if (data[(int)Offset.apn_name + i] == 0x0A)
                {
                    try
                    {
                        config.apn_name = Encoding.ASCII.GetString(data, (int)Offset.apn_name, len);
                    }
                    catch
                    {
                    }
                    // The string ends at the first 0x0A.
                    break;
                }
                else len++;
            }

            // The remaining text fields are read the same way, each limited to its own size.
            len = 0;
            config.apn_login = "";
            for (int i = 0; i < apn_login_size; i++)
            {
                if (data[(int)Offset.apn_login + i] == 0x0A)
                {
                    try
                    {
                        config.apn_login = Encoding.ASCII.GetString(data, (int)Offset.apn_login, len);
                    }
                    catch
                    {
                    }
                    break;
                }
                else len++;
            }

            len = 0;
            config.apn_pass = "";
            for (int i = 0; i < apn_pass_size; i++)
            {
                if (data[(int)Offset.apn_pass + i] == 0x0A)
                {
                    try
                    {
                        config.apn_pass = Encoding.ASCII.GetString(data, (int)Offset.apn_pass, len);
                    }
                    catch
                    {
                    }
                    break;
                }
                else len++;
            }

            len = 0;
            config.wifi_ssid = "";
            for (int i = 0; i < wifi_ssid_size; i++)
            {
                if (data[(int)Offset.wifi_ssid + i] == 0x0A)
                {
                    try
                    {
                        config.wifi_ssid = Encoding.ASCII.GetString(data, (int)Offset.wifi_ssid, len);
                    }
                    catch
                    {
                    }
                    break;
                }
                else len++;
            }

            len = 0;
            config.wifi_pass = "";
            for (int i = 0; i < wifi_pass_size; i++)
            {
                if (data[(int)Offset.wifi_pass + i] == 0x0A)
                {
                    try
                    {
                        config.wifi_pass = Encoding.ASCII.GetString(data, (int)Offset.wifi_pass, len);
                    }
                    catch
                    {
                    }
                    break;
                }
                else len++;
            }

            // The address bytes are copied in their stored order.
            config.server_ip = new byte[server_ip_size];
            for (int i = 0; i < server_ip_size; i++)
            {
                config.server_ip[i] = data[(int)Offset.server_ip + i];
            }

            config.port = data[(int)Offset.server_port];
            // Low byte first, e.g. 0x90 then 0x1F give 8080.
            config.port += data[(int)Offset.server_port + 1] << 8;
            return true;
        }

        //creates SET_CONFIG command array from config
        public static bool CreateConfigArray(DeviceConfig config, out byte[] sendCmdConfigArray)
        {
            // A string must leave room in its field for its 0x0A terminator; one that does not
            // returns false.
            sendCmdConfigArray = null;
            // A new array is zeroed, so the bytes after each terminator go out as 0.
            byte[] data = new byte[CONFIG_LENGTH];
            data[(int)Offset.conn_type] = config.conn_type;
            data[(int)Offset.apn_auto] = (byte)(config.apn_auto ? 1 : 0);
            try
            {
                byte[] str = Encoding.ASCII.GetBytes(config.apn_name);
                // The limit leaves one byte for the terminator, so apn_name may hold 31 bytes.
                // Encoding.ASCII turns characters outside ASCII into '?'.
                if (str.Length >= apn_name_size) return false;
                Array.Copy(str, 0, data, (int)Offset.apn_name, str.Length);
                data[(int)Offset.apn_name + str.Length] = 0x0A;

                str = Encoding.ASCII.GetBytes(config.apn_login);
                if (str.Length >= apn_login_size) return false;
                Array.Copy(str, 0, data, (int)Offset.apn_login, str.Length);
                data[(int)Offset.apn_login + str.Length] = 0x0A;

                str = Encoding.ASCII.GetBytes(config.apn_pass);
                if (str.Length >= apn_pass_size) return false;
                Array.Copy(str, 0, data, (int)Offset.apn_pass, str.Length);
                data[(int)Offset.apn_pass + str.Length] = 0x0A;

                str = Encoding.ASCII.GetBytes(config.wifi_ssid);
                if (str.Length >= wifi_ssid_size) return false;
                Array.Copy(str, 0, data, (int)Offset.wifi_ssid, str.Length);
                data[(int)Offset.wifi_ssid + str.Length] = 0x0A;

                str = Encoding.ASCII.GetBytes(config.wifi_pass);
                if (str.Length >= wifi_pass_size) return false;
                Array.Copy(str, 0, data, (int)Offset.wifi_pass, str.Length);
                data[(int)Offset.wifi_pass + str.Length] = 0x0A;
            }
            catch
            {
                // A null string makes GetBytes throw, which ends here with false.
                return false;
            }

            // This copy is outside the try: server_ip needs at least four bytes, and a null or
            // shorter array throws to the caller.
            Array.Copy(config.server_ip, 0, data, (int)Offset.server_ip, server_ip_size);
            data[(int)Offset.server_port] = (byte)(config.port & 0xFF);
            // e.g. 8080 = 0x1F90 goes out as 0x90, 0x1F.
            data[(int)Offset.server_port + 1] = (byte)((config.port >> 8) & 0xFF);

            // The frame carries the 132 data bytes behind the SET_CONFIG code, 137 bytes in all.
            sendCmdConfigArray = DeviceCMD.GetCMDArray(DeviceCMD.CMD.SET_CONFIG, data, CONFIG_LENGTH);
            return true;
        }
    }
}
