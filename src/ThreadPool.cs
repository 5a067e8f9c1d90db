/*
 * Runs controller event notifications on a fixed set of worker threads fed by a JobQueue. The
 * constructor builds seven bounded queues in EventPriority order and seven workers. Four of them
 * serve EventLog, Tpx, Mastership and ControllerConnection, each with its own auto-reset event;
 * the other StdThreadCount workers share High, Normal and Low and a single event.
 * QueueUserWorkItem wraps a callback and its EventServer.Notification in a Job, and the
 * subscription's priority picks the queue. Close first flags every worker to exit, then wakes
 * them, closes the events, and finally disables and empties the queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace DRAVEVIO.Robotics.Dcl.Internal
{
    internal class ThreadPool : FPBase
    {
        #region Structs

        /// <summary>
        /// One entry per queue: its capacity, the event passed into that queue alongside it, and
        /// the name used in the trace.
        /// </summary>
        internal struct JobQueueSettings
        {
            public int QueueSize;
            public AutoResetEvent Event;
            public string Name;

            public JobQueueSettings(int queueSize, AutoResetEvent evt, string name)
            {
                QueueSize = queueSize;
                Event = evt;
                Name = name;
            }
        }

        #endregion Structs

        #region Public Fields

        /// <summary>
        /// Number of general workers sharing the High, Normal and Low queues.
        /// </summary>
        public const int StdThreadCount = 3;

        #endregion Public Fields

        #region Private Fields

        private List<Worker> _pool;
        private JobQueue _queue;

        private AutoResetEvent _evtEventLog;
        private AutoResetEvent _evtTpx;
        private AutoResetEvent _evtMastership;
        private AutoResetEvent _evtControllerConnection;
        /// <summary>
        /// Shared by the High, Normal and Low queues and by every general worker. Since an
        /// auto-reset event releases one waiting thread per Set, a Set wakes whichever of those
        /// workers is waiting, not a particular one.
        /// </summary>
        private AutoResetEvent _evtHighLowNormal;

        #endregion Private Fields

        #region Constructors

        public ThreadPool()
        {
            try
            {
                _evtEventLog = new AutoResetEvent(false);
                _evtTpx = new AutoResetEvent(false);
                _evtMastership = new AutoResetEvent(false);
                _evtControllerConnection = new AutoResetEvent(false);
                _evtHighLowNormal = new AutoResetEvent(false);

                // The order of these entries must match the EventPriority values, because JobQueue
                // indexes queues by numeric priority, from High at 0 to ControllerConnection at 6.
                // For example, a notification whose subscription priority is Mastership (5) goes
                // to the sixth queue, which has capacity 10.
                List<JobQueueSettings> queueSettings = new List<JobQueueSettings>();
                queueSettings.Add(new JobQueueSettings(20, _evtHighLowNormal, "High"));
                queueSettings.Add(new JobQueueSettings(20, _evtHighLowNormal, "Normal"));
                queueSettings.Add(new JobQueueSettings(20, _evtHighLowNormal, "Low"));
                queueSettings.Add(new JobQueueSettings(5, _evtEventLog, "EventLog"));
                queueSettings.Add(new JobQueueSettings(20, _evtTpx, "Tpx"));
                queueSettings.Add(new JobQueueSettings(10, _evtMastership, "Mastership"));
                queueSettings.Add(new JobQueueSettings(10, _evtControllerConnection, "ControllerConnection"));

                _queue = new JobQueue(queueSettings);
                _pool = new List<Worker>();

                // Each dedicated worker serves only its own queue on its own thread, so a slow
                // EventLog handler does not hold up Tpx, Mastership or connection events.
                _pool.Add(new Worker(_queue, "ThreadPool_EventLog", _evtEventLog,
                    new EventPriority[] { EventPriority.EventLog }));

                _pool.Add(new Worker(_queue, "ThreadPool_Tpx", _evtTpx,
                    new EventPriority[] { EventPriority.Tpx }));

                _pool.Add(new Worker(_queue, "ThreadPool_Mastership", _evtMastership,
                    new EventPriority[] { EventPriority.Mastership }));

                _pool.Add(new Worker(_queue, "ThreadPool_Connection", _evtControllerConnection,
                    new EventPriority[] { EventPriority.ControllerConnection }));
                // These workers are named ThreadPool_0 to ThreadPool_2, and each scans High before
                // Normal before Low.
                for (int i = 0; i < StdThreadCount; i++)
                {
                    _pool.Add(new Worker(_queue, "ThreadPool_" + i, _evtHighLowNormal,
                        new EventPriority[] { EventPriority.High, EventPriority.Normal, EventPriority.Low }));
                }
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException(this, "ThreadPool", e);
            }
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Adds an job to the thread pool queue.
        /// </summary>
        /// <param name="callback">The callback function.</param>
        /// <param name="data">User supplied data.</param>
        /// <returns>True if job was scheduled.</returns>
        public bool QueueUserWorkItem(WaitCallback callback, object data)
        {
            bool bSucceed = false;
            try
            {
                // The Job constructor reports through ExceptionHelp when the callback or data is
                // null, or when data is not an EventServer.Notification. A false result from
                // Enqueue means the queue is closed or that priority's queue is already full.
                Job job = new Job(callback, data);
                bSucceed = _queue.Enqueue(job);
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException(this, "QueueUserWorkItem", e);
            }
            return bSucceed;
        }

        /// <summary>
        /// Stops the thread pool.
        /// </summary>
        public void Close()
        {
            try
            {
                // Workers are flagged and woken before the queue is disabled and emptied; jobs
                // still pending at that point are discarded, not run.
                CloseWorkers();
                _queue.Close();
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException(this, "Close", e);
            }
        }
        #endregion Public Methods

        #region Private Methods

        private void CloseWorkers()
        {
            try
            {
                if (_pool != null)
                {
                    NetTrace.Write("[Dcl.EventServer] Closing thread pool workers...\n");

                    // Every exit flag is set before any worker is woken. The general workers share
                    // one event, so a Set issued for one of them may wake another, and that worker
                    // must already see its flag in order to stop.
                    for (int i = 0; i < _pool.Count; i++)
                    {
                        if (_pool[i] != null)
                        {
                            _pool[i].Exit();
                        }
                    }

                    for (int i = 0; i < _pool.Count; i++)
                    {
                        if (_pool[i] != null)
                        {
                            _pool[i].Close();
                            _pool[i] = null;
                        }
                    }

                    _pool.Clear();
                    _pool = null;

                    // Closed only after the loop above, because each Worker.Close signals these
                    // events.
                    if (_evtMastership != null)
                    {
                        _evtMastership.Close();
                        _evtMastership = null;
                    }

                    if (_evtControllerConnection != null)
                    {
                        _evtControllerConnection.Close();
                        _evtControllerConnection = null;
                    }

                    if (_evtTpx != null)
                    {
                        _evtTpx.Close();
                        _evtTpx = null;
                    }

                    if (_evtEventLog != null)
                    {
                        _evtEventLog.Close();
                        _evtEventLog = null;
                    }


                    if (_evtHighLowNormal != null)
                    {
                        _evtHighLowNormal.Close();
                        _evtHighLowNormal = null;
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHelp.GenerateException(this, "CloseWorkers", e);
            }
        }

        #endregion Private Methods

        #region Internal Classes

        /// <summary>
        /// A unit of work executed by a worker thread.
        /// </summary>
        internal class Job : FPBase
        {
            #region Private Fields

            /// <summary>
            /// The Environment.TickCount at creation, printed by JobQueue when the target queue is
            /// full.
            /// </summary>
            public readonly int TickCount;

            private WaitCallback _method;
            private object _data;
            private EventPriority _priority;
            /// <summary>
            /// Set by QueueMonitor.Collect on the jobs it thins out of a queue; nothing inside Job
            /// reads it.
            /// </summary>
            public bool Ignore;
            #endregion Private Fields

            #region Constructors

            public Job(WaitCallback method, object data)
            {
                TickCount = Environment.TickCount;

                // Both arguments are required, and data must be an EventServer.Notification. If
                // construction continues past an ExceptionHelp report, _priority keeps its default
                // value 0, which is High.
                if ((method != null) && (data != null))
                {
                    _method = method;
                    if (data is EventServer.Notification)
                    {
                        _data = data;
                        EventServer.Notification n = (EventServer.Notification)data;
                        _priority = n.Sub.Priority;
                    }
                    else
                    {
                        ExceptionHelp.GenerateException(this, "Job", "Invalid argument (data is not a Notification)");
                    }
                }
                else
                {
                    ExceptionHelp.GenerateException(this, "Job", "Invalid argument (method or data)");
                }
            }

            #endregion Constructors

            #region Public Properties

            public EventPriority Priority
            {
                get
                {
                    return _priority;
                }
            }

            public object Data
            {
                get
                {
                    return _data;
                }
            }
            #endregion Public Properties

            #region Public Methods

            /// <summary>
            /// Runs the callback with the notification on the calling worker thread. An exception
            /// from the callback is caught here and passed to ExceptionHelp, and Work has a catch
            /// of its own as well.
            /// </summary>
            public void Execute(long id)
            {
                try
                {
                    if (_method != null)
                    {
                        _method(_data);
                    }
                }
                catch (System.Exception exc)
                {
                    ExceptionHelp.GenerateException(this, "Execute", exc);
                }
            }

            public override string ToString()
            {
                string msg = string.Empty;
                try
                {
                    msg = base.ToString();
                }
                catch (Exception e)
                {
                    ExceptionHelp.GenerateException(this, "ToString", e);
                }
                return msg;
            }
            #endregion Public Methods
        }

        /// <summary>
        /// Represnts an thread instance.
        /// </summary>
        internal class Worker : FPBase
        {
            #region Private Fields

            /// <summary>
            /// Shared by every Worker, so each new worker takes the next id; the seven workers of
            /// the first pool get 1 to 7.
            /// </summary>
            private static long _count = 1;
            private bool _bExit;
            private Thread _worker;
            private long _id;
            private JobQueue _queue;
            private AutoResetEvent _evt;
            private EventPriority[] _prioQueues;

            #endregion Private Fields

            #region Constructors

            /// <summary>
            /// The thread starts before the constructor returns. ThreadPool pairs evt and
            /// prioQueues with the event it gave to the matching queue settings.
            /// </summary>
            public Worker(JobQueue queue, string name, AutoResetEvent evt, EventPriority[] prioQueues)
            {
                try
                {
                    _id = _count++;
                    _evt = evt;
                    _prioQueues = prioQueues;
                    _queue = queue;
                    _bExit = false;
                    _worker = new Thread(new ThreadStart(Work));
                    _worker.Name = name;
                    _worker.Start();
                }
                catch (Exception e)
                {
                    ExceptionHelp.GenerateException("ThreadPool.cs", "Worker", e);
                }
            }

            #endregion Constructors

            #region Public Methods

            /// <summary>
            /// Call Exit first, since this method only signals the event. It issues three Sets 10
            /// ms apart, and because the three general workers each call it on their shared event,
            /// that event receives nine Sets in all.
            /// </summary>
            public void Close()
            {
                try
                {
                    // Wake up the worker up to three times so it can observe the exit flag
                    for (int i = 0; i < 3; i++)
                    {
                        _evt.Set();
                        Thread.Sleep(10);
                    }
                }
                catch (Exception e)
                {
                    ExceptionHelp.GenerateException(this, "Close", e);
                }
            }

            /// <summary>
            /// Only sets the flag; a worker blocked in WaitOne stays blocked until Close signals
            /// its event.
            /// </summary>
            public void Exit()
            {
                try
                {
                    _bExit = true;
                }
                catch (Exception e)
                {
                    ExceptionHelp.GenerateException(this, "Exit", e);
                }
            }

            #endregion Public Methods

            #region Private Methods

            /// <summary>
            /// The worker threads run in this method.
            /// </summary>
            private void Work()
            {
                try
                {
                    while (!_bExit)
                    {
                        try
                        {
                            Job job = null;
                            // Check the queue first
                            job = _queue.Dequeue(_prioQueues);
                            if (job == null)
                            {
                                // If no item was found wait for new item.
                                _evt.WaitOne();
                                // A wake-up caused by Close is recognised here, so no job is taken
                                // once exit has been requested.
                                if (!_bExit)
                                {
                                    job = _queue.Dequeue(_prioQueues);
                                }
                            }

                            // A job already dequeued when the exit flag is found set is dropped
                            // without running.
                            if (!_bExit)
                            {
                                if (job != null)
                                {
                                    job.Execute(_id);
                                }
                                // Yield
                                Thread.Sleep(0);
                            }
                        }
                        catch (Exception e)
                        {
                            // Caught inside the loop, so a failure in one iteration returns to the
                            // loop check instead of leaving Work.
                            ExceptionHelp.HandleException(this, "Work", e);
                        }
                    }
                }
                catch (Exception e)
                {
                    ExceptionHelp.HandleException(this, "Work", e);
                }
            }

            #endregion Private Methods
        }

        #endregion Internal Classes
    }
}
