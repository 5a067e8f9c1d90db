/*
 * Describes controller event subscriptions: the kind of event, the callback that receives it, the
 * poll time and the dispatch queue its notifications use. Every shorter constructor chains down to
 * the six-argument one, defaulting id to 0, sendError to false, priority to Normal and, where no
 * type is given, the type to NetScan. Cookie, Userdef and Active can change after construction.
 * DataSubscription adds a url, property, argument, data flag and filter, and its type is always
 * Filtered.
 */
namespace DRAVEVIO.Robotics.Dcl.Internal
{
    public enum SubscriptionType
    {
        NetScan,
        Connection,
        Filtered,
        RapidData
    }

    /// <summary>
    /// Represents all controller event subscriptions.
    /// </summary>
    public class Subscription : FPBase
    {
        #region Private Fields

        private SubscriptionType _type;
        private EventServerHandler _handler;

        private uint _polltime;
        private uint _cookie;
        private uint _userdef;
        private uint _id;

        /// <summary>
        /// Starts false in every constructor. Active is virtual, so derived types can change how it
        /// is read or set.
        /// </summary>
        private bool _active;
        private bool _sendError;

        /// <summary>
        /// Fixed at construction and read only through Priority. The ThreadPool.Job constructor
        /// copies it, and its numeric value is the index of the JobQueue queue the notification
        /// goes to.
        /// </summary>
        private EventPriority _priority;

        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// Every other Subscription and DataSubscription constructor ends here. The subscription
        /// starts inactive, with cookie and userdef at 0 until they are set.
        /// </summary>
        public Subscription(SubscriptionType type, uint id, EventServerHandler handler, uint polltime, bool sendError, EventPriority priority)
        {
            _type = type;
            _id = id;
            _polltime = polltime;
            _handler = handler;
            _active = false;
            _sendError = sendError;
            _priority = priority;
        }

        public Subscription(SubscriptionType type, uint id, EventServerHandler handler, uint polltime, bool sendError)
            : this(type, id, handler, polltime, sendError, EventPriority.Normal)
        {
        }

        public Subscription(SubscriptionType type, uint id, EventServerHandler handler, uint polltime)
            : this(type, id, handler, polltime, false)
        {
        }

        public Subscription(SubscriptionType type, EventServerHandler handler, uint polltime, bool sendError)
            : this(type, 0, handler, polltime, sendError)
        {
        }

        /// <summary>
        /// Example: new Subscription(SubscriptionType.Connection, handler, 100) passes through the
        /// five-argument constructor to the six-argument one. It ends with id 0, sendError false
        /// and priority Normal.
        /// </summary>
        public Subscription(SubscriptionType type, EventServerHandler handler, uint polltime)
            : this(type, 0, handler, polltime, false)
        {
        }

        /// <summary>
        /// A subscription built without a type is a NetScan subscription with id 0.
        /// </summary>
        public Subscription(EventServerHandler handler, uint polltime, bool sendError)
            : this(SubscriptionType.NetScan, 0, handler, polltime, sendError)
        {
        }

        public Subscription(EventServerHandler handler, uint polltime)
            : this(SubscriptionType.NetScan, 0, handler, polltime, false)
        {
        }

        #endregion Constructors

        #region Public Properties

        public uint Cookie
        {
            get
            {
                return _cookie;
            }
            set
            {
                _cookie = value;
            }
        }

        public bool SendError
        {
            get
            {
                return _sendError;
            }
        }

        /// <summary>
        /// Set after construction. JobQueue logs it and QueueMonitor uses it as the key that tells
        /// one subscriber's notifications from another's.
        /// </summary>
        public uint Userdef
        {
            get
            {
                return _userdef;
            }
            set
            {
                _userdef = value;
            }
        }

        public uint Polltime
        {
            get
            {
                return _polltime;
            }
        }

        public EventServerHandler Handler
        {
            get
            {
                return _handler;
            }
        }

        public virtual bool Active
        {
            get
            {
                return _active;
            }
            set
            {
                _active = value;
            }
        }

        public SubscriptionType Type
        {
            get
            {
                return _type;
            }
        }

        public uint Id
        {
            get
            {
                return _id;
            }
        }

        public EventPriority Priority
        {
            get
            {
                return _priority;
            }
        }

