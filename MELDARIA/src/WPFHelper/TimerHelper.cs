/*
 * Keeps a table of DispatcherTimer objects keyed by any object, so callers start, stop and query
 * timers by key instead of holding the timers. Every timer is created on the dispatcher from
 * CommonDispatcher.GetDispatcher, so its ticks run on that thread. RegisterTimer must come first:
 * Start, Stop and IsEnabled do nothing (or report false) for an unknown key. Close stops every
 * timer and empties the table, so each key must be registered again before it can be used.
 */
using System;
using System.Windows.Threading;
using System.Collections.Generic;

namespace MELDARIA.WPFHelper
{
	/// <summary>
	/// This class provides methods for creating and destroying WPF dispatcher timers including setting start, stop.
	/// </summary>
	/// <seealso cref="System.Windows.Threading.DispatcherTimer"/>
	public class TimerHelper
	{
		#region 変数定義
        /// <summary>This is the variable for keeping a timer set of key and timer keys</summary>
        private Dictionary<object, DispatcherTimer> m_dicTimers;
		#endregion

		#region コンストラクタ
		/// <summary>Methods to initialize classes</summary>
		public TimerHelper()
		{
			m_dicTimers = new Dictionary<object, DispatcherTimer>();
		}
		#endregion

		#region 公開メソッド
		/// <summary>
		/// Method to end processing after stopping timer
		/// </summary>
		public void Close()
		{
			// timer stop
			foreach(KeyValuePair<object, DispatcherTimer> entry in m_dicTimers)
			{
				// Only running timers need Stop; Clear then forgets all of them, so a later Start
				// for one of these keys does nothing until RegisterTimer runs again.
				if(entry.Value.IsEnabled == true)
				{
					entry.Value.Stop();
				}
			}

			// timer deletion
			m_dicTimers.Clear();
		}


        /// <summary>
        /// Method to register a timer
        /// </summary>
        /// <param name="key">a key object to identify a timer</param>
        /// <param name="ehCallback">The EventHandeler to call when the timer expires</param>
        public void RegisterTimer(object key, EventHandler ehCallback)
		{
            DispatcherTimer dtTimer = new DispatcherTimer(DispatcherPriority.Normal, CommonDispatcher.GetDispatcher());
			dtTimer.Tag = key;
			dtTimer.Tick += ehCallback;
			// Because this is an indexer assignment, registering the same key twice replaces the
			// entry instead of throwing; the replaced timer is stopped first, so it ticks no more.
			Stop(key);
			m_dicTimers[key] = dtTimer;
		}
		

		/// <summary>
		/// Method to start the timer
		/// </summary>
		/// <param name="key">Identification of the timer to be started</param>
		/// <param name="nInterval">Timer start time(msec)</param>
		/// <exception cref="System.OverflowException">Interval is less than zero.nInterval is greater than Int32.MaxValue (about 23 days).</exception>
		public void Start(object key, int nInterval)
		{
			// Negative intervals and unregistered keys are ignored silently. Example: Start(1,
			// 6000) sets an interval of 6000 ms, so the first Tick comes after about six seconds
			// and repeats every six seconds until Stop is called.
			if(nInterval >= 0 && m_dicTimers.ContainsKey(key) == true)
			{
				m_dicTimers[key].Interval = new System.TimeSpan(0, 0, 0, 0, nInterval);
				m_dicTimers[key].Start();
			}
		}
		

		/// <summary>
		/// Method to stop the timer
		/// </summary>
		/// <param name="key">Identification of the timer to be stopped</param>
		public void Stop(object key)
		{
			if(m_dicTimers.ContainsKey(key) == true)
			{
				m_dicTimers[key].Stop();
			}
		}
		

		/// <summary>
		/// Method that stops all timers
		/// </summary>
		public void StopAll()
		{
			foreach(KeyValuePair<object, DispatcherTimer> entry in m_dicTimers)
			{
				if(entry.Value.IsEnabled == true)
				{
					entry.Value.Stop();
				}
			}
		}
		

		/// <summary>
		/// Method to know whether the timer is activated
		/// </summary>
		/// <param name="key">Identification of timer to confirm</param>
		/// <returns>true:Timer is enabled, false:Timer is disabled</returns>
		public bool IsEnabled(object key)
		{
			return ( (m_dicTimers.ContainsKey(key) == true) && (m_dicTimers[key].IsEnabled == true) );
		}
		#endregion
	}
}
