using System;
using DRAVEVIO.Robotics;
using DRAVEVIO.Robotics.Exceptions;

namespace DRAVEVIO.Robotics.Dcl.Internal
{
	/// <summary>
	/// The EventServerMsg class contains a events sent from the controller.
	/// </summary>
	public class EventServerMsg : FPBase
	{
		#region Fields

		/// <summary>
		/// Fields are set once in the constructors; only Url changes later, when the dispatcher
		/// copies in the data subscription's Url.
		/// </summary>
		string _data;
		DateTime _time;
		string _url;
		int _status;
		uint _tick;
		#endregion

		#region Properties

		/// <summary>
		/// Timestamp of the event as DateTime.
		/// </summary>
		public DateTime Time
		{
			get
			{
				return this._time;
			}
		}

		/// <summary>
		/// The RAPI sequence number regarding the origin of the event message
		/// </summary>
		public uint Tick
		{
			get
			{
				return this._tick;
			}
		}

		/// <summary>
		/// An Url identifying the data objects involved in the event message
		/// </summary>
		public string Url
		{
			get
			{
				return this._url;
			}
			// Set after construction because the listener builds the message before it knows which
			// subscription the event belongs to.
			set
			{
				this._url = value;
			}
		}

		/// <summary>
		/// Extra info regarding the data objects specified in Url
		/// </summary>
		public string Data
		{
			get
			{
				return this._data;
			}
		}

		/// <summary>
		/// The RobAPI status code from the origin (BaseObject) of the
		/// event message.
		/// </summary>
		public int Status
		{
			get
			{
				return this._status;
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
				// Status is printed in hex because RobAPI codes are HRESULT-style values; a
				// negative status shows as its 32-bit two's complement.
				strResult = String.Format ("Status: 0x{0:x} Url: {1} Data: '{2}'", this.Status, this.Url, this.Data);

			}
			catch (Exception eX)
			{
				// GenerateException is called here, so a formatting failure is reported there and
				// not by a null result.
				ExceptionHelp.GenerateException (this, "ToString", eX);
			}

			return strResult;
		}

		#endregion

		#region Constructors and Destructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="time">Timestamp of t event</param>
		/// <param name="tick">RAPI sequence nr.</param>
		/// <param name="data">Extra info.</param>
		/// <param name="status">RAPI status.</param>
		public EventServerMsg (DateTime time, uint tick, string data, int status)
		{

			// Url stays null with this constructor until Dispatch fills it for a data
			// subscription.
			this._status = status;
			this._data = data;
			this._time = time;
			this._tick = tick;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="time">Timestamp of the event</param>
		/// <param name="tick">RAPI sequence nr.</param>
		/// <param name="data">Extra info.</param>
		/// <param name="status">RAPI status.</param>
		/// <param name="srcUrl">RAPI url.</param>
		public EventServerMsg (DateTime time, uint tick, string data, int status, string srcUrl) : this (time, tick, data, status)
		{
			this._url = srcUrl;
		}

		#endregion
	}
}
