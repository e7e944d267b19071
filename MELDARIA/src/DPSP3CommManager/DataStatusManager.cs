/*
 * Keeps a TCP session with the processor alive and turns its status messages into application
 * callbacks. After a successful connect, one timer schedules a connection message carrying
 * IsPCConnection and another waits for its reply; each reply restarts both, so the message repeats
 * at the profile interval for as long as the device answers. Outgoing commands wait in
 * m_queMustSend and are sent one per OnRequestSendorQuery call on the GUI dispatcher. Incoming
 * bytes are parsed across calls by a kept parser, and complete messages with data go to
 * OnResponseParam, which decodes them for the Attach callbacks. Ten reply timeouts in a row drop
 * the link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using MELDARIA.WPFHelper;

namespace MELDARIA.DPSP3CommManager
{
    /// <summary>ǡҿŰĹ°</summary>
    /// <remarks>ǡҿŰĹ°</remarks>
    public class DataStatusManager : DataCommManager
    {
        #region private declaration
        /// <summary>
        /// Time in ms to wait for a reply to the connection message before OnReceiveTimeout counts
        /// a miss, so ten misses mean about 30 s without a reply.
        /// </summary>
        private const                                    int g_nWaitAck = 3000;                   //޲NomR̎w莞(~ms)
        /// <summary>
        /// Default gap in ms between connection messages, used when the profile has no PCConnection
        /// value under IntervalSettings.
        /// </summary>
        private const                                    int g_nIntervalLiveCheck = 1000;         //ž޲NomR̎w莞(~ms) 

        /// <summary>
        /// Size of a frame with no payload: the 'U' byte, the command byte and a two-byte length.
        /// </summary>
        private const int                                g_nHeaderLength = 4;                     //wb_Xg̒(~Byte)
        /// <summary>
        /// Commands waiting to be sent; OnRequestSendorQuery takes one from the front per call.
        /// </summary>
        private Queue<DataStatusCommand>             m_queMustSend = new Queue<DataStatusCommand>();
        private Dictionary<DataStatusCommand, List<int>> m_dicSendAddressList = new Dictionary<DataStatusCommand, List<int>>();
        private Dictionary<DataStatusCommand, Func<int[], Byte[]>> m_dicSendDelegate = new Dictionary<DataStatusCommand, Func<int[], Byte[]>>();

        /// <summary>
        /// The open and close callbacks fire only once: each is cleared before it is invoked, so a
        /// later event finds it null and reports nothing.
        /// </summary>
        private Action<int>                          m_dlgNotifyOpen;                       //TCP/IP open ʒm
        private Action<int>                          m_dlgNotifyClose;                      //TCP/IP close ʒm

        /// <summary>
        /// Parser holding a message that has arrived only in part; it is null when no message is
        /// pending, so the next bytes start a new one.
        /// </summary>
        private ParseDataStatusMessage               m_pdsm;                                       //͏͂MbZ[WEN

        /// <summary>
        /// These callbacks are set by the Attach methods; while one is null, OnResponseParam skips
        /// that kind of message.
        /// </summary>
        protected Action<UInt64[]>                   m_dlgNotifyLevel;                      //_ 
        protected Action<bool[]>                     m_dlgNotifyFrontMute;                  //iodlgj}[ʒm
        protected Action<bool>                       m_dlgNotifyFrontLock;                  //iodlgbNʒm
        protected Action<int>                        m_dlgChangePresetNo;                   //݂̃vZbgʒm
        protected Action<int>                        m_dlgStoreToPreset;                   //݂̃vZbgʒm
        protected Action<int, int, int, int>         m_dlgChangeParam;                      //tg[lʒm

        /// <summary>
        /// Consecutive reply timeouts; reset to zero on connect and whenever a message without data
        /// items arrives.
        /// </summary>
        private int                                  m_cntNoReply;                         //YV[UuOJEg

        /// <summary>
        /// Profile section name used by GetIntervalLiveCheck, taken from the executable's file name
        /// without its extension.
        /// </summary>
        private static readonly string               m_sAppName = Path.GetFileNameWithoutExtension(ProfileHelper.GetAppPath());      //vO

        /// <summary>^C}ݒoH</summary>
        private enum TIMEOUT
        {
            /// <summary>
            /// Keys under which Create registers the two handlers on m_thTimeout.
            /// </summary>
            WAITACK = 1,                              //޲Nom^C}[ 
            SENDPCCONNECTION                          //PC-ڑ^C}[
        }
        #endregion

        #region Constructor
        /// <summary>ǡҿŰĹ°</summary>
        /// <remarks>ǡҿŰĹ°</remarks>
        public DataStatusManager()
        {
            try
            {
                // Create registers the timer handlers on m_thTimeout and queues the first
                // connection message before any link exists.
                Create();
            }
            catch (Exception exp)
            {
                LoggingHelper.ErrorLog(exp);
                // Construction failures are logged and then passed to the caller, so no half-built
                // object is returned.
                throw exp;
            }
        }
        #endregion

        #region Destructor
        /// <summary>ꎞs\[XJ</summary>
        /// <remarks>ꎞs\[XJ</remarks>
        protected override void DeleteResource()
        {
            try
            {
                // An exception from the base cleanup is logged and not passed on.
                base.DeleteResource();
            }
            catch (Exception exp)
            {
                LoggingHelper.ErrorLog(exp);
            }
        }
        #endregion

        #region Public Properties

        /// <summary>NonNormalCloseňĂČĒĮ</summary>
        public bool IsReconnecting { get; private set; }

        /// <summary>
        /// True from a successful connect until a normal Disconnect; CreateSendEditData sends it as
        /// the first payload byte of every connection message.
        /// </summary>
        public bool IsPCConnection { get; private set; }

        #endregion

        #region Public Method

        /// <summary>M</summary>
        /// <remarks>M</remarks>
        private void OnRequestSendorQuery()
        {
            try
            {
                // Sends at most one command per call, and an empty queue makes the call do
                // nothing; it is posted again after each timer tick, connect, receive and
                // disconnect.
                if (m_queMustSend.Count > 0)
                {
                    DataStatusCommand ecCommand = m_queMustSend.Dequeue();
                    ProcessSend(ecCommand);
                }
            }
            catch (Exception exp)
            {
                LoggingHelper.ErrorLog(exp);
            }
        }

        /// <summary>^CAEg</summary>
        /// <remarks>^CAEg</remarks>
        /// <param name="sender">ĝ߂̼handler</param>
        /// <param name="e">Cxg</param>
        void OnReceiveTimeout(object sender, EventArgs e)
        {
            try
            {
                // A callback that is still set means NotifyOnConnect has not run, so the attempt
                // counts as failed: the caller gets -1, the socket is closed and the reply wait
                // stops.
                if (m_dlgNotifyOpen != null)
                {
                    // ڑētȌ
                    Action<int> dlgNotifyOpen = m_dlgNotifyOpen;
                    m_dlgNotifyOpen = null;
                    dlgNotifyOpen(-1);
                    if (Client != null)
                    {
                        Client.Close();
                    }

                    if (m_thTimeout != null)
                    {
                        m_thTimeout.Stop(TIMEOUT.WAITACK);
                    }
                }
                else if (m_thTimeout != null)
                {
                    // ڑ^Cmۏ؂^CALor
                    if (!m_thTimeoutDisconnect.IsEnabled((int)DISCONNECTORS.TOUT))
                    {
                        m_thTimeout.Stop(TIMEOUT.WAITACK);
                    }

                    // Only the tenth consecutive miss closes the link, which at 3000 ms per wait
                    // is about 30 s without a reply; every other count restarts the 3000 ms wait.
                    m_cntNoReply++;
                    switch (m_cntNoReply)
                    {
                        case 10:
                            if (Client != null)
                            {
                                Client.Disconnect();
                                Client.Close();
                            }
                            break;
                        default:
                            if (!m_thTimeoutDisconnect.IsEnabled((int)DISCONNECTORS.TOUT))
                            {
                                m_thTimeout.Start(TIMEOUT.WAITACK, g_nWaitAck);
                            }
                            break;
                    }
                }
            }
            catch (Exception exp)
            {
                LoggingHelper.ErrorLog(exp);
            }
        }

        /// <summary>PC-ڑvAEg</summary>
        /// <remarks>PC-ڑvAEg</remarks>
        /// <param name="sender">ĝ߂̼handler</param>
        /// <param name="e">Cxg</param>
        void OnSendPCConnectionTimeout(object sender, EventArgs e)
        {
            try
            {
                if (m_thTimeout != null)
                {
                    // The timer is stopped at each tick and started again only when the next reply
                    // arrives in NotifyOnReceive, so an unanswered device gets no further
                    // connection messages from this path.
                    m_thTimeout.Stop(TIMEOUT.SENDPCCONNECTION);
                }

                // Enqueueing is skipped when a connection message is already pending, so repeated
                // ticks do not pile up duplicates.
                if (!m_queMustSend.Contains(DataStatusCommand.DstUpdPCConnection))
                {
                    m_queMustSend.Enqueue(DataStatusCommand.DstUpdPCConnection);
                }
                // Posted to the GUI dispatcher so the queue is drained on the dispatcher thread.
                DispatcherForGUI.BeginInvoke(DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            }
            catch (Exception exp)
            {
                LoggingHelper.ErrorLog(exp);
            }
        }

        /// <summary>_w</summary>
        /// <remarks>_w</remarks>
        /// <param name="dlgNotifyLevel">ڑ_ L</param>
        public void AttachNotifyLevel(Action<UInt64[]> dlgNotifyLevel)
        {
            // Each Attach call replaces any earlier callback, and passing null turns that
            // notification off.
            m_dlgNotifyLevel = dlgNotifyLevel;
        }

        /// <summary>}[w</summary>
        /// <remarks>}[w</remarks>
        /// <param name="dlgFrontMute">ڑʂ L</param>
        public void AttachNotifyFrontMute(Action<bool[]> dlgFrontMute)
        {
            m_dlgNotifyFrontMute = dlgFrontMute;
        }

        /// <summary>bNw</summary>
        /// <remarks>bNw</remarks>
        /// <param name="dlgFrontLock">ڑʂ L</param>
        public void AttachNotifyFrontLock(Action<bool> dlgFrontLock)
        {
            m_dlgNotifyFrontLock = dlgFrontLock;
        }

        /// <summary>݂̃vZbgԍw</summary>
        /// <remarks>݂̃vZbgԍw</remarks>
        /// <param name="dlgChangePresetNo">ڑʂ L</param>
        public void AttachChangePresetNo(Action<int> dlgChangePresetNo)
        {
            m_dlgChangePresetNo = dlgChangePresetNo;
        }

        /// <summary>݂̃vZbgԍw</summary>
        /// <remarks>݂̃vZbgԍw</remarks>
        /// <param name="dlgStoreToPreset">ڑʂ L</param>
        public void AttachStoreToPreset(Action<int> dlgStoreToPreset)
        {
            m_dlgStoreToPreset = dlgStoreToPreset;
        }

        /// <summary>p[^w</summary>
        /// <remarks>p[^w</remarks>
        /// <param name="dlgChangeParam">ڑst@X^xN^ L</param>
        public void AttachChangeParam(Action<int, int, int, int> dlgChangeParam)
        {
            // The callback receives the command value, then the first three bytes of one
            // changed-parameter item.
            m_dlgChangeParam = dlgChangeParam;
        }

        /// <summary>ڑiIPAddress,PortNĵw肠j</summary>
        /// <remarks>ڑiIPAddress,PortNĵw肠j</remarks>
        /// <param name="ipaTarget">ڑPAIPAddress</param>
        /// <param name="nPortNo">ڑp[gԍ</param>
        /// <param name="dlgNotifyOpen">ڑʒm L</param>
        /// <param name="dlgNotifyClose">ʒm</param>
        /// <returns>true:ڑv  false:ڑL[Zbg</returns>
        public bool BeginConnectEx(System.Net.IPAddress ipaTarget, int nPortNo, Action<int> dlgNotifyOpen, Action<int> dlgNotifyClose)
        {
            // The callbacks are stored first because NotifyOnConnect, NotifyOnDisconnect and
            // NotifyOnClose read them once the connect proceeds.
            m_dlgNotifyOpen = dlgNotifyOpen;
            m_dlgNotifyClose = dlgNotifyClose;

            // Returns the base BeginConnect result unchanged.
            return BeginConnect(ipaTarget, nPortNo);
        }

        /// <summary>ؒfCixł邱ƂɂAA_CAOͲݒɒĉΏj</summary>
        /// <remarks>ؒfCixł邱ƂɂAA_CAOͲݒɒĉΏj</remarks>
        /// <param name="bNormalDisconnect">ؒf̎</param>
        public override void Disconnect(bool bNormalDisconnect)
        {
            if (bNormalDisconnect)
            {//MReq
                // The flag is cleared before the command is queued, so the final connection
                // message carries 0 in its first payload byte; that command is queued without the
                // duplicate check the timer path uses.
                IsPCConnection = false;

                // ؒfGĂ
                m_queMustSend.Enqueue(DataStatusCommand.DstUpdPCConnection);

                DispatcherForGUI.BeginInvoke(DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
                if (m_thTimeoutDisconnect != null)
                {
                    // m_bDisconnect marks the close as requested, so NotifyOnClose will not invoke
                    // the close callback; the close itself is left to OnDisconnectTimeout after
                    // 5000 ms.
                    m_bDisconnect = true;
                    m_thTimeoutDisconnect.RegisterTimer((int)DISCONNECTORS.TOUT, new EventHandler(OnDisconnectTimeout));
                    m_thTimeoutDisconnect.Start((int)DISCONNECTORS.TOUT, 5000); // 5b
                }
                else
                {
                    // Without a disconnect timer, the base class disconnects at once.
                    base.Disconnect(true);// ؒf
                }
            }
            else
            {//۔MReq
                // An abnormal disconnect sends nothing and only closes the socket.
                if (Client != null)
                {
                    Client.Close();
                }
            }
        }
        #endregion

        #region Public Method(for WPF)

        #endregion

        #region Private Method

        /// <summary>̐</summary>
        /// <remarks>̐</remarks>
        void Create()
        {
            // Both handlers must be registered before NotifyOnConnect starts these timers.
            m_thTimeout.RegisterTimer(TIMEOUT.WAITACK, new EventHandler(OnReceiveTimeout));
            m_thTimeout.RegisterTimer(TIMEOUT.SENDPCCONNECTION, new EventHandler(OnSendPCConnectionTimeout));

            m_pdsm = null;

            // Queued now so that the first OnRequestSendorQuery after a connect sends a connection
            // message.
            m_queMustSend.Enqueue(DataStatusCommand.DstUpdPCConnection);
        }

        /// <summary>ڑʒmITo[h</summary>
        /// <remarks>ڑʒmITo[h</remarks>
        /// <param name="bSuccess">ڑԁiĂ邩ǂ</param>
        protected override void NotifyOnConnect(bool bSuccess)
        {
            if (bSuccess)
            {//ڑI
                //^Cm£𐶐CorOͳƂɓɍcȂjR
                IsPCConnection = true;
                // A fresh link starts its miss count from zero.
                m_cntNoReply = 0;    // ^CAEŜ𑝂₳Ȃ

                if (m_dlgNotifyOpen != null)
                {
                    Action<int> dlgNotifyOpen = m_dlgNotifyOpen;
                    m_dlgNotifyOpen = null;
                    dlgNotifyOpen(0);
                }
                if (m_thTimeout != null)
                {
                    m_thTimeout.Stop(TIMEOUT.WAITACK);
                    // Starts the reply wait now, then fires the connection timer after 1 ms so the
                    // first message goes out almost at once; later messages are paced by
                    // GetIntervalLiveCheck from NotifyOnReceive.
                    m_thTimeout.Start(TIMEOUT.WAITACK, g_nWaitAck);
                    m_thTimeout.Stop(TIMEOUT.SENDPCCONNECTION);
                    m_thTimeout.Start(TIMEOUT.SENDPCCONNECTION, 1);
                }
                // Sends the connection message queued by Create, if it is still in the queue.
                DispatcherForGUI.BeginInvoke(DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
            }
            else
            {//ڑ]
                // A failed connect reports -1 once, and the close callback stays set.
                if (m_dlgNotifyOpen != null)
                {
                    Action<int> dlgNotifyOpen = m_dlgNotifyOpen;
                    m_dlgNotifyOpen = null;
                    dlgNotifyOpen(-1);
                }
            }
        }

        /// <summary>ؒfʒmITo[h</summary>
        /// <remarks>ؒfʒmITo[h</remarks>
        protected override void NotifyOnDisconnect()
        {
            // Reports 0 once; NotifyOnClose shares this callback, so only the first of the two
            // calls reaches the caller.
            if (m_dlgNotifyClose != null)
            {
                Action<int> dlgNotifyClose = m_dlgNotifyClose;
                m_dlgNotifyClose = null;
                dlgNotifyClose(0);
            }
        }

        /// <summary>ITo[hvɌĂяosۂɎsp^</summary>
        /// <remarks>ITo[hvɌĂяosۂɎsp^</remarks>
        protected override void NotifyOnClose()
        {
            // A close requested through Disconnect(true) does not call back; any other close
            // reports 0 if no callback has fired yet.
            if (!m_bDisconnect && m_dlgNotifyClose != null)
            {
                Action<int> dlgNotifyClose = m_dlgNotifyClose;
                m_dlgNotifyClose = null;
                dlgNotifyClose(0);
            }

            if (m_thTimeoutDisconnect != null)
            {
                // The disconnect timer is closed and dropped, so a later normal Disconnect takes
                // the base.Disconnect path.
                m_thTimeoutDisconnect.Stop((int)DISCONNECTORS.TOUT);
                m_thTimeoutDisconnect.Close();
                m_thTimeoutDisconnect = null;
            }
        }

        /// <summary>M</summary>
        /// <remarks>^MUALoЂꗠɓ鎖͂C|W^̓MORɂĂ炤</remarks>
        /// <param name="fq">M̓Mo[g</param>
        protected override void NotifyOnReceive(FIFOQueue fq)
        {
            //^Cmۏ؂
            ParseDataStatusMessage pidsm = m_pdsm;                    //ОMf[^
            // Reuses the parser kept from an incomplete message, so a message split across
            // receives is joined up.
            if (pidsm == null)
            {
                pidsm = new ParseDataStatusMessage();
            }

            // Parsing returns true once a whole message has been read from fq; any bytes after it
            // stay in fq.
            if (pidsm.Parsing(fq))
            {//Sp[U
                m_pdsm = null;

                // A message with data items carries status changes; one without data items is
                // taken as a reply.
                if (pidsm.DataNum > 0)
                {// Mϕ̎s

                    // ʐݒl擾
                    OnResponseParam(pidsm.Command, pidsm.Data);
                }
                else
                {// ڑm̎s 

                    // ^^Cm̃^Cɑ_čXV−s
                    m_cntNoReply = 0;
                    // Only a reply to the connection message restarts the cycle: wait 3000 ms for
                    // the next reply, and send the next message after the profile interval (1000
                    // ms by default). Nothing restarts while a normal disconnect is pending.
                    if (pidsm.Command == DataStatusCommand.DstUpdPCConnection
                        && (m_thTimeout != null && !m_thTimeoutDisconnect.IsEnabled((int)DISCONNECTORS.TOUT)))
                    {
                        m_thTimeout.Stop(TIMEOUT.WAITACK);
                        m_thTimeout.Start(TIMEOUT.WAITACK, g_nWaitAck);
                        m_thTimeout.Stop(TIMEOUT.SENDPCCONNECTION);
                        m_thTimeout.Start(TIMEOUT.SENDPCCONNECTION, GetIntervalLiveCheck());
                    }
                }

                // Each complete message lets one more queued command go out.
                DispatcherForGUI.BeginInvoke(DispatcherPriority.Normal, new Action(OnRequestSendorQuery));
                if (fq.GetCount() > 0)
                {
                    // Leftover bytes are parsed in a later dispatcher call rather than in a loop
                    // here.
                    DispatcherForGUI.BeginInvoke(DispatcherPriority.Normal, new Action<FIFOQueue>(NotifyOnReceiveAsync), fq);
                }
            }
            else
            {//p[UҋĂяo΂炭́AAɗ̍ĘMҋĂяoĂC
                // Keeps the partly filled parser for the next receive.
                m_pdsm = pidsm;
                return;
            }
        }

        /// <summary>M</summary>
        /// <remarks>͕҂ičs/̗ʂɊSɓğ˂ԁj</remarks>
        /// <param name="command">commanď</param>
        private void ProcessSend(DataStatusCommand command)
        {
            // 2044 is only the initial capacity, and the stream grows as needed.
            MemoryStream ms = new MemoryStream(2044);
            int nCount = CreateSendEditData(command, ms);          //ZF
            Byte[] cSendData = null;
            if (nCount > 0)
            {
                int nDataLength = Convert.ToInt32(ms.Length);
                // The frame is 'U', the command byte, a two-byte length, the item count byte and
                // then the payload, and the length covers the count byte plus the payload. For the
                // connection message the payload is 2 bytes, giving a 7-byte frame with length 3
                // and count 1.
                cSendData = new Byte[1 + 4 + nDataLength];
                BinaryWriter bw = new BinaryWriter(new MemoryStream(cSendData));
                bw.Write(Encoding.ASCII.GetBytes("U"));                                                 // w b_
                bw.Write(Convert.ToByte(command));                                                      // w b_
                bw.Write(EndianHelper.Change(Convert.ToInt16(1 + nDataLength)));                        // w b_
                bw.Write(Convert.ToByte(nCount));                                                       //f[^
                bw.Write(ms.ToArray());                                                                 //f[^
                bw.Close();
            }
            else
            {//p[^
                // A command with no payload gets a 4-byte frame whose length is 0.
                cSendData = new Byte[g_nHeaderLength];
                BinaryWriter bw = new BinaryWriter(new MemoryStream(cSendData));
                bw.Write(Encoding.ASCII.GetBytes("U"));                                                 // w b_
                bw.Write(Convert.ToByte(command));                                                      // w b_
                bw.Write(Convert.ToInt16(0));                                                           //w b_
                bw.Close();
            }

            if (cSendData != null)
            {
                // With no socket, or one that is not connected, the frame is dropped, and the
                // command has already left the queue.
                if (Client == null)
                {
                    return;
                }
                if (!Client.Connected)
                {
                    return;
                }
                Client.BeginSend(cSendData, null);
            }
        }

        /// <summary>s^f[^쐬</summary>
        /// <remarks>M^f[^쐬</remarks>
        /// <param name="command">commanď</param>
        /// <param name="ms">쐬f[^ MemoryStream</param>
        /// <returns>int̑̑s</returns>
        private int CreateSendEditData(DataStatusCommand command, MemoryStream ms)
        {
            // Returns the number of items written to ms; 0 makes ProcessSend build a header-only
            // frame.
            int nCount = 0;
            switch (command)
            {
                // The connection message is the only command with a payload: the IsPCConnection
                // flag as 1 or 0, then a constant 1, counted as one item.
                case DataStatusCommand.DstUpdPCConnection:
                    {
                        // ^CAEmF̔sŏꍇ҂B
                        ms.WriteByte(Convert.ToByte(IsPCConnection ? 1 : 0));                      // PC-ڑ
                        ms.WriteByte(Convert.ToByte(1));                      // 
                        nCount = 1;
                    }
                    break;
                default:
                    break;
            }
            return nCount;
        }

        /// <summary>Mf[^獶D</summary>
        /// <remarks>Mf[^獶D</remarks>
        /// <param name="command">command</param>
        /// <param name="lstData">f[^̗</param>
        private void OnResponseParam(DataStatusCommand command, List<Byte[]> lstData)
        {
            // Dispatches a complete message by its command; unknown commands and commands whose
            // callback is missing are ignored.
            switch (command)
            {
                default:
                    break;
                case DataStatusCommand.DstChgPresetNo:
                    {
                        // Only the first byte of the first item is used; an empty list or an empty
                        // item reports nothing.
                        if ((m_dlgChangePresetNo != null) && (lstData.Count > 0))
                        { //VȊÕ݂vZbgԍω
                            Byte[] c = lstData[0];
                            if (c.Length > 0)
                            {
                                m_dlgChangePresetNo(Convert.ToInt32(c[0]));
                            }
                        }
                    }
                    break;
                case DataStatusCommand.DstReqPresetStore:
                    {
                        // Same rule as for the preset number, but the value goes to the store
                        // callback.
                        if ((m_dlgStoreToPreset != null) && (lstData.Count > 0))
                        {
                            Byte[] c = lstData[0];
                            if (c.Length > 0)
                            {
                                m_dlgStoreToPreset(Convert.ToInt32(c[0]));
                            }
                        }
                    }
                    break;
                case DataStatusCommand.DstChgLevelStatus:
                    {
                        //KBȂȂ։
                        if (m_dlgNotifyLevel != null)
                        { //݂̃_ω
                            // Each item becomes one level value read most-significant byte first:
                            // the bytes {0x01, 0x02} give 0x0102 = 258. An empty item gives 0, and
                            // bytes past the eighth shift the first ones out.
                            List<UInt64> listValue = new List<UInt64>();
                            foreach (Byte[] cData in lstData)
                                {
                                    UInt64 uData = 0;
                                    foreach (Byte cValue in cData)
                                    {
                                        uData <<= 8;
                                        uData |= cValue;
                                    }
                                    listValue.Add(uData);
                                }
                                m_dlgNotifyLevel(listValue.ToArray());
                        }
                    }
                    break;
                case DataStatusCommand.DstChgFrontMute:
                    {
                        if (m_dlgNotifyFrontMute != null)
                        {   // Io}[̏Ԃω
                            // Every byte of every item becomes one flag, with nonzero meaning
                            // true, so the items {1,0} and {0} give [true, false, false].
                            List<bool> listValue = new List<bool>();
                            foreach (Byte[] cData in lstData)
                            {
                                foreach (Byte cValue in cData)
                                {
                                    if(cValue != 0)
                                    {
                                        listValue.Add(true);
                                    }
                                    else
                                    {
                                        listValue.Add(false);
                                    }
                                }
                            }
                            m_dlgNotifyFrontMute(listValue.ToArray());
                        }
                    }
                    break;
                case DataStatusCommand.DstChgFrontLock:
                    {
                        if (m_dlgNotifyFrontLock != null)
                        {   // Iobk̏Ԃω
                            // The inner loop stops after one byte, so the result is the first byte
                            // of the last non-empty item; if there are no bytes at all, it stays
                            // false.
                            bool bValue = false;
                            foreach (Byte[] cValue in lstData)
                            {
                                foreach (Byte cData in cValue)
                                {
                                    bValue = (cData == 0x00) ? false : true;
                                    break;
                                }
                            }
                            m_dlgNotifyFrontLock(bValue);
                        }
                    }
                    break;
                case DataStatusCommand.DstChgGain:
                case DataStatusCommand.DstChgFilter:
                case DataStatusCommand.DstChgMatrix:
                case DataStatusCommand.DstChgXoverDelay:
                case DataStatusCommand.DstChgDelay:
                case DataStatusCommand.DstChgComp:
                case DataStatusCommand.DstChgAttn:
                case DataStatusCommand.DstChgMute:
                    {
                        if (m_dlgChangeParam != null)
                        {   // p[^ω
                            foreach (Byte[] cValue in lstData)
                            {
                                // Items shorter than 3 bytes are skipped, and bytes after the
                                // third are ignored; each usable item raises one callback.
                                if (cValue.Length >= 3)
                                {
                                    m_dlgChangeParam(Convert.ToInt32(command), Convert.ToInt32(cValue[0]), Convert.ToInt32(cValue[1]),
                                        Convert.ToInt32(cValue[2]));
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>Mf[^獶D</summary>
        /// <remarks>Mf[^獶D</remarks>
        private int GetIntervalLiveCheck()
        {
            // Reads the PCConnection value under IntervalSettings from the profile named after the
            // executable, falling back to 1000 ms.
            return ProfileHelper.GetProfileInt(m_sAppName, "IntervalSettings", "PCConnection", g_nIntervalLiveCheck);
        }
        #endregion
    }
}
