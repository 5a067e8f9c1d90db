/*
 * Runs a background thread that thins a job queue. Each Check call stores the queue and signals an
 * auto-reset event. The thread then wakes, reads the most recently stored queue and, while holding
 * the lock object given to the constructor, marks redundant jobs as ignored. For each subscriber
 * Userdef, the first pending job and the most recent one are kept and the ones between get Ignore
 * set. Close sets the exit flag and signals the event so the thread leaves its loop.
 */
using System;
using System.Collections;
using System.Threading;

namespace DRAVEVIO.Robotics.Dcl.Internal
{
    internal class QueueMonitor : FPBase
    {
        /// <summary>
        /// Auto-reset, so several Check calls before the thread wakes collapse into one pass over
        /// whichever queue was stored last.
        /// </summary>
        private AutoResetEvent _evt;
        private bool _bExit;
        private object _lockObject;
        private XQueue _q;

        public QueueMonitor(object lockObject)
        {
            _bExit = false;
            _lockObject = lockObject;
            _evt = new AutoResetEvent(false);

            Thread thread = new Thread(new ThreadStart(Monitor));
            thread.Name = "ThreadPoolMonitor";
            thread.Start();
        }

        public void Check(XQueue queue)
        {
            lock (this)
            {
                _q = queue;
            }

            // With no event, nothing could wake the thread, so it is asked to exit instead.
            if (_evt != null)
            {
                _evt.Set();
            }
            else
            {
                _bExit = true;
            }
        }

        public void Close()
        {
            _bExit = true;
            _evt.Set();
        }

        private void Monitor()
        {
            while (!_bExit)
            {
                _evt.WaitOne();
                // Checked again after waking because Close signals the same event; without this
                // check a closing monitor would run one more pass.
                if (!_bExit)
                {
                    NetTrace.Write("[Dcl.EventServer] QueueMonitor - checking .... [{0}]\n",
                        Environment.TickCount);

                    XQueue q;
                    lock (this)
                    {
                        q = _q;
                    }

                    int tickstart = Environment.TickCount;
                    int tickstop = Environment.TickCount;
                    if (q != null)
                    {
                        lock (_lockObject)
                        {
                            Collect(q);
                            tickstop = Environment.TickCount;
                            NetTrace.Write("\n\n[Dcl.EventServer] QueueMonitor - Events ignored: # {0} of {1} [{2} -> {3} = {4}]\n\n",
                                q.IgnoreCount, q.Count, tickstart, tickstop, tickstop - tickstart);
                        }
                    }
                    tickstop = Environment.TickCount;

                    NetTrace.Write("[Dcl.EventServer] QueueMonitor - processing done [{0}]\n",
                        tickstop);

                    Thread.Sleep(0);
                }
            }
            NetTrace.Write("[Dcl.EventServer] QueueMonitor thread terminated [{0}]\n",
                Environment.TickCount);
        }

        private int Collect(XQueue queue)
        {
            // Rises once per live job examined and once more per job newly marked ignored.
            int count = 0;
            // Keyed by the uint Userdef of each notification's subscription, holding one
            // CollectItem per subscriber seen in this pass.
            SortedList list = new SortedList(5);
            // Queues holding two or fewer jobs are left untouched.
            if (queue.Count > 2)
            {
                foreach (object o in queue)
                {
                    if (o != null)
                    {
                        ThreadPool.Job item = (ThreadPool.Job)o;
                        if (item.Ignore == false)
                        {
                            EventServer.Notification n = (EventServer.Notification)item.Data;
                            count++;
                            if (!list.ContainsKey(n.Sub.Userdef))
                            {
                                list.Add(n.Sub.Userdef, new CollectItem(n.Sub.Userdef, item));
                            }
                            else
                            {
                                CollectItem citem = (CollectItem)list[n.Sub.Userdef];
                                if (citem != null)
                                {
                                    // Example for Userdef 7 with jobs A, B, C, D in order: A
                                    // becomes First and B becomes Next. C then marks B ignored and
                                    // takes its place, and D does the same to C. A and D stay
                                    // live, and IgnoreCount rises by 2.
                                    if (citem.Next != null)
                                    {
                                        citem.Next.Ignore = true;
                                        queue.IgnoreCount++;
                                        count++;
                                    }

                                    citem.Next = item;
                                }
                            }
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Tracks the first and the latest live job for one Userdef; equality and hash use Userdef
        /// alone.
        /// </summary>
        private class CollectItem : FPBase
        {
            public readonly uint Userdef;
            public readonly ThreadPool.Job First;
            public ThreadPool.Job Next;

            public CollectItem(uint user, ThreadPool.Job first)
            {
                Userdef = user;
                First = first;
                Next = null;
            }

            public override bool Equals(object obj)
            {
                CollectItem ci = (CollectItem)obj;
                return ci.Userdef == Userdef;
            }

            public override int GetHashCode()
            {
                return (int)Userdef;
            }
        }
    }
}
