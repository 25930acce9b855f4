/*
 * Code-behind for a Xamarin.Forms page that MvvmCross presents in the detail area of a
 * master-detail layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Navigation;
using MvvmCross.Forms.Views;
using ZALRAVEL.Controls.Pages;

namespace ZALRAVEL.Pages
{
    [MvxMasterDetailPagePresentation(position: MasterDetailPosition.Detail)]
    public partial class DeviceScanPage : BaseContentPage
    {
        public DeviceScanPage()
        {
            // Builds the controls declared in the page's XAML; without this call the page shows
            // nothing.
            InitializeComponent();
        }
    }
}
