using System;
using System.Globalization;
using ApiService.Utility;
using Xamarin.Forms;
using ZALRAVEL.Interfaces;

namespace ZALRAVEL.Converters
{
    /// <summary>
    /// App.xaml key "not": inverts a bool.
    /// </summary>
    public class NotConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }

    /// <summary>
    /// App.xaml key "busyToOpacity": a busy (true) view is faded, an idle one is opaque.
    /// </summary>
    public class BusyToOpacityConverter : IValueConverter
    {
        public const double FADED = 0.3;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b && b ? FADED : 1.0;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// App.xaml key "notBusyToOpacity": an enabled or selected (true) view is opaque, otherwise faded.
    /// </summary>
    public class NotBusyToOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b && b ? 1.0 : BusyToOpacityConverter.FADED;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// App.xaml key "phaseUnpairToIsBusy": a gateway still in the Unpair phase is loading.
    /// </summary>
    public class PhaseUnpairToIsBusyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is e_GatewayPhase phase && phase == e_GatewayPhase.Unpair;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// App.xaml key "dayToString": the translated name of a schedule day.
    /// </summary>
    public class DayToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is e_DayOfWeek day ? ApiTimeUtility.DayTranslation(day) : null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
