/*
 * Keeps a thread-safe set of on-screen notifications keyed by a fresh Guid, each of which can
 * remove itself once its timeout elapses. NotificationState creates a Notify, subscribes to its
 * TimeOutFinished event and stores it. The timer later raises that event, and the handler
 * unsubscribes, removes and disposes the entry. NotificationsChanged and StateChanged both fire
 * after every add or removal, and removals are raised on a timer thread rather than on the
 * caller's thread.
 */
using System;
using System.Timers;

namespace JBlazor
{    
    public class Notify : IDisposable
    {
        private Timer timer;
        public Guid Guid { get; private set; }
        public string Text { get; private set; }
        public NotificationStyle Style { get; private set; }
        public int TimeOut { get; private set; }
        public event EventHandler TimeOutFinished;
        public Notify(string text, NotificationStyle style, int timeOut)
        {
            Guid = Guid.NewGuid();
            Text = text;
            Style = style;
            TimeOut = timeOut;
            // A timeOut of zero or less creates no timer, so the timeout never removes the entry.
            // Otherwise timeOut is the interval in milliseconds.
            if (timeOut > 0)
            {
                timer = new Timer(timeOut);
                timer.Elapsed += Timer_Elapsed;
                timer.Start();
            }
        }
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            TimeOutFinished?.Invoke(this, new EventArgs());
        }
        /// <summary>
        /// This is an explicit implementation, so callers must cast to IDisposable, as
        /// RemoveNotification does.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (timer == null)
            {
                return;
            }
            timer.Stop();
            timer.Elapsed -= Timer_Elapsed;
            timer.Dispose();
        }
    }

    public class NotificationState
    {
        public Action StateChanged;
        public System.Collections.Concurrent.ConcurrentDictionary<Guid, Notify> Notifications { get; set; }
        public event EventHandler NotificationsChanged;
        public NotificationState()
        {
            Notifications = new System.Collections.Concurrent.ConcurrentDictionary<Guid, Notify>();
        }
        public void AddNotification(string text, NotificationStyle style, int timeOut)
        {
            var notify = new Notify(text, style, timeOut);
            notify.TimeOutFinished += Notify_TimeOutFinished;
            Notifications.TryAdd(notify.Guid, notify);
            NotificationsChanged?.Invoke(this, new EventArgs());
            StateChanged?.Invoke();
        }
        private void Notify_TimeOutFinished(object sender, EventArgs e)
        {
            ((Notify)sender).TimeOutFinished -= Notify_TimeOutFinished;
            RemoveNotification(((Notify)sender).Guid);
        }
        private void RemoveNotification(Guid guid)
        {
            if (Notifications.ContainsKey(guid))
            {
                Notify notify;
                if (Notifications.TryRemove(guid, out notify))
                {
                    ((IDisposable)notify).Dispose();
                }
                NotificationsChanged?.Invoke(this, new EventArgs());
                StateChanged?.Invoke();
            }
        }
    }
}
