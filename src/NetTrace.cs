using System.Diagnostics;

namespace DRAVEVIO.Robotics
{
    /// <summary>
    /// Writes the library's trace output to System.Diagnostics.Trace.
    /// </summary>
    internal static class NetTrace
    {
        /// <summary>
        /// Formats only when args are given, so an already formatted string is written as it is.
        /// </summary>
        public static void Write(string format, params object[] args)
        {
            Trace.Write(args != null && args.Length > 0 ? string.Format(format, args) : format);
        }
    }
}
