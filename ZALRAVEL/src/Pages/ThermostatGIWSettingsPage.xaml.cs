/*
 * Code-behind for a XAML page that MvvmCross shows in the detail area of a master-detail layout.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class ThermostatGIWSettingsPage : BaseContentPage
    {
        public ThermostatGIWSettingsPage()
        {
            // Builds the controls declared in this page's XAML markup.
            InitializeComponent();
        }
    }
}
