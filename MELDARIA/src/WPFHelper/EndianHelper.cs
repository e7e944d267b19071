/*
 * Turns numbers between the host's byte order and the big-endian order of the wire. The change is
 * its own inverse, so the same call serves both directions.
 */
using System;

namespace MELDARIA.WPFHelper
{
    /// <summary>
    /// エンディアン変換のヘルパー
    /// </summary>
    public static class EndianHelper
    {
        public static short Change(short nValue)
        {
            return (short)Change((ushort)nValue);
        }

        public static ushort Change(ushort nValue)
        {
            if (!BitConverter.IsLittleEndian)
            {
                return nValue;
            }
            return (ushort)((nValue >> 8) | (nValue << 8));
        }

        public static uint Change(uint nValue)
        {
            if (!BitConverter.IsLittleEndian)
            {
                return nValue;
            }
            return (nValue >> 24) | ((nValue >> 8) & 0xFF00) | ((nValue << 8) & 0xFF0000) | (nValue << 24);
        }
    }
}
