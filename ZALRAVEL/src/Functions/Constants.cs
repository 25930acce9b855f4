namespace ZALRAVEL.Functions
{
    public class Constants
    {
        public const int BLE_MTU = 20;
        public const int BLE_SSID_MAX = 32;
        /// <summary>
        /// Two packets of 20 bytes give room for 40 bytes, above the 32-byte SSID maximum, so the
        /// byte maximum is the binding limit.
        /// </summary>
        public const int BLE_SSID_PACKETS = 2;
        public const int BLE_PASSWORD_MAX = 32;
        /// <summary>
        /// Four packets give room for 80 bytes, more than the 32-byte password maximum.
        /// </summary>
        public const int BLE_PASSWORD_PACKETS = 4;
        public const int BLE_READ_APS_MTU = 16;
        public const int BLE_READ_APS_RSSI = 17;

        public static string PRODUCT_CODE
        {
            // The product code depends on the platform: Android reports ZALRAVEL, the other
            // platforms TORREVAN19.
            get => Xamarin.Forms.Device.RuntimePlatform == "Android" ? ApiService.Customers.CustomersConstants.ProjectGalreliaZALRAVEL : ApiService.Customers.CustomersConstants.ProjectGalreliaTORREVAN19;
        }

        public static string PROTOCOL
        {
            get => "034964"; // from TORREVAN18C Fw DB55R12110P2
        }

        public static string BUILD_SVN
        {
            get => "202002101200";
        }

        /// <summary>
        /// A mutable public static field, shared by every reader and writer in the app.
        /// </summary>
        public static int IDGenerator = 0;

        //BT uuid
        public static readonly string BLE_UUID_SE = "0a756f73-8a1f-4a62-a2a4-162d03ea720c";
        public static readonly string BLE_UUID_CH_READ_MAC = "b381a8f8-9314-6e97-1d49-dfc1a166b031";
        public static readonly string BLE_UUID_CH_READ_APS = "7687a2e3-7560-f489-2746-f6eab1782353";
        public static readonly string BLE_UUID_CH_WRITE_SSID = "d9c9eeb8-b38c-a78c-b646-a79ad3640127";
        public static readonly string BLE_UUID_CH_WRITE_PW = "8b02531e-edc1-12b5-b347-db4d9d62cd02";

        //time to scan
        public static readonly int SS_SCAN_TIMEOUT_MS = 15000;
        public static readonly int SS_CONN_TIMEOUT_MS = 20000;

        //most of the time in aggressive mode
        public static readonly int AGGRESSIVE_MODE_DURATION_MS = 30000;

        //time to refresh
        public static readonly int GALRELIA_REFRESH_MS = 60000;

        // all edit page will get back to summary  without saving if changes not persisted after that mseconds
        public static readonly int EDIT_MODE_TIMEOUT_MS = 5000;

        //from BLE connection to gw may arrive
        public static readonly int GATEWAYS_LIST_DELAY_MS = 12000;
        
        public static readonly int GATEWAYS_LIST_DELAY_AGGRESSIVE_MS = 6000;

        /// <summary>
        /// Tablets use double the height for each quarter-hour slot.
        /// </summary>
        public static readonly short PROG_SINGLE_QUARTER_HEIGHT = (Xamarin.Forms.Device.Idiom != Xamarin.Forms.TargetIdiom.Tablet) ? (short)10 : (short)20;

        public static readonly short CHART_TEMP_MIN = 160;
        public static readonly short CHART_TEMP_MAX = 260;
        public static readonly short THERMO_CHART_OFF_TEMP = -1000;
        /// <summary>
        /// -0x8000 is short.MinValue, kept apart from the off value -1000 and from the 160..260
        /// chart range.
        /// </summary>
        public static readonly short THERMO_CHART_DIS_TEMP = -0x8000;
    }
}
