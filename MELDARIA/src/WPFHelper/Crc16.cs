/*
 * Computes a CRC-16 with generator 0x1021, most significant bit first, using a 256-entry table
 * filled once by the static constructor. CalcCrc16 handles one buffer, while AddCrc16 carries the
 * running value across pieces and returns the final complement when given null.
 */
using System;

namespace MELDARIA.WPFHelper
{
    public class Crc16
    {
        private const ushort CRCPOLY1 = 0x1021; // 21h generator polynomia

        private static ushort[] tbCrc;

        //----------------------------------------------
        // initialize the CRC Table
        //----------------------------------------------
        static Crc16()
        {
            tbCrc = new ushort[256];
            ushort wCrc16;
            for (ushort i = 0; i < tbCrc.Length; i++)
            {
                // Each entry is the index byte placed in the top of the register and shifted eight
                // times; for example, index 1 gives 0x1021.
                int shift = i << 8; // 8 bit
                for (wCrc16 = 0; wCrc16 < 8; wCrc16++)  // 8 bit
                {
                    if ((shift & 0x8000) != 0)
                        shift = (shift << 1) ^ CRCPOLY1;
                    else
                        shift <<= 1;
                }
                // The shifts leave bits above 16, and Convert.ToUInt16 throws on values over
                // 0xFFFF, so the mask is needed.
                tbCrc[i] = Convert.ToUInt16(shift & 0xFFFF);  // 16 bit
            }
        }

        //----------------------------------------------
        // add bytes to CRC
        //----------------------------------------------
        public static ushort AddCrc16(ushort wCrc16, byte[] aryData)
        {
            if (aryData == null){
                // Null marks the end of a run and complements the running value, so
                // AddCrc16(AddCrc16(0xFFFF, data), null) equals CalcCrc16(data).
                return Convert.ToUInt16(~wCrc16 & 0xFFFF);
            }
            else {
                foreach (byte b in aryData)
                    wCrc16 = Convert.ToUInt16(((wCrc16 << 8) ^ tbCrc[((wCrc16 >> 8) ^ b) & 0xFF]) & 0xFFFF);
                return wCrc16;
            }
        }

        //----------------------------------------------
        // calculate a string of Crc16
        //----------------------------------------------
        public static ushort CalcCrc16(byte[] aryData)
        {
            ushort wCrc16 = 0xFFFF; // initialize the Crc16
            foreach (byte b in aryData)
            {
                wCrc16 = Convert.ToUInt16(((wCrc16 << 8) ^ tbCrc[((wCrc16 >> 8) ^ b) & 0xFF]) & 0xFFFF);
            }

            return Convert.ToUInt16(~wCrc16 & 0xFFFF); //  complement the result
        }
    } //end of class Crc16
} //end of namespace MELDARIA.WPFHelper
