/*
 * Byte-sized enum naming four CAN baud rate choices.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace VrdClassLib
{
    [Serializable]
    public enum CAN_BAUD : byte
    {
        CAN_BAUDRATE_125 = 0,
        /// <summary>
        /// Implicitly 1; later members count up, ending at 3.
        /// </summary>
        CAN_BAUDRATE_250,
        CAN_BAUDRATE_500,
        CAN_BAUDRATE_1000,
    }
}
