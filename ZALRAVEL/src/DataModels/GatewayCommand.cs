/*
 * Holds one command to run: its type plus either a target device with an optional payload, or a
 * target gateway. Which one is set depends on the constructor used, and the other stays null.
 */
using ZALRAVEL.Interfaces;

namespace ZALRAVEL.DataModels
{
    public class GatewayCommand
    {
        public e_CommandType CommandType { get; set; }
        public DeviceIot CommandDevice { get; set; }
        public Gateway CommandGateway { get; set; }

        public object UserData { get; set; }
        /// <summary>
        /// These are typed views of CommandDevice. Each is null when no device was set or the
        /// device is not that subclass.
        /// </summary>
        public ThermostatProg ThermoProg => CommandDevice as ThermostatProg;
        public SwitchProg SwitchProg => CommandDevice as SwitchProg;

        public GatewayCommand(e_CommandType commandType, DeviceIot commandDevice, object data)
        {
            this.CommandType = commandType;
            this.CommandDevice = commandDevice;
            this.UserData = data;
        }

        public GatewayCommand(e_CommandType commandType, Gateway commandGateway)
        {
            this.CommandType = commandType;
            this.CommandGateway = commandGateway;
        }

        public override string ToString()
        {
            return this.CommandType.ToString() + "(" + this.CommandDevice?.ToString() + ")";
        }
    }
}
