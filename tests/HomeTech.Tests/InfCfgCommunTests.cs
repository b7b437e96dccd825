using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HomeTech.Global;
using HomeTech.InfCfgCommun;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

namespace HomeTech.Tests
{
    public class InfCfgCommunTests
    {
        /// <summary>
        /// Looks up a characteristic's GUID by name in the first service of devBLE; for a name not
        /// in that list, Find gives null and reading guidStr throws.
        /// </summary>
        static Guid GuidOf(string charName) => Guid.Parse(ConstsCommun.devBLE.services[0].chars.Find(item => item.Name == charName).guidStr);

        [Fact]
        public void SearchListsEachAdvertisingDeviceOnceAndCountsItsAdverts()
        {
            // devsFound is static, so it is emptied first.
            CmnMain.devsFound.Clear();
            // As MainWindow wires it, without the dispatcher.
            CmnMain.OnCommunNew = devInfo => CmnMain.devsFound.Add(devInfo);
            // Expected below: Address is the ulong as sixteen zero-padded hex digits, SerNum shows
            // 12 AB from the end of its data, and Count is 2 for its two adverts; other, tagged
            // XY, is not listed.
            var device = new StandInPeripheral { Address = 0xA1B2C3D4E5F6, LocalName = "HT board", ManufacturerData = new byte[] { 0xFF, 0xFF, (byte)'H', (byte)'T', 0x00, 0x12, 0xAB } };
            var other = new StandInPeripheral { Address = 0x010203040506, ManufacturerData = new byte[] { 0xFF, 0xFF, (byte)'X', (byte)'Y', 0x00, 0x12, 0xAB } };

            CmnMain.SearchStart();
            device.Advertise();
            other.Advertise();
            device.Advertise();
            CmnMain.SearchStop();

            var found = Assert.Single(CmnMain.devsFound);
            Assert.Equal(("HT board", "0000A1B2C3D4E5F6", "12AB", 2), (found.Name, found.Address, found.SerNum, found.Count));
        }

        [Fact]
        public async Task ConnectReadSendNotifyAndDisconnect()
        {
            // A board whose Main service lacks Info and Data: reading gives null and sending false.
            StandInPeripheral.InRange.Add(new StandInPeripheral { Address = 0x0102, Services = new List<GattDeviceService> { new GattDeviceService(Guid.Parse(ConstsCommun.devBLE.services[0].guidStr)) } });
            // The sixteen hex digits name 0x0102, the board just added.
            CmnBleConnect.selectDevInfo = new DeviceInfo { Address = "0000000000000102" };
            CmnMain.Connect();
            // Without the Info characteristic the read gives null, and without Data the request
            // gives false; neither throws.
            Assert.Null(await CmnMain.ReadData(ConstsCommun.EnCommunData.DevInfoBase));
            Assert.False(await CmnMain.SendRequestToData(ConstsCommun.EnCommunData.InfoItems));
            CmnMain.DisConnect();

            var info = new GattCharacteristic(GuidOf("Info"), GattCharacteristicProperties.Read) { Value = new byte[] { 1, 2, 3 } };
            var data = new GattCharacteristic(GuidOf("Data"), GattCharacteristicProperties.Write | GattCharacteristicProperties.Notify);
            var service = new GattDeviceService(Guid.Parse(ConstsCommun.devBLE.services[0].guidStr), info, data);
            StandInPeripheral.InRange.Add(new StandInPeripheral { Address = 0xA1B2C3D4E5F6, Services = new List<GattDeviceService> { service } });
            var states = new List<ConstsCommun.EnCommunState>();
            var received = new List<(ConstsCommun.EnCommunData, byte[])>();
            CmnMain.OnCommunState = states.Add;
            CmnMain.OnCommunData = (type, bytes) => received.Add((type, bytes));
            CmnBleConnect.selectDevInfo = new DeviceInfo { Address = "0000A1B2C3D4E5F6" };

            CmnMain.Connect();
            // Both states are recorded, in this order, by the time Connect returns.
            Assert.Equal(new[] { ConstsCommun.EnCommunState.Connect, ConstsCommun.EnCommunState.DevReady }, states);

            Assert.Equal(new byte[] { 1, 2, 3 }, await CmnMain.ReadData(ConstsCommun.EnCommunData.DevInfoBase));
            Assert.True(await CmnMain.SendRequestToData(ConstsCommun.EnCommunData.InfoItems));
            // The InfoItems request reaches the device as the single byte 65 in Data.
            Assert.Equal(new byte[] { 65 }, data.Value);

            // Notify raises ValueChanged only for a subscribed client, so this delivery shows that
            // Connect enabled notifications on Data; it is expected to arrive as InfoItems with
            // the bytes unchanged.
            data.Notify(new byte[] { 7, 8 });
            var (type, bytes) = Assert.Single(received);
            Assert.Equal(ConstsCommun.EnCommunData.InfoItems, type);
            Assert.Equal(new byte[] { 7, 8 }, bytes);

            CmnMain.DisConnect();
            Assert.Equal(ConstsCommun.EnCommunState.DisConnect, states[^1]);
            Assert.Equal(GattSessionStatus.Closed, service.Session.SessionStatus);

            // A search stopped while connected leaves no state listener for the disconnection.
            CmnMain.Connect();
            CmnMain.SearchStop();
            CmnMain.DisConnect();
        }
    }
}
