/*
 * Base class that drives one TCP session with the device and routes its events to abstract Notify
 * methods implemented by derived classes. BeginConnect starts an asynchronous connect. OnConnect
 * adopts the client and starts receiving, OnReceive appends bytes to a shared FIFO queue and hands
 * it to NotifyOnReceive, and OnClose reports either a requested disconnect or a close started by
 * the device. Disconnect sets m_bDisconnect first and arms a six-second timer under key 1, which
 * OnClose stops and OnDisconnectTimeout handles. DeleteResource is the common teardown: it clears
 * the queue, closes both timer helpers and closes the client.
 */
using System;
using System.Windows.Threading;
using System.Net;
using MELDARIA.WPFHelper;

namespace MELDARIA.DPSP3CommManager
{
	/// <summary>
	/// Keys of the disconnect timer in m_thTimeoutDisconnect; TOUT is the key 1 that Disconnect arms.
	/// </summary>
	public enum DISCONNECTORS
	{
		TOUT = 1,
	}

	/// <summary>
	/// It is a base class for managing communication with the DPSP3 device
	/// </summary>
    public abstract class DataCommManager
    {
		#region Constant
		
		/// <summary>RX / TX packet buffer size</summary>
		protected const int g_nPacketLength = 2048;
		#endregion

		#region Variable Definition
		
		/// <summary>
		/// It is a object for TCP communication
		/// </summary>
		private TCPAsyncClient m_ctrl;

        /// <summary>Communication destination IP address</summary>
        protected IPAddress m_ipaTarget;

        /// <summary>True whenever disabled</summary>
		protected bool m_bDisconnect;
		
		
        /// <summary>
        /// Processing when connection is completed
        /// </summary>
        /// <param name="bSuccess">Success or error</param>
        protected abstract void NotifyOnConnect(bool bSuccess);
		
		
		/// <summary>
		/// 切断時の処理
		/// </summary>
		protected abstract void NotifyOnDisconnect();

		
		/// <summary>
		/// Common processing for disconnection
		/// </summary>
		protected abstract void NotifyOnClose();
		
		
		/// <summary>
		/// Processing after packet reception notified
		/// </summary>
		/// <param name="fq">Received FIFO queue</param>
		protected abstract void NotifyOnReceive(FIFOQueue fq);

		
		/// <summary>
		/// FIFO queue for receive buffer
		/// </summary>
		private FIFOQueue m_rcvQueue = new FIFOQueue(g_nPacketLength * 4);

		
		/// <summary>
		/// Timer Helper for Timeout Monitoring When Disconnection
		/// </summary>
		protected TimerHelper m_thTimeoutDisconnect = new TimerHelper();
		
		
		/// <summary>
		/// Timer Helper for Timeout Monitoring
		/// </summary>
        protected TimerHelper m_thTimeout = new TimerHelper();
		#endregion


		#region Constructors
		/// <summary>
		/// This is a default constructor
		/// </summary>
		/// <exception cref="System.InvalidOperationException">It throws an exception that this method is already being executed or if the current thread is not a UI thread.</exception>
        public DataCommManager()
		{
			try
			{
				// Each BeginReceive asks for up to this many bytes, 2048.
				this.ReceiveBufferSize = g_nPacketLength;
				// This captures the dispatcher of the constructing thread, so the object must be
				// created on the GUI thread for the NotifyOnDisconnect calls that Disconnect posts
				// to run there.
				this.DispatcherForGUI = System.Windows.Threading.Dispatcher.CurrentDispatcher;
			}
			catch(Exception excExp)
			{
				LoggingHelper.ErrorLog(excExp);
				throw excExp;
			}
		}
		#endregion


