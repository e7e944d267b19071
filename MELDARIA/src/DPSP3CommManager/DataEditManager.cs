/*
 * Runs a one-frame-at-a-time request/response link to the unit on top of the DataCommManager base.
 * The public Query*, Update*, Store and Execute methods put a command in one of two de-duplicating
 * queues, along with any per-command data delegate, area number or one-shot result callback, and
 * then post OnRequestSendorQuery to DispatcherForGUI. That scheduler sends one frame, with sends
 * taking priority over queries, and only while the WAITACK timer is idle. NotifyOnReceive stops
 * the timer, routes the parsed reply to a handler that consumes its callback, and posts the
 * scheduler again. DSP parameter batches are split into frames of at most 50 addresses. Stored
 * areas move by FTP, followed by a notify frame, and a PC-connection frame re-sent on a timer
 * keeps the session alive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using MELDARIA.WPFHelper;

namespace MELDARIA.DPSP3CommManager
{
    /// <summary>
    /// DataEdit通信を管理するクラスです。
    /// </summary>
    public class DataEditManager : DataCommManager
    {
        #region Define

        /// <summary>
        /// Timeout管理用のTimer番号
        /// </summary>
        private enum TIMEOUT
        {
            /// <summary>
            /// Timer ids registered in Create. WAITACK and FTPWAIT both go to OnReceiveTimeout,
            /// which drops the link. SENDPCCONNECTION drives the keep-alive resend.
            /// </summary>
            WAITACK = 1,
            SENDPCCONNECTION = 2,
            FTPWAIT = 3,
        }

        /// <summary>
        /// Durations handed to m_thTimeout.Start: 30000 while waiting for a frame's reply and 40000
        /// for an FTP transfer. The value 15000 is only the fallback keep-alive interval when the
        /// profile gives none (see GetIntervalLiveCheck).
        /// </summary>
        private const int g_nWaitAck = 30000;
        private const int g_nWaitReceive = 40000;
        private const int g_nIntervalLiveCheck = 15000;

        /// <summary>
        /// Equals the four bytes every outgoing frame starts with: the 'U' byte, the command byte
        /// and the two-byte length.
        /// </summary>
        private const int g_nHeaderLength = 4;
        #endregion Define

        #region Constructor
        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public DataEditManager()
        {
            // Create registers handlers on m_thTimeout, so that timer must already exist when this
            // constructor body runs. TempPath becomes a DPSP3 folder under the user temp path,
            // e.g. a temp path ending in Temp\ gives Temp\DPSP3\.
            try
            {
                Create();
                TempPath = string.Format("{0}DPSP3\\", Path.GetTempPath());
            }
            catch (Exception e)
            {
                // Any failure during setup is logged and rethrown, so the caller never receives a
                // half-initialised manager.
                LoggingHelper.ErrorLog(e);
                throw e;
            }
        }

        /// <summary>
        /// 静的コンストラクタです。
        /// </summary>
        static DataEditManager()
        {
            // The executable's name without its extension is the application name under which
            // GetIntervalLiveCheck looks up the keep-alive interval.
            m_sAppName = Path.GetFileNameWithoutExtension(ProfileHelper.GetAppPath());
        }

        /// <summary>
        /// リソースを解放します。
        /// </summary>
        protected override void DeleteResource()
        {
            try
            {
                // Errors from the base cleanup are only logged, so releasing resources never
                // throws out of this override.
                base.DeleteResource();

            }
            catch (Exception e)
            {
                LoggingHelper.ErrorLog(e);
            }
        }
        #endregion Constructor

        #region Delegate
        /// <summary>
        /// 接続開始時の通知デリゲートです。
        /// </summary>
        Action<int, uint, uint, int> m_dlgNotifyOpen;

        /// <summary>
        /// 接続終了時の通知デリゲートです。
        /// </summary>
        Action<int> m_dlgNotifyClose;

        /// <summary>
        /// UnitID変更時の通知デリゲートです。
        /// </summary>
        Action<int, int> m_dlgNotifyUnitIDChanged;

        /// <summary>
        /// UnitID変更時の送信データ作成デリゲートです。
        /// </summary>
        Func<int, byte[]> m_dlgCreateSendDataForUpdateUnitID;


        /// <summary>
        /// StaticDataの初期化開始時の通知デリゲートです。
        /// </summary>
        Action<bool> m_dlgNotifyDataInitialized;

        /// <summary>
        /// PCコネクション応答時の結果通知デリゲートです。
        /// </summary>
        Action<int> m_dlgResultPCConnection;

        /// <summary>
        /// UnitID応答時の結果通知デリゲートです。
        /// </summary>
        Action<int> m_dlgResultUnitID;

        /// <summary>
        /// VersionNo応答時の結果通知デリゲートです。
        /// </summary>
        Action<uint, uint> m_dlgResultVersionNo;

        /// <summary>
        /// EditStatus応答時の結果通知デリゲートです。
        /// </summary>
        Action<int> m_dlgResultEditStatus;

        /// <summary>
        /// PresetNo応答時の結果通知デリゲートです。
        /// </summary>
        Action<int> m_dlgResultPresetNo;

        /// <summary>
        /// MuteAll応答時の結果通知デリゲートです。
        /// </summary>
        Action<bool> m_dlgResultMuteAll;

        /// <summary>
        /// FrontMute応答時の結果通知デリゲートです。
        /// </summary>
        Action<bool[]> m_dlgResultFrontMute;

        /// <summary>
        /// ContactIn応答時の結果通知デリゲートです。
        /// </summary>
        Action<bool[]> m_dlgResultContactIn;

        /// <summary>
        /// FANStatus応答時の結果通知デリゲートです。
        /// </summary>
        Action<bool> m_dlgResultFANStatus;

        /// <summary>
        /// FrontLock応答時の結果通知デリゲートです。
        /// </summary>
        Action<bool> m_dlgResultFrontLock;

        /// <summary>
        /// TimeStamp応答時の結果通知デリゲートです。
        /// </summary>
        Action<int, ulong, uint, int> m_dlgResultTimeStamp;

        /// <summary>
        /// StoredData送信準備完了時の結果通知デリゲートです。
        /// </summary>
        Action<int, byte[], int> m_dlgReadyForStoredData;

        /// <summary>
        /// StoredData送信準備開始時のデータ要求デリゲートです。
        /// </summary>
        Func<int, int, byte[]> m_dlgRequireStoredData;

        /// <summary>
        /// StoredData送信準備開始時のタイムスタンプ要求デリゲートです。
        /// </summary>
        Func<int, int, ulong> m_dlgRequireTimeStamp;

        /// <summary>
        /// StoredData送信開始時の結果通知デリゲートです。
        /// </summary>
        Action<int, int> m_dlgNotifySendStoredData;

        /// <summary>
        /// SetデータWrite完了時の通知デリゲートです。
        /// </summary>
        Action m_dlgExecuteWriteData;

        /// <summary>
        /// FactoryReset完了時の通知デリゲートです。
        /// </summary>
        Action m_dlgFactoryReset;

        /// <summary>
        /// Restart完了時の通知デリゲートです。
        /// </summary>
        Action m_dlgExecuteRestart;
        #endregion Delegate

        #region Member
        /// <summary>
        /// 送信要求キュー
        /// </summary>
        Queue<DataEditCommand> m_queMustSend = new Queue<DataEditCommand>();

        /// <summary>
        /// Query要求キュー
        /// </summary>
        Queue<DataEditCommand> m_queMustQuery = new Queue<DataEditCommand>();

        /// <summary>
        /// Query対象アドレスキューのリスト
        /// </summary>
        Dictionary<DataEditCommand, Queue<int>> m_dicQueryAddressList = new Dictionary<DataEditCommand, Queue<int>>();

        /// <summary>
        /// Query対象アドレスキューに追加するデータ取得デリゲートのリスト
        /// </summary>
        Dictionary<DataEditCommand, Func<int, byte[]>> m_dicQueryDelegate = new Dictionary<DataEditCommand, Func<int, byte[]>>();

        /// <summary>
        /// Query応答時の結果通知デリゲートのリスト
        /// </summary>
        Dictionary<DataEditCommand, Action<int, byte[]>> m_dicQueryResultDelegate = new Dictionary<DataEditCommand, Action<int, byte[]>>();

        /// <summary>
        /// 送信アドレスキューのリスト
        /// </summary>
        Dictionary<DataEditCommand, Queue<int>> m_dicSendAddressList = new Dictionary<DataEditCommand, Queue<int>>();

        /// <summary>
        /// 送信アドレスキューに追加するデータ取得デリゲートのリスト
        /// </summary>
        Dictionary<DataEditCommand, Func<int, byte[]>> m_dicSendDelegate = new Dictionary<DataEditCommand, Func<int, byte[]>>();

        /// <summary>
        /// 送信完了時の結果通知デリゲートのリスト
        /// </summary>
        Dictionary<DataEditCommand, Action<int>> m_dicSendResultDelegate = new Dictionary<DataEditCommand, Action<int>>();

        /// <summary>
        /// 送信・Query要求種別に対応するAreaNoのリスト
        /// </summary>
        Dictionary<DataEditCommand, int> m_dicAreaNo = new Dictionary<DataEditCommand, int>();

        /// <summary>
        /// 解析途中の受信メッセージ
        /// </summary>
        ParseDataEditMessage m_pdem;

        /// <summary>
        /// FTPで受信したデータ
        /// </summary>
        byte[] m_receivedData;

        /// <summary>
        /// 全ミュートの状態
        /// </summary>
        public bool IsMutingAll { get; private set; }

        /// <summary>
        /// リモートコントロールユニットが再接続中か
        /// </summary>
        public bool IsReconnecting { get; private set; }

        /// <summary>
        /// PCコネクション
        /// </summary>
        public bool IsPCConnection { get; private set; }

        /// <summary>
        /// 最終受信フラグ
        /// </summary>
        bool m_isFinalAreaNo;
        #endregion Member

        #region Property
        /// <summary>
        /// ローカルにデータを格納する為の一時パス
        /// </summary>
        string TempPath
        {
            get;
            set;
        }
        #endregion Property

        #region Method

        /// <summary>
        /// プロファイル参照用のアプリケーション名
        /// </summary>
        static readonly string m_sAppName;

        /// <summary>
        /// 送信/Query処理を行います。
        /// </summary>
        void OnRequestSendorQuery()
        {
            // This is the scheduler the whole class relies on; it runs through DispatcherForGUI
            // after every enqueue and every completed reply. Each run sends at most one frame, and
            // only while WAITACK is idle, so at most one frame is ever unanswered. Pending sends
            // always win, and a query waits until m_queMustSend is empty. If m_thTimeout is null
            // nothing goes out, and the queues keep their entries.
            try
            {
                // 送信要求ありで応答待ちでない場合
                if (m_queMustSend.Count > 0)
                {
                    // A running WAITACK timer means a frame is still unanswered. The command stays
                    // queued, and the run posted after that reply picks it up.
                    if (m_thTimeout != null && !m_thTimeout.IsEnabled(TIMEOUT.WAITACK))
                    {
                        //Send
                        DataEditCommand command = m_queMustSend.Dequeue();
                        ProcessSend(command);
                    }
                }
                //Query要求ありで応答待ちでない場合
                else if (m_queMustQuery.Count > 0)
                {
                    if (m_thTimeout != null && !m_thTimeout.IsEnabled(TIMEOUT.WAITACK))
                    {
                        //Query
                        DataEditCommand command = m_queMustQuery.Dequeue();
                        // Queries are reached only once every pending send has gone out.
                        ProcessQuery(command);
                    }
                }
            }
            catch (Exception e)
            {
                LoggingHelper.ErrorLog(e);
            }
        }

        /// <summary>
        /// 受信タイムアウトを処理します。
        /// </summary>
        /// <param name="sender">Asyncwaitで渡されるオブジェクト。</param>
        /// <param name="e">Asyncwaitで渡された引数。</param>
        void OnReceiveTimeout(object sender, EventArgs e)
        {
            try
            {
                // Both WAITACK and FTPWAIT land here. The firing timer's Tag says which one it
                // was, and stopping it keeps it from firing again.
                DispatcherTimer timer = sender as DispatcherTimer;
                if (timer != null)
                {
                    if (m_thTimeout != null)
                    {
                        m_thTimeout.Stop(timer.Tag);
                    }
                }

                // An open sequence still waiting for its result is reported once, with -1 and zero
                // versions. The field is cleared before the call, so a later timeout cannot report
                // it a second time.
                if (m_dlgNotifyOpen != null)
                {
                    Action<int, uint, uint, int> _dlg = m_dlgNotifyOpen;
                    m_dlgNotifyOpen = null;
                    _dlg(-1, 0, 0, 0);
                }

                if (Client != null)
                {
                    // A missing reply or a stalled transfer is not retried; the client is closed
                    // instead.
                    Client.Close();
                }

            }
            catch (Exception err)
            {
                LoggingHelper.ErrorLog(err);
            }
        }

        /// <summary>
        /// PCコネクション送信のタイムアウトを処理します。
        /// </summary>
        /// <param name="sender">Asyncwaitで渡されるオブジェクト。</param>
        /// <param name="e">Asyncwaitで渡された引数。</param>
        void OnSendPCConnectionTimeout(object sender, EventArgs e)
        {
            try
            {
                // This handler fires one interval after the last keep-alive reply, or right after
                // a successful open, which starts the timer with 1. Stopping the timer first makes
                // each keep-alive one-shot.
                if (m_thTimeout != null)
                {
                    m_thTimeout.Stop(TIMEOUT.SENDPCCONNECTION);
                }
                // The Contains check keeps only one keep-alive frame pending, even if timer events
                // pile up behind a busy queue.
                if (!m_queMustSend.Contains(DataEditCommand.DseUpdPCConnection))
                {
                    m_queMustSend.Enqueue(DataEditCommand.DseUpdPCConnection);
                }
                DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            }
            catch (Exception err)
            {
                LoggingHelper.ErrorLog(err);
            }
        }

        /// <summary>
        /// 指定したIPAddressに対して、TCP/IPにて接続します。
        /// </summary>
        /// <param name="ipaTarget">相手側のIPAddress</param>
        /// <param name="nPortNo">相手側のPort番号</param>
        public bool BeginConnectEx(IPAddress ipaTarget, int nPortNo, Action<int, uint, uint, int> dlgNotifyOpen, Action<int> dlgNotifyClose)
        {
            // The callbacks are stored before connecting because the base reports the outcome
            // through NotifyOnConnect. A non-null m_dlgNotifyOpen is what makes NotifyOnOpen run
            // the full open sequence.
            m_dlgNotifyOpen = dlgNotifyOpen;
            m_dlgNotifyClose = dlgNotifyClose;
            return BeginConnect(ipaTarget, nPortNo);
        }

        /// <summary>
        /// 通信を切断します。
        /// </summary>
        /// <param name="bNormalDisconnect">
        /// true：  ソフトウェア、ユーザーが切断した場合。
        /// false： 異常切断の場合。
        /// </param>
        public override void Disconnect(bool bNormalDisconnect)
        {
            // A normal disconnect first tells the unit it is leaving. IsPCConnection is cleared
            // before the frame is built, so ProcessSend writes a data byte of 0, and the reply to
            // that frame leaves the keep-alive timer stopped.
            if (bNormalDisconnect)
            {
                //PCコネクションを切断
                IsPCConnection = false;
                m_queMustSend.Enqueue(DataEditCommand.DseUpdPCConnection);
                DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));

                //切断タイムアウト用のタイマーが作成されていたら
                if (m_thTimeoutDisconnect != null)
                {
                    // m_bDisconnect marks the close as intended, so NotifyOnClose does not report
                    // it through m_dlgNotifyClose. Timer 1, started with 5000, gives the goodbye
                    // frame time before OnDisconnectTimeout runs. While it is enabled, ProcessSend
                    // and the query senders do not start WAITACK.
                    m_bDisconnect = true;
                    m_thTimeoutDisconnect.RegisterTimer((int)DISCONNECTORS.TOUT, OnDisconnectTimeout);
                    m_thTimeoutDisconnect.Start((int)DISCONNECTORS.TOUT, 5000);
                }
                else// NG
                {
                    //通常クローズ
                    base.Disconnect(true);
                }
            }
            else
            {
                //ソケットの通信を無効にする。
                if (Client != null)
                {
                    // An abnormal disconnect only closes the socket; no goodbye frame is sent.
                    Client.Close();
                }
            }

        }

        /// <summary>
        /// 指定したIPAddressに対して、TCP/IPにて通信を一時的に切断し、UnitID更新処理後再接続します。
        /// </summary>
        /// <param name="ipaTarget">相手側のIPAddress</param>
        /// <param name="nPortNo">相手側のPort番号</param>
        public bool UpdateUnitID(IPAddress ipaTarget, int nPortNo,
                                 Func<int, byte[]> dlgCreateSendData,
                                 Action<int, int> dlgNotifyUnitIDChanged)
        {
            // Connect, then write the unit id. On a successful connect, when no open callback is
            // pending, NotifyOnOpen sends DseUpdUnitID built from dlgCreateSendData(0), reads the
            // id back and reports (0, newId). If the connect fails, it reports (-1, -1).
            m_dlgCreateSendDataForUpdateUnitID = dlgCreateSendData;
            m_dlgNotifyUnitIDChanged = dlgNotifyUnitIDChanged;
            return BeginConnect(ipaTarget, nPortNo);
        }

        /// <summary>
        /// 指定したIPAddressに対して、TCP/IPにて接続し、データの初期化を行います。
        /// </summary>
        /// <param name="ipaTarget">相手側のIPAddress</param>
        /// <param name="nPortNo">相手側のPort番号</param>
        public bool InitializeData(IPAddress ipaTarget, int nPortNo,
                                    Action<bool> dlgNotifyDataInitialized)
        {
            // Connect, then factory reset. On success NotifyOnOpen sends DseFactoryReset and calls
            // dlgNotifyDataInitialized(true) when the empty acknowledgement arrives. If the
            // connect fails, it calls the callback with false. This path runs only when no open or
            // unit-id callback is pending.
            m_dlgNotifyDataInitialized = dlgNotifyDataInitialized;
            return BeginConnect(ipaTarget, nPortNo);
        }

        /// <summary>
        /// 必要な初期化を行います。
        /// </summary>
        void Create()
        {
            // WAITACK and FTPWAIT share OnReceiveTimeout, so a silent unit and a stalled FTP
            // transfer both end by closing the client.
            m_thTimeout.RegisterTimer(TIMEOUT.WAITACK, OnReceiveTimeout);
            m_thTimeout.RegisterTimer(TIMEOUT.SENDPCCONNECTION, OnSendPCConnectionTimeout);
            m_thTimeout.RegisterTimer(TIMEOUT.FTPWAIT, OnReceiveTimeout);

            // No partial message is carried over into the first receive.
            m_pdem = null;

        }

        /// <summary>
        /// 接続開始が完了した事を通知します。
        /// </summary>
        /// <param name="bSuccess">通信接続が成功したかどうか</param>
        void NotifyOnOpen(bool bSuccess)
        {
            // The lambdas below capture these locals and fill them step by step. That way the
            // final open callback sees values gathered across three separate replies.
            int resultPCConnection = 0;
            uint resultCPUFirmVer = 0;
            uint resultDSPFirmVer = 0;
            int resultUnitID = 0;
            
            // Last step of the open sequence. The open callback gets (pcConnection, cpuVer,
            // dspVer, unitId). The keep-alive timer is then started with 1, so the first
            // DseUpdPCConnection goes out almost at once. The same lambda ends a unit-id update by
            // reporting (0, unitId) when no open callback is pending.
            Action<int> actQryUnitID = unitID =>
                            {
                                resultUnitID = unitID;
                                if (m_dlgNotifyOpen != null)
                                {
                                    Action<int, uint, uint, int> _dlg = m_dlgNotifyOpen;
                                    m_dlgNotifyOpen = null;
                                    _dlg(resultPCConnection, resultCPUFirmVer, resultDSPFirmVer, resultUnitID);
                                    m_thTimeout.Start(TIMEOUT.SENDPCCONNECTION, 1);
                                }
                                else if (m_dlgNotifyUnitIDChanged != null)
                                {
                                    Action<int, int> _dlg = m_dlgNotifyUnitIDChanged;
                                    m_dlgNotifyUnitIDChanged = null;
                                    _dlg(0, unitID);
                                }
                            };
            // Second step: keeps both firmware words and chains to the unit-id query.
            Action<uint, uint> actQryVersionNo = (cpuFirmVer, dspFirmVer) =>
                            {
                                resultCPUFirmVer = cpuFirmVer;
                                resultDSPFirmVer = dspFirmVer;
                                QueryUnitID(actQryUnitID);
                            };
            // First step. Only a reply byte of 0 lets the sequence continue. Any other value ends
            // it with -3, leaves versions and unit id unqueried, and starts no keep-alive.
            Action<int> actQryPCConnection = pcConnection =>
                            {
                                if(pcConnection == 0)
                                {//OK
                                    resultPCConnection = 0;
                                    QueryVersionNo(actQryVersionNo);
                                }
                                else
                                {//NG
                                    if (m_dlgNotifyOpen != null)
                                    {
                                        Action<int, uint, uint, int> _dlg = m_dlgNotifyOpen;
                                        m_dlgNotifyOpen = null;
                                        _dlg(-3, 0, 0, 0);
                                    }
                                }
                            };

            // Runs when the empty acknowledgement of DseFactoryReset reaches NotifyOnReceive.
            Action actFactoryReset = () =>
            {
                Action<bool> _dlg = m_dlgNotifyDataInitialized;
                m_dlgNotifyDataInitialized = null;
                _dlg(true);
            };

            // The pending callbacks decide which job this connection was opened for. They are
            // checked in the order open, unit-id update, data initialisation, and only the first
            // non-null one is served.
            if (bSuccess)//接続完了時
            {
                //接続開始の場合
                if (m_dlgNotifyOpen != null)
                {
                    // IsPCConnection is set before the first frame. Keep-alive frames therefore
                    // carry 1, and each keep-alive reply re-arms the timer.
                    IsPCConnection = true;
                    QueryPCConnection(actQryPCConnection);
                }
                //UnitID更新の場合
                else if (m_dlgNotifyUnitIDChanged != null)
                {
                    // Both commands are queued in the same run. Sends go before queries, so the
                    // new unit id is written before it is read back.
                    UpdateUnitID(m_dlgCreateSendDataForUpdateUnitID);
                    QueryUnitID(actQryUnitID);
                }
                //StaticDataの初期化の場合
                else if (m_dlgNotifyDataInitialized != null)
                {
                    FactoryReset(actFactoryReset);
                }
            }
            else//接続失敗
            {
                // On connect failure, the pending callback is cleared and then called with its
                // failure value: -1 for open, (-1, -1) for the unit-id update, false for
                // initialisation.
                if (m_dlgNotifyOpen != null)
                {
                    Action<int, uint, uint, int> _dlg = m_dlgNotifyOpen;
                    m_dlgNotifyOpen = null;
                    _dlg(-1, 0, 0, 0);
                }
                else if (m_dlgNotifyUnitIDChanged != null)
                {
                    Action<int, int> _dlg = m_dlgNotifyUnitIDChanged;
                    m_dlgNotifyUnitIDChanged = null;
                    _dlg(-1, -1);
                }
                else if (m_dlgNotifyDataInitialized != null)
                {
                    Action<bool> _dlg = m_dlgNotifyDataInitialized;
                    m_dlgNotifyDataInitialized = null;
                    _dlg(false);
                }
            }
        }

        /// <summary>
        /// 接続開始が完了した事を通知します。
        /// </summary>
        /// <param name="bSuccess">通信接続が成功したかどうか</param>
        protected override void NotifyOnConnect(bool bSuccess)
        {
            // Feeds the base class's connect result into the open, unit-id update or initialise
            // sequence chosen by the pending callbacks.
            NotifyOnOpen(bSuccess);
        }
        /// <summary>
        /// 通信が切断されそうな状態であることを通知します。
        /// </summary>
        protected override void NotifyOnDisconnect()
        {
            //UnitID更新以外の場合はここに来ないはず。
            if (m_dlgNotifyClose != null)
            {
                // The close callback is cleared before it is invoked, so it fires at most once,
                // whether this method or NotifyOnClose reaches it first.
                Action<int> _dlg = m_dlgNotifyClose;
                m_dlgNotifyClose = null;
                _dlg(0);
            }
        }
        /// <summary>
        /// 通信が切断されたことを通知します。
        /// </summary>
        protected override void NotifyOnClose()
        {
            //通常クローズでない場合
            if (!m_bDisconnect)
            {
                // Only an unexpected close is reported. A close that follows Disconnect(true),
                // which set m_bDisconnect, stays unreported here.
                if (m_dlgNotifyClose != null)
                {
                    Action<int> _dlg = m_dlgNotifyClose;
                    m_dlgNotifyClose = null;
                    _dlg(0);
                }
            }

            if (m_thTimeoutDisconnect != null)
            {
                // The disconnect timer is stopped, closed and released on every close, whether the
                // close was intended or not.
                m_thTimeoutDisconnect.Stop((int)DISCONNECTORS.TOUT);
                m_thTimeoutDisconnect.Close();
                m_thTimeoutDisconnect = null;
            }
        }
        /// <summary>
        /// データ受信時の通知です。
        /// </summary>
        /// <param name="fq">受信データが格納されたFIFOQueue</param>
        protected override void NotifyOnReceive(FIFOQueue fq)
        {
            //解析途中のメッセージがあれば引き継ぐ
            ParseDataEditMessage pdem = m_pdem != null ? m_pdem : new ParseDataEditMessage();

            // One message can span several receive callbacks. An unfinished parser is kept in
            // m_pdem and fed the next bytes, and only a complete message goes on to the handling
            // below.
            if (pdem.Parsing(fq))//解析完了時
            {
                // Clearing m_pdem makes the next receive start parsing a fresh message.
                m_pdem = null;
                
                //受信タイムアウト処理中の場合は、タイマーを停止。
                if (m_thTimeout != null)
                {
                    // Any complete message counts as the answer to the single outstanding frame.
                    // Stopping WAITACK reopens the gate in OnRequestSendorQuery.
                    m_thTimeout.Stop(TIMEOUT.WAITACK);
                }

                //受信データありの場合
                if ((pdem.DataNum) > 0)
                {//受信データを解析して値を更新する。
                    // Replies that carry data go to OnResponseParam. Empty replies are
                    // acknowledgements and are handled by the switch below.
                    OnResponseParam(pdem.Command, pdem.Data);
                }
                else
                {
                    switch (pdem.Command)
                    {
                        //一定間隔でPCコネクションコマンドを繰り返し送信する。
                        case DataEditCommand.DseUpdPCConnection:
                            // This branch keeps the keep-alive loop alive. Each acknowledged
                            // frame, while IsPCConnection is true, schedules the next one after
                            // GetIntervalLiveCheck. After Disconnect(true) the flag is false, so
                            // the loop ends with the goodbye frame's reply.
                            if (IsPCConnection)
                            {
                                //DseUpdPCConnectionタイムアウトをセット。(送信側タイムマネージャのイベントより後に発火)
                                m_thTimeout.Start(TIMEOUT.SENDPCCONNECTION, GetIntervalLiveCheck());
                            }
                            else
                            {
                                //PCコネクション不許可時の応答受信
                                m_pdem = null;
                            }
                            break;

                        // 値を確認する場合
                        case DataEditCommand.DseUpdGain:
                        case DataEditCommand.DseUpdFilter:
                        case DataEditCommand.DseUpdMatrix:
                        case DataEditCommand.DseUpdXoverDelay:
                        case DataEditCommand.DseUpdDelay:
                        case DataEditCommand.DseUpdComp:
                        case DataEditCommand.DseUpdAttn:
                        case DataEditCommand.DseUpdMute:
                            // The empty acknowledgement of a parameter update goes to
                            // OnUpdDSPParam, which finds the send result callback registered
                            // under the same update command.
                            OnUpdDSPParam(pdem.Command);
                            break;

                        //SetデータWrite完了報告受信時
                        case DataEditCommand.DseExecuteWriteData:
                            // Write, reset and restart each have a single one-shot callback. It is
                            // cleared before it is invoked, so a repeated acknowledgement does
                            // nothing.
                            if(m_dlgExecuteWriteData != null)
                            {
                                Action _dlg = m_dlgExecuteWriteData;
                                m_dlgExecuteWriteData = null;
                                _dlg();
                            }
                            break;

                        //FactoryReset実行報告受信時
                        case DataEditCommand.DseFactoryReset:
                            if(m_dlgFactoryReset != null)
                            {
                                Action _dlg = m_dlgFactoryReset;
                                m_dlgFactoryReset = null;
                                _dlg();
                            }
                            break;

                        //Restart実行報告受信時
                        case DataEditCommand.DseExecuteRestart:
                            if(m_dlgExecuteRestart != null)
                            {
                                Action _dlg = m_dlgExecuteRestart;
                                m_dlgExecuteRestart = null;
                                _dlg();
                            }
                            break;

                        default:
                            break;
                    }
                }

                // Reposting the scheduler after every complete message is what releases the next
                // queued frame.
                DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));

                //FIFOQueueが空でない場合
                if (fq.GetCount() > 0)
                {
                    // Bytes of a further message already in the FIFO are parsed in a later
                    // dispatcher run through NotifyOnReceiveAsync, not in this call.
                    DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action<FIFOQueue>(NotifyOnReceiveAsync), fq);
                }
            }
            else
            {
                m_pdem = pdem;
            }
        }
        /// <summary>
        /// Builds and sends one frame for a queued send command. The layout is 'U', the command
        /// byte, a two-byte length passed through EndianHelper.Change, a count byte, then the
        /// payload; the length covers count plus payload. Example: 3 addresses of 4 bytes give a
        /// 12-byte payload, a 17-byte frame and a length of 13. With a count of 0 the frame is just
        /// the 4-byte header with length 0.
        /// </summary>
        private void ProcessSend(DataEditCommand command)
        {
            // 2044 is only the initial capacity. The stream grows if a batch's payload is larger.
            MemoryStream msSendData = new MemoryStream(2044);
            int nSendAddressNum = CreateSendEditData(command, msSendData);
            if (nSendAddressNum > 0)//送信対象アドレス数が1以上の場合
            {
                int nSendSize = Convert.ToInt32(msSendData.Length);
                //送信データ用メモリストリームを作成
                byte[] byteArraySendData = new byte[5 + nSendSize];
                BinaryWriter bw = new BinaryWriter(new MemoryStream(byteArraySendData));
                bw.Write(Encoding.ASCII.GetBytes("U"));
                bw.Write(Convert.ToByte(command));
                bw.Write(EndianHelper.Change(Convert.ToInt16(1 + nSendSize)));
                bw.Write(Convert.ToByte(nSendAddressNum));
                bw.Write(msSendData.ToArray());
                bw.Close();
                //送信オーダ。
                if (!m_thTimeoutDisconnect.IsEnabled((int)DISCONNECTORS.TOUT))//切断タイムアウト待ちでない場合
                {
                    // WAITACK is started before BeginSend, so even an immediate reply finds it
                    // running to stop. If the client is not connected, the frame is not sent, but
                    // the timer still runs and its expiry closes the link.
                    m_thTimeout.Start(TIMEOUT.WAITACK, g_nWaitAck);//この条件で無いと切断時エラー発生
                }
                if (Client != null && Client.Connected)
                {
                    Client.BeginSend(byteArraySendData, null);
                }
            }
            else
            {
                //送信対象アドレス数が0の場合
                //送信データ用メモリストリームを作成
                byte[] byteArraySendData = new byte[4];
                // The bare header is how commands without a payload go out, such as
                // DseExecuteWriteData, DseFactoryReset and DseExecuteRestart.
                BinaryWriter bw = new BinaryWriter(new MemoryStream(byteArraySendData));
                bw.Write(Encoding.ASCII.GetBytes("U"));
                bw.Write(Convert.ToByte(command));
                bw.Write(EndianHelper.Change(Convert.ToInt16(0)));
                bw.Close();
                //送信オーダ。
                if (!m_thTimeoutDisconnect.IsEnabled((int)DISCONNECTORS.TOUT))//切断タイムアウト待ちでない場合
                {
                    m_thTimeout.Start(TIMEOUT.WAITACK, g_nWaitAck);//この条件で無いと切断時エラー発生
                }
                if (Client != null && Client.Connected)
                {
                    Client.BeginSend(byteArraySendData, null);
                }
            }
        }

        /// <summary>
        /// Fills one frame's payload from a DSP-parameter address queue. Each dequeued address
        /// becomes bytes through the registered delegate, at most 50 per frame, so the count fits
        /// its byte. Example: 120 addresses go out as 50, 50 and 20, and after each of the first
        /// two frames the command is queued again and the scheduler reposted. Once the queue is
        /// drained, the address queue and data delegate are removed. That removal tells
        /// OnUpdDSPParam to drop the result callback after the final reply.
        /// </summary>
        private int CreateUpdateData(DataEditCommand command, MemoryStream ms)
        {
            int nSendAddressNum = 0;
            if (m_dicSendAddressList.ContainsKey(command))
            {
                BinaryWriter bwSend = new BinaryWriter(ms);
                if (m_dicSendDelegate.ContainsKey(command))
                {
                    Func<int, byte[]> _dlg = m_dicSendDelegate[command];
                    while (m_dicSendAddressList[command].Count > 0)
                    {
                        int nAddress = m_dicSendAddressList[command].Dequeue();
                        bwSend.Write(_dlg(nAddress));
                        ++nSendAddressNum;
                        if (nSendAddressNum >= 50)
                        {
                            break;
                        }
                    }

                    if (m_dicSendAddressList[command].Count <= 0)
                    {
                        m_dicSendAddressList[command] = null;
                        m_dicSendAddressList.Remove(command);
                        if (m_dicSendDelegate.ContainsKey(command))
                        {
                            m_dicSendDelegate[command] = null;
                            m_dicSendDelegate.Remove(command);
                        }
                    }
                    else
                    {
                        if (!m_queMustSend.Contains(command))
                        {
                            m_queMustSend.Enqueue(command);
                        }
                        DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
                    }
                }
            }
            return nSendAddressNum;
        }
        /// <summary>
        /// Builds the payload of single-value control commands. The Update* methods register an
        /// empty queue only as a marker. Both dictionary entries are removed before the delegate is
        /// called with 0, so each registration produces one frame. The count is 1 when a delegate
        /// was registered; otherwise it is 0, and ProcessSend sends a bare header.
        /// </summary>
        private int CreateCtrlData(DataEditCommand command, MemoryStream ms)
        {
            int nSendAddressNum = 0;
            if (m_dicSendAddressList.ContainsKey(command))
            {
                m_dicSendAddressList[command] = null;
                m_dicSendAddressList.Remove(command);
                if (m_dicSendDelegate.ContainsKey(command))
                {
                    Func<int, byte[]> _dlg = m_dicSendDelegate[command];
                    m_dicSendDelegate[command] = null;
                    m_dicSendDelegate.Remove(command);
                    byte[] abData = _dlg(0);
                    BinaryWriter bwSend = new BinaryWriter(ms);
                    bwSend.Write(abData);
                    nSendAddressNum = 1;
                }
            }
            return nSendAddressNum;
        }
        /// <summary>
        /// Payloads for the stored-data handshake. The area number is written as one byte, and
        /// Convert.ToByte throws above 255. DseNtfSendData adds the timestamp, and
        /// DseExecuteWriteData has no payload.
        /// </summary>
        private int CreateSyncData(DataEditCommand command, MemoryStream ms)
        {
            int nSendAddressNum = 0;
            switch (command)
            {
                case DataEditCommand.DseQryTimeStamp:
                case DataEditCommand.DseQryReadyData:
                    if (m_dicAreaNo.ContainsKey(command))
                    {
                        BinaryWriter bwSend = new BinaryWriter(ms);
                        int nAreaNo = m_dicAreaNo[command];
                        bwSend.Write(Convert.ToByte(nAreaNo));
                        nSendAddressNum = 1;
                    }
                    break;
                // The download's notify frame names the same area as the ReadyData query that
                // started the download, read from that command's entry.
                case DataEditCommand.DseNtfReceiveData:
                    if (m_dicAreaNo.ContainsKey(DataEditCommand.DseQryReadyData))
                    {
                        BinaryWriter bwSend = new BinaryWriter(ms);
                        int nAreaNo = m_dicAreaNo[DataEditCommand.DseQryReadyData];
                        bwSend.Write(Convert.ToByte(nAreaNo));
                        nSendAddressNum = 1;
                    }
                    break;
                case DataEditCommand.DseNtfSendData:
                    if (m_dlgRequireTimeStamp != null)
                    {
                        // The timestamp delegate is taken once. The area comes from the entry
                        // OnFTPSendStoredData stored under DseNtfSendData, and the timestamp from
                        // calling the delegate with that area and 0.
                        Func<int, int, ulong> _dlg = m_dlgRequireTimeStamp;
                        m_dlgRequireTimeStamp = null;
                        if (m_dicAreaNo.ContainsKey(command))
                        {
                            BinaryWriter bwSend = new BinaryWriter(ms);
                            int nAreaNo = m_dicAreaNo[command];
                            bwSend.Write(Convert.ToByte(nAreaNo));
                            ulong ulTimeStamp = _dlg(nAreaNo, 0);
                            for (int i = 0; i < 8; ++i)
                            {
                                // Multiplication binds tighter than the shift, so byte i holds
                                // bits from (7-i)*8 upward, most significant first. Example:
                                // 0x0102030405060708 is written as 01 02 03 04 05 06 07 08.
                                bwSend.Write(Convert.ToByte((ulTimeStamp >> (7 - i) * 8) & 0xFF));
                            }
                        }
                        nSendAddressNum = 1;
                    }
                    break;
                case DataEditCommand.DseExecuteWriteData:
                    nSendAddressNum = 0;
                    break;
            }
            return nSendAddressNum;
        }
        /// <summary>
        /// Chooses the payload builder for each command. DseUpdPCConnection carries one byte: 1
        /// while IsPCConnection is true, 0 after Disconnect(true). Commands not listed, such as
        /// DseFactoryReset and DseExecuteRestart, and DseUpdStaticData all return 0 and are sent as
        /// bare headers.
        /// </summary>
        private int CreateSendEditData(DataEditCommand command, MemoryStream ms)
        {
            int nSendAddressNum = 0;
            switch (command)
            {
                case DataEditCommand.DseUpdPCConnection:
                    ms.WriteByte(Convert.ToByte(IsPCConnection ? 1 : 0));
                    nSendAddressNum = 1;
                    break;
                case DataEditCommand.DseUpdGain:
                case DataEditCommand.DseUpdFilter:
                case DataEditCommand.DseUpdMatrix:
                case DataEditCommand.DseUpdXoverDelay:
                case DataEditCommand.DseUpdDelay:
                case DataEditCommand.DseUpdComp:
                case DataEditCommand.DseUpdAttn:
                case DataEditCommand.DseUpdMute:
                    {
                        nSendAddressNum = CreateUpdateData(command, ms);
                    }
                    break;
                case DataEditCommand.DseUpdUnitID:
                case DataEditCommand.DseUpdStore:
                case DataEditCommand.DseUpdPresetNo:
                case DataEditCommand.DseUpdMuteAll:
                case DataEditCommand.DseUpdFrontMute:
                case DataEditCommand.DseUpdFrontLock:
                case DataEditCommand.DseUpdCompare:
                    {
                        nSendAddressNum = CreateCtrlData(command, ms);
                    }
                    break;
                case DataEditCommand.DseQryTimeStamp:
                case DataEditCommand.DseQryReadyData:
                case DataEditCommand.DseNtfReceiveData:
                case DataEditCommand.DseNtfSendData:
                case DataEditCommand.DseExecuteWriteData:
                    {
                        nSendAddressNum = CreateSyncData(command, ms);
                    }
                    break;
                case DataEditCommand.DseUpdStaticData:
                default:
                    break;
            }
            return nSendAddressNum;
        }

        /// <summary>
        /// 例外内容からファイアーウォールに設定アプリケーションのブロック報告かどうか
        /// </summary>
        /// <param name="error">例外</param>
        /// <returns>ブロック報告の場合true</returns>
        bool CheckFirewallError(Exception error)
        {
            // Only a WebException whose message contains the FTP reply text "227 Entering Passive
            // Mode" matches. The FTP callbacks then report -2 instead of -1.
            if (typeof(System.Net.WebException).IsInstanceOfType(error))
            {
                Regex regexWebException = new Regex("227 Entering Passive Mode");
                Match match = regexWebException.Match(error.Message);
                if (match.Success)
                    return true;
            }
            return false;
        }

        void SendStoredData(int areaNo, bool isFinal)
        {
            string sFileName = null;
            if (1 <= areaNo && areaNo <= 17)
            {
                sFileName = string.Format("preset{0:D02}.dat", areaNo);
            }
            else if (areaNo <= 19)
            {
                sFileName = string.Format("static{0:D02}.dat", areaNo - 17);
            }
            if (sFileName != null && m_dlgRequireStoredData != null)
            {
                byte[] abData = m_dlgRequireStoredData(areaNo, 0);
                if (abData != null)
                {
                    MemoryStream ms = new MemoryStream(abData);
                    string sDestUri = string.Format("ftp://{0}/{1}", TargetIPAddress, sFileName);
                    FTPClient.UploadFile(sDestUri, ms, OnFTPSendStoredData, !isFinal/*fast*/);
                    m_thTimeout.Start(TIMEOUT.FTPWAIT, g_nWaitReceive);
                }
            }
        }

        /// <summary>
        /// Download step, run when the ReadyData reply arrives. It uses the same area-to-file
        /// mapping as SendStoredData, runs fast unless this is the final area, and delivers its
        /// result to OnFTPReceiveStoredData. FTPWAIT is armed only when a file name was found.
        /// </summary>
        void ReceiveStoredData(int areaNo, bool lastReceive)
        {
            string sFileName = null;
            if (1 <= areaNo && areaNo <= 17)
            {
                sFileName = string.Format("preset{0:D02}.dat", areaNo);
            }
            else if (areaNo <= 19)
            {
                sFileName = string.Format("static{0:D02}.dat", areaNo - 17);
            }
            if (sFileName != null)
            {
                string sSourceUri = string.Format("ftp://{0}/{1}", TargetIPAddress, sFileName);
                FTPClient.DownloadFile(sSourceUri, OnFTPReceiveStoredData, !lastReceive/*fast*/);
                m_thTimeout.Start(TIMEOUT.FTPWAIT, g_nWaitReceive);
            }
        }

        /// <summary>
        /// sUri(ファイル名を含むURI)からファイル名だけを切り出して返します。拡張子もトリムされます。
        /// </summary>
        /// <param name="sUri"></param>
        /// <returns>ファイル名だけが格納された文字列</returns>
        static string GetFileNameFromUriWithoutExtention(string sUri)
        {
            var lsttemp = sUri.Split('/');
            var temp = lsttemp[lsttemp.Length-1].Split('.');
            return temp[0];
        }

        /// <summary>
        /// ファイル名sFileNameからAreaNoを取得します。
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns>ファイル名から取得したAreaNo</returns>
        static int GetAreaNoFromFileName(string sFileName)
        {
            // Reverses the file naming of SendStoredData: preset03 gives 3, and static02 gives 17
            // + 2 = 19. Any other prefix gives 0. A name shorter than six characters makes
            // Substring throw, and a non-numeric suffix makes Convert.ToInt32 throw.
            int nAreaNo = 0;
            if (sFileName.Substring(0, 6).Equals("preset"))
            {
                string temp = sFileName.Substring(6);
                nAreaNo = Convert.ToInt32(temp);
            }
            if (sFileName.Substring(0, 6).Equals("static"))
            {
                string temp = sFileName.Substring(6);
                nAreaNo = Convert.ToInt32(temp) + 17;
            }
            return nAreaNo;
        }


        /// <summary>
        /// StoredData送信完了時の応答を処理します。
        /// </summary>
        /// <param name="FTPResult">FTPコールバック結果</param>
        void OnFTPSendStoredData(object sender, FTPResultEventArgs e)
        {
            try
            {
                //タイマー停止
                if (m_thTimeout != null)
                {
                    // The transfer has finished, so its FTPWAIT timer must not close the link.
                    m_thTimeout.Stop(TIMEOUT.FTPWAIT);
                }
                // エラー処理
                if (!e.IsSuccess)
                {
                    // On failure the caller gets area 0 with -1, or -2 for the passive-mode error.
                    // The upload ends here, without a notify frame.
                    int nResult = -1;
                    if (CheckFirewallError(e.Error))
                    {
                        nResult = -2;
                    }
                    if (m_dlgNotifySendStoredData != null)
                    {
                        Action<int, int> _dlg = m_dlgNotifySendStoredData;
                        m_dlgNotifySendStoredData = null;
                        _dlg(0,nResult);
                    }
                    return;
                }

                //成功時1
                string sFileName = GetFileNameFromUriWithoutExtention(e.RequestUri.OriginalString);
                // The area is recovered from the request URI rather than from a field. It is
                // stored under DseNtfSendData so CreateSyncData can send it with the timestamp.
                // The caller hears of success only when that frame's reply reaches OnNtfSendData.
                int nAreaNo = GetAreaNoFromFileName(sFileName);
                DataEditCommand command = DataEditCommand.DseNtfSendData;
                m_dicAreaNo[command] = nAreaNo;
                if (!m_queMustSend.Contains(command))
                {
                    m_queMustSend.Enqueue(command);
                }
                DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            }
            catch(Exception err)
            {
                LoggingHelper.ErrorLog(err);
            }
        }

        /// <summary>
        /// 指定パスに指定streamのファイルを保存します。既にある場合は上書き保存する。
        /// </summary>
        /// <param name="sPath">保存先フルパス</param>
        /// <param name="ms">保存したい内容</param>
        /// <returns>true:成功 false:失敗</returns>
        static bool SaveToFile(string sPath, Stream ms)
        {
            // Copies the stream from its current position to sPath in 8192-byte blocks, creating
            // or overwriting the file, and returns true. An empty stream returns true without
            // touching the file. Exceptions are logged and give false, and the file is closed in
            // every case.
            FileStream fs = null;
            try
            {
                // 厳密に指定権限を設定
                FileIOPermission perm = new FileIOPermission(PermissionState.None);
                perm.SetPathList(FileIOPermissionAccess.Write, sPath);

                // ベースとなるストリーム(ファイル)を書き込み権限で開く
                long lstreamsize = ms.Length;
                if (lstreamsize > 0)
                {
                    fs = new FileStream(sPath, FileMode.Create);
                    int readSize;
                    byte[] buff = new byte[8192];
                    while (lstreamsize > 0)
                    {
                        readSize = ms.Read(buff, 0, buff.Length);
                        fs.Write(buff, 0, readSize);
                        lstreamsize -= readSize;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LoggingHelper.ErrorLog(e);
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
            return false;
        }

        /// <summary>
        /// StoredData受信完了時の応答を処理します。
        /// </summary>
        /// <param name="FTPResult">FTPコールバック結果</param>
        void OnFTPReceiveStoredData(object sender, FTPResultEventArgs e)
        {
            try
            {
                //タイマー停止
                if (m_thTimeout != null)
                {
                    m_thTimeout.Stop(TIMEOUT.FTPWAIT);
                }
                // エラー処理
                if (!e.IsSuccess)
                {
                    // On failure the download callback gets the area parsed from the file name,
                    // null data, and -1 or -2. No notify frame is sent.
                    int nResult = -1;
                    if (CheckFirewallError(e.Error))
                    {
                        nResult = -2;
                    }
                    if (m_dlgReadyForStoredData != null)
                    {
                        int nAreaNoFileName = GetAreaNoFromFileName(GetFileNameFromUriWithoutExtention(e.RequestUri.OriginalString));
                        Action<int, byte[], int> _dlg = m_dlgReadyForStoredData;
                        m_dlgReadyForStoredData = null;
                        _dlg(nAreaNoFileName, null, nResult);
                    }
                    return;
                }

                string sFileName = GetFileNameFromUriWithoutExtention(e.RequestUri.OriginalString);
                string sLocalUri = string.Format("{0}{1}.dat", TempPath, sFileName);
                if (sLocalUri == null || sFileName == null)
                    return;

                //成功時は受信バッファに受信結果を格納する。
                m_receivedData = new byte[Convert.ToInt32(e.ReceivedStream.Length)];
                // The received stream is copied into the freshly sized m_receivedData, replacing
                // any earlier download. The bytes stay there until OnNtfReceiveData hands them to
                // the caller, once the unit acknowledges DseNtfReceiveData.
                e.ReceivedStream.CopyTo(new MemoryStream(m_receivedData));

                DataEditCommand command = DataEditCommand.DseNtfReceiveData;
                if (!m_queMustSend.Contains(command))
                {
                    m_queMustSend.Enqueue(command);
                }
                DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            }
            catch (Exception err)
            {
                LoggingHelper.ErrorLog(err);
                int nAreaNoFileName = GetAreaNoFromFileName(GetFileNameFromUriWithoutExtention(e.RequestUri.OriginalString));
                Action<int, byte[], int> _dlg = m_dlgReadyForStoredData;
                m_dlgReadyForStoredData = null;
                // An exception anywhere in this handler reaches the download callback as -3, with
                // null data.
                _dlg(nAreaNoFileName, null, -3); //-3は内部エラー
            }
        }

        /// <summary>
        /// 指定したDSPコマンドから対応するParameterCopyの注文を返します。
        /// </summary>
        /// <param name="command">注文</param>
        /// <returns>キーに対応する値</returns>
        int GetPMOrderFromCommand(DataEditCommand command)
        {
            // Query commands sit 32 above their order, e.g. order 8 is command value 40, and
            // GetCommandFromPMOrder reverses this. OnQryDSPParam and OnUpdDSPParam pass this
            // difference to their callbacks as the key.
            return (int)command - 32;
        }

        /// <summary>
        /// 指定したParameterCopyの注文から対応するDSPコマンドを返します。
        /// </summary>
        /// <param name="pmOrder">注文</param>
        /// <returns>キーに対応する値</returns>
        DataEditCommand GetCommandFromPMOrder(int pmOrder)
        {
            return (DataEditCommand)(pmOrder + 32);
        }

        #region Receive

        /// <summary>
        /// PCコネクション要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryPCConnection(List<byte[]> lstData)
        {
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                // Only the first element and its first byte are read. The result callback is
                // one-shot, so a later reply without a new registration produces no call.
                byte[] abData = lstData[0];
                if(abData.Length > 0)
                {
                    int temp = (int)abData[0];
                    if (m_dlgResultPCConnection != null)
                    {
                        Action<int> _dlg = m_dlgResultPCConnection;
                        m_dlgResultPCConnection = null;
                        _dlg(temp);
                    }
                }
            }
        }

        /// <summary>
        /// UnitID要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryUnitID(List<byte[]> lstData)
        {
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                byte[] abData = lstData[0];
                if (abData.Length > 0)
                {
                    // The unit id is a single byte, so the reported value is always between 0 and
                    // 255.
                    int temp = (int)abData[0];
                    if (m_dlgResultUnitID != null)
                    {
                        Action<int> _dlg = m_dlgResultUnitID;
                        m_dlgResultUnitID = null;
                        _dlg(temp);
                    }
                }
            }
        }

        /// <summary>
        /// VersionNo要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryVersionNo(List<byte[]> lstData)
        {
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                byte[] abData = lstData[0];
                // Two four-byte values, most significant byte first. Bytes 00 01 02 03 give a CPU
                // version of 0x00010203, and bytes 4 to 7 form the DSP version the same way. Data
                // shorter than eight bytes is ignored, and the callback stays pending.
                if (abData.Length >= 8)
                {
                    uint cpuFirmVer = 0;
                    int i;
                    for (i = 0; i < 4; ++i)
                    {
                        cpuFirmVer <<= 8;
                        cpuFirmVer |= (uint)abData[i + 0];
                    }
                    uint dspFirmVer = 0;
                    for (int j = 0; j < 4; ++j)
                    {
                        dspFirmVer <<= 8;
                        dspFirmVer |= (uint)abData[j + 4];
                    }
                    if (m_dlgResultVersionNo != null)
                    {
                        Action<uint, uint> _dlg = m_dlgResultVersionNo;
                        m_dlgResultVersionNo = null;
                        _dlg(cpuFirmVer, dspFirmVer);
                    }
                }
            }
        }

        /// <summary>
        /// EditStatus要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryEditStatus(List<byte[]> lstData)
        {
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                byte[] abData = lstData[0];
                if (abData.Length > 0)
                {
                    int temp = abData[0];

                    if (m_dlgResultEditStatus != null)
                    {
                        Action<int> _dlg = m_dlgResultEditStatus;
                        m_dlgResultEditStatus = null;
                        _dlg(temp);
                    }
                }
            }
        }

        /// <summary>
        /// PresetNo要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryPresetNo(List<byte[]> lstData)
        {
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                byte[] abData = lstData[0];
                if (abData.Length > 0)
                {
                    int temp = abData[0];

                    if (m_dlgResultPresetNo != null)
                    {
                        Action<int> _dlg = m_dlgResultPresetNo;
                        m_dlgResultPresetNo = null;
                        _dlg(temp);
                    }
                }
            }
        }

        /// <summary>
        /// MuteAll要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryMuteAll(List<byte[]> lstData)
        {
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                byte[] abData = lstData[0];
                if (abData.Length > 0)
                {
                    // Any nonzero byte means on.
                    bool temp = abData[0] == 0 ? false : true;

                    if (m_dlgResultMuteAll != null)
                    {
                        Action<bool> _dlg = m_dlgResultMuteAll;
                        m_dlgResultMuteAll = null;
                        _dlg(temp);
                    }
                }
            }
        }

        /// <summary>
        /// FrontMute要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryFrontMute(List<byte[]> lstData)
        {
            // Six flags, one per byte from the start, with nonzero meaning on. A reply shorter
            // than six bytes is ignored, and the callback stays pending.
            const int nDataLength = 6;
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                byte[] abData = lstData[0];
                if (abData.Length >= nDataLength)
                {
                    bool[] temp = new bool[] { false, false, false, false, false, false };
                    for (int i = 0; i < nDataLength; ++i)
                    {
                        temp[i] = abData[i] == 0 ? false : true;
                    }
                    if (m_dlgResultFrontMute != null)
                    {
                        Action<bool[]> _dlg = m_dlgResultFrontMute;
                        m_dlgResultFrontMute = null;
                        _dlg(temp);
                    }
                }
            }
        }

        /// <summary>
        /// ContactIn要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryCCStatus(List<byte[]> lstData)
        {
            // Four flags read the same way as FrontMute. A reply shorter than four bytes leaves
            // the callback pending.
            const int nDataLength = 4;
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                byte[] abData = lstData[0];
                if (abData.Length >= nDataLength)
                {
                    bool[] temp = new bool[]{false,false,false,false};
                    for (int i = 0; i < nDataLength; ++i)
                    {
                        temp[i] = abData[i] == 0 ? false : true;
                    }
                    if (m_dlgResultContactIn != null)
                    {
                        Action<bool[]> _dlg = m_dlgResultContactIn;
                        m_dlgResultContactIn = null;
                        _dlg(temp);
                    }
                }
            }
        }

        /// <summary>
        /// FANStatus要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryFANStatus(List<byte[]> lstData)
        {
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                byte[] abData = lstData[0];
                if (abData.Length > 0)
                {
                    bool temp = abData[0] == 0 ? false : true;

                    if (m_dlgResultFANStatus != null)
                    {
                        Action<bool> _dlg = m_dlgResultFANStatus;
                        m_dlgResultFANStatus = null;
                        _dlg(temp);
                    }
                }
            }
        }

        /// <summary>
        /// FrontLock要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryFrontLock(List<byte[]> lstData)
        {
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                byte[] abData = lstData[0];
                if (abData.Length > 0)
                {
                    bool temp = abData[0] == 0 ? false : true;

                    if (m_dlgResultFrontLock != null)
                    {
                        Action<bool> _dlg = m_dlgResultFrontLock;
                        m_dlgResultFrontLock = null;
                        _dlg(temp);
                    }
                }
            }
        }

        /// <summary>
        /// DSPParam要求受信時の応答を処理します。
        /// </summary>
        /// <param name="command">送受信コマンド</param>
        /// <param name="lstData">受信データ</param>
        void OnQryDSPParam(DataEditCommand command, List<byte[]> lstData)
        {
            // Each element of the reply is one parameter's data, and the callback runs once per
            // element with the same key (command value minus 32). The callback is kept across
            // batches. It is dropped only by the reply that arrives after the address queue has
            // been fully sent, e.g. the third reply of a 50/50/20 split.
            if (m_dicQueryResultDelegate.ContainsKey(command))
            {
                foreach (byte[] abData in lstData)
                {
                    int key = GetPMOrderFromCommand(command);
                    m_dicQueryResultDelegate[command](key, abData);
                }
                //受信側アドレスキューがなくなった場合
                if (!m_dicQueryAddressList.ContainsKey(command))
                {
                    m_dicQueryResultDelegate[command] = null;
                    m_dicQueryResultDelegate.Remove(command);
                }
            }
        }

        /// <summary>
        /// DSPParam更新応答受信時の応答を処理します。
        /// </summary>
        /// <param name="command">送受信コマンド</param>
        void OnUpdDSPParam(DataEditCommand command)
        {
            // Called once per acknowledged batch. The callback is removed only when the address
            // queue is already gone, which CreateUpdateData does while building the last batch.
            if (m_dicSendResultDelegate.ContainsKey(command))
            {
                int key = GetPMOrderFromCommand(command);
                m_dicSendResultDelegate[command](key);

                //送信側アドレスキューがなくなった場合
                if (!m_dicSendAddressList.ContainsKey(command))
                {
                    m_dicSendResultDelegate[command] = null;
                    m_dicSendResultDelegate.Remove(command);
                }
            }
        }


        /// <summary>
        /// TimeStamp要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryTimeStamp(List<byte[]> lstData)
        {
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                byte[] abData = lstData[0];
                if (abData.Length > 0)
                {
                    // The reply layout is byte 0 for the area, bytes 1 to 8 for the timestamp
                    // (most significant first), and bytes 9 to 12 for a four-byte value passed on
                    // as the third argument. The fourth argument is always 0.
                    int nAreaNo = abData[0];
                    ulong ulTimeStamp = 0;
                    int i;
                    for (i = 0; i < 8; ++i)
                    {
                        ulTimeStamp <<= 8;
                        ulTimeStamp |= (ulong)abData[i + 1];
                    }
                    uint ulAreaNo = 0;
                    for (int j = 0; j < 4; ++j)
                    {
                        ulAreaNo <<= 8;
                        ulAreaNo |= (uint)abData[j + 9];
                    }

                    if (m_dlgResultTimeStamp != null)
                    {
                        Action<int, ulong, uint, int> _dlg = m_dlgResultTimeStamp;
                        m_dlgResultTimeStamp = null;
                        _dlg(nAreaNo, ulTimeStamp, ulAreaNo, 0);
                    }
                }
            }
        }

        /// <summary>
        /// ReadyData要求受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnQryReadyData(List<byte[]> lstData)
        {
            //lstDataは1個の前提。
            if (lstData.Count > 0)
            {
                byte[] abData = lstData[0];
                if (abData.Length > 0)
                {
                    // The area is taken from the reply, not from the request. m_isFinalAreaNo, set
                    // by the matching DownloadStoredData, decides whether the FTP download runs
                    // fast.
                    int nAreaNo = abData[0]; //AreaIDはないので、とりあえず拾う
                    ReceiveStoredData(nAreaNo, m_isFinalAreaNo);
                }
            }
        }

        /// <summary>
        /// ReceiveData通知受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnNtfReceiveData(List<byte[]> lstData)
        {
            // This ends the download handshake. The callback gets the area from the reply, the
            // bytes saved by OnFTPReceiveStoredData, and 0. It is cleared before the reply is
            // examined.
            if (m_dlgReadyForStoredData != null)
            {
                Action<int, byte[], int> _dlg = m_dlgReadyForStoredData;
                m_dlgReadyForStoredData = null;
                //lstDataは1個の前提。
                if (lstData.Count > 0)
                {
                    byte[] abData = lstData[0];
                    if (abData.Length > 0)
                    {
                        int nAreaNo = abData[0]; //AreaIDはないので、とりあえず拾う
                        _dlg(nAreaNo, m_receivedData, 0);
                    }
                }
            }
        }

        /// <summary>
        /// SendData通知受信時の応答を処理します。
        /// </summary>
        /// <param name="lstData">受信データ</param>
        void OnNtfSendData(List<byte[]> lstData)
        {
            // This ends the upload handshake. The data delegate is released, and the send callback
            // gets the area from the reply and 0.
            m_dlgRequireStoredData = null;
            if (m_dlgNotifySendStoredData != null)
            {
                Action<int, int> _dlg = m_dlgNotifySendStoredData;
                m_dlgNotifySendStoredData = null;
                //lstDataは1個の前提。
                if (lstData.Count > 0)
                {
                    byte[] abData = lstData[0];
                    if (abData.Length > 0)
                    {
                        int nAreaNo = abData[0];
                        _dlg(nAreaNo, 0);
                    }
                }
            }
        }

        #endregion Receive

        /// <summary>
        /// データ要求受信時の応答(結果)を処理します。
        /// </summary>
        /// <param name="command">送受信コマンド</param>
        /// <param name="lstData">受信データ</param>
        void OnResponseParam(DataEditCommand command, List<byte[]> lstData)
        {
            // Routes replies that carry data, by command. Commands with no case here, such as the
            // unit-name or port queries, are parsed but produce no callback.
            switch (command)
            {
                //PCコネクションクエリ
                case DataEditCommand.DseQryPCConnection:
                    OnQryPCConnection(lstData);
                    break;

                //UnitIDクエリ
                case DataEditCommand.DseQryUnitID:
                    OnQryUnitID(lstData);
                    break;
                //VersionNoクエリ
                case DataEditCommand.DseQryVersionNo:
                    OnQryVersionNo(lstData);
                    break;
                //EditStatusクエリ
                case DataEditCommand.DseQryEditStatus:
                    OnQryEditStatus(lstData);
                    break;
                //PrestNoクエリ
                case DataEditCommand.DseQryPresetNo:
                    OnQryPresetNo(lstData);
                    break;
                //MuteAllクエリ
                case DataEditCommand.DseQryMuteAll:
                    OnQryMuteAll(lstData);
                    break;
                //FrontMuteクエリ
                case DataEditCommand.DseQryFrontMute:
                    OnQryFrontMute(lstData);
                    break;
                //ContactINクエリ
                case DataEditCommand.DseQryCCStatus:
                    OnQryCCStatus(lstData);
                    break;
                //FANStatusクエリ
                case DataEditCommand.DseQryFANStatus:
                    OnQryFANStatus(lstData);
                    break;
                //FrontLockクエリ
                case DataEditCommand.DseQryFrontLock:
                    OnQryFrontLock(lstData);
                    break;

                //DSPParamクエリ
                case DataEditCommand.DseQryGain:
                case DataEditCommand.DseQryFilter:
                case DataEditCommand.DseQryMatrix:
                case DataEditCommand.DseQryXoverDelay:
                case DataEditCommand.DseQryDelay:
                case DataEditCommand.DseQryComp:
                case DataEditCommand.DseQryAttn:
                case DataEditCommand.DseQryMute:
                    OnQryDSPParam(command, lstData);
                    break;

                //TimeStampクエリ
                case DataEditCommand.DseQryTimeStamp:
                    OnQryTimeStamp(lstData);
                    break;

                //ReadyDataクエリ
                case DataEditCommand.DseQryReadyData:
                    OnQryReadyData(lstData);
                    break;

                //ReceiveData通知
                case DataEditCommand.DseNtfReceiveData:
                    OnNtfReceiveData(lstData);
                    break;

                //SendData通知
                case DataEditCommand.DseNtfSendData:
                    OnNtfSendData(lstData);
                    break;

                default:
                    break;

            }
        }

        /// <summary>
        /// Sends a query without a payload, as the bare 4-byte header with length 0. WAITACK is
        /// started under the same rule as in ProcessSend.
        /// </summary>
        void QueryWithoutContents(DataEditCommand command)
        {
            //リモート情報一括取得データの場合
            byte[] byteArraySendData = new byte[4];
            BinaryWriter bw = new BinaryWriter(new MemoryStream(byteArraySendData));
            bw.Write(Encoding.ASCII.GetBytes("U"));
            bw.Write(Convert.ToByte(command));
            bw.Write(EndianHelper.Change(Convert.ToInt16(0)));
            bw.Close();
            //送信
            if (!m_thTimeoutDisconnect.IsEnabled((int)DISCONNECTORS.TOUT))//切断タイムアウト待ちでない場合
            {
                m_thTimeout.Start(TIMEOUT.WAITACK, g_nWaitAck);//この条件で無いと切断時エラー発生
            }
            if (Client != null && Client.Connected)
            {
                Client.BeginSend(byteArraySendData, null);
            }
        }

        /// <summary>
        /// Sends one batch of a DSP-parameter query, using the same frame layout as ProcessSend.
        /// When there is nothing to send, no timer is started and the scheduler is simply posted
        /// again so it moves on to the next command.
        /// </summary>
        void QueryDSPParam(DataEditCommand command)
        {
            MemoryStream msSendData = new MemoryStream(2044);
            int nSendAddressNum = CreateQueryEditData(command, msSendData);
            if (nSendAddressNum > 0)//送信対象アドレス数が1以上の場合
            {
                int nSendSize = Convert.ToInt32(msSendData.Length);
                //送信データ用メモリストリームを作成
                byte[] byteArraySendData = new byte[5 + nSendSize];
                BinaryWriter bw = new BinaryWriter(new MemoryStream(byteArraySendData));
                bw.Write(Encoding.ASCII.GetBytes("U"));
                bw.Write(Convert.ToByte(command));
                bw.Write(EndianHelper.Change(Convert.ToInt16(1 + nSendSize)));
                bw.Write(Convert.ToByte(nSendAddressNum));
                bw.Write(msSendData.ToArray());
                bw.Close();
                //送信オーダ。
                if (!m_thTimeoutDisconnect.IsEnabled((int)DISCONNECTORS.TOUT))//切断タイムアウト待ちでない場合
                {
                    m_thTimeout.Start(TIMEOUT.WAITACK, g_nWaitAck);//この条件で無いと切断時エラー発生
                }
                if (Client != null && Client.Connected)
                {
                    Client.BeginSend(byteArraySendData, null);
                }
            }
            else
            {
                //送信対象アドレスがない場合は改めてイベントを発生させて、次の送信処理を行わせる
                DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            }
        }

        /// <summary>
        /// Query処理を行います。
        /// </summary>
        /// <param name="command">送信要求</param>
        void ProcessQuery(DataEditCommand command)
        {
            // Fixed status queries go out as bare headers. Every other query command here comes
            // from QueryParam and carries a batch of addresses.
            switch (command)
            {
                case DataEditCommand.DseQryPCConnection:
                case DataEditCommand.DseQryUnitID:
                case DataEditCommand.DseQryVersionNo:
                case DataEditCommand.DseQryEditStatus:
                case DataEditCommand.DseQryPresetNo:
                case DataEditCommand.DseQryMuteAll:
                case DataEditCommand.DseQryFrontMute:
                case DataEditCommand.DseQryCCStatus:
                case DataEditCommand.DseQryFANStatus:
                case DataEditCommand.DseQryFrontLock:
                case DataEditCommand.DseQryUnitName:
                case DataEditCommand.DseQryCtrlPort:
                case DataEditCommand.DseQryPriRef:
                case DataEditCommand.DseQrySwitchSH:
                case DataEditCommand.DseQrySecuritySet: 
                    QueryWithoutContents(command);
                    break;
                default:
                    QueryDSPParam(command);
                    break;
            }
        }

        /// <summary>
        /// Query counterpart of CreateUpdateData. It sends up to 50 addresses per frame and
        /// re-queues the rest, posting the scheduler again. When the queue drains, the address
        /// queue and data delegate are removed, and the result callback is left for OnQryDSPParam
        /// to drop.
        /// </summary>
        int CreateQueryEditData(DataEditCommand command, MemoryStream ms)
        {
            int nSendAddressNum = 0;
            if (m_dicQueryAddressList.ContainsKey(command))
            {
                BinaryWriter bwSend = new BinaryWriter(ms);
                if (m_dicQueryDelegate.ContainsKey(command))
                {
                    Func<int, byte[]> _dlg = m_dicQueryDelegate[command];
                    while (m_dicQueryAddressList[command].Count > 0)
                    {
                        int nAddress = m_dicQueryAddressList[command].Dequeue();
                        bwSend.Write(_dlg(nAddress));
                        ++nSendAddressNum;
                        if (nSendAddressNum >= 50)
                        {
                            break;
                        }
                    }
                }
                if (m_dicQueryAddressList[command].Count <= 0)
                {
                    m_dicQueryAddressList[command] = null;
                    m_dicQueryAddressList.Remove(command);
                    if (m_dicQueryDelegate.ContainsKey(command))
                    {
                        m_dicQueryDelegate[command] = null;
                        m_dicQueryDelegate.Remove(command);
                    }
                }
                else
                {
                    if (!m_queMustQuery.Contains(command))
                    {
                        m_queMustQuery.Enqueue(command);
                    }
                    DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
                }
            }
            return nSendAddressNum;
        }

        int GetIntervalLiveCheck()
        {
            // The keep-alive interval comes from the PCConnection entry in the IntervalSettings
            // section for this application. 15000 is used when the profile has none.
            return ProfileHelper.GetProfileInt(m_sAppName, "IntervalSettings", "PCConnection", g_nIntervalLiveCheck);
        }

        /// <summary>
        /// PCコネクションのQueryを行います。
        /// </summary>
        /// <param name="dlgResultPCConnection">PCコネクション応答時の結果通知デリゲート<param>
        public void QueryPCConnection(Action<int> dlgResultPCConnection)
        {
            //クエリ注文の登録
            DataEditCommand command = DataEditCommand.DseQryPCConnection;
            // All status queries follow one pattern. The command is queued only once however often
            // the method is called, and the latest callback replaces any pending one, so only the
            // last caller hears the reply.
            if (!m_queMustQuery.Contains(command))
            {
                m_queMustQuery.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            // The callback is assigned after the post, but BeginInvoke only queues the scheduler.
            // On the dispatcher thread, the callback is therefore in place before the frame can go
            // out.
            m_dlgResultPCConnection = dlgResultPCConnection;
        }

        /// <summary>
        /// UnitIDのQueryを行います。
        /// </summary>
        /// <param name="dlgResultUnitID">UnitID応答時の結果通知デリゲート<param>
        public void QueryUnitID(Action<int> dlgResultUnitID)
        {
            //クエリ注文の登録
            DataEditCommand command = DataEditCommand.DseQryUnitID;
            if (!m_queMustQuery.Contains(command))
            {
                m_queMustQuery.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            m_dlgResultUnitID = dlgResultUnitID;
        }
        /// <summary>
        /// VersionNoのQueryを行います。
        /// </summary>
        /// <param name="dlgResultVersionNo">VersionNo応答時の結果通知デリゲート<param>
        public void QueryVersionNo(Action<uint, uint> dlgResultVersionNo)
        {
            //クエリ注文の登録
            DataEditCommand command = DataEditCommand.DseQryVersionNo;
            if (!m_queMustQuery.Contains(command))
            {
                m_queMustQuery.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            m_dlgResultVersionNo = dlgResultVersionNo;
        }

        /// <summary>
        /// リモート情報のQueryを行います。
        /// </summary>
        /// <param name="dlgResultEditStatus">EditStatus応答時の結果通知デリゲート<param>
        /// <param name="dlgResultPresetNo">PresetNo応答時の結果通知デリゲート<param>
        public void QueryRemoteInfo(Action<int> dlgResultEditStatus,
                                    Action<int> dlgResultPresetNo)
        {
            //クエリ注文の登録
            QueryEditStatus(dlgResultEditStatus);
            // EditStatus is queued before PresetNo, and frames go out one at a time, so the two
            // replies arrive in that order.
            QueryPresetNo(dlgResultPresetNo);
        }

        /// <summary>
        /// リモート情報の続きをすべてQueryを行います。
        /// </summary>
        /// <param name="dlgResultMuteAll">MuteAll応答時の結果通知デリゲート<param>
        /// <param name="dlgResultFrontMute">FrontMute応答時の結果通知デリゲート<param>
        /// <param name="dlgResultContactIn">ContactIn応答時の結果通知デリゲート<param>
        /// <param name="dlgResultFANStatus">FANStatus応答時の結果通知デリゲート<param>
        /// <param name="dlgResultFrontLock">FrontLock応答時の結果通知デリゲート<param>
        public void QueryRemoteInfo2(Action<bool> dlgResultMuteAll,
                                    Action<bool[]> dlgResultFrontMute,
                                    Action<bool[]> dlgResultCCStatus,
                                    Action<bool> dlgResultFANStatus,
                                    Action<bool> dlgResultFrontLock)
        {
            //クエリ注文の登録
            QueryMuteAll(dlgResultMuteAll);
            // These are five separate frames, each sent only after the previous reply has arrived.
            QueryFrontMute(dlgResultFrontMute);
            QueryCCStatus(dlgResultCCStatus);
            QueryFANStatus(dlgResultFANStatus);
            QueryFrontLock(dlgResultFrontLock);
        }

        /// <summary>
        /// EditStatusのQueryを行います。
        /// </summary>
        /// <param name="dlgResultEditStatus">EditStatus応答時の結果通知デリゲート<param>
        public void QueryEditStatus(Action<int> dlgResultEditStatus)
        {
            //クエリ注文の登録
            DataEditCommand command = DataEditCommand.DseQryEditStatus;
            if (!m_queMustQuery.Contains(command))
            {
                m_queMustQuery.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            m_dlgResultEditStatus = dlgResultEditStatus;
        }

        /// <summary>
        /// PresetNoのQueryを行います。
        /// </summary>
        /// <param name="dlgResultPresetNo">PrestNo応答時の結果通知デリゲート<param>
        public void QueryPresetNo(Action<int> dlgResultPresetNo)
        {
            //クエリ注文の登録
            DataEditCommand command = DataEditCommand.DseQryPresetNo;
            if (!m_queMustQuery.Contains(command))
            {
                m_queMustQuery.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            m_dlgResultPresetNo = dlgResultPresetNo;
        }

        /// <summary>
        /// MuteAllのQueryを行います。
        /// </summary>
        /// <param name="dlgResultMuteAll">MuteAll応答時の結果通知デリゲート<param>
        public void QueryMuteAll(Action<bool> dlgResultMuteAll)
        {
            //クエリ注文の登録
            DataEditCommand command = DataEditCommand.DseQryMuteAll;
            if (!m_queMustQuery.Contains(command))
            {
                m_queMustQuery.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            m_dlgResultMuteAll = dlgResultMuteAll;
        }

        /// <summary>
        /// FrontMuteのQueryを行います。
        /// </summary>
        /// <param name="dlgResultFrontMute">FrontMute応答時の結果通知デリゲート<param>
        public void QueryFrontMute(Action<bool[]> dlgResultFrontMute)
        {
            //クエリ注文の登録
            DataEditCommand command = DataEditCommand.DseQryFrontMute;
            if (!m_queMustQuery.Contains(command))
            {
                m_queMustQuery.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            m_dlgResultFrontMute = dlgResultFrontMute;
        }

        /// <summary>
        /// ContactInのQueryを行います。
        /// </summary>
        /// <param name="dlgResultContactIn">ContactIn応答時の結果通知デリゲート<param>
        public void QueryCCStatus(Action<bool[]> dlgResultContactIn)
        {
            //クエリ注文の登録
            DataEditCommand command = DataEditCommand.DseQryCCStatus;
            if (!m_queMustQuery.Contains(command))
            {
                m_queMustQuery.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            m_dlgResultContactIn = dlgResultContactIn;
        }

        /// <summary>
        /// FANStatusのQueryを行います。
        /// </summary>
        /// <param name="dlgResultFANStatus">FANStatus応答時の結果通知デリゲート<param>
        public void QueryFANStatus(Action<bool> dlgResultFANStatus)
        {
            //クエリ注文の登録
            DataEditCommand command = DataEditCommand.DseQryFANStatus;
            if (!m_queMustQuery.Contains(command))
            {
                m_queMustQuery.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            m_dlgResultFANStatus = dlgResultFANStatus;
        }

        /// <summary>
        /// FrontLockのQueryを行います。
        /// </summary>
        /// <param name="dlgResultFrontLock">FrontLock応答時の結果通知デリゲート<param>
        public void QueryFrontLock(Action<bool> dlgResultFrontLock)
        {
            //クエリ注文の登録
            DataEditCommand command = DataEditCommand.DseQryFrontLock;
            if (!m_queMustQuery.Contains(command))
            {
                m_queMustQuery.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            m_dlgResultFrontLock = dlgResultFrontLock;
        }

        /// <summary>
        /// PCコネクションの送信を行います。
        /// </summary>
        /// <param name="dlgCreateSendData">送信データ取得デリゲート<param>
        public void UpdatePCConnection(Func<int, byte[]> dlgCreateSendData)
        {
            //送信注文の登録
            DataEditCommand command = DataEditCommand.DseUpdPCConnection;
            // Control sends share one pattern. The command is queued once, an empty queue marks
            // it, and the first delegate registered stays until the frame is built. For
            // DseUpdPCConnection, CreateSendEditData builds the frame from IsPCConnection, so this
            // delegate does not supply the byte sent.
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            //送信リクエストに1つしかないので、ここで本物の送信対象を登録する
            if(!m_dicSendAddressList.ContainsKey(command))
            {
                m_dicSendAddressList[command] = new Queue<int>();
            }
            if(!m_dicSendDelegate.ContainsKey(command))
            {
                m_dicSendDelegate[command] = dlgCreateSendData;
            }
        }

        /// <summary>
        /// UnitIDの送信を行います。
        /// </summary>
        /// <param name="dlgCreateSendData">送信データ取得デリゲート<param>
        public void UpdateUnitID(Func<int, byte[]> dlgCreateSendData)
        {
            //送信注文の登録
            DataEditCommand command = DataEditCommand.DseUpdUnitID;
            // The new id's bytes come from dlgCreateSendData(0) when CreateCtrlData builds the
            // frame. A second call before then keeps the first delegate.
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            //送信リクエストに1つしかないので、ここで本物の送信対象を登録する
            if(!m_dicSendAddressList.ContainsKey(command))
            {
                m_dicSendAddressList[command] = new Queue<int>();
            }
            if(!m_dicSendDelegate.ContainsKey(command))
            {
                m_dicSendDelegate[command] = dlgCreateSendData;
            }
        }

        /// <summary>
        /// Storeの送信を行います。
        /// </summary>
        /// <param name="dlgCreateSendData">送信データ取得デリゲート<param>
        public void ExecuteStore(Func<int, byte[]> dlgCreateSendData)
        {
            //送信注文の登録
            DataEditCommand command = DataEditCommand.DseUpdStore;
            // Sent through CreateCtrlData as one frame with the delegate's bytes for value 0.
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            //送信リクエストに1つしかないので、ここで本物の送信対象を登録する
            if (!m_dicSendAddressList.ContainsKey(command))
            {
                m_dicSendAddressList[command] = new Queue<int>();
            }
            if (!m_dicSendDelegate.ContainsKey(command))
            {
                m_dicSendDelegate[command] = dlgCreateSendData;
            }
        }

        /// <summary>
        /// PresetNoの送信を行います。
        /// </summary>
        /// <param name="dlgCreateSendData">送信データ取得デリゲート<param>
        public void UpdatePresetNo(Func<int, byte[]> dlgCreateSendData)
        {
            //送信注文の登録
            DataEditCommand command = DataEditCommand.DseUpdPresetNo;
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            //送信リクエストに1つしかないので、ここで本物の送信対象を登録する
            if(!m_dicSendAddressList.ContainsKey(command))
            {
                m_dicSendAddressList[command] = new Queue<int>();
            }
            if(!m_dicSendDelegate.ContainsKey(command))
            {
                m_dicSendDelegate[command] = dlgCreateSendData;
            }
        }

        /// <summary>
        /// CompareTargetの送信を行います。
        /// </summary>
        /// <param name="dlgCreateSendData">送信データ取得デリゲート<param>
        public void UpdateCompareTarget(Func<int, byte[]> dlgCreateSendData)
        {
            //送信注文の登録
            DataEditCommand command = DataEditCommand.DseUpdCompare;
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            //送信リクエストに1つしかないので、ここで本物の送信対象を登録する
            if(!m_dicSendAddressList.ContainsKey(command))
            {
                m_dicSendAddressList[command] = new Queue<int>();
            }
            if(!m_dicSendDelegate.ContainsKey(command))
            {
                m_dicSendDelegate[command] = dlgCreateSendData;
            }
        }

        /// <summary>
        /// MuteAllの送信を行います。
        /// </summary>
        /// <param name="dlgCreateSendData">送信データ取得デリゲート<param>
        public void UpdateMuteAll(Func<int, byte[]> dlgCreateSendData)
        {
            //送信注文の登録
            DataEditCommand command = DataEditCommand.DseUpdMuteAll;
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            //送信リクエストに1つしかないので、ここで本物の送信対象を登録する
            if(!m_dicSendAddressList.ContainsKey(command))
            {
                m_dicSendAddressList[command] = new Queue<int>();
            }
            if(!m_dicSendDelegate.ContainsKey(command))
            {
                m_dicSendDelegate[command] = dlgCreateSendData;
            }
        }

        /// <summary>
        /// FrontMuteの送信を行います。
        /// </summary>
        /// <param name="dlgCreateSendData">送信データ取得デリゲート<param>
        public void UpdateFrontMute(Func<int, byte[]> dlgCreateSendData)
        {
            //送信注文の登録
            DataEditCommand command = DataEditCommand.DseUpdFrontMute;
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            //送信リクエストに1つしかないので、ここで本物の送信対象を登録する
            if(!m_dicSendAddressList.ContainsKey(command))
            {
                m_dicSendAddressList[command] = new Queue<int>();
            }
            if(!m_dicSendDelegate.ContainsKey(command))
            {
                m_dicSendDelegate[command] = dlgCreateSendData;
            }
        }

        /// <summary>
        /// FrontLockの送信を行います。
        /// </summary>
        /// <param name="dlgCreateSendData">送信データ取得デリゲート<param>
        public void UpdateFrontLock(Func<int, byte[]> dlgCreateSendData)
        {
            //送信注文の登録
            DataEditCommand command = DataEditCommand.DseUpdFrontLock;
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            //送信リクエストに1つしかないので、ここで本物の送信対象を登録する
            if(!m_dicSendAddressList.ContainsKey(command))
            {
                m_dicSendAddressList[command] = new Queue<int>();
            }
            if(!m_dicSendDelegate.ContainsKey(command))
            {
                m_dicSendDelegate[command] = dlgCreateSendData;
            }
        }

        /// <summary>
        /// 指定したアドレスのデータをすべてParameterCopyエリアからQueryします。
        /// </summary>
        /// <param name="pmOrder">DSPパラメータの注文(コマンド下位8ビット)</param>
        /// <param name="address">アドレス</param>
        /// <param name="dlgCreateQueryData">Query送信データ取得デリゲート<param>
        /// <param name="dlgResultQueryData">Query応答時の結果通知デリゲート<param>
        public void QueryParam(int pmOrder, int address, Func<int, byte[]> dlgCreateQueryData, Action<int, byte[]> dlgResultQueryData)
        {
            //クエリ注文の登録
            DataEditCommand command = GetCommandFromPMOrder(pmOrder);
            // Parameter queries are merged per command. The command is queued once, each address
            // is queued once, and the first data and result callbacks stay until the batch drains.
            // Example: order 8 with addresses 3, 4 and 3 queues command value 40 with addresses 3
            // and 4.
            if (!m_queMustQuery.Contains(command))
            {
                m_queMustQuery.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            //キューの初期化
            if (!m_dicQueryAddressList.ContainsKey(command))
            {
                m_dicQueryAddressList[command] = new Queue<int>();
            }
            //ディクショナリ未登録・未設定の場合
            if (!m_dicQueryAddressList[command].Contains(address))
            {
                //クエリ対象アドレスをキューに入れる。
                m_dicQueryAddressList[command].Enqueue(address);
            }
            //ディクショナリ未登録・未設定の場合
            if (!m_dicQueryDelegate.ContainsKey(command))
            {
                //クエリ送信データ取得デリゲートをディクショナリに渡す。
                m_dicQueryDelegate[command] = dlgCreateQueryData;
            }
            if (!m_dicQueryResultDelegate.ContainsKey(command))
            {
                //クエリ応答時の結果通知デリゲートをディクショナリに渡す。
                m_dicQueryResultDelegate[command] = dlgResultQueryData;
            }
        }
        /// <summary>
        /// 指定したアドレスのデータをすべてParameterEditエリアから送信します。
        /// </summary>
        /// <param name="pmOrder">DSPパラメータの注文(コマンド下位8ビット)</param>
        /// <param name="address">アドレス</param>
        /// <param name="dlgCreateUpdateData">送信データ取得デリゲート<param>
        /// <param name="dlgResultSendData">送信完了時の結果通知デリゲート<param>
        public void UpdateParam(int pmOrder, int address, Func<int, byte[]> dlgCreateUpdateData, Action<int> dlgResultSendData)
        {
            //送信注文の登録
            const int nConvertCommandUpdParam = 48;
            // Updates sit 48 above their order, so order 8 becomes command value 56. Repeated
            // calls merge like QueryParam: each address is sent once per pending batch, and the
            // first delegates are kept.
            DataEditCommand command = (DataEditCommand)(pmOrder + nConvertCommandUpdParam);
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            //キューの初期化
            if (!m_dicSendAddressList.ContainsKey(command))
            {
                m_dicSendAddressList[command] = new Queue<int>();
            }
            if (!m_dicSendAddressList[command].Contains(address))
            {
                m_dicSendAddressList[command].Enqueue(address);
            }
            if (!m_dicSendDelegate.ContainsKey(command))
            {
                m_dicSendDelegate[command] = dlgCreateUpdateData;
            }
            if (!m_dicSendResultDelegate.ContainsKey(command))
            {
                m_dicSendResultDelegate[command] = dlgResultSendData;
            }
        }

        /// <summary>
        /// TimeStampをQueryします。
        /// </summary>
        /// <param name="AreaNo">取得対象AreaNo</param>
        /// <param name="dlgResultTimeStamp">TimeStamp応答時の結果通知デリゲート<param>
        public void QueryTimeStamp(int areaNo, Action<int, ulong, uint, int> dlgResultTimeStamp)
        {
            //同期注文の登録
            DataEditCommand command = DataEditCommand.DseQryTimeStamp;
            // TimeStamp goes through the send queue because its area number is a payload built by
            // CreateSyncData. A second call before the frame goes out overwrites both the area and
            // the callback.
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));

            m_dicAreaNo[command] = areaNo;
            m_dlgResultTimeStamp = dlgResultTimeStamp;
        }

        /// <summary>
        /// StoreすべきReadyStatusをQueryします。
        /// </summary>
        /// <param name="AreaNo">取得対象AreaNo</param>
        /// <param name="dlgResultReadyForStoredData">ReadyData応答時の通知デリゲート<param>
        public void DownloadStoredData(int areaNo, Action<int, byte[], int> dlgReadyForStoredData,bool isFinal)
        {
            //同期注文の登録
            DataEditCommand command = DataEditCommand.DseQryReadyData;
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));

            // These steps start the download handshake: a ReadyData frame with the area, the FTP
            // download, DseNtfReceiveData, and then the callback. The final flag, area and
            // callback are single fields, so a new call replaces them.
            m_isFinalAreaNo = isFinal;
            m_dicAreaNo[command] = areaNo;
            m_dlgReadyForStoredData = dlgReadyForStoredData;
        }

        /// <summary>
        /// 指定したAreaNoのStore対象データを送信します。
        /// </summary>
        /// <param name="areaNo">送信対象AreaNo</param>
        /// <param name="dlgRequireStoredData">データ要求デリゲート</param>
        /// <param name="dlgRequireTimeStamp">データ要求デリゲート</param>
        /// <param name="dlgNotifySendStoredData">送信完了時の結果通知デリゲート<param>
        /// <param name="isFinal">最終送信時はtrue</param>
        public void UploadStoredData(int areaNo, Func<int, int, byte[]> dlgRequireStoredData, Func<int, int, ulong> dlgRequireTimeStamp, Action<int, int> dlgNotifySendStoredData, bool isFinal)
        {
            // This starts the upload handshake: the FTP upload of the area's file, DseNtfSendData
            // with area and timestamp, and then the callback. The FTP step is posted straight to
            // the dispatcher rather than queued, so it does not wait for an outstanding frame.
            m_dlgRequireStoredData = dlgRequireStoredData;
            m_dlgRequireTimeStamp = dlgRequireTimeStamp;
            m_dlgNotifySendStoredData = dlgNotifySendStoredData;
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action<int, bool>(SendStoredData), areaNo, isFinal);
        }

        /// <summary>
        /// CommitStoreを実行します。
        /// </summary>
        /// <param name="dlgExecuteWriteData">CommitStoredData通信完了時の結果通知デリゲート。応答受信時に呼ばれる。<param>
        public void CommitStoredData(Action dlgExecuteWriteData)
        {
            // This goes out as a bare-header command. The callback fires on the unit's empty
            // acknowledgement in NotifyOnReceive, and a second call before then replaces it.
            m_dlgExecuteWriteData = dlgExecuteWriteData;
            DataEditCommand command = DataEditCommand.DseExecuteWriteData;
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
        }

        /// <summary>
        /// FactoryReset要求を送信します。
        /// </summary>
        /// <param name="dlgFactoryReset">FactoryReset完了時の通知デリゲート。応答受信時に呼ばれる。<param>
        public void FactoryReset(Action dlgFactoryReset)
        {
            // InitializeData also uses this after its connect succeeds. The acknowledgement runs
            // the callback once.
            m_dlgFactoryReset = dlgFactoryReset;
            DataEditCommand command = DataEditCommand.DseFactoryReset;
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
        }

        /// <summary>
        /// Restart要求を送信します。
        /// </summary>
        /// <param name="dlgExecuteRestart">Restart完了時の通知デリゲート。応答受信時に呼ばれる。<param>
        public void ExecuteRestart(Action dlgExecuteRestart)
        {
            // Like CommitStoredData, this sends a bare header and waits for an empty
            // acknowledgement before calling dlgExecuteRestart.
            m_dlgExecuteRestart = dlgExecuteRestart;
            DataEditCommand command = DataEditCommand.DseExecuteRestart;
            if (!m_queMustSend.Contains(command))
            {
                m_queMustSend.Enqueue(command);
            }
            DispatcherForGUI.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
        }
        #endregion Method

    }
}
