/*
 * Declares the native event-handling entry points and turns their error codes into managed message
 * text. Connect hands back a client handle that most of the other calls take. The subscribe calls
 * return a cookie that is later passed to the matching unsubscribe call. WaitForEvent blocks until
 * an event or a timeout arrives, or until EndWait wakes it. Strings returned by the native side
 * are read as UTF-16 and then released through FreeString.
 */
using System;
using System.Runtime.InteropServices;
using DRAVEVIO.Robotics;

namespace DRAVEVIO.Robotics.Dcl.Internal
{
	/// <summary>
	/// This class defines all needed methods to access the RobAPI event-handling methods.
	/// All methods in this class are declared "internal" and therefore not accessible from outside.
	/// Only the methods in class EventServer are intended to be used.
	/// </summary>
	internal abstract class AdaptEvent
	{
		#region Methods

		[DllImport ("AdaptEvent.dll", CharSet=CharSet.Unicode)]
		internal extern static int Connect (
			string Url,
			uint clientID,
			ref int client);

		[DllImport ("AdaptEvent.dll")]
		internal extern static void Disconnect (
			int client);

		[DllImport ("AdaptEvent.dll", CharSet=CharSet.Unicode)]
		internal extern static int Subscribe(
			int client,
			string url,
			string property,
			string arg,
			uint polltime,
			bool bData,
			uint userdef,
			ref uint refCookie);
        
		/// <summary>
		/// This overload binds to the SubscribeEx entry point and adds an EventFilter argument.
		/// Overload resolution picks it whenever a filter is passed.
		/// </summary>
		[DllImport ("AdaptEvent.dll", EntryPoint="SubscribeEx", CharSet=CharSet.Unicode)]
		internal extern static int Subscribe (
			int client,
			string url,
			string property,
			string arg,
			uint polltime,
			bool bData,
			uint userdef,
			EventFilter filter,
			ref uint refCookie);

		[DllImport ("AdaptEvent.dll")]
		internal extern static int SubscribeNet (
			int client,
			uint polltime,
			uint userdef,
			uint id,
			ref uint refCookie);

		[DllImport ("AdaptEvent.dll")]
		internal extern static void Unsubscribe (
			int client,
			uint cookie);

		[DllImport ("AdaptEvent.dll")]
		internal extern static int SubscribeNetscan (
			int client,
			uint polltime,
			uint userdef,
			ref uint refCookie);

		[DllImport ("AdaptEvent.dll")]
		internal extern static void UnsubscribeNetscan (
			int client,
			uint cookie);
		
		/// <summary>
		/// refData receives a native string pointer that the caller must release with FreeString.
		/// The caller reads dataLen as that string's length in characters.
		/// </summary>
		[DllImport ("AdaptEvent.dll")]
		unsafe internal extern static int WaitForEvent (
			int client,
			int timeout,
			ref uint userdef,
			out IntPtr refData,
			ref int dataLen,
			ref long time,
			ref int status,
			ref uint tick);

		[DllImport ("AdaptEvent.dll")]
		internal extern static void EndWait (
			int client);

		[DllImport ("AdaptEvent.dll")]
		internal extern static void FreeString (
			IntPtr str);

		[DllImport ("AdaptEvent.dll")]
		unsafe internal extern static int GetLastErrorInfo (
			int client,
			ref IntPtr refName);

		[DllImport ("AdaptEvent.dll")]
		unsafe internal extern static int GetLastErrorInfoGeneral (
			ref IntPtr refName);

		#endregion

		#region Methods

		/// <summary>
		/// Return last error message from AdaptEvent.dll
		/// </summary>
		internal static string GetLastError (int client, int hRes)
		{
			// This is the fallback text used when the lookup fails or throws. For example, hRes -5
			// yields the return-code text with -5 in it.
			string strResult = String.Format ("RobAPI return code: {0}", hRes.ToString ());
			try
			{
				IntPtr ptr = new System.IntPtr (0);
                            
				// Only a non-negative result means ptr holds a native string. It is copied into a
				// managed string before it is freed, so these two steps must stay in this order.
				if (GetLastErrorInfo (client, ref ptr) >= 0)
				{
					strResult = Marshal.PtrToStringUni (ptr);
					FreeString (ptr);
				}
			}

			catch (Exception)
			{ // eat exception}
			}
			return strResult;
		}

		/// <summary>
		/// Return last error message from AdaptEvent.dll for non-robot/controller related objects
		/// </summary>
		internal static string GetLastErrorGeneral (int hRes)
		{
			string strResult = String.Format ("RobAPI return code: {0}", hRes.ToString ());
			try
			{
				IntPtr ptr = new System.IntPtr (0);

				// This follows the same copy-then-free order as GetLastError, but it uses the
				// lookup that needs no client handle.
				if (GetLastErrorInfoGeneral (ref ptr) >= 0)
				{
					strResult = Marshal.PtrToStringUni (ptr);
					FreeString (ptr);
				}
			}

			catch (Exception)
			{
				// eat exception
			}
			return strResult;
		}

		#endregion

		#region Constructors

		private AdaptEvent ()
		{
			// Static methods only
		}

		#endregion
	}
}
