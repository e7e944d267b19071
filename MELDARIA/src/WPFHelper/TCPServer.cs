/*
 * Accepts incoming TCP connections on one or more ports and hands each accepted socket, wrapped in
 * a TCPAsyncClient, to the callback registered for that port, running it on the GUI dispatcher.
 * BeginAccept stores the callback by port, opens a listening socket and starts an accept loop.
 * OnAccept ends each accept, re-arms the loop and then posts the callback. CommonDispatcher
 * supplies the shared dispatcher used here and by TimerHelper.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Windows.Threading;

namespace MELDARIA.WPFHelper
{
    public class TCPServer
    {
        private Action<TCPAsyncClient> m_dlgClientClosed;
        private Dispatcher m_dspCallback;
        /// <summary>
        /// Holds one accept callback per listening port. OnAccept looks the callback up by the
        /// accepted socket's local port, which is the port that was passed to BeginAccept.
        /// </summary>
        private Dictionary<int, Action<TCPAsyncClient>> m_dicProcessAccept = new Dictionary<int, Action<TCPAsyncClient>>();

        /// <summary>
        /// Constructor. Listening is started by BeginAccept.
        /// </summary>
        /// <param name="dlgClientClosed">Notified when closed by client side</param>
        public TCPServer(Action<TCPAsyncClient> dlgClientClosed)
        {
            try
            {
                m_dspCallback = CommonDispatcher.GetDispatcher();
                m_dlgClientClosed = dlgClientClosed;
            }
            catch(Exception exp)
            {
                LoggingHelper.ErrorLog(exp);
                throw exp;
            }
        }

        private void OnAccept(IAsyncResult ar)
        {
            Socket sockListener;

            try
            {
                sockListener = ar.AsyncState as Socket;
                // The next BeginAccept is issued even if EndAccept throws, so a connection that
                // fails during the handshake does not stop accepting on this port.
                Socket sock;
                try
                {
                    sock = sockListener.EndAccept(ar);
                }
                finally
                {
                    // Restart asynchronous reception
                    sockListener.BeginAccept(new AsyncCallback(OnAccept), sockListener);
                }

                // Handling received sockets
                IPEndPoint ep = sock.LocalEndPoint as IPEndPoint;
                if(ep != null)
                {
                    // The handler runs asynchronously on the GUI thread, so it may touch UI
                    // objects. The new client gets the same dispatcher and the server-wide close
                    // callback.
                    this.m_dspCallback.BeginInvoke(DispatcherPriority.Normal, this.m_dicProcessAccept[ep.Port], new TCPAsyncClient(this.m_dspCallback, sock, this.m_dlgClientClosed));
                }
            }
            catch(Exception ex)
            {
                LoggingHelper.ErrorLog(ex);
            }
        }

        /// <summary>
        /// Start listening at specified port
        /// </summary>
        /// <param name="nListenPort">Port number to wait for connection</param>
        /// <param name="dlgProcessAccept">Notified when connection is accepted</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginAccept(int nListenPort, Action<TCPAsyncClient> dlgProcessAccept)
        {
            this.m_dicProcessAccept[nListenPort] = dlgProcessAccept;

            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                sock.Bind(new IPEndPoint(IPAddress.Any, nListenPort));
            }
            catch
            {
                // A port already in use leaves no socket behind.
                sock.Close();
                throw;
            }
            // The backlog is one pending connection, so further waiting connections may be refused
            // until the loop accepts the current one.
            sock.Listen(1);

            return sock.BeginAccept(new AsyncCallback(OnAccept), sock);
        }
    }


    /// <summary>
    /// This is the class that sometimes you need to fetch the dispatcher in the GUI thread in the communication class.
    /// </summary>
    class CommonDispatcher
    {
        #region member field
        private static CommonDispatcher s_instance;
        #endregion

        #region Constructor
        /// <summary>Default constructor. This class is a singleton pattern and can not call construction from outside.</summary>
        private CommonDispatcher()
        {
            // This captures the dispatcher of whichever thread first calls GetDispatcher, so the
            // first call must come from the GUI thread. Every later caller gets that same
            // dispatcher, whatever thread it runs on.
            this.DispatcherForGUI = Dispatcher.CurrentDispatcher;
        }
        #endregion

        #region Properties.Auto property
        /// <summary>Dispatcher of GUI thread</summary>
        protected Dispatcher DispatcherForGUI { get; private set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Get dispatcher.
        /// </summary>
        /// <returns>Dispatcher</returns>
        public static Dispatcher GetDispatcher()
        {
            if (s_instance == null)
            {
                s_instance = new CommonDispatcher();
            }
            return s_instance.DispatcherForGUI;
        }
        #endregion

    }
}
