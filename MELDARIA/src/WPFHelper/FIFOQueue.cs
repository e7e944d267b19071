/*
 * A fixed-size circular byte buffer: Write adds at m_nWritePos, Read and ReadByte take from
 * m_nReadPos, both wrap to the start of the array, and m_nDataCount counts the bytes held. Every
 * method except Attach takes the ReaderWriterLock, using the writer lock for any change and the
 * reader lock only in GetCount, so calls from different threads do not interleave. Writing more
 * than the free space drops the excess, and reading more than is held returns fewer bytes.
 */
using System;
using System.Threading;

using MELDARIA.WPFHelper;

namespace MELDARIA.WPFHelper
{
    /// <summary>
    /// FIFO型キューのクラス
    /// </summary>
    public class FIFOQueue
    {
        /// <summary>
        /// コンストラクタ
        /// ※通信バッファサイズとキューのサイズを同じにしています。
        /// </summary>
        /// <param name="nBufferSize">バッファサイズ</param>
        public FIFOQueue(int nBufferSize)
        {
            // Capacity is fixed at nBufferSize bytes and never grows.
            m_aryBuffer = new Byte[nBufferSize];
            m_rwl = new ReaderWriterLock();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="aryBuffer">FIFOの追加対象となる配列</param>
        public FIFOQueue(byte[] aryBuffer)
        {
            // The caller's array becomes the storage itself and starts out empty whatever it
            // holds.
            this.Attach(aryBuffer);
            m_rwl = new ReaderWriterLock();
        }

        /// <summary>
        /// FIFO型のバッファを追加する。
        /// </summary>
        /// <param name="aryBuffer">FIFOの追加対象となる配列</param>
        public void Attach(byte[] aryBuffer)
        {
            m_aryBuffer = aryBuffer;
            // Any bytes already held are dropped, and the array's contents count as free space.
            m_nReadPos = 0;
            m_nWritePos = 0;
            m_nDataCount = 0;
        }

        /// <summary>
        /// キューのデータ数を取得する。
        /// </summary>
        public int GetCount()
        {
            int nDataCount = 0;
            try
            {
                // A timeout of -1 waits without limit.
                m_rwl.AcquireReaderLock(-1);
                nDataCount = m_nDataCount;
            }
            catch (Exception ex)
            {
                LoggingHelper.ErrorLog(ex);
                throw ex;
            }
            finally
            {
                // ReleaseLock frees the lock whichever kind was taken.
                m_rwl.ReleaseLock();
            }
            return nDataCount;
        }

        /// <summary>
        /// キューからデータを1byte読み出す
        /// ※配列というより、ストリームのイメージです。
        /// </summary>
        /// <returns>データ</returns>
        public byte ReadByte()
        {
            byte nValue;

            try
            {
                m_rwl.AcquireWriterLock(-1);
                // An empty queue returns 0, which cannot be told from a stored 0 byte; only
                // GetCount separates the two.
                if (null == m_aryBuffer || 0 == m_nDataCount)
                {
                    return 0;
                }

                nValue = m_aryBuffer[m_nReadPos++];
                // The read position wraps to 0 after the last slot of the array.
                if (m_nReadPos >= m_aryBuffer.Length)
                {
                    m_nReadPos = 0;
                }
                m_nDataCount--;
            }
            catch (Exception ex)
            {
                LoggingHelper.ErrorLog(ex);
                throw ex;
            }
            finally
            {
                m_rwl.ReleaseLock();
            }
            return nValue;
        }

        /// <summary>
        /// キューからデータをnLengthバイト分読み出す
        /// </summary>
        /// <returns>データ</returns>
        public byte[] Read(int nLength)
        {
            try
            {
                m_rwl.AcquireWriterLock(-1);
                if (null == m_aryBuffer)
                {
                    return null;
                }
                // Asking for 10 bytes with 6 held returns a 6-byte array, and an empty queue
                // returns an empty array.
                if (nLength > m_nDataCount)
                {
                    nLength = m_nDataCount;
                }

                byte[] ary = new byte[nLength];

                int nLenTmp = nLength;
                // The copy is split where the data wraps. With a capacity of 8, a read position of
                // 6 and a length of 5, the first copy takes slots 6 and 7, the position wraps to
                // 0, the second copy takes slots 0 to 2, and the read position ends at 3.
                if (m_nReadPos + nLenTmp > m_aryBuffer.Length)
                {
                    nLenTmp = m_aryBuffer.Length - m_nReadPos;
                }
                System.Array.Copy(m_aryBuffer, m_nReadPos, ary, 0, nLenTmp);
                m_nDataCount -= nLenTmp;
                m_nReadPos += nLenTmp;

                if (m_nReadPos >= m_aryBuffer.Length)
                {
                    m_nReadPos = 0;
                }
                if ((nLength - nLenTmp) > 0)
                {
                    System.Array.Copy(m_aryBuffer, m_nReadPos, ary, nLenTmp, nLength - nLenTmp);
                    m_nDataCount -= nLength - nLenTmp;
                    m_nReadPos += nLength - nLenTmp;
                }

                return ary;
            }
            catch (Exception ex)
            {
                LoggingHelper.ErrorLog(ex);
                throw ex;
            }
            finally
            {
                m_rwl.ReleaseLock();
            }
        }

        /// <summary>
        /// キューにデータを１つ格納する
        /// </summary>
        /// <param name="aryData">データの配列</param>
        public void Write(byte[] aryData)
        {
            try
            {
                m_rwl.AcquireWriterLock(-1);
                // Without a buffer, the write is ignored.
                if (null == m_aryBuffer)
                {
                    return;
                }

                // A null aryData throws here, and the exception is logged and rethrown.
                int nLength = aryData.Length;
                // Free space is the capacity minus the count. With a capacity of 8 and 6 bytes
                // held, a 5-byte write stores only its first 2 bytes.
                if (nLength > (m_aryBuffer.Length - m_nDataCount))
                {
                    // キューに空きがなかったら、データを削る
                    nLength = m_aryBuffer.Length - m_nDataCount;
                }
                int nLengthTmp = nLength;
                // The data is split at the end of the array in the same way as in Read.
                if (m_nWritePos + nLength > m_aryBuffer.Length)
                {
                    nLengthTmp = m_aryBuffer.Length - m_nWritePos;
                }
                System.Array.Copy(aryData, 0, m_aryBuffer, m_nWritePos, nLengthTmp);
                m_nDataCount += nLengthTmp;
                m_nWritePos += nLengthTmp;
                if (m_nWritePos >= m_aryBuffer.Length)
                {
                    m_nWritePos = 0;
                }
                if ((nLength - nLengthTmp) > 0)
                {
                    System.Array.Copy(aryData, nLengthTmp, m_aryBuffer, m_nWritePos, nLength - nLengthTmp);
                    m_nDataCount += nLength - nLengthTmp;
                    m_nWritePos += nLength - nLengthTmp;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.ErrorLog(ex);
                throw ex;
            }
            finally
            {
                m_rwl.ReleaseLock();
            }
        }

        /// <summary>
        /// キューをクリアする
        /// </summary>
        public void Clear()
        {
            try
            {
                m_rwl.AcquireWriterLock(-1);
                // Only the positions and the count are reset; the array's contents stay as they
                // are.
                m_nReadPos = 0;
                m_nWritePos = 0;
                m_nDataCount = 0;
            }
            catch (Exception ex)
            {
                LoggingHelper.ErrorLog(ex);
                throw ex;
            }
            finally
            {
                m_rwl.ReleaseLock();
            }
        }

        // -- private変数
        private byte[] m_aryBuffer;
        /// <summary>
        /// Together these keep the rule that the m_nDataCount bytes from m_nReadPos onward,
        /// wrapping at the array's end, are the unread data, with m_nWritePos just past them.
        /// </summary>
        private int m_nReadPos;
        private int m_nWritePos;
        private int m_nDataCount;
        private ReaderWriterLock m_rwl;
    }
}
