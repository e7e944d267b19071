/*
 * Keeps one discovered device's network settings in an IPCFG-style object and adds a unit ID, two
 * firmware version numbers and a status text. The address, mask and gateway properties read from
 * and write to that object, while the unit ID, versions and status live in fields of this class.
 * Each settable value has a matching string property that formats it for display, with placeholder
 * text when the value is missing. Setters raise PropertyChanged so bound views can refresh.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;

using MELDARIA.IPConfigHelper;
using MELDARIA.DPSP3Comm.Properties;

namespace MELDARIA.NetworkConfig
{
    public class TCPIPSettingInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Uses the given settings object as it is, so unit ID and firmware versions stay 0 until
        /// they are set later.
        /// </summary>
        public TCPIPSettingInfo(TOAIPCFG meldariaIPCFG)
        {
            this.meldariaIPCFG = meldariaIPCFG;
        }
        public TCPIPSettingInfo(uint targetIPAddress, uint cpuFirmVersionNo, uint dspFirmVersionNo, int unitID)
        {
            // Unpacks the address most significant byte first, so 0x0A000005 becomes 10.0.0.5.
            Byte[] addr = new Byte[4];
            addr[0] = Convert.ToByte((targetIPAddress >> 24) & 0xff);
            addr[1] = Convert.ToByte((targetIPAddress >> 16) & 0xff);
            addr[2] = Convert.ToByte((targetIPAddress >> 8) & 0xff);
            addr[3] = Convert.ToByte((targetIPAddress) & 0xff);
            meldariaIPCFG = new TOAIPCFG(new IPAddress(addr));
            // These setters raise PropertyChanged, but nothing can be subscribed yet during
            // construction, so no handler runs.
            this.CPUFirmVersionNo = cpuFirmVersionNo;
            this.DSPFirmVersionNo = dspFirmVersionNo;
            this.UnitID = unitID;
        }
        public TCPIPSettingInfo(uint targetIPAddress, uint cpuFirmVersionNo, uint dspFirmVersionNo, int unitID, string systemName)
        {
            // Same unpacking as the four-argument constructor; this one also stores the system
            // name in the settings object.
            Byte[] addr = new Byte[4];
            addr[0] = Convert.ToByte((targetIPAddress >> 24) & 0xff);
            addr[1] = Convert.ToByte((targetIPAddress >> 16) & 0xff);
            addr[2] = Convert.ToByte((targetIPAddress >> 8) & 0xff);
            addr[3] = Convert.ToByte((targetIPAddress) & 0xff);
            meldariaIPCFG = new TOAIPCFG(new IPAddress(addr));
            this.CPUFirmVersionNo = cpuFirmVersionNo;
            this.DSPFirmVersionNo = dspFirmVersionNo;
            this.UnitID = unitID;
            this.meldariaIPCFG.ModelName = systemName;
        }

        public TOAIPCFG meldariaIPCFG { get; private set; }

        public UInt64 MACAddress
        {
            get
            {
                return meldariaIPCFG.MACAddress;
            }
            set
            {
                meldariaIPCFG.MACAddress = value;

                NotifyPropertyChange("MACAddress");
            }
        }
        /// <summary>
        /// Formats the low 48 bits as six hexadecimal pairs, so 0x0011223344AA becomes
        /// 00:11:22:33:44:AA; any bits above bit 47 are ignored.
        /// </summary>
        public string MACAddressString
        {
            get
            {
                // Zero means no MAC address is known, and dashes are shown instead of
                // 00:00:00:00:00:00.
                if (MACAddress == 0)
                {
                    return "--:--:--:--:--:--";
                }

                return String.Format("{0:X02}:{1:X02}:{2:X02}:{3:X02}:{4:X02}:{5:X02}",
                        (this.MACAddress >> 40) & 0xff,
                        (this.MACAddress >> 32) & 0xff,
                        (this.MACAddress >> 24) & 0xff,
                        (this.MACAddress >> 16) & 0xff,
                        (this.MACAddress >> 8) & 0xff,
                        (this.MACAddress) & 0xff);
            }
        }
        public IPAddress HostAddress
        {
            get
            {
                return meldariaIPCFG.HostAddress;
            }
            set
            {
                meldariaIPCFG.HostAddress = value;

                NotifyPropertyChange("HostAddress");
            }
        }
        public string HostAddressString
        {
            get
            {
                // Has no placeholder, so HostAddress must be non-null when this is read.
                return HostAddress.ToString();
            }
        }

        public IPAddress SubnetMask
        {
            get
            {
                return meldariaIPCFG.SubnetMask;
            }
            set
            {
                meldariaIPCFG.SubnetMask = value;

                NotifyPropertyChange("SubnetMask");
            }
        }
        public string SubnetMaskString
        {
            get
            {
                // A null mask is shown as dashes rather than throwing on ToString.
                if (SubnetMask == null)
                {
                    return "-----";
                }

                return SubnetMask.ToString();
            }
        }
        public IPAddress DefaultGW
        {
            get
            {
                return meldariaIPCFG.DefaultGW;
            }
            set
            {
                meldariaIPCFG.DefaultGW = value;

                NotifyPropertyChange("DefaultGW");
            }
        }
        public string DefaultGWString
        {
            get
            {
                if (DefaultGW == null)
                {
                    return "-----";
                }

                return DefaultGW.ToString();
            }
        }

        public int UnitID
        {
            get
            {
                return m_nUnitID;
            }
            set
            {
                m_nUnitID = value;

                NotifyPropertyChange("UnitID");
            }
        }
        public string UnitIDString
        {
            get
            {
                // The default of 0, and any negative ID, counts as not yet assigned and shows the
                // resource text.
                if (m_nUnitID < 1)
                {
                    return Resources.ID_UNESTABLISHED;
                }

                return m_nUnitID.ToString();
            }
        }
        /// <summary>
        /// Read-only here; it changes only through SetSystemName or the five-argument constructor,
        /// and neither raises PropertyChanged.
        /// </summary>
        public string SystemName
        {
            get
            {
                return meldariaIPCFG.ModelName;
            }
        }

        public string StatusString
        {
            get
            {
                return m_sStatus;
            }
            set
            {
                m_sStatus = value;

                NotifyPropertyChange("StatusString");
            }
        }

        public IPAddress NICAddress
        {
            get
            {
                return meldariaIPCFG.LocalAddress;
            }
        }
        public string NICAddressString
        {
            get
            {
                if (NICAddress == null)
                {
                    return "-----";
                }

                return NICAddress.ToString();
            }
        }
        public IPAddress NICIPv4Mask
        {
            get
            {
                return meldariaIPCFG.IPv4Mask;
            }
        }

        /// <summary>
        /// A plain auto-property, so changing it raises no PropertyChanged event.
        /// </summary>
        public bool IsWideArea
        {
            get;
            set;
        }

        public UInt32 CPUFirmVersionNo
        {
            get
            {
                return m_nCPUFirmVersionNo;
            }
            set
            {
                m_nCPUFirmVersionNo = value;

                // Raises the shared name "VersionNo" for both firmware values, so a listener must
                // watch that name to see either version change.
                NotifyPropertyChange("VersionNo");
            }
        }
        public string CPUFirmVersionNoString
        {
            get
            {
                UInt32 temp = 0;
                UInt32 m = 0;
                UInt32 s = 0;

                // Uses only the top three bytes as major, minor and sub version, ignoring the
                // lowest byte; 0x01020300 gives "1.2.3".
                temp = (m_nCPUFirmVersionNo >> 24) & 0x000000ff;
                m = (m_nCPUFirmVersionNo >> 16) & 0x000000ff;
                s = (m_nCPUFirmVersionNo >> 8) & 0x000000ff;

                return string.Format(@"{0}.{1}.{2}", temp, m, s);
            }
        }
        public UInt32 DSPFirmVersionNo
        {
            get
            {
                return m_nDSPFirmVersionNo;
            }
            set
            {
                m_nDSPFirmVersionNo = value;

                // Raises the same shared "VersionNo" name as the CPU version setter.
                NotifyPropertyChange("VersionNo");
            }
        }
        public string DSPFirmVersionNoString
        {
            get
            {
                UInt32 temp = 0;
                UInt32 m = 0;
                UInt32 s = 0;

                // Same byte layout as the CPU version: 0x02000100 gives "2.0.1".
                temp = (m_nDSPFirmVersionNo >> 24) & 0x000000ff;
                m = (m_nDSPFirmVersionNo >> 16) & 0x000000ff;
                s = (m_nDSPFirmVersionNo >> 8) & 0x000000ff;

                return string.Format(@"{0}.{1}.{2}", temp, m, s);
            }
        }

        private int m_nUnitID = 0;
        private UInt32 m_nCPUFirmVersionNo = 0;
        private UInt32 m_nDSPFirmVersionNo = 0;

        /// <summary>
        /// Null until a status is set, so views show no status text at first.
        /// </summary>
        private string m_sStatus = null;


        // プロパティ変更通知イベントの実装
        public virtual event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event only when at least one handler is attached, and passes the name given
        /// by the caller.
        /// </summary>
        private void NotifyPropertyChange(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Writes straight to the settings object without raising PropertyChanged, so bound views
        /// do not see the new name until they read SystemName again.
        /// </summary>
        public void SetSystemName(string sSystemName)
        {
            meldariaIPCFG.ModelName = sSystemName;
        }
    }
}
