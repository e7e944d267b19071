using System;
using System.Net;

namespace MELDARIA.WPFHelper
{
    /// <summary>
    /// IPを扱うヘルパー
    /// </summary>
    public class IPHelper
    {
        /// <summary>
        /// IPアドレスの数値表現（無効なIPでの結果は正しくない）
        /// </summary>
        /// <param name="ipa">IPアドレス</param>
        /// <returns>10進数</returns>
        public static long GetValueOfIPAddress(IPAddress ipa)
        {
            byte[] arybyIp = ipa.GetAddressBytes();
            Int32 nTmp = BitConverter.ToInt32(arybyIp, 0);
            nTmp = IPAddress.NetworkToHostOrder(nTmp);
            return (uint) nTmp;
        }

        /// <summary>
        /// 文字列をIPアドレスに変換する
        /// </summary>
        /// <param name="ipAddress">文字列</param>
        /// <returns>IPアドレス</returns>
        public static IPAddress ConvIPAddress(string ipAddress)
        {
            return IPAddress.Parse(ipAddress);
        }

        /// <summary>
        /// IP表現の入力か確認する
        /// </summary>
        /// <param name="sEntry">入力文字列</param>
        /// <param name="nResult">変換した結果</param>
        /// <returns>true == 正常 / false == 異常</returns>
        public static bool IsValidEntry(string sEntry, out int nResult)
        {
            return IsValidEntry(sEntry, 0, 255, out nResult);
        }

        /// <summary>
        /// 決められた範囲の入力か確認する
        /// </summary>
        /// <param name="sEntry">入力文字列</param>
        /// <param name="nMin">入力可能な最小値</param>
        /// <param name="nMax">入力可能な最大値</param>
        /// <param name="nResult">変換した結果</param>
        /// <returns>true == 正常 / false == 異常</returns>
        public static bool IsValidEntry(string sEntry, int nMin, int nMax, out int nResult)
        {
            if (false != int.TryParse(sEntry, out nResult))
            {
                if (nMin <= nResult && nResult <= nMax)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
