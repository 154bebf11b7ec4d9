using System;

namespace fendenix
{
    /// <summary>
    /// One reference to a PullProxy: its interval, whether it wants updates, and where the proxy
    /// sends the new value.
    /// </summary>
    class PullProxyRef
    {
        public PullProxyRef(int interval, bool update, Action<int, string> callback)
        {
            Interval = interval;
            Update = update;
            Callback = callback;
        }

        public int Interval { get; private set; }
        public bool Update { get; private set; }
        public Action<int, string> Callback { get; private set; }
    }
}