        #endregion Public Properties

        #region Public Methods

        public override string ToString()
        {
            // The placeholders are numbered out of argument order, so the text reads Type, Id,
            // User, Cookie, Time, Priority, for example "Type: Filtered Id: 0 User: 3 Cookie: 9
            // Time: 500 Priority: Normal".
            string msg = string.Format("Type: {3} Id: {4} User: {0} Cookie: {1} Time: {2} Priority: {5}",
                Userdef, Cookie, Polltime, Type, Id, Priority);
            return msg;
        }

        #endregion Public Methods
    }

    /// <summary>
    /// Each named value except None is a distinct bit, so filters can be combined with |; for
    /// example, Mirror | EventOnly has the value 3.
    /// </summary>
    public enum EventFilter
    {
        None = 0,
        Mirror = 0x00000001,
        EventOnly = 0x00000002,
        Controller = 0x00000004,        
        PrioHigh = 0x00000008,
    }

    /// <summary>
    /// A Filtered subscription addressed by url, property and argument. Every constructor except
    /// the last one chains, directly or through another overload, into that last one.
    /// </summary>
    public class DataSubscription : Subscription
    {
        #region Private Fields

        private string _url;
        private string _property;
        private string _argument;
        private bool _data;
        private EventFilter _filter;

        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// Omitted options default to EventFilter.None, sendError false and priority Normal.
        /// </summary>
        public DataSubscription(string url, string property, string argument, bool data,
            EventServerHandler handler, uint polltime)
            : this(url, property, argument, data, handler, polltime, EventFilter.None, false)
        {
        }

        public DataSubscription(string url, string property, string argument, bool data,
            EventServerHandler handler, uint polltime, EventPriority priority)
            : this(url, property, argument, data, handler, polltime, EventFilter.None, false, priority)
        {
        }

        public DataSubscription(string url, string property, string argument, bool data,
            EventServerHandler handler, uint polltime, EventFilter filter)
            : this(url, property, argument, data, handler, polltime, filter, false)
        {
        }

        public DataSubscription(string url, string property, string argument, bool data, EventServerHandler handler, uint polltime, EventFilter filter, EventPriority priority)
            : this(url, property, argument, data, handler, polltime, filter, false, priority)
        {
        }


        public DataSubscription(string url, string property, string argument, bool data,
            EventServerHandler handler, uint polltime, bool sendError)
            : this(url, property, argument, data, handler, polltime, EventFilter.None, sendError)
        {
        }

        public DataSubscription(string url, string property, string argument, bool data,
            EventServerHandler handler, uint polltime, bool sendError, EventPriority priority)
            : this(url, property, argument, data, handler, polltime, EventFilter.None, sendError, priority)
        {
        }

        public DataSubscription(string url, string property, string argument, bool data,
            EventServerHandler handler, uint polltime, EventFilter filter, bool sendError)
            : this(url, property, argument, data, handler, polltime, filter, sendError, EventPriority.Normal)
        {
        }

        /// <summary>
        /// Passes id 0 and type Filtered to the base, so every DataSubscription has Id 0.
        /// </summary>
        public DataSubscription(string url, string property, string argument, bool data,
            EventServerHandler handler, uint polltime, EventFilter filter, bool sendError, EventPriority priority)
            : base(SubscriptionType.Filtered, 0, handler, polltime, sendError, priority)
        {
            _url = url;
            _property = property;
            _argument = argument;
            _data = data;
            _filter = filter;
        }

        #endregion Constructors

        #region Public Properties

        public string Url
        {
            get
            {
                return _url;
            }
        }

        public string Property
        {
            get
            {
                return _property;
            }
        }

        public string Argument
        {
            get
            {
                return _argument;
            }
        }

        public bool Data
        {
            get
            {
                return _data;
            }
        }

        public EventFilter Filter
        {
            get
            {
                return _filter;
            }
        }
        #endregion Public Properties

        #region Public Methods

        public override string ToString()
        {
            // Unlike the base ToString, this omits type, id, cookie and priority. Userdef is
            // argument 3 but appears first.
            string msg = string.Format("User: {3} Url: {0} Prop: '{1}' Arg: '{2}' Time: {4}", Url, Property, Argument, Userdef, Polltime);
            return msg;
        }

        #endregion Public Methods
    }
}
