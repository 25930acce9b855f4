/*
 * Code-behind for a XAML page that MvvmCross shows in the detail area of a master-detail layout.
 */
using MvvmCross.Forms.Presenters.Attributes;
using ZALRAVEL.Controls.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALRAVEL.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail)]
    public partial class DeviceSelectTypePage : BaseContentPage
    {
        public DeviceSelectTypePage()
        {
            // Builds the controls from the compiled XAML; named elements from the markup are null
            // before this runs.
            InitializeComponent();
        }
    }
}
