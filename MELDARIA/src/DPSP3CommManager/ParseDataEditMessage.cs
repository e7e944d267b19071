/*
 * Decodes data-edit messages from a FIFOQueue a piece at a time. Parsing first reads a 4-byte
 * header: a direction byte that must be 'D', a command byte and a 2-byte contents length. Once
 * enough bytes are queued, it reads the contents, which hold a count byte followed by that many
 * fixed-size records. The size of one record for each command comes from the table built in the
 * static constructor. Because a message may arrive in pieces, m_bWaitContents carries state
 * between calls, so the same instance must be fed again from the same queue until Parsing returns
 * true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MELDARIA.WPFHelper;

namespace MELDARIA.DPSP3CommManager
{
    /// <summary>
    /// データ編集メッセージを解析するクラス。
    /// </summary>
    public class ParseDataEditMessage
    {
        public
            ParseDataEditMessage()
        {
            // Start out expecting a header, so the first Parsing call reads the 4 header bytes.
            m_bWaitContents = false;
        }

        /// <summary>
        /// 通信方向を取得する。
        /// </summary>
        public char Direction
        {
            get;
            private set;
        }

        /// <summary>
        /// コマンドを取得する。
        /// </summary>
        public DataEditCommand Command
        {
            get;
            private set;
        }

        /// <summary>
        /// データ長を取得する。
        /// </summary>
        public int ContentsLength
        {
            get;
            private set;
        }

        /// <summary>
        /// データの個数を取得する。
        /// </summary>
        public int DataNum
        {
            get;
            private set;
        }

        /// <summary>
        /// データを取得する。
        /// </summary>
        public List<byte[]> Data
        {
            get;
            private set;
        }

        /// <summary>
        /// パースを行う。
        /// </summary>
        /// <param name="fq">データ</param>
        /// <returns>true == 完了 / false == 未終了</returns>
        public bool Parsing(FIFOQueue fq)
        {
            // Stays false while the header or the contents are still incomplete, which tells the
            // caller to call again after more bytes are queued.
            bool bRet = false;

            // The header step runs only when no header is pending; with fewer than 4 bytes queued
            // nothing is read here.
            if ((false == m_bWaitContents) && (fq.GetCount() >= 4))
            {
                // Direction, Command, ContentsLengthまで取得
                byte[] aryHeader = fq.Read(4);

                // Direction取得
                string sDir = System.Text.Encoding.ASCII.GetString(aryHeader, 0, 1);
                Direction = sDir[0];
                if (Direction != 'D')
                {
                    // Any other first byte aborts with an exception; m_bWaitContents is still
                    // false at this point, so the next call treats the following bytes as a new
                    // header.
                    throw new Exception("Format Error");
                }

                // コマンド取得
                Command = (DataEditCommand)aryHeader[1];

                // データ長は、2バイト。プラットフォームの規則に合わせて格納されている
                // リトルエンディアンの場合はリバース変換
                short nContentsLength = System.BitConverter.ToInt16(aryHeader, 2);
                ContentsLength = EndianHelper.Change(nContentsLength);

                // Any length below 1, zero included, means a header-only reply that completes at
                // once; Data and DataNum keep whatever the previous message set.
                if (ContentsLength < 1)
                {
                    // 応答コマンドの場合
                    bRet = true;
                }
                else
                {
                    // Remembers that the header has been read, so the next call goes straight to
                    // the contents check.
                    m_bWaitContents = true;
                }
            }

            // Also reached in the same call right after the header when the queue already holds
            // the whole contents; otherwise the contents are read on a later call.
            if ((true == m_bWaitContents) && (fq.GetCount() >= ContentsLength))
            {
                byte[] aryContents = fq.Read(ContentsLength);
                m_bWaitContents = false;
                BinaryReader binReader = new BinaryReader(new MemoryStream(aryContents));

                // データ全ての長さ
                Data = new List<byte[]>();
                // The first contents byte is the record count, 0 to 255. Example: DseQryGain with
                // a count of 2 reads two 13-byte records, which needs a ContentsLength of 27 for
                // both records to be complete.
                int nDataNum = binReader.ReadByte();
                // A command missing from the table makes this indexer throw KeyNotFoundException;
                // by then m_bWaitContents has already been cleared.
                int nDataLength = m_dicCommandLength[Command];
                for (int nIdx = 0;nIdx < nDataNum;nIdx++)
                {
                    // ReadBytes returns a shorter, possibly empty, array when the contents run
                    // out, and a record size of 0 adds empty arrays, as for every update command.
                    Data.Add(binReader.ReadBytes(nDataLength));
                }
                DataNum = nDataNum;
                bRet = true;
            }

            return bRet;
        }

        static
            ParseDataEditMessage()
        {
            // Maps each command to the byte size of one record in its contents; queries have
            // fixed-size records, while update, write, factory-reset and restart commands map to
            // 0.
            m_dicCommandLength = new Dictionary<DataEditCommand, int>();

            // query
            m_dicCommandLength[DataEditCommand.DseQryPCConnection] = 1;
            m_dicCommandLength[DataEditCommand.DseQryUnitID] = 1;
            m_dicCommandLength[DataEditCommand.DseQryVersionNo] = 8;
            m_dicCommandLength[DataEditCommand.DseQryEditStatus] = 1;
            m_dicCommandLength[DataEditCommand.DseQryPresetNo] = 1;
            m_dicCommandLength[DataEditCommand.DseQryMuteAll] = 1;
            m_dicCommandLength[DataEditCommand.DseQryFrontMute] = 6;
            m_dicCommandLength[DataEditCommand.DseQryCCStatus] = 4;
            m_dicCommandLength[DataEditCommand.DseQryFANStatus] = 1;
            m_dicCommandLength[DataEditCommand.DseQryFrontLock] = 1;

            // update
            m_dicCommandLength[DataEditCommand.DseUpdPCConnection] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdUnitID] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdStaticData] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdStore] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdPresetNo] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdMuteAll] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdFrontMute] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdFrontLock] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdCompare] = 0;

            // query
            m_dicCommandLength[DataEditCommand.DseQryGain] = 13;
            m_dicCommandLength[DataEditCommand.DseQryFilter] = 19;
            m_dicCommandLength[DataEditCommand.DseQryMatrix] = 15;
            m_dicCommandLength[DataEditCommand.DseQryXoverDelay] = 12;
            m_dicCommandLength[DataEditCommand.DseQryDelay] = 11;
            m_dicCommandLength[DataEditCommand.DseQryComp] = 16;
            m_dicCommandLength[DataEditCommand.DseQryAttn] = 10;
            m_dicCommandLength[DataEditCommand.DseQryMute] = 10;

            // update
            m_dicCommandLength[DataEditCommand.DseUpdGain] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdFilter] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdMatrix] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdXoverDelay] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdDelay] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdComp] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdAttn] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdMute] = 0;

            // query
            m_dicCommandLength[DataEditCommand.DseQryUnitName] = 80;
            m_dicCommandLength[DataEditCommand.DseQryCtrlPort] = 2;
            m_dicCommandLength[DataEditCommand.DseQryPriRef] = 1;
            m_dicCommandLength[DataEditCommand.DseQryChannelName] = 81;
            m_dicCommandLength[DataEditCommand.DseQryPresetInfo] = 82;
            m_dicCommandLength[DataEditCommand.DseQryCCSetting] = 5;
            m_dicCommandLength[DataEditCommand.DseQrySwitchSH] = 4;
            m_dicCommandLength[DataEditCommand.DseQrySecuritySet] = 33;

            // update
            m_dicCommandLength[DataEditCommand.DseUpdUnitName] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdCtrlPort] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdPriRef] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdChannelName] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdPresetInfo] = 0;
            m_dicCommandLength[DataEditCommand.DseUpdCCSetting] = 0;

            // query
            m_dicCommandLength[DataEditCommand.DseQryTimeStamp] = 13;

            // traffic
            m_dicCommandLength[DataEditCommand.DseQryReadyData] = 13;
            m_dicCommandLength[DataEditCommand.DseNtfReceiveData] = 1;
            m_dicCommandLength[DataEditCommand.DseNtfSendData] = 1;
 
            // other
            m_dicCommandLength[DataEditCommand.DseExecuteWriteData] = 0;
            m_dicCommandLength[DataEditCommand.DseFactoryReset] = 0;
            m_dicCommandLength[DataEditCommand.DseExecuteRestart] = 0;
        }

        /// <summary>
        /// True from reading a header that has contents until those contents are read; this is what
        /// lets Parsing resume across calls.
        /// </summary>
        private bool m_bWaitContents;
        private static Dictionary<DataEditCommand, int> m_dicCommandLength;
    }
}
