/*
 * Builds an empty DeviceIot: a new Gateway and ApiGateway, null or zero for most base arguments,
 * plus the current TimeHourFormatPref and FirstDayOfWeekPref values.
 */
using ZALRAVEL.Functions;
using ZALRAVEL.Resources;
using ApiService.Models;
using Syncfusion.XForms.Buttons;
using Xamarin.Forms;
using ApiService.Utility;

namespace ZALRAVEL.DataModels
{
    public class AddDeviceIot : DeviceIot
    {

        public AddDeviceIot() : base(new Gateway(), new ApiGateway(), null,
            null, null, 0,
            null, false,
            TimeUtility.TimeHourFormatPref(), TimeUtility.FirstDayOfWeekPref(), 0, 0, 0)
        {
        }

    }
}
