/*
 * Holds shared communication constants: the four marker bytes that CmnBleAdvs expects at the start
 * of an advertisement's packet data, and a DevBLE description of one service with two
 * characteristics, each addressed by a name constant.
 */
using System.Collections.Generic;

using XUtils.BLE;

namespace HomeTech.Global
{
    public class ConstsCommun
    {
        /// <summary>
        /// The two identifier bytes are checked first and then the two project bytes. An
        /// advertisement passes only if all four match in this order.
        /// </summary>
        public const byte BLE_ID_FIRST = 0xFF;
        public const byte BLE_ID_SECOND = 0xFF;
        public const byte BLE_PROJECT_FIRST = 0x48;
        public const byte BLE_PROJECT_SECOND = 0x54;

        public class BleServsNames
        {
            public const string Main = "Main";
        }
        public class BleCharsNames
        {
            public const string Info = "Info";
            public const string Data = "Data";
        }

        /// <summary>
        /// The service and characteristic names come from the BleServsNames and BleCharsNames
        /// constants. Info is declared with no access type and Data as Notify.
        /// </summary>
        public static DevBLE devBLE = new DevBLE()
        {
            services = new List<DevService>() {
                new DevService() {
                    guidStr = "b4be1900-ebad-4ace-b67f-993ed9974d4e",
                    Name = BleServsNames.Main,
                    chars = new List<DevCharacteristic>() {
                        new DevCharacteristic(){
                            Name = BleCharsNames.Info,
                            type = DevCharacteristic.EnType.None, 
                            guidStr = "b4be1901-ebad-4ace-b67f-993ed9974d4e"
                        },
                        new DevCharacteristic(){
                            Name = BleCharsNames.Data,
                            type = DevCharacteristic.EnType.Notify, 
                            guidStr = "b4be1905-ebad-4ace-b67f-993ed9974d4e"
                        },

                    }
                }                    
            }
        };

        public enum EnCommunState
        {
            None,
            Connect,
            DisConnect,
            DevReady
        }

        public enum EnCommunData
        {
            None,
            DevInfoBase,
            InfoItems,
            ConfigItems,
            InfoData,
            ConfigData
        }
    }
}
