/*
 * Wraps the Windows Bluetooth LE APIs in static members that share one advertisement watcher, one
 * open device and one DevBLE description. Scan starts or stops listening and passes each
 * manufacturer-specific section of a received advertisement to OnAdvsPacket, along with the sender
 * address as a string. Connect turns such a string back into a 64-bit address, opens the device
 * and fills the matching services and characteristics of the given DevBLE, subscribing to
 * notifications where offered. WriteData and ReadData look characteristics up by name in the
 * DevBLE stored by Connect, so they need a prior Connect call.
 */
using System;
using Windows.Foundation;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using XUtils.BytesAndBits;
using System.Linq;
using HomeTech;

namespace XUtils.BLE
{
    public class BLEMain
    {
        /// <summary>
        /// The Event properties read and write the public delegate fields below, so assigning one
        /// replaces any earlier handler instead of adding to it.
        /// </summary>
        public static DelAdvsPacket EventAdvsPacket
        {
            get { return OnAdvsPacket; }
            set { OnAdvsPacket = value; }
        }

        public static DelDeviceState EventDeviceState
        {
            get { return OnDeviceState; }
            set { OnDeviceState = value; }
        }

        public static DelServCharReceiveData EventServCharReceiveData
        {
            get
            {
                return OnServCharReceiveData;
            }
            set
            {
                OnServCharReceiveData = value;
            }
        }

        /// <summary>
        /// Each delegate is checked for null before it is called, so leaving one unset drops that
        /// kind of event.
        /// </summary>
        static public DelAdvsPacket OnAdvsPacket = null;
        static public DelDeviceState OnDeviceState = null;
        static public DelServCharReceiveData OnServCharReceiveData = null;
        /// <summary>
        /// The watcher is created on the first call and reused afterwards, so its handlers are
        /// attached only once; a first call with false still creates it and then stops it.
        /// </summary>
        public static void Scan(bool scan)
        {
            if (watcher == null)
            {
                watcher = new BluetoothLEAdvertisementWatcher();
                // Passive mode sends no scan requests, so only the advertising packets themselves
                // are received.
                watcher.ScanningMode = BluetoothLEScanningMode.Passive;
                watcher.Received += OnAdvertisementReceived;
                watcher.Stopped += Watcher_Stopped;
            }

            if (scan)
                watcher.Start();
            else
                watcher.Stop();
        }

        static void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
        }

        static private BluetoothLEAdvertisementWatcher watcher = null;
        /// <summary>
        /// Nothing is decoded when no OnAdvsPacket handler is set.
        /// </summary>
        private static void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {
            if (OnAdvsPacket != null)
            {
                // GetBytes gives the 64-bit address in little-endian order on Windows; it is
                // reversed so the string reads most significant byte first.
                byte[] byts = BitConverter.GetBytes(eventArgs.BluetoothAddress);
                // All eight bytes are kept, so the string includes the two high-order bytes that
                // are zero for a 48-bit Bluetooth address.
                Array.Reverse(byts, 0, byts.Length);

                // Loop through the Advertisement members (they are all in raw format).
                if (eventArgs.Advertisement.DataSections != null)
                {
                    // An advertisement with several manufacturer sections gives several callbacks,
                    // and one with none gives none.
                    foreach (var item in eventArgs.Advertisement.DataSections)
                    {
                        if (item.DataType == (byte)BLEConsts.EnAdvsPaketBlock.ManufSpecData)
                        {
                            // Read the bytes
                            byte[] temp = null;
                            using (DataReader reader = DataReader.FromBuffer(item.Data))
                            {
                                // The array is sized from the section's buffer length so ReadBytes
                                // fills it exactly.
                                temp = new byte[item.Data.Length];
                                reader.ReadBytes(temp);
                            }

                            OnAdvsPacket(BytesUtils01.BytesToString(byts), eventArgs.Advertisement.LocalName, temp, 0);
                        }
                    }
                }
            }
        }

        private static BluetoothLEDevice bluetoothLeDevice = null;
        private static DevBLE devBLEActual = null;

        /// <summary>
        /// Reports Connecting first and ServsCharsDiscovered only when every step succeeds; it
        /// returns false if the device cannot be opened, services cannot be listed or a
        /// notification subscription fails.
        /// </summary>
        public static async Task<bool> Connect(String address, DevBLE devBLE)
        {
            if (OnDeviceState != null) OnDeviceState(BLEConsts.EnState.Connecting);

            // A device still connected is released first.
            DisConnect();
            // The DevBLE is stored before the device is opened, so it stays current even if the
            // connect fails.
            devBLEActual = devBLE;

            byte[] addrBytes = BytesUtils01.StringToBytes(address);
            Array.Reverse(addrBytes, 0, addrBytes.Length);
            // Reverses the conversion in the advertisement handler: the string must give eight
            // bytes, most significant first, which are flipped back to the little-endian order
            // ToUInt64 expects.
            UInt64 address64 = BitConverter.ToUInt64(addrBytes);

            bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address64);
            if (bluetoothLeDevice == null) return false;

            // Status changes are reported through BluetoothLeDeviceOnConnectionStatusChanged.
            bluetoothLeDevice.ConnectionStatusChanged += BluetoothLeDeviceOnConnectionStatusChanged;

            var gattServices = await bluetoothLeDevice.GetGattServicesAsync();
            if (gattServices.Status != GattCommunicationStatus.Success)
            {
                return false;
            }

