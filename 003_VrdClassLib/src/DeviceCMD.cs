/*
 * Builds the byte frames sent to the device. Each frame is a 0x99 start byte, a length byte that
 * counts the command byte plus its data, 0x80, a checksum byte, and then the command and its data.
 * The fixed arrays are ready-made frames for commands with no data or one data byte. The helpers
 * pack firmware-part and time data and frame them through GetCMDArray.
 */
using System;

namespace VrdClassLib
{
    public static class DeviceCMD
    {
        /// <summary>
        /// Same layout GetCMDArray produces: for GET_SERIAL with no data the length is 1, and the
        /// checksum is (0x99 + 0x80 + 1) &amp; 0xFF = 0x1A.
        /// </summary>
        public readonly static byte[] CMD_GET_SERIAL = { 0x99, 0x01, 0x80, 0x1A, 0x01 };
        public readonly static byte[] CMD_GET_CONFIG = { 0x99, 0x01, 0x80, 0x1A, 0x03 };
        public readonly static byte[] CMD_GET_INFO = { 0x99, 0x01, 0x80, 0x1A, 0x05 };
        public readonly static byte[] CMD_GET_FWVER = { 0x99, 0x01, 0x80, 0x1A, 0x09 };
        public readonly static byte[] CMD_STOP_DIAG = { 0x99, 0x01, 0x80, 0x1A, 0x0C };
        public readonly static byte[] CMD_IGNITION_OFF = { 0x99, 0x02, 0x80, 0x1B, 0x0E, 0x00 };

        public const byte GET_SERIAL = 0x01;
        public const byte SET_SERIAL = 0x02;
        public const byte GET_CONFIG = 0x03;
        public const byte SET_CONFIG = 0x04;
        public const byte GET_INFO = 0x05;
        public const byte UPDATE_FW = 0x06;
        public const byte free_7 = 0x07;
        public const byte free_8 = 0x08;
        public const byte GET_FW_VER = 0x09;
        public const byte START_DIAG_GSM = 0x0A;
        public const byte START_DIAG_USB = 0x0B;
        public const byte STOP_DIAG = 0x0C;
        public const byte PING = 0x0D;
        public const byte IGNITION = 0x0E;
        public const byte CIPHER = 0xEE;
        public const byte GET_CPU_ID = 0xFE;
        public const byte RESERVED_FF = 0xFF;

        public enum CMD : byte
        {
            GET_SERIAL = 0x01,//> get serial
            SET_SERIAL = 0x02,//> set serial
            GET_CONFIG = 0x03,//> read device conf
            SET_CONFIG = 0x04,//> save device conf

            GET_INFO = 0x05,//> modem and other device info

            UPDATE_FW = 0x06,//> firmware update

            free_7 = 0x07,
            free_8 = 0x08,
            GET_FW_VER = 0x09,
            START_DIAG_GSM = 0x0A,
            START_DIAG_USB = 0x0B,
            STOP_DIAG = 0x0C,
            PING = 0x0D,
            IGNITION=0x0E,

            CIPHER = 0xEE,
            GET_CPU_ID = 0xFE,
            RESERVED_FF = 0xFF
        };

        //returns command array [0x99 | DataLengthInBytes | 0x80 | checksum | ID_CMD | DATA]
        public static byte[] GetCMDArray(CMD cmd, byte[] data, int dataLenWithoutCmd)
        {
            if (data == null) throw new NullReferenceException();
            // Refuses lengths of 0xFE or more, checked on their low byte, so the length byte,
            // which adds one for the command, still fits in a byte.
            if ((byte)dataLenWithoutCmd >= 0xFE) throw new ArgumentOutOfRangeException();

            byte datalen = (byte)(dataLenWithoutCmd + 1);
            // Frame size is four header bytes plus the command byte and the data, e.g. 132 data
            // bytes give 137.
            byte[] array_to_send = new byte[(datalen) + 4];
            array_to_send[0] = 0x99;//parcel start
            array_to_send[1] = datalen;
            array_to_send[2] = 0x80;
            // Only the low byte of the sum is kept, e.g. length 0x85 gives 0x99 + 0x80 + 0x85 =
            // 0x19E, stored as 0x9E.
            array_to_send[3] = (byte)(0x99 + 0x80 + datalen);
            array_to_send[4] = (byte)cmd;//cmd_1
            Array.Copy(data, 0, array_to_send, 5, (dataLenWithoutCmd));
            return array_to_send;
        }

        //creates array with specific part of firmware
        public static byte[] Get_CMD_UPDATE_FW_Array(int fwPart, int partLen)
        {
            // Part index and part length go as two little-endian 16-bit values, e.g. part 3 of
            // 2048 bytes gives 03 00 00 08.
            byte[] part = new byte[4];
            part[0] = (byte)fwPart;
            part[1] = (byte)(fwPart >> 8);
            part[2] = (byte)partLen;
            part[3] = (byte)(partLen >> 8);
            return GetCMDArray(CMD.UPDATE_FW, part, part.Length);
        }

        public static byte[] Get_CMD_PING_Array(DateTime dt)
        {
            byte[] timedata = new byte[5];
            timedata[0] = (byte)dt.Hour;
            timedata[1] = (byte)dt.Minute;
            timedata[2] = (byte)dt.Second;
            int ms = dt.Millisecond;
            // Milliseconds need two bytes, low byte first, e.g. 999 gives 0xE7, 0x03.
            timedata[3] = (byte)(ms & 0xFF);
            timedata[4] = (byte)(ms >> 8);
            return GetCMDArray(CMD.PING, timedata, timedata.Length);
        }

    }
}
