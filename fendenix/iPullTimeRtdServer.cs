/*
 * Excel RTD server that shows the local clock time, refreshed on per-topic intervals. A one-second
 * System.Timers.Timer runs OnTimer on a pool thread. For each subscription whose interval divides
 * the count of seconds since 1970, OnTimer queues the current time and signals Excel, which
 * collects the queue in RefreshData. ConnectData and DisconnectData add and remove subscriptions,
 * and every access to the two dictionaries happens under _lock.
 */
namespace fendenix {
    using AddinExpress.RTD;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Timers;

    [GuidAttribute("F36C0815-AD15-421D-A1CF-A7F027D15BCF"), ProgId("telnorex.iPullTimeRtd")]
    public class iPullTimeRtdServer : ADXRTDServerModule, IRtdServer {
        IRTDUpdateEvent _callback;
        private Dictionary<int, iPullTimeRtdSubscription> _subscriptions = new Dictionary<int, iPullTimeRtdSubscription>();
        private Dictionary<int, object> _pendingUpdates = new Dictionary<int, object>();
        private object _lock = new object();
        /// <summary>
        /// Origin for the second count in OnTimer. It is subtracted from local time, so the count
        /// follows the local clock rather than UTC.
        /// </summary>
        private DateTime _epoch = new DateTime(1970, 1, 1);
        private System.Timers.Timer _timer;
        private IContainer components;

        public iPullTimeRtdServer() {
            this.InitializeComponent();

            // Created and started at construction; 1000 ms gives one check per second.
            _timer = new System.Timers.Timer(1000);
            _timer.Elapsed += OnTimer;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        public override IContainer GetContainer() {
            if(this.components == null) {
                this.components = new Container();
            }

            return this.components;
        }

        [ComRegisterFunctionAttribute()]
        public static void RTDServerRegister(Type t) {
            ADXRTDServerModule.ADXRTDServerRegister(t);
        }

        [ComUnregisterFunctionAttribute()]
        public static void RTDServerUnregister(Type t) {
            ADXRTDServerModule.ADXRTDServerUnregister(t);
        }

        public static iPullTimeRtdServer CurrentInstance {
            get {
                return ADXRTDServerModule.CurrentInstance as iPullTimeRtdServer;
            }
        }

        private void OnTimer(object sender, ElapsedEventArgs e) {
            // Any exception is swallowed, so a failing tick is skipped and the auto-resetting
            // timer keeps firing.
            try {
                bool doUpdate = false;
                lock(_lock) {
                    if(_subscriptions.Count == 0) {
                        return;
                    }

                    DateTime dt = DateTime.Now;
                    TimeSpan ts = dt - _epoch;
                    int seconds = (int)ts.TotalSeconds;

                    foreach(var subscription in _subscriptions) {
                        // Example: with interval 10, a count of 1700000000 is divisible by 10 and
                        // queues the topic, while 1700000001 skips it. This gives one update every
                        // ten seconds, on the local-clock boundary.
                        if(seconds % subscription.Value.Interval == 0) {
                            _pendingUpdates[subscription.Key] = subscription.Value.GetRtdValue(dt);
                        }
                    }

                    // Queued values stay until RefreshData, so doUpdate is true whenever anything
                    // is still pending, not only when this tick added something.
                    if(_pendingUpdates.Count > 0) {
                        doUpdate = true;
                    }
                }

                // Excel is signalled outside the lock, so RefreshData can take the lock during the
                // callback.
                if(_callback != null && doUpdate) {
                    _callback.UpdateNotify();
                }
            }
            catch(Exception) {
            }
        }

        /// <summary>
        /// Excel calls this to establish a new RTD connection
        /// </summary>
        public object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues) {
            // Strings[0] is the interval in seconds; an unparsable or non-positive value falls
            // back to 10. Strings[1], when present, selects text output, which defaults to true.
            int interval;
            if(!Int32.TryParse(Strings.GetValue(0) as string, out interval) || interval <= 0) {
                interval = 10;
            }
            bool text;
            if(Strings.Length < 2 || !Boolean.TryParse(Strings.GetValue(1) as string, out text)) {
                text = true;
            }
            lock(_lock) {
                var subscription = new iPullTimeRtdSubscription(interval, text);
                // Add throws if the topic id is already subscribed. The first value is returned
                // directly, so the cell shows the time before the next tick.
                _subscriptions.Add(TopicID, subscription);
                return subscription.GetRtdValue(DateTime.Now);
            }
        }

        /// <summary>
        /// Called to remove an RTD subscription
        /// </summary>
        public void DisconnectData(int TopicID) {
            lock(_lock) {
                _subscriptions.Remove(TopicID);
            }
        }

        /// <summary>
        /// Called by Excel, have to implement this, otherwise we don't get refreshed
        /// </summary>
        public int Heartbeat() {
            return 1;
        }

        /// <summary>
        /// Called by Excel to collect the pending updates.
        /// </summary>
        public Array RefreshData(ref int TopicCount) {
            // Returns null with a count of 0 when nothing is queued. Otherwise it returns a 2-by-N
            // array of topic ids and values, and then empties the queue.
            lock(_lock) {
                TopicCount = _pendingUpdates.Count;
                if(TopicCount == 0) {
                    return null;
                }

                var values = new Object[2, TopicCount];

                for(int i = 0; i < TopicCount; i++) {
                    values[0, i] = _pendingUpdates.ElementAt(i).Key;
                    values[1, i] = _pendingUpdates.ElementAt(i).Value;
                }

                _pendingUpdates.Clear();
                return values;
            }
        }

        public int ServerStart(IRTDUpdateEvent CallbackObject) {
            _callback = CallbackObject;
            return 1;
        }

        public void ServerTerminate() {
            _callback = null;
        }

        protected override void Dispose(bool disposing) {
            if(disposing) {
                // Disposing the timer with the server stops further OnTimer calls.
                _timer.Dispose();
            }
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.Interval = 86400000;
        }
    }

    /// <summary>
    /// Per-topic settings: the refresh interval in seconds and whether the time is returned as
    /// text.
    /// </summary>
    internal class iPullTimeRtdSubscription {
        public int Interval {
            get;
            private set;
        }
        public bool Text {
            get;
            private set;
        }
        public iPullTimeRtdSubscription(int interval, bool text) {
            Interval = interval;
            Text = text;
        }

        /// <summary>
        /// Text mode returns the time as "HH:mm:ss". Otherwise the string is parsed back to a
        /// DateTime dated today and returned as an OLE Automation date, so 14:30:00 becomes today's
        /// serial number plus 0.6041666…, with whole seconds only.
        /// </summary>
        public object GetRtdValue(DateTime dt) {
            var txt = dt.ToString("HH:mm:ss");
            if(Text) {
                return txt;
            }
            return Convert.ToDateTime(txt).ToOADate();
        }
    }
}
