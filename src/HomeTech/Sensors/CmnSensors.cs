/*
 * Holds the home devices and their sensors, loaded from text files, and updates them from received
 * binary packets. PacketQueue takes raw packets from a receiving thread into reused 100-byte
 * buffers. FromQueue later hands them, under both locks, to SensorsData.DataReceived. That method
 * matches the serial number to a device, then either decodes sensor values in order (type 1) or
 * sets sensor names and units (type 2). HomeDevice raises property change notifications so a bound
 * view can show the packet, times and sensor values.
 */
using HomeTech.Global;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using XUtils.BytesAndBits;
using System.Collections.ObjectModel;
using System.IO;

namespace HomeTech.Sensors
{
	/// <summary>
	/// One device with its ordered sensor list; packet values are assigned to Sensors by position.
	/// </summary>
	public class HomeDevice : INotifyPropertyChanged
	{
		public byte[] SerNum
		{ get; set; }

		public string Name
		{ get; set; }

		public List<HomeSensor> Sensors
		{ get; set; } = new List<HomeSensor>();

		public DateTime TimeLastUpdate
		{ get; set; }

		public DateTime TimeLost
		{ get; set; }

		public string Header
		{ get { return "Name: " + Name + " / SerNum: " + SerNum.BytesToString(); } }

		public string Time
		{ get { return "Time(s) Update: " + TimeLastUpdate.ToString(ConstsOthers.DateTimeFormat) 
						   + " / "        + "Lost: "        + TimeLost.ToString(ConstsOthers.TimeSpanFormat); } }
		
		string packet;
		public string Packet 
		{ get { return packet;}
		  	set { packet = value; OnPropertyChanged("Packet");} }

		List<string> valuesAsStr = new List<string>();
		public string[] Values
		{ get
		  {
				valuesAsStr.Clear();
				// All is used as a loop whose lambda always returns true, so every sensor is
				// visited.
				Sensors.All(item=> { valuesAsStr.Add(item.ToString()); return true;});
				return valuesAsStr.ToArray();
		  } }

		/// <summary>
		/// Writes the field instead of the property, so no "Packet" notification fires until
		/// UpdateTestGUI raises all three.
		/// </summary>
		public void Reset()
		{
			packet = string.Empty;
			foreach (var item in Sensors)
			{
				item.Reset();
			}
			UpdateTestGUI();
		}

		public void UpdateTestGUI()
		{
			OnPropertyChanged("Time");
			OnPropertyChanged("Packet");
			OnPropertyChanged("Values");
		}

		//
		//	INotifyPropertyChanged
		//
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	public class HomeSensor
	{
		public enum EnDataType
		{ None, Bool, Integer, Double, Bytes, String, DateTime, Err }
		public EnDataType DataType = EnDataType.None;

		[Flags]
		public enum EnFlags
		{ NONE = 0, IN = 1, OUT = 2, EVENT = 4 }
		public EnFlags flags = EnFlags.NONE;

		public string Name
		{ get; set; }

		public string Units
		{ get; set; }

		public DateTime TimeLastUpdate
		{ get; set; }

		public DateTime TimeLastChange
		{ get; set; }

		public object Value
		{ get; set; }

		public object ValueNew
		{ get; set; }

		/// <summary>
		/// Bytes values are shown by BitConverter as hyphenated hex, e.g. "01-A2"; a null Value
		/// shows "---" outside the Bytes case.
		/// </summary>
		private string ValueAsString()
		{
			switch (DataType)
			{
				case EnDataType.None:
					return "---";
				case EnDataType.Bytes:
					var bytes = Value as byte[];
					return BitConverter.ToString(bytes);
				default: 
					return Value == null ? "---" : Value.ToString();
			}
		}

		public override string ToString()
		{
			return "Name: " + Name 
				 + (string.IsNullOrWhiteSpace(Units) ? "" : " " + Units)
				 + " / Value: " + ValueAsString() + " (" + DataType.ToString() + ")"
				 + " / Changed: " + (TimeLastChange.ToString(ConstsOthers.DateTimeFormat))
				 + " / Update: " + (TimeLastUpdate.ToString(ConstsOthers.DateTimeFormat));
		}

		public DelNewValue OnNewValue = null;
		public delegate void DelNewValue(HomeSensor sensor);

		public void Reset()
		{
		}
	}


	/// <summary>
	/// Hands packets from the receiver to the decoder; recycled buffers go back to tempQueue so
	/// allocation only happens when none is free.
	/// </summary>
	public class PacketQueue
	{
		static Queue<byte[]> inQueue = new Queue<byte[]>();
		static Queue<byte[]> tempQueue = new Queue<byte[]>();
		static object lockQueue = new object();


