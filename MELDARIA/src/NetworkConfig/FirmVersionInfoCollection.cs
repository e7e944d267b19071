/*
 * A named FirmVersionInfo list that raises change notifications on add, remove or replace.
 */
using System.Collections.ObjectModel;

namespace MELDARIA.NetworkConfig
{
    public class FirmVersionInfoCollection : ObservableCollection<FirmVersionInfo>
    {
        public FirmVersionInfoCollection()
            : base() { }
    }
}
