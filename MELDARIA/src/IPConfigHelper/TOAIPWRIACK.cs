/*
 * Decodes a device's reply to an IP-settings write into a status and the MAC address of the device
 * that answered.
 */
using System;

using MELDARIA.WPFHelper;

namespace MELDARIA.IPConfigHelper
{
    /// <summary>
    /// IP設定で使用するクラス
    /// </summary>
    public class TOAIPWRIACK
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="aryBuffer">送受信Buffer</param>
        public
            TOAIPWRIACK(byte[] aryBuffer)
        {
            try
            {
                // Byte 7 is the status; values other than WSOK and WSDISABLED count as WSNG.
                switch((WRITESTATUS)aryBuffer[7])
                {
                case WRITESTATUS.WSOK:
                    nStatus = WRITESTATUS.WSOK;
                    break;

                case WRITESTATUS.WSDISABLED:
                    nStatus = WRITESTATUS.WSDISABLED;
                    break;

                case WRITESTATUS.WSNG:
                    nStatus = WRITESTATUS.WSNG;
                    break;

                default:
                    nStatus = WRITESTATUS.WSNG;
                    break;
                }

                byte[] aryMACAddress = new byte[8];
                // MAC bytes 8 to 13 fill positions 2 to 7 of an 8-byte array and are read
                // big-endian, so the buffer needs at least 14 bytes; a shorter one is logged and
                // rethrown as the received-data-incorrect exception.
                System.Array.Copy(aryBuffer, 8, aryMACAddress, 2, 6);
                if(BitConverter.IsLittleEndian)
                {
                    Array.Reverse(aryMACAddress);
                }
                MACAddress = BitConverter.ToUInt64(aryMACAddress, 0);
            }
            catch(Exception ex)
            {
                LoggingHelper.ErrorLog(ex);
                throw new Exception(DPSP3Comm.Properties.Resources.MES_RECEIVEDDATA_INCORRECT + "\n");
            }
        }

        /// <summary>
        /// MACアドレスを取得する
        /// </summary>
        public ulong MACAddress { get; set; }

        /// <summary>
        /// 書込み状態を取得する。
        /// </summary>
        /// <returns>状態</returns>
        public WRITESTATUS GetStatus()
        {
            return nStatus;
        }

        // -- private変数
        private WRITESTATUS nStatus;
    }
}
