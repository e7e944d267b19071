/*
 * Holds one device's IP configuration and converts between it and the byte layout exchanged with
 * the device. One constructor decodes a received buffer at fixed offsets, one copies an existing
 * instance, and one sets only the host address and leaves the other fields unset.
 * CreateWritePacket writes the writable subset back into a 93-byte packet, with the MAC and port
 * in big-endian order, so those fields round-trip with the decoding constructor. The DefaultGW
 * getter checks the stored gateway against SubnetMask, and both the copy constructor and
 * CreateWritePacket see that checked value rather than the raw one.
 */
using System;
using System.Net;

using MELDARIA.WPFHelper;

namespace MELDARIA.IPConfigHelper
{
    /// <summary>
    /// IP設定で使用するクラス
    /// </summary>
    public class TOAIPCFG
    {
        /// <summary>
        /// コピーコンストラクタ
        /// </summary>
        /// <param name="org">コピー元のTOAIPCFG</param>
        public
            TOAIPCFG(TOAIPCFG org)
        {
            LocalAddress = org.LocalAddress;
            IPv4Mask = org.IPv4Mask;
            WriteProtected = org.WriteProtected;

            MACAddress = org.MACAddress;
            DHCPMode = org.DHCPMode;
            HostAddress = org.HostAddress;
            SubnetMask = org.SubnetMask;
            DefaultGW = org.DefaultGW;

            DNSEnabled = org.DNSEnabled;
            DNSPri = org.DNSPri;
            DNSSec = org.DNSSec;

            WEBPort = org.WEBPort;
            ModelName = org.ModelName;
            Name = org.Name;
            SystemName = org.SystemName;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="ipaLocal">送信元</param>
        /// <param name="ipaIPv4Mask">IPv4マスク</param>
        /// <param name="aryBuffer">送受信Buffer</param>
        public
            TOAIPCFG(IPAddress ipaLocal, IPAddress ipaIPv4Mask, byte[] aryBuffer)
        {
            // An out-of-range index or copy on a short buffer is logged and rethrown with the
            // received-data-incorrect message; the buffer needs at least 134 bytes, through the
            // end of the system name at offset 133.
            try
            {
                LocalAddress = ipaLocal;
                IPv4Mask = ipaIPv4Mask;
                // Byte 7 is a flag, and any non-zero value means write-protected.
                WriteProtected = (aryBuffer[7] != (byte)0) ? true : false;

                byte[] aryMACAddress = new byte[8];
                // The 6 MAC bytes from offsets 8 to 13 land in positions 2 to 7, leaving the top
                // two bytes zero; read as big-endian, 00:11:22:33:44:55 gives 0x001122334455.
                System.Array.Copy(aryBuffer, 8, aryMACAddress, 2, 6);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(aryMACAddress);
                }
                MACAddress = BitConverter.ToUInt64(aryMACAddress, 0);

                byte bDHCPMode = aryBuffer[14];
                // Byte 14 selects the DHCP mode; values above 3 fall back to DHCP_UNSUP, the same
                // as 0.
                switch (bDHCPMode)
                {
                    case (byte)0:
                        DHCPMode = DHCPMODE.DHCP_UNSUP;
                        break;

                    case (byte)1:
                        DHCPMode = DHCPMODE.DHCP_OFF;
                        break;

                    case (byte)2:
                        DHCPMode = DHCPMODE.DHCP_ON_1;
                        break;

                    case (byte)3:
                        DHCPMode = DHCPMODE.DHCP_ON_2;
                        break;

                    default:
                        DHCPMode = DHCPMODE.DHCP_UNSUP;
                        break;
                }

                // One 4-byte array is refilled for each address: host at 15 to 18, mask at 19 to
                // 22, gateway at 23 to 26, primary DNS at 28 to 31 and secondary DNS at 32 to 35.
                byte[] aryIPAddress = new byte[4];
                System.Array.Copy(aryBuffer, 15, aryIPAddress, 0, 4);
                HostAddress = new IPAddress(aryIPAddress);

                System.Array.Copy(aryBuffer, 19, aryIPAddress, 0, 4);
                SubnetMask = new IPAddress(aryIPAddress);

                System.Array.Copy(aryBuffer, 23, aryIPAddress, 0, 4);
                DefaultGW = new IPAddress(aryIPAddress);

                // Byte 27 is the DNS flag, where non-zero means enabled.
                DNSEnabled = (aryBuffer[27] != (byte)0) ? true : false;
                System.Array.Copy(aryBuffer, 28, aryIPAddress, 0, 4);
                DNSPri = new IPAddress(aryIPAddress);

                System.Array.Copy(aryBuffer, 32, aryIPAddress, 0, 4);
                DNSSec = new IPAddress(aryIPAddress);

                if (BitConverter.IsLittleEndian)
                {
                    // This reverses bytes 36 and 37 inside the caller's buffer, so the port is
                    // read big-endian but aryBuffer itself is left changed.
                    Array.Reverse(aryBuffer, 36, 2);
                }
                WEBPort = BitConverter.ToUInt16(aryBuffer, 36);

                // Three 32-byte UTF-8 fields start at 38, 70 and 102, and their trailing NUL
                // padding is stripped.
                ModelName = System.Text.Encoding.UTF8.GetString(aryBuffer, 38, 32).TrimEnd('\0');
                Name = System.Text.Encoding.UTF8.GetString(aryBuffer, 70, 32).TrimEnd('\0');
                SystemName = System.Text.Encoding.UTF8.GetString(aryBuffer, 102, 32).TrimEnd('\0');
            }
            catch (Exception ex)
            {
                LoggingHelper.ErrorLog(ex);
                throw new Exception(DPSP3Comm.Properties.Resources.MES_RECEIVEDDATA_INCORRECT + "\n");
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="argIPHostAddress">IPアドレス</param>
        public TOAIPCFG(IPAddress argIPHostAddress)
        {
            // Only HostAddress is set; with SubnetMask null, DefaultGW reads as null, and
            // CreateWritePacket needs the other addresses to be set first.
            HostAddress = argIPHostAddress;
        }

        /// <summary>
        /// ローカルPCのIPアドレスを取得する
        /// </summary>
        public IPAddress LocalAddress { get; private set; }

        /// <summary>
        /// IPv4マスク
        /// </summary>
        public IPAddress IPv4Mask { get; private set; }

        /// <summary>
        /// スイッチ設定情報
        /// </summary>
        public bool WriteProtected { get; private set; }

        /// <summary>
        /// MACアドレスを取得する
        /// 引数あり：MACアドレスを設定する
        /// </summary>
        public ulong MACAddress { get; set; }

        /// <summary>
        /// DHCPモードを取得する
        /// </summary>
        public DHCPMODE DHCPMode { get; private set; }

        /// <summary>
        /// ホストのIPアドレスを取得する
        /// 引数あり：ホストのアドレスを設定する
        /// </summary>
        public IPAddress HostAddress { get; set; }

        /// <summary>
        /// サブネットマスクを取得する
        /// 引数あり：サブネットマスクを設定する
        /// </summary>
        public IPAddress SubnetMask { get; set; }

        /// <summary>
        /// デフォルトゲートウェイを取得する
        /// 引数あり：デフォルトゲートウェイを設定する
        /// </summary>
        public IPAddress DefaultGW
        {
            get
            {
                // Without a mask the gateway cannot be checked, so null is returned whatever value
                // was stored.
                if (null == SubnetMask)
                {
                    return null;
                }

                byte[] byMask = SubnetMask.GetAddressBytes();
                uint uMask = BitConverter.ToUInt32(byMask, 0);
                byte[] byGW = m_ipaDefaultGW.GetAddressBytes();
                uint uGW = BitConverter.ToUInt32(byGW, 0);

                if (0 == (uGW & ~uMask))
                {
                    byte[] byIPGW = new byte[4] { 0, 0, 0, 0 };
                    return new IPAddress(byIPGW);
                }

                return m_ipaDefaultGW;
            }
            set
            {
                m_ipaDefaultGW = value;
            }
        }
        /// <summary>
        /// The raw gateway as it was set; only the DefaultGW getter applies the mask check.
        /// </summary>
        IPAddress m_ipaDefaultGW;

        /// <summary>
        /// DNS設定情報
        /// </summary>
        public bool DNSEnabled { get; private set; }

        /// <summary>
        /// プライマリDNSアドレス
        /// </summary>
        public IPAddress DNSPri { get; private set; }

        /// <summary>
        /// セカンダリDNSアドレス
        /// </summary>
        public IPAddress DNSSec { get; private set; }

        /// <summary>
        /// WEBポート番号
        /// </summary>
        public ushort WEBPort { get; private set; }

        /// <summary>
        /// モデル名
        /// </summary>
        public string ModelName { get; set; }

        /// <summary>
        /// 本体名
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// SS名
        /// </summary>
        public string SystemName { get; private set; }

        // -- public関数
        /// <summary>
        /// 書込みパケットを生成する。
        /// </summary>
        /// <returns>パケット</returns>
        public byte[] CreateWritePacket()
        {
            // The 93 bytes hold the MAC at 0 to 5, DHCP mode at 6, host at 7 to 10, mask at 11 to
            // 14, gateway at 15 to 18, DNS at 19 to 26, web port at 27 to 28, Name at 29 to 60 and
            // SystemName at 61 to 92; ModelName, WriteProtected and DNSEnabled are not written.
            const int PACKET_LENGTH = 5 + 88;
            byte[] aryPacket = new byte[PACKET_LENGTH];

            byte[] aryMACAddress = BitConverter.GetBytes(MACAddress);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(aryMACAddress);
            }
            // Bytes 2 to 7 of the big-endian ulong are the 6 MAC bytes, which reverses what the
            // decoding constructor does.
            System.Array.Copy(aryMACAddress, 2, aryPacket, 0, 6);

            aryPacket[6] = Convert.ToByte(DHCPMode);

            System.Array.Copy(HostAddress.GetAddressBytes(), 0, aryPacket, 7, 4);
            System.Array.Copy(SubnetMask.GetAddressBytes(), 0, aryPacket, 11, 4);
            // The gateway goes through the getter, so a gateway without host bits is sent as
            // 0.0.0.0.
            System.Array.Copy(DefaultGW.GetAddressBytes(), 0, aryPacket, 15, 4);
            System.Array.Copy(DNSPri.GetAddressBytes(), 0, aryPacket, 19, 4);
            System.Array.Copy(DNSSec.GetAddressBytes(), 0, aryPacket, 23, 4);

            byte[] aryWEBPort = BitConverter.GetBytes(WEBPort);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(aryWEBPort);
            }
            System.Array.Copy(aryWEBPort, 0, aryPacket, 27, 2);

            // Bytes after each name stay zero as padding. Each name must encode to at most 32
            // UTF-8 bytes to fit its slot, and a longer SystemName makes Array.Copy throw.
            byte[] aryName = System.Text.Encoding.UTF8.GetBytes(Name);
            System.Array.Copy(aryName, 0, aryPacket, 29, aryName.Length);
            byte[] arySystemName = System.Text.Encoding.UTF8.GetBytes(SystemName);
            System.Array.Copy(arySystemName, 0, aryPacket, 61, arySystemName.Length);

            return aryPacket;
        }
    }
}
