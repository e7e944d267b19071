/*
 * Carries a DataEditManager to event handlers; it is set once when constructed and is read-only
 * afterwards.
 */
using System;
using Microsoft.VisualBasic;


namespace MELDARIA.DPSP3CommManager
{
    public class NotifyDataEditEventArgs : EventArgs
    {
        public NotifyDataEditEventArgs(DataEditManager state)
        {
            DataEditState = state;
        }

        public DataEditManager DataEditState { get; private set; }
    }
}
