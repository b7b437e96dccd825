// Stand-in for the Windows Bluetooth LE API and for a BLE device in range, for machines without
// Windows' Bluetooth stack. The net10.0 build of HomeTech compiles XUtils/BLE/BLEMain.cs against it.
// It holds only the types and members that BLEMain.cs uses; every value comes from the device's
// side, StandInPeripheral, and every event is raised at once on the caller's thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Security.Cryptography { }

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class BytesBuffer : IBuffer
    {
        internal byte[] Bytes;
        public uint Length => (uint)Bytes.Length;
    }

    public class DataReader : IDisposable
    {
        byte[] bytes;
        int pos = 0;

        /// <summary>
        /// Only a buffer made by AsBuffer in this stub works here; any other IBuffer fails the
        /// cast, while Windows reads any IBuffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) => new DataReader { bytes = ((BytesBuffer)buffer).Bytes };

        public uint UnconsumedBufferLength => (uint)(bytes.Length - pos);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, pos, value, 0, value.Length);
            pos += value.Length;
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new BytesBuffer { Bytes = source };
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// The BLE device in range: what it advertises and the GATT services it serves.
    /// </summary>
    public class StandInPeripheral
    {
        public static List<StandInPeripheral> InRange = new List<StandInPeripheral>();

        public ulong Address;
        public string LocalName = string.Empty;
        public byte[] ManufacturerData = new byte[0];
        public List<GattDeviceService> Services = new List<GattDeviceService>();

        /// <summary>
        /// Every started watcher receives one advertisement with one manufacturer data section.
        /// </summary>
        public void Advertise()
        {
            foreach (var watcher in BluetoothLEAdvertisementWatcher.started.ToList())
            {
                var section = new BluetoothLEAdvertisementDataSection { DataType = 0xFF, Data = ManufacturerData.ToArray().AsBuffer() };
                var advertisement = new BluetoothLEAdvertisement { LocalName = LocalName, DataSections = new List<BluetoothLEAdvertisementDataSection> { section } };
                watcher.OnReceived(new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = Address, Advertisement = advertisement });
            }
        }
    }

    public class BluetoothLEDevice : IDisposable
    {
        StandInPeripheral peripheral;

        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Disconnected;
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var peripheral = StandInPeripheral.InRange.FirstOrDefault(item => item.Address == bluetoothAddress);
            return Task.FromResult(peripheral == null ? null : new BluetoothLEDevice { peripheral = peripheral });
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            foreach (var service in peripheral.Services)
            { service.Session.SessionStatus = GattSessionStatus.Active; }
            SetStatus(BluetoothConnectionStatus.Connected);
            return Task.FromResult(new GattDeviceServicesResult { Status = GattCommunicationStatus.Success, Services = peripheral.Services });
        }

        public void Dispose()
        {
            SetStatus(BluetoothConnectionStatus.Disconnected);
        }

        void SetStatus(BluetoothConnectionStatus status)
        {
            ConnectionStatus = status;
            ConnectionStatusChanged?.Invoke(this, null);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive,
        Active
    }

    public class BluetoothLEAdvertisementDataSection
    {
        public byte DataType { get; set; }
        public IBuffer Data { get; set; }
    }

    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; }
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; set; }
        public BluetoothLEAdvertisement Advertisement { get; set; }
    }

    public class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
    }

    public class BluetoothLEAdvertisementWatcher
    {
        internal static List<BluetoothLEAdvertisementWatcher> started = new List<BluetoothLEAdvertisementWatcher>();

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            if (!started.Contains(this))
            { started.Add(this); }
        }

        public void Stop()
        {
            started.Remove(this);
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
        }

        internal void OnReceived(BluetoothLEAdvertisementReceivedEventArgs args)
        {
            Received?.Invoke(this, args);
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        /// <summary>
        /// Success is the only member, and every result in this stub carries it; the Windows enum
        /// also has Unreachable, ProtocolError and AccessDenied, which real devices can return.
        /// </summary>
        Success
    }

    public enum GattSessionStatus
    {
        Closed,
        Active
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0,
        Read = 2,
        Write = 8,
        Notify = 16
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify
    }

    public class GattSession : IDisposable
    {
        public GattSessionStatus SessionStatus { get; internal set; } = GattSessionStatus.Closed;

        public void Dispose()
        {
            SessionStatus = GattSessionStatus.Closed;
        }
    }

    public class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; set; }
        public IReadOnlyList<GattDeviceService> Services { get; set; }
    }

    public class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; set; }
    }

    public class GattReadResult
    {
        public GattCommunicationStatus Status { get; set; }
        public IBuffer Value { get; set; }
    }

    public class GattWriteResult
    {
        public GattCommunicationStatus Status { get; set; }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; set; }
    }

    public class GattDeviceService : IDisposable
    {
        readonly List<GattCharacteristic> characteristics;

        public Guid Uuid { get; }
        public GattSession Session { get; } = new GattSession();

        /// <summary>
        /// Windows gives this class and GattCharacteristic no public constructor; here tests build
        /// the device's services directly.
        /// </summary>
        public GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            this.characteristics = characteristics.ToList();
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return Task.FromResult(new GattCharacteristicsResult { Status = GattCommunicationStatus.Success, Characteristics = characteristics });
        }

        public void Dispose()
        {
            Session.Dispose();
        }
    }

    public class GattCharacteristic
    {
        /// <summary>
        /// The value the device holds: what a read gives and a write stores.
        /// </summary>
        public byte[] Value = new byte[0];
        bool subscribed = false;

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public GattCharacteristic(Guid uuid, GattCharacteristicProperties properties)
        {
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        /// <summary>
        /// Reads, writes and descriptor writes in this stub ignore CharacteristicProperties and
        /// always succeed, whereas on Windows the device can refuse an operation the characteristic
        /// does not allow.
        /// </summary>
        public Task<GattReadResult> ReadValueAsync()
        {
            return Task.FromResult(new GattReadResult { Status = GattCommunicationStatus.Success, Value = Value.ToArray().AsBuffer() });
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            // As in DataReader.FromBuffer in this stub, only an AsBuffer buffer is accepted.
            Value = ((BytesBuffer)value).Bytes.ToArray();
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        public Task<GattWriteResult> WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            subscribed = value == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(new GattWriteResult { Status = GattCommunicationStatus.Success });
        }

        /// <summary>
        /// The device's side: stores the new value and notifies a subscribed client.
        /// </summary>
        public void Notify(byte[] data)
        {
            Value = data;
            if (subscribed)
            { ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = data.ToArray().AsBuffer() }); }
        }
    }
}
