/*
 * Pairs a socket with a receive buffer of fixed size, allocated once, to pass through asynchronous
 * socket calls.
 */
using System.Net.Sockets;

namespace MELDARIA.WPFHelper
{
    /// <summary>
    /// 非同期用状態オブジェクト
    /// </summary>
    public class SockState
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SockState(Socket sock, int nBufferSize)
        {
            m_sock = sock;
            // GetBuffer returns this same array every time, so all callers share it; a negative
            // size throws OverflowException.
            m_aryBuffer = new byte[nBufferSize];
        }

        /// <summary>
        /// ソケットを取得する。
        /// </summary>
        public Socket GetSocket()
        {
            return m_sock;
        }

        /// <summary>
        /// バッファを取得する。
        /// </summary>
        public byte[] GetBuffer()
        {
            return m_aryBuffer;
        }

        /// <summary>
        /// バッファのサイズを取得する。
        /// </summary>
        public int GetBufferSize()
        {
            return m_aryBuffer.Length;
        }

        // -- protected変数
        protected Socket m_sock;
        protected byte[] m_aryBuffer;
    }
}
