/*
 * Holds the state of one link from the local unit to a remote unit and exposes each value twice,
 * as the raw value and as display text. Every setter stores its field and then raises
 * PropertyChanged for both the raw property and its string twin, so bound text redraws whenever
 * the value changes. The constructor sets the starting state, and later updates go through the
 * same setters. Status text comes from a static table that is filled once, when the type is first
 * used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;

using MELDARIA.DPSP3Comm;
using MELDARIA.SP3.Data;

namespace MELDARIA.NetworkConfig
{
	/// <summary>
	/// コンボボックスにバインドするクラス
	/// </summary>
	public class ConnectingCommInfo : INotifyPropertyChanged
	{
		private UnitIDType m_nLocalID;
		private ConnectingCommStatus m_ccs;
		private IPAddress m_ipaTarget;
		private Int32 m_nRemoteID;
		private UInt32 m_nVersion;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="nUnitID">自ユニットのユニットID</param>
		/// <param name="ipaTarget">通信相手のIPアドレス</param>
		public ConnectingCommInfo(UnitIDType nUnitID, IPAddress ipaTarget)
		{
			// The address decides the status before it is stored: a null address starts as
			// UndefIP, and any other address starts as Searching.
			LocalID = nUnitID;
			if (ipaTarget != null)
			{
				Status = ConnectingCommStatus.Searching;
			}
			else
			{
				Status = ConnectingCommStatus.UndefIP;
			}
			// -1 and 0 are the "not yet known" values, which RemoteIDString and VersionString show
			// as "-----".
			RemoteID = -1;
			Version = 0;
			TargetIPAddress = ipaTarget;
		}

		/// <summary>
		/// 自IDの数値
		/// </summary>
		public UnitIDType LocalID
		{
			get
			{
				return m_nLocalID;
			}
			set
			{
				m_nLocalID = value;
				NotifyPropertyChange("LocalID");
				NotifyPropertyChange("LocalIDString");
			}
		}

		/// <summary>
		/// 文字列にした自IDの数値
		/// </summary>
		public string LocalIDString
		{
			get
			{
				return m_nLocalID.ToString();
			}
		}

		/// <summary>
		/// ステータスを示す列挙値
		/// </summary>
		public ConnectingCommStatus Status
		{
			get
			{
				return m_ccs;
			}
			set
			{
				m_ccs = value;
				NotifyPropertyChange("Status");
				NotifyPropertyChange("StatusString");
			}
		}

		/// <summary>
		/// 文字列にしたステータス
		/// </summary>
		public string StatusString
		{
			get
			{
				// Every status value that is assigned must have an entry in tbStatusString,
				// because the Dictionary indexer throws KeyNotFoundException for a missing key.
				return tbStatusString[m_ccs];
			}
		}

		/// <summary>
		/// 相手IDの数値
		/// </summary>
		public Int32 RemoteID
		{
			get
			{
				return m_nRemoteID;
			}
			set
			{
				m_nRemoteID = value;
				NotifyPropertyChange("RemoteID");
				NotifyPropertyChange("RemoteIDString");
			}
		}

		/// <summary>
		/// 文字列にした相手IDの数値
		/// </summary>
		public string RemoteIDString
		{
			get
			{
				if (m_nRemoteID == -1)
				{
					return "-----";
				}
				return "ID" + m_nRemoteID.ToString();
			}
		}

		/// <summary>
		/// バージョン数値
		/// </summary>
		public UInt32 Version
		{
			get
			{
				return m_nVersion;
			}
			set
			{
				m_nVersion = value;
				NotifyPropertyChange("Version");
				NotifyPropertyChange("VersionString");
			}
		}

		/// <summary>
		/// 文字列にしたバージョン数値
		/// </summary>
		public string VersionString
		{
			get
			{
				if (m_nVersion == 0)
				{
					return "-----";
				}
				// Only the low four bits of each of the top three bytes are shown, and the lowest
				// byte is ignored; for example, 0x01020300 gives "1.2.3", and a nibble of 0xC
				// prints as "12".
				return string.Format(
					@"{0:D1}.{1:D1}.{2:D1}",
					(m_nVersion >> 24) & 0xF,
					(m_nVersion >> 16) & 0xF,
					(m_nVersion >> 8) & 0xF
					);
			}
		}

		/// <summary>
		/// 相手IPアドレス
		/// </summary>
		public IPAddress TargetIPAddress
		{
			get
			{
				return m_ipaTarget;
			}
			set
			{
				m_ipaTarget = value;
				NotifyPropertyChange("TargetIPAddress");
				NotifyPropertyChange("TargetIPAddressString");
			}
		}

		/// <summary>
		/// 文字列にした相手IPアドレス
		/// </summary>
		public string TargetIPAddressString
		{
			get
			{
				if (TargetIPAddress == null)
				{
					return DPSP3Comm.Properties.Resources.IP_UNESTABLISHED;
				}
				return TargetIPAddress.ToString();
			}
		}

		private void NotifyPropertyChange(string name)
		{
			// With no subscribers the event field is null, so this check avoids a
			// NullReferenceException.
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		#region INotifyPropertyChanged メンバ

		public virtual event PropertyChangedEventHandler PropertyChanged;

		#endregion

		private static readonly Dictionary<ConnectingCommStatus, string> tbStatusString;

		static ConnectingCommInfo()
		{
			// The resource strings are copied in once, so the table keeps the text that was read
			// when the type was initialised.
			tbStatusString = new Dictionary<ConnectingCommStatus, string>();
			tbStatusString[ConnectingCommStatus.Searching] = DPSP3Comm.Properties.Resources.MES_CHECKINGCONNECT;
			tbStatusString[ConnectingCommStatus.OK] = DPSP3Comm.Properties.Resources.OK;
			tbStatusString[ConnectingCommStatus.NotFound] = DPSP3Comm.Properties.Resources.MES_NOTFOUND;
			tbStatusString[ConnectingCommStatus.DiffID] = DPSP3Comm.Properties.Resources.MES_INVALID_ID;
			tbStatusString[ConnectingCommStatus.UndefIP] = DPSP3Comm.Properties.Resources.IP_MES_UNESTABLISHED;
			tbStatusString[ConnectingCommStatus.OlderVersion] = DPSP3Comm.Properties.Resources.IP_MES_OLDVERSION;
		}
	}
}
