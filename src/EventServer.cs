/*
 * Manages one shared native connection for event subscriptions and routes incoming events to
 * subscriber handlers. CreateEventServer counts its users and hands out the shared instance; that
 * instance's constructor connects once and sets up the notification delegate and pool. Subscribe
 * and SubscribeNet give each subscription a new userdef key and store it weakly in a static table.
 * They also start the listener thread and, once Activate has run, register the subscription
 * natively and record its cookie. The listener waits for native events, builds an EventServerMsg
 * for each one and dispatches it by userdef to a pool thread that calls the handler. Removing the
 * last table entry stops the listener, and the last Dispose unsubscribes whatever remains and
 * disconnects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using DRAVEVIO.Robotics.Exceptions;

namespace DRAVEVIO.Robotics.Dcl.Internal
{
	/// <summary>
	/// Small class for admistration of subscriptions.
	/// </summary>
	internal class SubscriptionItem
	{
		/// <summary>
		/// The reference is weak so that a subscription its owner drops can be collected.
		/// CleanupUnusedSubscriptions then sees a null Target and unsubscribes the entry.
		/// </summary>
		private WeakReference _wksub;
		private uint _cookie;
		private uint _userDef;
		private bool _active;
		private SubscriptionType _subscriptionType;

		public SubscriptionItem (Subscription sub)
		{
			this._wksub = new WeakReference (sub);
			this._subscriptionType = sub.Type;
			this._userDef = sub.Userdef;
		}

		public Subscription Subscription
		{
			get
			{
				return (Subscription) this._wksub.Target;
			}
		}

		public uint Cookie
		{
			get
			{
				return this._cookie;
			}
			set
			{
				// Setting a cookie marks the item active. Only items that received a native cookie
				// are unsubscribed natively later.
				this._cookie = value;
				this._active = true;
			}
		}

		public bool Active
		{
			get
			{
				return this._active;
			}
		}

		public uint UserDef
		{
			get
			{
				return this._userDef;
			}
		}

		public SubscriptionType Type
		{
			get
			{
				return this._subscriptionType;
			}
		}
	}

	/// <summary>
	/// This class provides methods to subscribe to and unsubscribe from events.
	///
	/// Instances are accessed via the ControllerInfo class.
	/// </summary>
	public class EventServer : DclBase, IDisposable
	{
		#region Fields

		/// <summary>
		/// This is the native client handle shared by all instances. It is -1 until Connect
		/// succeeds and is set back to -1 by the last Dispose.
		/// </summary>
		private static int _client = -1;
		/// <summary>
		/// This flag keeps the listener loop running. CloseThread and DisposeAll clear it, and
		/// CreateEventThread sets it again before starting a new listener.
		/// </summary>
		private static bool _bContinue = true;
		private static bool _bConnected = false;
		/// <summary>
		/// The table maps a userdef (uint) key to its SubscriptionItem. It is null before the first
		/// constructor runs and after the last Dispose.
		/// </summary>
		private static System.Collections.Hashtable _subscriptions;
		private static Thread _wThread;
		private static object _lockSubList = null;
		private static WaitCallback _notifyDelegate = null;
		private static ThreadPool _pool = null;
		/// <summary>
		/// Activate sets this flag. Until then, Subscribe and SubscribeNet only record
		/// subscriptions, and Activate registers them natively later.
		/// </summary>
		private static bool _bEnabled = false;
		/// <summary>
		/// This counts CreateEventServer calls not yet matched by a Dispose. Shared teardown runs
		/// when the count reaches zero.
		/// </summary>
		private static int _noOfInstances = 0;
		private static Sync _syncMgr = null;
		private static WeakReference _wr_eventServer = null;
		private static object _lockObj = null;

		/// <summary>
		/// Keys start at 1, so the first subscription gets 1 and the next gets 2.
		/// </summary>
		private static uint _userdef = 1;

		/// <summary>
		/// A pool work item that pairs a subscription with its message, so Notify can call that
		/// subscription's handler on a pool thread.
		/// </summary>
		internal class Notification : FPBase
		{
			#region Fields

			private Subscription _sub;
			private EventServerMsg _msg;
			#endregion

			#region Properties

			public EventServerHandler Handler
			{
				get
				{
					EventServerHandler eventHandler = null;
					try
					{
						eventHandler = this._sub.Handler;
					}
					catch (System.Exception eX)
					{
						ExceptionHelp.GenerateException (this, "Get Handler", eX);
					}
					return eventHandler;
				}
			}

			public EventServerMsg Msg
			{
				get
				{
					return this._msg;
				}
			}

			public Subscription Sub
			{
				get
				{
					return this._sub;
				}
			}

			#endregion

			#region Methods

			/// <summary>
			/// Returns a string that represents the current object.
			/// </summary>
			/// <returns>string </returns>
			public override string ToString ()
			{
				string strResult = null;
				try
				{
					strResult = this.Msg.ToString ();

				}
				catch (Exception eX)
				{
					ExceptionHelp.GenerateException (this, "ToString", eX);
				}

				return strResult;
			}

			#endregion

			#region Constructors and Destructors

			/// <summary>
			/// Constructor
			/// </summary>
			/// <param name="sub">Subscription to use</param>
			/// <param name="msg">Message</param>
			public Notification (Subscription sub, EventServerMsg msg)
			{
				this._sub = sub;
				this._msg = msg;
			}
			#endregion 
		}

		#endregion

		#region Get & Set

		/// <summary>
		/// Number of subscriptions (events) currently in operation.
		/// </summary>
		private int NoOfSubscriptions
		{
			get
			{
				int noOf = 0;

				try
				{
					lock (_lockSubList)
					{
						if (_subscriptions != null)
						{
							noOf = _subscriptions.Count;
						}
					}
				}
				catch (Exception eX)
				{
					ExceptionHelp.HandleException (this, "Get NoOfSubscriptions", eX);
				}
				return noOf;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Dispose calls this while already holding _lockSubList. Monitor locks are re-entrant, so
		/// the nested lock does not block.
		/// </summary>
		private void RemoveAndShowRemainingSubscriptions ()
		{
			try
			{
				 lock (_lockSubList)
				{
					//  Automatically remove subscription(s).
					if (_subscriptions != null && _subscriptions.Count > 0)
					{
						NetTrace.Write ("[Dcl.EventServer] {0} subscription(s) not removed:\n", _subscriptions.Count);
						foreach (uint sub in _subscriptions.Keys)
						{
							SubscriptionItem subItem = (SubscriptionItem) _subscriptions [sub];
							NetTrace.Write ("[Dcl.EventServer] - {0}\n", sub);
							// Items without a cookie were never registered natively, so they are
							// only dropped from the table. NetScan items use the netscan
							// unsubscribe call.
							if (subItem.Active)
							{
								if (subItem.Type == SubscriptionType.NetScan)
								{
									AdaptEvent.UnsubscribeNetscan (_client, subItem.Cookie);
								}
								else
								{
									AdaptEvent.Unsubscribe (_client, subItem.Cookie);
								}
							}
						}
						// The table is cleared after the loop because changing a Hashtable while
						// enumerating its Keys throws.
						_subscriptions.Clear ();
					}
					else
					{
						NetTrace.Write ("[Dcl.EventServer] All subscriptions removed\n");
					}
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.HandleException (this, "RemoveAndShowRemainingSubscriptions", eX);
			}
		}


		private uint Userdef
		{
			get
			{
				// Atomic post-increment: the caller gets the current value and the next caller
				// gets one more, also across threads.
				return Interlocked.Increment (ref _userdef) - 1;
			}
		}

		private void CreateEventThread ()
		{
			try
			{
				// Only one listener runs at a time, and later subscriptions reuse the running
				// thread.
				if (_wThread == null)
				{
					NetTrace.Write ("[Dcl.EventServer] Creating event listener thread...\n");
					// The flag is reset here because CloseThread or DisposeAll may have cleared
					// it.
					_bContinue = true;
					System.Threading.ThreadStart task = new ThreadStart (GetEvents);
					_wThread = new System.Threading.Thread (task);
					_wThread.Name = "EventListener";
					_wThread.Start ();
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException (this, "CreateEventThread", eX);
			}
		}

		private static void CloseThread ()
		{
			try
			{
				if (_wThread != null)
				{
					NetTrace.Write ("[Dcl.EventServer] Closing event listener thread...\n");
					_bContinue = false;
					// EndWait wakes the listener blocked in WaitForEvent. Clearing _wThread makes
					// that thread's loop condition fail, so it exits without being joined.
					AdaptEvent.EndWait (_client);
					_wThread = null;
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException ("EventServer.cs", "CreateEventThread", eX);
			}
		}

		private void ClosePool ()
		{
			try
			{
				if (_pool != null)
				{
					_pool.Close ();
					_pool = null;
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException (this, "ClosePool", eX);
			}
		}

		/// <summary>
		/// This runs on the listener thread. A message whose key is no longer in the table, or
		/// whose subscription has no handler, is traced and dropped.
		/// </summary>
		private static void Dispatch (ref EventServerMsg eMsg, uint userdef)
		{
			try
			{
				Subscription sub = GetSubscription (userdef);
				if (sub != null)
				{
					if (sub.Handler != null)
					{
						DataSubscription dataSub = sub as DataSubscription;
						if (dataSub != null)
						{
							// Data subscriptions stamp their Url into the message, while other
							// types leave Url unset.
							eMsg.Url = dataSub.Url;
						}
						NotifyClient (sub, eMsg);
					}
					else
					{
						NetTrace.Write ("[Dcl.EventServer] No event handler for ({0})\n", userdef);
					}
				}
				else
				{
					NetTrace.Write ("[Dcl.EventServer] No subscription found for ({0})!\n", userdef);
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException ("EventServer.cs", "Dispatch", eX);
			}
		}


		/// <summary>
		/// Every lookup first purges entries whose subscriber was collected, so an event for a
		/// dropped subscription finds nothing.
		/// </summary>
		private static Subscription GetSubscription (uint userdef)
		{
			Subscription subscription = null;
			try
			{
	
				CleanupUnusedSubscriptions ();
				
				lock (_lockSubList)
				{
					if (_subscriptions != null)
					{
						// The Hashtable indexer returns null for a missing key rather than
						// throwing.
						SubscriptionItem subscriptionItem = (SubscriptionItem) _subscriptions [userdef];
						if (subscriptionItem != null)
						{
							subscription = subscriptionItem.Subscription;
						}
					}
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException ("EventServer.cs", "GetSubscription", eX);
			}
			return subscription;
		}

		/// <summary>
		/// This returns null once the table is gone after the last Dispose. A duplicate userdef
		/// makes Add throw, and the catch below deals with it.
		/// </summary>
		private static SubscriptionItem AddSubscription (Subscription sub)
		{
			SubscriptionItem subscriptionItem = null;
			try
			{
				CleanupUnusedSubscriptions ();

				lock (_lockSubList)
				{
					if (_subscriptions != null)
					{
						subscriptionItem = new SubscriptionItem (sub);
						_subscriptions.Add (sub.Userdef, subscriptionItem);
					}
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException ("EventServer.cs", "AddSubscription", eX);
			}
			return subscriptionItem;
		}

		/// <summary>
		/// The keys are copied first because Unsubscribe removes entries, which would break
		/// enumeration of Keys. If this removes the last entry, the listener is closed, even when
		/// the call comes from the listener itself through GetSubscription.
		/// </summary>
		private static void CleanupUnusedSubscriptions ()
		{
			try
			{
				lock (_lockSubList)
				{
					if (_subscriptions.Count > 0)
					{
						// For example, three entries give a three-element array filled in
						// enumeration order.
						uint[] keys = new uint[_subscriptions.Count];
						uint i = 0;
						foreach (uint id in _subscriptions.Keys)
						{
							keys [i] = id;
							i++;
						}
						foreach (uint id in keys)
						{
							SubscriptionItem subscriptionItem = (SubscriptionItem) _subscriptions [id];
							if (subscriptionItem.Subscription == null)
							{
								NetTrace.Write ("[Dcl.EventServer] CleanupUnusedSubscriptions - {0}\n", subscriptionItem.UserDef);
								Unsubscribe (subscriptionItem.UserDef);
							}
						}
					}
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.HandleException ("EventServer.cs", "AddSubscription", eX);
			}
		}

		/// <summary>
		/// This returns the number of entries left, which is 0 when the table is null. It never
		/// closes the listener itself.
		/// </summary>
		private static int RemoveSubscription (uint userDef)
		{
			int count = 0;
			try
			{
				lock (_lockSubList)
				{
					if (_subscriptions != null)
					{
						_subscriptions.Remove (userDef);
						count = _subscriptions.Count;
					}
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException ("EventServer.cs", "RemoveSubscription", eX);
			}
			return count;
		}

		/// <summary>
		/// Subscribe to previously defined events
		/// </summary>
		/// <param name="client">Client id</param>
		internal static void Activate (int client)
		{
			try
			{
				// Enabling comes first, so subscriptions added from here on are registered
				// immediately by Subscribe and SubscribeNet.
				_bEnabled = true;
				int subCount = 0;
				int subTot = 0;

				CleanupUnusedSubscriptions ();
				
				lock (_lockSubList)
				{
					if (_subscriptions != null)
					{
						subTot = _subscriptions.Count;
					}

					if (subTot > 0)
					{
						foreach (uint id in _subscriptions.Keys)
						{
							SubscriptionItem subscriptionItem = (SubscriptionItem) _subscriptions [id];
							Subscription subscription = subscriptionItem.Subscription;
							if (subscription != null)
							{
								if (!subscription.Active)
								{
									uint cookie = 0;
									int res = 0;
									DataSubscription dataSub = subscription as DataSubscription;
									if (dataSub != null)
									{
										// Here data is always requested (true), whereas Subscribe
										// passes sub.Data.
										res = AdaptEvent.Subscribe (client, dataSub.Url, dataSub.Property, dataSub.Argument, dataSub.Polltime, true, dataSub.Userdef, dataSub.Filter, ref cookie);
										if (res < 0)
										{
											NetTrace.Write ("[Dcl.EventServer] Failed to activate data subscription - {0} 0x{1:x}\n", dataSub.ToString (), res);
										}
									}
									else
									{
										if (subscription.Type == SubscriptionType.NetScan)
										{
											res = AdaptEvent.SubscribeNetscan (client, subscription.Polltime, subscription.Userdef, ref cookie);
										}
										else
										{
											res = AdaptEvent.SubscribeNet (client, subscription.Polltime, subscription.Userdef, subscription.Id, ref cookie);
										}
										if (res < 0)
										{
											NetTrace.Write ("[Dcl.EventServer] Failed to activate subscription: '{0}' 0x{1:x}\n",subscription.Userdef, res);
										}
									}
									// Zero and positive results both count as success; only
									// negative results fail.
									if (res >= 0)
									{
										subCount++;
										subscription.Active = true;
										subscription.Cookie = cookie;
										subscriptionItem.Cookie = cookie;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException ("EventServer.cs", "Activate", eX);
			}
		}

		private static void NotifyClient (Subscription sub, EventServerMsg msg)
		{
			try
			{
				Notification notify = new Notification (sub, msg);

				// The private pool is preferred. When it is absent, for example after Dispose
				// closed it, the work item goes to the system thread pool instead.
				if (_pool != null)
				{
					if (!_pool.QueueUserWorkItem (_notifyDelegate, notify))
					{
						NetTrace.Write ("[Dcl.EventServer] QueueUserWorkItem FAILED\n");
					}
				}
				else if (!System.Threading.ThreadPool.QueueUserWorkItem (_notifyDelegate, notify))
				{
					NetTrace.Write ("[Dcl.EventServer] QueueUserWorkItem FAILED\n");
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException ("EventServer.cs", "NotifyClient", eX);
			}
		}

		/// <summary>
		/// This is the pool callback that runs the subscriber's handler. Handler exceptions are
		/// caught here so they do not escape onto the pool thread.
		/// </summary>
		private static void Notify (object state)
		{
			try
			{
				Notification notification = state as Notification;
				if (notification != null)
				{
					notification.Handler (notification.Msg);
				}
				else
				{
					NetTrace.Write ("[Dcl.EventServer] Notify() INVALID Notification\n");
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.HandleException ("EventServer.cs", "Notify", eX);
			}
		}

		/// <summary>
		/// This is the listener thread body. res 0 means an event arrived, and the sign of eStatus
		/// then chooses between normal dispatch and the error path.
		/// </summary>
		private void GetEvents ()
		{
			// A listener that CloseThread let go leaves its loop even when a new one has set
			// _bContinue again.
			while (_bContinue && _wThread == Thread.CurrentThread)
			{
				try
				{
					IntPtr eData;

					uint userdef = 0;
					long eTime = 0;
					int eStatus = 0;
					int eLen = 0;
					string eMsg = String.Empty;
					uint eTick = 0;
					// The 10000 ms timeout means the loop condition is rechecked at least that
					// often, even without EndWait.
					int res = AdaptEvent.WaitForEvent (_client, 10000, ref userdef, out eData, ref eLen, ref eTime, ref eStatus, ref eTick);

					if (res == 0)
					{
						if (eStatus >= 0)
						{
							if (eData != IntPtr.Zero)
							{
								// eLen is used as a character count. Trailing NULs, tabs and line
								// breaks are trimmed, so text ending in a NUL followed by CR LF
								// loses all three.
								eMsg = Marshal.PtrToStringUni (eData, eLen);
								eMsg = eMsg.TrimEnd ('\0', '\t', '\n', '\r');
								AdaptEvent.FreeString (eData);
							}

							// eTime is read as a UTC file time. If it is out of range, the default
							// DateTime stays and the message is still sent.
							DateTime dtEvent = new DateTime ();
							try
							{
								dtEvent = DateTime.FromFileTimeUtc (eTime);
							}
							catch (System.ArgumentOutOfRangeException aEx)
							{
								NetTrace.Write ("[Dcl.EventServer] GetEvents() Exception: {0}\n", aEx);
							}
							EventServerMsg eServerMsg = new EventServerMsg (dtEvent, eTick, eMsg, eStatus);
							Dispatch (ref eServerMsg, userdef);
						}
						else
						{
							// For a negative status, the error reaches the subscriber only when
							// its SendError is set. Otherwise it is dropped after the string is
							// freed.
							if (eData != IntPtr.Zero)
							{
								// Error data is read up to the first NUL and passed on as the
								// message's data.
								eMsg = Marshal.PtrToStringUni (eData);
								AdaptEvent.FreeString (eData);
							}

							Subscription sub = GetSubscription (userdef);
							if (sub != null)
							{
								if (sub.SendError)
								{
									DateTime dtEvent = new DateTime ();
									try
									{
										dtEvent = DateTime.FromFileTimeUtc (eTime);
									}
									catch (System.ArgumentOutOfRangeException aEx)
									{
										NetTrace.Write ("[Dcl.EventServer] GetEvents() Exception: {0}\n", aEx);
									}
									EventServerMsg eServerMsg = new EventServerMsg (dtEvent, eTick, eMsg, eStatus);
									Dispatch (ref eServerMsg, userdef);
								}
							}
						}
					}
					else if (res != unchecked((int) 0x80004004) && res < 0)
					{
						ExceptionHelp.GenerateException (this, "GetEvents", (ReturnCodeRobAPI) res, null, AdaptEvent.GetLastError (_client, res));
					}
				}
				catch (Exception eX)
				{
					// Catching on every pass keeps the listener running after any single failure.
					ExceptionHelp.HandleException (this, "GetEvents", eX);
				}
			}
		}

		/// <summary>
		/// Subscribe to events. This method is not part of the public interface.
		/// </summary>
		/// <param name = "sub">The subscription</param>
		public void Subscribe (ref DataSubscription sub)
		{
			int res = 0;
			try
			{
				// The getter post-increments, so each call takes a new key, for example 1 and then
				// 2.
				sub.Userdef = Userdef;

				SubscriptionItem subItem = AddSubscription (sub);
				// Started after AddSubscription, whose cleanup closes the listener when it
				// removes the last entry.
				CreateEventThread ();

				// The order is store the item, make sure the listener runs, then register natively
				// only if Activate has run and the subscription is not yet active.
				if (_bEnabled && !sub.Active)
				{
					uint cookie = 0;
					res = AdaptEvent.Subscribe (_client, sub.Url, sub.Property, sub.Argument, sub.Polltime, sub.Data, sub.Userdef, sub.Filter, ref cookie);
					if (res >= 0)
					{
						subItem.Cookie = cookie;
						sub.Cookie = cookie;
						sub.Active = true;
					}
					else
					{
						NetTrace.Write ("[Dcl.EventServer] Subscribe FAILED (error code: {0:X})\n", res);
						// On native failure the item is taken out again. This removal alone does
						// not close the listener, even if the table becomes empty.
						RemoveSubscription (sub.Userdef);
					}
				}
			}

			catch (Exception eX)
			{
				ExceptionHelp.GenerateException (this, "Subscribe", eX);
			}

			//  The Subscribe() methods can return a warning that is not translated by the
			// DRAVEVIO.Robotics.R1.Api DLL. Treat it as a warning and don't throw an exception.
			if (res < 0 && res != unchecked((int) 0xC0048425))
			{
				ExceptionHelp.GenerateException (this, "Subscribe", (ReturnCodeRobAPI) res, new ReturnCodeRobAPI[] {unchecked((ReturnCodeRobAPI) 0xc004fffe)}, AdaptEvent.GetLastError (_client, res));
			}
		}

		/// <summary>
		/// Subscribe to events. This method is not part of the public interface.
		/// </summary>
		/// <param name = "sub">The subscription</param>
		public void SubscribeNet (ref Subscription sub)
		{
			// This is the same sequence as Subscribe for non-data subscriptions. NetScan uses the
			// netscan entry point, and other types pass sub.Id. Unlike Subscribe, every negative
			// result raises an error.
			int res = 0;
			try
			{
				sub.Userdef = Userdef;
				SubscriptionItem subItem = AddSubscription (sub);
				CreateEventThread ();

				if (_bEnabled && !sub.Active)
				{
					uint cookie = 0;
					if (sub.Type == SubscriptionType.NetScan)
					{
						res = AdaptEvent.SubscribeNetscan (_client, sub.Polltime, sub.Userdef, ref cookie);
					}
					else
					{
						res = AdaptEvent.SubscribeNet (_client, sub.Polltime, sub.Userdef, sub.Id, ref cookie);
					}
					if (res >= 0)
					{
						subItem.Cookie = cookie;
						sub.Cookie = cookie;
						sub.Active = true;
					}
					else
					{
						NetTrace.Write ("[Dcl.EventServer] SubscribeNet FAILED (error code: {0:X})\n", res);
						RemoveSubscription (sub.Userdef);
					}
				}
			}

			catch (Exception eX)
			{
				ExceptionHelp.GenerateException (this, "SubscribeNet", eX);
			}

			if (res < 0)
			{
				//  0xc004fffe is a RobAPI warning that is not translated by the Dll. It should be treated
				// as a warning.
				ExceptionHelp.GenerateException (this, "SubscribeNet", (ReturnCodeRobAPI) res, new ReturnCodeRobAPI[] {unchecked((ReturnCodeRobAPI) 0xc004fffe)}, AdaptEvent.GetLastError (_client, res));
			}
		}

		/// <summary>
		/// Unsubscribe
		/// </summary>
		public void Unsubscribe (Subscription sub)
		{
			try
			{
				// A null subscription is ignored.
				if (sub != null)
				{
					Unsubscribe (sub.Userdef);
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException (this, "Unsubscribe", eX);
			}
		}

		/// <summary>
		/// This unsubscribes natively only active items, choosing the netscan or plain call by
		/// type. Removing the last entry closes the listener.
		/// </summary>
		private static void Unsubscribe (uint userDef)
		{
			try
			{
				SubscriptionItem subItem = (SubscriptionItem) _subscriptions [userDef];
				if (subItem != null)
				{
					if (subItem.Active)
					{
						if (subItem.Type == SubscriptionType.NetScan)
						{
							AdaptEvent.UnsubscribeNetscan (_client, subItem.Cookie);
						}
						else
						{
							AdaptEvent.Unsubscribe (_client, subItem.Cookie);
						}
					}
					int subscripts = RemoveSubscription (userDef);
					if (subscripts == 0)
					{
						CloseThread ();
					}
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException ("EventServer.cs", "Unsubscribe", eX);
			}
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns>string </returns>
		public override string ToString ()
		{
			return "Dcl.EventServer";
		}

		#endregion

		#region Internal methods

		/// <summary>
		/// Each call counts one user, even when it returns the existing instance. A new instance is
		/// made only when none exists or the previous one was collected. Each call is meant to be
		/// matched by one Dispose.
		/// </summary>
		public static EventServer CreateEventServer ()
		{
			EventServer eventServer = null;

			// The lock objects are created lazily; CompareExchange keeps the first one made, so
			// two first calls that race still lock the same objects.
			if (_lockObj == null)
			{
				// CompareExchange keeps whichever object is stored first, so racing first calls
				// end up locking the same objects.
				Interlocked.CompareExchange (ref _lockObj, new object (), null);
			}
			if (_lockSubList == null)
			{
				Interlocked.CompareExchange (ref _lockSubList, new object (), null);
			}

			lock (_lockObj)
			{
				//  Count number of times user connected to EventServer.
				_noOfInstances ++;

				//  Check if we are connected or not.
				if (_wr_eventServer == null)
				{
					eventServer = new EventServer ();
					_wr_eventServer = new WeakReference (eventServer);
				}
				else
				{
					eventServer = (EventServer) _wr_eventServer.Target;
					if (eventServer == null)
					{
						//  Recreate EventServer object (this object was created before and it's
						// reference count was zero (0)).
						eventServer = new EventServer ();
						_wr_eventServer = new WeakReference (eventServer);
					}
				}
			}

			return eventServer;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		private EventServer ()
		{
			int res = 0;


			try
			{
				lock (_lockSubList)
				{
					if (_subscriptions == null)
					{
						_subscriptions = new System.Collections.Hashtable ();
					}
				}

				if (!_bConnected)
				{
					res = AdaptEvent.Connect (ControllerUrl, DclBase.ClientID, ref _client);
					if (res >= 0)
					{
						_bConnected = true;
						if (_notifyDelegate == null)
						{
							_notifyDelegate = new WaitCallback (EventServer.Notify);
						}
						//	Create a threadpool for event processing.
						if (_pool == null)
						{
							_pool = new ThreadPool ();
						}

						if (_syncMgr == null)
						{
							_syncMgr = new Sync (_client);
						}
					}
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.GenerateException (this, "EventServer", eX);
			}

			if (res < 0)
			{
				// A failed Connect runs Dispose on this instance, then raises an error with the
				// native error text.
				Dispose ();
				ExceptionHelp.GenerateException (this, "EventServer", (ReturnCodeRobAPI) res, null, AdaptEvent.GetLastError (_client, res));
			}
		}

		/// <summary>
		/// Each call lowers the shared user count, and teardown runs only when it reaches zero.
		/// Teardown unsubscribes and drops the table, closes the listener and pool, and
		/// disconnects. A call with disposing false forces the count to zero, so teardown runs even
		/// while other users remain.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			try
			{
				if (!IsDisposed)
				{
					// instances holds the count after this call so the finally block can decide
					// about base.Dispose. For example, a count of 2 drops to 1 and the object
					// stays usable; the next call drops it to 0 and runs teardown.
					int instances = _noOfInstances;

					try
					{
						lock (_lockObj)
						{
							//  Count number of instances of EventServer.
							_noOfInstances --;

							if (!disposing && (_noOfInstances > 0))
							{
								//  If disposing is false, EventServer is disposed by the GC, so set
								// _noOfInstances to zero (0).
								_noOfInstances = 0;
							}

							instances = _noOfInstances;
							if (_noOfInstances <= 0)
							{
								_noOfInstances = 0;

								//  Make EventServer weak reference to null.
								_wr_eventServer = null;

								lock (_lockSubList)
								{
									//  Automatically remove subscription(s).
									RemoveAndShowRemainingSubscriptions ();

									_subscriptions = null;
								}

								//	Closing thread and pool
								CloseThread ();
								ClosePool ();


								if (_bConnected)
								{
									AdaptEvent.Disconnect (_client);
								}
								_bConnected = false;
								_client = -1;
							}
						}

						// This is negative only when the count was already 0 before this call, for
						// example after one Dispose too many.
						if (instances < 0)
						{
							NetTrace.Write ("[Dcl.EventServer] Too many Dispose()\n");
						}
					}
					finally
					{
						if (instances <= 0)
						{
							base.Dispose (disposing);
						}
					}
				}
			}
			catch (Exception eX)
			{
				ExceptionHelp.HandleException (this, "Dispose", eX);
			}
		}

		#endregion

		#region Static methods

		/// <summary>
		/// Internal (?) method for managing automation. Should not be part of Public Interface.
		/// </summary>
		public static void DisposeAll ()
		{
			try
			{
				_bContinue = false;
				AdaptEvent.EndWait (_client);
			}
			catch (System.Exception eX)
			{
				ExceptionHelp.GenerateException ("EventServer.cs", "DisposeAll", eX);
			}
		}

		#endregion

		#region IDisposable Members

		void IDisposable.Dispose ()
		{
			Dispose ();
		}

		#endregion

	}


	/// <summary>
	/// A bounded job queue made of two EventQueue buffers linked in a ring. When the writer runs
	/// into the reader's buffer, that buffer's unread jobs are discarded, so the oldest jobs are
	/// lost rather than the writer blocking.
	/// </summary>
	internal class XQueue : Queue
	{
		/// <summary>
		/// This event is set after every enqueue to wake whatever waits on it.
		/// </summary>
		private AutoResetEvent _evt;
		private EventQueue[] _q;
		private EventQueue _writeQ;
		private EventQueue _readQ;
		private int _capacity = -1;
		public int IgnoreCount = 0;
		public string Name = "XQueue";

		public XQueue (int count, AutoResetEvent evt, string name) : base (count)
		{
			this._evt = evt;
			this.Name = name;

			// Add self to track list.
			ObjectTracker.Add (this);

			_q = new EventQueue [2];
			// For example, count 100 gives a Capacity of 200 across both buffers.
			_capacity = count * _q.Length;

			for (int i = 0; i < this._q.Length; i++)
			{
				this._q [i] = new EventQueue (count);
			}

			// Create the cyclic queue.
			for (int i = 0; i < this._q.Length; i++)
			{
				int next = i + 1;
				if (next == this._q.Length)
				{
					next = 0;
				}
				// Each buffer links to the next, and the last links back to the first, so Next
				// cycles A, B, A.
				this._q [i].Next = this._q [next];
			}

			this._readQ = this._writeQ = this._q [0];
		}

		public int Capacity
		{
			get
			{
				return this._capacity;
			}
		}

		public EventQueue Write
		{
			get
			{
				return this._writeQ;
			}
			set
			{
				this._writeQ = value;
			}
		}

		public EventQueue Read
		{
			get
			{
				return this._readQ;
			}
			set
			{
				this._readQ = value;
			}
		}

		public void Enqueue (ThreadPool.Job job)
		{
			// With count 2: jobs 1 and 2 fill A, and job 3 moves Write to B, clears it and lands
			// there. When job 5 arrives, Write wraps back to A, which is Read. Read then moves to
			// B, A is cleared (unread jobs 1 and 2 are lost) and job 5 goes into A.
			if (this.Write.Count >= this.Write.Capacity)
			{
				// Move forward.
				this.Write = this.Write.Next;

				// Have we reached the end (i.e. when Read=Write)?
				if (this.Write == this.Read)
				{
					if (this.Read.Count > 0)
					{
						NetTrace.Write (string.Format ("[Dcl.EventServer] EventQueue '{0}' flushed #: {1} of {2} [{3}]\n",
								this.Name,
								this.Read.Count,
								this.Read.Capacity,
								Environment.TickCount));
					}
					// Move forward.
					this.Read = this.Read.Next;
				}

				// Reset.
				this.Write.Clear ();
			}

			this.Write.Enqueue (job);

			// Trigger EventObserver.
			this._evt.Set ();
		}

		/// <summary>
		/// When the read buffer is empty but the next one holds jobs, reading moves on. If both are
		/// empty, the generic Queue Dequeue throws.
		/// </summary>
		public override object Dequeue ()
		{
			// Check for an empty queue.
			if (this.Read.Count == 0 && this.Read.Next.Count > 0)
			{
				this.Read = this.Read.Next;
			}

			return this.Read.Dequeue ();
		}

		/// <summary>
		/// This counts only the write buffer, so it can be lower than the number of unread jobs. It
		/// hides the base Count.
		/// </summary>
		public int Count
		{
			get
			{
				return this.Write.Count;
			}
		}
	}


	/// <summary>
	/// One buffer in the ring. It records its nominal capacity because the generic Queue grows
	/// without limit, and XQueue compares against that capacity. Next links to the following
	/// buffer.
	/// </summary>
	internal class EventQueue : Queue<ThreadPool.Job>
	{
		private int _capacity;
		public int IgnoreCount = 0;
		public EventQueue Next;

		public EventQueue (int count) : base (count)
		{
			this._capacity = count;
			this.IgnoreCount = 0;

			this.Next = null;

			// Add self to track list.
			ObjectTracker.Add (this);
		}

		public int Capacity
		{
			get
			{
				return this._capacity;
			}
		}

		private object FindLast (ThreadPool.Job j)
		{
			return null;
		}
	}
}
