/*
 * Receives UDP datagrams, each carrying one bracketed hexadecimal packet in the serial port's
 * form, then decodes and queues them through PacketQueue. Start binds the receive port and begins
 * an asynchronous loop. Stop sets a flag and closes the client, which makes the pending receive
 * throw and ends the loop. The flag is then reset so Start can run the loop again.
 */
using HomeTech.Sensors;
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace HomeTech.HomeCommun
{
    public class CmnUDP
    {
        /// <summary>
        /// Sends a fixed bracketed packet from the send port to the receive endpoint, ignoring any
        /// send failure.
        /// </summary>
        private static async void UDPSendTest()
        {
            using (UdpClient udpClient = new UdpClient(new IPEndPoint(IPAddress.Parse(AppGlobal.CmnUDPAdrRec), AppGlobal.CmnUDPPortSend)))
            {
                IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(AppGlobal.CmnUDPAdrRec), AppGlobal.CmnUDPPortRec);
                string messageStr = "[0A12340100100014112200]";
                byte[] messageBin = Encoding.ASCII.GetBytes(messageStr);
                try
                {
                    await udpClient.SendAsync(messageBin, messageBin.Length, ipEndPoint);
                }
                catch (Exception)
                {
                }
            }
        }

        static UdpClient receivingUdpClient = null;
        static bool stop = false;

        public static void Init()
        {
        }

        public static void Start()
        {
            IPAddress[] addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            receivingUdpClient = new UdpClient(AppGlobal.CmnUDPPortRec, IPAddress.Parse(AppGlobal.CmnUDPAdrRec).AddressFamily);

            Receive();
        }

        public static void Stop()
        {
            stop = true;
            if (receivingUdpClient != null)
            {
                receivingUdpClient.Close();
                receivingUdpClient = null;
            }
        }

        private static async void Receive()
        {
            byte[] paketBytes = new byte[100];

            while (stop == false)
            {
                UdpReceiveResult result;
                try
                {
                    // ConfigureAwait(false) lets the loop continue on a pool thread, so packets
                    // are queued off the caller's context.
                    result = await receivingUdpClient.ReceiveAsync().ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
                // The whole datagram is one packet: its first character is skipped without
                // checking, and pairs of hex digits follow, up to 100 bytes.
                string paketStr = Encoding.ASCII.GetString(result.Buffer);

                int count = (paketStr.Length - 1) / 2;
                if (count > paketBytes.Length)
                {
                    continue;
                }

                Array.Clear(paketBytes, 0, paketBytes.Length);
                bool parsed = true;
                for (int pos = 0; pos < count; pos++)
                {
                    if (!byte.TryParse(paketStr.Substring(1 + pos * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out paketBytes[pos]))
                    {
                        parsed = false;
                        break;
                    }
                }
                // A bad hex pair, or a length byte whose count plus one exceeds the buffer, drops
                // only this datagram, and the loop waits for the next one.
                if (!parsed || paketBytes[0] + 1 > paketBytes.Length)
                {
                    continue;
                }
                PacketQueue.ToQueue(paketBytes, 0, paketBytes[0]+1);
            }
            stop = false;
        }
    }

}
