using System;
using MELDARIA.DPSP3CommManager;

namespace MELDARIA.DPSP3CommManager
{
    /// <summary>
    /// 機器更新状態更新通知で使用する機器にて使用するクラス
    /// </summary>
    public class NotifyFirmUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="state">状態</param>
        public NotifyFirmUpdateEventArgs(FirmUpdateManager state)
        {
            DataTransferState = state;
        }

        /// <summary>
        /// データ転送状態を取得する。
        /// </summary>
        public FirmUpdateManager DataTransferState { get; private set; }
    }
}
