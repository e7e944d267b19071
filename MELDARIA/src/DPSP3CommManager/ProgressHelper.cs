/*
 * Counts the bytes done against a known total and gives the share done in percent.
 */
namespace MELDARIA.DPSP3CommManager
{
    public class ProgressHelper
    {
        private long m_nTotal;
        private long m_nDone;

        public ProgressHelper(long nTotal)
        {
            m_nTotal = nTotal;
        }

        public void Add(int nSize)
        {
            m_nDone += nSize;
        }

        /// <summary>
        /// 0 to 100; a total of zero counts as done.
        /// </summary>
        public int Percentage
        {
            get { return m_nTotal > 0 ? (int)(System.Math.Min(m_nDone, m_nTotal) * 100 / m_nTotal) : 100; }
        }
    }
}