		public static void Init()
		{
		}

		/// <summary>
		/// count must fit into a 100-byte buffer, otherwise Array.Copy throws; a new buffer is only
		/// made when tempQueue is empty.
		/// </summary>
		public static void ToQueue(byte[] data, int pos, int count)
		{
			lock (lockQueue)
			{
				byte[] buffer = null;
				if (tempQueue.Count == 0)
				{ buffer = new byte[100]; }
				else
				{ buffer = tempQueue.Dequeue(); }
				Array.Copy(data, pos, buffer, 0, count);
				inQueue.Enqueue(buffer);
			}
		}

		public static void FromQueue()
		{
			// Handles at most 10 packets per call, so one call cannot block for long while packets
			// keep arriving.
			for (int packetsLeft = 10; packetsLeft > 0 && inQueue.Count > 0; packetsLeft--)
			{
				lock (lockQueue)
				{
					byte[] buffer = null;
					if (inQueue.Count > 0)
					{ buffer = inQueue.Dequeue(); }
					// Lock order is queue then sensor data; other code taking both locks must use
					// the same order.
					lock (SensorsData.lockSensorsData)
					{
						SensorsData.DataReceived(buffer, 0);
					}
					// Zeroing the buffer before reuse keeps bytes from a longer earlier packet out
					// of the next one.
					Array.Clear(buffer, 0, buffer.Length);
					tempQueue.Enqueue(buffer);
				}
			}
		}
	}


	public class ConstsSensors
	{
		public enum EnSensorDataType : byte
		{
			None = 0,

			Bool = 1,
			Percent = 2,
			BoolInterrupt = 3,

			Battery = 15,

			UInt8 = 16,
			Int8 = 17,
			Int8p2 = 18,

			UInt16 = 20,
			Int16 = 21,
			Int16p2 = 22,

			UInt32 = 24,
			Int32 = 25,
			Int32p2 = 26,

			UInt64 = 28,
			Int64 = 29,
			Int64p2 = 30,

			Bytes10 = 48,
			BytesX = 49,

			String10 = 56,
			StringX = 57,

			End = 0xFF,
		};
	}


	/// <summary>
	/// Static device store: devices is searched when packets arrive and devicesOC holds the same
	/// objects for binding.
	/// </summary>
	public class SensorsData
	{
		public static object lockSensorsData = new object();
		public static List<HomeDevice> devices = new List<HomeDevice>();
		public static ObservableCollection<HomeDevice> devicesOC = new ObservableCollection<HomeDevice>();


		/// <summary>
		/// Each non-"!" line reads "serial;deviceName;sensor", and sensor reads
		/// "name#FLAGS&amp;Type&amp;value" where only the name is required. Both lists are cleared
		/// first, so a reload replaces them.
		/// </summary>
		public static void LoadSensorsFiles(string path)
		{
			devices.Clear();
			devicesOC.Clear();
			var files = Directory.GetFiles(path);
			foreach (var filePath in files)
			{
				if (Path.GetFileNameWithoutExtension(filePath).StartsWith("!"))
				{ continue; }

				var lines = File.ReadAllLines(filePath);
				foreach (var line in lines)
				{
					if (line.StartsWith("!"))
					{ continue; }
					var partsDevice = line.Split(';');
					// Devices are merged by name, so lines with the same name add sensors to one
					// device and only the first line's serial is kept.
					var device = devices.Find(item => item.Name == partsDevice[1]);
					if (device == null)
					{
						device = new HomeDevice()
						{
							SerNum = partsDevice[0].StringToBytes(),
							Name = partsDevice[1],
						};
						devices.Add(device);
						devicesOC.Add(device);
					}

					var partsSensor = partsDevice[2].Split('&');

					var partsProp = partsSensor[0].Split('#');
					HomeSensor sensor = new HomeSensor { Name = partsProp[0] };
					if (partsProp.Length > 1)
					{
						// Flags parse by enum name, e.g. "IN, EVENT"; text that does not parse
						// gives NONE.
						if (!Enum.TryParse(partsProp[1], out sensor.flags))
						{ sensor.flags = HomeSensor.EnFlags.NONE; }
					}
					if (partsSensor.Length > 1)
					{
						SensorDataCreate(sensor, partsSensor);
					}

					device.Sensors.Add(sensor);
				}
			}
			foreach (var device in devicesOC)
			{
				device.UpdateTestGUI();
			}
		}

