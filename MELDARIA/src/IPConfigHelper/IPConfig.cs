/*
 * Runs one request and response exchange per call with devices over UDP broadcast. A static
 * Search, Write or Ctrl creates a private instance bound to the chosen local IPv4 address, sends
 * one broadcast packet to port 35286 and waits for replies on the same socket. Every packet has
 * the same layout: a 4-byte big-endian identifier, a 2-byte big-endian version, a command byte at
 * offset 6, an optional payload from offset 7, and a trailing 2-byte value derived from the local
 * address and the bytes before it. OnReceive matches replies by identifier, response byte and
 * exact length, and posts the parsed result to the callback through the dispatcher captured at
 * call time. A single timer ends the exchange by posting null to whichever callback is set, after
 * which the socket and timer are released; the static interface helpers list usable local IPv4
 * addresses and find the mask and gateway that go with one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Threading;

using MELDARIA.WPFHelper;
using MELDARIA.DPSP3Comm;

namespace MELDARIA.IPConfigHelper
{
	/// <summary>
	/// IPアドレスコンフィグ用クラス
	/// </summary>
	public class IPConfig
		: IDisposable
	{
		#region クラス定数

		/// <summary>ターゲットポート番号</summary>
		private static readonly UInt16 g_nTargetPortNo = 35286;

		/// <summary>
		/// コマンド識別子
		/// </summary>
		private static readonly UInt32 g_nCmdIdentifer = 0x9f38a581;

		/// <summary>
		/// バージョン
		/// </summary>
		private static readonly UInt16 g_nVersionNo = 0x0100;

		/// <summary>
		/// コマンド検索用
		/// </summary>
		private static readonly byte g_bCmndSearch = 0x90;

		/// <summary>
		/// コマンド書込用
		/// </summary>
		private static readonly byte g_bCmndWrite = 0xA0;

		/// <summary>
		/// コマンド制御用
		/// </summary>
		private static readonly byte g_bCmndCtrl = 0xB0;

		/// <summary>
		/// コマンドレスポンス検索用
		/// </summary>
		private static readonly byte g_bRespSearch = 0x91;

		/// <summary>
		/// コマンドレスポンス書込用
		/// </summary>
		private static readonly byte g_bRespWrite = 0xA1;

		/// <summary>
		/// コマンドレスポンス制御用
		/// </summary>
		private static readonly byte g_bRespCtrl = 0xB1;

		/// <summary>
		/// Tx(送信)パケット長：検索用
		/// </summary>
		private static readonly int g_nTxSearchLen = 9;
		
		/// <summary>
		/// Tx(送信)パケット長：書込用
		/// </summary>
		private static readonly int g_bTxWriteLen = 102;

		/// <summary>
		/// Tx(送信)パケット長：制御用
		/// </summary>
		private static readonly int g_bTxCtrlLen = 16;

		/// <summary>
		/// Rx(受信)パケット長：検索用
		/// </summary>
		private static readonly int g_nRxSearchLen = 134;

		/// <summary>
		/// Rx(受信)パケット長：書込用
		/// </summary>
		private static readonly int g_bRxWriteLen = 14;

		/// <summary>
		/// Rx(受信)パケット長：制御用
		/// </summary>
		private static readonly int g_bRxCtrlLen = 15;

		/// <summary>
		/// 第1回ブロードキャスト受信待ちタイムアウト
		/// </summary>
		private static readonly int g_nTimeout1 = 5000;

		/// <summary>
		/// 第2回ブロードキャスト受信待ちタイムアウト
		/// </summary>
		private static readonly int g_nTimeout2 = 5000;

		#endregion

		#region クラス変数

		/// <summary>ソケットインスタンス</summary>
		private Socket m_sock = null;

		/// <summary>受信時リターンエンドポイント</summary>
		private IPEndPoint m_ipRxEndPoint;

		/// <summary>コールバック先のディスパッチャ</summary>
		private Dispatcher m_dspResultCallback;

		/// <summary>検索結果受信時コールバック</summary>
		private Action<TOAIPCFG> m_dlgResultSearch;

		/// <summary>書込結果受信時コールバック</summary>
		private Action<TOAIPWRIACK> m_dlgResultWrite;

		/// <summary>制御結果受信時コールバック</summary>
		private Action<TOAIPCTRLACK> m_dlgResultCtrl;

		/// <summary>受信タイムアウト時動作タイマ</summary>
		private TimerHelper m_thTimeout;

		#endregion

		#region パブリック関数

		/// <summary>
		/// (非同期)探索
		/// </summary>
		/// <param name="ipNIC">送信時IPアドレス情報</param>
		/// <param name="dlgResultCallback">コールバック関数</param>
		public static void Search(IPAddress ipNIC, Action<TOAIPCFG> dlgResultCallback)
		{
			// Declared outside the try so the catch can dispose a partly built instance; if the
			// constructor itself throws, this stays null and the constructor has already released
			// what it created.
			IPConfig Instance = null;

			// If building or sending fails, the callback still receives null through the
			// dispatcher, so a caller waiting for the null that marks the end of a search is not
			// left waiting.
			try {
				//インスタンス生成
				Instance = new IPConfig(ipNIC);
				// Replies and the timeout's null are all posted through this dispatcher, so the
				// callback does not run on the socket's completion thread.
				Instance.m_dspResultCallback = CommonDispatcher.GetDispatcher();
				// Only the search delegate is set on this instance, which is how OnTimeout knows
				// which callback receives null.
				Instance.m_dlgResultSearch = dlgResultCallback;

				//送信パケットを生成
				byte[] aryTx = CreateQueryPacket(ipNIC);

				//送信先エンドポイントを生成
				byte[] aryTargetIP = GetTargetAddress();
				// By default the limited broadcast to every host on the segment (the profile's
				// IPConfig/TargetAddress can name another address); the socket is bound to ipNIC,
				// so any device that answers replies to that socket's port.
				IPEndPoint ipTx = new IPEndPoint(new IPAddress(aryTargetIP), (int)g_nTargetPortNo);

				//送信
				Instance.m_thTimeout.Start(MessageID.ID_FIRST, g_nTimeout1);
				// The timer is started before sending, so a reply that arrives at once finds it
				// running; for a search, each valid reply starts it again, so collection stops
				// only after g_nTimeout2 milliseconds without a valid reply.
				Instance.m_sock.SendTo(aryTx, ipTx);
			}
			catch (Exception ex) {
				//ディスパッチャにnullを入れて呼び出して終了
				CommonDispatcher.GetDispatcher().BeginInvoke(
					DispatcherPriority.Normal,
					dlgResultCallback,
					null);

				//解放
				if (Instance != null) Instance.Dispose();

				//ロギング
				LoggingHelper.ErrorLog(ex);
			}
		}

		/// <summary>
		/// (非同期)書込み
		/// </summary>
		/// <param name="ipNIC">送信時IPアドレス情報</param>
		/// <param name="cfg">書込みコンフィグ情報</param>
		/// <param name="dlgResultCallback">コールバック関数</param>
		public static void Write(IPAddress ipNIC, TOAIPCFG cfg, Action<TOAIPWRIACK> dlgResultCallback)
		{
			// Same flow as Search, but the payload comes from cfg and the exchange ends at the
			// first matching write acknowledgement.
			IPConfig Instance = null;

			try {
				//インスタンス生成
				Instance = new IPConfig(ipNIC);
				Instance.m_dspResultCallback = CommonDispatcher.GetDispatcher();
				// Only the write delegate is set, so OnTimeout posts null to it when no
				// acknowledgement arrives in time.
				Instance.m_dlgResultWrite = dlgResultCallback;

				//送信パケットを生成
				byte[] aryTx = CreateWritePacket(cfg);

				//送信先エンドポイントを生成
				byte[] aryTargetIP = GetTargetAddress();
				IPEndPoint ipTx = new IPEndPoint(new IPAddress(aryTargetIP), (int)g_nTargetPortNo);

				//送信
				Instance.m_thTimeout.Start(MessageID.ID_FIRST, g_nTimeout1);
				// No reference is returned to the caller; the exchange ends only through
				// OnReceive, OnTimeout or an exception, and each of these calls DeleteResource;
				// as in Search, a failure here posts null to the callback.
				Instance.m_sock.SendTo(aryTx, ipTx);
			}
			catch (Exception ex) {
				//ディスパッチャにnullを入れて呼び出して終了
				CommonDispatcher.GetDispatcher().BeginInvoke(
					DispatcherPriority.Normal,
					dlgResultCallback,
					null);

				//解放
				if (Instance != null) Instance.Dispose();

				//ロギング
				LoggingHelper.ErrorLog(ex);
			}
		}

		/// <summary>
		/// (非同期)制御
		/// </summary>
		/// <param name="ipNIC">送信時IPアドレス情報</param>
		/// <param name="ctrl">制御情報</param>
		/// <param name="dlgResultCallback">コールバック関数</param>
		public static void Ctrl(IPAddress ipNIC, TOAIPCTRLACK ctrl, Action<TOAIPCTRLACK> dlgResultCallback)
		{
			// Same flow as Write, except that the check value is computed from ipNIC and the reply
			// is parsed into the same type as the ctrl argument.
			IPConfig Instance = null;

			try {
				//インスタンス生成
				Instance = new IPConfig(ipNIC);
				Instance.m_dspResultCallback = CommonDispatcher.GetDispatcher();
				Instance.m_dlgResultCtrl = dlgResultCallback;

				//送信パケットを生成
				byte[] aryTx = CreateCtrlPacket(ipNIC, ctrl);

				//送信先エンドポイントを生成
				byte[] aryTargetIP = GetTargetAddress();
				IPEndPoint ipTx = new IPEndPoint(new IPAddress(aryTargetIP), (int)g_nTargetPortNo);

				//送信
				Instance.m_thTimeout.Start(MessageID.ID_FIRST, g_nTimeout1);
				Instance.m_sock.SendTo(aryTx, ipTx);
			}
			catch (Exception ex) {
				//ディスパッチャにnullを入れて呼び出して終了
				CommonDispatcher.GetDispatcher().BeginInvoke(
					DispatcherPriority.Normal,
					dlgResultCallback,
					null);

				//解放
				if (Instance != null) Instance.Dispose();

				//ロギング
				LoggingHelper.ErrorLog(ex);
			}
		}

		#region ネットワーク関連

		/// <summary>
		/// 送信可能なネットワークインターフェース一覧を取得
		/// </summary>
		/// <returns>ネットワークインターフェースのリスト</returns>
		private static NetworkInterface[] GetTargetNetworkInterfaces()
		{
			//NIC取得条件
			Predicate<NetworkInterface> Interfacepredicate = delegate(NetworkInterface netIntf) {
				NetworkInterfaceType type = netIntf.NetworkInterfaceType;
				// Only Ethernet and Wi-Fi adapters qualify, which drops loopback, tunnel and PPP
				// interfaces from every helper below.
				if ((type == NetworkInterfaceType.Ethernet ||			//無線 or 有線の物理NICならOK
					type == NetworkInterfaceType.Wireless80211)) {
					return true;
				}
				return false;
			};

			//送信対象ネットワークインターフェースを取得
			return Array.FindAll(NetworkInterface.GetAllNetworkInterfaces(), Interfacepredicate);
		}

		/// <summary>
		/// ローカルのIPアドレスの一覧を「送信NIC」から取得
		/// </summary>
		/// <returns>IPアドレスのリスト</returns>
		public static IPAddress[] EnumLocalAddress()
		{
			//送信対象ネットワークインターフェースを取得
			NetworkInterface[] netIntfs = GetTargetNetworkInterfaces();
			
			//IPアドレスを取得
			List<IPAddress> listIPAddress = new List<IPAddress>();
			// Returns an empty array, not null, when no qualifying interface has an IPv4 address
			// with a mask.
			foreach (NetworkInterface netIntf in netIntfs) {
				UnicastIPAddressInformationCollection unicastAddrs = netIntf.GetIPProperties().UnicastAddresses;
				foreach (UnicastIPAddressInformation info in unicastAddrs) {
					//IPv"4"アドレスで、マスクが指定されている場合のみ
					if (info.Address.AddressFamily == AddressFamily.InterNetwork &&
						info.IPv4Mask != null) {
						listIPAddress.Add(info.Address);
					}
				}
			}

			return listIPAddress.ToArray();
		}

		/// <summary>
		/// ローカルのIPアドレスのネットワークインターフェース途中状態を「送信NIC」から取得
		/// </summary>
		/// <param name="ipAddress">ローカルIP</param>
		/// <returns>ネットワークインターフェース</returns>
		public static NetworkInterface GetLocalNICInfo(IPAddress ipAddress)
		{
			//送信対象ネットワークインターフェースを取得
			NetworkInterface[] netIntfs = GetTargetNetworkInterfaces();

			//IPアドレスを照合して、対応するネットワークインターフェースを返却
			foreach (NetworkInterface netIntf in netIntfs) {
				// Returns the first qualifying interface that holds ipAddress as an IPv4 unicast
				// address, or null; OnReceive uses it to find the interface of the socket's bound
				// address.
				UnicastIPAddressInformationCollection unicastAddrs = netIntf.GetIPProperties().UnicastAddresses;
				foreach (UnicastIPAddressInformation UnicastIPAddressInformation in unicastAddrs) {
					//IPv"4"アドレスで、引数のアドレスを持っている場合のみ
					if (UnicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork &&
						UnicastIPAddressInformation.Address.Equals(ipAddress)) {
						return netIntf;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// ローカルのIPアドレスのネットワークインターフェース情報を取得
		/// </summary>
		/// <param name="netIntf">ネットワークインターフェース</param>
		/// <param name="ipAddress">ローカルIP</param>
		/// <returns></returns>
		public static UnicastIPAddressInformation GetUnicastIPAddressInformation(NetworkInterface netIntf, IPAddress ipAddress)
		{
			//IPアドレスを照合して、対応するネットワークインターフェースを返却
			UnicastIPAddressInformationCollection unicastAddrs = netIntf.GetIPProperties().UnicastAddresses;
			// netIntf must not be null; the matching entry supplies the IPv4Mask that OnReceive
			// passes into the search result.
			foreach (UnicastIPAddressInformation UnicastIPAddressInformation in unicastAddrs) {
				//IPv"4"アドレスで、引数のアドレスを持っている場合のみ
				if (UnicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork &&
					UnicastIPAddressInformation.Address.Equals(ipAddress)) {
					return UnicastIPAddressInformation;
				}
			}

			return null;
		}

		/// <summary>
		/// ローカルのIPアドレスのネットワークインターフェース情報を取得
		/// </summary>
		/// <param name="netIntf">ネットワークインターフェース</param>
		/// <returns></returns>
		public static GatewayIPAddressInformation GetGatewayIPAddressInformation(NetworkInterface netIntf)
		{
			//ゲートウェイアドレスを照合して、対応する情報を返却
			GatewayIPAddressInformationCollection gatewayAddrs = netIntf.GetIPProperties().GatewayAddresses;
			// Returns the first IPv4 gateway in the order the OS reports them, or null when the
			// interface has none.
			foreach (GatewayIPAddressInformation gwayInfo in gatewayAddrs) {
				//IPv"4"アドレスの場合のみ
				if (gwayInfo.Address.AddressFamily == AddressFamily.InterNetwork) {
					return gwayInfo;
				}
			}

			return null;
		}

		#endregion

		#endregion

		#region コンストラクタ

		/// <summary>
		/// コンストラクタ
		/// </summary>
		private IPConfig(IPAddress ipNIC)
		{
			// Any failure below releases what was already created and rethrows, so the static
			// callers get the exception and no half-open socket remains.
			try {
				//タイマ生成
				m_thTimeout = new TimerHelper();
				// One timer id serves every request type; OnTimeout chooses the callback by which
				// delegate is set.
				m_thTimeout.RegisterTimer(MessageID.ID_FIRST, OnTimeout);

				//送信で使うので一応初期化
				m_ipRxEndPoint = new IPEndPoint(IPAddress.Any, 0);
				
				//エンドポイント生成
				IPEndPoint ipLocalEndPoint = new IPEndPoint(ipNIC, 0);

				//IPアドレスからバイトに変換
				byte[] aryNIC = ipNIC.GetAddressBytes();

				//ソケット生成
				m_sock = new Socket(
					AddressFamily.InterNetwork,				//種別:IPv4で良いと思う。
					SocketType.Dgram,						//ソケットタイプ:UDP
					ProtocolType.Udp);						//プロトコル:udp

				//ブロードキャスト送信可能に設定
				m_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);

				//使用する側のNICを紐づける
				m_sock.Bind(ipLocalEndPoint);

				//ソケット用状態を作成
				SockState sockState = new SockState(m_sock, 1024);
				// BeginReceiveFrom needs a ref EndPoint of the socket's address family, and the
				// Any:0 placeholder meets that; the sender it returns is not used afterwards.
				// Binding to port 0 lets the OS choose a free port, and the 1024-byte buffer is
				// larger than the longest expected reply of 134 bytes.
				EndPoint senderRemote = m_ipRxEndPoint;

				//受信データがあったらよろしくーって感じの
				m_sock.BeginReceiveFrom(
					sockState.GetBuffer(),
					0,
					sockState.GetBufferSize(),
					SocketFlags.None,
					ref senderRemote,
					(AsyncCallback)OnReceive,
					sockState);

			} catch (Exception e) {
				// Closes any timer or socket made so far; DeleteResource skips fields that are
				// still null.
				Dispose();
				throw e;
			}
		}

		/// <summary>
		/// ファイナライザ
		/// </summary>
		~IPConfig()
		{
			// Runs only if Dispose was never called, because Dispose suppresses finalization.
			Dispose();
		}

		/// <summary>
		/// オブジェクト破棄時にオーバーライドされる関数
		/// </summary>
		public void Dispose()
		{
			//リソース削除処理関数を呼出
			DeleteResource();

			//デストラクタより上記関数が呼出されるのを抑止
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// リソースを削除
		/// </summary>
		private void DeleteResource()
		{
			//タイマ開放
			if (m_thTimeout != null) {
				// Each field is set to null after it is closed, so repeated calls from OnReceive,
				// OnTimeout, Dispose or the finalizer do nothing; OnReceive treats a null timer as
				// the sign that the exchange has ended.
				m_thTimeout.Close();
				m_thTimeout = null;
			}

			//ソケットを閉じる
			if (m_sock != null) {
				// The timer is already null when this close completes the pending receive, so
				// OnReceive returns at its first check instead of logging an error.
				m_sock.Close();
				m_sock = null;
			}
		}

		#endregion

		#region コールバック関数

		/// <summary>
		/// 受信完了時のコールバック関数
		/// </summary>
		/// <param name="ar"></param>
		private void OnReceive(IAsyncResult ar)
		{
			// Any failure, including a reply that passes none of the checks below, posts null to
			// the callback, releases the socket and timer and is logged.
			try {
				SockState sockState = ar.AsyncState as SockState;
				Socket sockCurrent = sockState.GetSocket();

				//タイマ開放されている時は抜けてやる
				if (m_thTimeout == null) return;

				//受信処理
				EndPoint senderRemote = m_ipRxEndPoint;
				// The null-timer check above must come before this call, because after
				// DeleteResource the socket is closed and ending the receive would throw.
				int nReceive = sockCurrent.EndReceiveFrom(ar, ref senderRemote);

				// A zero-length datagram skips parsing and reaches the exception at the end, which
				// ends the exchange.
				if (1 <= nReceive) {
					//実受信分を作業用変数にコピーする
					byte[] aryReceive = new byte[nReceive];
					// The bytes are copied out first because the next receive, started right
					// after, reuses the same buffer; listening resumes before parsing so that
					// further search replies are not missed.
					Array.Copy(sockState.GetBuffer(), 0, aryReceive, 0, nReceive);

					//受信データがあったらよろしくーって感じの
					sockCurrent.BeginReceiveFrom(
						sockState.GetBuffer(),
						0,
						sockState.GetBufferSize(),
						SocketFlags.None,
						ref senderRemote,
						(AsyncCallback)OnReceive,
						sockState);

					//リトルエンディアンなら順序を反転
					if (BitConverter.IsLittleEndian) Array.Reverse(aryReceive, 0, 4);

					//コマンド識別子を確認
					UInt32 nCommandIdentifier = BitConverter.ToUInt32(aryReceive, 0);
					// On little-endian hosts the first four bytes of the copy were reversed in
					// place, so this compare works in host order; the array passed to the result
					// types keeps that reversed identifier.
					if (nCommandIdentifier == g_nCmdIdentifer) {
						// Byte 6 holds the response code, the same offset where the Create*Packet
						// methods write the request command.
						if (aryReceive[6] == g_bRespSearch) {
							//データ長を確認する
							if (nReceive == g_nRxSearchLen) {

								//対象のネットワークインターフェース情報とマスクを取得
								IPEndPoint ipEndPoint = sockCurrent.LocalEndPoint as IPEndPoint;
								// The mask comes from the local interface that owns the socket's
								// bound address, not from the reply.
								UnicastIPAddressInformation unicastIPAddressInformation = IPConfig.GetUnicastIPAddressInformation(
									IPConfig.GetLocalNICInfo(ipEndPoint.Address), ipEndPoint.Address);

								//チェックサム等確認を省略
								TOAIPCFG cfg = new TOAIPCFG(
									ipEndPoint.Address,
									unicastIPAddressInformation.IPv4Mask,
									aryReceive);

								//コールバックへ入れて送信する
								m_dspResultCallback.BeginInvoke(
									DispatcherPriority.Normal,
									m_dlgResultSearch,
									cfg);

								//次のタイムアウトを設定
								if (m_thTimeout != null) m_thTimeout.Start(MessageID.ID_FIRST, g_nTimeout2);
								// A search stays open for more replies until the timeout, or a
								// datagram that is no reply, ends it; a null sent to the search
								// callback marks the end of the result list.
								return;
							}
						} else if (aryReceive[6] == g_bRespWrite) {
							//データ長を確認する
							if (nReceive == g_bRxWriteLen) {

								//チェックサム等確認を省略
								TOAIPWRIACK ack = new TOAIPWRIACK(
									aryReceive);

								//コールバックへ入れて送信する
								m_dspResultCallback.BeginInvoke(
									DispatcherPriority.Normal,
									m_dlgResultWrite,
									ack);

								//リソース解放
								DeleteResource();

								// A write completes on its first matching acknowledgement;
								// releasing here closes the socket, so later replies are not
								// parsed and the timer cannot also post null.
								return;
							}
						} else if (aryReceive[6] == g_bRespCtrl) {
							//データ長を確認する
							if (nReceive == g_bRxCtrlLen) {

								//チェックサム等確認を省略
								TOAIPCTRLACK ack = new TOAIPCTRLACK(
									aryReceive);

								//コールバックへ入れて送信する
								m_dspResultCallback.BeginInvoke(
									DispatcherPriority.Normal,
									m_dlgResultCtrl,
									ack);

								//リソース解放
								DeleteResource();

								// Same as the write case: one acknowledgement ends the exchange.
								return;
							}
						}
					}
				}

				//ここに到達した場合は検索失敗
				throw new Exception(MELDARIA.DPSP3Comm.Properties.Resources.MES_RECEIVEDDATA_INCORRECT + "\n");
			}
			catch (Exception ex) {
				// While the exchange is still open, the callback gets null as on a timeout.
				if (m_thTimeout != null) OnTimeout(this, EventArgs.Empty);

				//リソース解放
				DeleteResource();

				//ロギング
				LoggingHelper.ErrorLog(ex);
			}
		}

		/// <summary>
		/// タイムアウト完了時のコールバック関数
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnTimeout(object sender, EventArgs e)
		{
			// Only one delegate is set on any instance, so exactly one callback receives null: for
			// a search it follows the last reply, or comes with none received; for a write or
			// control it means no acknowledgement arrived within g_nTimeout1.
			try {
				//ディスパッチ先が存在するかを確認
				if (m_dlgResultSearch != null) {
					//nullを送信して終了
					m_dspResultCallback.BeginInvoke(
						DispatcherPriority.Normal,
						m_dlgResultSearch,
						null);
				} else if (m_dlgResultWrite != null) {
					//nullを送信して終了
					m_dspResultCallback.BeginInvoke(
						DispatcherPriority.Normal,
						m_dlgResultWrite,
						null);
				} else if (m_dlgResultCtrl != null) {
					//nullを送信して終了
					m_dspResultCallback.BeginInvoke(
						DispatcherPriority.Normal,
						m_dlgResultCtrl,
						null);
				}

				//リソース解放
				DeleteResource();
			}
			catch (Exception ex) {
				//ロギング
				LoggingHelper.ErrorLog(ex);
			}
		}

		#endregion

		#region プライベート関数

		/// <summary>
		/// 送信先アドレスを取得(プロファイルの IPConfig/TargetAddress、既定はブロードキャスト)
		/// </summary>
		/// <returns>バイト配列</returns>
		private static byte[] GetTargetAddress()
		{
			string sAppName = System.IO.Path.GetFileNameWithoutExtension(ProfileHelper.GetAppPath());
			return IPAddress.Parse(ProfileHelper.GetProfileString(sAppName, "IPConfig", "TargetAddress", "255.255.255.255")).GetAddressBytes();
		}

		/// <summary>
		/// パケットのマジックナンバーを生成
		/// </summary>
		/// <param name="ipNICLocal">NIC側アドレス</param>
		/// <param name="aryData">マジックナンバーを除いた送信バイト配列</param>
		private static UInt16 CalcMagicNumber(IPAddress ipNICLocal, byte[] aryData, int nLength)
		{
			//作業用領域生成:ここにはNIC側アドレスが4バイト＋送信データが入る
			byte[] aryWork = new byte[nLength + 4];

			//まず、IPアドレス4バイトを挿入
			Array.Copy(ipNICLocal.GetAddressBytes(), 0, aryWork, 0, 4);
			//続いて送信バイト配列
			Array.Copy(aryData, 0, aryWork, 4, nLength);

			//以降は添付文書に書かれている通り
			UInt32 nMagicNumber = Convert.ToUInt32(aryWork[0] + aryWork[1] + aryWork[2] + aryWork[3]);
			foreach (byte data in aryWork) {
				nMagicNumber = ((nMagicNumber * 0x2b1b) + data) % 0x10000;
			}

			//戻り値は2バイトにキャストする
			return Convert.ToUInt16(nMagicNumber);
		}

		/// <summary>
		/// 検索要求パケットを作成
		/// </summary>
		/// <param name="ipNICLocal">送信NICのIPアドレス</param>
		/// <returns>バイト配列</returns>
		private static byte[] CreateQueryPacket(IPAddress ipNICLocal)
		{
			// Nine bytes: identifier at 0–3, version at 4–5, command at 6 and the check value at
			// 7–8, with no payload.
			byte[] arySend = new byte[g_nTxSearchLen];

			//識別子を4バイト分挿入
			byte[] aryCommandIdentifier = BitConverter.GetBytes(g_nCmdIdentifer);

			//バージョンを2バイト分挿入
			byte[] aryVersion = BitConverter.GetBytes(g_nVersionNo);

			//リトルエンディアンなら反転
			if (BitConverter.IsLittleEndian) {
				// BitConverter returns host byte order, so on little-endian machines both values
				// are reversed to put the most significant byte first.
				Array.Reverse(aryCommandIdentifier);
				Array.Reverse(aryVersion);
			}

			//配列に挿入
			Array.Copy(aryCommandIdentifier, 0, arySend, 0, aryCommandIdentifier.Length);
			Array.Copy(aryVersion, 0, arySend, 4, aryVersion.Length);

			//コマンド挿入
			arySend[6] = g_bCmndSearch;

			//マジックナンバー計算
			UInt16 nMagicNumber = CalcMagicNumber(ipNICLocal, arySend, arySend.Length - 2);
			// The check value covers every byte except its own two slots, which are still zero
			// here, with the local address placed before them by CalcMagicNumber.
			byte[] aryMagicNumber = BitConverter.GetBytes(nMagicNumber);

			//リトルエンディアンなら反転
			if (BitConverter.IsLittleEndian) Array.Reverse(aryMagicNumber);

			//チェックサム挿入
			Array.Copy(aryMagicNumber, 0, arySend, g_nTxSearchLen - 2, aryMagicNumber.Length);

			return arySend;
		}

		/// <summary>
		/// 書込要求パケットを作成
		/// </summary>
		/// <param name="cfg">書込みコンフィグ情報</param>
		/// <returns>バイト配列</returns>
		private static byte[] CreateWritePacket(TOAIPCFG cfg)
		{
			// 102 bytes: header at 0–6, cfg payload from offset 7 and the check value at 100–101,
			// so the payload can be at most 93 bytes; a longer one makes Array.Copy throw, and
			// Write's catch disposes the instance.
			byte[] arySend = new byte[g_bTxWriteLen];

			//識別子を4バイト分挿入
			byte[] aryCommandIdentifier = BitConverter.GetBytes(g_nCmdIdentifer);

			//バージョンを2バイト分挿入
			byte[] aryVersion = BitConverter.GetBytes(g_nVersionNo);

			//リトルエンディアンなら反転
			if (BitConverter.IsLittleEndian) {
				Array.Reverse(aryCommandIdentifier);
				Array.Reverse(aryVersion);
			}

			//配列に挿入
			Array.Copy(aryCommandIdentifier, 0, arySend, 0, aryCommandIdentifier.Length);
			Array.Copy(aryVersion, 0, arySend, 4, aryVersion.Length);

			//コマンド挿入
			arySend[6] = g_bCmndWrite;

			//コンフィグ情報バイト列を挿入
			byte[] aryWriteData = cfg.CreateWritePacket();
			Array.Copy(aryWriteData, 0, arySend, 7, aryWriteData.Length);

			//マジックナンバー計算
			UInt16 nMagicNumber = CalcMagicNumber(cfg.LocalAddress, arySend, arySend.Length - 2);
			// Unlike search and control, the check value here uses the address stored in cfg, not
			// the ipNIC the socket is bound to.
			byte[] aryMagicNumber = BitConverter.GetBytes(nMagicNumber);

			//リトルエンディアンなら反転
			if (BitConverter.IsLittleEndian) Array.Reverse(aryMagicNumber);

			//チェックサム挿入
			Array.Copy(aryMagicNumber, 0, arySend, g_bTxWriteLen - 2, aryMagicNumber.Length);

			return arySend;
		}

		/// <summary>
		/// 制御要求パケットを作成
		/// </summary>
		/// <param name="ipNICLocal">送信
		/// NICのIPアドレス</param>
		/// <param name="ctrl">制御コマンド</param>
		/// <returns>バイト配列</returns>
		private static byte[] CreateCtrlPacket(IPAddress ipNICLocal, TOAIPCTRLACK ctrl)
		{
			// 16 bytes: header at 0–6, control payload from offset 7 and the check value at 14–15,
			// which leaves room for at most 7 payload bytes.
			byte[] arySend = new byte[g_bTxCtrlLen];

			//識別子を4バイト分挿入
			byte[] aryCommandIdentifier = BitConverter.GetBytes(g_nCmdIdentifer);

			//バージョンを2バイト分挿入
			byte[] aryVersion = BitConverter.GetBytes(g_nVersionNo);

			//リトルエンディアンなら反転
			if (BitConverter.IsLittleEndian) {
				Array.Reverse(aryCommandIdentifier);
				Array.Reverse(aryVersion);
			}

			//配列に挿入
			Array.Copy(aryCommandIdentifier, 0, arySend, 0, aryCommandIdentifier.Length);
			Array.Copy(aryVersion, 0, arySend, 4, aryVersion.Length);

			//コマンド挿入
			arySend[6] = g_bCmndCtrl;

			//コンフィグ情報バイト列を挿入
			byte[] aryWriteData = ctrl.CreateCtrlPacket();
			Array.Copy(aryWriteData, 0, arySend, 7, aryWriteData.Length);

			//マジックナンバー計算
			UInt16 nMagicNumber = CalcMagicNumber(ipNICLocal, arySend, arySend.Length - 2);
			byte[] aryMagicNumber = BitConverter.GetBytes(nMagicNumber);

			//リトルエンディアンなら反転
			if (BitConverter.IsLittleEndian) Array.Reverse(aryMagicNumber);

			//チェックサム挿入
			Array.Copy(aryMagicNumber, 0, arySend, g_bTxCtrlLen - 2, aryMagicNumber.Length);

			return arySend;
		}

		#endregion
	}
}
