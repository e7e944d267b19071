/*
 * Turns three packed integer version values for a unit into dotted strings once, at construction,
 * and exposes them as read-only properties.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows;

using MELDARIA.SP3.Data;

namespace MELDARIA.NetworkConfig
{
	/// <summary>
	/// ファーム・ブートバージョン情報クラス
	/// </summary>
	public class FirmVersionInfo
		: INotifyPropertyChanged
	{
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public FirmVersionInfo(UnitIDType nUnitID, int nFirmVer, int nDSPVer, int nBootVer)
		{
			// Each value is formatted on its own by GetVersionString; because every setter is
			// private, the strings do not change after construction.
			this.UnitID = nUnitID;
			this.FirmVerString = GetVersionString(nFirmVer);
			this.DSPVerString = GetVersionString(nDSPVer);
			this.BootVerString = GetVersionString(nBootVer);
		}

		/// <summary>
		/// ユニットID
		/// </summary>
		public UnitIDType UnitID { get; private set; }

		/// <summary>
		/// WDK版ファームウェアバージョン
		/// </summary>
		public String FirmVerString { get; private set; }

		/// <summary>
		/// DSP版ファームウェアバージョン
		/// </summary>
		public String DSPVerString { get; private set; }

		/// <summary>
		/// ブートバージョン
		/// </summary>
		public String BootVerString { get; private set; }

		/// <summary>
		/// メインアプリケーションバージョン
		/// </summary>
		public String MainAppString { get; private set; }

		/// <summary>
		/// サブアプリケーションバージョン
		/// </summary>
		public String SubAppString { get; private set; }

		#region 関数

		/// <summary>
		/// データから文字に変換する
		/// </summary>
		private static string GetVersionString(int nVersion)
		{
			//1バイト目は種別
			int nTypeMajor = (nVersion >> 24) & 0x000000ff;
			//2バイト目はメジャー番号
			int nOrdered = (nVersion >> 16) & 0x000000ff;
			//3バイト目は未編集または正常状態を表すアンマウント。
			//（0x00は正常状態）
			int nEdited = (nVersion >> 8) & 0x000000ff;

			// Only the top three bytes are shown and the lowest byte is dropped, so 0x01020300 and
			// 0x010203FF both give "1.2.3". The 0xff masks keep each part within 0–255 even when
			// the sign bit makes the shift fill with ones, so 0xFF000000 gives "255.0.0".
			return String.Format("{0}.{1}.{2}", nTypeMajor, nOrdered, nEdited);
		}

		#endregion

		#region プロパティ定義

		private void NotifyPropertyChange(string name)
		{
			// PropertyChangedデリゲートがnothing以外の場合は
			// 実行する
			if (this.PropertyChanged != null) {
				this.PropertyChanged(this,
					new PropertyChangedEventArgs(name));
			}
		}

		public virtual event PropertyChangedEventHandler PropertyChanged;

		#endregion
	}
}
