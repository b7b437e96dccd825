using System;
using System.IO;
using System.Linq;
using HomeTech.Sensors;
using XUtils.BytesAndBits;
using Xunit;

// The code keeps static state and a fixed UDP port: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HomeTech.Tests
{
    static class TestFiles
    {
        /// <summary>
        /// Writes each (name, lines) pair as a file into a new folder and gives the folder.
        /// </summary>
        public static string Folder(params (string Name, string[] Lines)[] files)
        {
            string path = Path.Combine(Path.GetTempPath(), "HomeTech.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            foreach (var file in files)
            { File.WriteAllLines(Path.Combine(path, file.Name), file.Lines); }
            return path;
        }

        /// <summary>
        /// Room (serial 1234): Count, Temp, Hum and Light, false at start, as in the value packet
        /// [0C011234102A160A2802370101]; Hall (serial 5678): Count.
        /// </summary>
        public static void LoadRoomAndHall()
        {
            SensorsData.LoadSensorsFiles(Folder(("Sensors.txt", new[] {
                "1234;Room;Count#IN&Integer",
                "1234;Room;Temp#IN&Double",
                "1234;Room;Hum#IN&Integer",
                "1234;Room;Light#OUT&Bool&false",
                "5678;Hall;Count#IN&Integer" })));
        }

        public static HomeDevice Device(string name) => SensorsData.devices.Single(item => item.Name == name);

        public static object Value(string device, string sensor) => Device(device).Sensors.Single(item => item.Name == sensor).Value;

        /// <summary>
        /// Hands a packet given in hex on as the receivers do, then drains the queue as the timer does.
        /// </summary>
        public static void Receive(string hex)
        {
            byte[] packet = hex.StringToBytes();
            PacketQueue.ToQueue(packet, 0, packet.Length);
            PacketQueue.FromQueue();
        }
    }
}
