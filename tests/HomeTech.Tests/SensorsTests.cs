using HomeTech.Sensors;
using Xunit;
using static HomeTech.Tests.TestFiles;

namespace HomeTech.Tests
{
    public class SensorsTests
    {
        [Fact]
        public void LoadSensorsFilesMergesDevicesByNameAndSkipsMarkedFilesAndLines()
        {
            SensorsData.LoadSensorsFiles(Folder(
                ("Room.txt", new[] {
                    "!serial;device;sensor#flags&type&value",
                    "1234;Room;Count#IN, EVENT&Integer",
                    "1234;Room;Temp#IN&Double&20.5",
                    "5678;Room;Light#OUT&Bool&false" }),
                ("!Off.txt", new[] { "9999;Off;Count#IN&Integer" })));

            var room = Assert.Single(SensorsData.devices);
            Assert.Equal("Room", room.Name);
            Assert.Equal(new byte[] { 0x12, 0x34 }, room.SerNum);
            Assert.Equal(new[] { "Count", "Temp", "Light" }, room.Sensors.ConvertAll(item => item.Name));
            Assert.Equal(HomeSensor.EnFlags.IN | HomeSensor.EnFlags.EVENT, room.Sensors[0].flags);
            Assert.Equal(HomeSensor.EnDataType.Integer, room.Sensors[0].DataType);
            Assert.Equal(0, room.Sensors[0].Value);
            Assert.Equal(HomeSensor.EnDataType.Double, room.Sensors[1].DataType);
            Assert.Equal(20.5, room.Sensors[1].Value);
            Assert.Equal(HomeSensor.EnFlags.OUT, room.Sensors[2].flags);
            Assert.Equal(false, room.Sensors[2].Value);
        }

        [Fact]
        public void ResetClearsThePacketOfEachDevice()
        {
            LoadRoomAndHall();
            Receive("05011234102A");
            Assert.Equal("05-01-12-34-10-2A", Device("Room").Packet);

            SensorsData.Reset();

            Assert.Equal(string.Empty, Device("Room").Packet);
        }
    }
}
