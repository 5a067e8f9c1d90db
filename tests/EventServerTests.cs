/*
 * Runs the library against the native event service in AdaptEvent.dll. Each test connects through
 * Controller.Connect, raises events with Controller.RaiseEvent and checks what reaches a Received
 * handler. EventServer's state is process-wide, so test parallelization is disabled for the
 * assembly, and most tests wrap the server in using so the session ends before the next test
 * starts. Some tests read or set private static fields by reflection to observe or reset that
 * shared state.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

namespace DRAVEVIO.Robotics.Dcl.Internal.Tests
{
    /// <summary>
    /// The library's jobs, run as a caller runs them, on the stand-in service.
    /// </summary>
    public class EventServerTests
    {
        /// <summary>
        /// A connect with an empty URL must fail with the native message and a negative ErrorCode;
        /// the second half checks that this failure does not keep the later session alive, since
        /// after its Dispose the cookie is rejected.
        /// </summary>
        [Fact]
        public void FailedConnectThrowsNativeText_AndALaterConnectStillTearsDown()
        {
            DclBase.ControllerUrl = string.Empty;
            ExternalException e = Assert.Throws<ExternalException>(() => EventServer.CreateEventServer());
            Assert.Contains("no controller url given", e.Message);
            Assert.True(e.ErrorCode < 0);

            EventServer server = Controller.Connect();
            Received received = new Received();
            Subscription sub = new Subscription(received.Handler, 0);
            server.SubscribeNet(ref sub);
            Controller.WaitActive(sub);
            server.Dispose();

            Assert.True(Controller.RaiseEvent(sub.Cookie, "x", 0) < 0, "the session outlived its last Dispose");
        }

        [Fact]
        public void DataEventReachesHandlerWithUrlTrimmedDataStatusTickAndTime()
        {
            using (EventServer server = Controller.Connect())
            {
                Received received = new Received();
                DataSubscription sub = new DataSubscription("/data/counter", "value", "", true, received.Handler, 0);
                server.Subscribe(ref sub);
                Controller.WaitActive(sub);

                // before and after bracket both raises, so the InRange check needs Time to be a
                // UTC value no earlier than before and no later than after, each with 1 ms slack.
                DateTime before = DateTime.UtcNow;
                Assert.Equal(0, Controller.RaiseEvent(sub.Cookie, "first", 0));
                // The trailing tab, CR and LF are expected to be trimmed from the data, while
                // status 3 is passed through unchanged.
                Assert.Equal(0, Controller.RaiseEvent(sub.Cookie, "42\t\r\n", 3));
                DateTime after = DateTime.UtcNow;

                EventServerMsg first = received.Next();
                EventServerMsg msg = received.Next();
                Assert.Equal("/data/counter", msg.Url);
                Assert.Equal("42", msg.Data);
                Assert.Equal(3, msg.Status);
                // The two events are consecutive on one subscription, so their Ticks must differ
                // by exactly one.
                Assert.Equal(first.Tick + 1, msg.Tick);
                Assert.InRange(msg.Time, before.AddMilliseconds(-1), after.AddMilliseconds(1));
            }
        }

        [Fact]
        public void EachEventRunsOnTheWorkerOfItsPriority()
        {
            using (EventServer server = Controller.Connect())
            {
                Received high = new Received();
                Received eventLog = new Received();
                // High priority jobs run on numbered workers (ThreadPool_ and one digit), while
                // EventLog priority has its own worker named ThreadPool_EventLog; Received records
                // Thread.CurrentThread.Name for this check.
                DataSubscription highSub = new DataSubscription("/a", "", "", true, high.Handler, 0, EventPriority.High);
                Subscription logSub = new Subscription(SubscriptionType.Connection, 2, eventLog.Handler, 0, false, EventPriority.EventLog);
                server.Subscribe(ref highSub);
                server.SubscribeNet(ref logSub);
                Controller.WaitActive(highSub, logSub);

                Controller.RaiseEvent(highSub.Cookie, "h", 0);
                Controller.RaiseEvent(logSub.Cookie, "l", 0);

                high.Next();
                Assert.Matches("^ThreadPool_[0-9]$", high.LastThread);
                eventLog.Next();
                Assert.Equal("ThreadPool_EventLog", eventLog.LastThread);
            }
        }

        [Fact]
        public void NetScanAndTypedNetworkSubscriptionsGetTheirOwnEvents()
        {
            using (EventServer server = Controller.Connect())
            {
                Received scan = new Received();
                Received connection = new Received();
                Subscription scanSub = new Subscription(scan.Handler, 0);
                Subscription connectionSub = new Subscription(SubscriptionType.Connection, 5, connection.Handler, 0);
                server.SubscribeNet(ref scanSub);
                server.SubscribeNet(ref connectionSub);
                Controller.WaitActive(scanSub, connectionSub);

                Controller.RaiseEvent(scanSub.Cookie, "found", 0);
                Controller.RaiseEvent(connectionSub.Cookie, "lost", 0);

                EventServerMsg scanMsg = scan.Next();
                EventServerMsg connectionMsg = connection.Next();
                Assert.Equal("found", scanMsg.Data);
                // A NetScan subscription has no URL, so its messages carry a null Url; None then
                // waits 300 ms on each handler to show that no event crossed over.
                Assert.Null(scanMsg.Url);
                Assert.Equal("lost", connectionMsg.Data);
                Assert.True(scan.None() && connection.None());
            }
        }

        [Fact]
        public void ErrorEventsReachOnlyHandlersThatAskedForThem()
        {
            using (EventServer server = Controller.Connect())
            {
                Received asked = new Received();
                Received silent = new Received();
                DataSubscription askedSub = new DataSubscription("/a", "", "", true, asked.Handler, 0, true);
                // The seventh argument decides whether error events with a negative status are
                // delivered: silentSub gets only the later status 0 event, and None shows that the
                // -5 event never follows it.
                DataSubscription silentSub = new DataSubscription("/b", "", "", true, silent.Handler, 0, false);
                server.Subscribe(ref askedSub);
                server.Subscribe(ref silentSub);
                Controller.WaitActive(askedSub, silentSub);

                Controller.RaiseEvent(askedSub.Cookie, "error text", -5);
                Controller.RaiseEvent(silentSub.Cookie, "error text", -5);
                Controller.RaiseEvent(silentSub.Cookie, "after", 0);

                EventServerMsg error = asked.Next();
                Assert.Equal(-5, error.Status);
                Assert.Equal("error text", error.Data);
                Assert.Equal("/a", error.Url);
                Assert.Equal("after", silent.Next().Data);
                Assert.True(silent.None());
            }
        }

        [Fact]
        public void SubscribeWithoutUrlThrowsNativeText_AndIsNotKept()
        {
            using (EventServer server = Controller.Connect())
            {
                Received received = new Received();
                DataSubscription good = new DataSubscription("/a", "", "", true, received.Handler, 0);
                server.Subscribe(ref good);
                Controller.WaitActive(good);

                DataSubscription bad = new DataSubscription(string.Empty, "", "", true, received.Handler, 0);
                ExternalException e = Assert.Throws<ExternalException>(() => server.Subscribe(ref bad));
                Assert.Contains("no data url given", e.Message);
                Assert.True(e.ErrorCode < 0);
                // The subscription table, keyed by Userdef, must not keep a subscription whose
                // native Subscribe failed.
                Assert.False(Controller.Table().ContainsKey(bad.Userdef));
            }
        }

        [Fact]
        public void UnsubscribeReleasesTheCookie()
        {
            using (EventServer server = Controller.Connect())
            {
                Received received = new Received();
                DataSubscription sub = new DataSubscription("/a", "", "", true, received.Handler, 0);
                server.Subscribe(ref sub);
                Controller.WaitActive(sub);

                server.Unsubscribe(sub);

                // A negative RaiseEvent result means the native side no longer knows the cookie.
                Assert.True(Controller.RaiseEvent(sub.Cookie, "x", 0) < 0);
                Assert.False(Controller.Table().ContainsKey(sub.Userdef));
            }
        }

        [Fact]
        public void OnlyTheLastCallersDisposeEndsTheSession()
        {
            EventServer first = Controller.Connect();
            EventServer second = Controller.Connect();
            // Connect hands back the same instance each time and counts its callers: the first
            // Dispose leaves events flowing, and only the second makes the cookie unknown.
            Assert.Same(first, second);
            Received received = new Received();
            Subscription sub = new Subscription(received.Handler, 0);
            first.SubscribeNet(ref sub);
            Controller.WaitActive(sub);

            first.Dispose();
            Controller.RaiseEvent(sub.Cookie, "still", 0);
            Assert.Equal("still", received.Next().Data);

            second.Dispose();
            Assert.True(Controller.RaiseEvent(sub.Cookie, "x", 0) < 0);
        }

        [Fact]
        public void CollectedSubscriptionIsUnsubscribedByTheNextSubscribe()
        {
            using (EventServer server = Controller.Connect())
            {
                // The subscription and its handler are referenced only inside SubscribeAndDrop, so
                // nothing here keeps them reachable through the collection; the next Subscribe
                // must release the dropped cookie while the new one still works.
                uint dropped = SubscribeAndDrop(server);
                GC.Collect();
                GC.WaitForPendingFinalizers();

                Received received = new Received();
                DataSubscription sub = new DataSubscription("/b", "", "", true, received.Handler, 0);
                server.Subscribe(ref sub);
                Controller.WaitActive(sub);

                Assert.True(Controller.RaiseEvent(dropped, "x", 0) < 0);
                Controller.RaiseEvent(sub.Cookie, "kept", 0);
                Assert.Equal("kept", received.Next().Data);
            }
        }

        /// <summary>
        /// NoInlining keeps the subscription's local in this frame, so the JIT cannot stretch its
        /// lifetime into the calling test and keep it from being collected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static uint SubscribeAndDrop(EventServer server)
        {
            DataSubscription sub = new DataSubscription("/a", "", "", true, new Received().Handler, 0);
            server.Subscribe(ref sub);
            Controller.WaitActive(sub);
            return sub.Cookie;
        }

        [Fact]
        public void DisposeAllStopsTheListener()
        {
            using (EventServer server = Controller.Connect())
            {
                Received received = new Received();
                Subscription sub = new Subscription(received.Handler, 0);
                server.SubscribeNet(ref sub);
                Controller.WaitActive(sub);

                // DisposeAll stops the listener but leaves the native subscription: RaiseEvent
                // still returns 0, yet no message reaches the handler within 300 ms. The using
                // block still calls Dispose afterwards.
                EventServer.DisposeAll();

                Assert.Equal(0, Controller.RaiseEvent(sub.Cookie, "x", 0));
                Assert.True(received.None());
            }
        }

        [Fact]
        public void SyncActivatesSubscriptionsMadeBeforeIt()
        {
            using (EventServer server = Controller.Connect())
            {
                // System.Threading is not imported in this file, so SpinWait is named in full; the
                // wait makes sure the connect has set _bEnabled before the test clears it.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => (bool)Controller.Static(typeof(EventServer), "_bEnabled"), 5000));
                // The controller is not in sync yet, as in a new process.
                Controller.SetStatic(typeof(EventServer), "_bEnabled", false);
                Controller.SetStatic(typeof(Sync), "_bSync", false);
                try
                {
                    Received received = new Received();
                    DataSubscription sub = new DataSubscription("/a", "", "", true, received.Handler, 0);
                    server.Subscribe(ref sub);
                    // With both flags cleared, Subscribe leaves the subscription inactive;
                    // constructing Sync with the private _client value is what activates it.
                    Assert.False(sub.Active);

                    new Sync((int)Controller.Static(typeof(EventServer), "_client"));

                    Controller.WaitActive(sub);
                    Controller.RaiseEvent(sub.Cookie, "synced", 0);
                    Assert.Equal("synced", received.Next().Data);
                }
                finally
                {
                    // Restored even when an assert fails, since later tests in the process share
                    // this static flag.
                    Controller.SetStatic(typeof(EventServer), "_bEnabled", true);
                }
            }
        }
    }
}