		/// <summary>
		/// Sets the starting value from parts[2] when present, otherwise a type default; Parse
		/// calls throw on a malformed value.
		/// </summary>
		private static void SensorDataCreate(HomeSensor sensor, string[] parts)
		{
			sensor.DataType = HomeSensor.EnDataType.None;
			// An unknown type name becomes Err, which gets no value.
			if (!Enum.TryParse(parts[1], out sensor.DataType))
			{ sensor.DataType = HomeSensor.EnDataType.Err; }
			switch (sensor.DataType)
			{
				case HomeSensor.EnDataType.Bool:
					// A Bool with no value part starts as true; "false" as the value gives false.
					sensor.Value = (parts.Length == 2 || Boolean.Parse(parts[2]));
					break;
				case HomeSensor.EnDataType.Integer:
					sensor.Value = (parts.Length == 2 ? 0 : Int32.Parse(parts[2]));
					break;
				case HomeSensor.EnDataType.Double:
					sensor.Value = (parts.Length == 2 ? 0d : Double.Parse(parts[2]));
					break;
				case HomeSensor.EnDataType.Bytes:
					sensor.Value = (parts.Length == 2 ? new byte[0] : parts[2].StringToBytes());
					break;
				case HomeSensor.EnDataType.String:
					sensor.Value = (parts.Length == 2 ? string.Empty : parts[2]);
					break;
				case HomeSensor.EnDataType.DateTime:
					// Not decode from data - only set actual date
					sensor.Value = DateTime.Now;
					break;
				default:
					break;
			}
		}

		//
		//	SensorDataReceived
		//
		public static void DataReceived(byte[] paket, int pos)
		{
			//
			//	Find one of valid devices from received sernum
			//
			var device = devices.Find(deviceIn =>
				{
					// The serial number is compared from pos+2 on; Fits keeps a short packet from
					// being read past its end.
					if (!Fits(paket, pos + 2, deviceIn.SerNum.Length))
					{ return false;}
					for(int i=0; i<deviceIn.SerNum.Length; i++)
					{
						if (deviceIn.SerNum[i] != paket[pos + 2 + i])
						{ return false;}
					}
					return true;
				});
			if (device == null)
			{ return; }

			// The byte at pos is taken as the packet length, so with pos 0 and a length byte of
			// 12, 13 bytes are shown.
			device.Packet = BitConverter.ToString(paket, pos, Math.Min(pos+paket[pos]+1, paket.Length - pos));
			device.TimeLastUpdate = DateTime.Now;

			// The byte at index 1 chooses the record: 1 holds values, 2 holds sensor names and
			// units, and others only update the time.
			if (paket[1] == 1)
			{
				pos += 4;
				int sensorIndex = 0;
				// Decoding stops at the length byte or the buffer end, whichever is smaller.
				int len = Math.Min(paket[0], paket.Length);
				// Values go to sensors in list order and stop at the End byte, at the limit, or
				// when every sensor has one.
				while (pos < len && paket[pos] != (byte)ConstsSensors.EnSensorDataType.End && sensorIndex < device.Sensors.Count)
				{
					// ORed into the static flag, so it stays true once any EVENT sensor decodes
					// until other code clears it.
					eventYes |= SensorSetData(device.Sensors[sensorIndex], paket, ref pos);
					sensorIndex++;
				}
			}
			else if (paket[1] == 2)
			{
				StringBuilder build = new StringBuilder();
				pos += 4;
				int sensorIndex = 0;
				int len = Math.Min(paket[0], paket.Length);
				while (pos < len && paket[pos] != 0xFF && sensorIndex < device.Sensors.Count)
				{
					build.Clear();
					// A name runs until a byte equal to 1; each byte becomes one char.
					while (pos < paket.Length && paket[pos] != 1)
					{ build.Append((char)paket[pos++]); }
					device.Sensors[sensorIndex].Name = build.ToString();
					// Needs the separator, flag and unit bytes; if fewer remain, later sensors
					// keep their names.
					if (!Fits(paket, pos, 3))
					{ break; }
					// Skips the byte 1 that ends the name.
					pos++;
					byte flag = paket[pos++];
					byte unit = paket[pos++];

					// Unit codes 0 to 5 map to labels; any other code clears the label.
					switch (unit)
					{
						case 0:
							device.Sensors[sensorIndex].Units = "[-]";
							break;
						case 1:
							device.Sensors[sensorIndex].Units = "[°C]";
							break;
						case 2:
							device.Sensors[sensorIndex].Units = "[%]";
							break;
						case 3:
							device.Sensors[sensorIndex].Units = "[Kg]";
							break;
						case 4:
							device.Sensors[sensorIndex].Units = "[V]";
							break;
						case 5:
							device.Sensors[sensorIndex].Units = "[ppm]";
							break;
						default:
							device.Sensors[sensorIndex].Units = "";
							break;
					}

					sensorIndex++;
				}
			}
			else
			{ }
			device.UpdateTestGUI();
		}

