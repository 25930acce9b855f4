/*
 * Collects fixed settings for one device type: default temperatures per mode, an upper limit, fast
 * and slow step sizes, mode indices 0 to 3 and three boost durations.
 */
namespace ApiService.Utility
{
    public class GIW01MRConstants
    {
        public const short TEMP_DEFROST_DEF = 50;
        public const short TEMP_HEAT_ECONOMY_DEF = 160;
        public const short TEMP_HEAT_COMFORT_DEF = 200;
        /// <summary>
        /// Unlike heating, the cooling economy default sits above its comfort default.
        /// </summary>
        public const short TEMP_COOL_ECONOMY_DEF = 280;
        public const short TEMP_COOL_COMFORT_DEF =  240;

        public const short TEMP_VALUE_MAX           = 400;
        /// <summary>
        /// A fast step equals ten slow steps.
        /// </summary>
        public const short TEMP_VALUE_FAST_STEP     = 10;
        public const short TEMP_VALUE_SLOW_STEP     = 1;
        public const byte TEMP_DEFROST_MODE         = 0;
        public const byte TEMP_ECONOMY_MODE         = 1;
        public const byte TEMP_MIDDLE_MODE          = 2;
        public const byte TEMP_COMFORT_MODE         = 3;
        
        public const ushort TEMP_BOOST_30 = 30;
        public const ushort TEMP_BOOST_60 = 60;
        public const ushort TEMP_BOOST_90 = 90;
        public const char TEMP_BOOST_MINS_UNIT = '\'';
    }
}
