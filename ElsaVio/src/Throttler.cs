namespace ElsaVio
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Class to limit amount of operations in a time span
    /// </summary>
    public class Throttler
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Throttler"/> class.
        /// </summary>
        /// <param name="maxOperationCount">max number of operations that can happen in a time span</param>
        /// <param name="timeSpan">period of time</param>
        public Throttler(int maxOperationCount, TimeSpan timeSpan)
        {
            // Capacity allows one extra entry, since a new time is enqueued before the limit
            // check.
            this.OperationTimes = new Queue<DateTime>(maxOperationCount + 1);
            this.MaxOperationCount = maxOperationCount;
            this.TimeSpan = timeSpan;
        }

        /// <summary>
        /// Gets or sets the queue of recent operation times
        /// </summary>
        protected Queue<DateTime> OperationTimes { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of operations that can happen in a time span
        /// </summary>
        protected int MaxOperationCount { get; set; }

        /// <summary>
        /// Gets or sets the time span that are operations allowed in
        /// </summary>
        protected TimeSpan TimeSpan { get; set; }

        /// <summary>
        /// Call this method when attempting to do something that may be throttled.
        /// This method will check execution time, and sleep if too many operations have happened.
        /// </summary>
        public void CheckThrottle()
        {
            // Callers that share this throttler take turns: each one counts and waits in order.
            lock (this.OperationTimes)
            {
                DateTime now = DateTime.Now;
                // Times older than this fall outside the window and no longer count against the limit.
                DateTime keepTime = now - this.TimeSpan;

                // remove stale operations outside time limit
                while (this.OperationTimes.Count > 0 && this.OperationTimes.Peek() < keepTime)
                {
                    this.OperationTimes.Dequeue();
                }

                // enqueue new operation
                this.OperationTimes.Enqueue(now);

                // if exceeding limit, sleep until our first items falls off
                if (this.OperationTimes.Count > this.MaxOperationCount)
                {
                    // Sleeps until the oldest time leaves the window. For example, limit 2 in 3
                    // seconds with calls at 0s and 1s: a third call at 2s sleeps 1s.
                    Thread.Sleep((int)(this.OperationTimes.Peek() + this.TimeSpan - now).TotalMilliseconds);
                }
            }
        }
    }
}
