/*
 * Writes errors to the trace listeners of System.Diagnostics.Trace, the same channel that
 * TCPAsyncClient.DeleteArpCache reports through.
 */
using System;
using System.Diagnostics;

namespace MELDARIA.WPFHelper
{
    /// <summary>
    /// ログ出力のヘルパー
    /// </summary>
    public static class LoggingHelper
    {
        /// <summary>
        /// 例外をエラーとして記録する。
        /// </summary>
        /// <param name="ex">例外</param>
        public static void ErrorLog(Exception ex)
        {
            Trace.TraceError("{0}", ex);
        }
    }
}
