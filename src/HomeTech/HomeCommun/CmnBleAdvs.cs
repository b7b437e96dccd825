/*
 * Filters BLE advertisements for this project's marker bytes and passes the packet that follows
 * them to PacketQueue. Start attaches the callback before scanning begins, and Stop detaches it
 * after scanning ends.
 */
using HomeTech.Sensors;
using XUtils.BLE;

namespace HomeTech.HomeCommun
{
    public class CmnBleAdvs
    {
        public static void Init()
        {
        }

        public static void Start()
        {
            BLEMain.EventAdvsPacket = OnAdvsPacket;
            BLEMain.Scan(true);
        }

        public static void Stop()
        {
            BLEMain.Scan(false);
            BLEMain.EventAdvsPacket = null;
        }

        static void OnAdvsPacket(string address, string name, byte[] advsPacket, int pos)
        {
            if (advsPacket[pos] == Global.ConstsCommun.BLE_ID_FIRST && advsPacket[pos + 1] == Global.ConstsCommun.BLE_ID_SECOND)
            {
                if (advsPacket[pos + 2] != Global.ConstsCommun.BLE_PROJECT_FIRST || advsPacket[pos + 3] != Global.ConstsCommun.BLE_PROJECT_SECOND)
                {
                    return;
                }

                // The byte after the four markers is a length, and that byte plus one are queued,
                // e.g. 5 queues 6 bytes starting at pos + 4.
                PacketQueue.ToQueue(advsPacket, pos + 4, advsPacket[pos + 4]+1);
            }
        }
    }
}
