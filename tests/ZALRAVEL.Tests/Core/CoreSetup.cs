using System;
using System.Collections.Generic;
using System.Reflection;
using ApiService.Models;
using ApiService.Models.DataStructs;
using ApiService.Utility;
using MITEVEX.Lang.Core;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Plugin.Messenger;
using Xunit;
using ZALRAVEL.DataModels;
using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;

// The app's IoC container, language and preferences are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALRAVEL.Tests.Core
{
    /// <summary>
    /// Puts the app's services in the IoC container as CoreApp and the platform set-up do, and builds devices
    /// the way IotUtility.ToDeviceIotList does.
    /// </summary>
    internal static class CoreSetup
    {
        private static readonly object _Lock = new object();
        private static SessionService _Session;

        public static SessionService Session
        {
            get
            {
                lock (_Lock)
                {
                    if (_Session == null || !(Mvx.IoCProvider is MvxIoCProvider current) || !current.CanResolve(typeof(ISessionService)) || !ReferenceEquals(current.Resolve<ISessionService>(), _Session))
                    {
                        var ioc = MvxIoCProvider.Initialize();
                        var messenger = new MvxMessengerHub();
                        ioc.RegisterSingleton<IMvxMessenger>(messenger);
                        ioc.RegisterSingleton<IPrefService>(new PrefService());
                        _Session = new SessionService(messenger, ioc.Resolve<IPrefService>(), null, null, null);
                        ioc.RegisterSingleton<ISessionService>(_Session);
                        ioc.RegisterSingleton<IDevicePh>(NoPlatform<IDevicePh>.Create());
                        ioc.RegisterSingleton<IUIDialog>(new UIDialog());
                        LanguageManager.Instance.Init("en-US", ApiUtility.GetLanguagesZALRAVEL);
                    }
                    return _Session;
                }
            }
        }

        /// <summary>
        /// The session with no gateway, as after a log-in.
        /// </summary>
        public static SessionService Fresh()
        {
            Session.Gateways.Clear();
            return Session;
        }

        /// <summary>
        /// A Wi-Time chrono (GIW01MR) in the given home, registered on its own gateway in the session.
        /// </summary>
        public static ThermostatProgGIW01MR Chrono(string mac, string home, short manualSetpoint = 200, bool scheduleOn = false, bool summer = false)
        {
            var session = Session;
            var api = new ApiGateway { mac_address = mac, type = e_DevId.GIW01MR_CHRONO, number = 1, name = "Chrono " + mac, group = home, galrelia = true };
            var gateway = new Gateway(api);
            var parameters = new ThermoParameters
            {
                DeviceID = (byte)e_DevId.GIW01MR_CHRONO,
                DeviceNumber = 1,
                OnOff = 1,
                SummerWinter = (ushort)(summer ? e_SummerWinterMode.Summer : e_SummerWinterMode.Winter),
                Functioning = (ushort)(scheduleOn ? 1 : 0),
                SetpointManual = manualSetpoint,
                SetpointWarmRedux = 170,
                SetpointWarmComfort = 210,
                SetpointCoolRedux = 280,
                SetpointCoolComfort = 240,
                ScheduleWeekSummer = new byte[168],
                ScheduleWeekWinter = new byte[168],
                ThermostatParams = new byte[16],
            };
            var chrono = new ThermostatProgGIW01MR(gateway, api, new ThermoMeasures { DeviceID = (byte)e_DevId.GIW01MR_CHRONO, DeviceNumber = 1, TempEnv = 195 }, parameters);
            gateway.Devices.Add(chrono);
            session.Gateways.Add(gateway);
            return chrono;
        }
    }

    /// <summary>
    /// A platform service that answers every call with the default value (tests run with no phone).
    /// </summary>
    public class NoPlatform<T> : DispatchProxy
    {
        public static T Create() => DispatchProxy.Create<T, NoPlatform<T>>();

        protected override object Invoke(MethodInfo targetMethod, object[] args) =>
            targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void) ? Activator.CreateInstance(targetMethod.ReturnType) : null;
    }
}