            foreach (var gattService in gattServices.Services)
            {
                // Guid.ToString gives lowercase hyphenated text and the comparison is
                // case-sensitive, so guidStr must be written in that form to match.
                var service = devBLEActual.services.FirstOrDefault(item => item.guidStr == gattService.Uuid.ToString());
                // Services listed in the DevBLE are kept in bleService for later use and for
                // DisConnect; all others are disposed right away.
                if (service != null)
                {
                    service.bleService = gattService;

                    var characteristics = await gattService.GetCharacteristicsAsync();
                    if (characteristics.Status == GattCommunicationStatus.Success)
                    {
                        foreach (var characteristic in characteristics.Characteristics)
                        {
                            var character = service.chars.FirstOrDefault(item => item.guidStr == characteristic.Uuid.ToString());
                            if (character != null)
                            {
                                character.bleChar = characteristic;

                                // Only characteristics offering Notify are subscribed; the
                                // ValueChanged handler is attached before the descriptor write, so
                                // notifications arriving just after it are not lost.
                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                {
                                    characteristic.ValueChanged += CharacteristicOnValueChanged;
                                    // A failed subscription fails the connect.
                                    GattWriteResult writeResult = await characteristic.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                                    if (writeResult.Status != GattCommunicationStatus.Success) return false;
                                }
                            }
                        }
                    }
                }
                else
                { gattService.Dispose(); }
            }

            if (OnDeviceState != null) OnDeviceState(BLEConsts.EnState.ServsCharsDiscovered);

            return true;
        }

        /// <summary>
        /// Returns true on every path; it closes active sessions of the stored services, then
        /// disposes the device, but keeps the DevBLE.
        /// </summary>
        public static bool DisConnect()
        {
            if (bluetoothLeDevice == null) return true;
            if (devBLEActual == null) return true;

            foreach (var serv in devBLEActual.services)
            {
                if(serv.bleService != null)
                {
                    var gattService = (GattDeviceService)serv.bleService;
                    // Sessions that are not Active are left alone.
                    if (gattService.Session.SessionStatus == GattSessionStatus.Active)
                        gattService.Session.Dispose();
                }
            }

            bluetoothLeDevice.Dispose();
            bluetoothLeDevice = null;
            return true;
        }

        /// <summary>
        /// Called on a WinRT thread.
        /// </summary>
        private static void BluetoothLeDeviceOnConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // Other connection statuses raise no state change.
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected)
                OnDeviceState?.Invoke(BLEConsts.EnState.Connected);

            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                OnDeviceState?.Invoke(BLEConsts.EnState.Disconnected);
        }

        /// <summary>
        /// Finds the sender by reference among the stored bleChar objects of every service, then
        /// calls the characteristic's own callback before the global one, which also gets the
        /// service and characteristic names.
        /// </summary>
        private static void CharacteristicOnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            foreach (var service in devBLEActual.services)
            {
                foreach (var characteristic in service.chars)
                {
                    if (sender == characteristic.bleChar)
                    {
                        // An Indicate or Notify reported that the value has changed.
                        byte[] data = null;
                        using (DataReader dataReader = DataReader.FromBuffer(args.CharacteristicValue))
                        {
                            // Sized from the unread length of the value buffer, so an empty value
                            // gives an empty array.
                            data = new byte[dataReader.UnconsumedBufferLength];
                            dataReader.ReadBytes(data);
                        }

                        if (characteristic.OnReceiveData != null) characteristic.OnReceiveData(data);
                        if (OnServCharReceiveData != null) OnServCharReceiveData(service.Name, characteristic.Name, data);
                    }
                }
            }
        }


        /// <summary>
        /// Looks up by Name, not GUID; returns false for an unknown name, a characteristic not
        /// found during Connect, or a write that does not report Success.
        /// </summary>
        public static async Task<bool> WriteData(string servName, string charName, byte[] data)
        {
            var service = devBLEActual.services.FirstOrDefault(item => item.Name == servName);
            if (service == null) return false;

            var charac = service.chars.FirstOrDefault(item => item.Name == charName);
            if (charac == null) return false;

            if (charac.bleChar == null) return false;
            // Without a write option, WriteValueAsync writes with response, so the status reflects
            // the device's acknowledgement.
            var status = await ((GattCharacteristic)charac.bleChar).WriteValueAsync(data.AsBuffer());

            return status == GattCommunicationStatus.Success;
        }

        public static async Task<byte[]> ReadData(string servName, string charName)
        {
            var service = devBLEActual.services.FirstOrDefault(item => item.Name == servName);
            if (service == null) return null;

            var charac = service.chars.FirstOrDefault(item => item.Name == charName);
            if (charac == null) return null;

            // Null is returned when the names are unknown, the characteristic was not discovered
            // or the read fails.
            byte[] data = null;
            if (charac.bleChar == null) return null;

            var readResult = await ((GattCharacteristic)charac.bleChar).ReadValueAsync();
            if (readResult.Status == GattCommunicationStatus.Success)
            {
                // A successful read of an empty value gives an empty array, not null.
                var dataReader = DataReader.FromBuffer(readResult.Value);
                data = new byte[dataReader.UnconsumedBufferLength];
                dataReader.ReadBytes(data);
            }

            return data;
        }



    }
}
