/*
 * Gives the application one static entry point for device communication, passing search, connect
 * and data calls on to CmnBleConnect. The transport reports back through the static OnCommunNew,
 * OnCommunState and OnCommunData delegates, and devsFound holds the discovered devices.
 */
using HomeTech.Global;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace HomeTech.InfCfgCommun
{
	public class CmnMain
	{
		/// <summary>
		/// Shared list searched by CmnBleConnect when advertisements arrive; entries are matched by
		/// Address.
		/// </summary>
		public static ObservableCollection<DeviceInfo> devsFound = new ObservableCollection<DeviceInfo>();


		// Pro search devices in local system
		#region SEARCH

		public static void SearchStart()
		{
			CmnBleConnect.SearchStart();
		}

		public static void SearchStop()
		{
			CmnBleConnect.SearchStop();
		}

		#endregion

		// Pro switch states for connected devices
		#region CONNECT

		public static void Connect()
		{
			CmnBleConnect.Connect();
		}

		public static void DisConnect()
		{
			CmnBleConnect.DisConnect();
		}

		#endregion

		// For read data from connected device
		#region DATA

		public static DelCommunNew OnCommunNew = null;
		/// <summary>
		/// Callbacks raised from BLE events; each is null-checked before use, so leaving one unset
		/// just drops those events.
		/// </summary>
		public static DelCommunState OnCommunState = null;
		public static DelCommunData OnCommunData = null;
		public delegate void DelCommunNew(DeviceInfo devInfo);
		public delegate void DelCommunState(ConstsCommun.EnCommunState state);
		public delegate void DelCommunData(ConstsCommun.EnCommunData type, byte[] data);

		public static async Task<bool> SendRequestToData(ConstsCommun.EnCommunData type)
		{ return await CmnBleConnect.SendRequestToData(type); }

		public static async Task<byte[]> ReadData(ConstsCommun.EnCommunData type)
		{ return await CmnBleConnect.ReadData(type); }

		#endregion
	}
}
