/*
 * Holds process-wide settings as public static fields: the app type shown by the GUI and the one
 * running, the selected home part, a serial port name, and UDP receive address and ports.
 */
namespace HomeTech
{
    public class AppGlobal
    {
        static public EnAppType appTypeGui = AppGlobal.EnAppType.Home;
        /// <summary>
        /// Starts as None, while the GUI type starts as Home.
        /// </summary>
        static public EnAppType appTypeRun = AppGlobal.EnAppType.None;
        static public EnHomeParts homeParts = EnHomeParts.Sensors;

        static public string CmnSerPort = "COM11";

        static public string CmnUDPAdrRec = "10.0.0.33";
        static public int CmnUDPPortRec = 11000;
        static public int CmnUDPPortSend = 11001;


        public enum EnAppType
        {
            None,
            Home,
            Info,
            Config = 4
        }

        public enum EnHomeParts
        {
            None,
            Sensors,
            Rules,
        }


    }
}
