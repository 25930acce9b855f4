/*
 * Code-behind for a page whose XAML is compiled at build time and shown in the detail pane of a
 * master-detail layout.
 */
using ZALRAVEL.Controls.Pages;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GatewaySettingsPage : BaseContentPage
    {
        public GatewaySettingsPage()
        {
            // Builds the XAML-defined controls; they stay null until this runs.
            InitializeComponent();
        }
    }
}
