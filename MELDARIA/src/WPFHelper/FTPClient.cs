/*
 * Moves files to and from the unit by FTP in passive mode. Each transfer runs on a worker thread
 * through FtpWebRequest, and its FTPResultEventArgs (and, for an upload, one FTPProcessEventArgs
 * per written chunk) is raised on the dispatcher of CommonDispatcher; a failure carries its
 * exception in Error. 'fast' keeps the control connection open for the next transfer.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Threading;

namespace MELDARIA.WPFHelper
{
    /// <summary>
    /// FTP転送クラス
    /// </summary>
    public static class FTPClient
    {
        /// <summary>1回に書き込むバイト数</summary>
        private const int g_nChunkSize = 4096;

        public static void UploadFile(string sUri, Stream stream, EventHandler<FTPResultEventArgs> dlgResult, bool bFast)
        {
            UploadFile(sUri, stream, dlgResult, null, bFast);
        }

        public static void UploadFile(string sUri, Stream stream, EventHandler<FTPResultEventArgs> dlgResult, EventHandler<FTPProcessEventArgs> dlgProcess, bool bFast)
        {
            Run(sUri, dlgResult, (uri, dsp) =>
            {
                try
                {
                    FtpWebRequest request = CreateRequest(uri, WebRequestMethods.Ftp.UploadFile, bFast);
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        byte[] buffer = new byte[g_nChunkSize];
                        int nRead;
                        while ((nRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            requestStream.Write(buffer, 0, nRead);
                            if (dlgProcess != null)
                            {
                                dsp.BeginInvoke(DispatcherPriority.Normal, dlgProcess, null, new FTPProcessEventArgs(uri, true, nRead));
                            }
                        }
                    }
                    request.GetResponse().Close();
                    return new FTPResultEventArgs(uri, true);
                }
                finally
                {
                    stream.Close();
                }
            });
        }

        public static void DownloadFile(string sUri, EventHandler<FTPResultEventArgs> dlgResult, bool bFast)
        {
            Run(sUri, dlgResult, (uri, dsp) =>
            {
                FtpWebRequest request = CreateRequest(uri, WebRequestMethods.Ftp.DownloadFile, bFast);
                MemoryStream ms = new MemoryStream();
                using (WebResponse response = request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                {
                    responseStream.CopyTo(ms);
                }
                ms.Position = 0;
                return new FTPResultEventArgs(uri, true, ms);
            });
        }

        /// <summary>
        /// Runs a transfer on a worker thread and raises its result, or its failure, on the
        /// dispatcher of CommonDispatcher.
        /// </summary>
        private static void Run(string sUri, EventHandler<FTPResultEventArgs> dlgResult, Func<Uri, Dispatcher, FTPResultEventArgs> transfer)
        {
            Dispatcher dsp = CommonDispatcher.GetDispatcher();
            Uri uri = new Uri(sUri);
            ThreadPool.QueueUserWorkItem(delegate
            {
                FTPResultEventArgs result;
                try
                {
                    result = transfer(uri, dsp);
                }
                catch (Exception ex)
                {
                    LoggingHelper.ErrorLog(ex);
                    result = new FTPResultEventArgs(uri, ex);
                }
                dsp.BeginInvoke(DispatcherPriority.Normal, dlgResult, null, result);
            });
        }

        private static FtpWebRequest CreateRequest(Uri uri, string sMethod, bool bFast)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = sMethod;
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = bFast;
            return request;
        }
    }
}
