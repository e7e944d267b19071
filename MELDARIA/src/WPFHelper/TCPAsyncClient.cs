/*
 * Wraps one TCP socket so a caller can open an outgoing connection or adopt an accepted one, then
 * receive and send asynchronously, with every completion posted to a Dispatcher instead of running
 * on the I/O thread. BeginConnect leads to OnConnect, which stores the socket and posts
 * ProcessConnect. BeginReceive starts a chain in which each OnReceive starts the next receive and
 * then posts the bytes, and BeginSend leads to OnSend, which posts ProcessSend. Paths that see
 * disconnection or error end in Close, which clears m_sock, drops the receive and send delegates,
 * and posts ProcessClose. DeleteArpCache is independent and starts the system arp command
 * elevated.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;

namespace MELDARIA.WPFHelper
{
    /// <summary>
    /// 非同期ソケットクラス
    /// Socketクラスをラッピングして使用する
    /// </summary>
    public class TCPAsyncClient : IDisposable
    {
        #region Fields
        /// <summary>
        /// The current connected socket; null means not connected yet or already closed, and Close
        /// swaps it to null before any other step.
        /// </summary>
        private Socket m_sock;
        /// <summary>
        /// Every user callback is posted here with BeginInvoke, so callers always run on this
        /// Dispatcher's thread rather than on a socket completion thread.
        /// </summary>
        private Dispatcher m_dspCallback;
        /// <summary>
        /// Guards Dispose so that calls from the application and from the finalizer run Close at
        /// most once.
        /// </summary>
        private Boolean m_bDisposed = false;
        #endregion

        #region Constructor
        /// <summary>
        /// TCPAsyncClientコンストラクタ
        /// O/Bコール(connect)用
        /// </summary>
        /// <param name="dlgProcessClose" returns="TCPAsyncClient"></param>
        public TCPAsyncClient(Action<TCPAsyncClient> dlgProcessClose)
        {
            // For outgoing connections no socket exists yet, so m_sock and PortNo stay unset until
            // OnConnect succeeds; any exception is logged and then rethrown to the caller.
            try
            {
                //Post イベント コールバック用ディスパッチャ
                m_dspCallback = CommonDispatcher.GetDispatcher();

                //TCPAsyncClient 切断イベントコールバック
                ProcessClose = dlgProcessClose;
            }
            catch (Exception e)
            {
                LoggingHelper.ErrorLog(e);
                throw e;
            }
        }

        /// <summary>
        /// TCPAsyncClientコンストラクタ
        /// I/Bコール(accept)用
        /// </summary>
        /// <param name="dspCallback" returns="Dispatcher"></param>
        /// <param name="sock" returns="Socket"></param>
        /// <param name="dlgProcessClose" returns="TCPAsyncClient"></param>
        public TCPAsyncClient(Dispatcher dspCallback, Socket sock, Action<TCPAsyncClient> dlgProcessClose)
        {
            try
            {
                //Post イベント コールバック用ディスパッチャ
                m_dspCallback = dspCallback;

                // Accept/Connectで接続したソケットの引き継ぎ
                m_sock = sock;

                //TCPAsyncClient 切断イベントコールバック
                ProcessClose = dlgProcessClose;

                //Portno
                IPEndPoint ipEP = sock.RemoteEndPoint as IPEndPoint;
                // The socket must already be connected; otherwise the cast gives null, the
                // property access throws, and the exception is logged and rethrown. PortNo above
                // zero is also what lets Close release the socket.
                PortNo = ipEP.Port;
            }
            catch (Exception e)
            {
                LoggingHelper.ErrorLog(e);
                throw e;
            }
        }

        /// <summary>
        /// TCPAsyncClientデストラクタ
        /// </summary>
        ~TCPAsyncClient()
        {
            //オブジェクトが破棄される時に、ソケットを閉じる
            Dispose();
        }

        /// <summary>
        /// TCPAsyncClient破棄
        /// </summary>
        public void Dispose()
        {
            //既に破棄済みかどうかチェックして、２重に呼び出されないようにする
            if (m_bDisposed == false)
            {
                //ソケットをCloseして参照をNULLにする
                m_bDisposed = true;
                // When there is no socket, Close is skipped entirely, so disposing an unconnected
                // instance never posts ProcessClose.
                if (m_sock != null)
                {
                    Close();
                }
                //ガベージコレクタからのファイナライズ(デストラクタ)呼び出しを停止
                //アプリケーションによる呼び出しだった場合は、本処理は不要だが一応残しておく
                GC.SuppressFinalize(this);
            }
        }
        #endregion

        #region Property
        /// <summary>
        /// 接続判定プロパティ
        /// TRUE  : サーバ間のI/f接続中(通信可)
        /// FALSE ：サーバ間のI/f未接続(通信不可)
        /// </summary>
        /// <returns></returns>
        public Boolean Connected
        {
            // Socket.Connected reflects the last completed operation, so a peer that vanished
            // silently can still read as connected until a send or receive fails.
            get { return ((m_sock != null) && (m_sock.Connected)); }
        }

        /// <summary>
        /// PortNoプロパティ
        /// </summary>
        /// <returns></returns>
        public Int32 PortNo { get; private set; }

        /// <summary>
        /// ProcessConnectデリゲートプロパティ
        /// </summary>
        /// <returns></returns>
        public Action<TCPAsyncClient, Boolean> ProcessConnect { get; private set; }

        /// <summary>
        /// ProcessReceiveデリゲートプロパティ
        /// </summary>
        /// <returns></returns>
        public Action<TCPAsyncClient, Byte[]> ProcessReceive { get; private set; }

        /// <summary>
        /// ProcessSendデリゲートプロパティ
        /// </summary>
        /// <returns></returns>
        public Action<TCPAsyncClient> ProcessSend { get; private set; }

        /// <summary>
        /// ProcessCloseデリゲートプロパティ
        /// </summary>
        /// <returns></returns>
        public Action<TCPAsyncClient> ProcessClose { get; private set; }
        #endregion

        #region Private Function
        /// <summary>
        /// 非同期コネクト完了通知
        /// （ソケットが接続したことを通知）
        /// </summary>
        /// <param name="ar" returns="IAsyncResult"></param>
        /// <returns></returns>
        protected void OnConnect(IAsyncResult ar)
        {
            Socket sock = null;
            Boolean bConnect = false;

            try
            {
                //ソケットの状態を抽出
                sock = ar.AsyncState as Socket;
                // EndConnect runs only when the socket already reports connected; in every other
                // case bConnect stays false, and the finally block closes the socket and reports
                // failure.
                if (sock.Connected)
                {
                    sock.EndConnect(ar);

                    //ポートNO
                    IPEndPoint sockEP = sock.RemoteEndPoint as IPEndPoint;
                    // Setting PortNo here is what later lets Close call sock.Close, because Close
                    // only closes when PortNo is above zero.
                    PortNo = sockEP.Port;

                    //コピー（Closeを呼ぶとSocketがDisposeとなりStreamSocket.Socketプロパティからソケットが取れないのでローカル保持する）
                    m_sock = sock;
                    bConnect = true;
                }
            }
            catch (Exception e)
            {
                LoggingHelper.ErrorLog(e);
            }
            finally
            {
                //接続失敗
                if ((!bConnect) && (sock != null))
                {
                    sock.Close();
                }

                // An exception from EndConnect is only logged, so the callback then receives
                // false; the delegate is copied and cleared so it is posted once per BeginConnect.
                if (ProcessConnect != null)
                {
                    //ProcessConnectから設定値を退避
                    Action<TCPAsyncClient, Boolean> execute = ProcessConnect;

                    //一次退避後のデリゲート再度呼び出し防止のためnull設定
                    ProcessConnect = null;

                    //退避したデリゲートを post 呼びしConnect確定をUIスレッド通知
                    m_dspCallback.BeginInvoke(DispatcherPriority.Normal, execute, this, bConnect);
                }
            }
        }

        /// <summary>
        /// 非同期レシーブ完了通知
        /// （ソケットがデータ受信したことを通知）
        /// </summary>
        /// <param name="ar" returns="IAsyncResult"></param>
        /// <returns></returns>
        private void OnReceive(IAsyncResult ar)
        {
            // Runs on a completion thread for every finished receive and keeps one receive pending
            // by starting the next before handing the data on.
            try
            {
                //ソケット情報のキャスト
                SockState sockState = ar.AsyncState as SockState;
                Socket sock = sockState.GetSocket();

                //相手サーバと繋がっていないときは終了
                if (!sock.Connected)
                {
                    Close();
                    return;
                }

                // The out parameter turns receive errors into a code instead of an exception, and
                // any code other than Success ends the connection through Close.
                SocketError err = SocketError.Success;

                //受信データ確定
                Int32 nLen = sock.EndReceive(ar, out err);

                //受信エラー
                if (err != SocketError.Success)
                {
                    Close();
                    return;
                }

                //データ受信
                if (nLen > 0)
                {
                    //実データのバッファ
                    Byte[] buffer = new Byte[nLen];
                    // Copies only the received bytes; for example, a 4096-byte buffer holding 120
                    // bytes gives the callback a 120-byte array, and the next receive gets a fresh
                    // buffer.
                    Array.Copy(sockState.GetBuffer(), 0, buffer, 0, nLen);

                    //次フレーム受信
                    SockState nextSockState = new SockState(sock, sockState.GetBufferSize());
                    // Starting the next receive before posting the data means receiving does not
                    // wait for the UI thread to handle the current chunk.
                    sock.BeginReceive(nextSockState.GetBuffer(), 0, nextSockState.GetBufferSize(), SocketFlags.None, new AsyncCallback(OnReceive), nextSockState);

                    //受信ユーザコールバック処理
                    if (ProcessReceive != null)
                    {
                        // The array passed here is never touched again by this class, so the
                        // callback may keep it.
                        m_dspCallback.BeginInvoke(DispatcherPriority.Normal, ProcessReceive, this, buffer);
                    }
                }
                //データ0byteの時は相手が切断した場合なので終了処理
                else
                {
                    // Zero bytes means the peer has finished sending. Close, which also posts
                    // ProcessClose, runs only when this is still the current socket; a socket that
                    // has already been replaced is just closed without notification.
                    if (m_sock == sock)
                    {
                        Close();
                    }
                    else
                    {
                        sock.Close();
                    }
                }
            }
            catch (SocketException se)
            {
                //相手が Shutdown を読んで切断。
                if (se.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // Every socket error ends in Close; only a reset goes unlogged.
                    Close();
                }

                //タイムアウト
                if (se.SocketErrorCode != SocketError.ConnectionReset)
                {
                    Close();
                    LoggingHelper.ErrorLog(se);
                }
            }
            catch (Exception e)
            {
                //上位層に通知して切断させる
                Close();
                // For example, an ObjectDisposedException from EndReceive after the socket was
                // closed lands here; Close then skips the socket work because m_sock is already
                // null.
                LoggingHelper.ErrorLog(e);
            }
        }

        /// <summary>
        /// 非同期センド完了通知
        /// （ソケットがデータ送信したことを通知）
        /// </summary>
        /// <param name="ar" returns="IAsyncResult"></param>
        /// <returns></returns>
        private void OnSend(IAsyncResult ar)
        {
            // The socket comes from AsyncState, which BeginSend sets to the m_sock of that moment.
            try
            {
                //ソケット情報のキャスト
                Socket sock = ar.AsyncState as Socket;

                //相手サーバと繋がっていないときは送信しない
                if (!sock.Connected)
                {
                    Close();
                    return;
                }

                //送信完了
                SocketError err;
                // A send error ends the connection through Close, as a receive error does, and
                // ProcessSend is posted only for a send that succeeded.
                sock.EndSend(ar, out err);

                //送信エラー
                if (err != SocketError.Success)
                {
                    Close();
                    return;
                }

                //送信ユーザコールバック処理
                if (ProcessSend != null)
                {
                    m_dspCallback.BeginInvoke(DispatcherPriority.Normal, ProcessSend, this);
                }
            }
            catch (SocketException se)
            {
                //相手切断済み
                if (se.SocketErrorCode != SocketError.ConnectionReset)
                {
                    // A reset only means the peer is gone and is not logged; nothing here calls
                    // Close, so closing is left to the receive path.
                    LoggingHelper.ErrorLog(se);
                }
            }
            catch (Exception e)
            {
                LoggingHelper.ErrorLog(e);
            }
        }
        #endregion

        #region Public Function
        /// <summary>
        /// ソケットクローズ処理(非同期)
        /// </summary>
        /// <returns></returns>
        public void Close()
        {
            // Also reached from OnReceive and OnSend on completion threads, so every step works on
            // local copies of shared fields.
            try
            {
                if (m_sock != null)
                {
                    // Taking the socket and nulling the field first makes Connected false at once
                    // and makes later Close calls skip this block. The socket is released only
                    // when PortNo is above zero; otherwise it is only shut down.
                    Socket sock = m_sock;
                    m_sock = null;

                    //Closeして閉じたら
                    //相手側はRecive時に
                    //ソケットまたは別のプロセスによって切断されました。と出る
                    if (sock.Connected)
                    {
                        // Shutdown sends end of stream to the peer before the handle is released.
                        sock.Shutdown(SocketShutdown.Both);
                    }
                    //Portnoが0と言うことはBindしていないと言うこと
                    if (PortNo > 0)
                    {
                        //待ち受け側のソケットCloseによりAccept対象のソケットが
                        //サーバ側に取り込まれなくなってしまうので堅牢にするためには。。。
                        sock.Close();
                    }
                }

                //データ受信通知のデリゲート削除
                if (ProcessReceive != null)
                {
                    // With the delegates cleared, a receive or send that is still pending posts
                    // nothing more.
                    ProcessReceive = null;
                }

                //データ送信通知のデリゲート削除
                if (ProcessSend != null)
                {
                    ProcessSend = null;
                }

                //ソケットクローズ通知
                if (ProcessClose != null)
                {
                    //ProcessCloseから設定値を退避
                    Action<TCPAsyncClient> execute = ProcessClose;

                    //一次退避後のデリゲート再度呼び出し防止のためnull設定
                    ProcessClose = null;

                    //退避したデリゲートを post 呼びし切断処理を実施
                    m_dspCallback.BeginInvoke(DispatcherPriority.Normal, execute, this);
                }
            }
            catch (Exception ex)
            {
                // If Shutdown or Close throws, the notification step is skipped, so ProcessClose
                // is not posted for that call.
                LoggingHelper.ErrorLog(ex);
            }
        }

        /// <summary>
        /// 切断コマンド
        /// </summary>
        public void Disconnect()
        {
            //ソケットクローズ
            if (m_sock != null)
            {
                // This is a half-close: only sending stops, and the peer sees end of stream. When
                // the peer closes in turn, OnReceive gets zero bytes or an error and calls Close,
                // which posts ProcessClose.
                if (m_sock.Connected)
                {
                    //Shutdown後もSocketのEndReceiveが呼ばれるのは、リモートホストがShutdown後にSocketを閉じるSocket.Closeを発行するから
                    m_sock.Shutdown(SocketShutdown.Send);
                }
                else
                {
                    // Without a connection there is nothing to half-close, so the full close and
                    // its notification run at once.
                    Close();
                }
            }
        }

        /// <summary>
        /// 非同期コネクト
        /// </summary>
        /// <param name="sHostAddress" returns="String"></param>
        /// <param name="nPortNo" returns="Int32"></param>
        /// <param name="dlgProcessConnect" returns="Action"></param>
        /// <returns></returns>
        public IAsyncResult BeginConnect(String sHostAddress, Int32 nPortNo, Action<TCPAsyncClient, Boolean> dlgProcessConnect)
        {
            //ソケットがオープンしていたらクローズ
            if (m_sock != null)
            {
                // An open socket is closed first, which posts ProcessClose for the old connection
                // and clears its receive and send delegates before the new attempt.
                Close();
            }

            //コールバックセット
            ProcessConnect = dlgProcessConnect;

            //ソケット生成
            Socket sock = new Socket(AddressFamily.InterNetwork,   // IP4アドレス・・AddressFamily.InterNetwork
                                     SocketType.Stream,            // TCPかUDP
                                     ProtocolType.Tcp);            // プロトコルタイプ

            //LingerOptionでソケット通信中にClose()するとSocketExceptionとなるらしい
            LingerOption lingerOption = new LingerOption(true,
                                                         20);
            // Lingering for 20 seconds lets Close wait up to that long for unsent data; only this
            // overload sets it.
            sock.LingerState = lingerOption;

            //接続開始
            IAsyncResult res = null;
            try
            {
                // The new socket travels as the async state and becomes m_sock only when OnConnect
                // sees it connected.
                res = sock.BeginConnect(sHostAddress,
                                         nPortNo,
                                         OnConnect,
                                         sock);
            }
            catch (Exception e)
            {
                LoggingHelper.ErrorLog(e);
                sock.Close();
				// On a failure raised during the call, ProcessConnect stays set but is never
				// posted, the new socket is closed, and null tells the caller no attempt is pending.
				return null;
            }

            return res;
        }

        /// <summary>
        /// 非同期コネクト
        /// </summary>
        /// <param name="ipEndPoint" returns="IPEndPoint"></param>
        /// <param name="dlgProcessConnect" returns="Action"></param>
        /// <returns></returns>
        public IAsyncResult BeginConnect(IPEndPoint ipEndPoint, Action<TCPAsyncClient, Boolean> dlgProcessConnect)
        {
            //ソケットがオープンしていたらクローズ
            if (m_sock != null)
            {
                Close();
            }

            //コールバックセット
            ProcessConnect = dlgProcessConnect;

            //ソケット生成
            Socket sock = new Socket(AddressFamily.InterNetwork,   // IP4アドレス・・AddressFamily.InterNetwork
                                     SocketType.Stream,            // TCPかUDP
                                     ProtocolType.Tcp);            // プロトコルタイプ

            //接続開始
            IAsyncResult res = null;
            try
            {
                // Unlike the host-name overload, no LingerOption is set here, so closing uses the
                // socket's default behaviour.
                res = sock.BeginConnect(ipEndPoint,
                                         OnConnect,
                                         sock);
            }
            catch (Exception e)
            {
                LoggingHelper.ErrorLog(e);
                sock.Close();
                // As in the other overload, null means the attempt failed immediately and only the
                // log records why.
                return null;
            }

            return res;
        }

        /// <summary>
        /// 非同期レシーブ
        /// </summary>
        /// <param name="nReceiveBufferSize" returns="Int32"></param>
        /// <param name="dlgProcessReceive" returns="Action"></param>
        /// <returns></returns>
        public IAsyncResult BeginReceive(Int32 nReceiveBufferSize, Action<TCPAsyncClient, Byte[]> dlgProcessReceive)
        {
            // Requires m_sock to be set by a successful connect or by the accept constructor;
            // nothing is caught here. Each call starts its own receive chain, because OnReceive
            // starts the next receive itself.
            this.ProcessReceive = dlgProcessReceive;
            // The buffer size caps each chunk; for example, a size of 1024 and 3000 arriving bytes
            // give at least three ProcessReceive calls.
            SockState sockState = new SockState(m_sock, nReceiveBufferSize);
            return m_sock.BeginReceive(sockState.GetBuffer(),
                                       0,
                                       sockState.GetBufferSize(),
                                       SocketFlags.None, new AsyncCallback(this.OnReceive), sockState);
        }

        /// <summary>
        /// 非同期センド
        /// </summary>
        /// <param name="buffer" returns="Byte[]"></param>
        /// <param name="dlgProcessSend" returns="Action"></param>
        /// <returns></returns>
        public IAsyncResult BeginSend(Byte[] buffer, Action<TCPAsyncClient> dlgProcessSend)
        {
            try
            {
                // ProcessSend is replaced on each call and read only when a send completes, so
                // with overlapping sends every completion posts the most recently given delegate.
                if (Connected)
                {
                    ProcessSend = dlgProcessSend;
                    if (m_sock != null)
                    {
                        // The whole array is sent, and the socket reads it while the operation
                        // runs, so the caller must leave it unchanged until OnSend.
                        return m_sock.BeginSend(buffer,
                                                 0,
                                                 buffer.Length,
                                                 SocketFlags.None, new AsyncCallback(OnSend),
                                                 m_sock);
                    }
                }
            }
            catch (SocketException se)
            {
                //相手切断済み
                if (se.SocketErrorCode != SocketError.ConnectionReset)
                {
                    LoggingHelper.ErrorLog(se);
                }
            }
            catch (Exception e)
            {
                LoggingHelper.ErrorLog(e);
            }

            // Null means nothing was sent: either there was no connection or an exception was
            // logged.
            return null;
        }
        #endregion

        #region ARP関連
        /// <summary>
        /// ターゲットアドレスのARPキャッシュ（IP<->MAC）を削除する
        /// </summary>
        /// <param name="sTargetAddress" returns="string"></param>
        public static void DeleteArpCache(String sTargetAddress)
        {
            // Static and unrelated to any socket; all failures are only traced.
            try
            {
                //IPアドレスとして解釈できない値はコマンドに渡さない
                IPAddress targetAddress;
                if (!IPAddress.TryParse(sTargetAddress, out targetAddress))
                {
                    System.Diagnostics.Trace.TraceError("DeleteArpCache:{0}", "invalid address");
                    return;
                }

                // Verb is honoured only with UseShellExecute, so the shell starts arp elevated,
                // which can show an elevation prompt; -d removes the entry.
                ProcessStartInfo processInfo = new ProcessStartInfo()
                {
                    FileName         = "arp",
                    Arguments        = String.Format(@"-d {0}", targetAddress),
                    Verb             = @"runas",
                    CreateNoWindow   = false,
                    UseShellExecute  = true,
                };
                // The process is not awaited and its exit code is never read; a declined elevation
                // prompt surfaces as an exception and is traced.
                Process.Start(processInfo);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("DeleteArpCache:{0}", ex.Message);
            }
        }
        #endregion
    }
}
