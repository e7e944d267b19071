/*
 * Runs a device firmware update as a chain of timer- and reply-driven steps. A successful connect
 * sends QueryUpdateMode, and its reply starts an FTP upload of the embedded image. When the upload
 * finishes, NotifySendData sends the image's checksum and size. The code then polls the check
 * status and the write status once a second until each reports OK. After the write succeeds,
 * QueryAlive is sent every second until the device stops answering. The connection is then dropped
 * and retried until a QueryUpdateMode reply confirms the reboot. WaitMode is the shared state that
 * every reply handler and timer callback checks before acting. ErrorCode keeps the first failure,
 * m_bAbort makes teardown happen once, and the TIMEOUT-keyed timers in m_thTimeout drive every
 * delay.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Threading;
using System.Windows;
using MELDARIA.WPFHelper;
using MELDARIA.DPSP3Comm.Properties;

namespace MELDARIA.DPSP3CommManager
{
    /// <summary>
    ///  Firmware Update Manager class of MNTD-2012C.
    /// </summary>
    public class FirmUpdateManager : DataCommManager
    {
        /// <summary>
        /// Error code when Firmware Update Manager fails to connect.
        /// </summary>
        public enum ERRORCODE {
            INPROGRESS,     // Firmware update is in progress.
            SUCCESS,        // Succeeded in updating firmware.
            CONNECTERROR,   // Failed to connect.
            NOREPLY,        // Failed to receive a reply from MNTD-2012C.
            BADREPLY,       // Message subprotocol does not agree.
            CONNECTRESET,   // Connection is reset by peer during firmware updateing.
            FTPERROR,       // Firmware update fails due to FTP error.
            FIREWALLERROR,  // PC's Firewall ON. Needed to configure PC's Firewall to make communication possible.(port=20 & 21)
            CHECKERROR,     // Archive file checking failed.
            WRITEERROR,     // Writing to flash failed.
            REBOOTERROR,    // Reboot failed.
            RECONFIRMERROR  // Reconfirmation failed.
        }
        /// <summary>
        /// Error code when error occurs while Firmware Update Manager is updating firmware.
        /// </summary>
        public ERRORCODE ErrorCode { get; private set; }

        /// <summary>
        /// Specify Wait mode of Firmware Update.
        /// </summary>
        public enum WAITMODE {
            Idle,                 // Idle mode.
            QueryUpdateMode,      // Waiting for QueryUpdateMode's response.
            NotifySendData,       // Waiting for NotifySendData's response.
            QueryCheckStatus,     // Waiting for QueryCheckStatus's response.
            CompleteCheckStatus,  // QueryCheckStatus was successful.
            QueryWriteStatus,     // Waiting for QueryWriteStatus's response.
            WriteToFlash,         // Writing to flash. QueryWriteStatus was Successful.
            Reboot,               // Waiting for QueryAlive's response.
            Reconnect,            // Waiting until reconnect to Server.
            Done                  // Transfer or rewrite complete.
        }
        /// <summary>
        /// Wait mode of Firmware Update for MNTD-2012C.
        /// </summary>
        public WAITMODE WaitMode { get; set; }

        /// <summary>
        /// Intervals of each timer before update firmware.
        /// </summary>
        public enum TIMEOUT {
            RECONNECT,   // Interval of State.CONNECTED.
            RECEIVE,     // Interval of state.RECEIVED. in each subprotocol.
            REQUEST,     // Interval of request for Query Alive.
            REBOOT,      // Reboot interval.
            RECONFIRM    // Reconfirmation interval.
        }

        /// <summary>
        /// Used both as the temporary file's name under TempPath and as the file name under the
        /// device's FTP data directory.
        /// </summary>
        private const string m_s2012FirmData = "firmware.bin";  // FTP transfer data name.

        /// <summary>
        /// NotifyConnectedEvent handler for Firmware Update communictation.
        /// </summary>
        public event EventHandler<NotifyFirmUpdateEventArgs> NotifyConnectedEvent;

        /// <summary>
        /// NotifyProgressEvent handler for Firmware Update communictation.
        /// </summary>
        public event EventHandler<NotifyFirmUpdateEventArgs> NotifyProgressEvent;

        /// <summary>
        /// NotifyCompletedEvent handler for Firmware Update communictation.
        /// </summary>
        public event EventHandler<NotifyFirmUpdateEventArgs> NotifyCompletedEvent;

        /// <summary>
        /// NotifyAbortedEvent handler for Firmware Update communictation.
        /// </summary>
        public event EventHandler<NotifyFirmUpdateEventArgs> NotifyAbortedEvent;

        /// <summary>
        /// NotifyDisconnectedEvent handler for Firmware Update communictation.
        /// </summary>
        public event EventHandler<NotifyFirmUpdateEventArgs> NotifyDisconnectedEvent;

        /// <summary>
        /// File path for MNTD-2012C update.
        /// </summary>
        public string PathForFactoryBin { get; set; }
        /// <summary>
        /// File path for MNTD-2012C rewrite.
        /// </summary>
        public string PathForUpdateBin { get; set; }

        /// <summary>
        /// Directory saved temporarily during update.
        /// </summary>
        private string TempFileName { get; set; }
        /// <summary>
        /// The system temp folder plus a D2KDB subfolder, ending in a backslash so SendData can
        /// append a file name directly.
        /// </summary>
        private string TempPath { get; set; }

        /// <summary>
        /// Connection progress state.
        /// </summary>
        public int ProgressState {
            // m_ph is assigned only in SendData, so this value is meaningful only once the upload
            // has started.
            get { return m_ph.Percentage; }
        }

        /// <summary>
        /// Count up while waiting for receiving Reply to QueryCheckStatus and QueryWriteStatus.
        /// </summary>
        public int CheckingCount { get; private set; }

        /// <summary>
        /// Maps the command of an incoming device message to its handler; NotifyOnReceive looks
        /// commands up here, and DeleteResource drops the table.
        /// </summary>
        private Dictionary<FirmUpdateCommand, Action<ParseMessage>> m_dicActions;
        /// <summary>
        /// Set only by Abort and never cleared here, so after the first abort later Abort calls do
        /// nothing. It also stops the FTP callbacks and makes NotifyOnDisconnect raise the aborted
        /// event instead of the disconnected one.
        /// </summary>
        private bool m_bAbort;
        /// <summary>
        /// Counts uploaded bytes against the temporary file's length; OnFTPSendProcess adds to it
        /// and ProgressState reads its percentage.
        /// </summary>
        private ProgressHelper m_ph;

        #region Public methods
        /// <summary>
        /// Constructor
        /// </summary>
        public FirmUpdateManager ()
        {
            try {
                WaitMode = WAITMODE.Idle;
                // INPROGRESS marks that no outcome has been recorded yet. Every failure path sets
                // its code only while ErrorCode is still INPROGRESS, so the first failure is the
                // one reported.
                ErrorCode = ERRORCODE.INPROGRESS;

                m_dicActions = new Dictionary<FirmUpdateCommand, Action<ParseMessage>>();
                m_dicActions[FirmUpdateCommand.QueryAlive] = new Action<ParseMessage>(OnQueryAlive);
                m_dicActions[FirmUpdateCommand.QueryUpdateMode] = new Action<ParseMessage>(OnQueryUpdateMode);
                m_dicActions[FirmUpdateCommand.NotifySendData] = new Action<ParseMessage>(OnNotifySendData);
                // This is the ParseMessage overload, which handles the reply; the parameterless
                // QueryCheckStatus sends the query.
                m_dicActions[FirmUpdateCommand.QueryCheckStatus] = new Action<ParseMessage>(QueryCheckStatus);
                m_dicActions[FirmUpdateCommand.QueryWriteStatus] = new Action<ParseMessage>(OnQueryWriteStatus);

                // The directory is created up front so SendData can write its temporary copy
                // without checking again.
                TempPath = Path.GetTempPath();
                TempPath = string.Format("{0}D2KDB\\", TempPath);
                if (!Directory.Exists(TempPath)) {
                    Directory.CreateDirectory(TempPath);
                }
                // Register Timers
                m_thTimeout.RegisterTimer(TIMEOUT.RECONNECT, OnReconnectTimeout);
                // Each TIMEOUT key gets one callback; the Start and Stop calls elsewhere refer to
                // timers only by these keys.
                m_thTimeout.RegisterTimer(TIMEOUT.RECEIVE, OnReceiveTimeout);
                m_thTimeout.RegisterTimer(TIMEOUT.REQUEST, OnRequestTimeout);
                m_thTimeout.RegisterTimer(TIMEOUT.REBOOT, OnRebootTimeout);
                m_thTimeout.RegisterTimer(TIMEOUT.RECONFIRM, OnReconfirmTimeout);
            }
            catch (Exception ex) {
                LoggingHelper.ErrorLog(ex);
                // A failed construction is logged and then re-thrown, so no half-initialized
                // manager is returned.
                throw ex;
            }
        }

        protected override void DeleteResource ()
        {
            // During Reboot and Reconnect the session has to survive the device restart, so the
            // handler table, base resources and temporary file are kept. In any other mode
            // everything is released.
            try {
                switch (WaitMode) {
                case WAITMODE.Reboot:
                case WAITMODE.Reconnect:
                    break;
                default:
                    base.DeleteResource();
                    if (m_dicActions != null) {
                        m_dicActions = null;
                    }
                    if (TempFileName != null) {
                        File.Delete(TempFileName);
                    }
                    break;
                }
            }
            catch (Exception ex) {
                LoggingHelper.ErrorLog(ex);
            }
        }
        #endregion

        #region Timeout funcion for reconnect
        private void OnReconnectTimeout (object sender, EventArgs e)
        {
            try {
                // The timer is stopped first so each callback acts only once per Start.
                var mytimer = sender as System.Windows.Threading.DispatcherTimer;
                if (mytimer != null) {
                    m_thTimeout.Stop(mytimer.Tag);
                    DeleteResource();
                    // Only in Reconnect mode is an expiry a cue to retry, using the same address
                    // and port. In any other mode it means the first connection never completed,
                    // so CONNECTERROR is reported. DeleteResource skips cleanup in Reconnect, so
                    // the retry still has its resources.
                    if (WaitMode != WAITMODE.Reconnect) {
                        if (ErrorCode == ERRORCODE.INPROGRESS) {
                            ErrorCode = ERRORCODE.CONNECTERROR;
                        }
                        if (NotifyAbortedEvent != null) {
                            NotifyAbortedEvent(this, new NotifyFirmUpdateEventArgs(this));
                        }
                    }
                    else {
                        BeginConnect(TargetIPAddress, PortNo);
                    }
                }
            }
            catch (Exception ex) {
                LoggingHelper.ErrorLog(ex);
            }
        }
        #endregion

        #region Timeout function for recieve
        private void OnReceiveTimeout (object sender, EventArgs e)
        {
            try {
                var mytimer = sender as System.Windows.Threading.DispatcherTimer;
                if (mytimer != null) {
                    m_thTimeout.Stop(mytimer.Tag);
                }

                // In Reboot mode, silence is the expected sign that the device has gone down to
                // restart. With QueryAlive's 3000 ms window, three seconds without a reply move
                // the update into the reconnect phase. WaitMode is set to Reconnect before
                // Disconnect, so Done, DeleteResource and NotifyOnClose treat the drop as planned
                // rather than as a failure.
                if (WaitMode == WAITMODE.Reboot) {
                    m_thTimeout.Stop(TIMEOUT.REBOOT);
                    m_thTimeout.Stop(TIMEOUT.REQUEST);
                    WaitMode = WAITMODE.Reconnect;
                    Disconnect(true);
                    if (NotifyProgressEvent != null) {
                        NotifyProgressEvent(this, new NotifyFirmUpdateEventArgs(this));
                    }
                }
                else {
                    // connect error.
                    if (ErrorCode == ERRORCODE.INPROGRESS) {
                        // In any other mode a missing reply is a failure.
                        ErrorCode = ERRORCODE.NOREPLY;
                    }
                    Abort();
                }
            }
            catch (Exception ex) {
                LoggingHelper.ErrorLog(ex);
            }
        }
        #endregion

        #region Timeout function for request message
        private void OnRequestTimeout (object sender, EventArgs e)
        {
            try {

                var mytimer = sender as System.Windows.Threading.DispatcherTimer;
                if (mytimer != null) {
                    m_thTimeout.Stop(mytimer.Tag);
                }
                // The REQUEST timer is the one polling clock, and WaitMode decides what it sends.
                // CompleteCheckStatus goes straight to the write-status query, so a check OK flows
                // into the write phase on the next tick. Every other mode, including the upload
                // and reboot phases, gets a QueryAlive.
                switch(WaitMode) {
                case WAITMODE.QueryCheckStatus:
                    QueryCheckStatus();
                    break;
                case WAITMODE.CompleteCheckStatus:
                case WAITMODE.QueryWriteStatus:
                    QueryWriteStatus();
                    break;
                default:
                    QueryAlive();
                    break;
                }
            }
            catch (Exception ex) {
                LoggingHelper.ErrorLog(ex);
            }
        }
        #endregion

        #region Timeout function for reboot
        private void OnRebootTimeout (object sender, EventArgs e)
        {
            try {
                var mytimer = sender as System.Windows.Threading.DispatcherTimer;
                if (mytimer != null) {
                    m_thTimeout.Stop(mytimer.Tag);
                }
                // The REBOOT deadline is 10 s from write OK. Reaching it means the device kept
                // answering QueryAlive instead of going silent. Setting Idle first lets
                // DeleteResource clean up and stops Done from starting reconnect timers.
                WaitMode = WAITMODE.Idle;
                // reboot error.
                if (ErrorCode == ERRORCODE.INPROGRESS) {
                    ErrorCode = ERRORCODE.REBOOTERROR;
                }
                Abort();
            }
            catch (Exception ex) {
                LoggingHelper.ErrorLog(ex);
            }
        }
        #endregion

        #region Timeout function for confirming reconnection
        /// <summary>
        /// Deems the update failed when reconnection after reboot is not confirmed in time.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnReconfirmTimeout (object sender, EventArgs e)
        {
            try {
                // RECONFIRM is started with a 15000 ms window next to RECONNECT's 10000 ms, so
                // about five seconds remain after the first reconnect attempt for the device to
                // answer QueryUpdateMode.
                var mytimer = sender as System.Windows.Threading.DispatcherTimer;
                if (mytimer != null) {
                    m_thTimeout.Stop(mytimer.Tag);
                }
                // Idle must come before DeleteResource, which skips all cleanup while the mode is
                // still Reconnect.
                WaitMode = WAITMODE.Idle;
                DeleteResource();
                // reconfirm error.
                if (ErrorCode == ERRORCODE.INPROGRESS) {
                    ErrorCode = ERRORCODE.RECONFIRMERROR;
                }
                Abort();
            }
            catch (Exception ex) {
                LoggingHelper.ErrorLog(ex);
            }
        }
        #endregion

        #region Communication methods
        private void QueryAlive ()
        {
            m_thTimeout.Stop(TIMEOUT.REQUEST);
            // The reply window is 20 s normally but 3 s during Reboot, so a restarting device's
            // silence is detected quickly by OnReceiveTimeout.
            if (WaitMode != WAITMODE.Reboot) {
                m_thTimeout.Start(TIMEOUT.RECEIVE, 20000);
            }
            else {
                m_thTimeout.Start(TIMEOUT.RECEIVE, 3000);
            }
            byte[] message = ParseMessage.CreateMessage('U',
                FirmUpdateCommand.QueryAlive,
                null);
            Client.BeginSend(message, null);
        }

        private void QueryUpdateMode ()
        {
            m_thTimeout.Stop(TIMEOUT.REQUEST);
            m_thTimeout.Start(TIMEOUT.RECEIVE, 20000);
            // This is sent on every successful connect. In Reconnect mode the mode is left
            // unchanged, so OnQueryUpdateMode reads the reply as proof of a successful reboot, not
            // as the start of an upload.
            if (WaitMode != WAITMODE.Reconnect) {
                WaitMode = WAITMODE.QueryUpdateMode;
            }
            byte[] message = ParseMessage.CreateMessage('U',
                FirmUpdateCommand.QueryUpdateMode,
                null);
            Client.BeginSend(message, null);
        }

        /// <summary>
        /// Convert space-separated hexadecimal values to an array of uint types.
        /// </summary>
        /// <param name="sParam">String of hexadecimal values.</param>
        /// <returns></returns>
        private static uint[] Parsing (string sParam)
        {
            // Splits on single spaces and reads each token as hexadecimal. For example, "1A2B 10
            // FF\r\n" yields {0x1A2B, 0x10, 0xFF}. Any token Convert cannot read, or a null input,
            // throws, and the empty catch turns that into a null return.
            try {
                int start = 0;
                int nSpacePos = 0;
                int nTokenLength = 0;
                List<uint> lstValues = new List<uint>();
                char[] delimiterChars = { '\r', '\n' };

                // nSpacePos becomes -1 when no space follows, and the loop ends after that final
                // token is added.
                while (nSpacePos != -1) {
                    nSpacePos = sParam.IndexOf(' ', start);
                    if (nSpacePos == -1) {
                        nTokenLength = sParam.Length - start;
                    }
                    else {
                        nTokenLength = nSpacePos - start;
                    }
                    // Only trailing CR and LF are trimmed, which handles a line break after the
                    // last value.
                    string s = sParam.Substring(start, nTokenLength).TrimEnd(delimiterChars);
                    uint uValue = Convert.ToUInt32(s, 16);

                    lstValues.Add(uValue);
                    start = nSpacePos + 1;
                }
                return lstValues.ToArray();
            }
            catch {
            }
            return null;
        }

        /// <summary>
        /// Parsing must yield at least three values, and the third must fit in 16 bits or
        /// Convert.ToUInt16 throws. The receive timer is started before parsing, so a throw here
        /// ends as a NOREPLY abort after 20 s.
        /// </summary>
        private void NotifySendData()
        {
            m_thTimeout.Stop(TIMEOUT.REQUEST);
            m_thTimeout.Start(TIMEOUT.RECEIVE, 20000);
            // The mode is set before sending so OnNotifySendData accepts the reply; it ignores
            // replies in any other mode.
            WaitMode = FirmUpdateManager.WAITMODE.NotifySendData;

            uint[] decVal = Parsing(Resources._2012CFirmChk);
            // The first 10 bytes stay zero. Bytes 10–13 hold the checksum, 14–17 the size and
            // 18–19 the 16-bit value. Each value goes through EndianHelper.Change before
            // BitConverter.GetBytes, which emits the machine's own byte order.
            var msgBody = new byte[20];
            byte[] bytes32Checksum = BitConverter.GetBytes(EndianHelper.Change(decVal[0]));
            byte[] bytes32Datasize = BitConverter.GetBytes(EndianHelper.Change(decVal[1]));
            byte[] bytes16Digest = BitConverter.GetBytes(EndianHelper.Change(Convert.ToUInt16 (decVal[2])));
            Array.Copy(bytes32Checksum, 0, msgBody, 10, 4);
            Array.Copy(bytes32Datasize, 0, msgBody, 14, 4);
            Array.Copy(bytes16Digest, 0, msgBody, 18, 2);

            byte[] message = ParseMessage.CreateMessage('U',
                FirmUpdateCommand.NotifySendData,
                msgBody);
            Client.BeginSend(message, null);
        }

        private void QueryCheckStatus ()
        {
            // WaitMode is not changed here; it stays QueryCheckStatus as set by OnNotifySendData,
            // for every poll.
            m_thTimeout.Stop(TIMEOUT.REQUEST);
            m_thTimeout.Start(TIMEOUT.RECEIVE, 20000);

            byte[] message = ParseMessage.CreateMessage('U',
                FirmUpdateCommand.QueryCheckStatus,
                null);
            Client.BeginSend(message, null);
        }

        private void QueryWriteStatus ()
        {
            m_thTimeout.Stop(TIMEOUT.REQUEST);
            m_thTimeout.Start(TIMEOUT.RECEIVE, 20000);
            // Moving out of CompleteCheckStatus is what lets OnQueryWriteStatus accept the reply.
            WaitMode = WAITMODE.QueryWriteStatus;

            byte[] message = ParseMessage.CreateMessage('U',
                FirmUpdateCommand.QueryWriteStatus,
                null);
            Client.BeginSend(message, null);
        }

        private byte[] OpenLocalFile (string sFilePath)
        {
            // Returns null when the path is null, the file is missing, or opening or reading
            // throws.
            byte[] bData = null;
            try {
                if (sFilePath != null && File.Exists(sFilePath)) {
                    using (var fs = new System.IO.FileStream(sFilePath, System.IO.FileMode.Open)) {
                        long lLen = fs.Length;
                        bData = new byte[lLen];
                        fs.Read(bData, 0, Convert.ToInt32(lLen));
                    }
                }
            }
            catch (Exception) {
            }
            return bData;
        }

        private void SendData (string sFileName, byte[] bData)
        {
            // TempFileName is stored so OnFTPSendResult or DeleteResource can delete the copy
            // afterwards.
            TempFileName = string.Format("{0}{1}", TempPath, sFileName);
            using (FileStream fs = File.Open(TempFileName, FileMode.Create)) {
                fs.Write(bData, 0, bData.Length);
            }
            string sFTPTarget = string.Format("ftp://{0}/data/{1}", TargetIPAddress, sFileName);
            {
                var stream = new FileStream(TempFileName, FileMode.Open, FileAccess.Read);
                // The upload runs asynchronously. OnFTPSendProcess reports chunks and
                // OnFTPSendResult continues the protocol with NotifySendData.
                FTPClient.UploadFile(sFTPTarget,
                    stream,
                    OnFTPSendResult,
                    OnFTPSendProcess,
                    false);
                m_ph = new ProgressHelper(stream.Length);
            }
        }
        #endregion

        #region Methods to call each timing
        private void OnQueryAlive (ParseMessage pm)
        {
            m_thTimeout.Stop(TIMEOUT.RECEIVE);
            // A QueryAlive reply must have an empty body. Anything else is a BADREPLY abort, and
            // the exception then leaves the handler.
            if (pm.Data.Length != 0) {
                //Receive failed
                if (ErrorCode == ERRORCODE.INPROGRESS) {
                    ErrorCode = ERRORCODE.BADREPLY;
                }
                Abort();
                throw new Exception("OnQueryAlive:pm.DataLength != 0");
            }
            else {
                // The next poll comes 15 s later normally, or 1 s later during Reboot. Together
                // with the 3 s reply window and the 10 s REBOOT deadline, the device gets about
                // ten once-a-second checks to go silent.
                if (WaitMode != WAITMODE.Reboot) {
                    m_thTimeout.Start(TIMEOUT.REQUEST, 15000);
                }
                else {
                    m_thTimeout.Start(TIMEOUT.REQUEST, 1000);
                }
            }
        }

        private void OnQueryUpdateMode (ParseMessage pm)
        {
            m_thTimeout.Stop(TIMEOUT.RECEIVE);
            // A one-byte body is required, but the byte's value is not inspected.
            if (pm.Data.Length != 1) {
                // Receive failed
                if (ErrorCode == ERRORCODE.INPROGRESS) {
                    ErrorCode = ERRORCODE.BADREPLY;
                }
                Abort();
                throw new Exception("OnQueryUpdateMode:pm.DataLength != 1");
            }
            // Reconnect after be rebooted
            else if (WaitMode == WAITMODE.Reconnect) {
                // Done is set before the timers stop and FinalizeTransfer runs, so the disconnect
                // that follows does not restart the reconnect cycle.
                WaitMode = WAITMODE.Done;
                //before confirmed, reboot success.
                m_thTimeout.Stop(TIMEOUT.RECONFIRM);
                m_thTimeout.Stop(TIMEOUT.RECONNECT);
                FinalizeTransfer();
            }
            // Receive Query Update mode 
            else if (WaitMode == WAITMODE.QueryUpdateMode) {
                // While the upload runs, WaitMode is still QueryUpdateMode, so each REQUEST tick
                // falls to QueryAlive and keeps the control connection active every 15 s.
                m_thTimeout.Start(TIMEOUT.REQUEST, 15000);
                SendData(m_s2012FirmData, Resources._2012CFirm);
            }
        }

        private void OnNotifySendData (ParseMessage pm)
        {
            m_thTimeout.Stop(TIMEOUT.RECEIVE);
            // Replies that arrive outside the matching mode are stale and are dropped without
            // error.
            if (WaitMode != WAITMODE.NotifySendData) {
                return;
            }
            if (pm.Data.Length != 0) {
                if (ErrorCode == ERRORCODE.INPROGRESS) {
                    ErrorCode = ERRORCODE.BADREPLY;
                }
                Abort();
                throw new Exception("OnNotifySendData:pm.Length != 0");
            }
            if (NotifyProgressEvent != null) {
                NotifyProgressEvent(this, new NotifyFirmUpdateEventArgs(this));
            }
            // Check polling starts one second later through OnRequestTimeout; CheckingCount counts
            // the BUSY replies in this phase.
            WaitMode = WAITMODE.QueryCheckStatus;
            CheckingCount = 0;
            m_thTimeout.Start(TIMEOUT.REQUEST, 1000);
        }

        private void QueryCheckStatus (ParseMessage pm)
        {
            m_thTimeout.Stop(TIMEOUT.RECEIVE);
            if (WaitMode != WAITMODE.QueryCheckStatus) {
                return;
            }
            if (pm.Data.Length != 1) {
                if (ErrorCode == ERRORCODE.INPROGRESS) {
                    ErrorCode = ERRORCODE.BADREPLY;
                }
                Abort();
                throw new Exception("QueryCheckStatus:pm.Length != 1");
            }
            // The status byte decides the step. 0 means busy: count it and poll again in 1 s. 1
            // means OK: switch to CompleteCheckStatus so the next tick asks for write status. 2
            // means NG and aborts with CHECKERROR. Other values schedule nothing.
            switch (pm.Data[0]) {
            default:
                // do noting.
                break;
            case 0: // BUSY
                CheckingCount++;
                if (NotifyProgressEvent != null) {
                    NotifyProgressEvent(this, new NotifyFirmUpdateEventArgs(this));
                }
                m_thTimeout.Start(TIMEOUT.REQUEST, 1000);
                break;
            case 1: // OK
                WaitMode = WAITMODE.CompleteCheckStatus;
                // Reset so the write phase counts its BUSY replies from zero.
                CheckingCount = 0;
                if (NotifyProgressEvent != null) {
                    NotifyProgressEvent(this, new NotifyFirmUpdateEventArgs(this));
                }
                m_thTimeout.Start(TIMEOUT.REQUEST, 1000);
                break;
            case 2: // NG
                if (ErrorCode == ERRORCODE.INPROGRESS) {
                    ErrorCode = ERRORCODE.CHECKERROR;
                }
                Abort();
                break;
            }
        }

        private void OnQueryWriteStatus (ParseMessage pm)
        {
            m_thTimeout.Stop(TIMEOUT.RECEIVE);
            if (WaitMode != WAITMODE.QueryWriteStatus) {
                return;
            }
            if (pm.Data.Length != 1) {
                if (ErrorCode == ERRORCODE.INPROGRESS) {
                    ErrorCode = ERRORCODE.BADREPLY;
                }
                Abort();
                throw new Exception("OnQueryWriteStatus:pm.Length != 1");
            }

            // The same status encoding applies as in the check phase: 0 busy, 1 OK, 2 NG with
            // WRITEERROR.
            switch (pm.Data[0]) {
            default:
                // do noting.
                break;
            case 0: // BUSY
                CheckingCount++;
                if (NotifyProgressEvent != null) {
                    NotifyProgressEvent(this, new NotifyFirmUpdateEventArgs(this));
                }
                m_thTimeout.Start(TIMEOUT.REQUEST, 1000);
                break;
            case 1: // OK
                // Reboot must be set before the timers start, so that OnRequestTimeout's default
                // branch and QueryAlive use the 1 s poll and 3 s reply window. The 10 s REBOOT
                // timer then bounds how long the device may keep answering.
                WaitMode = WAITMODE.Reboot;
                m_thTimeout.Start(TIMEOUT.REQUEST, 1000);
                if (NotifyProgressEvent != null) {
                    NotifyProgressEvent(this, new NotifyFirmUpdateEventArgs(this));
                }
                m_thTimeout.Start(TIMEOUT.REBOOT, 10000);
                break;
            case 2: // NG
                if (ErrorCode == ERRORCODE.INPROGRESS) {
                    ErrorCode = ERRORCODE.WRITEERROR;
                }
                Abort();
                break;
            }
        }
        #endregion

        #region Callback methods for FTPClient
        private void OnFTPSendResult (object sender, FTPResultEventArgs e)
        {
            try {
                // Once aborted, the result is ignored; Abort does nothing after its first call.
                if (m_bAbort) {
                    Abort();
                    return;
                }
                if (!e.IsSuccess) {
                    // A WebException whose message carries the passive-mode reply text gets
                    // FIREWALLERROR even over an earlier code. The INPROGRESS check below then
                    // leaves it in place; every other failure becomes FTPERROR.
                    if (typeof(WebException).IsInstanceOfType(e.Error)) {
                        Regex wRegex = new Regex(@"227 Entering Passive Mode");
                        Match wMatch = wRegex.Match(e.Error.Message);

                        if (wMatch.Success) {
                            ErrorCode = ERRORCODE.FIREWALLERROR;
                        }
                    }
                    if (ErrorCode == ERRORCODE.INPROGRESS) {
                        ErrorCode = ERRORCODE.FTPERROR;
                    }
                    Abort();
                    return;
                }
                // On success the temporary copy is deleted and nulled, so DeleteResource will not
                // try to delete it again.
                if (TempFileName != null) {
                    File.Delete(TempFileName);
                    TempFileName = null;
                }
                NotifySendData();
            }
            catch (Exception ex) {
                LoggingHelper.ErrorLog(ex);
            }
        }

        private void OnFTPSendProcess (object sender, FTPProcessEventArgs e)
        {
            try {
                if (m_bAbort) {
                    Abort();
                    return;
                }
                if (!e.IsSuccess) {
                    if (ErrorCode == ERRORCODE.INPROGRESS) {
                        ErrorCode = ERRORCODE.FTPERROR;
                    }
                    Abort();
                    return;
                }
                // Each chunk's byte count is added before the event fires, so handlers reading
                // ProgressState see the new percentage.
                this.m_ph.Add(e.DataSize);
                if (NotifyProgressEvent != null) {
                    NotifyProgressEvent(this, new NotifyFirmUpdateEventArgs(this));
                }
            }
            catch (Exception ex) {
                LoggingHelper.ErrorLog(ex);
            }
        }
        #endregion

        #region Event handler
        protected override void NotifyOnConnect (bool bSuccess)
        {
            // On success, any pending reconnect retry is stopped and QueryUpdateMode is sent. The
            // connected event fires only for the first connection, not for a reconnection after
            // reboot.
            if (bSuccess) {
                m_thTimeout?.Stop(TIMEOUT.RECONNECT);
                QueryUpdateMode();
                // If Firmware update mode in Idle or Connecting
                if (WaitMode != WAITMODE.Reconnect
                    && NotifyConnectedEvent != null) {
                    NotifyConnectedEvent(this, new NotifyFirmUpdateEventArgs(this));
                }
            }
            else {
                // If Firmware update mode is in Reboot waiting
                if (WaitMode != WAITMODE.Reconnect) {
                    if (ErrorCode == ERRORCODE.INPROGRESS) {
                        ErrorCode = ERRORCODE.CONNECTERROR;
                    }
                    if (NotifyAbortedEvent != null) {
                        NotifyAbortedEvent(this, new NotifyFirmUpdateEventArgs(this));
                    }
                }
                else {
                    // Retry reconnect because it coudnt' reconnect after reboot.
                    m_thTimeout.Start(TIMEOUT.RECONNECT, 1000);
                }
            }
        }

        protected override void NotifyOnDisconnect ()
        {
            // Done runs first because it may call Abort and set m_bAbort. For example, a drop
            // during check polling hits Done's default branch, which records CONNECTRESET and
            // aborts, so the aborted event fires instead of the disconnected one.
            Done();
            if (!m_bAbort) {
                if (NotifyDisconnectedEvent != null) {
                    NotifyDisconnectedEvent(this, new NotifyFirmUpdateEventArgs(this));
                }
            }
            else if (NotifyAbortedEvent != null) {
                NotifyAbortedEvent(this, new NotifyFirmUpdateEventArgs(this));
            }
        }

        protected override void NotifyOnClose ()
        {
            Done();
            // A close during Reconnect is part of the planned reboot cycle, so no abort is
            // reported for it.
            if (WaitMode != WAITMODE.Reconnect && NotifyAbortedEvent != null) {
                NotifyAbortedEvent(this, new NotifyFirmUpdateEventArgs(this));
            }
        }

        protected override void NotifyOnReceive (FIFOQueue fq)
        {
            // Everything queued is read as one message. Only device-to-host messages, marked 'D',
            // are handled, while outgoing ones are built with 'U'; commands without a handler are
            // ignored.
            byte[] bytes = fq.Read(fq.GetCount());
            ParseMessage pm = new ParseMessage(bytes);
            if (pm.Direction != 'D') {
                return;
            }
            if (m_dicActions.ContainsKey(pm.Command)) {
                m_dicActions[pm.Command](pm);
            }
        }
        #endregion

        protected void Done ()
        {
            // Reached on every disconnect and close; the receive timer is stopped first so a
            // pending reply timeout cannot fire afterwards.
            m_thTimeout.Stop(TIMEOUT.RECEIVE);

            switch (WaitMode) { 
            // A drop during Reboot is expected. The update switches to Reconnect and gives the
            // device 10 s before the first reconnect attempt and 15 s to be confirmed.
            case WAITMODE.Reboot:
                m_thTimeout.Stop(TIMEOUT.REBOOT);
                m_thTimeout.Stop(TIMEOUT.REQUEST);
                WaitMode = WAITMODE.Reconnect;

                if (NotifyProgressEvent != null) {
                    NotifyProgressEvent(this, new NotifyFirmUpdateEventArgs(this));
                }
                // after 10 sec start to reconnect
                m_thTimeout.Start(TIMEOUT.RECONNECT, 10000);

                // if update is not completed in 15 seconds, than it is failed          
                m_thTimeout.Start(TIMEOUT.RECONFIRM, 15000);
                break;
            // A drop while reconnecting reschedules both timers.
            case WAITMODE.Reconnect:
                // try reconnecting after 10 seconds
                m_thTimeout.Start(TIMEOUT.RECONNECT, 10000);

                // if update is not completed in 15 seconds, than it is failed
                m_thTimeout.Start(TIMEOUT.RECONFIRM, 15000);
                break;
            default:
                // Any other drop is unexpected and becomes CONNECTRESET, but only if no outcome
                // was recorded. After FinalizeTransfer sets SUCCESS, or after an earlier failure
                // has already aborted, nothing happens here.
                if (ErrorCode == ERRORCODE.INPROGRESS) {
                    ErrorCode = ERRORCODE.CONNECTRESET;
                    Abort();
                }
                break;
            }
        }

        private void Abort ()
        {
            // The guard makes repeated failure paths disconnect only once.
            if (!m_bAbort) {
                m_bAbort = true;
                Disconnect(true);
            }
        }

        private void FinalizeTransfer ()
        {
            // SUCCESS is set before Disconnect, so Done's default branch neither overwrites it nor
            // aborts. NotifyOnDisconnect then raises the disconnected event because m_bAbort is
            // still false.
            ErrorCode = ERRORCODE.SUCCESS;
            if (NotifyCompletedEvent != null) {
                NotifyCompletedEvent(this, new NotifyFirmUpdateEventArgs(this));
            }
            Disconnect(true);
        }
    }
}
