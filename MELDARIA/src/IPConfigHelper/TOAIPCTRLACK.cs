/*
 * Represents a control exchange with a device identified by its MAC address. One constructor
 * prepares a request from a command and a MAC, with the status defaulting to CSFORBIDDEN, and the
 * other decodes the device's reply. CreateCtrlPacket encodes the request as a command byte
 * followed by the 6 MAC bytes in big-endian order, and GetStatus returns the decoded or default
 * status.
 */
using System;
using MELDARIA.WPFHelper;

namespace MELDARIA.IPConfigHelper
{
    /// <summary>
    /// パケット制御で使用するクラス
    /// </summary>
    public class TOAIPCTRLACK
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="nCommand">コマンド</param>
        /// <param name="nMACAddress">MACアドレス</param>
        public TOAIPCTRLACK(CTRLCMD nCommand, ulong nMACAddress)
        {
            Command = nCommand;
            MACAddress = nMACAddress;
            m_nStatus = CTRLSTATUS.CSFORBIDDEN;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="aryBuffer">送受信Buffer</param>
        public TOAIPCTRLACK(byte[] aryBuffer)
        {
            try
            {
                // Byte 7 is the command; unknown values are read as CC_RESET.
                switch ((CTRLCMD)aryBuffer[7])
                {
                    case CTRLCMD.CC_RESET:
                        Command = CTRLCMD.CC_RESET;
                        break;

                    case CTRLCMD.CC_TEST_START:
                        Command = CTRLCMD.CC_TEST_START;
                        break;

                    case CTRLCMD.CC_TEST_STOP:
                        Command = CTRLCMD.CC_TEST_STOP;
                        break;

                    default:
                        Command = CTRLCMD.CC_RESET;
                        break;
                }

                // A buffer of exactly 8 bytes carries no status or MAC, so MACAddress stays 0; a
                // longer buffer needs at least 15 bytes, or Array.Copy fails and the catch
                // rethrows.
                if (aryBuffer.Length > 8)
                {
                    // Byte 8 is the status; anything other than CSOK counts as CSFORBIDDEN.
                    switch ((CTRLSTATUS)aryBuffer[8])
                    {
                        case CTRLSTATUS.CSOK:
                            m_nStatus = CTRLSTATUS.CSOK;
                            break;

                        case CTRLSTATUS.CSFORBIDDEN:
                            m_nStatus = CTRLSTATUS.CSFORBIDDEN;
                            break;

                        default:
                            m_nStatus = CTRLSTATUS.CSFORBIDDEN;
                            break;
                    }

                    byte[] aryMACAddress = new byte[8];
                    // MAC bytes 9 to 14 fill positions 2 to 7 and are read big-endian, matching
                    // the layout CreateCtrlPacket writes.
                    Array.Copy(aryBuffer, 9, aryMACAddress, 2, 6);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(aryMACAddress);
                    }
                    MACAddress = BitConverter.ToUInt64(aryMACAddress, 0);
                }
                else
                {
                    // データ無しの場合は無条件でOK扱い
                    m_nStatus = CTRLSTATUS.CSOK;
                }
            }
            catch (Exception ex)
            {
                // Buffers shorter than 8 bytes also end up here and are logged and rethrown with
                // the received-data-incorrect message.
                LoggingHelper.ErrorLog(ex);
                throw new Exception(DPSP3Comm.Properties.Resources.MES_RECEIVEDDATA_INCORRECT + "\n");
            }
        }

        /// <summary>
        /// コマンド
        /// </summary>
        public CTRLCMD Command { get; set; }

        /// <summary>
        /// MACアドレス
        /// </summary>
        public ulong MACAddress { get; set; }

        // -- public関数
        /// <summary>
        /// 制御パケットを生成する。
        /// </summary>
        /// <returns>パケット</returns>
        public byte[] CreateCtrlPacket()
        {
            // The 7 bytes hold the command at 0 and the MAC at 1 to 6.
            const int PACKET_LENGTH = 1 + 6;
            byte[] aryControlPacket = new byte[PACKET_LENGTH];

            aryControlPacket[0] = Convert.ToByte(Command);

            byte[] aryMACAddress = BitConverter.GetBytes(MACAddress);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(aryMACAddress);
            }
            Array.Copy(aryMACAddress, 2, aryControlPacket, 1, 6);

            return aryControlPacket;
        }

        /// <summary>
        /// 応答を取得する。
        /// </summary>
        /// <returns>応答</returns>
        public CTRLSTATUS GetStatus()
        {
            return m_nStatus;
        }

        // -- private変数
        private CTRLSTATUS m_nStatus;
    }
}
