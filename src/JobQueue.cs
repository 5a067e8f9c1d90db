/*
 * Holds one bounded job queue per priority and passes jobs from the thread pool to its workers.
 * ThreadPool builds it from a list of settings, one per EventPriority value in enum order. Enqueue
 * routes each job by the numeric value of its priority and returns false when the queue is closed
 * or that priority's queue is full. Dequeue returns the first job from the lowest-numbered queue
 * among those a caller serves. Enqueue, Dequeue and Close touch the queues only while holding the
 * array's SyncRoot lock, and Close disables the queue before emptying it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DRAVEVIO.Robotics.Dcl.Internal
{
    internal class JobQueue : FPBase
    {
        #region Private Fields

        /// <summary>
        /// One bounded queue per configured setting. The array index is the numeric EventPriority
        /// value that routes jobs to it, so the settings list must be in enum order.
        /// </summary>
        private XQueue[] _queues;
        /// <summary>
        /// Cleared by Close; Enqueue and Dequeue refuse work once it is false.
        /// </summary>
        private bool _enabled;

        #endregion Private Fields

        #region Constructors

        public JobQueue(List<ThreadPool.JobQueueSettings> queueSettings)
        {
            try
            {
                _enabled = true;
                // An empty list, or any entry with a size of zero or less, raises
                // ArgumentOutOfRangeException, which the catch below hands to ExceptionHelp.
                // Queues built before a bad entry stay in the array.
                if (queueSettings.Count > 0)
                {
                    _queues = new XQueue[queueSettings.Count];

                    for (int i = 0; i < queueSettings.Count; i++)
                    {
                        ThreadPool.JobQueueSettings settings = queueSettings[i];
                        if (settings.QueueSize > 0)
                        {
                            _queues[i] = new XQueue(settings.QueueSize, settings.Event, settings.Name);
                            NetTrace.Write("[Dcl.EventServer] Queue: {0} Name: '{1}' Capacity: {2}\n",
                                i, settings.Name, settings.QueueSize);
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException("A valid array with sizes larger than zero must be provided");
                        }
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException("A valid array with sizes larger than zero must be provided");
                }
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException(this, "JobQueue", e);
            }
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// The lock that Enqueue, Dequeue and Close take around every queue operation.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return _queues.SyncRoot;
            }
        }

        #endregion Public Properties

        #region Public Methods

        public bool Enqueue(ThreadPool.Job job)
        {
            bool bSucceed = true;
            try
            {
                if (_enabled)
                {
                    int priority = (int)job.Priority;
                    bool bFull = false;
                    XQueue queue = null;
                    // Example: Tpx is 4, so with the seven settings ThreadPool supplies it lands
                    // in the fifth queue. A value at or past the array length is reported through
                    // ExceptionHelp instead.
                    if (priority < _queues.Length)
                    {
                        queue = _queues[priority];
                        lock (_queues.SyncRoot)
                        {
                            // Read again under the lock, so a Close that ran since the check
                            // above keeps the job out.
                            if (!_enabled)
                            {
                                bSucceed = false;
                            }
                            else if (queue.Count < queue.Capacity)
                            {
                                queue.Enqueue(job);
                            }
                            else
                            {
                                // A full queue rejects the job. With capacity 20 and 20 jobs
                                // pending, the 21st returns false and is traced below, outside the
                                // lock.
                                bFull = true;
                                bSucceed = false;
                            }
                            int size = queue.Count;
                            int ignoreSize = queue.IgnoreCount;
                        }
                    }
                    else
                    {
                        ExceptionHelp.GenerateException(this, "Enqueue", "Invalid job priority");
                    }

                    if (bFull)
                    {
                        EventServer.Notification notification = (EventServer.Notification)job.Data;
                        NetTrace.Write("[Dcl.EventServer] JobQueue.Enqueue - queue {0} is full - Id: {1} {2} [{3}]\n", priority,
                            notification.Sub.Userdef, notification.ToString(), job.TickCount);
                    }
                }
                else
                {
                    bSucceed = false;
                }
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException(this, "Enqueue", e);
            }
            return bSucceed;
        }

        public ThreadPool.Job Dequeue(EventPriority[] prioQueues)
        {
            ThreadPool.Job job = null;
            if (!_enabled)
            {
                return null;
            }

            try
            {
                // Queues are scanned from index 0 upward, and only those named in prioQueues are
                // tried. A worker serving High, Normal and Low therefore takes from High first and
                // reaches Low only when both others are empty. Null means every served queue was
                // empty.
                for (int i = 0; i < _queues.Length; i++)
                {
                    bool bFound = false;
                    for (int k = 0; k < prioQueues.Length; k++)
                    {
                        if ((int)prioQueues[k] == i)
                        {
                            bFound = true;
                            break;
                        }
                    }

                    if (bFound)
                    {
                        XQueue queue;
                        // The lock is taken per queue, not across the whole scan, so an Enqueue
                        // can run between two queues being checked.
                        lock (_queues.SyncRoot)
                        {
                            queue = _queues[i];
                            if (queue.Count > 0)
                            {
                                job = (ThreadPool.Job)queue.Dequeue();
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException(this, "Dequeue", e);
            }

            return job;
        }

        public void Close()
        {
            try
            {
                // Cleared before taking the lock, so an Enqueue waiting on the lock sees the flag
                // once it gets in and refuses the job. All pending jobs are then discarded.
                _enabled = false;

                lock (_queues.SyncRoot)
                {
                    for (int i = 0; i < _queues.Length; i++)
                    {
                        _queues[i].Clear();
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException(this, "Close", e);
            }
        }
        #endregion Public Methods
    }
}