		/// <summary>
		/// Decodes one typed value from pos, moves pos past it and returns true only for an
		/// EVENT-flagged sensor. If data runs out, pos is set to the packet length so the caller's
		/// loop ends.
		/// </summary>
		public static bool SensorSetData(HomeSensor sensor, byte[] paket, ref int pos)
		{
			bool eventFull = false;
			if (!Fits(paket, pos, 1))
			{
				pos = paket.Length;
				return (false);
			}
			// A None type byte uses one byte and leaves the sensor untouched.
			if (paket[pos] == (byte)ConstsSensors.EnSensorDataType.None)
			{
				pos = pos + 1;
				return (false);
			}

			ConstsSensors.EnSensorDataType type;
			type = (ConstsSensors.EnSensorDataType)paket[pos];
			pos = pos + 1;
			// Bytes needed after the type byte; types not listed need 0, so only their type byte
			// is used.
			int needed;
			switch (type)
			{
				case ConstsSensors.EnSensorDataType.Bool:
				case ConstsSensors.EnSensorDataType.BoolInterrupt:
				case ConstsSensors.EnSensorDataType.Percent:
				case ConstsSensors.EnSensorDataType.UInt8:
					needed = 1;
					break;
				case ConstsSensors.EnSensorDataType.UInt16:
				case ConstsSensors.EnSensorDataType.Int16p2:
					needed = 2;
					break;
				case ConstsSensors.EnSensorDataType.Bytes10:
					needed = 10;
					break;
				case ConstsSensors.EnSensorDataType.BytesX:
				case ConstsSensors.EnSensorDataType.StringX:
					// Length-prefixed types need the length byte plus that many bytes: StringX
					// with length 3 takes 4 bytes after the type.
					needed = Fits(paket, pos, 1) ? paket[pos] + 1 : 1;
					break;
				default:
					needed = 0;
					break;
			}
			if (!Fits(paket, pos, needed))
			{
				pos = paket.Length;
				return (false);
			}
			switch (type)
			{
				case ConstsSensors.EnSensorDataType.Bool:
				case ConstsSensors.EnSensorDataType.BoolInterrupt:
					{
						if (sensor.flags.HasFlag(HomeSensor.EnFlags.EVENT))
						{ eventFull = true; }
						sensor.DataType = HomeSensor.EnDataType.Bool;
						// Any non-zero byte is true.
						sensor.ValueNew = (paket[pos] == 0 ? false : true);
						sensor.Value = sensor.ValueNew;
						sensor.TimeLastChange = DateTime.Now;
						pos = pos + 1;
						break;
					}

				case ConstsSensors.EnSensorDataType.Percent:
				case ConstsSensors.EnSensorDataType.UInt8:
				case ConstsSensors.EnSensorDataType.UInt16:
					{
						if (sensor.flags.HasFlag(HomeSensor.EnFlags.EVENT))
						{ eventFull = true; }
						sensor.DataType = HomeSensor.EnDataType.Integer;
						if (type == ConstsSensors.EnSensorDataType.UInt8)
						{
							sensor.ValueNew = (int)paket[pos];
							pos = pos + 1;
						}
						if (type == ConstsSensors.EnSensorDataType.Percent)
						{
							sensor.ValueNew = (int)paket[pos];
							pos = pos + 1;
						}
						if (type == ConstsSensors.EnSensorDataType.UInt16)
						{
							// Big-endian: 0x01, 0x2C gives 1*256+44 = 300.
							sensor.ValueNew = paket[pos] * 256 + paket[pos + 1];
							pos = pos + 2;
						}
						sensor.Value = sensor.ValueNew;
						sensor.TimeLastChange = DateTime.Now;
						break;
					}

				case ConstsSensors.EnSensorDataType.Bytes10:
					{
						if (sensor.flags.HasFlag(HomeSensor.EnFlags.EVENT))
						{ eventFull = true; }
						sensor.DataType = HomeSensor.EnDataType.Bytes;
						// Byte values reuse their arrays and set TimeLastChange only when the
						// content differs, whereas Bool and integer values set it on every update.
						if (sensor.ValueNew == null)
						{ sensor.ValueNew = new byte[10]; }
						Array.Copy(paket, pos, (byte[])sensor.ValueNew, 0, 10);
						if (sensor.Value == null || ((byte[])sensor.Value).Length < 10)
						{ sensor.Value = new byte[10]; }
						if (!((byte[])sensor.ValueNew).SequenceEqual((byte[])sensor.Value))
						{
							Array.Copy((byte[])sensor.ValueNew, 0, (byte[])sensor.Value, 0, 10);
							sensor.TimeLastChange = DateTime.Now;
						}
						pos = pos + 10;
						break;
					}

				case ConstsSensors.EnSensorDataType.BytesX:
					{
						if (sensor.flags.HasFlag(HomeSensor.EnFlags.EVENT))
						{ eventFull = true; }
						sensor.DataType = HomeSensor.EnDataType.Bytes;
						var len = paket[pos];
						if (sensor.ValueNew == null || ((byte[])sensor.ValueNew).Length != len)
						{ sensor.ValueNew = new byte[len]; }
						Array.Copy(paket, pos + 1, (byte[])sensor.ValueNew, 0, len);
						if (sensor.Value == null || ((byte[])sensor.Value).Length != len)
						{ sensor.Value = new byte[len]; }
						if (!((byte[])sensor.ValueNew).SequenceEqual((byte[])sensor.Value))
						{
							Array.Copy((byte[])sensor.ValueNew, 0, (byte[])sensor.Value, 0, len);
							sensor.TimeLastChange = DateTime.Now;
						}
						pos = pos + (len + 1);
						break;
					}

				case ConstsSensors.EnSensorDataType.StringX:
					{
						if (sensor.flags.HasFlag(HomeSensor.EnFlags.EVENT))
						{ eventFull = true; }
						sensor.DataType = HomeSensor.EnDataType.String;
						if (sensor.ValueNew == null)
						{ sensor.ValueNew = ""; }
						var len = paket[pos];
						var valueBA = new byte[len];
						Array.Copy(paket, pos + 1, valueBA, 0, len);
						// The text is decoded with the platform's default encoding.
						sensor.ValueNew = Encoding.Default.GetString(valueBA);
						if (sensor.Value == null)
						{ sensor.Value = ""; }
						if ((string)sensor.ValueNew != (string)sensor.Value)
						{
							sensor.Value = sensor.ValueNew;
							sensor.TimeLastChange = DateTime.Now;
						}
						pos = pos + (len + 1);
						break;
					}

				case ConstsSensors.EnSensorDataType.Int16p2:
					{
						if (sensor.flags.HasFlag(HomeSensor.EnFlags.EVENT))
						{ eventFull = true; }
						sensor.DataType = HomeSensor.EnDataType.Double;
						// Big-endian hundredths: 0x09, 0xC4 gives 2500, stored as 25.0.
						int hundredths = paket[pos] * 256 + paket[pos+1];
						pos = pos + 2;
						sensor.ValueNew = hundredths / 100d;
						sensor.Value = sensor.ValueNew;
						sensor.TimeLastChange = DateTime.Now;
						break;
					}

				// Other not implemented data (sensor type not supported)
				default:
					break;
			}
			// Set for every type that fit, including ones with no decoder here.
			sensor.TimeLastUpdate = DateTime.Now;
			return eventFull;
		}