		#region Resource deletion processing
		/// <summary>
		/// Method to delete resources
		/// </summary>
		/// <remarks>Please perform resource release processing for objects created by this class</remarks>
		protected virtual void DeleteResource()
        {
            try
            {
                // Buffered bytes are dropped so that a later session never parses leftovers from
                // this one.
                this.m_rcvQueue.Clear();

                if (this.m_thTimeoutDisconnect != null)
                {
                    this.m_thTimeoutDisconnect.Close();
                    // Both timer helpers are set to null here. Disconnect recreates
                    // m_thTimeoutDisconnect when it needs it, but m_thTimeout stays null after
                    // teardown.
                    this.m_thTimeoutDisconnect = null;
                }
                if (this.m_thTimeout != null)
                {
                    this.m_thTimeout.Close();
                    this.m_thTimeout = null;
                }
                if (this.m_ctrl != null)
                {
                    this.m_ctrl.Close();
                    // Clearing m_ctrl makes Connected report false and lets BeginConnect start a
                    // new session.
                    this.m_ctrl = null;
                }              
            }
            catch (Exception exp)
            {
                // Errors are only logged, because this method runs from finally blocks and catch
                // handlers, where a throw would replace the original outcome.
                LoggingHelper.ErrorLog(exp);
            }

        }
        #endregion


        #region プロパティ
        /// <summary>
        /// Connection Status
        /// </summary>
        public bool Connected
        {
            get
            {
                if (this.m_ctrl != null)
                {
                    // This stays false while a connect is pending, since the client is stored only
                    // in OnConnect, after success.
                    return this.m_ctrl.Connected;
                }
                return false;
            }
        }
		
		
		/// <summary>
		/// Communication destination IP address
		/// </summary>
		public IPAddress TargetIPAddress
		{
			get
			{
				return this.m_ipaTarget;
			}
			private set
			{
				this.m_ipaTarget = value;
			}
		}
		

		/// <summary>
		/// 自動プロパティ ：ポート番号を設定/取得する。
		/// </summary>
		public int PortNo { get; private set; }
		

		/// <summary>
		/// Auto Property: Gets the size of the receive buffer
		/// </summary>
		public int ReceiveBufferSize { get; private set; }
		

		/// <summary>
		/// Disconnected state
		/// </summary>
		public bool Disconnected
		{
			// In this class m_bDisconnect is only ever set to true, and only by Disconnect.
			get
			{
                return this.m_bDisconnect;
			}
		}

        /// <summary>
		/// Client for communication
		/// </summary>
		protected TCPAsyncClient Client
		{
			get
			{
				return this.m_ctrl;
			}
		}

        /// <summary>
        /// Get dispatcher object for GUI thread
        /// </summary>
        protected Dispatcher DispatcherForGUI { get; private set; }

        #endregion
		
		#region Timeout processing
        /// <summary>
        /// Processing at timeout
        /// </summary>
        /// <param name="sender">object that raised the event</param>
        /// <param name="e">If there are event arguments</param>
        protected virtual void OnDisconnectTimeout(object sender, EventArgs e)
        {
            try
            {
                // Stop timer
                if (this.m_thTimeoutDisconnect != null)
                {
                    // Stopping key 1 matters because a DispatcherTimer repeats; without this the
                    // handler would fire again every six seconds.
                    this.m_thTimeoutDisconnect.Stop((int)DISCONNECTORS.TOUT);
                }

                // disconnect
                if (this.m_ctrl != null)
                {
                    this.m_ctrl.Close();
                    this.m_ctrl = null;
                }
            }
            catch (Exception exp)
            {
                LoggingHelper.ErrorLog(exp);
            }
        }
        #endregion

        #region Connection / disconnection

