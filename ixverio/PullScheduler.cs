using System;
using System.Threading;

namespace ixverio
{
    /// <summary>
    /// One background thread per page that pulls, then waits the interval. A stop signal ends the
    /// loop, and an interval change only restarts the wait.
    /// </summary>
    internal class PullScheduler : IDisposable
    {
        private Page _page;
        private AutoResetEvent _stopThread = new AutoResetEvent(false);
        private AutoResetEvent _timeoutChanged = new AutoResetEvent(false);
        private Thread _thread;
        private int _interval;

        internal bool ThreadRunning
        {
            get { return _thread != null; }
        }

        internal int Interval
        {
            get { return _interval; }
            set 
            { 
                if (_interval != value)
                {
                    _interval = value;
                    if (ThreadRunning)
                    {
                        _timeoutChanged.Set();
                    }
                }
            }
        }

        internal PullScheduler(Page page)
        {
            _page = page;
        }

        /// <summary>
        /// The pull runs before the first wait, so starting gives immediate content. While updates
        /// are paused, the loop keeps waking without pulling.
        /// </summary>
        private void ThreadFunc(object waitHandles)
        {
            bool run = true;
            do 
            {
                if (!_page.API.PauseAllUpdates)
                {
                    ServerPullRequest request = new ServerPullRequest(_page.API, _page.Folder, _page);
                    request.Execute();
                }

                // Interval is in seconds. Index 0 is the stop event; index 1 is a timeout change,
                // which just loops and pulls again at once.
                if (WaitHandle.WaitAny((WaitHandle[])waitHandles, Interval * 1000) == 0)
                {
                    run = false;
                }
            }
            while (run);
            // Stop handed the wait handles over to this thread, which releases them as it ends.
            foreach (WaitHandle waitHandle in (WaitHandle[])waitHandles)
            {
                waitHandle.Dispose();
            }
        }

        /// <summary>
        /// Restarting signals the old thread to stop. The old thread keeps its own stop event, so
        /// the new thread cannot consume that signal.
        /// </summary>
        internal void Start()
        {
            if (_thread != null)
            {
                Stop();
            }

            _thread = new Thread(ThreadFunc);
            _thread.IsBackground = true;
            _thread.Start(new WaitHandle[] { _stopThread, _timeoutChanged });
        }

        internal void Stop()
        {
            if (_thread != null)
            {
                _stopThread.Set();
                _thread = null;
                // The stopped thread keeps and releases its events; a later thread gets new ones.
                _stopThread = new AutoResetEvent(false);
                _timeoutChanged = new AutoResetEvent(false);
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
                _stopThread.Dispose();
                _timeoutChanged.Dispose();
            }
        }
    }
}
