/*
 * Tests the two queues behind dispatching directly, without a server. JobQueue is built from one
 * settings entry per priority, all sharing one AutoResetEvent, and XQueue bounds how many jobs it
 * keeps. Jobs come from Job and carry a no-op callback.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace DRAVEVIO.Robotics.Dcl.Internal.Tests
{
    /// <summary>
    /// The queue rules that dispatching rests on.
    /// </summary>
    public class QueueTests
    {
        /// <summary>
        /// The callback never runs and the handler is null; the job's priority is given only
        /// through the Subscription inside its Notification.
        /// </summary>
        private static ThreadPool.Job Job(EventPriority priority)
        {
            Subscription sub = new Subscription(SubscriptionType.NetScan, 0, null, 0, false, priority);
            return new ThreadPool.Job(state => { }, new EventServer.Notification(sub, null));
        }

        [Fact]
        public void JobQueueServesHighBeforeNormalBeforeLow_OnlyFromServedPriorities_AndNothingAfterClose()
        {
            AutoResetEvent evt = new AutoResetEvent(false);
            JobQueue queue = new JobQueue(new List<ThreadPool.JobQueueSettings> {
                new ThreadPool.JobQueueSettings(5, evt, "High"),
                new ThreadPool.JobQueueSettings(5, evt, "Normal"),
                new ThreadPool.JobQueueSettings(5, evt, "Low") });
            ThreadPool.Job low = Job(EventPriority.Low);
            ThreadPool.Job normal = Job(EventPriority.Normal);
            ThreadPool.Job high = Job(EventPriority.High);
            Assert.True(queue.Enqueue(low) && queue.Enqueue(normal) && queue.Enqueue(high));

            // Dequeue serves only the priorities passed in, so low comes out first even though
            // high and normal are waiting; given all three, high precedes normal.
            Assert.Same(low, queue.Dequeue(new EventPriority[] { EventPriority.Low }));
            EventPriority[] all = { EventPriority.High, EventPriority.Normal, EventPriority.Low };
            Assert.Same(high, queue.Dequeue(all));
            Assert.Same(normal, queue.Dequeue(all));

            Assert.True(queue.Enqueue(Job(EventPriority.High)));
            // After Close, the high job still enqueued is not served, and Enqueue refuses new jobs
            // by returning false.
            queue.Close();
            Assert.Null(queue.Dequeue(all));
            Assert.False(queue.Enqueue(Job(EventPriority.High)));
        }

        [Fact]
        public void XQueueDropsTheOldestWhenBothHalvesAreFull()
        {
            // With size 2, five enqueues leave jobs 0 and 1 unserved: the next three dequeues
            // return jobs 2, 3 and 4 in order.
            XQueue queue = new XQueue(2, new AutoResetEvent(false), "test");
            ThreadPool.Job[] jobs = new ThreadPool.Job[5];
            for (int i = 0; i < jobs.Length; i++)
            {
                jobs[i] = Job(EventPriority.High);
                queue.Enqueue(jobs[i]);
            }

            Assert.Same(jobs[2], queue.Dequeue());
            Assert.Same(jobs[3], queue.Dequeue());
            Assert.Same(jobs[4], queue.Dequeue());
        }
    }
}