        /// <summary>
        /// It is a common processing when connecting. It responds to three protocol controls.
        /// </summary>
        /// <param name="ipaTarget">Destination IP address</param>
        /// <param name="nPortNo">Target port</param>
        /// <returns>Communication start result(true:normal start,false:It is abnormal)</returns>
        /// <remarks>
        /// If the connection is completed normally, OnConnect processing will be called.
        /// Processing when connecting comes here.
        /// You need to prepare an OnConnect process in the derived class.
        /// </remarks>
        /// <exception cref="System.InvalidOperationException">It throws an exception that this method is already being executed or if the current thread is not a UI thread.</exception>
        /// <exception cref="System.ObjectDisposedException">In the case of disposing Socket.</exception>
        /// <exception cref="System.Net.Sockets.SocketException">When socket operation failed.</exception>
        /// <seealso cref="MELDARIA.WPFHelper.TCPAsyncClient"/>
        public bool BeginConnect(IPAddress ipaTarget, int nPortNo)
        {
            this.TargetIPAddress = ipaTarget;
            // The target and port are stored before any check, so they reflect the last request
            // even when this method returns false.
            this.PortNo = nPortNo;

            if (this.TargetIPAddress != null)
            {
                // Only one session runs at a time: if a client already exists, this returns false
                // without touching it.
                if (this.m_ctrl == null)
                {
                    // The new client is not stored yet. OnConnect receives it and decides whether
                    // to keep it or close it.
                    var ctrl = new TCPAsyncClient(this.OnClose);

                    // If asynchronous communication starts, it returns synchronously and processing is continued.
                    IAsyncResult ar = ctrl.BeginConnect(new IPEndPoint(this.TargetIPAddress, this.PortNo), OnConnect);
                    if (ar != null)
                    {
                        // True only means the connect was started; success or failure arrives
                        // later through OnConnect and NotifyOnConnect.
                        return true;
                    }
                }
            }
            return false;
        }
		
		
        /// <summary>
        /// Disconnect processing. Please execute asynchronously mechanism.
        /// </summary>
        /// <param name="bNormalDisconnect">For timeout specification(true:normal disconnection,false:Disconnection due to abnormality)</param>
        /// <exception cref="System.InvalidOperationException">It throws an exception that this method is already being executed or if the current thread is not a UI thread.</exception>
        /// <exception cref="System.ObjectDisposedException">In the case of disposing Socket.</exception>
        /// <exception cref="System.Net.Sockets.SocketException">When socket operation failed.</exception>
        public virtual void Disconnect(bool bNormalDisconnect)
        {
            // This is set before anything else so that OnClose, whenever it comes, calls
            // NotifyOnDisconnect instead of NotifyOnClose.
            this.m_bDisconnect = true;

            // Request to DPSP1 for disconnection on PC side
            if (this.m_ctrl != null && this.m_ctrl.Connected)
            {
                this.m_ctrl.Disconnect();
                // The reference is kept, so OnClose finishes the teardown when the device closes
                // its side, and OnDisconnectTimeout closes the socket when the device does not.

                // Exit processing is EndOfReceive notification (OnClose)
                if (this.m_thTimeoutDisconnect == null)
                {
                    // DeleteResource may have set the helper to null in an earlier session, so it
                    // is created again here.
                    this.m_thTimeoutDisconnect = new TimerHelper();
                }
                // If timer has not yet been generated
                if (this.m_thTimeoutDisconnect.IsEnabled((int)DISCONNECTORS.TOUT) == false)
                {
                    // The timer is registered only when key 1 is idle, so repeated calls do not
                    // restart the countdown. Start(1, 6000) then fires OnDisconnectTimeout after
                    // six seconds unless OnClose stops it first.
                    this.m_thTimeoutDisconnect.RegisterTimer((int)DISCONNECTORS.TOUT, this.OnDisconnectTimeout);
                    this.m_thTimeoutDisconnect.Start((int)DISCONNECTORS.TOUT, 6000); // 6sec timer start
                }
            }
            // When using upper level timeout processing without always making DPSP1 side
            else
            {
                this.DeleteResource();
                // NotifyOnDisconnect is posted to the GUI dispatcher rather than called directly,
                // so the caller sees it only after Disconnect has returned, as in the connected
                // case.
                this.DispatcherForGUI.BeginInvoke(DispatcherPriority.Normal, new Action(this.NotifyOnDisconnect));
            }
        }


