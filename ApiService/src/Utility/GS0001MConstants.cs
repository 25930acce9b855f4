/*
 * Holds relay power values and the bounds for impulse duration.
 */
namespace ApiService.Utility
{
    public class GS0001MConstants
    {
        public const byte R1_POWER_OFF         = 0;
        public const byte R1_POWER_ON          = 1;
        public const byte R2_POWER_OFF         = 0;
        /// <summary>
        /// R2 on (16) and R1 on (1) set different bits, so both fit in one byte.
        /// </summary>
        public const byte R2_POWER_ON          = 16;

        public const int IMPULSE_MAX_DURATION_S = 240;
        public const int IMPULSE_MIN_DURATION_S = 1;
    }
}
