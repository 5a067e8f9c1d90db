using System;
using System.Runtime.InteropServices;
using DRAVEVIO.Robotics.Exceptions;

namespace DRAVEVIO.Robotics
{
    /// <summary>
    /// Reports errors: GenerateException throws, HandleException only traces.
    /// </summary>
    internal static class ExceptionHelp
    {
        #region Public Methods

        /// <summary>
        /// Throws an exception naming sender and method, with e as its inner exception.
        /// </summary>
        public static void GenerateException(object sender, string method, Exception e)
        {
            throw new Exception(Describe(sender, method, e.Message), e);
        }

        public static void GenerateException(object sender, string method, string message)
        {
            throw new Exception(Describe(sender, method, message));
        }

        /// <summary>
        /// Throws an exception whose ErrorCode is code, unless code is one of the warnings (which
        /// may be null): a warning is only traced.
        /// </summary>
        public static void GenerateException(object sender, string method, ReturnCodeRobAPI code, ReturnCodeRobAPI[] warnings, string message)
        {
            if (warnings != null && Array.IndexOf(warnings, code) >= 0)
            {
                NetTrace.Write("[Dcl] Warning {0}\n", Describe(sender, method, message));
                return;
            }
            throw new ExternalException(Describe(sender, method, message), (int)code);
        }

        /// <summary>
        /// Traces the exception and returns, so a loop that catches it can go on.
        /// </summary>
        public static void HandleException(object sender, string method, Exception e)
        {
            NetTrace.Write("[Dcl] Exception {0}\n", Describe(sender, method, e.ToString()));
        }

        #endregion Public Methods

        #region Private Methods

        private static string Describe(object sender, string method, string message)
        {
            return string.Format("{0}.{1}: {2}", sender, method, message);
        }

        #endregion Private Methods
    }
}