        /// <summary>
        /// Processing after connection is completed
        /// </summary>
        /// <param name="client">Communication target client</param>
        /// <param name="bSuccess">Success or error</param>
        private void OnConnect(TCPAsyncClient client, bool bSuccess)
        {
            try
            {
                try
                {
                    if (bSuccess == true)
                    {
                        if (client != null)
                        {
                            // If a client is already held, the new one is neither stored nor
                            // closed, and NotifyOnConnect still reports success.
                            if (this.m_ctrl == null)
                            {
                                this.m_ctrl = client;

                                // Begin packet receiver (block)
                                m_ctrl.BeginReceive(this.ReceiveBufferSize, this.OnReceive);
                            }
                        }
                    }
                    else
                    {
                        if (client != null)
                        {
                            // On failure the client is closed here, and DeleteResource then runs
                            // in the finally block.
                            client.Close();
                        }
                    }

                    // process at connection completion
                    this.NotifyOnConnect(bSuccess);
                }
                catch (Exception exp)
                {
                    LoggingHelper.ErrorLog(exp);
                    // Turning an exception into failure makes the finally block tear everything
                    // down, including a client that was just adopted above.
                    bSuccess = false;   // return error
                }
            }
            finally
            {
                if (bSuccess == false)
                {
                    this.DeleteResource();
                }
            }
        }
		
		
        /// <summary>
        /// Processing that is cut off from the communication target device
        /// </summary>
        /// <param name="client">client socket</param>
        private void OnClose(TCPAsyncClient client)
        {
            try
            {
                try
                {
                    // Stop timer
                    if (this.m_thTimeoutDisconnect != null)
                    {
                        // Stops the six-second disconnect timer so that OnDisconnectTimeout does
                        // not also run after a close that has already arrived.
                        this.m_thTimeoutDisconnect.Stop((int)DISCONNECTORS.TOUT);
                    }

                    // process at disconnect completion
                    if (this.m_bDisconnect == true)     // PC-> by DPSP1 side
                    {
                        this.NotifyOnDisconnect();
                    }
                    else    // Forced disconnect       //DPSP1 Side->PC
                    {
                        this.NotifyOnClose();
                    }
                }
                catch (Exception excExp)
                {
                    LoggingHelper.ErrorLog(excExp);
                }
            }
            finally
            {
                // Teardown runs even if a notification handler throws, so the queue, the timers
                // and the client are always cleared after a close.
                this.DeleteResource();
            }
        }
		#endregion

        #region receive processing

        /// <summary>
        /// Receive processing
        /// </summary>
        /// <param name="client">A client for communicating with</param>
        /// <param name="aryReceiveData">Received data</param>
        private void OnReceive(TCPAsyncClient client, byte[] aryReceiveData)
        {
            try
            {
                // Bytes accumulate in a queue created with 2048 * 4 = 8192 bytes, so a message
                // split across several receives can be completed by a later call.
                this.m_rcvQueue.Write(aryReceiveData);
                this.NotifyOnReceive(this.m_rcvQueue);  // Some data may remain in the queue. Please prepare processing behavior in the upper class.
            }
            catch (Exception exp)
            {
                // An exception whose message is exactly "Format Error", such as one from
                // ParseDataStatusMessage.Parsing, is only logged and the session goes on. Any
                // other error tears the session down without calling a Notify method.
                if (exp.Message.CompareTo("Format Error") == 0)
                {
                    LoggingHelper.ErrorLog(exp);
                }
                // disconnect
                else
                {
                    this.DeleteResource();
                }
            }
        }
        #endregion


        #region Receive notification

        /// <summary>
        /// Calls the upper class receive processing and logs any error
        /// </summary>
        /// <param name="fq">Data receive buffer</param>
        protected void NotifyOnReceiveAsync(FIFOQueue fq)
        {
            // Unlike OnReceive, this logs every exception, and no exception closes the connection.
            try
            {
                this.NotifyOnReceive(fq);
            }
            catch (Exception exp)
            {
                LoggingHelper.ErrorLog(exp);
            }
        }
        #endregion

		#region Public methods
		/// <summary>
		/// Data log queue clearing process
		/// </summary>
		protected void ClearFIFOQueue()
		{
			if(this.m_rcvQueue != null)
			{
				this.m_rcvQueue.Clear();
			}
		}
		#endregion
    }
}
