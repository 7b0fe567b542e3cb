/*
 * Packs and unpacks a single pinout byte that stores the ignition input in bits 0–1 and the CAN2
 * and J1708 routing in the bits above. DiagProfilePinoutConfig carries this byte together with two
 * CAN baud settings. CreateDeviceConfigPinout and ParseDeviceConfigPinout map between the byte and
 * boolean flags, and CanBaudrateDict supplies display strings for the baud values.
 */
using System;
using System.Collections.Generic;

namespace VrdClassLib
{
    [Serializable]
    public class DiagProfilePinoutConfig
    {
        public CAN_BAUD can1br { get; set; }
        public CAN_BAUD can2br { get; set; }
        public byte pinout { get; set; }
    }

    public static class DiagProfilePinoutCreator
    {
		/// <summary>
		/// Within each group the first true flag wins; for example, ign_3 with can2_9_1 gives 0b10
		/// | 0b100 = 6, and can2_12_13 sets 0b110000, of which j1708_12_13 alone sets only
		/// 0b010000.
		/// </summary>
		public static byte CreateDeviceConfigPinout(bool can2_11_3, bool can2_9_1, bool can2_12_13, bool j1708_12_13, bool ign_1, bool ign_3, bool ign_8)
		{
			byte pinout = 0;

			if (ign_1)
				pinout = 0b00000001;
			else if (ign_3)
				pinout = 0b00000010;
			else if (ign_8)
				pinout = 0b00000011;

			if (can2_11_3)
				pinout |= 0b00001000;
			else if (can2_9_1)
				pinout |= 0b00000100;
			else if (can2_12_13)
				pinout |= 0b00110000;

			if (j1708_12_13)
				pinout |= 0b00010000;

			return pinout;
		}

		public static void ParseDeviceConfigPinout(byte pinout, out bool can2_11_3, out bool can2_9_1, out bool can2_12_13, out bool can2_no, out bool j1708_12_13, out bool j1708_no, out bool ign_1, out bool ign_3, out bool ign_8, out bool ign_no)
		{
			can2_11_3 = false;
			can2_9_1 = false;
			can2_12_13 = false;
			can2_no = false;
			j1708_12_13 = false;
			j1708_no = false;
			ign_1 = false;
			ign_3 = false;
			ign_8 = false;
			ign_no = false;

			// All four two-bit values are handled, so exactly one ignition flag comes out true.
			switch (pinout & 0b00000011)
			{
				case 0b00000000:
					ign_no = true;
					break;
				case 0b00000001:
					ign_1 = true;
					break;
				case 0b00000010:
					ign_3 = true;
					break;
				case 0b00000011:
					ign_8 = true;
					break;
			}

			// After the shift, bit 0 is the original 0x04, bit 1 is 0x08, bit 2 is 0x10 and bit 3
			// is 0x20.
			pinout >>= 2;

			if ((pinout & 0b00000001) == 0b00000001)
				can2_9_1 = true;
			else if ((pinout & 0b00000010) == 0b00000010)
				can2_11_3 = true;
			else if ((pinout & 0b00000100) == 0b00000100)
			{
				if ((pinout & 0b00001000) == 0b00001000)
				{
					can2_12_13 = true;
					j1708_no = true;
				}
				else
					can2_no = true;
			}
			else
				can2_no = true;

			// For example, 0x30 yields can2_12_13 and j1708_no, while 0x10 yields can2_no and
			// j1708_12_13.
			if ((pinout & 0b00000100) == 0b00000100 && (pinout & 0b00001000) != 0b00001000)
			{
				j1708_12_13 = true;
				can2_12_13 = false;
			}
			else
				j1708_no = true;
		}

		public static Dictionary<CAN_BAUD, string> CanBaudrateDict = new Dictionary<CAN_BAUD, string>
        {
            {CAN_BAUD.CAN_BAUDRATE_125, "125"},
            {CAN_BAUD.CAN_BAUDRATE_250, "250"},
            {CAN_BAUD.CAN_BAUDRATE_500, "500"},
            {CAN_BAUD.CAN_BAUDRATE_1000, "1000"},
        };
    }
}
