/*
 * Drives the event library from a console. It first shows a connect with an empty controller URL
 * failing, then connects and subscribes a data and a NetScan subscription. It plays the controller
 * by calling RaiseEvent in AdaptEvent.dll with each subscription's cookie, and waits on _events
 * for the printed events. Finally it unsubscribes NetScan, shows what RaiseEvent returns for that
 * cookie, and disposes the server.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DRAVEVIO.Robotics;
using DRAVEVIO.Robotics.Dcl.Internal;

namespace Example
{
    /// <summary>
    /// Connects to the controller's event service, subscribes a data and a NetScan subscription,
    /// and prints each event that reaches their handlers. Here the controller is played through
    /// RaiseEvent of the stand-in service (stubs/AdaptEvent.c).
    /// </summary>
    internal class Program
    {
        [DllImport("AdaptEvent.dll", CharSet = CharSet.Unicode)]
        private static extern int RaiseEvent(uint cookie, string data, int status);

        /// <summary>
        /// Each Print call signals once; Wait below returns as soon as four signals have arrived or
        /// after 5000 ms, whichever comes first.
        /// </summary>
        private static CountdownEvent _events = new CountdownEvent(4);

        private static void Print(EventServerMsg msg)
        {
            Console.WriteLine("event {0} Time: {1:O} Tick: {2}", msg, msg.Time, msg.Tick);
            _events.Signal();
        }

        private static void Main(string[] args)
        {
            DclBase.ClientID = 1;
            DclBase.ControllerUrl = string.Empty;
            try
            {
                EventServer.CreateEventServer();
            }
            catch (Exception e)
            {
                Console.WriteLine("connect failed: {0}", e.Message);
            }

            DclBase.ControllerUrl = args.Length > 0 ? args[0] : "localhost";
            EventServer server = EventServer.CreateEventServer();
            Console.WriteLine("connected to {0}", DclBase.ControllerUrl);

            // The seventh argument true asks for error events too, so the status -2 event raised
            // on this cookie is passed to Print as well.
            DataSubscription data = new DataSubscription("/data/counter", "value", string.Empty, true,
                Print, 0, true, EventPriority.High);
            server.Subscribe(ref data);
            Subscription netscan = new Subscription(Print, 0);
            server.SubscribeNet(ref netscan);

            // The result is ignored: after at most five seconds the next line prints whatever
            // state the two subscriptions reached.
            SpinWait.SpinUntil(() => data.Active && netscan.Active, 5000);
            Console.WriteLine("active: {0} / {1}", data, netscan);

            DataSubscription noUrl = new DataSubscription(string.Empty, "value", string.Empty, true, Print, 0);
            try
            {
                server.Subscribe(ref noUrl);
            }
            catch (Exception e)
            {
                Console.WriteLine("subscribe failed: {0}", e.Message);
            }

            // Plays the controller.
            RaiseEvent(data.Cookie, "12", 0);
            RaiseEvent(data.Cookie, "13\r\n", 0);
            RaiseEvent(data.Cookie, null, -2);
            RaiseEvent(netscan.Cookie, "controller found", 0);
            RaiseEvent(netscan.Cookie, null, -2);
            _events.Wait(5000);

            server.Unsubscribe(netscan);
            // After Unsubscribe the cookie is no longer known, so the value printed in hex is
            // RaiseEvent's error code rather than 0.
            Console.WriteLine("unsubscribed NetScan; RaiseEvent on it: 0x{0:x}", RaiseEvent(netscan.Cookie, "late", 0));
            Thread.Sleep(200);

            server.Dispose();
            Console.WriteLine("disposed");
        }
    }
}
