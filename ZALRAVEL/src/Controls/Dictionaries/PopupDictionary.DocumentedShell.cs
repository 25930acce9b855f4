namespace ZALRAVEL.Controls.Dictionaries
{
    using MvvmCross.Forms.Views;
    using Serilog;
    using Syncfusion.XForms.PopupLayout;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// Popup dictionary to contains frequently used popup configuration used in this project
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupDictionary : ResourceDictionary
    {
    }
}
