/*
 * Wraps one device on a gateway for UI binding, exposing its name, number and an Active flag. A
 * new Active value raises PropertyChanged and then, on a background task, sends a create or a
 * disassociate request. That request combines the gateway MAC, type and group from the paired
 * record with this item's number and name, plus the session tokens. Errors are logged, not thrown.
 */
using ApiService.Utility;
using System;
using System.ComponentModel;

namespace ZALRAVEL.ViewModels
{
    /// <summary>
    /// Gateway device
    /// </summary>
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    public class GatewayDevice : INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Paired record that supplies the gateway MAC, type, group and DevNum. It is not
        /// null-checked.
        /// </summary>
        ZALRAVEL.DataModels.DeviceIot _Brother;
        bool _Active;

        /// <summary>
        /// Resolved from the IoC container on every access, not cached.
        /// </summary>
        private Services.ISessionService _SessionService => MvvmCross.Mvx.IoCProvider.Resolve<Services.ISessionService>();

        public GatewayDevice(ZALRAVEL.DataModels.DeviceIot brother, string name, byte number, bool active)
        {
            _Brother = brother;

            Name = name;

            Number = number;

            _Active = active;
        }

        /// <summary>
        /// Builds the default name from the current customer, the device id and the number, passing
        /// an empty final argument.
        /// </summary>
        public GatewayDevice(ZALRAVEL.DataModels.DeviceIot brother, e_DevId devId, byte number, bool active)
            :
            this(brother, ApiUtility.GetDeviceDefaultName(CoreApp.Customer, devId, number, ""), number, active)
        {
        }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the number.
        /// </summary>
        public byte Number { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="GatewayDevice"/> is active.
        /// </summary>
        public bool Active
        {
            get
            {
                return _Active;
            }
            set
            {
                // Assigning the current value again does nothing: no event is raised and no
                // request is sent.
                if (_Active != value)
                {
                    _Active = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Active"));
                    try
                    {
                        // Fire-and-forget, so the setter returns before the request finishes. The
                        // task reads _Active when it runs, not when it was queued.
                        System.Threading.Tasks.Task.Run(async () =>
                        {
						    try
						    {
							    var apiDevice = new ApiService.Models.ApiGateway
							    { 
								    mac_address = _Brother.GatewayMac, type = _Brother.DevId, number = Number, name = Name, group = _Brother.Group
							    };
    							
							    var idToken = _SessionService.GetIdToken();
							    var refToken = _SessionService.GetRefreshToken();

							    // True sends a create request; false sends a disassociate request.
							    if (_Active)
							    {
								    var result = await ApiService.Manager.Instance.CreateGatewayAsyncGalrelia(apiDevice, idToken, refToken);
								    MITEVEX.Utility.Core.Logger.D($"GWSETTINGS_D | associating device {apiDevice.GMAC}, creation result: {result?.result}");
							    }
							    else
							    {
								    var result = await ApiService.Manager.Instance.DisassocGatewayAsyncGalrelia(apiDevice, idToken, refToken);
								    MITEVEX.Utility.Core.Logger.D($"GWSETTINGS_D | dissociating device {apiDevice.GMAC}, result: {result?.result}");
							    }
						    }
						    catch (Exception ex)
						    {
							    MITEVEX.Utility.Core.Logger.E($"GWSETTINGS_E | GatewayDevice activation error", ex);
						    }
                        });
                    }
                    catch (Exception ex)
                    {
                        // Only catches errors from starting the task; request errors are caught
                        // inside it.
                        MITEVEX.Utility.Core.Logger.E($"GWSETTINGS_E | GatewayDevice task error", ex);
                    }
                }
            }
        }

        public bool IsMainActiveDevice
        {
            // For example, DevNum 3 and Number 3 give true.
            get => _Brother.DevNum == Number;
        }
    }
}
