/*
 * Carries a device state sync request for version-20 layouts, extending the base request with the
 * workspace name and the current touch, encoder and wheel page names.
 */
using System.Runtime.CompilerServices;

namespace EvteFen
{
	public class DeviceState20SyncRequestEventArgs : DeviceStateSyncRequestEventArgs
	{
		/// <summary>
		/// The first five arguments go to the base class; the four names are stored as given, null
		/// included, and exposed through read-only properties.
		/// </summary>
		public DeviceState20SyncRequestEventArgs(string requestType, DeviceType deviceType, string applicationName, string profileName, string modeName, string workspaceName, string touchPageName, string encoderPageName, string wheelPageName) : base(requestType, deviceType, applicationName, profileName, modeName)
		{
			this._workspaceName = workspaceName;
			this._touchPageName = touchPageName;
			this._encoderPageName = encoderPageName;
			this._wheelPageName = wheelPageName;
		}

		public string WorkspaceName
		{
			get
			{
				return this._workspaceName;
			}
		}

		public string TouchPageName
		{
			get
			{
				return this._touchPageName;
			}
		}

		public string EncoderPageName
		{
			get
			{
				return this._encoderPageName;
			}
		}

		public string WheelPageName
		{
			get
			{
				return this._wheelPageName;
			}
		}

		private readonly string _workspaceName;

		private readonly string _touchPageName;

		private readonly string _encoderPageName;

		private readonly string _wheelPageName;
	}
}
