/*
 * One firmware-update message: the direction ('U' host to unit, 'D' unit to host), the command
 * byte, a two-byte big-endian body length, then the body.
 */
using System;
using MELDARIA.WPFHelper;

namespace MELDARIA.DPSP3CommManager
{
    /// <summary>
    /// Parses a received frame in the constructor and builds one to send in CreateMessage, with
    /// both using the same 4-byte header.
    /// </summary>
    public class ParseMessage
    {
        /// <summary>
        /// The direction, the command and the two length bytes; the body starts at this offset.
        /// </summary>
        private const int g_nHeaderLength = 4;

        public ParseMessage(byte[] aryMessage)
        {
            Direction = (char)aryMessage[0];
            Command = (FirmUpdateCommand)aryMessage[1];
            // The two length bytes are read in host order and swapped back to the big-endian
            // value, so the bytes 0x01 0x2C give 300. Array.Copy throws if the frame holds fewer
            // than 4 + length bytes.
            int nLength = EndianHelper.Change(BitConverter.ToInt16(aryMessage, 2));
            Data = new byte[nLength];
            Array.Copy(aryMessage, g_nHeaderLength, Data, 0, nLength);
        }

        public char Direction { get; private set; }

        public FirmUpdateCommand Command { get; private set; }

        public byte[] Data { get; private set; }

        public static byte[] CreateMessage(char cDirection, FirmUpdateCommand command, byte[] aryBody)
        {
            // A null body gives a header-only message with a length of 0.
            int nLength = (aryBody == null) ? 0 : aryBody.Length;
            byte[] aryMessage = new byte[g_nHeaderLength + nLength];
            aryMessage[0] = Convert.ToByte(cDirection);
            aryMessage[1] = Convert.ToByte(command);
            // Convert.ToInt16 throws OverflowException for a body over 32767 bytes. A 300-byte
            // body is written as 0x01 and then 0x2C.
            Array.Copy(BitConverter.GetBytes(EndianHelper.Change(Convert.ToInt16(nLength))), 0, aryMessage, 2, 2);
            if (nLength > 0)
            {
                Array.Copy(aryBody, 0, aryMessage, g_nHeaderLength, nLength);
            }
            return aryMessage;
        }
    }
}
