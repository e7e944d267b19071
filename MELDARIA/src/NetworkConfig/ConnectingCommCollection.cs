/*
 * Collection of ConnectingCommInfo entries whose bound views can be told to refresh as a whole.
 * NotifyChange raises a Reset event, which helps after items were changed in place, since
 * ObservableCollection does not report such changes by itself.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace MELDARIA.NetworkConfig
{
	/// <summary>
	/// This is the class that manages the communication destination information.
	/// </summary>
    public class ConnectingCommCollection: ObservableCollection<ConnectingCommInfo>
    {
        /// <summary>
        /// Change notification method
        /// </summary>
        public void NotifyChange()
        {
            var e = new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset );
            this.OnCollectionChanged( e );
        }
    }
}
