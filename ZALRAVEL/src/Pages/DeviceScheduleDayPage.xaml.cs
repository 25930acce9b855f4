/*
 * Content page whose compiled XAML layout MvvmCross shows in the detail area of a master-detail
 * navigation layout.
 */
using ZALRAVEL.Controls.Pages;
using ZALRAVEL.Resources;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceScheduleDayPage : BaseContentPage
    {
        public DeviceScheduleDayPage()
        {
            // Builds the controls declared in the page's XAML; named elements stay null until this
            // runs.
            InitializeComponent();
        }
    }
}
