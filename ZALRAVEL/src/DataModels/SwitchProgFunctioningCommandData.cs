/*
 * Plain settable holder matching the four parameters of SwitchProg.UserChangeFunctioning: on/off,
 * scheduled, impulsive and impulse duration in seconds.
 */
namespace ZALRAVEL.DataModels
{
    public class SwitchProgFunctioningCommandData
    {

        public bool ToOn { get; set; }
        public bool Scheduled { get; set; }
        public bool Impulsive { get; set; }
        public byte ImpulseDuration { get; set; }

        public SwitchProgFunctioningCommandData()
        {
        }
    }
}
