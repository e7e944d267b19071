/*
 * The network setting browser behind the bridge's CTCPIPSetting. BeginSearch runs IPConfig.Search
 * on one local NIC (or on every NIC) and turns each reply into a TCPIPSettingInfo; when every
 * search has ended, the units are sorted with TCPIPSettingCollection into the available,
 * other-area and IP-conflict lists and m_dlgResultSearch is called. Modify keeps an info as
 * changed, Commit writes the changed ones to their units, Remove resets a unit and drops it, and
 * StartTest starts a unit's test mode. Results come as (result code, error code), 0 for success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Threading;
using MELDARIA.IPConfigHelper;
using MELDARIA.NetworkConfig;

namespace MELDARIA.SP3Network
{
    /// <summary>
    /// The units of the last search live in four collections that BeginSearch replaces rather than
    /// clears, so an enumeration taken before a new search still shows the old results.
    /// </summary>
    public class TCPIPSetting
    {
        /// <summary>検索(およびCommit)結果の通知 (結果コード, エラーコード)</summary>
        public Action<int, int> m_dlgResultSearch;

        /// <summary>削除結果の通知 (結果コード, エラーコード)</summary>
        public Action<int, int> m_dlgResultRemove;

        /// <summary>
        /// Every reply is added here as it arrives, and the other three collections are filled from
        /// it only after the last NIC has finished.
        /// </summary>
        private TCPIPSettingCollection m_lstAll = new TCPIPSettingCollection();
        private TCPIPSettingCollection m_lstValid = new TCPIPSettingCollection();
        private TCPIPSettingCollection m_lstOtherArea = new TCPIPSettingCollection();
        private TCPIPSettingCollection m_lstIPConflict = new TCPIPSettingCollection();

        /// <summary>変更されたユニット(Commitで書き込む)</summary>
        private List<TCPIPSettingInfo> m_lstModified = new List<TCPIPSettingInfo>();

        /// <summary>検索中のNIC数</summary>
        private int m_nSearching;

        /// <summary>同期検索で回しているフレーム</summary>
        private DispatcherFrame m_frame;

        /// <summary>
        /// These return the collection itself, not a copy.
        /// </summary>
        public IEnumerable<TCPIPSettingInfo> AllInfoEnumeration() { return m_lstAll; }

        public IEnumerable<TCPIPSettingInfo> ValidInfoEnumeration() { return m_lstValid; }

        public IEnumerable<TCPIPSettingInfo> OtherAreaInfoEnumeration() { return m_lstOtherArea; }

        public IEnumerable<TCPIPSettingInfo> IPConflictInfoEnumeration() { return m_lstIPConflict; }

        /// <summary>
        /// 検索を開始する。
        /// </summary>
        /// <param name="nNICIndex">IPConfig.EnumLocalAddress()のインデックス(負ならすべてのNIC)</param>
        /// <param name="bAsync">false: 検索が終わるまでディスパッチャを回して戻らない</param>
        public void BeginSearch(int nNICIndex, bool bAsync)
        {
            IPAddress[] aryNIC = IPConfig.EnumLocalAddress();
            if (nNICIndex >= 0)
            {
                // An index past the end leaves no NIC, and the search then ends at once with (-1,
                // 0).
                aryNIC = (nNICIndex < aryNIC.Length) ? new IPAddress[] { aryNIC[nNICIndex] } : new IPAddress[0];
            }
            m_lstAll = new TCPIPSettingCollection();
            m_lstValid = new TCPIPSettingCollection();
            m_lstOtherArea = new TCPIPSettingCollection();
            m_lstIPConflict = new TCPIPSettingCollection();
            // Edits queued before the search are dropped, so Commit after a new search writes
            // nothing until Modify is called again.
            m_lstModified.Clear();
            if (aryNIC.Length == 0)
            {
                // 検索できるNICがない
                Notify(m_dlgResultSearch, -1, 0);
                return;
            }

            // This must be set before any Search starts, because OnResultSearch counts it down
            // once for each NIC's end.
            m_nSearching = aryNIC.Length;
            foreach (IPAddress ipNIC in aryNIC)
            {
                IPConfig.Search(ipNIC, OnResultSearch);
            }
            // With no NICs the method has already returned, so PushFrame is reached only when
            // callbacks are pending.
            if (!bAsync)
            {
                m_frame = new DispatcherFrame();
                // This processes dispatcher work until OnResultSearch clears Continue after the
                // last NIC has ended.
                Dispatcher.PushFrame(m_frame);
            }
        }

        /// <summary>
        /// 検索結果1件ごと、nullはそのNICの検索終了
        /// </summary>
        private void OnResultSearch(TOAIPCFG cfg)
        {
            // A non-null cfg is one unit and is only collected here; sorting waits for the end of
            // the last NIC.
            if (cfg != null)
            {
                m_lstAll.Add(new TCPIPSettingInfo(cfg));
                return;
            }
            // With 3 NICs, the first two null callbacks return here, and only the third goes on to
            // sort.
            if (--m_nSearching > 0)
            {
                return;
            }

            // 振り分け
            m_lstAll.CheckNetworkArea(m_lstValid, m_lstOtherArea);
            m_lstAll.RemoveConflict(m_lstValid, m_lstOtherArea);
            TCPIPSettingCollection.CheckConflict(m_lstValid, m_lstIPConflict);
            // ユニットIDの重複: IDの分かっているユニットだけを比べる(検索で見つかった直後は0 = 未確定)
            TCPIPSettingCollection lstKnownID = new TCPIPSettingCollection();
            // Units whose ID is 0 stay in the valid list and are never flagged as duplicates.
            foreach (TCPIPSettingInfo info in m_lstValid.Where(info => info.UnitID > 0))
            {
                lstKnownID.Add(info);
            }
            TCPIPSettingCollection lstDuplicatedID = new TCPIPSettingCollection();
            // The first collection is new and is not kept afterwards; only lstDuplicatedID is
            // used.
            lstKnownID.CheckDeviceID(new TCPIPSettingCollection(), lstDuplicatedID);
            // A unit with a duplicated ID moves from the valid list to the conflict list, so it is
            // reported like an IP conflict.
            foreach (TCPIPSettingInfo info in lstDuplicatedID)
            {
                m_lstValid.Remove(info);
                m_lstIPConflict.Add(info);
            }

            // Only a synchronous search sets m_frame, and nulling it keeps a later asynchronous
            // search from touching a finished frame.
            if (m_frame != null)
            {
                m_frame.Continue = false;
                m_frame = null;
            }
            Notify(m_dlgResultSearch, 0, 0);
        }

        /// <summary>
        /// 変更を記録する(新しいアドレス、マスク、ゲートウェイは既にinfoに書かれている)
        /// </summary>
        public void Modify(TCPIPSettingInfo info, IPAddress previousAddress)
        {
            // A unit edited twice is queued only once, so Commit writes it once with its latest
            // values.
            if (!m_lstModified.Contains(info))
            {
                m_lstModified.Add(info);
            }
        }

        /// <summary>
        /// 変更したユニットに書き込む。結果はm_dlgResultSearchへ(全てWSOKなら0)
        /// </summary>
        public void Commit()
        {
            // The queue is copied and then cleared, so Modify calls made while the writes are
            // pending go to the next Commit.
            List<TCPIPSettingInfo> lstWrite = new List<TCPIPSettingInfo>(m_lstModified);
            m_lstModified.Clear();
            if (lstWrite.Count == 0)
            {
                // With nothing to write, success is reported at once, before Commit returns.
                Notify(m_dlgResultSearch, 0, 0);
                return;
            }
            // Both counters are captured by every callback below and are shared across all the
            // writes.
            int nWaiting = lstWrite.Count;
            int nError = 0;
            foreach (TCPIPSettingInfo info in lstWrite)
            {
                IPConfig.Write(info.NICAddress, info.meldariaIPCFG, ack =>
                {
                    if (ack == null)
                    {
                        // A missing ack is counted as error -1.
                        nError = -1;
                    }
                    else if (ack.GetStatus() != WRITESTATUS.WSOK)
                    {
                        // A later failure overwrites an earlier one, so only the last failing
                        // status is reported.
                        nError = (int)ack.GetStatus();
                    }
                    // The result goes out once, on the last ack. With 3 writes where only the
                    // second fails with status S, the third ack reports (1, S).
                    if (--nWaiting == 0)
                    {
                        Notify(m_dlgResultSearch, (nError == 0) ? 0 : 1, nError);
                    }
                });
            }
        }

        /// <summary>
        /// ユニットをリセットし、一覧から外す。結果はm_dlgResultRemoveへ
        /// </summary>
        public void Remove(TCPIPSettingInfo info)
        {
            // The unit is addressed by its MAC through the NIC that found it.
            IPConfig.Ctrl(info.NICAddress, new TOAIPCTRLACK(CTRLCMD.CC_RESET, info.MACAddress), ack =>
            {
                // On failure every list is left unchanged and the code is (1, status), or (1, -1)
                // without an ack.
                if (ack == null || ack.GetStatus() != CTRLSTATUS.CSOK)
                {
                    Notify(m_dlgResultRemove, 1, (ack == null) ? -1 : (int)ack.GetStatus());
                    return;
                }
                // On success the unit is dropped from all five lists, including the pending edits.
                m_lstAll.Remove(info);
                m_lstValid.Remove(info);
                m_lstOtherArea.Remove(info);
                m_lstIPConflict.Remove(info);
                m_lstModified.Remove(info);
                Notify(m_dlgResultRemove, 0, 0);
            });
        }

        /// <summary>
        /// MACアドレス(上位32bit, 下位32bit)のユニットのテストを開始する。
        /// </summary>
        public void StartTest(uint nMACHigh, uint nMACLow)
        {
            // High 0x00001234 and low 0x56789ABC give 0x0000123456789ABC.
            ulong nMACAddress = ((ulong)nMACHigh << 32) | nMACLow;
            // Only units from the last search can be found; an unknown MAC does nothing and
            // reports no result.
            TCPIPSettingInfo info = m_lstAll.FirstOrDefault(i => i.MACAddress == nMACAddress);
            if (info != null)
            {
                // The ack is ignored, so no result is reported for a test start.
                IPConfig.Ctrl(info.NICAddress, new TOAIPCTRLACK(CTRLCMD.CC_TEST_START, nMACAddress), ack => { });
            }
        }

        /// <summary>
        /// A result with no handler attached is dropped.
        /// </summary>
        private static void Notify(Action<int, int> dlgResult, int nResultCode, int nErrorCode)
        {
            if (dlgResult != null)
            {
                dlgResult(nResultCode, nErrorCode);
            }
        }
    }
}
