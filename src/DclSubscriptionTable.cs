namespace DRAVEVIO.Robotics.Dcl.Internal
{
    using System;
    using System.Collections;    

    /// <summary>
    ///     Summary description for DclSubscriptionTable.<br/>
    ///     This table handles WeakReferences to the Subscription objects, 
    ///     so that they can be collected by the garbage collector when appropriate.
    /// </summary>
    internal class DclSubscriptionTable : FPBase
    {
        // Fields
        private Hashtable _subscriptions;
        private object _lockObj;

        /// <summary>
        /// This class will encapsulate a hashtable implementation, maintaining 
        /// weak references from subscription IDs to subscription instances.
        /// 
        /// But, the subscription value is a weak reference to the subscription, 
        /// allowing the subscription object to be garbage collected.  
        /// </summary>
        public DclSubscriptionTable()
		{
            _lockObj = new object();
            _subscriptions = new Hashtable();
        }

        /// <summary>
        /// Adds the specified subscription id with associated subscription object
        /// to the table, holding the subscription by a weak reference.
        /// </summary>
        /// <param name="key">key object</param>
        /// <param name="value">value object to add with index k</param>
        public void Add(uint key, Subscription value)
        {
            lock (_lockObj)
            {
                // Hashtable.Add throws ArgumentException if the id is already present, so an id
                // cannot be registered twice.
                _subscriptions.Add(key, new WeakReference(value));
                // Runs inside the held lock; Monitor locks are reentrant, so the nested lock in
                // CleanupUnused does not block.
                CleanupUnused();
            }
        }

        /// <summary>
        /// Removes the subscription by given id.
        /// </summary>
        /// <param name="key">Specified subscription key to remove</param>
        public void Remove(uint key)
        {
            lock (_lockObj)
            {
                // Removing an id that is not present does nothing.
                _subscriptions.Remove(key);
                CleanupUnused();
            }
        }

        /// <summary>
        /// Gets all values held in the table 
        /// </summary>
        public Subscription[] Values
        { 
            get
            { 
                // Collect the unused subscription references
                CleanupUnused();
                Subscription[] res = null;

                lock(_lockObj)
                {
                    Subscription[] subscriptions = null;
                    int idx = 0;
                    int count = _subscriptions.Count;
                    // Sized for every entry, live or dead; with 5 entries and 2 collected, the
                    // result has length 3.
                    subscriptions = new Subscription[count];
                    foreach(uint id in _subscriptions.Keys)
                    {
                        WeakReference weakRef = (WeakReference)_subscriptions[id];
                        Subscription subscription = null;
                        if (weakRef != null )
                            subscription = (Subscription)weakRef.Target;
                        if (subscription != null)
                        {
                            subscriptions[idx] = subscription;
                            idx++;
                        }
                    }
                    // When no live subscription is found the property returns null, not an empty
                    // array.
                    if (idx > 0)
                        res = new Subscription[idx];
                    for (int i=0; i<idx; i++)
                        res[i] = subscriptions[i];
                }
                return res;
            }
        }

		private void CleanupUnused()
		{
			lock(_lockObj)
			{
				if (_subscriptions.Count > 0)
				{
					// Keys are copied into an array first because removing from a Hashtable while
					// enumerating its Keys would throw.
					uint[] unusedSubscriptions = new uint[_subscriptions.Count];
					uint numUnused = 0;

					// Collect all subscription ids
					foreach (uint id in _subscriptions.Keys)
					{
						unusedSubscriptions[numUnused++] = id;
					}

					// Remove the subscriptions that are empty
					foreach(uint item in unusedSubscriptions)
					{
						if (((WeakReference)_subscriptions[item]).Target == null)
							_subscriptions.Remove(item);
					}
				}
			}
		}

        public int Count
        {
            get
            { 
                int res = 0;
                lock(_lockObj)
                {
                    // May include entries whose subscription has been collected but not yet
                    // purged.
                    res = _subscriptions.Count;
                }
                return res;
            }
        }

		public Subscription this[uint idx]
		{
			get
			{
				WeakReference weakRef; 
				Subscription res = null;

				lock(_lockObj)
				{
					weakRef = (WeakReference)_subscriptions[idx];
					// Null is returned both for an unknown id and for a collected subscription.
					if (null == weakRef)
						return null;
					res = (Subscription)weakRef.Target;
				}
				return res;
			}
		}

        public void Clear()
        {
            lock(_lockObj)
            {
				_subscriptions.Clear();
            }
        }
    }
}
