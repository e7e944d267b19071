/*
 * The library's resources: the display texts, and two embedded files, the firmware image sent by
 * FirmUpdateManager (a blank placeholder: the real image is not part of this source) and its check
 * values (byte sum, size and Crc16.CalcCrc16, as space-separated hexadecimal numbers).
 */
using System.IO;

namespace MELDARIA.DPSP3Comm.Properties
{
    internal static class Resources
    {
        internal static string MES_RECEIVEDDATA_INCORRECT { get { return "The received data is incorrect."; } }
        internal static string OK { get { return "OK"; } }
        internal static string MES_NOTFOUND { get { return "Not found."; } }
        internal static string MES_INVALID_ID { get { return "Invalid unit ID."; } }
        internal static string MES_CHECKINGCONNECT { get { return "Checking connection..."; } }
        internal static string IP_UNESTABLISHED { get { return "Not set"; } }
        internal static string IP_MES_UNESTABLISHED { get { return "IP address not set."; } }
        internal static string IP_MES_OLDVERSION { get { return "Old version."; } }
        internal static string ID_UNESTABLISHED { get { return "Not set"; } }

        internal static byte[] _2012CFirm
        {
            get
            {
                using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("2012CFirm.bin"))
                {
                    byte[] aryData = new byte[stream.Length];
                    stream.Read(aryData, 0, aryData.Length);
                    return aryData;
                }
            }
        }

        internal static string _2012CFirmChk
        {
            get
            {
                using (StreamReader reader = new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream("2012CFirmChk.txt")))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
