/*
 * Coalesces pushes for one page and sends them from one background thread, which the constructor
 * starts. PushNext and PushDeltas store the latest full content or merged deltas, plus the latest
 * callback, under _lock and then set _sendUpdate. On each wake-up the thread waits until
 * NextSendTime, takes and clears whatever is pending through GetPendingPush, and sends it as a
 * full or delta request. Each send moves NextSendTime forward by the page's push interval. An HTTP
 * 429 reply moves it to the server's wait time and requeues the push unless newer content has
 * arrived.
 */
using System;
using System.Threading;

namespace ixverio
{
    internal class PushCache : IDisposable
    {
        private Page _page;
        private AutoResetEvent _sendUpdate = new AutoResetEvent(false);
        private AutoResetEvent _stopThread = new AutoResetEvent(false);
        private readonly object _lock = new object();
        private Thread _thread;
        /// <summary>
        /// At most one of _nextPush and _deltas is pending, because each writer clears or checks
        /// the other: a full push discards queued deltas, and new deltas discard queued full
        /// content.
        /// </summary>
        private Content _nextPush;
        /// <summary>
        /// Only one callback is kept; queuing again replaces it, so earlier callers are never
        /// called back.
        /// </summary>
        private Action<iPPStatus, Page> _nextPushCallback;
        private DeltaContent _deltas;
        
        /// <summary>
        /// Earliest time the next send may start; the sending thread sets it before each request
        /// and on throttling.
        /// </summary>
        internal DateTime NextSendTime { get; set; }

