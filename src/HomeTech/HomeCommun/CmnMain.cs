/*
 * Starts and stops the enabled communication channels together, calling each enabled channel's
 * Init, Start or Stop in the order BLE, serial port, UDP.
 */
namespace HomeTech.HomeCommun
{
    public class CmnMain
    {
        /// <summary>
        /// Fixed switches: BLE and UDP run, and the serial port is skipped in every phase,
        /// including its Init.
        /// </summary>
        static bool cmnBleEnable = true;
        static bool cmnSerPortEnable = false;
        static bool cmnUDPEnable = true;

        public static void Init()
        {
            if (CmnMain.cmnBleEnable) { CmnBleAdvs.Init(); }
            if (CmnMain.cmnSerPortEnable) { CmnSerPort.Init(); }
            if (CmnMain.cmnUDPEnable) { CmnUDP.Init(); }
        }

        public static void Start()
        {
            if (CmnMain.cmnBleEnable) { CmnBleAdvs.Start(); }
            if (CmnMain.cmnSerPortEnable) {  CmnSerPort.Start(); }
            if (CmnMain.cmnUDPEnable) { CmnUDP.Start(); }
        }

        public static void Stop()
        {
            if (CmnMain.cmnBleEnable) { CmnBleAdvs.Stop(); }
            if (CmnMain.cmnSerPortEnable) { CmnSerPort.Stop(); }
            if (CmnMain.cmnUDPEnable) { CmnUDP.Stop(); }
        }

    }
}
