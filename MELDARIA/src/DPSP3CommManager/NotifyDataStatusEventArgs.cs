/*
 * Event data that carries the DataStatusManager instance a status notification came from, exposed
 * through a read-only property set in the constructor.
 */
using System;

namespace MELDARIA.DPSP3CommManager
{
    /// <summary>RatCxgo^Nf[^NX</summary>
    /// <remarks>RatCxgo^Nf[^NX</remarks>
    public class NotifyDataStatusEventArgs : EventArgs
    {
        /// <summary>RXgN^</summary>
        /// <remarks>RXgN^</remarks>
        /// <param name="state">f[^ CL[}lM[MELDARIA.DataBroker.DataStatusBroker.DataStatusManager</param>
        public NotifyDataStatusEventArgs(DataStatusManager state)
        {
            DataStatusState = state;
        }
        public DataStatusManager DataStatusState { get; private set; }
    }
}
