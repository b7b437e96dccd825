/*
 * Checks how SensorsData builds devices from sensor files and decodes packets into them. A file
 * line reads serial;device;sensor#flags&type&value; lines and files starting with ! are skipped,
 * and lines naming the same device join one device. Packets are given as hex: a byte counting the
 * bytes after it, a type byte (01 for values, 02 for names), the two-byte serial, then one item
 * per sensor in file order.
 */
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

            // Room lines with serials 1234 and 5678 merge into one Room, which keeps the first
            // serial; Off's file is skipped because of its name.
            var room = Assert.Single(SensorsData.devices);
            Assert.Equal("Room", room.Name);
            Assert.Equal(new byte[] { 0x12, 0x34 }, room.SerNum);
            Assert.Equal(new[] { "Count", "Temp", "Light" }, room.Sensors.ConvertAll(item => item.Name));
            Assert.Equal(HomeSensor.EnFlags.IN | HomeSensor.EnFlags.EVENT, room.Sensors[0].flags);
            Assert.Equal(HomeSensor.EnDataType.Integer, room.Sensors[0].DataType);
            // An Integer with no value field starts at 0.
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
            // Packet keeps the bytes of the last decoded packet as dash-separated hex pairs.
            Assert.Equal("05-01-12-34-10-2A", Device("Room").Packet);

            SensorsData.Reset();

            // Reset leaves an empty string, unlike the null of a device that never got a packet.
            Assert.Equal(string.Empty, Device("Room").Packet);
        }

        [Fact]
        public void ValuePacketIsDecodedItemByItem()
        {
            SensorsData.LoadSensorsFiles(Folder(("Sensors.txt", new[] {
                "1234;Room;Bool#IN&Bool&false",
                "1234;Room;Percent#IN&Integer",
                "1234;Room;UInt8#IN&Integer",
                "1234;Room;UInt16#IN&Integer",
                "1234;Room;Int16p2#IN&Double",
                "1234;Room;After#IN&Integer",
                "1234;Room;Bytes10#IN&Bytes",
                "1234;Room;BytesX#IN&Bytes",
                "1234;Room;StringX#IN&String" })));

            // Items by slot: 01 01 gives true, 02 37 gives 55, 10 2A gives 42, 14 012C gives 300,
            // 16 0A28 gives 2600 in hundredths (26.0), and 10 07 gives 7. 30 takes ten bytes,
            // while 31 and 39 take a length byte, here 02, and then that many bytes.
            Receive("24011234" + "0101" + "0237" + "102A" + "14012C" + "160A28" + "1007"
                + "3000010203040506070809" + "3102AABB" + "3902484F");

            Assert.Equal(true, Value("Room", "Bool"));
            Assert.Equal(55, Value("Room", "Percent"));
            Assert.Equal(42, Value("Room", "UInt8"));
            Assert.Equal(300, Value("Room", "UInt16"));
            Assert.Equal(26.0, Value("Room", "Int16p2"));
            Assert.Equal(7, Value("Room", "After"));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, Value("Room", "Bytes10"));
            Assert.Equal(new byte[] { 0xAA, 0xBB }, Value("Room", "BytesX"));
            Assert.Equal("HO", Value("Room", "StringX"));

            // A shorter BytesX payload after a longer one, behind seven empty slots.
            Receive("0D011234" + "00000000000000" + "3101AA");
            // The value is replaced whole, not overwritten from its start, so AA BB shrinks to AA.
            Assert.Equal(new byte[] { 0xAA }, Value("Room", "BytesX"));
        }

        [Fact]
        public void EmptySlotIsSkippedAndEndByteStopsTheList()
        {
            LoadRoomAndHall();

            Receive("0A011234" + "00" + "160A28" + "FF" + "0237");

            // 00 takes Count's slot without a value, 16 0A28 fills Temp with 26.0, and FF ends the
            // list, so 02 37 never reaches Hum.
            Assert.Equal(0, Value("Room", "Count"));
            Assert.Equal(26.0, Value("Room", "Temp"));
            Assert.Equal(0, Value("Room", "Hum"));
        }

        [Fact]
        public void PacketOfAnUnknownSerialNumberChangesNothing()
        {
            LoadRoomAndHall();

            Receive("05019999102A");

            // Serial 9999 matches no device, so no Packet is set and no value changes.
            Assert.Null(Device("Room").Packet);
            Assert.Null(Device("Hall").Packet);
            Assert.Equal(0, Value("Room", "Count"));
        }

        [Fact]
        public void NamesPacketSetsSensorNamesAndUnits()
        {
            LoadRoomAndHall();

            // A name up to the byte 1, a flag byte, the unit: "T" in [°C], then "H" in [%].
            Receive("0B021234" + "54010001" + "48010002");

            var room = Device("Room");
            // Names and units go to the sensors by slot, here Count and Temp, whose old names are
            // replaced.
            Assert.Equal(("T", "[°C]"), (room.Sensors[0].Name, room.Sensors[0].Units));
            Assert.Equal(("H", "[%]"), (room.Sensors[1].Name, room.Sensors[1].Units));
        }
    }
}
