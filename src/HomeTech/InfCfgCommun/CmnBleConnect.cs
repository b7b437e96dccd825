/*
 * Finds, connects to and reads from devices over Bluetooth LE using the static BLEMain.
 * SearchStart attaches OnAdvsPacket and starts scanning. Advertisements that carry the expected ID
 * and project bytes become DeviceInfo entries, matched by address against CmnMain.devsFound.
 * Connect attaches the state and data handlers, which forward BLE events to the CmnMain delegates.
 * selectDevInfo must be set before Connect.
 */
using HomeTech.Global;
using System.Linq;
using System.Threading.Tasks;
using XUtils.BLE;
using XUtils.BytesAndBits;

namespace HomeTech.InfCfgCommun
{
	public class CmnBleConnect
	{
		/// <summary>
		/// Device chosen for Connect; its Address is read there, so it must be non-null first.
		/// </summary>
		public static DeviceInfo selectDevInfo = null;


		public static void Init()
		{
		}

		// Pro search devices in local system
		#region SEARCH

		public static void SearchStart()
		{
			// The handler is attached before scanning starts, so the first advertisements are not
			// missed.
			BLEMain.EventAdvsPacket = OnAdvsPacket;
			BLEMain.Scan(true);
		}

		/// <summary>
		/// Clears the connection handlers as well, so calling this while connected also stops state
		/// and data callbacks.
		/// </summary>
		public static void SearchStop()
		{
			BLEMain.Scan(false);
			BLEMain.EventAdvsPacket = null;
			BLEMain.EventDeviceState = null;
			BLEMain.EventServCharReceiveData = null;
		}

		private static void OnAdvsPacket(string address, string name, byte[] advsPacket, int pos)
		{
			// Four marker bytes from pos on must match the ID and project constants; any other
			// advertiser is ignored.
			if (advsPacket[pos + 0] != ConstsCommun.BLE_ID_FIRST) { return; }
			if (advsPacket[pos + 1] != ConstsCommun.BLE_ID_SECOND) { return; }

			if (advsPacket[pos + 2] != ConstsCommun.BLE_PROJECT_FIRST) { return; }
			if (advsPacket[pos + 3] != ConstsCommun.BLE_PROJECT_SECOND) { return; }

			// A device is identified by address only, so repeated advertisements update one entry
			// instead of creating new ones.
			DeviceInfo devInfo = CmnMain.devsFound.FirstOrDefault(item => item.Address == address);
			if (devInfo == null)
			{
				devInfo = new DeviceInfo { Name = name, Address = address };
				devInfo.FromPacket(advsPacket, pos);
				CmnMain.OnCommunNew?.Invoke(devInfo);
			}
			// Both new and known devices are counted here, so Count is the number of matching
			// advertisements seen.
			devInfo.Count++;
			devInfo.UpDate();
		}

		#endregion

		// Pro switch states for connected devices
		#region CONNECT

		public static void Connect()
		{
			BLEMain.EventDeviceState = OnDeviceState;
			BLEMain.EventServCharReceiveData = OnServCharReceiveData;
			// Handlers are attached before connecting so the first state change reaches
			// OnDeviceState.
			BLEMain.Connect(selectDevInfo.Address, ConstsCommun.devBLE);
		}

		public static void DisConnect()
		{
			BLEMain.DisConnect();
			BLEMain.EventDeviceState = null;
			BLEMain.EventServCharReceiveData = null;
		}

		/// <summary>
		/// Maps three BLE states to communication states; every other state is dropped.
		/// </summary>
		public static async void OnDeviceState(BLEConsts.EnState state)
		{
			if (state == BLEConsts.EnState.Connected)
			{ CmnMain.OnCommunState?.Invoke(ConstsCommun.EnCommunState.Connect); }
			if (state == BLEConsts.EnState.Disconnected)
			{ CmnMain.OnCommunState?.Invoke(ConstsCommun.EnCommunState.DisConnect); }
			if (state == BLEConsts.EnState.ServsCharsDiscovered)
			{ CmnMain.OnCommunState?.Invoke(ConstsCommun.EnCommunState.DevReady); }
		}

		#endregion

		// For read data from connected device
		#region DATA

		public static async Task<bool> SendRequestToData(ConstsCommun.EnCommunData type)
		{
			byte[] data = new byte[] { 65 };
			return await BLEMain.WriteData(ConstsCommun.BleServsNames.Main, ConstsCommun.BleCharsNames.Data, data);
		}

		public static void OnServCharReceiveData(string servName, string charName, byte[] data)
		{
			// Every notification is forwarded as InfoItems, whatever service or characteristic it
			// came from.
			CmnMain.OnCommunData?.Invoke(ConstsCommun.EnCommunData.InfoItems, data);
		}

		public static async Task<byte[]> ReadData(ConstsCommun.EnCommunData type)
		{
			return await BLEMain.ReadData(ConstsCommun.BleServsNames.Main, ConstsCommun.BleCharsNames.Info);
		}

		#endregion
	}


	public class DeviceInfo : DevInfoBase
	{
		public string SerNum
		{ get; set; }


		public override string[] Values
		{
			get
			{
				values.Clear();
				values.Add(Name + " / " + Address + " [" + Count.ToString() + "]");
				values.Add("SerNum: " + SerNum);
				return values.ToArray();
			}
		}

		public override void FromPacket(byte[] data, int pos)
		{
			// Serial number is bytes pos+5 and pos+6 as two-digit hex, e.g. 0x1A, 0x03 gives
			// "1A03".
			SerNum = data[pos + 5].ToString("X2") + data[pos + 6].ToString("X2");
		}
	}
}
