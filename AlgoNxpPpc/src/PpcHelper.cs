/*
 * Provides logging and byte-conversion helpers. WriteDebugLine and WriteDebugTextAndBuffer have
 * empty bodies, so the UTEST debug lines produce no output. WriteBufferToLogFile writes hex dumps
 * through NLog at Info level. The remaining methods format bytes as hex text or pack and unpack
 * 32-bit values in little- or big-endian order at a given offset.
 */
using System;
using System.Text;
using AlgoFoundation;
using NLog;
using ViperExceptions;

namespace AlgoNxpPpc
{
    public class PpcHelper
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void WriteDebugLine(string format, params object[] args)
        {
        }

        public static void WriteDebugTextAndBuffer(string format, byte[] buffer, params object[] args)
        {
        }

        /// <summary>
        /// Writes bytes as "XX " with 32 per log line and stops once count reaches 128. With
        /// headerFirst set, the first 4 bytes form their own line and count restarts, so up to 132
        /// bytes appear. For example, 40 bytes with headerFirst produce lines of 4, 32 and 4 bytes,
        /// and startText is prefixed to the first line.
        /// </summary>
        public static void WriteBufferToLogFile(string startText, byte[] buffer, bool headerFirst = false)
        {
            var count = 0;
            var sb = new StringBuilder();
            sb.Append(startText);
            if(buffer != null)
                foreach (var b in buffer)
                {
                    sb.Append($"{b:X2} ");
                    count++;
                    if(headerFirst && count == 4)
                    {
                        Logger.Info(sb.ToString());
                        sb = new StringBuilder();
                        headerFirst = false;
                        count = 0;
                    }
                    else
                    {
                        if (count % 32 == 0)
                        {
                            Logger.Info(sb.ToString());
                            sb = new StringBuilder();
                        }
                    }

                    if (count >= 128)
                        break;
                }
            // A final flush happens only when bytes are left over. For a null or empty buffer,
            // count stays 0 and even startText is not logged.
            if (count % 32 != 0)
                Logger.Info(sb.ToString());
        }

        /// <summary>
        /// The prefix goes before every byte, so {0x1A, 0x02} with prefix "0x" becomes "0x1A0x02".
        /// </summary>
        public static string ConvertByteArrayToString(byte[] buffer, string prefix="")
        {
            var bufferString = new StringBuilder();
            foreach (var b in buffer)
                bufferString.Append($"{prefix}{b:X2}");
            return bufferString.ToString();
        }

        public static string ConvertByteArrayToHexString(byte[] data)
        {
            // BitConverter produces "1A-02" and the dashes are removed, giving "1A02".
            return BitConverter.ToString(data).Replace("-","");
        }

        public static uint UintFromByteArray(byte[] array, uint offset)
        {
            // Reads in little-endian order: bytes 78 56 34 12 at offset give 0x12345678. offset +
            // 3 must lie inside the array.
            return (uint) array[offset] + (((uint) array[offset + 1]) << 8) + (((uint) array[offset + 2]) << 16) +
                   (((uint) array[offset + 3]) << 24);
        }
        
        public static uint UintFromByteArrayBigEndian(byte[] array, uint offset)
        {
            // Reads in big-endian order: bytes 12 34 56 78 give 0x12345678.
            return ((uint) array[offset] << 24) + (((uint) array[offset + 1]) << 16) + (((uint) array[offset + 2]) << 8) +
                   array[offset + 3];
        }

        public static byte[] ByteArrayFromUint(uint uintValue, ref byte[] byteArray, uint offset=0)
        {
            // The length check throws with PPC_CRC_ERROR when fewer than 4 bytes remain at offset.
            // The method writes into the given array, least significant byte first, and returns
            // that same array.
            if (byteArray.Length < offset + 4)
            {
                throw new ViperException(ErrorCodes.PPC_CRC_ERROR, "Result byte array too short for uint value.");
            }
            byteArray[offset] = (byte) (uintValue & 0xFF);
            byteArray[offset + 1] = (byte) ((uintValue >> 8) & 0xFF);
            byteArray[offset + 2] = (byte) ((uintValue >> 16) & 0xFF);
            byteArray[offset + 3] = (byte) ((uintValue >> 24) & 0xFF);
            return byteArray;
        }

        /// <summary>
        /// This mirrors ByteArrayFromUint but stores the most significant byte at offset, so
        /// 0x12345678 is written as 12 34 56 78.
        /// </summary>
        public static byte[] ByteArrayFromUintBigEndian(uint uintValue, ref byte[] byteArray, int offset=0)
        {
            if (byteArray.Length < offset + 4)
            {
                throw new ViperException(ErrorCodes.PPC_CRC_ERROR, "Result byte array too short for uint value.");
            }
            byteArray[offset + 3] = (byte)(uintValue & 0xFF);
            byteArray[offset + 2] = (byte)((uintValue >> 8) & 0xFF);
            byteArray[offset + 1] = (byte)((uintValue >> 16) & 0xFF);
            byteArray[offset] = (byte)((uintValue >> 24) & 0xFF);
            return byteArray;
        }
    }
}
