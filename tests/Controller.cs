using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using DRAVEVIO.Robotics;
using DRAVEVIO.Robotics.Dcl.Internal;
using Xunit;

// EventServer's state is static for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRAVEVIO.Robotics.Dcl.Internal.Tests
{
    /// <summary>
    /// Plays the controller through the stand-in service's RaiseEvent, and connects as a caller.
    /// </summary>
    internal static class Controller
    {
        [DllImport("AdaptEvent.dll", CharSet = CharSet.Unicode)]
        internal static extern int RaiseEvent(uint cookie, string data, int status);

        internal static EventServer Connect()
        {
            DclBase.ClientID = 7;
            DclBase.ControllerUrl = "localhost";
            return EventServer.CreateEventServer();
        }

        internal static void WaitActive(params Subscription[] subs)
        {
            Assert.True(SpinWait.SpinUntil(() => Array.TrueForAll(subs, s => s.Active), 5000), "not activated");
        }

        internal static object Static(Type type, string name)
        {
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        internal static void SetStatic(Type type, string name, object value)
        {
            type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        internal static Hashtable Table()
        {
            return (Hashtable)Static(typeof(EventServer), "_subscriptions");
        }
    }

    /// <summary>
    /// A handler that records each message and the thread it ran on.
    /// </summary>
    internal class Received
    {
        private readonly BlockingCollection<Tuple<EventServerMsg, string>> _events =
            new BlockingCollection<Tuple<EventServerMsg, string>>();

        public string LastThread;

        public void Handler(EventServerMsg msg)
        {
            _events.Add(Tuple.Create(msg, Thread.CurrentThread.Name));
        }

        public EventServerMsg Next()
        {
            Tuple<EventServerMsg, string> e;
            Assert.True(_events.TryTake(out e, 5000), "no event reached the handler");
            LastThread = e.Item2;
            return e.Item1;
        }

        /// <summary>
        /// True when no message arrives within a short time.
        /// </summary>
        public bool None()
        {
            Tuple<EventServerMsg, string> e;
            return !_events.TryTake(out e, 300);
        }
    }
}
