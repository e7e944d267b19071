/*
 * Event argument classes that report how FTP requests ended and how far they have progressed. Each
 * result carries the requested URI and a success flag, plus at most one payload chosen by which
 * constructor runs. Payloads a constructor doesn't take stay at their defaults, so a handler must
 * know which kind of request it is answering. All properties have private setters, so their values
 * are fixed once the object is built.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.IO;
using Microsoft.VisualBasic;
using System.Security.Policy;

namespace MELDARIA.WPFHelper
{
    public class FTPResultEventArgs : EventArgs
    {
        public FTPResultEventArgs(Uri uriRequest, bool bSuccess)
        {
            this.RequestUri = uriRequest;
            this.IsSuccess = bSuccess;
        }

        public FTPResultEventArgs(Uri uriRequest, bool bSuccess, MemoryStream ms)
        {
            this.RequestUri = uriRequest;
            this.IsSuccess = bSuccess;
            this.ReceivedStream = ms;

        }

        public FTPResultEventArgs(Uri uriRequest, bool bSuccess, Int64 nFileSize)
        {
            this.RequestUri = uriRequest;
            this.IsSuccess = bSuccess;
            this.FileSize = nFileSize;
        }

        public FTPResultEventArgs(Uri uriRequest, bool bSuccess, DateTime ts)
        {
            this.RequestUri = uriRequest;
            this.IsSuccess = bSuccess;
            this.TimeStamp = ts;
        }

        /// <summary>
        /// Failure constructor: IsSuccess is forced to false, and Error is the only payload that
        /// gets set.
        /// </summary>
        public FTPResultEventArgs(Uri uriRequest, Exception error)
        {
            this.RequestUri = uriRequest;
            this.IsSuccess = false;
            this.Error = error;
        }

        public Uri RequestUri { get; private set; }
        public bool IsSuccess { get; private set; }
        public Exception Error { get; private set; }
        public MemoryStream ReceivedStream { get; private set; }
        public Int64 FileSize { get; private set; }
        public DateTime TimeStamp { get; private set; }
    }

    public class FTPProcessEventArgs : EventArgs
    {
        /// <summary>
        /// DataSize is an Int32, unlike the Int64 FileSize carried by a result.
        /// </summary>
        public FTPProcessEventArgs(Uri uriRequest, bool bSuccess, Int32 nDataSize)
        {
            this.RequestUri = uriRequest;
            this.IsSuccess = bSuccess;
            this.DataSize = nDataSize;
        }

        public Uri RequestUri { get; private set; }
        public bool IsSuccess { get; private set; }
        public Int32 DataSize { get; private set; }
    }
}
