/*
 * Decodes device status notifications from a byte FIFO in two stages, which may span several
 * calls. A 4-byte header gives the direction, the command and the body length. If a body follows,
 * the parser sets m_bWaitContents and waits until the queue holds the whole body. It then splits
 * the body into a count byte followed by fixed-size entries, whose size comes from a static
 * per-command table. Parsing returns true once a whole message is decoded and exposes it through
 * Command, DataNum and Data.
 */
using System;
using System.IO;
using System.Collections.Generic;
using MELDARIA.WPFHelper;

namespace MELDARIA.DPSP3CommManager
{
	/// <summary>
	/// This is a class for converting status information notification received from PC to a class
	/// </summary>
    public class ParseDataStatusMessage
    {
        /// <summary>Waiting for the data field after the header</summary>
        private bool m_bWaitContents;

        /// <summary>One data field length</summary>
        private static Dictionary<DataStatusCommand, int> m_dicCommandLength;


        #region Public Methods

        /// <summary>Default constructor for this class</summary>
        public ParseDataStatusMessage()
        {
            this.m_bWaitContents = false;
        }
        #endregion


        #region Constructors
        /// <summary>Static constructor for this class</summary>
        static ParseDataStatusMessage()
        {
            // Maps each command to the size in bytes of every entry in its body. A command missing
            // from this table makes Parsing throw, and a size of 0 yields empty entry arrays.
            m_dicCommandLength = new Dictionary<DataStatusCommand, int>();
            m_dicCommandLength[DataStatusCommand.DstUpdPCConnection] = 0;         // PC connection state change
            m_dicCommandLength[DataStatusCommand.DstChgPresetNo] = 1;      // Preset change
            m_dicCommandLength[DataStatusCommand.DstReqPresetStore] = 1;         // Preset memory value change
            m_dicCommandLength[DataStatusCommand.DstChgLevelStatus] = 6;         // Level meter status changed
            m_dicCommandLength[DataStatusCommand.DstChgFanStatus] = 1;        // Fan status change
            m_dicCommandLength[DataStatusCommand.DstChgFrontMute] = 6;         // Front mute change
            m_dicCommandLength[DataStatusCommand.DstChgCCStatus] = 4;    // CC status change
            m_dicCommandLength[DataStatusCommand.DstChgFrontLock] = 1;     // Front lock status change
            m_dicCommandLength[DataStatusCommand.DstChgGain] = 3;  // Value change of gain parameter
            m_dicCommandLength[DataStatusCommand.DstChgFilter] = 3;  // Filter parameter change
            m_dicCommandLength[DataStatusCommand.DstChgMatrix] = 3;   // Matrix parameter change value
            m_dicCommandLength[DataStatusCommand.DstChgXoverDelay] = 3;  // Crossover delay parameter change value
            m_dicCommandLength[DataStatusCommand.DstChgDelay] = 3;    // CH Delay parameter change value
            m_dicCommandLength[DataStatusCommand.DstChgComp] = 3;   // CH compressor parameter change value
            m_dicCommandLength[DataStatusCommand.DstChgAttn] = 3;	 // CH Attenuator parameter change value
            m_dicCommandLength[DataStatusCommand.DstChgMute] = 3;    // CH Mute parameter change value
        }
        #endregion

		#region Properties.Auto property
        /// <summary>Direction identifier :4bytes Header[0]</summary>
        public char Direction { get; private set; }
		
		
		/// <summary>
		/// Command Identification :4byte Header[1]
		/// </summary>
		/// <seealso cref="DPSP3CommManager.DataStatusCommand"/>
        public DataStatusCommand Command { get; private set; }
		
		
		/// <summary>
		/// total data field length
		/// </summary>
		public int ContentsLength { get; private set; }
		
		
        /// <summary>
        /// Data count for later reception
        /// </summary>
        public int DataNum { get; private set; }
		

        /// <summary>
        /// Data (list of byte arrays)
        /// </summary>
        public List<byte[]> Data { get; private set; }
		#endregion



        /// <summary>
        /// Method to parse received data
        /// </summary>
        /// <param name="fq">Received data FIFO queue</param>
        /// <returns>Analysis result</returns>
        public bool Parsing(FIFOQueue fq)
        {
            bool bResult = false;

            // The header stage runs only while no body is pending and at least four bytes are
            // queued. With fewer bytes nothing is consumed and the call returns false, so the
            // caller can retry after more data arrives.
            if(this.m_bWaitContents == false && fq.GetCount() >= 4)
            {
                // 4bytes read -- Header check
                byte[] buploadFrame = fq.Read(4);
                // Byte 0 is read as one ASCII character. Byte 1 is the command code, and bytes 2
                // and 3 hold a 16-bit body length that is passed through EndianHelper.Change
                // before use.
                string strDirection = System.Text.Encoding.ASCII.GetString(buploadFrame, 0, 1);
                this.Direction = strDirection[0];

                // Data sending from PC only in PC->main direction
                if(this.Direction == 'D')
                {
                    this.Command = (DataStatusCommand)buploadFrame[1];
                    
                    // get the length of the data
                    this.ContentsLength = EndianHelper.Change(BitConverter.ToInt16(buploadFrame, 2));
                    
                    // I will not have the upload part
                    if(this.ContentsLength < 1)
                    {
                        // A header-only message is complete at once, but Data and DataNum keep the
                        // values set by the previous message.
                        bResult = true;
                    }
                    // Need to fetch upload
                    else
                    {
                        // The header has already been consumed, so this flag is what makes the
                        // next call resume at the body instead of reading body bytes as a new
                        // header.
                        this.m_bWaitContents = true;
                    }
                }
                else
                {
                    // Any other direction byte discards everything queued, not only this header,
                    // so parsing starts again with whatever data arrives next.
                    fq.Clear();
                }
            }

            // Capture the upload portion
            if(this.m_bWaitContents == true && fq.GetCount() >= this.ContentsLength)
            {
                // Reads exactly the declared body length; any further queued bytes stay in the
                // queue for the next message.
                byte[] bData = fq.Read(this.ContentsLength);
                this.m_bWaitContents = false;
                MemoryStream mem = new MemoryStream(bData);
                BinaryReader br = new BinaryReader(mem);

                // according to currently defined notification frame
                // It means the number in the command and the one row of value in the data field
                this.Data = new List<byte[]>();
                int nDataNum = br.ReadByte();
                int nReadSize;
                if(ParseDataStatusMessage.m_dicCommandLength.TryGetValue(this.Command, out nReadSize) == false)
                {
                    // The message text "Format Error" is what DataCommManager.OnReceive matches in
                    // order to log the error and keep the connection open.
                    throw new InvalidDataException("Format Error");
                }
                // The multiplication is done as long and compared with the body length minus the
                // count byte, so the loop below never reads past the body. Example: with
                // ContentsLength 7, count 2 and entry size 3, the test is 6 > 6, which is false,
                // so two 3-byte entries are read. A count of 3 would give 9 > 6 and throw.
                if((long)nDataNum * nReadSize > bData.Length - 1)
                {
                    throw new InvalidDataException("Format Error");
                }
                for(int i = 0; i < nDataNum; i++)
                {
                    this.Data.Add(br.ReadBytes(nReadSize));
                }

                this.DataNum = nDataNum;
                bResult = true;
            }

            return bResult;
        }
    }
}
