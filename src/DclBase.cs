using System;

namespace DRAVEVIO.Robotics
{
    /// <summary>
    /// Base class of the controller connection objects: holds the connection settings shared by
    /// the whole process, and the dispose pattern of its subclasses.
    /// </summary>
    public abstract class DclBase
    {
        #region Private Fields

        private static string _controllerUrl = null;
        private static uint _clientID = 0;

        private bool _disposed = false;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Address of the controller; set by the caller before the first connection.
        /// </summary>
        public static string ControllerUrl
        {
            get
            {
                return _controllerUrl;
            }
            set
            {
                _controllerUrl = value;
            }
        }

        /// <summary>
        /// Identifies this client to the controller; set by the caller before the first connection.
        /// </summary>
        public static uint ClientID
        {
            get
            {
                return _clientID;
            }
            set
            {
                _clientID = value;
            }
        }

        #endregion Public Properties

        #region Protected Properties

        /// <summary>
        /// True once Dispose (bool) of this class has run.
        /// </summary>
        protected bool IsDisposed
        {
            get
            {
                return _disposed;
            }
        }

        #endregion Protected Properties

        #region Public Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// disposing is false when called by the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }

        #endregion Protected Methods

        #region Destructors

        ~DclBase()
        {
            Dispose(false);
        }

        #endregion Destructors
    }
}
