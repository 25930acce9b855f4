// Stand-in for Xamarin.Essentials app, device, display, connectivity and permission information: plain values.
// UnitConverters repeats the served package's two formulas: that assembly can't load beside this one (same name).
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        /// <summary>
        /// Fixed values in this stub, whereas Xamarin.Essentials reads them from the installed app
        /// package.
        /// </summary>
        public static string Name => "ZALRAVEL";
        public static string PackageName => "ZALRAVEL.Droid";
        public static string VersionString => "1.0";
        public static string BuildString => "1";
    }

    public enum DeviceType
    {
        Virtual
    }

    public readonly struct DevicePlatform
    {
        private readonly string _name;

        private DevicePlatform(string name)
        {
            _name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => _name ?? "Unknown";
    }

    public readonly struct DeviceIdiom
    {
        private readonly string _name;

        private DeviceIdiom(string name)
        {
            _name = name;
        }

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");

        public override string ToString() => _name ?? "Unknown";
    }

    /// <summary>The host machine, described as the virtual Android phone it plays.</summary>
    public static class DeviceInfo
    {
        public static string Manufacturer => "Stand-in";
        public static string Model => "Headless";
        public static string Name => Environment.MachineName;
        public static string VersionString => Environment.OSVersion.VersionString;
        public static DeviceType DeviceType => DeviceType.Virtual;
        public static DevicePlatform Platform => DevicePlatform.Android;
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// A fixed 1080 by 1920 display at density 3 whatever the host screen, whereas
        /// Xamarin.Essentials reads the device's real display.
        /// </summary>
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 1920, 3);
    }

    public enum NetworkAccess
    {
        None,
        Internet
    }

    public static class Connectivity
    {
        /// <summary>
        /// Always reports Internet without checking any network, whereas Xamarin.Essentials reports
        /// the current connection.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
    }

    public enum PermissionStatus
    {
        Granted,
    }

    /// <summary>Every permission is granted here.</summary>
    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
            => Task.FromResult(PermissionStatus.Granted);
    }

    public static class UnitConverters
    {
        public static double CelsiusToFahrenheit(double celsius) => celsius * 9 / 5 + 32;

        public static double FahrenheitToCelsius(double fahrenheit) => (fahrenheit - 32) * 5 / 9;
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message)
        {
        }
    }
}
