using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using HomeTech.Sensors;
using Windows.Devices.Bluetooth;
using Xunit;
using static HomeTech.Tests.TestFiles;
using HomeCommun = HomeTech.HomeCommun;

namespace HomeTech.Tests
{
    public class HomeCommunTests
    {
        /// <summary>
        /// Drains the queue as the timer does until the condition holds, five seconds at most.
        /// </summary>
        static void DrainUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(20);
                PacketQueue.FromQueue();
            }
            Assert.True(condition());
        }

        [Fact]
        public void UdpTextPacketReachesTheSensorsAndTextThatIsNotHexIsIgnored()
        {
            // Set before Init and Start, to the same address the sender uses below.
            AppGlobal.CmnUDPAdrRec = "127.0.0.1";
            HomeCommun.CmnMain.Init();
            LoadRoomAndHall();
            HomeCommun.CmnMain.Start();
            try
            {
                using (var sender = new UdpClient())
                {
                    // Both are bracketed hex text. The first, for Hall (serial 5678), holds ZZ and
                    // is expected to be dropped whole. The second, for Room (1234), gives Count 42
                    // from 10 2A and Temp 26.0 from 16 0A28, which is 2600 read in hundredths.
                    foreach (var text in new[] { "[0501567810ZZ]", "[0C011234102A160A2802370101]" })
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(text);
                        sender.Send(bytes, bytes.Length, "127.0.0.1", AppGlobal.CmnUDPPortRec);
                    }
                }

                DrainUntil(() => Device("Room").Packet != null);
                Assert.Equal(42, Value("Room", "Count"));
                Assert.Equal(26.0, Value("Room", "Temp"));
                // Null, not merely unchanged: no part of the ZZ packet reached Hall, although
                // StringToBytes alone would turn ZZ into 00.
                Assert.Null(Device("Hall").Packet);
            }
            finally
            {
                HomeCommun.CmnMain.Stop();
            }
        }

        /// <summary>
        /// libc calls for a pseudo-terminal: the master end is written here, and the slave's path
        /// becomes the serial port the receiver opens.
        /// </summary>
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int close(int fd);

        [Fact]
        public void SerialPacketReachesTheSensorsAndBytesBeforeItAreDropped()
        {
            // Linux values: open read-write, and do not make the terminal the process's
            // controlling terminal.
            const int O_RDWR = 2, O_NOCTTY = 0x100;
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            // grantpt and unlockpt must both succeed before the slave named by ptsname can be
            // opened.
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            AppGlobal.CmnSerPort = Marshal.PtrToStringAnsi(ptsname(master));
            LoadRoomAndHall();
            HomeCommun.CmnSerPort.Init();
            HomeCommun.CmnSerPort.Start();
            try
            {
                // The 0C before the bracket is stray input; the test expects it dropped and the
                // bracketed packet, Count 42 for Room, decoded.
                byte[] bytes = Encoding.ASCII.GetBytes("0C[05011234102A]");
                write(master, bytes, (IntPtr)bytes.Length);

                DrainUntil(() => Device("Room").Packet != null);
                Assert.Equal(42, Value("Room", "Count"));
            }
            finally
            {
                HomeCommun.CmnSerPort.Stop();
                close(master);
            }
        }

        [Fact]
        public void BleAdvertOfThisProjectReachesTheSensorsAndAnotherMakersDoesNot()
        {
            LoadRoomAndHall();
            HomeCommun.CmnBleAdvs.Start();
            try
            {
                // Another maker's company identifier, and another project under the test identifier FFFF.
                new StandInPeripheral { Address = 1, ManufacturerData = new byte[] { 0x4C, 0x00, (byte)'H', (byte)'T', 0x05, 0x01, 0x56, 0x78, 0x10, 0x07 } }.Advertise();
                new StandInPeripheral { Address = 1, ManufacturerData = new byte[] { 0xFF, 0xFF, (byte)'X', (byte)'Y', 0x05, 0x01, 0x56, 0x78, 0x10, 0x07 } }.Advertise();
                // Only this advert carries FFFF and HT; what follows, 05 01 1234 10 2A, is the
                // value packet that gives Room's Count 42.
                new StandInPeripheral { Address = 2, ManufacturerData = new byte[] { 0xFF, 0xFF, (byte)'H', (byte)'T', 0x05, 0x01, 0x12, 0x34, 0x10, 0x2A } }.Advertise();
                PacketQueue.FromQueue();

                Assert.Equal(42, Value("Room", "Count"));
                // Both rejected adverts name Hall (5678); its Packet staying null shows that
                // neither reached the sensors.
                Assert.Null(Device("Hall").Packet);
            }
            finally
            {
                HomeCommun.CmnBleAdvs.Stop();
            }
        }
    }
}
