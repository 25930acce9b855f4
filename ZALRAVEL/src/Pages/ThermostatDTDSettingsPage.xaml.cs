/*
 * Code-behind for a XAML page that MvvmCross shows in the detail area of a master-detail layout.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class ThermostatDTDSettingsPage : BaseContentPage
    {
        public ThermostatDTDSettingsPage()
        {
            // Builds the controls declared in the page's XAML; they stay unset until this runs.
            InitializeComponent();
        }
    }
}