        internal PushCache(Page page)
        {
            _page = page;
            NextSendTime = DateTime.Now;
            _thread = new Thread(ThreadFunc);
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void ThreadFunc()
        {
            // WaitAny returns 0 for _sendUpdate, which continues the loop, and 1 for _stopThread,
            // which ends it. Because an AutoResetEvent resets when it releases a waiter, several
            // queue calls before one wake-up produce a single send.
            while (WaitHandle.WaitAny(new WaitHandle[] { _sendUpdate, _stopThread }) == 0)
            {
                // Delays of 100 ms or less are not slept. For example, a NextSendTime 2.5 seconds
                // ahead sleeps 2500 ms, while one 80 ms ahead, or already past, sends at once.
                int remainingMs = (int)((NextSendTime - DateTime.Now).TotalMilliseconds);
                if (remainingMs > 100)
                {
                    Thread.Sleep(remainingMs);
                }

                // When logged out or paused, the pending push stays queued, but the wake-up signal
                // has already been consumed. It is sent only after a later queue call sets the
                // event again.
                if (_page.API.LoggedIn && !_page.API.PauseAllUpdates)
                {
                    Content newContent;
                    Action<iPPStatus, Page> pushCallback;
                    DeltaContent deltaToPush;
                    GetPendingPush(out newContent, out deltaToPush, out pushCallback);

                    if (newContent != null)
                    {
                        PushFullContent(newContent, pushCallback);
                    }
                    else if (deltaToPush != null)
                    {
                        PushDeltaContent(deltaToPush, pushCallback);
                    }
                }
            }
            // The thread is the last user of the wait handles, so it releases them as it ends.
            _stopThread.Dispose();
            _sendUpdate.Dispose();
        }

        private void PushDeltaContent(DeltaContent deltaToPush, Action<iPPStatus, Page> pushCallback)
        {
            ServerDeltaPushRequest request = new ServerDeltaPushRequest(_page.API, _page.Folder, _page, deltaToPush);
            // Moving NextSendTime before the request runs measures the push interval from the
            // start of this send.
            NextSendTime = DateTime.Now.AddSeconds(_page.PushTimerInterval);
            var status = request.Execute();

            // On 429 the callback is not invoked yet; it is handed back with the requeued deltas
            // and runs after a later attempt.
            if (status.Code == (System.Net.HttpStatusCode)429)
            {
                //Try again after server suggested timeout
                NextSendTime = DateTime.Now.AddSeconds(status.Timeout);
                PushNextIfNonePending(deltaToPush, pushCallback);
                return;
            }

            if (pushCallback != null)
            {
                pushCallback.Invoke(status, _page);
            }
        }

        private void PushFullContent(Content updateToPush, Action<iPPStatus, Page> pushCallback)
        {
            ServerPushRequest request = new ServerPushRequest(_page.API, _page.Folder, _page, updateToPush);
            NextSendTime = DateTime.Now.AddSeconds(_page.PushTimerInterval);
            var status = request.Execute();

            if (status.Code == (System.Net.HttpStatusCode)429)
            {
                //Try again after server suggested timeout
                NextSendTime = DateTime.Now.AddSeconds(status.Timeout);
                PushNextIfNonePending(updateToPush, pushCallback);
                return;
            }

            // Only a successful full push replaces the page's Content with the content that was
            // sent.
            if (status.OK)
            {
                _page.Content = updateToPush;
            }

            if (pushCallback != null)
            {
                pushCallback.Invoke(status, _page);
            }
        }

        public void PushDeltas(DeltaContent newDeltas, Action<iPPStatus, Page> callBack)
        {
            // Null or empty deltas return without touching the queue or waking the thread.
            if (newDeltas == null || newDeltas.Empty)
            {
                return;
            }

            lock (_lock)
            {
                if (_deltas == null)
                {
                    _deltas = newDeltas;
                }
                else
                {
                    // New deltas are merged into the pending set, so several quick changes go out
                    // as one delta push.
                    _deltas.ApplyDeltas(newDeltas);
                }

                _nextPush = null; //if there is a pending content push they should be blanked into one push  
                _nextPushCallback = callBack; //save the callback

                // notify the thread to wake up
                _sendUpdate.Set();
            }
        }

        public void PushNext(Content newContent, Action<iPPStatus, Page> callBack)
        {
            lock (_lock)
            {
                _deltas = null; //if there are pending deltas they should be blanked into one push
                _nextPush = newContent;
                _nextPushCallback = callBack; //save the callback

                // notify the thread to wake up
                _sendUpdate.Set();
            }
        }

        /// <summary>
        /// Requeues a throttled push only if no newer content has arrived meanwhile, so a retry never
        /// overwrites newer content; deltas queued meanwhile are applied onto it.
        /// </summary>
        private void PushNextIfNonePending(Content newContent, Action<iPPStatus, Page> callBack)
        {
            lock (_lock)
            {
                if (_nextPush == null)
                {
                    if (_deltas != null)
                    {
                        newContent.ApplyDeltas(_deltas);
                        _deltas = null;
                    }
                    _nextPush = newContent;
                    _nextPushCallback = callBack;

                    // notify the thread to wake up
                    _sendUpdate.Set();
                }
            }
        }

        private void PushNextIfNonePending(DeltaContent deltas, Action<iPPStatus, Page> callBack)
        {
            lock (_lock)
            {
                if (_nextPush == null)
                {
                    if (_deltas == null)
                    {
                        _deltas = deltas;
                    }
                    else
                    {
                        // The throttled deltas become the base and the deltas queued since then
                        // are applied onto them, so the newer deltas are applied last.
                        DeltaContent newDeltas = _deltas;
                        _deltas = deltas;
                        _deltas.ApplyDeltas(newDeltas);
                    }

                    _nextPushCallback = callBack;

                    // notify the thread to wake up
                    _sendUpdate.Set();
                }
            }
        }

        internal bool PushPending
        {
            get
            {
                bool isPending = false;
                lock (_lock)
                {
                    if (_nextPush != null || _deltas != null)
                    {
                        isPending = true;
                    }
                }
                return isPending;
            }
        }

        /// <summary>
        /// Hands the pending item and its callback to the thread and clears all three fields in one
        /// locked step, so a queue call that arrives during the send waits for the next round.
        /// </summary>
        private void GetPendingPush(
            out Content newContent, 
            out DeltaContent deltas, 
            out Action<iPPStatus, Page> callBack)
        {
            lock (_lock)
            {
                newContent = null;
                deltas = null;

                if (_nextPush != null)
                {
                    newContent = _nextPush;
                }

                if (_deltas != null)
                {
                    deltas = _deltas;
                }

                callBack = _nextPushCallback;

                _deltas = null;
                _nextPush = null;
                _nextPushCallback = null;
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
                // Ends the thread, which releases the wait handles.
                _stopThread.Set();
            }
        }
    }
}
