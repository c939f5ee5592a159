/*
 * Delivers logged lines to subscribers: LogEventArgs carries the text, and LogEventCenter keeps a
 * handler chain that is changed without locks and invoked with itself as sender.
 */
using System;

namespace loggers
{
    public class LogEventArgs : EventArgs
    {
        public string msg { get; set; }
    }

    public class LogEventCenter
    {
        /// <summary>
        /// Starts as an empty delegate, so invoking with no subscribers does nothing.
        /// </summary>
        private EventHandler<LogEventArgs> OnLogEventEve = delegate { };

        public event EventHandler<LogEventArgs> LogEvent
        {
            add
            {
                EventHandler<LogEventArgs> preHandler;
                EventHandler<LogEventArgs> curHandler = OnLogEventEve;
                do
                {
                    preHandler = curHandler;
                    EventHandler<LogEventArgs> newHandler = (EventHandler<LogEventArgs>)Delegate.Combine(preHandler, value);
                    // The swap succeeds only if the field still holds the chain read; otherwise it
                    // loops with the value another thread stored.
                    curHandler = System.Threading.Interlocked.CompareExchange(ref OnLogEventEve, newHandler, preHandler);
                } while (curHandler != preHandler);
            }

            remove
            {
                EventHandler<LogEventArgs> preHandler;
                EventHandler<LogEventArgs> curHandler = OnLogEventEve;
                do
                {
                    preHandler = curHandler;
                    // Removing a handler that is not subscribed returns the chain unchanged.
                    EventHandler<LogEventArgs> newHandler = (EventHandler<LogEventArgs>)Delegate.Remove(preHandler, value);
                    curHandler = System.Threading.Interlocked.CompareExchange(ref OnLogEventEve, newHandler, preHandler);
                } while (curHandler != preHandler);
            }
        }

        public void OnLogEvent(LogEventArgs e)
        {
            if (OnLogEventEve != null)
                OnLogEventEve(this, e);
        }
    }
}