		/// <summary>
		/// Formats a value as text: Double with US culture, Bytes through BytesToString, and null
		/// for String, None or Err.
		/// </summary>
		public static string SensorGetData(HomeSensor sensor)
		{
			switch (sensor.DataType)
			{
				case HomeSensor.EnDataType.Bool:
					return ((bool)sensor.Value == false ? "FALSE" : "TRUE");
				case HomeSensor.EnDataType.Double:
					return ((double)sensor.Value).ToString(ConstsOthers.CultureInfoUS);
				case HomeSensor.EnDataType.Integer:
					return ((int)sensor.Value).ToString();
				case HomeSensor.EnDataType.Bytes:
					return ((byte[])sensor.Value).BytesToString();
				case HomeSensor.EnDataType.DateTime:
					// Seconds since 2000-01-01 00:00, e.g. 00:01:00 that day gives "60".
					return (((DateTime)sensor.Value - new DateTime(2000, 1, 1, 0, 0, 0)).TotalSeconds).ToString(ConstsOthers.CultureInfoUS);
			}
			return null;
		}

		public static void Reset()
		{
			foreach (var item in devicesOC)
			{ item.Reset(); }
		}

		/// <summary>
		/// Set by DataReceived when any EVENT-flagged sensor decodes a value.
		/// </summary>
		public static bool eventYes = false;

		/// <summary>
		/// True only when count bytes from pos are all inside the array; negative pos or count
		/// gives false.
		/// </summary>
		private static bool Fits(byte[] paket, int pos, int count)
		{
			return pos >= 0 && count >= 0 && pos + count <= paket.Length;
		}
	}
}
